/*
 * Stores a contact's notes, history entries and meetings as JSON rows in the shared entities
 * table, keyed by kind and id and tied to a contact through file_no. Every read and write requires
 * the owning contact row to exist and not be soft-deleted, so records of a removed contact drop
 * out of queries and can no longer be edited or deleted. Each save runs in one transaction: check
 * the contact, read the stored row, compare its modified ticks with the caller's last-seen
 * UpdatedAt, then store the row with a timestamp forced past the old one. Completing a meeting
 * also writes one history row derived from it, and deleting only sets a deleted marker.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

/// <summary>
/// Identifies a contact chosen for deletion, with its version and the optional moment it was
/// deleted.
/// </summary>
public sealed record ContactDeletionTarget(string ContactId, string Name, string FileNo, long Version, DateTimeOffset? DeletedAt)
{
    /// <summary>
    /// Formats the deletion moment in the machine's local time zone to minute precision, or yields
    /// an empty string when the contact has no DeletedAt.
    /// </summary>
    public string DeletedLocal => DeletedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
}

public sealed class RecordStore
{
    private readonly Database db;

    public RecordStore(string databasePath) => db = new Database(databasePath);
    /// <summary>
    /// Reuses the contact store's session, so both stores work against the same database.
    /// </summary>
    public RecordStore(ContactStore contacts) => db = contacts.Session;

    /// <summary>
    /// Every RecordKind other than History is stored under the "note" kind.
    /// </summary>
    private static string Kind(RecordKind kind) => kind == RecordKind.History ? "history" : "note";

    /// <summary>
    /// Runs inside the caller's transaction, so the contact check and the write that follows see
    /// the same data.
    /// </summary>
    private static void RequireContact(SqliteConnection c, SqliteTransaction tx, string contactId)
    {
        if (!ContactExists(c, tx, contactId)) throw new InvalidOperationException(TextCatalog.Get("请先保存客户资料。"));
    }

    private static bool ContactExists(SqliteConnection c, SqliteTransaction? tx, string id)
    {
        // A soft-deleted contact counts as missing because of the deleted IS NULL test.
        using var cmd = Database.Command(c, tx, "SELECT 1 FROM entities WHERE kind='contact' AND id=$id AND deleted IS NULL",
            ("$id", id));
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Saves a note or history row as supplied; date/time is entered by the user and never invented.</summary>
    public JournalEntry SaveRecord(JournalEntry entry, DateTimeOffset now)
    {
        // An entry with neither a subject nor a body is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(entry.Subject) && string.IsNullOrWhiteSpace(entry.Body))
            throw new ArgumentException(TextCatalog.Get("请填写主题或内容。"));
        using var c = db.Open(false);
        using var tx = c.BeginTransaction();
        RequireContact(c, tx, entry.ContactId);
        // Concurrent edit guard using the last-seen timestamp.
        var existing = Database.Read(c, tx, Kind(entry.Kind), entry.Id);
        // A brand-new id has no stored row and passes; an existing row must match the caller's
        // last-seen timestamp exactly.
        RequireCurrent(existing, entry.ContactId, entry.UpdatedAt);
        // Forces the new timestamp strictly past the stored one even when the clock is behind:
        // with Modified at 1000 ticks and now at 900, now becomes 1001 ticks.
        if (existing is not null && now.UtcTicks <= existing.Modified)
            now = new DateTimeOffset(existing.Modified, TimeSpan.Zero).AddTicks(1);
        // The returned entry carries this timestamp, and the caller must pass it back on the next
        // save or RequireCurrent rejects the edit as stale.
        entry.UpdatedAt = now;
        Database.Put(c, tx, Database.Pack(Kind(entry.Kind), entry.Id, entry.ContactId, entry, now));
        tx.Commit();
        return entry;
    }

    /// <summary>Loads one note or history entry; returns null when deleted or belonging to another contact.</summary>
    public JournalEntry? GetRecord(string contactId, string id, RecordKind kind)
    {
        using var c = db.Open(false);
        // The contact id must match file_no, so an id that belongs to another contact returns null
        // rather than that contact's entry.
        using var cmd = Database.Command(c, null,
            "SELECT e.kind,e.id,e.file_no,e.modified,e.deleted,e.json FROM entities e WHERE e.kind=$kind AND e.id=$id AND e.file_no=$contact AND e.deleted IS NULL AND EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL)",
            ("$kind", Kind(kind)), ("$id", id), ("$contact", contactId));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Database.Unpack<JournalEntry>(Database.Row(r)) : null;
    }

    /// <summary>Lists one contact's notes/history newest first.</summary>
    public List<JournalEntry> ListRecords(string contactId, RecordKind kind)
    {
        using var c = db.Open(false);
        using var cmd = Database.Command(c, null,
            "SELECT e.kind,e.id,e.file_no,e.modified,e.deleted,e.json FROM entities e WHERE e.kind=$kind AND e.file_no=$contact AND e.deleted IS NULL AND EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL) ORDER BY utc_ticks(json_extract(e.json,'$.OccurredAt')) DESC,e.id",
            ("$kind", Kind(kind)), ("$contact", contactId));
        using var r = cmd.ExecuteReader();
        var rows = new List<JournalEntry>();
        while (r.Read()) rows.Add(Database.Unpack<JournalEntry>(Database.Row(r)));
        return rows;
    }

    /// <summary>Bounded-memory note/history summaries for the activity tree. Bodies are never shipped beyond the first line.</summary>
    public List<JournalSummary> ListRecordSummaries(string contactId, RecordKind kind, int offset = 0, int? limit = null)
    {
        using var c = db.Open(false);
        // is_blank is registered on this connection only, so it must be added before the command
        // that uses it runs.
        c.CreateFunction<string?, bool>("is_blank", string.IsNullOrWhiteSpace, isDeterministic: true);
        using var cmd = Database.Command(c, null,
            "SELECT e.id,json_extract(e.json,'$.OccurredAt'),CASE WHEN is_blank(json_extract(e.json,'$.Subject')) THEN substr(json_extract(e.json,'$.Body'),1,MIN(240,instr(COALESCE(json_extract(e.json,'$.Body'),'')||char(10),char(10))-1)) ELSE substr(json_extract(e.json,'$.Subject'),1,240) END FROM entities e WHERE e.kind=$kind AND e.file_no=$contact AND e.deleted IS NULL AND EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL) ORDER BY utc_ticks(json_extract(e.json,'$.OccurredAt')) DESC,e.id LIMIT $limit OFFSET $offset",
            ("$kind", Kind(kind)), ("$contact", contactId), ("$limit", limit.HasValue ? Math.Clamp(limit.Value, 1, 200) : -1), ("$offset", Math.Max(0, offset)));
        using var r = cmd.ExecuteReader();
        var rows = new List<JournalSummary>();
        while (r.Read()) rows.Add(new JournalSummary(r.GetString(0), contactId, kind,
            DateTimeOffset.Parse(r.GetString(1)), r.GetString(2)));
        return rows;
    }

    public Meeting SaveMeeting(Meeting meeting, DateTimeOffset now)
    {
        // Summary copies have Result stripped by json_remove, so saving one would drop the stored
        // result.
        if (meeting.IsSummary) throw new InvalidOperationException("Reopen this activity before saving.");
        if (meeting.StartsAt is null) throw new ArgumentException(TextCatalog.Get("日期和时间必须填写。"));
        // A blank subject is replaced with a fixed default instead of being rejected.
        if (string.IsNullOrWhiteSpace(meeting.Subject)) meeting.Subject = "appointment";
        using var c = db.Open(false);
        using var tx = c.BeginTransaction();
        RequireContact(c, tx, meeting.ContactId);
        var existing = Database.Read(c, tx, "meeting", meeting.Id);
        RequireCurrent(existing, meeting.ContactId, meeting.UpdatedAt);
        if (existing is not null && now.UtcTicks <= existing.Modified)
            now = new DateTimeOffset(existing.Modified, TimeSpan.Zero).AddTicks(1); // edit reliably wins the version tie
        meeting.UpdatedAt = now;
        Database.Put(c, tx, Database.Pack("meeting", meeting.Id, meeting.ContactId, meeting, now));
        // The history row is written in the same transaction, so the meeting and its timeline
        // entry commit together or not at all.
        if (meeting.IsCompleted) WriteCompletionHistory(c, tx, meeting, now);
        tx.Commit();
        return meeting;
    }

    /// <summary>
    /// Callers pass the last UpdatedAt they saw; any save committed since then changes Modified and
    /// fails the final check.
    /// </summary>
    private static void RequireCurrent(Entity? existing, string contactId, DateTimeOffset updatedAt)
    {
        if (existing is null) return;
        if (existing.Deleted is not null)
            throw new InvalidOperationException(TextCatalog.Get("该记录已删除，请关闭编辑窗口。"));
        if (existing.ContactId != contactId)
            throw new InvalidOperationException(TextCatalog.Get("记录不能转移到另一位客户。"));
        if (existing.Modified != updatedAt.UtcTicks)
            throw new InvalidOperationException(TextCatalog.Get("该记录已有更新，请重新打开后修改。"));
    }

    public Meeting? GetMeeting(string id)
    {
        using var c = db.Open(false);
        var e = Database.Read(c, null, "meeting", id);
        // A meeting whose contact is missing or soft-deleted is hidden just like a deleted
        // meeting.
        return e is null || e.Deleted is not null || !ContactExists(c, null, e.ContactId) ? null : Database.Unpack<Meeting>(e);
    }

    /// <summary>Loads the schedules of one local calendar day.</summary>
    public List<Meeting> ListMeetings(DateOnly day) => ListMeetings(day, day.AddDays(1));

    /// <summary>
    /// The range is half-open: meetings on until itself are excluded, which is why the single-day
    /// overload passes day and the day after.
    /// </summary>
    public List<Meeting> ListMeetings(DateOnly from, DateOnly until, bool summaryOnly = false)
    {
        // ToDateTime gives an unspecified-kind DateTime, so the offset is the local zone's and the
        // bounds are local midnights.
        var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue));
        var end = new DateTimeOffset(until.ToDateTime(TimeOnly.MinValue));
        using var c = db.Open(false);
        // Exact-time selection uses Julian Day; all-day schedules are selected by their calendar date text.
        using var cmd = Database.Command(c, null,
            "WITH period AS (\r\n" +
            "  SELECT id FROM entities INDEXED BY ix_meeting_time WHERE kind='meeting' AND deleted IS NULL\r\n" +
            "    AND julianday(json_extract(json,'$.StartsAt'))>=julianday($start) AND julianday(json_extract(json,'$.StartsAt'))<julianday($end)\r\n" +
            "    AND COALESCE(json_extract(json,'$.IsAllDay'),0)=0\r\n" +
            "  UNION ALL\r\n" +
            "  SELECT id FROM entities INDEXED BY ix_meeting_date WHERE kind='meeting' AND deleted IS NULL\r\n" +
            "    AND substr(json_extract(json,'$.StartsAt'),1,10)>=$from AND substr(json_extract(json,'$.StartsAt'),1,10)<$until\r\n" +
            "    AND json_extract(json,'$.IsAllDay')=1\r\n" +
            ")\r\n" +
            "SELECT e.kind,e.id,e.file_no,e.modified,e.deleted," + (summaryOnly ? "json_remove(e.json,'$.Result')" : "e.json") +
            " FROM period CROSS JOIN entities e ON e.kind='meeting' AND e.id=period.id WHERE EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL) ORDER BY utc_ticks(json_extract(e.json,'$.StartsAt')),e.id",
            ("$start", start.ToString("O")), ("$end", end.ToString("O")), ("$from", from.ToString("yyyy-MM-dd")), ("$until", until.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var rows = new List<Meeting>();
        // Marking summaries lets SaveMeeting refuse them later.
        while (r.Read()) { var m = Database.Unpack<Meeting>(Database.Row(r)); m.IsSummary = summaryOnly; rows.Add(m); }
        return rows;
    }

    /// <summary>
    /// With includeCompleted false, a meeting lacking IsCompleted counts as pending through the
    /// COALESCE.
    /// </summary>
    public List<Meeting> ContactMeetings(string contactId, bool includeCompleted = true, bool summaryOnly = false) => ReadMeetings(summaryOnly, "e.file_no=$f" + (includeCompleted ? "" : " AND COALESCE(json_extract(e.json,'$.IsCompleted'),0)=0"), ("$f", contactId));
    public List<Meeting> ListPendingMeetings(bool summaryOnly = false) => ReadMeetings(summaryOnly, "COALESCE(json_extract(e.json,'$.IsCompleted'),0)=0");

    /// <summary>
    /// where is spliced into the SQL text, so it must come from fixed fragments while values travel
    /// only as bound parameters.
    /// </summary>
    private List<Meeting> ReadMeetings(bool summaryOnly, string where, params (string, object?)[] args)
    {
        using var c = db.Open(false);
        using var cmd = Database.Command(c, null,
            "SELECT e.kind,e.id,e.file_no,e.modified,e.deleted," + (summaryOnly ? "json_remove(e.json,'$.Result')" : "e.json") +
            " FROM entities e WHERE e.kind='meeting' AND e.deleted IS NULL AND EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL) AND (" + where + ") ORDER BY utc_ticks(json_extract(e.json,'$.StartsAt')),e.id", args);
        using var r = cmd.ExecuteReader();
        var rows = new List<Meeting>();
        while (r.Read()) { var m = Database.Unpack<Meeting>(Database.Row(r)); m.IsSummary = summaryOnly; rows.Add(m); }
        return rows;
    }

    /// <summary>Marks a schedule completed and records it in the history. Repeated taps are idempotent.</summary>
    public void CompleteMeeting(string id, DateTimeOffset now)
    {
        using var c = db.Open(false);
        using var tx = c.BeginTransaction();
        var e = Database.Read(c, tx, "meeting", id);
        if (e is null || e.Deleted is not null) throw new InvalidOperationException(TextCatalog.Get("日程已不存在。"));
        RequireContact(c, tx, e.ContactId);
        var m = Database.Unpack<Meeting>(e);
        // Returning here leaves the transaction uncommitted; nothing was written, so a repeated
        // tap changes nothing.
        if (m.IsCompleted) return;
        if (now.UtcTicks <= e.Modified) now = new DateTimeOffset(e.Modified, TimeSpan.Zero).AddTicks(1); // status changes must survive optimistic replication
        m.IsCompleted = true;
        m.UpdatedAt = now;
        Database.Put(c, tx, Database.Pack("meeting", id, m.ContactId, m, now));
        // The history row is created only if none exists yet, so repeated completion cannot
        // produce a second timeline entry.
        WriteCompletionHistory(c, tx, m, now);
        tx.Commit();
    }

    private static void WriteCompletionHistory(SqliteConnection c, SqliteTransaction tx, Meeting m, DateTimeOffset now)
    {
        // The id is derived from the meeting id, giving at most one history row per meeting; the
        // body falls back to a fixed completed text when Result is blank.
        var history = new JournalEntry { Id = "meeting-" + m.Id, ContactId = m.ContactId, Kind = RecordKind.History,
            OccurredAt = m.StartsAt!.Value, Subject = m.Subject,
            Body = string.IsNullOrWhiteSpace(m.Result) ? TextCatalog.Get("已完成") : m.Result, MeetingId = m.Id, UpdatedAt = now };
        // Do not let a replayed older version overwrite the durable timeline row.
        if (Database.Read(c, tx, "history", history.Id) is null)
            Database.Put(c, tx, Database.Pack("history", history.Id, history.ContactId, history, now));
    }

    public void DeleteMeeting(string id, DateTimeOffset now) => Delete("meeting", id, now);
    public void DeleteRecord(string id, RecordKind kind, DateTimeOffset now) => Delete(Kind(kind), id, now);

    /// <summary>
    /// An unknown id commits without changes; an existing row keeps its data and only gains the
    /// deleted marker.
    /// </summary>
    private void Delete(string kind, string id, DateTimeOffset now)
    {
        using var c = db.Open(false);
        using var tx = c.BeginTransaction();
        var existing = Database.Read(c, tx, kind, id);
        if (existing is not null)
        {
            RequireContact(c, tx, existing.ContactId);
            // The marker is at least one past the stored version: with Version 5000 and now at
            // 4000 ticks it becomes 5001, and checked makes a maximal version throw instead of
            // wrapping.
            Database.Put(c, tx, existing with { Deleted = Math.Max(now.UtcTicks, checked(existing.Version + 1)) });
        }
        tx.Commit();
    }

    public List<Meeting> FindDue(DateTimeOffset now) => FindDue(now, false);
    /// <summary>
    /// Timed meetings are due once their instant is at or before now; all-day meetings are due from
    /// the start of their local calendar date onward.
    /// </summary>
    public List<Meeting> FindDue(DateTimeOffset now, bool summaryOnly, IReadOnlyCollection<string>? shown = null) => ReadMeetings(summaryOnly,
        "COALESCE(json_extract(e.json,'$.IsCompleted'),0)=0 AND ((COALESCE(json_extract(e.json,'$.IsAllDay'),0)=0 AND julianday(json_extract(e.json,'$.StartsAt'))<=julianday($now)) OR (json_extract(e.json,'$.IsAllDay')=1 AND substr(json_extract(e.json,'$.StartsAt'),1,10)<=$today))" +
        (shown is { Count: > 0 } ? " AND e.id||':'||utc_ticks(json_extract(e.json,'$.StartsAt')) NOT IN (SELECT value FROM json_each($shown))" : ""), ("$now", now.ToString("O")), ("$today", now.LocalDateTime.ToString("yyyy-MM-dd")), ("$shown", JsonSerializer.Serialize(shown ?? Array.Empty<string>())));

    public RecordPage<Meeting> QueryActivities(string? contactId = null, int offset = 0, int limit = 50,
        bool includeCompleted = false, string sort = "Date", bool descending = false)
    {
        using var c = db.Open(false);
        // Both the count and the page query run in this one transaction, so the total matches the
        // rows they read.
        using var tx = c.BeginTransaction(deferred: true);
        // All-day starts sort by the date part of their own stored clock time, timed starts by
        // local wall-clock ticks, so both interleave by what the user sees.
        c.CreateFunction<string?, bool, long>("wall_ticks", (text, allDay) =>
        {
            var t = DateTimeOffset.Parse(text!);
            return allDay ? t.Date.Ticks : t.LocalDateTime.Ticks;
        }, isDeterministic: true);
        var from = " FROM entities e JOIN entities p ON p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL WHERE e.kind='meeting' AND e.deleted IS NULL" +
                   (contactId is null ? "" : " AND e.file_no=$contact") + (includeCompleted ? "" : " AND COALESCE(json_extract(e.json,'$.IsCompleted'),0)=0");
        // The same argument array serves both the count and the page query.
        var args = new (string, object?)[] { ("$contact", contactId), ("$limit", Math.Clamp(limit, 1, 200)), ("$offset", Math.Max(0, offset)) };
        using var count = Database.Command(c, tx, "SELECT COUNT(*)" + from, args);
        var total = Convert.ToInt32(count.ExecuteScalar());
        // Timed schedules sort by local wall-clock time; all-day schedules by their calendar date.
        string order = sort switch { "ContactName" => "COALESCE(json_extract(p.json,'$.Fields.Contact'),'') COLLATE NOCASE",
            "Subject" => "json_extract(e.json,'$.Subject') COLLATE NOCASE", _ => "wall_ticks(json_extract(e.json,'$.StartsAt'),COALESCE(json_extract(e.json,'$.IsAllDay'),0))" };
        // The direction applies only to the sort key; the trailing ascending id keeps pages stable
        // between calls.
        using var cmd = Database.Command(c, tx, "SELECT json_remove(e.json,'$.Result')" + from + " ORDER BY " + order + (descending ? " DESC" : " ASC") + ",e.id LIMIT $limit OFFSET $offset", args);
        var rows = new List<Meeting>();
        using (var r = cmd.ExecuteReader())
        {
            // Rows come straight from the JSON with Result removed, so each is marked as a
            // summary.
            while (r.Read()) { var m = JsonSerializer.Deserialize<Meeting>(r.GetString(0))!; m.IsSummary = true; rows.Add(m); }
        }
        tx.Commit();
        // Total ignores paging: with 120 matches, offset 100 and limit 50, the page has 20 items
        // and Total is 120.
        return new RecordPage<Meeting>(rows, total);
    }

    public int CountRecords(string contactId, RecordKind kind)
    {
        using var c = db.Open(false);
        // Uses the same filter as ListRecords, so the count matches the length of that list.
        using var cmd = Database.Command(c, null, "SELECT COUNT(*) FROM entities e WHERE e.kind=$kind AND e.file_no=$contact AND e.deleted IS NULL AND EXISTS(SELECT 1 FROM entities p WHERE p.kind='contact' AND p.id=e.file_no AND p.deleted IS NULL)", ("$kind", Kind(kind)), ("$contact", contactId));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}

/// <summary>
/// Holds one page of items together with the number of matching rows across all pages.
/// </summary>
public sealed record RecordPage<T>(List<T> Items, int Total);
