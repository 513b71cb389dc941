/*
 * Reads, evaluates and activates a device-bound license file, running each file access under a
 * named mutex derived from the file's path. Check evaluates whatever is stored, and CurrentOwner
 * reads owner details only when the device binding verifies. Activate normalizes the incoming
 * content, checks its grant and owner against the stored license, and writes it only when
 * evaluation allows.
 */
namespace SalesAssistant.Core;

public sealed class LicenseSession
{
    private readonly string uuid;
    private readonly string key;
    private readonly string path;
    private readonly string mutexName;
    public string DeviceUuid => uuid;

    public bool IsFreeEdition => Check().Kind == "Free";
    /// <summary>
    /// Keeps the key and file path, so the new session locks on the same mutex.
    /// </summary>
    public LicenseSession ForDevice(string deviceUuid) => new(deviceUuid, key, path);

    public LicenseSession(string uuid, string publicKey, string licensePath, ITrialStateStore? stateStore = null, Func<DateTimeOffset>? clock = null)
    {
        this.uuid = uuid; key = publicKey; path = Path.GetFullPath(licensePath);
        // Hashing the upper-cased full path gives every session opening the same file, in any
        // letter case, the same lock name in the local session namespace.
        mutexName = @"Local\SalesAssistant.License." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
    }

    public LicenseEvaluation Check() => Locked(() => Evaluate(ReadLicense()));

    public OwnerLicense? CurrentOwner() => Locked(() =>
    {
        var content = ReadLicense();
        return content is not null && DeviceBinding.Verify(content, uuid, key) == DeviceBindingStatus.Allowed
            ? OwnerLicense.Read(content, key) : null;
    });

    public string IssuerPublicKey => key;

    public LicenseEvaluation Activate(string content, bool confirmOwnerChange = false) => Locked(() =>
    {
        string normalized;
        try { normalized = LicenseCodec.Normalize(content); }
        catch (Exception e) when (e is FormatException or System.Text.DecoderFallbackException) { return new(DeviceBindingStatus.InvalidBinding); }
        if (LicenseGrant.Read(normalized, uuid, key, out var bindingStatus) is null) return new(bindingStatus);
        var existing = ReadLicense();
        var incomingOwner = OwnerLicense.Read(normalized, key);
        var existingOwner = existing is null ? null : OwnerLicense.Read(existing, key);
        // Once an owner license is stored, new content must also carry an owner, and a different
        // purchase id is refused unless the caller confirms the change.
        if (existingOwner is not null && (incomingOwner is null || (existingOwner.PurchaseId != incomingOwner.PurchaseId && !confirmOwnerChange))) return new(DeviceBindingStatus.InvalidBinding);
        // A stored Full grant is kept when the new content has no owner, and Full is reported
        // without writing anything.
        if (existing is { } existingLicense && LicenseGrant.Read(existingLicense, uuid, key, out _)?.Kind == "Full" && incomingOwner is null) return new(DeviceBindingStatus.Allowed, "Full");
        var evaluation = Evaluate(normalized);
        if (!evaluation.Allowed) return evaluation;
        // Writes only after evaluation allows, so a rejected license never replaces the stored
        // one.
        LicenseStore.Write(normalized, path);
        return evaluation;
    });

    public bool ShouldRemind() => false;
    public void MarkReminded() { }

    /// <summary>
    /// Files over 16 KB are not read; a placeholder string is evaluated in their place.
    /// </summary>
    private string? ReadLicense() => !File.Exists(path) ? null : new FileInfo(path).Length > 16 * 1024 ? "invalid" : File.ReadAllText(path);
    private LicenseEvaluation Evaluate(string? content)
    {
        // With no license file, an ".initialized" marker means setup already happened, so the
        // absence is a missing binding; without the marker the Free edition applies.
        if (content is null)
            return File.Exists(path + ".initialized")
                ? new LicenseEvaluation(DeviceBindingStatus.MissingBinding)
                : new LicenseEvaluation(DeviceBindingStatus.Allowed, "Free");
        var grant = LicenseGrant.Read(content, uuid, key, out var status);
        if (grant is null) return new LicenseEvaluation(status);
        // Any grant kind other than "Full" counts as Free.
        return grant.Kind == "Full"
            ? new LicenseEvaluation(DeviceBindingStatus.Allowed, "Full")
            : new LicenseEvaluation(DeviceBindingStatus.Allowed, "Free");
    }

    private T Locked<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, mutexName);
        var owned = false;
        try
        {
            // Waits up to 10 seconds; an abandoned mutex still passes ownership to this thread, so
            // it counts as acquired.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Authorization is busy. Please try again.");
            return action();
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }
}
