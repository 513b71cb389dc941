/*
 * Keeps trial state as JSON encrypted with Windows DPAPI, in a primary file and a backup next to
 * the license path, plus a ".started" marker file. Read decrypts each existing copy, drops
 * oversized or invalid ones, and merges the rest into one state. Write encrypts once and writes
 * the primary copy, the backup and then the marker, each one atomically. Once the marker exists,
 * missing or damaged state is an error rather than a fresh trial.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace SalesAssistant.Core;

public interface ITrialStateStore
{
    TrialState? Read();
    void Write(TrialState state);
}

public record TrialState(string DeviceHash, long FirstActivatedUtcTicks, long LastSeenUtcTicks, string? ReminderDate);

public sealed class TrialStateStore(string licensePath) : ITrialStateStore
{
    /// <summary>
    /// For license path "lic.dat" this is the full path "…lic.dat.trial", and the backup is
    /// "…lic.dat.trial.backup".
    /// </summary>
    private readonly string path = Path.GetFullPath(licensePath) + ".trial";

    public TrialState? Read()
    {
        var states = new List<TrialState>();
        var present = false;
        // The present flag records that some copy existed, so copies that all fail to load throw
        // instead of looking like a new trial.
        foreach (var item in new[] { path, path + ".backup" }.Where(File.Exists))
        {
            present = true;
            try
            {
                // Files over 16 KiB are skipped without being decrypted.
                if (new FileInfo(item).Length > 16 * 1024) continue;
                var state = JsonSerializer.Deserialize<TrialState>(Protect(File.ReadAllBytes(item), false));
                if (state is null || state.FirstActivatedUtcTicks <= 0
                    || state.LastSeenUtcTicks < state.FirstActivatedUtcTicks
                    || state.LastSeenUtcTicks > DateTimeOffset.MaxValue.UtcTicks
                    || state.DeviceHash.Length != 64) continue;
                states.Add(state);
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or JsonException or ArgumentException) { }
        }
        if (states.Count == 0)
        {
            // Null is returned only when neither copy nor the marker exists.
            if (present || File.Exists(path + ".started")) throw new InvalidDataException("Trial state is missing or damaged.");
            return null;
        }
        // Valid copies bound to different device hashes are rejected rather than merged.
        if (states.Select(s => s.DeviceHash).Distinct().Count() != 1) throw new InvalidDataException("Trial device records do not match.");
        // A valid copy never blocks reminder progress; the first trusted day is the strictest record.
        return new TrialState(states[0].DeviceHash, states.Min(s => s.FirstActivatedUtcTicks), states.Max(s => s.LastSeenUtcTicks),
            states.Select(s => s.ReminderDate).OrderDescending(StringComparer.Ordinal).FirstOrDefault()!);
    }

    public void Write(TrialState state)
    {
        // Encrypting once gives both copies identical bytes.
        var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(state), true);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicWrite(path, bytes); AtomicWrite(path + ".backup", bytes); AtomicWrite(path + ".started", [1]);
    }

    internal static void AtomicWrite(string path, byte[] bytes)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) pushes the data to disk before the move replaces the target, so a reader
        // sees the old file or the new one but not a partial write.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob { public int Length; public IntPtr Data; }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);
    /// <summary>
    /// Flag 1 is CRYPTPROTECT_UI_FORBIDDEN. Because no entropy or machine flag is passed, only the
    /// same Windows user can decrypt.
    /// </summary>
    internal static byte[] Protect(byte[] data, bool encrypt)
    {
        var source = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) }; var target = new Blob();
        try
        {
            Marshal.Copy(data, 0, source.Data, data.Length);
            if (!(encrypt ? CryptProtectData(ref source, null, 0, 0, 0, 1, out target) : CryptUnprotectData(ref source, 0, 0, 0, 0, 1, out target)))
                throw new CryptographicException(Marshal.GetLastWin32Error());
            var result = new byte[target.Length]; Marshal.Copy(target.Data, result, 0, result.Length); return result;
        }
        finally { Marshal.FreeHGlobal(source.Data); if (target.Data != 0) LocalFree(target.Data); }
    }
}
