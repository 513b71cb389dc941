// Stand-in for the ACT! backup reader. The real reader restores the ACT! .bak through
// SQL Server LocalDB, which cannot run here; this one reads an ActImportSnapshot saved as
// JSON in the chosen file, so that Preview, Write and the import reports run for real.
using System.Security.Cryptography;
using System.Text.Json;

namespace SalesAssistant.Core;

public static class ActBackupReader
{
    public static ActImportSnapshot Read(string path, CancellationToken cancellationToken = default)
    {
        var bytes = File.ReadAllBytes(path);
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = JsonSerializer.Deserialize<ActImportSnapshot>(bytes) ?? throw new InvalidDataException("Not an ACT! snapshot.");
        if (string.IsNullOrWhiteSpace(snapshot.SnapshotHash)) snapshot.SnapshotHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(snapshot.SourceName)) snapshot.SourceName = Path.GetFileName(path);
        return snapshot;
    }
}
