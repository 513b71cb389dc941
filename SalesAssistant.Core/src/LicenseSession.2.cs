/*
 * Decides whether this device may run, based on the licence file and, for a trial, a stored trial
 * state. Every public operation runs inside Locked, a named mutex derived from the licence path,
 * so processes sharing the file do not interleave their reads and writes. Evaluate turns licence
 * text into a LicenseEvaluation: a full grant is allowed outright, while a trial is checked
 * against the clock, its device hash and a 90-day window starting at first activation. Activate
 * verifies new text, guards the installed owner, and writes the file only when the result is
 * allowed. The reminder methods read the same evaluation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SalesAssistant.Core;

public sealed class LicenseSession
{
    private readonly string uuid;
    private readonly string key;
    private readonly string path;
    private readonly string mutexName;
    private readonly ITrialStateStore store;
    private readonly Func<DateTimeOffset> clock;

    public string DeviceUuid => uuid;
    /// <summary>
    /// Returns a new session for another device uuid, sharing the same key, licence path, store and
    /// clock.
    /// </summary>
    public LicenseSession ForDevice(string deviceUuid) => new(deviceUuid, key, path, store, clock);

    public LicenseSession(
        string uuid,
        string publicKey,
        string licensePath,
        ITrialStateStore? stateStore = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.uuid = uuid;
        key = publicKey;
        path = Path.GetFullPath(licensePath);
        // By default, a TrialStateStore for this licence path keeps the trial state.
        store = stateStore ?? new TrialStateStore(path);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Uppercasing the full path makes paths that differ only in case share one mutex, and
        // "Local\\" scopes the mutex to the current session.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
        mutexName = "Local\\SalesAssistant.License." + Convert.ToHexString(hash);
    }

    public LicenseEvaluation Check() => Locked(() => Evaluate(ReadLicense(), false));

    public OwnerLicense? CurrentOwner() => Locked(() =>
        {
            var text = ReadLicense();
            return text is not null && DeviceBinding.Verify(text, uuid, key) == DeviceBindingStatus.Allowed
                ? OwnerLicense.Read(text, key)
                : null;
        });

    public string IssuerPublicKey => key;

    public LicenseEvaluation Activate(string content, bool confirmOwnerChange = false) => Locked(() =>
    {
        string text;
        try { text = LicenseCodec.Normalize(content); }
        catch (Exception ex) when (ex is FormatException or System.Text.DecoderFallbackException)
        {
            return new(DeviceBindingStatus.InvalidBinding);
        }
        var grant = LicenseGrant.Read(text, uuid, key, out var status);
        if (grant is null) return new(status);
        var installed = ReadLicense();
        var newOwner = OwnerLicense.Read(text, key);
        var currentOwner = installed is null ? null : OwnerLicense.Read(installed, key);
        // Once an owner licence is installed, the new text must also carry an owner, and a
        // different PurchaseId is accepted only with confirmOwnerChange.
        if (currentOwner is not null && (newOwner is null ||
            (currentOwner.PurchaseId != newOwner.PurchaseId && !confirmOwnerChange)))
            return new(DeviceBindingStatus.InvalidBinding);
        // When the new text has no owner, an installed full licence is kept and reported as Full,
        // and nothing is written.
        if (installed is not null &&
            LicenseGrant.Read(installed, uuid, key, out var installedStatus)?.Kind == "Full" &&
            newOwner is null)
            return new(DeviceBindingStatus.Allowed, "Full");
        // A trial state may be created only when a trial is activated with no licence installed.
        var result = Evaluate(text, grant.Kind == "Trial" && installed is null);
        if (!result.Allowed) return result;
        LicenseStore.Write(text, path);
        return result;
    });

    public bool ShouldRemind() => Locked(() =>
    {
        var result = Evaluate(ReadLicense(), false);
        // Returns true for an allowed trial with 10 or fewer days left that has not yet been
        // reminded on today's local date.
        return result.Allowed && result.Kind == "Trial" && result.RemainingDays <= 10 &&
            store.Read()?.ReminderDate != Today();
    });

    public void MarkReminded() => Locked(() =>
    {
        var result = Evaluate(ReadLicense(), false);
        if (result.Allowed && result.Kind == "Trial" && result.RemainingDays <= 10)
        {
            var state = store.Read();
            // Without a stored state nothing is written; the true return value exists only to
            // satisfy Locked.
            if (state is not null) store.Write(state with { ReminderDate = Today() });
        }
        return true;
    });

    private string Today()
    {
        var local = clock().ToLocalTime();
        return local.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    private string? ReadLicense()
    {
        if (!File.Exists(path)) return null;
        // Files over 16 KiB are not read; the literal text "invalid" is evaluated in their place.
        return new FileInfo(path).Length <= 16 * 1024 ? File.ReadAllText(path) : "invalid";
    }

    private LicenseEvaluation Evaluate(string? content, bool canStart)
    {
        if (content is null) return new(DeviceBindingStatus.MissingBinding);
        var grant = LicenseGrant.Read(content, uuid, key, out var status);
        if (grant is null) return new(status);
        if (grant.Kind == "Full") return new(DeviceBindingStatus.Allowed, "Full");
        try
        {
            var now = clock().UtcTicks;
            // A clock that reads more than 10 minutes before the licence's issue time gives a
            // ClockError.
            if (now < grant.IssuedUtcTicks - TimeSpan.FromMinutes(10).Ticks)
                return new(DeviceBindingStatus.ClockError, "Trial");
            var state = store.Read();
            if (state is null)
            {
                if (!canStart) return new(DeviceBindingStatus.InvalidTrialState, "Trial");
                var hash = LicenseCodec.MachineCode(uuid).Split('-')[2];
                state = new(hash, now, now, null);
            }
            var currentHash = LicenseCodec.MachineCode(uuid).Split('-')[2];
            // The state must name this device and hold tick values that keep the 90-day expiry
            // within DateTimeOffset's range.
            if (state.DeviceHash != currentHash || state.FirstActivatedUtcTicks <= 0 ||
                state.LastSeenUtcTicks < state.FirstActivatedUtcTicks ||
                state.LastSeenUtcTicks > DateTimeOffset.MaxValue.UtcTicks ||
                state.FirstActivatedUtcTicks > DateTimeOffset.MaxValue.UtcTicks - TimeSpan.FromDays(90).Ticks)
                return new(DeviceBindingStatus.InvalidTrialState, "Trial");
            var firstActivated = new DateTimeOffset(state.FirstActivatedUtcTicks, TimeSpan.Zero);
            var expires = firstActivated.AddDays(90);
            // A clock more than 10 minutes behind the last seen time gives a ClockError. Smaller
            // steps back are absorbed by Math.Max below, so the last seen time never moves
            // backwards.
            if (now < state.LastSeenUtcTicks - TimeSpan.FromMinutes(10).Ticks)
                return new(DeviceBindingStatus.ClockError, "Trial", expires, 0);
            now = Math.Max(now, state.LastSeenUtcTicks);
            // The state is written on every evaluation, whether expired or not, which also stores
            // a newly started trial.
            store.Write(state with { LastSeenUtcTicks = now });
            // One day is 864,000,000,000 ticks, and partial days round up: 1.5 days left reports
            // 2, and 0 or less reports 0.
            var remaining = Math.Max(0, (int)Math.Ceiling((expires.UtcTicks - now) / 864_000_000_000.0));
            return now >= expires.UtcTicks
                ? new(DeviceBindingStatus.TrialExpired, "Trial", expires, remaining)
                : new(DeviceBindingStatus.Allowed, "Trial", expires, remaining);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or ArgumentException or InvalidDataException)
        {
            return new(DeviceBindingStatus.InvalidTrialState, "Trial");
        }
    }

    private T Locked<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, mutexName);
        var acquired = false;
        try
        {
            // Waits up to 10 seconds. A mutex left behind by a process that ended while holding it
            // still counts as acquired.
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }
            if (!acquired) throw new IOException("Authorization is busy. Please try again.");
            return action();
        }
        finally
        {
            // The mutex is released only when it was acquired, because releasing a mutex that is
            // not held throws.
            if (acquired) mutex.ReleaseMutex();
        }
    }
}
