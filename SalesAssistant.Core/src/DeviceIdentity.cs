/*
 * Keeps one RSA key per directory, used to sign payloads and to expose the public half as XML.
 * LoadOrCreate takes a named mutex first. It then either imports the stored key after passing the
 * file bytes through TrialStateStore.Protect, or generates a 2048-bit key and writes its protected
 * PKCS#8 form. The returned instance owns the key until Dispose.
 */
using System.Security.Cryptography;
using System.Text;

namespace SalesAssistant.Core;

public sealed class DeviceIdentity : IDisposable
{
    private readonly RSA key;
    private DeviceIdentity(RSA key) { this.key = key; }
    public string PublicKey => key.ToXmlString(false);

    public byte[] Sign(string payload) => key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static DeviceIdentity LoadOrCreate(string directory)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // The name hashes the uppercased full path, so differently cased or relative spellings of
        // one directory share a lock within the session.
        using var mutex = new Mutex(false, "Local\\SalesAssistant.Identity." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()))));
        var owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Device identity is busy.");
            var file = Path.Combine(directory, "device-identity.dat");
            var rsa = RSA.Create(2048);
            try
            {
                if (File.Exists(file))
                {
                    if (new FileInfo(file).Length > 16 * 1024) throw new InvalidDataException("Device identity is damaged.");
                    var unprotected = TrialStateStore.Protect(File.ReadAllBytes(file), false);
                    // Trailing bytes after the key count as damage, and the plaintext is zeroed
                    // either way.
                    try { rsa.ImportPkcs8PrivateKey(unprotected, out var read); if (read != unprotected.Length) throw new InvalidDataException("Device identity is damaged."); }
                    finally { CryptographicOperations.ZeroMemory(unprotected); }
                }
                else
                {
                    var privateKey = rsa.ExportPkcs8PrivateKey();
                    try { TrialStateStore.AtomicWrite(file, TrialStateStore.Protect(privateKey, true)); }
                    finally { CryptographicOperations.ZeroMemory(privateKey); }
                }
                var created = new DeviceIdentity(rsa);
                // Clearing the local hands the key to the instance, so the finally block does not
                // dispose it.
                rsa = null;
                return created;
            }
            finally { rsa?.Dispose(); }
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    public void Dispose() => key.Dispose();
}
