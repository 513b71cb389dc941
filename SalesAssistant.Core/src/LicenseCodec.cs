/*
 * The texts exchanged with the seller. The machine code is "SA-V1-" followed by the uppercase hex
 * SHA-256 of the lowercase hyphenated system UUID, the device hash that licences name. A request
 * carries the machine code with the program's version and build (and, for version 3, this device's
 * public key). An activation code is the Base64 of the licence JSON; a licence file holds the JSON.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SalesAssistant.Core;

public static class LicenseCodec
{
    private static readonly UTF8Encoding Strict = new(false, true);

    public static string MachineCode(string uuid) =>
        Guid.TryParse(uuid, out var device) && device != Guid.Empty && device != Guid.AllBitsSet
            ? "SA-V1-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(device.ToString("D"))))
            : throw new InvalidDataException("The system UUID cannot identify this computer.");

    public static string Normalize(string text)
    {
        text = text.Trim();
        if (!text.StartsWith('{')) text = Strict.GetString(Convert.FromBase64String(text)).Trim();
        return text.StartsWith('{') ? text : throw new FormatException("The text is not an activation code.");
    }

    public static string MachineRequest(string uuid, string version, string clientBuild) =>
        JsonSerializer.Serialize(new { Version = 1, MachineCode = MachineCode(uuid), AppVersion = version, ClientBuild = clientBuild });

    public static string MachineRequestV3(string uuid, string version, string clientBuild, string devicePublicKeyXml) =>
        JsonSerializer.Serialize(new { Version = 3, MachineCode = MachineCode(uuid), AppVersion = version, ClientBuild = clientBuild, DevicePublicKey = devicePublicKeyXml });
}
