/*
 * Installs a signed delta update into an installation directory and rolls it back if applying it
 * fails. CheckPackage and Apply both pass the package through ValidatePackage, which checks the
 * ZIP layout, verifies the RSA signature over the manifest, matches payload hashes and confirms
 * that the live files equal the manifest's baseline. Apply then stages backups and payloads in a
 * per-transaction folder under .update-state, writes an "Applying" journal, swaps files through
 * IUpdateFileOperations and verifies the target before writing "Committed". RecoverCore reads that
 * journal, which carries the signed manifest bytes, to restore backups in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SalesAssistant.Deployment;

public sealed class UpdateEngine
{
    /// <summary>
    /// Per-entry cap on the declared uncompressed size of a ZIP entry (1 GiB).
    /// </summary>
    private const long MaxFileSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// Cap on the running sum of declared entry sizes across the whole package (4 GiB).
    /// </summary>
    private const long MaxPackageSize = 4L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Prefixed to the manifest bytes before signature verification, so a signature only verifies
    /// over bytes that carry this exact prefix.
    /// </summary>
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("SalesAssistant|update-v1|");
    /// <summary>
    /// Unknown JSON properties make deserialization throw, so manifests and journals must match
    /// their record shapes exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly string publicKeyXml;
    /// <summary>
    /// Used only for the Delete and Replace calls that touch live installation files; staging,
    /// backups and journal writes go through the static helpers instead.
    /// </summary>
    private readonly IUpdateFileOperations files;

    public UpdateEngine(string publicKeyXml, IUpdateFileOperations? fileOperations = null) {
        this.publicKeyXml = publicKeyXml;
        // Falls back to UpdateFileOperations when the caller supplies no implementation.
        this.files = fileOperations ?? new UpdateFileOperations();
    }

    /// <summary>
    /// Reports whether journal.json holds a transaction that is neither committed nor rolled back.
    /// A missing journal means nothing is pending.
    /// </summary>
    public static bool HasPendingRecovery(string directory) {
        try {
            string journal = DeploymentPaths.Resolve(DeploymentPaths.ValidateInstallDirectory(directory), ".update-state/journal.json");
            if (!File.Exists(journal)) return false;
            string status = ReadJournal(journal).Status;
            return status is not ("Committed" or "RolledBack");
        } catch {
            // Any failure to resolve or read the journal counts as pending, so an unreadable
            // journal blocks updates instead of being ignored.
            return true;
        }
    }

    /// <summary>
    /// Runs the full package validation against the live installation without changing anything and
    /// returns the verified manifest. It takes the installation lock but does not check for a
    /// running application.
    /// </summary>
    public UpdateManifest CheckPackage(string installDirectory, string packagePath) {
        string root = DeploymentPaths.ValidateInstallDirectory(installDirectory);
        using var lockHandle = InstallationLock.TryAcquire(root) ?? throw new IOException("Close Sales Assistant and any other installer before checking the update. / 请先关闭主软件。");
        // Refuses to validate while an unfinished transaction exists, because the live files would
        // not match the baseline.
        if (HasPendingRecovery(root)) {
            throw new IOException("An interrupted update must be recovered first.");
        }
        using var stream = File.Open(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        return ValidatePackage(root, zip).Manifest;
    }

    public void Apply(string installDirectory, string packagePath, IProgress<UpdateProgress>? progress = null) {
        string root = DeploymentPaths.ValidateInstallDirectory(installDirectory);
        using var lockHandle = InstallationLock.TryAcquire(root) ?? throw new IOException("Close Sales Assistant and any other installer before updating. / 请先关闭主软件。");
        // Both the lock and the process check must pass before any recovery or file change
        // happens.
        EnsureNotRunning(root);
        if (HasPendingRecovery(root)) {
            // A pending transaction is rolled back first, and the call then stops, so the new
            // package is never applied in the same call.
            RecoverCore(root);
            throw new IOException("The interrupted update was rolled back. Select the update package again. / 上次更新已回滚，请重新选择更新包。");
        }
        progress?.Report(new UpdateProgress(5, "Verifying signature, build and files…"));
        using var stream = File.Open(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var validated = ValidatePackage(root, zip);
        var manifest = validated.Manifest;
        // A 32-hex-digit transaction id names the work folder and is stored in the journal, which
        // lets the catch block and RecoverCore find this transaction's files.
        string transaction = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(DeploymentPaths.Resolve(root, ".update-state"));
        string work = DeploymentPaths.Resolve(root, ".update-state/" + transaction);
        Directory.CreateDirectory(work);
        var journal = new Journal(
            "Preparing",
            transaction,
            Convert.ToBase64String(validated.Raw),
            Convert.ToBase64String(validated.Signature),
            null);
        string journalPath = DeploymentPaths.Resolve(root, ".update-state/journal.json");

        try {
            // Stage new content before changing the installation. Only changed files are staged.
            for (int i = 0; i < manifest.Files.Length; i++) {
                UpdateFile file = manifest.Files[i];
                string live = DeploymentPaths.Resolve(root, file.Path);
                if (file.OldHash != null) {
                    string backup = WorkFile(work, i, "backup");
                    AtomicCopy(live, backup);
                    RequireHash(backup, file.OldHash);
                }
                if (file.NewHash != null) {
                    string payload = WorkFile(work, i, "payload");
                    // The entry exists because ValidatePackage already required a payload for
                    // every file with a NewHash.
                    using (Stream input = zip.GetEntry("files/" + file.Path)!.Open())
                    using (var output = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        input.CopyTo(output);
                        output.Flush(true);
                    }
                    RequireHash(payload, file.NewHash);
                }
            }

            // Revalidate the entire source snapshot after staging and immediately before journaling.
            ValidateSource(root, manifest);
            // The local journal is marked "Applying" before it is written, so the catch block
            // treats a failed journal write as a possible partial apply and attempts recovery.
            journal = journal with { Status = "Applying" };
            // From here on, the journal on disk gives RecoverCore what it needs to undo live
            // changes. Nothing live was modified before this write.
            WriteJournal(journalPath, journal);
            progress?.Report(new UpdateProgress(35, "Backup verified. Applying update…"));

            for (int i = 0; i < manifest.Files.Length; i++) {
                UpdateFile file = manifest.Files[i];
                string live = DeploymentPaths.Resolve(root, file.Path);
                // A null NewHash means the file is removed; otherwise the staged payload replaces
                // or creates the live file, with its parent directory created first.
                if (file.NewHash == null) files.Delete(live);
                else {
                    Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                    files.Replace(WorkFile(work, i, "payload"), live);
                }
                // Progress runs from 35 to 85. With 4 files, i = 0 gives 35 + 50·1/4 = 47 and i =
                // 3 gives 85.
                progress?.Report(new UpdateProgress(35 + (int)(50L * (i + 1) / manifest.Files.Length), "Updating " + file.Path));
            }

            // After all swaps, each deleted path must be gone and each written file must hash to
            // its NewHash.
            foreach (UpdateFile file in manifest.Files) {
                string live = DeploymentPaths.Resolve(root, file.Path);
                if (file.NewHash == null) {
                    if (File.Exists(live)) throw new IOException("Deleted file still exists: " + file.Path);
                } else RequireHash(live, file.NewHash);
            }
            // The whole target snapshot is checked, not just the changed files, so any unchanged
            // file that drifted also fails the commit.
            foreach (var target in manifest.TargetFiles) {
                RequireHash(DeploymentPaths.Resolve(root, target.Path), target.Hash);
            }
            if (ReadBuild(DeploymentPaths.Resolve(root, "app-build.json")) != manifest.ToBuild)
                throw new InvalidDataException("The installed build does not match the target.");
            // The commit is written only after every check passes. This is the last statement
            // inside the try.
            WriteJournal(journalPath, journal with { Status = "Committed" });
        } catch (Exception applyFailure) {
            // Best-effort failure log in the work folder. Only I/O and access errors from writing
            // it are swallowed.
            try { AtomicWrite(Path.Combine(work, "failure.txt"), Encoding.UTF8.GetBytes(applyFailure.ToString())); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (File.Exists(journalPath)) {
                var state = ReadJournal(journalPath);
                // If the journal already records this transaction as committed, the failure is not
                // reported and the method returns without the final progress report.
                if (state?.Status == "Committed" && state.Transaction == transaction) return;
            }
            // Failures before the "Applying" state (validation, staging) rethrow as they are,
            // because live files were not touched.
            if (journal.Status != "Applying") throw;
            try { RecoverCore(root); }
            catch (Exception recoveryFailure) {
                // Both the original failure and the recovery failure are kept, and the message
                // points to the work folder that still holds the backups.
                throw new IOException("Update failed and recovery is incomplete. Keep Sales Assistant closed; retry Recover or contact your installer. Backups: " + work, new AggregateException(applyFailure, recoveryFailure));
            }
            throw new IOException("Update failed; the previous version was restored. Backups and recovery log: " + work, applyFailure);
        }
        progress?.Report(new UpdateProgress(100, "Update verified and committed. You can open Sales Assistant."));
    }

    /// <summary>
    /// Public entry point for rolling back an interrupted update under the installation lock, with
    /// the application closed.
    /// </summary>
    public void Recover(string installDirectory) {
        string root = DeploymentPaths.ValidateInstallDirectory(installDirectory);
        using var lockHandle = InstallationLock.TryAcquire(root)
            ?? throw new IOException("Close Sales Assistant and any other installer before recovery.");
        EnsureNotRunning(root);
        RecoverCore(root);
    }

    /// <summary>
    /// Rolls back the journaled transaction. It does nothing when there is no journal or the
    /// transaction is already committed or rolled back, and throws for any other status except
    /// "Applying".
    /// </summary>
    private void RecoverCore(string root) {
        string journalPath = DeploymentPaths.Resolve(root, ".update-state/journal.json");
        if (!File.Exists(journalPath)) return;
        var journal = ReadJournal(journalPath);
        if (journal.Status is "Committed" or "RolledBack") return;
        if (journal.Status != "Applying" || !Guid.TryParseExact(journal.Transaction, "N", out _))
            throw new InvalidDataException("Recovery journal is invalid. Contact your installer; do not open Sales Assistant.");
        // The manifest is re-verified from the journal with the same key, so a modified journal
        // cannot steer which files get restored.
        var manifest = VerifyManifest(Convert.FromBase64String(journal.Manifest), Convert.FromBase64String(journal.Signature));
        string work = DeploymentPaths.Resolve(root, ".update-state/" + journal.Transaction);
        // First pass: every path is resolved and every backup is hashed before any live file
        // changes, so a damaged backup stops recovery with the installation untouched.
        for (int i = 0; i < manifest.Files.Length; i++) {
            DeploymentPaths.Resolve(root, manifest.Files[i].Path);
            string? hash = manifest.Files[i].OldHash;
            if (hash != null) RequireHash(WorkFile(work, i, "backup"), hash);
        }
        // Second pass runs in reverse delta order. Files the update added (no OldHash) are
        // deleted, and others get their backup back and are re-verified.
        for (int i = manifest.Files.Length - 1; i >= 0; i--) {
            UpdateFile file = manifest.Files[i];
            string live = DeploymentPaths.Resolve(root, file.Path);
            if (file.OldHash == null) files.Delete(live);
            else {
                files.Replace(WorkFile(work, i, "backup"), live);
                RequireHash(live, file.OldHash);
            }
        }
        // The restored app-build.json must name the manifest's source build before the rollback is
        // recorded.
        if (ReadBuild(DeploymentPaths.Resolve(root, "app-build.json")) != manifest.FromBuild)
            throw new InvalidDataException("Recovery build verification failed.");
        // The backups stay in the work folder; only the journal status changes.
        WriteJournal(journalPath, journal with {
            Status = "RolledBack",
            Detail = "Previous version restored; retained backups for diagnosis."
        });
    }

    /// <summary>
    /// Returns the verified manifest together with the exact signed bytes and signature that Apply
    /// stores in the journal.
    /// </summary>
    private (UpdateManifest Manifest, byte[] Raw, byte[] Signature) ValidatePackage(string root, ZipArchive zip) {
        // 10002 equals the 10000-file manifest cap plus manifest.json and manifest.sig.
        if (zip.Entries.Count > 10002) throw new InvalidDataException("Update contains too many entries.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in zip.Entries) {
            DeploymentPaths.ValidateRelativePath(entry.FullName);
            // Entry names are compared case-insensitively, so "A.dll" and "a.dll" count as
            // duplicates. The size total is accumulated inside the condition, and entries whose
            // upper external-attribute bits match the checked file-type value are rejected.
            if (!paths.Add(entry.FullName) || entry.Length > MaxFileSize || (total += entry.Length) > MaxPackageSize
                || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000))
                throw new InvalidDataException("Invalid, duplicate or oversized ZIP entry.");
        }
        byte[] manifestBytes = ReadEntry(zip, "manifest.json", 2 * 1024 * 1024);
        // manifest.sig holds the signature as base64 text, read with a 16 KiB cap and then
        // decoded.
        byte[] signature = Convert.FromBase64String(Encoding.UTF8.GetString(ReadEntry(zip, "manifest.sig", 16 * 1024)));
        // The signature is checked before any payload is hashed or trusted.
        UpdateManifest manifest = VerifyManifest(manifestBytes, signature);
        // Collects every entry name the package is allowed to contain. Entry names here are
        // compared ordinally, unlike the duplicate check above.
        var expected = new HashSet<string>(StringComparer.Ordinal) { "manifest.json", "manifest.sig" };
        foreach (UpdateFile file in manifest.Files) {
            if (file.NewHash == null) continue;
            string entryName = "files/" + file.Path;
            expected.Add(entryName);
            using Stream input = zip.GetEntry(entryName)?.Open() ?? throw new InvalidDataException("Missing payload: " + file.Path);
            // Payloads are hashed as they stream from the archive and compared with the manifest's
            // NewHash, ignoring hex case.
            if (!Convert.ToHexString(SHA256.HashData(input)).Equals(file.NewHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Payload hash mismatch: " + file.Path);
        }
        // Anything beyond the manifest, the signature and the payloads of written files makes the
        // package invalid.
        if (zip.Entries.Any(entry => !expected.Contains(entry.FullName)))
            throw new InvalidDataException("The package contains an unexpected ZIP entry.");
        if (ReadBuild(ReadEntry(zip, "files/app-build.json", 16 * 1024)) != manifest.ToBuild)
            throw new InvalidDataException("Target build metadata does not match the signed manifest.");
        // The live installation must already match the manifest's source state.
        ValidateSource(root, manifest);
        return (manifest, manifestBytes, signature);
    }

    /// <summary>
    /// Verifies the signature over Domain followed by the raw bytes, then parses and checks the
    /// manifest. Every check below runs only on bytes that passed verification.
    /// </summary>
    private UpdateManifest VerifyManifest(byte[] raw, byte[] signature) {
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        // Keys under 2048 bits are rejected even when the signature would verify. The scheme is
        // RSA PKCS#1 v1.5 with SHA-256.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(Domain.Concat(raw).ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Update signature is invalid. Obtain a new package from your installer.");

        // Duplicate property names are rejected before deserialization, so one name can never
        // carry two values.
        RejectDuplicateJson(raw);
        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, Json)
            ?? throw new InvalidDataException("Missing manifest.");
        // The product and format must match, both build ids must be well-formed and different, and
        // the delta must hold 1 to 10000 entries.
        if (manifest.Product != "SalesAssistant" || manifest.Format != 1 || !ValidBuild(manifest.FromBuild) || !ValidBuild(manifest.ToBuild) || manifest.FromBuild == manifest.ToBuild
            || manifest.Files == null || manifest.Files.Length is < 1 or > 10000)
            throw new InvalidDataException("Unsupported update manifest.");
        var deltaPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFile file in manifest.Files) {
            // Each delta entry needs an allowed deployment path, unique case-insensitively, and
            // hashes that are null or 64 hex digits. It must also change something: not both
            // hashes null, and not equal hashes.
            if (file == null || !DeploymentPaths.IsDeploymentFile(file.Path) || !deltaPaths.Add(file.Path) || !ValidHash(file.OldHash) || !ValidHash(file.NewHash)
                || (file.OldHash == null && file.NewHash == null) || (file.OldHash != null && file.OldHash.Equals(file.NewHash, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Forbidden or duplicate deployment file.");
        }
        // The delta must replace app-build.json in place, which lets the build checks before and
        // after the swap confirm the change.
        if (!manifest.Files.Any(file => file.Path == "app-build.json" && file.OldHash != null && file.NewHash != null))
            throw new InvalidDataException("Update must replace app-build.json.");
        var baseline = ValidateSnapshot(manifest.BaselineFiles);
        var target = ValidateSnapshot(manifest.TargetFiles);
        var changes = manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        // For each path in either snapshot, the delta must list it exactly when its hash differs.
        // For example, a path with hash H1 in the baseline and absent from the target must appear
        // as OldHash H1, NewHash null.
        foreach (string path in baseline.Keys.Union(target.Keys, StringComparer.OrdinalIgnoreCase)) {
            string? before = baseline.GetValueOrDefault(path);
            string? after = target.GetValueOrDefault(path);
            bool changed = !string.Equals(before, after, StringComparison.OrdinalIgnoreCase);
            if (changed != changes.ContainsKey(path)) throw new InvalidDataException("Delta does not match the complete deployment snapshots.");
            if (changed && (!string.Equals(changes[path].OldHash, before, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(changes[path].NewHash, after, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidDataException("Delta hash does not match the deployment snapshots.");
            }
        }
        // Delta paths that appear in neither snapshot are rejected too.
        if (changes.Keys.Any(path => !baseline.ContainsKey(path) && !target.ContainsKey(path)))
            throw new InvalidDataException("Delta contains a file outside the deployment snapshots.");
        return manifest;
    }
    /// <summary>
    /// Turns a snapshot into a case-insensitive path-to-hash map. Unlike delta entries, every
    /// snapshot entry must have a hash.
    /// </summary>
    private static Dictionary<string, string> ValidateSnapshot(UpdateSnapshotFile[] snapshot) {
        if (snapshot == null || snapshot.Length is < 1 or > 10000) throw new InvalidDataException("Complete deployment hashes are required.");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in snapshot) {
            if (file == null || !DeploymentPaths.IsDeploymentFile(file.Path) || file.Hash == null || !ValidHash(file.Hash) || !values.TryAdd(file.Path, file.Hash))
                throw new InvalidDataException("Invalid deployment snapshot.");
        }
        // Walks each path's parent prefixes. For "bin/x/a.dll" it checks "bin/x" and then "bin",
        // and throws if either is itself a listed file.
        foreach (string path in values.Keys) {
            int separator = path.LastIndexOf('/');
            while (separator > 0) {
                if (values.ContainsKey(path[..separator])) throw new InvalidDataException("A deployment file is also used as a parent directory.");
                separator = path.LastIndexOf('/', separator - 1);
            }
        }
        // Both snapshots must include the build metadata and the main executable.
        if (!values.ContainsKey("app-build.json") || !values.ContainsKey("SalesAssistant.exe")) throw new InvalidDataException("Deployment snapshot is missing required application files.");
        return values;
    }

    /// <summary>
    /// Checks that the live installation is exactly at FromBuild. Every baseline file must be
    /// present with its hash, and every delta path must be in its expected old state.
    /// </summary>
    private static void ValidateSource(string root, UpdateManifest manifest) {
        string build = ReadBuild(DeploymentPaths.Resolve(root, "app-build.json"));
        if (build != manifest.FromBuild)
            throw new InvalidDataException("Current version / 当前版本: " + build + "\nThis package requires / 此更新包要求: " + manifest.FromBuild + ". Obtain the matching update or full installer. / 请使用匹配的更新包或完整安装包。");
        foreach (var baseline in manifest.BaselineFiles) {
            RequireHash(DeploymentPaths.Resolve(root, baseline.Path), baseline.Hash);
        }
        foreach (UpdateFile file in manifest.Files) {
            string path = DeploymentPaths.Resolve(root, file.Path);
            // A directory at a delta path would break the delete or replace, so it is rejected up
            // front.
            if (Directory.Exists(path)) throw new InvalidDataException("A directory occupies an update file path.");
            if (file.OldHash == null) {
                // A file the update adds must not already exist.
                if (File.Exists(path)) throw new InvalidDataException("A new file already exists: " + file.Path);
            } else RequireHash(path, file.OldHash);
        }
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    private static bool ValidBuild(string? value) => value is { Length: > 0 and <= 128 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Null means "absent" and is allowed. Otherwise it must be a 64-character hex string, the
    /// length of a SHA-256 hex digest.
    /// </summary>
    private static bool ValidHash(string? value) => value == null || (value.Length == 64 && value.All(char.IsAsciiHexDigit));

    private static string ReadBuild(string path) {
        // Uses the same 16 KiB limit that ValidatePackage applies to the packaged app-build.json.
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Invalid build metadata.");
        return ReadBuild(File.ReadAllBytes(path));
    }

    private static string ReadBuild(byte[] bytes) {
        RejectDuplicateJson(bytes);
        using JsonDocument document = JsonDocument.Parse(bytes);
        // The root must be a JSON object with a BuildId property; its value must pass ValidBuild.
        string? build = document.RootElement.GetProperty("BuildId").GetString();
        if (!ValidBuild(build)) throw new InvalidDataException("Invalid build identifier.");
        return build!;
    }

    private static void RejectDuplicateJson(byte[] bytes) {
        using JsonDocument document = JsonDocument.Parse(bytes);
        ValidateJsonPropertyUniqueness(document.RootElement);
    }

    /// <summary>
    /// Recursively checks objects and arrays; names are compared ordinally. For example,
    /// {"a":[{"b":1,"b":2}]} is rejected at the inner object.
    /// </summary>
    internal static void ValidateJsonPropertyUniqueness(JsonElement element) {
        if (element.ValueKind == JsonValueKind.Object) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject()) {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate JSON property.");
                ValidateJsonPropertyUniqueness(property.Value);
            }
        } else if (element.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement item in element.EnumerateArray()) ValidateJsonPropertyUniqueness(item);
        }
    }

    private static byte[] ReadEntry(ZipArchive zip, string name, int limit) {
        // The limit is checked against the entry's declared length and again against the bytes
        // actually read.
        ZipArchiveEntry entry = zip.GetEntry(name) ?? throw new InvalidDataException("Missing " + name);
        if (entry.Length > limit) throw new InvalidDataException("Oversized " + name);
        using Stream stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        if (buffer.Length > limit) throw new InvalidDataException("Oversized " + name);
        return buffer.ToArray();
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and compares hex without regard to case, because
    /// Convert.ToHexString returns uppercase. The path goes through
    /// DeploymentPaths.RejectReparsePoints before it is opened.
    /// </summary>
    private static void RequireHash(string path, string hash) {
        DeploymentPaths.RejectReparsePoints(path);
        using var stream = File.OpenRead(path);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("File hash mismatch: " + Path.GetFileName(path) + ". Use the full installer for a damaged installation.");
    }

    /// <summary>
    /// The index is padded to five digits and combined with a suffix ("backup" or "payload") inside
    /// the work folder.
    /// </summary>
    private static string WorkFile(string work, int index, string suffix) =>
        DeploymentPaths.Resolve(work, index.ToString("D5") + "." + suffix);

    /// <summary>
    /// Copies into a uniquely named temp file beside the destination, flushes it to disk, then
    /// swaps it into place. The finally block removes the temp file if the swap did not consume it.
    /// </summary>
    internal static void AtomicCopy(string source, string destination) {
        DeploymentPaths.RejectReparsePoints(source);
        DeploymentPaths.RejectReparsePoints(destination);
        string temp = destination + ".update-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                input.CopyTo(output);
                output.Flush(true);
            }
            ReplaceTemp(temp, destination);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Same temp-file-then-swap pattern as AtomicCopy, for in-memory data. It writes the journal
    /// and failure.txt.
    /// </summary>
    private static void AtomicWrite(string path, byte[] data) {
        DeploymentPaths.RejectReparsePoints(path);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(data);
                output.Flush(true);
            }
            ReplaceTemp(temp, path);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void ReplaceTemp(string temp, string target) {
        DeploymentPaths.RejectReparsePoints(target);
        // File.Replace is used when the target exists, with no extra backup file; otherwise the
        // temp file is moved into place.
        if (File.Exists(target)) File.Replace(temp, target, null);
        else File.Move(temp, target);
    }

    private static Journal ReadJournal(string path) {
        // Journals over 4 MiB are rejected before they are read into memory.
        if (new FileInfo(path).Length > 4L * 1024 * 1024) throw new InvalidDataException("Recovery journal is too large.");
        byte[] bytes = File.ReadAllBytes(path);
        RejectDuplicateJson(bytes);
        return JsonSerializer.Deserialize<Journal>(bytes, Json)
            ?? throw new InvalidDataException("Recovery journal is invalid.");
    }
    /// <summary>
    /// Every journal state change goes through AtomicWrite, so journal.json is replaced by a
    /// complete new file.
    /// </summary>
    private static void WriteJournal(string path, Journal journal) => AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(journal, Json));

    /// <summary>
    /// Throws if any process named SalesAssistant runs this installation's executable; processes
    /// started from other folders are ignored.
    /// </summary>
    private static void EnsureNotRunning(string root) {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("SalesAssistant")) {
            using (process) {
                string? path;
                try { path = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) {
                    // If the module path cannot be read, a process that is still alive is treated
                    // as running, and one that has exited is skipped.
                    if (!process.HasExited) throw new IOException("Close Sales Assistant before updating.", ex);
                    continue;
                }
                if (path != null && Path.GetFullPath(path).Equals(Path.Combine(root, "SalesAssistant.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Close Sales Assistant before updating. / 请先关闭主软件。");
            }
        }
    }

    /// <summary>
    /// Persisted recovery state. Status is one of the strings used above, Transaction names the
    /// work folder, and Manifest and Signature are base64 of the exact signed bytes.
    /// </summary>
    private sealed record Journal(string Status, string Transaction, string Manifest, string Signature, string? Detail);
}
