/*
 * What a licence grants once it is verified for this device: the kind ("Full" or "Trial") and the
 * issue time that the trial's clock check uses. Read accepts every licence DeviceBinding.Verify
 * allows: versions 1 and 3 grant the full version, a version 2 grant names its own kind. A version 2
 * grant is an envelope whose Base64 payload is signed over "SalesAssistant|grant-v2|" + payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SalesAssistant.Core;

public sealed record LicenseGrant(string Kind, long IssuedUtcTicks)
{
    private sealed record Envelope(int Version, string Payload, string Signature);
    private sealed record Grant(string Kind, string DeviceHash, long IssuedUtcTicks);

    public static LicenseGrant? Read(string content, string uuid, string publicKeyXml, out DeviceBindingStatus status)
    {
        status = DeviceBinding.Verify(content, uuid, publicKeyXml);
        if (status != DeviceBindingStatus.Allowed) return null;
        using var json = JsonDocument.Parse(content);
        return json.RootElement.GetProperty("Version").GetInt32() == 2 ? ReadV2(content, Guid.Parse(uuid), publicKeyXml, out status) : new("Full", 0);
    }

    /// <summary>DeviceBinding.Verify hands version 2 texts here, so this does not call it.</summary>
    public static LicenseGrant? ReadV2(string content, Guid device, string publicKeyXml, out DeviceBindingStatus status)
    {
        status = DeviceBindingStatus.InvalidBinding;
        try
        {
            if (JsonSerializer.Deserialize<Envelope>(content) is not { Version: 2, Payload: { } payload, Signature: { } signature }) return null;
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes("SalesAssistant|grant-v2|" + payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            if (JsonSerializer.Deserialize<Grant>(Convert.FromBase64String(payload)) is not { Kind: "Full" or "Trial" } grant || !OwnerLicense.Hash(grant.DeviceHash)) return null;
            status = grant.DeviceHash == LicenseCodec.MachineCode(device.ToString()).Split('-')[2] ? DeviceBindingStatus.Allowed : DeviceBindingStatus.DifferentDevice;
            return status == DeviceBindingStatus.Allowed ? new(grant.Kind, grant.IssuedUtcTicks) : null;
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentException or System.Xml.XmlException or InvalidOperationException) { return null; }
    }
}
