/*
 * Holds a JSON meeting record with local-date display helpers, a signature-checked device-bound
 * licence reader, rules for normalizing and formatting profile fields, and a table that records
 * which machine last wrote each database record. The licence reader verifies the RSA signature
 * over the still-encoded payload before decoding it, and any parse or crypto failure yields null.
 * Provenance is kept only when the record_origin table exists; whether it exists is cached per
 * connection, and Create resets that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;

/// <summary>Scheduled meeting with a contact, serialized as JSON.</summary>
public sealed class Meeting
{
    /// <summary>
    /// Excluded from JSON and settable only inside this assembly.
    /// </summary>
    [JsonIgnore]
    public bool IsSummary { get; internal set; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ContactId { get; set; } = "";
    public DateTimeOffset? StartsAt { get; set; }
    public string Subject { get; set; } = "appointment";
    public string Result { get; set; } = "";
    public bool IsCompleted { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// All-day meetings take the offset's own date without converting to local time, so a midnight
    /// start is not pushed back a day in a zone behind it. A missing start gives DateTime.MinValue.
    /// </summary>
    [JsonIgnore] public DateTime ScheduledLocalDate => !IsAllDay ? StartsAt?.LocalDateTime.Date ?? DateTime.MinValue : StartsAt?.Date ?? DateTime.MinValue;
    [JsonIgnore] public string ClockLabel => IsAllDay ? TextCatalog.Get("All day") : StartsAt?.ToLocalTime().ToString("HH:mm") ?? "";
    /// <summary>
    /// Empty when there is no start; otherwise the date is followed by either the local clock time
    /// or the "All day" label.
    /// </summary>
    public string DisplayTime => StartsAt.HasValue ? $"{ScheduledLocalDate:yyyy-MM-dd} {ClockLabel}" : "";
}
/// <summary>Signed subscription certificate bound to a device.</summary>
public sealed class OwnerLicense
{
    public string PurchaseId { get; }
    public string Purchaser { get; }
    public string Role { get; }
    public string DeviceHash { get; }
    public string DevicePublicKey { get; }
    public IReadOnlyList<string> PredecessorDeviceHashes { get; }
    public string Certificate { get; }
    public long IssuedUtcTicks { get; }
    private OwnerLicense(Payload p, string certificate)
    {
        PurchaseId = p.PurchaseId;
        Purchaser = p.Purchaser;
        Role = p.Role;
        DeviceHash = p.DeviceHash;
        DevicePublicKey = p.DevicePublicKey;
        // Copies the payload array into a new read-only wrapper.
        PredecessorDeviceHashes = Array.AsReadOnly(p.PredecessorDeviceHashes.ToArray());
        // Keeps the whole signed envelope text, not just the payload.
        Certificate = certificate;
        IssuedUtcTicks = p.IssuedUtcTicks;
    }
    private sealed record Envelope(int Version, string Payload, string Signature);
    private sealed record Payload(string LicenseId, string PurchaseId, string Purchaser, string Role, string DeviceHash, string DevicePublicKey, string[] PredecessorDeviceHashes, long IssuedUtcTicks);
    /// <summary>Reads a version 3 licence: the Base64 payload must carry the issuer's signature over "SalesAssistant|owner-v3|" + payload and valid ids and device hashes; null otherwise.</summary>
    public static OwnerLicense? Read(string content, string issuerKeyXml)
    {
        try
        {
            // Requires version 3 and non-null payload and signature strings; any other envelope
            // returns null.
            if (JsonSerializer.Deserialize<Envelope>(content) is not { Version: 3, Payload: { } payload, Signature: { } signature }) return null;
            using var rsa = RSA.Create();
            rsa.FromXmlString(issuerKeyXml);
            // The signature covers the fixed prefix plus the Base64 text itself, so the payload is
            // verified before it is decoded or parsed.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes("SalesAssistant|owner-v3|" + payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            var p = JsonSerializer.Deserialize<Payload>(Convert.FromBase64String(payload));
            // Null-checks the text fields first, then requires both ids to be valid and the
            // current and every predecessor device hash to be well-formed.
            return p is { Purchaser: not null, Role: not null, DevicePublicKey: not null, PredecessorDeviceHashes: { } previous } && Id(p.LicenseId) && Id(p.PurchaseId) && Hash(p.DeviceHash) && previous.All(Hash)
                ? new OwnerLicense(p, content) : null;
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentException or System.Xml.XmlException or InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Accepts only 32 hex digits without hyphens and rejects the all-zero GUID.
    /// </summary>
    internal static bool Id(string value) => Guid.TryParseExact(value, "N", out var g) && g != Guid.Empty;
    /// <summary>
    /// Requires exactly 64 uppercase hex characters, which is the form Convert.ToHexString gives
    /// for a SHA-256 digest; lowercase input fails.
    /// </summary>
    internal static bool Hash(string value) => value is not null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
/// <summary>Formats and validates known profile values.</summary>
public static class ProfileValues
{
    public static bool IsPhone(string key) => key is "Mobile" or "SpouseMobile" or "HomePhone" or "BizPhone" or "Fax";
    /// <summary>Displays ten-digit North American telephone numbers in the conventional 3-3-4 form.</summary>
    public static string FormatPhone(string value) => System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{10}$") ? $"{value[..3]}-{value.Substring(3, 3)}-{value[6..]}" : value;
    /// <summary>
    /// Matches "DateOfBirth" and any key ending in "DOB".
    /// </summary>
    public static bool IsDate(string key) => key is "DateOfBirth" || key.EndsWith("DOB");
    public static bool IsSin(string key) => key.EndsWith("SIN");
    public static string Normalize(string key, string value, string original)
    {
        // Returns an unchanged value as it is, untrimmed and unvalidated, so stored values that
        // would fail the rules below are kept while they go unedited.
        if (value == original) return value;
        value = value.Trim();
        if (value.Length == 0) return "";
        if (IsDate(key))
        {
            // Accepts either the hyphenated or the compact eight-digit form and always returns the
            // hyphenated form.
            if (!DateOnly.TryParseExact(value, ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("Enter a valid date in YYYY-MM-DD format.");
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (IsSin(key))
        {
            // Strips separators first, so "123 456-789" becomes "123456789" and then passes the
            // nine-digit check.
            value = value.Replace("-", "").Replace(" ", "");
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{9}$")) throw new ArgumentException("SIN must contain exactly 9 digits.");
        }
        return value;
    }
    /// <summary>
    /// Inserts hyphens only into a bare nine-digit string; anything else is shown unchanged.
    /// </summary>
    public static string FormatSin(string value) => System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{9}$") ? $"{value[..3]}-{value.Substring(3, 3)}-{value[6..]}" : value;
}
/// <summary>Records which device last wrote each record.</summary>
internal static class RecordProvenance
{
    private sealed record EnabledState(bool Enabled);
    /// <summary>
    /// The cache is keyed weakly by connection, so an entry goes away with its connection and never
    /// keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, EnabledState> states = [];
    internal static void Create(SqliteConnection c, SqliteTransaction? tx)
    {
        Database.Execute(c, tx, "CREATE TABLE IF NOT EXISTS record_origin(kind TEXT NOT NULL,id TEXT NOT NULL,device TEXT NOT NULL,version INTEGER NOT NULL,fingerprint TEXT NOT NULL,PRIMARY KEY(kind,id))");
        // Drops any cached "disabled" result so the next check sees the new table.
        states.Remove(c);
    }
    private static bool Enabled(SqliteConnection c, SqliteTransaction? tx)
    {
        return states.GetValue(c, _ =>
        {
            using var p = Database.Command(c, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='record_origin'");
            return new EnabledState(p.ExecuteScalar() is not null);
        }).Enabled;
    }
    /// <summary>
    /// Hashes the JSON together with the deleted flag, so soft-deleting a record changes its
    /// fingerprint even when the JSON stays the same.
    /// </summary>
    private static string Fingerprint(Entity e) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(e.Json + "|" + e.Deleted)));
    internal static void Write(SqliteConnection c, SqliteTransaction? tx, Entity e)
    {
        // Records of kind "report" never get provenance.
        if (!Enabled(c, tx) || e.Kind == "report") return;
        Database.Execute(c, tx, "INSERT INTO record_origin VALUES($k,$i,$d,$v,$f) ON CONFLICT(kind,id) DO UPDATE SET device=excluded.device,version=excluded.version,fingerprint=excluded.fingerprint",
            ("$k", e.Kind), ("$i", e.Id), ("$d", Environment.MachineName), ("$v", e.Version), ("$f", Fingerprint(e)));
        // Any tracked write also marks the identity row in slot 1 with the purpose "Working".
        Database.Execute(c, tx, "UPDATE database_identity SET json=json_set(json,'$.Purpose','Working') WHERE slot=1");
    }
    internal static void Purged(SqliteConnection c, SqliteTransaction? tx, string id, long version)
    {
        if (!Enabled(c, tx)) return;
        // Stores the "purged" marker as the fingerprint, and the given version is later compared
        // with the contact's deleted_at.
        Database.Execute(c, tx, "INSERT INTO record_origin VALUES('contact',$i,$d,$v,'purged') ON CONFLICT(kind,id) DO UPDATE SET device=excluded.device,version=excluded.version,fingerprint=excluded.fingerprint",
            ("$i", id), ("$d", Environment.MachineName), ("$v", version));
        // Removes provenance for the other records whose file_no points at the purged contact.
        Database.Execute(c, tx, "DELETE FROM record_origin WHERE kind<>'contact' AND id IN (SELECT id FROM entities WHERE file_no=$id)", ("$id", id));
    }
    /// <summary>Returns the device only when the supplied record is still the version that device wrote.</summary>
    internal static string Read(SqliteConnection c, string kind, string id, Entity? entity)
    {
        if (!Enabled(c, null)) return "";
        using var q = Database.Command(c, null, "SELECT device,version,fingerprint FROM record_origin WHERE kind=$k AND id=$i", ("$k", kind), ("$i", id));
        using var r = q.ExecuteReader();
        if (!r.Read()) return "";
        var device = r.GetString(0); var version = r.GetInt64(1); var fingerprint = r.GetString(2);
        // With an entity given, the device counts only if neither the version nor the content has
        // changed since that device wrote it.
        if (entity is not null) return entity.Version == version && Fingerprint(entity) == fingerprint ? device : "";
        // Without an entity, only a purged-contact marker can still name a device.
        if (kind != "contact" || fingerprint != "purged") return "";
        using var deleted = Database.Command(c, null, "SELECT deleted_at FROM purged_contacts WHERE contact_id=$id", ("$id", id));
        // The purge row must exist and its deleted_at must equal the stored version; otherwise the
        // result is empty.
        return deleted.ExecuteScalar() is long deletedAt && deletedAt == version ? device : "";
    }
}
