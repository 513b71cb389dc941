/*
 * Checks licence activation and migration against an RSA issuer key that each test instance
 * creates, for one fixed device UUID. Session builds a LicenseSession from a UUID, the issuer's
 * public key as XML and a licence path in the temporary folder. Foreign forges licences in all
 * three formats signed by an unrelated key, so the tests show that a well-formed licence is
 * refused on its signature alone, and that neither Activate nor Migrate writes the licence file
 * when it refuses. A second class shows that a failing access hook blocks opening a library but
 * not backing it up.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fixed UUID keeps the device hash and machine code the same on every run.
    /// </summary>
    private const string Uuid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";
    private readonly string folder = Directory.CreateTempSubdirectory("licensing-").FullName;
    private readonly RSA issuer = RSA.Create(2048);
    private string LicensePath => Path.Combine(folder, "license.json");
    public void Dispose() { issuer.Dispose(); Directory.Delete(folder, true); }

    private LicenseSession Session(string uuid = Uuid) => new(uuid, issuer.ToXmlString(false), LicensePath);

    /// <summary>A licence for this device signed by a key the test makes, which is not the issuer's.</summary>
    private static string Foreign(int version)
    {
        using var other = RSA.Create(2048);
        // The third dash-separated segment of the machine code is the device hash, as
        // MachineCodeThirdSegmentIsTheDeviceHash checks.
        var hash = LicenseCodec.MachineCode(Uuid).Split('-')[2];
        // Signs the UTF-8 text "SalesAssistant|" + purpose + "|" + text with SHA-256 and PKCS#1
        // padding, so the forged licence differs from a genuine one only in its key.
        string Sign(string purpose, string text) => Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes("SalesAssistant|" + purpose + "|" + text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Version 1 signs the device hash itself under purpose uuid-v1; versions 2 and 3 sign a
        // base64 JSON payload under grant-v2 or owner-v3.
        if (version == 1) return JsonSerializer.Serialize(new { Version = 1, DeviceHash = hash, Signature = Sign("uuid-v1", hash) });
        object payload = version == 2 ? new { Kind = "Full", DeviceHash = hash, IssuedUtcTicks = DateTime.UtcNow.Ticks }
            : new { LicenseId = Guid.NewGuid().ToString("N"), PurchaseId = Guid.NewGuid().ToString("N"), Purchaser = "Buyer", Role = "Primary", DeviceHash = hash, DevicePublicKey = other.ToXmlString(false), PredecessorDeviceHashes = Array.Empty<string>(), IssuedUtcTicks = DateTime.UtcNow.Ticks };
        var encoded = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload));
        return JsonSerializer.Serialize(new { Version = version, Payload = encoded, Signature = Sign((version == 2 ? "grant" : "owner") + "-v" + version, encoded) });
    }

    [Fact]
    public void NoLicenceFileGivesMissingBinding()
    {
        // With no legacy file, Migrate returns false and Check then reports a missing binding.
        Assert.False(LicenseStore.Migrate(Path.Combine(folder, "device-binding.json"), Uuid, issuer.ToXmlString(false), LicensePath));
        Assert.Equal(DeviceBindingStatus.MissingBinding, Session().Check().Status);
    }

    [Theory]
    [InlineData("not a licence")]
    [InlineData("//79")]
    [InlineData("{\"Version\":2}")]
    public void PastedTextThatIsNotALicenceIsRefused(string text)
    {
        // Each input fails to parse as a licence, so the status is InvalidBinding and no licence
        // file appears.
        Assert.Equal(DeviceBindingStatus.InvalidBinding, Session().Activate(text).Status);
        Assert.False(File.Exists(LicensePath));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void LicenceWhoseSignatureDoesNotVerifyIsRefused(int version)
    {
        var licence = Foreign(version);
        // Activation takes the licence JSON wrapped in base64, and still refuses it because the
        // signature is not the issuer's.
        Assert.Equal(DeviceBindingStatus.InvalidBinding, Session().Activate(Convert.ToBase64String(Encoding.UTF8.GetBytes(licence))).Status);
        Assert.False(File.Exists(LicensePath));
        var legacy = Path.Combine(folder, "device-binding.json");
        File.WriteAllText(legacy, licence);
        // The same forged licence placed as a legacy file is refused by Migrate as well.
        Assert.False(LicenseStore.Migrate(legacy, Uuid, issuer.ToXmlString(false), LicensePath));
        Assert.False(File.Exists(LicensePath));
    }

    [Theory]
    [InlineData("")]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    public void UnusableUuidGivesInvalidDevice(string uuid)
    {
        Assert.Throws<InvalidDataException>(() => LicenseCodec.MachineRequest(uuid, "1.0.0", ""));
        // Activate reports InvalidDevice even though the licence signature would also fail, so the
        // device check comes first.
        Assert.Equal(DeviceBindingStatus.InvalidDevice, Session(uuid).Activate(Foreign(1)).Status);
    }

    [Fact]
    public void MachineCodeThirdSegmentIsTheDeviceHash()
    {
        // The device hash is the uppercase hex SHA-256 of the UUID lowercased and encoded as
        // UTF-8.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Uuid.ToLowerInvariant())));
        Assert.Equal(hash, LicenseCodec.MachineCode(Uuid).Split('-')[2]);
        Assert.Contains(LicenseCodec.MachineCode(Uuid), LicenseCodec.MachineRequest(Uuid, "1.0.0", "1.0.0-a1"));
    }
}

/// <summary>
/// Joins the collection that disables parallel runs, so the static BeforeAccess hook set here
/// cannot reach stores opened by other tests.
/// </summary>
[Collection(nameof(TextCatalogTests))]
public sealed class AccessPolicyTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("access-").FullName;
    /// <summary>
    /// Clears the static hook before the folder goes, so later tests open libraries normally.
    /// </summary>
    public void Dispose() { AccessPolicy.BeforeAccess = null; Directory.Delete(folder, true); }

    [Fact]
    public void LibraryIsRefusedWhileTheLicenceRefusesButABackupCanStillBeSaved()
    {
        var path = Path.Combine(folder, "Sales.salesdb");
        new ContactStore(path).SaveContact(new Contact { FileNo = "P00001" }, DateTimeOffset.Now);
        // The hook runs whenever a store is opened, so throwing from it makes the constructor
        // throw.
        AccessPolicy.BeforeAccess = () => throw new LicenseRequiredException();

        Assert.Throws<LicenseRequiredException>(() => new ContactStore(path));
        // Backup does not go through the hook and still copies the library while access is
        // refused.
        LibraryTransfer.Backup(path, Path.Combine(folder, "Copy.salesdb"));
        Assert.True(File.Exists(Path.Combine(folder, "Copy.salesdb")));
    }
}
