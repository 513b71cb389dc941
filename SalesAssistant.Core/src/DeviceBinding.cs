/*
 * Classifies a licence string against this computer's UUID and returns a DeviceBindingStatus,
 * checking the UUID first so a bad UUID outranks a missing licence. The JSON Version field picks
 * the path: version 3 is read by OwnerLicense.Read and its device hash is compared with the third
 * dash-separated segment of the machine code, version 2 is handed entirely to LicenseGrant.ReadV2,
 * and any other text must be a signed version 1 document checked here. The listed parse, key and
 * format errors all become InvalidBinding.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SalesAssistant.Core;

public static class DeviceBinding
{
    private sealed record BindingDocument(int Version, string DeviceHash, string Signature);

    public static DeviceBindingStatus Verify(string? binding, string systemUuid, string publicKeyXml)
    {
        // The nil GUID and the all-ones GUID are refused as device identities.
        if (!Guid.TryParse(systemUuid, out var device) || device == Guid.Empty || device == Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff")) return DeviceBindingStatus.InvalidDevice;
        if (string.IsNullOrWhiteSpace(binding)) return DeviceBindingStatus.MissingBinding;
        // Texts longer than 16384 characters are rejected before parsing.
        if (binding.Length > 16 * 1024) return DeviceBindingStatus.InvalidBinding;
        try
        {
            using var json = JsonDocument.Parse(binding);
            // A non-numeric Version makes GetInt32 throw InvalidOperationException, which is
            // caught below as InvalidBinding.
            if (json.RootElement.TryGetProperty("Version", out var version) && version.GetInt32() == 3)
                return OwnerLicense.Read(binding, publicKeyXml) is { } license
                    ? license.DeviceHash == LicenseCodec.MachineCode(device.ToString()).Split('-')[2] ? DeviceBindingStatus.Allowed : DeviceBindingStatus.DifferentDevice
                    : DeviceBindingStatus.InvalidBinding;
            if (json.RootElement.TryGetProperty("Version", out var grantVersion) && grantVersion.GetInt32() == 2)
            {
                _ = LicenseGrant.ReadV2(binding, device, publicKeyXml, out var status);
                return status;
            }
            var document = JsonSerializer.Deserialize<BindingDocument>(binding);
            // Version 1 needs exactly 64 uppercase hex characters, so lowercase hex fails here
            // even though FromHexString would accept it.
            if (document is null || document.Version != 1 || document.DeviceHash is not { Length: 64 } hash ||
                !hash.All(static c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F')) ||
                document.Signature is null) return DeviceBindingStatus.InvalidBinding;

            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            // The signature covers this fixed prefix plus the hash text, not the GUID itself.
            var canonical = Encoding.UTF8.GetBytes("SalesAssistant|uuid-v1|" + document.DeviceHash);
            if (!rsa.VerifyData(canonical, Convert.FromBase64String(document.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return DeviceBindingStatus.InvalidBinding;

            // The expected value is SHA-256 of the 36-character lowercase hyphenated GUID, giving
            // 32 bytes to compare with the 64 hex characters decoded below.
            var expected = SHA256.HashData(Encoding.UTF8.GetBytes(device.ToString("D")));
            var actual = Convert.FromHexString(document.DeviceHash);
            return CryptographicOperations.FixedTimeEquals(expected, actual) ? DeviceBindingStatus.Allowed : DeviceBindingStatus.DifferentDevice;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException or ArgumentException or System.Xml.XmlException or InvalidOperationException or OverflowException)
        {
            return DeviceBindingStatus.InvalidBinding;
        }
    }
}
