/*
 * Tests the update engine against a fake installation folder holding three files. WritePackage
 * builds a zip with a manifest of the changed paths with their old and new SHA-256 hashes,
 * snapshots of both file sets, a signature over the manifest and the new contents under files/.
 * Tests cover a good apply, a tampered payload, an interrupted apply followed by recovery, the
 * installation lock and path resolution rules. Installed reads the tree back, skipping
 * .update-state, so results can be compared with the Before and After maps.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SalesAssistant.Deployment;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class UpdateEngineTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sa-install-").FullName;
    /// <summary>
    /// The package lives outside the installation root, so Installed never sees it.
    /// </summary>
    private readonly string package = Path.Combine(Path.GetTempPath(), "sa-update-" + Guid.NewGuid().ToString("N") + ".zip");
    private readonly RSA key = RSA.Create(2048);
    /// <summary>
    /// The exe and build file change, old.dll is removed and lib/new.dll is added in a subfolder.
    /// </summary>
    private static readonly Dictionary<string, string> Before = new() { ["SalesAssistant.exe"] = "old exe", ["app-build.json"] = "{\"BuildId\":\"1.0\"}", ["old.dll"] = "old library" };
    private static readonly Dictionary<string, string> After = new() { ["SalesAssistant.exe"] = "new exe", ["app-build.json"] = "{\"BuildId\":\"2.0\"}", ["lib/new.dll"] = "new library" };

    public UpdateEngineTests() {
        foreach (var (path, text) in Before) File.WriteAllText(Path.Combine(root, path), text);
    }

    public void Dispose() {
        key.Dispose();
        Directory.Delete(root, true);
        File.Delete(package);
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static UpdateSnapshotFile[] Snapshot(Dictionary<string, string> files) => files.Select(file => new UpdateSnapshotFile(file.Key, Hash(file.Value))).ToArray();

    private void WritePackage(string? tamperedPayload = null) {
        // A path is a change when its content differs; a removed file gets a null new hash and an
        // added one a null old hash, so old.dll gives (old.dll, hash, null).
        var changes = Before.Keys.Union(After.Keys).Where(path => Before.GetValueOrDefault(path) != After.GetValueOrDefault(path))
            .Select(path => new UpdateFile(path, Before.TryGetValue(path, out var old) ? Hash(old) : null, After.TryGetValue(path, out var now) ? Hash(now) : null)).ToArray();
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest("SalesAssistant", 1, "1.0", "2.0", changes, Snapshot(Before), Snapshot(After)));
        // The signature covers the UTF-8 prefix "SalesAssistant|update-v1|" followed by the exact
        // manifest bytes.
        byte[] signature = key.SignData(Encoding.UTF8.GetBytes("SalesAssistant|update-v1|").Concat(manifest).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        void Add(string name, byte[] data) { using var entry = zip.CreateEntry(name).Open(); entry.Write(data); }
        Add("manifest.json", manifest);
        Add("manifest.sig", Encoding.UTF8.GetBytes(Convert.ToBase64String(signature)));
        // A tampered payload replaces only lib/new.dll's bytes, so its hash no longer matches the
        // manifest.
        foreach (var (path, text) in After) Add("files/" + path, Encoding.UTF8.GetBytes(path == "lib/new.dll" && tamperedPayload != null ? tamperedPayload : text));
    }

    /// <summary>
    /// Separators become '/' so keys match the manifest-style paths in Before and After.
    /// </summary>
    private Dictionary<string, string> Installed() => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(path => !path.Contains(".update-state")).ToDictionary(path => Path.GetRelativePath(root, path).Replace('\\', '/'), File.ReadAllText);

    private string JournalStatus() => JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, ".update-state", "journal.json"))).RootElement.GetProperty("Status").GetString()!;

    [Fact]
    public void SignedPackageIsCheckedAndApplied() {
        WritePackage();
        var engine = new UpdateEngine(key.ToXmlString(false));
        var manifest = engine.CheckPackage(root, package);
        Assert.Equal(("1.0", "2.0"), (manifest.FromBuild, manifest.ToBuild));
        var reported = new List<int>();
        // A synchronous adapter is used because Progress<T> would post reports elsewhere, and some
        // might arrive after Apply returns.
        engine.Apply(root, package, new SynchronousProgress(p => reported.Add(p.Percent)));
        Assert.Equal(After, Installed());
        Assert.Equal("Committed", JournalStatus());
        Assert.Equal(100, reported.Last());
        Assert.False(UpdateEngine.HasPendingRecovery(root));
    }

    [Fact]
    public void WrongPayloadHashIsRefusedAndInstallationIsUnchanged() {
        WritePackage(tamperedPayload: "altered library");
        var error = Assert.Throws<InvalidDataException>(() => new UpdateEngine(key.ToXmlString(false)).Apply(root, package));
        Assert.Contains("Payload hash mismatch", error.Message);
        // The mismatch is caught before any file is touched, so the installation is exactly as it
        // was.
        Assert.Equal(Before, Installed());
    }

    [Fact]
    public void InterruptedUpdateIsPendingAndRecoverRestoresTheOldFiles() {
        WritePackage();
        Assert.Throws<IOException>(() => new UpdateEngine(key.ToXmlString(false), new FailingAfterFirstReplace()).Apply(root, package));
        // The failed apply leaves its journal at Applying, which HasPendingRecovery reports as
        // pending.
        Assert.Equal("Applying", JournalStatus());
        Assert.True(UpdateEngine.HasPendingRecovery(root));
        // Recovery with working file operations puts back the original files and clears the
        // pending state.
        new UpdateEngine(key.ToXmlString(false)).Recover(root);
        Assert.Equal(Before, Installed());
        Assert.False(UpdateEngine.HasPendingRecovery(root));
    }

    [Fact]
    public void SecondLockOnTheSameInstallationIsRefusedWhileTheFirstIsHeld() {
        using (var first = InstallationLock.TryAcquire(root)) {
            Assert.NotNull(first);
            // While the first lock is held a second attempt returns null instead of waiting;
            // disposing it lets the lock be taken again.
            Assert.Null(InstallationLock.TryAcquire(root));
        }
        using var again = InstallationLock.TryAcquire(root);
        Assert.NotNull(again);
    }

    [Fact]
    public void PathsThatLeaveTheInstallationOrHoldUserDataAreRefused() {
        // Parent escapes, a rooted Unix path and a Windows drive path are all refused.
        foreach (var path in new[] { "lib/../../outside.dll", "/etc/passwd", "C:\\Windows\\x.dll" })
            Assert.Throws<InvalidDataException>(() => DeploymentPaths.Resolve(root, path));
        // lib becomes a symbolic link out of the installation, so resolving a path through it
        // throws.
        Directory.CreateSymbolicLink(Path.Combine(root, "lib"), Path.GetTempPath());
        Assert.Throws<IOException>(() => DeploymentPaths.Resolve(root, "lib/new.dll"));
        // The update journal and the library file are not deployment files; files shipped in the
        // package are.
        Assert.False(DeploymentPaths.IsDeploymentFile(".update-state/journal.json"));
        Assert.False(DeploymentPaths.IsDeploymentFile("Sales.salesdb"));
        Assert.True(DeploymentPaths.IsDeploymentFile("lib/new.dll"));
    }

    private sealed class SynchronousProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }

    /// <summary>The disk goes away after the first file is replaced, so neither the update nor its rollback finishes.</summary>
    private sealed class FailingAfterFirstReplace : IUpdateFileOperations
    {
        private bool replaced;
        public void Replace(string source, string destination) {
            if (replaced) throw new IOException("Device not ready.");
            // The first replacement is done for real, so the install is left half updated.
            new UpdateFileOperations().Replace(source, destination);
            replaced = true;
        }
        public void Delete(string path) => throw new IOException("Device not ready.");
    }
}
