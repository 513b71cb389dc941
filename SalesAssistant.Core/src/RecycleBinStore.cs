/*
 * Keeps a recycle bin for contacts: a contact is in the bin while its deleted tick is set, and it
 * can be listed, restored or purged for good. Callers first take a snapshot with Capture or a
 * listing method; each snapshot holds a version, the later of the modified and deleted ticks.
 * MoveToTrash, Restore and Purge then check every snapshot again inside one write transaction and
 * throw the catalog message if any contact has changed since. Purging records ids in
 * purged_contacts, and ApplyPurges then deletes the linked rows and scrubs merge reports.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

public sealed class RecycleBinStore {
    private readonly Database db;

    public RecycleBinStore(string databasePath) {
        db = new Database(databasePath);
    }

    public RecycleBinStore(ContactStore contacts) {
        db = contacts.Session;
    }

    /// <summary>
    /// Thrown whenever a snapshot no longer matches the stored rows, so the caller must re-read
    /// before acting.
    /// </summary>
    private static InvalidOperationException Changed() => new(TextCatalog.Get("客户状态已有变化，请刷新后重新选择。"));

    private static ContactDeletionTarget Snapshot(Entity e) {
        var contact = Database.Unpack<Contact>(e);
        return new ContactDeletionTarget(e.Id, contact.Field("Contact"), contact.FileNo, e.Version,
            e.Deleted is { } tick ? new DateTimeOffset(tick, TimeSpan.Zero) : null);
    }

    /// <summary>
    /// Returns one snapshot per distinct id, in order of first appearance. It throws if any id is
    /// missing or not in the requested bin state.
    /// </summary>
    public IReadOnlyList<ContactDeletionTarget> Capture(IEnumerable<string> contactIds, bool deleted) {
        using var c = db.Open();
        // The read-only transaction gives every batch the same view of the data.
        using var tx = c.BeginTransaction(deferred: true);
        var unique = contactIds.Distinct(StringComparer.Ordinal).ToArray();
        var rows = new Dictionary<string, ContactDeletionTarget>();
        // Ids go in batches of 500 as a JSON array that json_each expands, so the query keeps one
        // parameter per batch.
        foreach (var batch in unique.Chunk(500)) {
            foreach (var target in ReadTargets(c, tx,
                         " AND " + (deleted ? "deleted IS NOT NULL" : "deleted IS NULL") + " AND id IN (SELECT value FROM json_each($ids))",
                         ("$ids", JsonSerializer.Serialize(batch)))) {
                rows.Add(target.ContactId, target);
            }
        }
        // A shortfall means some id is unknown or has moved in or out of the bin.
        if (rows.Count != unique.Length) throw Changed();
        tx.Commit();
        return unique.Select(id => rows[id]).ToList();
    }

    public IReadOnlyList<ContactDeletionTarget> ListDeleted() {
        using var c = db.Open();
        return ReadTargets(c, null, " AND deleted IS NOT NULL ORDER BY deleted DESC,id");
    }

    private static List<ContactDeletionTarget> ReadTargets(SqliteConnection c, SqliteTransaction tx, string suffix, params (string, object?)[] args) {
        // Only the bin listings, whose suffix puts ORDER BY straight after the deleted filter, are
        // forced onto the trash index; Capture's id filter gets no hint.
        var hint = suffix.StartsWith(" AND deleted IS NOT NULL ORDER BY", StringComparison.Ordinal) ? " INDEXED BY ix_contact_trash" : "";
        // Column 3 is the version: the later of modified and deleted ticks, so moving to the bin
        // also changes the version.
        using var q = Database.Command(c, tx, "SELECT id,COALESCE(json_extract(json,'$.Fields.Contact'),''),json_extract(json,'$.FileNo'),MAX(modified,COALESCE(deleted,0)),deleted FROM entities" + hint + " WHERE kind='contact'" + suffix, args);
        using var r = q.ExecuteReader();
        var targets = new List<ContactDeletionTarget>();
        while (r.Read()) targets.Add(new ContactDeletionTarget(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3),
            r.IsDBNull(4) ? null : new DateTimeOffset(r.GetInt64(4), TimeSpan.Zero)));
        return targets;
    }

    /// <summary>
    /// Count and page share one transaction so the total matches the page.
    /// </summary>
    public (IReadOnlyList<ContactDeletionTarget> Page, int Total) QueryDeleted(int offset = 0, int limit = 50, string sort = "DeletedLocal", bool descending = true) {
        using var c = db.Open(); using var tx = c.BeginTransaction(deferred: true);
        using var countCommand = Database.Command(c, tx, "SELECT COUNT(*) FROM entities INDEXED BY ix_contact_trash WHERE kind='contact' AND deleted IS NOT NULL");
        var total = Convert.ToInt32(countCommand.ExecuteScalar());
        // Unknown sort keys fall back to deletion time; name and file number sort without regard
        // to case.
        var column = sort switch { "Name" => "COALESCE(json_extract(json,'$.Fields.Contact'),'') COLLATE NOCASE", "FileNo" => "json_extract(json,'$.FileNo') COLLATE NOCASE", _ => "deleted" };
        // id breaks ties so paging order is stable; a limit of 500 becomes 200 and a negative
        // offset becomes 0.
        var page = ReadTargets(c, tx, " AND deleted IS NOT NULL ORDER BY " + column + (descending ? " DESC" : " ASC") + ",id LIMIT $limit OFFSET $offset",
            ("$limit", Math.Clamp(limit, 1, 200)), ("$offset", Math.Max(0, offset)));
        tx.Commit(); return (page, total);
    }

    public void MoveToTrash(IReadOnlyList<ContactDeletionTarget> expected, DateTimeOffset now) => ChangeState(expected, now, false);
    public void Restore(IReadOnlyList<ContactDeletionTarget> expected, DateTimeOffset now) => ChangeState(expected, now, true);

    /// <summary>
    /// restore picks both the required state in Verify and the write.
    /// </summary>
    private void ChangeState(IReadOnlyList<ContactDeletionTarget> expected, DateTimeOffset now, bool restore) {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        foreach (var row in Verify(c, tx, expected, restore)) {
            // The stamp must exceed the current version even if the clock lags: version 1000 with
            // now at 900 gives 1001.
            var stamp = new DateTimeOffset(Math.Max(now.UtcTicks, row.Version + 1), TimeSpan.Zero);
            if (restore) {
                // A restored contact is built again through Pack, with UpdatedAt set to the stamp.
                var contact = Database.Unpack<Contact>(row);
                contact.UpdatedAt = stamp;
                Database.Put(c, tx, Database.Pack("contact", row.Id, row.Id, contact, stamp));
            } else {
                Database.Put(c, tx, row with { Deleted = stamp.UtcTicks });
            }
        }
        tx.Commit();
    }

    private static List<Entity> Verify(SqliteConnection c, SqliteTransaction tx, IReadOnlyList<ContactDeletionTarget> expected, bool deleted) =>
        expected.Select(target => Database.Read(c, tx, "contact", target.ContactId) is { } e && (e.Deleted != null) == deleted && e.Version == target.Version ? e : throw Changed()).ToList();

    public void Purge(IReadOnlyList<ContactDeletionTarget> expected, DateTimeOffset now) {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // Only contacts already in the bin can be purged.
        foreach (var row in Verify(c, tx, expected, true)) {
            var stamp = Math.Max(now.UtcTicks, row.Version + 1);
            MarkPurged(c, tx, row.Id, stamp);
            RecordProvenance.Purged(c, tx, row.Id, stamp);
        }
        ActImportPrivacy.ApplyPurges(c, tx, expected.Select(t => t.ContactId).ToList());
        // This replays every purge recorded in purged_contacts, not just the ones passed in,
        // before Validate checks the result.
        ApplyPurges(c, tx);
        Database.Validate(c, tx);
        tx.Commit();
    }

    internal static Dictionary<string, long> Purged(SqliteConnection c, SqliteTransaction tx) {
        var values = new Dictionary<string, long>(StringComparer.Ordinal);
        // Before schema version 3 no purges are read, so the result is empty.
        if (Database.Version(c, tx) < 3) return values;
        using var q = Database.Command(c, tx, "SELECT contact_id,deleted_at FROM purged_contacts");
        using var r = q.ExecuteReader();
        while (r.Read()) values.Add(r.GetString(0), r.GetInt64(1));
        return values;
    }

    /// <summary>
    /// Upsert: a repeat purge keeps the later deleted_at of the two.
    /// </summary>
    internal static void MarkPurged(SqliteConnection c, SqliteTransaction tx, string id, long stamp) =>
        Database.Execute(c, tx, "INSERT INTO purged_contacts VALUES($id,$t) ON CONFLICT(contact_id) DO UPDATE SET deleted_at=MAX(deleted_at,excluded.deleted_at)", ("$id", id), ("$t", stamp));

    internal static void ApplyPurges(SqliteConnection c, SqliteTransaction tx) {
        var ids = Purged(c, tx).Keys.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return;
        // File numbers of purged contacts advance the watermark before their rows are deleted.
        using (var trashed = Database.Command(c, tx, "SELECT json_extract(e.json,'$.FileNo') FROM entities e JOIN purged_contacts p ON p.contact_id=e.id WHERE e.kind='contact'"))
        using (var reader = trashed.ExecuteReader()) {
            while (reader.Read()) FileNumberWatermark.Advance(c, tx, reader.GetString(0));
        }
        // Related rows are matched by putting their file_no against the purged contact ids.
        Database.Execute(c, tx, "DELETE FROM entities WHERE kind IN ('contact','note','history','meeting','membership') AND file_no IN (SELECT contact_id FROM purged_contacts)");
        var known = new HashSet<string>(StringComparer.Ordinal);
        using (var s = Database.Command(c, tx, "SELECT id FROM entities WHERE kind='contact'"))
        using (var contactReader = s.ExecuteReader()) {
            while (contactReader.Read()) known.Add(contactReader.GetString(0));
        }
        foreach (var row in Database.Batches(c, tx, "report").SelectMany(batch => batch)) {
            var report = Database.Unpack<MergeReport>(row);
            if (Scrub(report, ids, known)) Database.Put(c, tx, row with { Json = JsonSerializer.Serialize(report) });
        }
    }

    /// <summary>
    /// Returns true only if a change was removed, so unchanged reports are not rewritten.
    /// </summary>
    internal static bool Scrub(MergeReport report, HashSet<string> ids, HashSet<string> known) => report.Changes.RemoveAll(change => {
        var removedContact = ids.Contains(change.ContactId) || change.Kind == "contact" && ids.Contains(change.Id);
        // Besides direct references, changes of contact-related kinds whose contact no longer
        // exists are dropped.
        return removedContact || ids.Count > 0 && change.Kind is "contact" or "note" or "history" or "meeting" or "membership" && !known.Contains(change.ContactId);
    }) > 0;
}
