namespace SalesAssistant.Deployment;

/// <summary>The signed manifest.json of an update package; the JSON names are the member names.</summary>
public sealed record UpdateManifest(string Product, int Format, string FromBuild, string ToBuild, UpdateFile[] Files, UpdateSnapshotFile[] BaselineFiles, UpdateSnapshotFile[] TargetFiles);

/// <summary>One changed file: OldHash null adds it, NewHash null deletes it (SHA-256, hex).</summary>
public sealed record UpdateFile(string Path, string? OldHash, string? NewHash);

public sealed record UpdateSnapshotFile(string Path, string Hash);

public sealed record UpdateProgress(int Percent, string Message);
