/*
 * Compares and merges another library into the open one, and makes new working copies. Differences
 * reads every non-report record from both sides inside read transactions and pairs them into Add,
 * Change, Delete and Restore entries. Each entry's Id embeds the versions seen, so Detail and
 * Merge recompute the list and fail when a preview no longer matches. Merge takes a safety backup
 * and then, in one write transaction, merges the File No watermark, applies each decision through
 * a local Put that checks references and counts the outcome, carries permanent deletions, stores
 * the MergeReport, validates and commits. QueryMergeReports and GetMergeReport read stored reports
 * back.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;

/// <summary>
/// Copies of a library: a working copy in a new place, a backup restored as a new working library,
/// and the merge of another .salesdb into the open one. Compare lists what the other copy brings in
/// (records it added, or changed, deleted or restored after the current library's version), Merge
/// applies the chosen decisions in one transaction after a safety backup and keeps a MergeReport.
/// </summary>
public static partial class LibraryTransfer
{
    public sealed record MergeReportSummary(string Id, DateTimeOffset When, string Source, int ChangeCount);
    /// <summary>
    /// Purged is the other copy's permanent-deletion time when Incoming is null because that copy
    /// purged the contact; otherwise it is 0.
    /// </summary>
    private sealed record Pair(DatabaseDifference Difference, Entity? Current, Entity? Incoming, long Purged);
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text unescaped, so the indented JSON that Show produces
    /// stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Copies the open library to a new file as a working copy of the same library; an existing file is never overwritten.</summary>
    public static void CopyToLocation(string current, string destination)
    {
        // The access check runs before the source is opened.
        AccessPolicy.Demand();
        using var c = ReadOnly(current, true);
        CopyNew(c, destination);
    }

    /// <summary>Restores a backup into a new file, upgraded and marked Working, for the caller to open.</summary>
    public static void Restore(string backup, string destination)
    {
        AccessPolicy.Demand();
        // The read connection is closed before the new file is opened again. The Database instance
        // is then discarded, because only its construction on the file is needed.
        using (var c = ReadOnly(backup, true)) CopyNew(c, destination);
        _ = new Database(destination);
    }

    private static void CopyNew(SqliteConnection source, string destination)
    {
        destination = Path.GetFullPath(destination);
        // Refusing an existing path means that a failure below can delete the destination without
        // losing anything that was already there.
        if (File.Exists(destination)) throw new IOException(TextCatalog.Get("请选择一个新的客户库文件名，原有资料不会被覆盖。"));
        // Any failure during copying, checking or marking removes the half-made file before the
        // exception continues.
        try
        {
            using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString());
            to.Open();
            // SQLite's online backup API copies the whole open source database into the new file.
            source.BackupDatabase(to);
            Database.Validate(to);
            DatabaseIdentity.Purpose(to, "Working");
        }
        catch { File.Delete(destination); throw; }
    }

    public static IReadOnlyList<DatabaseDifference> Compare(ContactStore current, string path)
    {
        Same(current, path);
        using var c = current.Session.Open(true); using var o = ReadOnly(path, true);
        // Both sides are read inside deferred transactions, so each one is read as a single
        // consistent snapshot.
        using var tx = c.BeginTransaction(true); using var otx = o.BeginTransaction(true);
        return Differences(c, tx, o, otx).Select(p => p.Difference).ToList();
    }

    /// <summary>Both sides of one difference as text, with the device that last wrote each; throws when the libraries changed since Compare.</summary>
    public static DifferenceDetail Detail(ContactStore current, string path, DatabaseDifference difference)
    {
        Same(current, path);
        using var c = current.Session.Open(true); using var o = ReadOnly(path, true);
        Pair pair;
        using (var tx = c.BeginTransaction(true)) using (var otx = o.BeginTransaction(true))
            pair = Differences(c, tx, o, otx).FirstOrDefault(p => p.Difference.Id == difference.Id) ?? throw Changed();
        // gone marks a contact that was permanently deleted here while the other copy still holds
        // it; in that case the current side shows the deleted text.
        var d = pair.Difference; var gone = pair.Current == null && d.Change == "Restore";
        return new DifferenceDetail(d, Show(pair.Current, gone ? "已删除" : "", "已删除"), Show(pair.Incoming, pair.Purged > 0 ? "已在另一台电脑上删除" : "", "另一份资料中已删除"),
            RecordProvenance.Read(c, d.Kind, d.RecordId, pair.Current), RecordProvenance.Read(o, d.Kind, d.RecordId, pair.Incoming), !gone);
    }

    /// <summary>
    /// Applies one decision for every current difference (else the data changed since the preview) in
    /// one transaction after a safety backup, records the changes in a MergeReport and returns the counts.
    /// </summary>
    public static ComparisonResult Merge(ContactStore current, string path, IReadOnlyList<MergeChoice> choices, DateTimeOffset now)
    {
        Same(current, path);
        var backup = DatabaseIdentity.SafetyBackup(current.DatabasePath, "before-merge");
        using var c = current.Session.Open(); using var o = ReadOnly(path, true);
        // The current connection gets a non-deferred transaction, so it takes SQLite's write lock
        // at the start. Nothing is written unless Commit is reached, but the safety backup above
        // remains either way.
        using var tx = c.BeginTransaction(); using var otx = o.BeginTransaction(true);
        // ToDictionary throws on duplicate decision ids.
        var pairs = Differences(c, tx, o, otx); var chosen = choices.ToDictionary(x => x.Id, x => x.Decision);
        // The choices must cover exactly the recomputed differences, so one missing, extra or
        // stale id aborts before any write.
        if (chosen.Count != pairs.Count || pairs.Any(p => !chosen.ContainsKey(p.Difference.Id))) throw Changed();
        var report = new MergeReport { Source = Path.GetFullPath(path), When = now }; var purged = new List<string>();
        int added = 0, changed = 0, deleted = 0;
        // Merged first, so a contact restored as new takes a File No above both libraries' numbers.
        FileNumberWatermark.Merge(o, c, tx, otx);
        // Put refuses a contact whose File No another contact already uses, a dependent record
        // whose contact is absent here, and a membership whose category is absent here. For the
        // counters, a new record counts as added, a live record becoming deleted counts as
        // deleted, and everything else counts as changed.
        void Put(Entity? before, Entity after, string action)
        {
            if (after.Kind == "contact" && Taken(c, tx, after.Id, Database.Unpack<Contact>(after).FileNo))
                throw new InvalidOperationException(TextCatalog.Get("档案编号冲突，本次合并已取消：") + " " + Database.Unpack<Contact>(after).FileNo);
            if (after.Kind is not ("contact" or "category") && Database.Read(c, tx, "contact", after.ContactId) == null)
                throw new InvalidOperationException(TextCatalog.Get("请先选择关联客户，相关记录不能单独导入。"));
            if (after.Kind == "membership" && Database.Read(c, tx, "category", Database.Unpack<string>(after)) == null)
                throw new InvalidOperationException(TextCatalog.Get("请先选择关联分类。"));
            Database.Put(c, tx, after);
            report.Changes.Add(new(after.Kind, after.Id, after.ContactId, TextCatalog.Get(action), before?.Json ?? "", after.Json));
            if (before == null) added++; else if (after.Deleted != null && before.Deleted == null) deleted++; else changed++;
        }
        foreach (var p in pairs)
        {
            var d = p.Difference; var decision = chosen[d.Id];
            if (decision == MergeDecision.KeepCurrent) continue;
            // A contact purged here can only come back under a new identity.
            if (p.Current == null && d.Change == "Restore" && decision != MergeDecision.RestoreAsNew)
                throw new InvalidOperationException(TextCatalog.Get("已永久删除的客户，需要先明确选择恢复为新档案。"));
            if (decision == MergeDecision.UseIncoming && p.Incoming == null)
            {
                // This handles UseIncoming on a Delete that came from the other copy's purge list.
                // The contact is marked purged here at that copy's purge time and queued for
                // ApplyPurges.
                RecycleBinStore.MarkPurged(c, tx, d.RecordId, p.Purged); RecordProvenance.Purged(c, tx, d.RecordId, p.Purged); purged.Add(d.RecordId); deleted++;
            }
            else if (decision == MergeDecision.UseIncoming) Put(p.Current, p.Incoming!, "采用另一份资料");
            else if (decision == MergeDecision.MoveToTrash)
                Put(p.Current, (p.Current ?? p.Incoming!) with { Deleted = Math.Max(now.UtcTicks, Math.Max(p.Current?.Version ?? 0, p.Incoming?.Version ?? 0) + 1) }, "移入回收站");
            else
            {
                // The remaining decision is RestoreAsNew, which copies the other copy's contact
                // and its children under fresh ids.
                var source = p.Incoming!;
                // This version of the other copy is handled: Compare offers it again only after the copy changes it.
                if (p.Current == null) RecycleBinStore.MarkPurged(c, tx, d.RecordId, source.Version);
                else if (p.Current.Deleted != null) Database.Put(c, tx, p.Current with { Modified = source.Version });
                var id = Guid.NewGuid().ToString("N"); var contact = Database.Unpack<Contact>(source);
                contact.ContactId = id; contact.UpdatedAt = now;
                // On a File No clash, the next number after the watermark is issued, so value 42
                // with width 5 gives "P00043".
                if (Taken(c, tx, id, contact.FileNo)) { var (value, width) = FileNumberWatermark.Read(c, tx); contact.FileNo = "P" + (value + 1).ToString().PadLeft(width, '0'); }
                // Advance then lifts the watermark past the number that was kept or issued.
                FileNumberWatermark.Advance(c, tx, contact.FileNo);
                Put(null, Database.Pack("contact", id, id, contact, now), "恢复为新客户档案");
                var meetings = new Dictionary<string, string>();
                // Meetings come first, so the map from old to new meeting ids is filled before the
                // notes and history that point at them are copied.
                foreach (var kind in new[] { "meeting", "note", "history", "membership" })
                    foreach (var child in Database.List(o, otx, kind, source.Id))
                    {
                        if (kind == "membership")
                        {
                            var category = Database.Unpack<string>(child);
                            // A membership is carried over only when its category exists here,
                            // under the id newId|categoryId that ValidateEntity expects.
                            if (Database.Read(c, tx, "category", category) != null) Put(null, Database.Pack(kind, id + "|" + category, id, category, now), "恢复为新客户档案");
                            continue;
                        }
                        var node = JsonNode.Parse(child.Json)!.AsObject(); var next = Guid.NewGuid().ToString("N");
                        if (kind == "meeting") meetings[child.Id] = next;
                        else if (node["MeetingId"]?.GetValue<string>() is { } meeting && meetings.TryGetValue(meeting, out var moved)) node["MeetingId"] = moved;
                        node["Id"] = next; node["ContactId"] = id; node["UpdatedAt"] = now;
                        Put(null, new Entity(kind, next, id, now.UtcTicks, null, node.ToJsonString()), "恢复为新客户档案");
                    }
            }
        }
        // Deletions the other copy made of contacts this library never had stay permanent here too.
        foreach (var (id, at) in RecycleBinStore.Purged(o, otx))
            if (Database.Read(c, tx, "contact", id) == null) RecycleBinStore.MarkPurged(c, tx, id, at);
        // The report is stored as an ordinary entity of kind report with an empty contact id.
        Database.Put(c, tx, Database.Pack("report", report.Id, "", report, now));
        if (purged.Count > 0) ActImportPrivacy.ApplyPurges(c, tx, purged);
        RecycleBinStore.ApplyPurges(c, tx);
        // Validation covers the whole library before Commit. If it throws, disposing the
        // uncommitted transaction discards every change.
        Database.Validate(c, tx);
        tx.Commit();
        return new ComparisonResult(report.Source, backup, added, changed, deleted);
    }

    public static IReadOnlyList<MergeReportSummary> QueryMergeReports(ContactStore contacts, int offset, int limit)
    {
        using var c = contacts.Session.Open(true);
        using var q = Database.Command(c, null, "SELECT id,json_extract(json,'$.When'),json_extract(json,'$.Source'),json_array_length(json,'$.Changes') FROM entities WHERE kind='report' ORDER BY modified DESC,id LIMIT $limit OFFSET $offset",
            ("$limit", Math.Clamp(limit, 1, 200)), ("$offset", Math.Max(0, offset)));
        using var r = q.ExecuteReader();
        var reports = new List<MergeReportSummary>();
        while (r.Read()) reports.Add(new(r.GetString(0), DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture), r.GetString(2), r.GetInt32(3)));
        return reports;
    }

    public static MergeReport? GetMergeReport(ContactStore contacts, string id)
    {
        using var c = contacts.Session.Open(true);
        // Returns null when no report has that id.
        return Database.Read(c, null, "report", id) is { } e ? Database.Unpack<MergeReport>(e) : null;
    }

    private static InvalidOperationException Changed() => new(TextCatalog.Get("预览后资料有变化，请重新核对再合并。"));

    private static void Same(ContactStore current, string path)
    {
        // Paths are compared case-insensitively, after the given path has been made absolute.
        if (string.Equals(current.DatabasePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(TextCatalog.Get("不能将当前客户库与自身合并。"));
    }

    private static bool Taken(SqliteConnection c, SqliteTransaction tx, string id, string fileNo)
    {
        // This matches another contact (one with a different id) that has the same non-empty File
        // No. COLLATE NOCASE folds only ASCII letters, so "p00042" equals "P00042". An empty File
        // No is never taken.
        using var q = Database.Command(c, tx, "SELECT 1 FROM entities WHERE kind='contact' AND id<>$id AND $no<>'' AND json_extract(json,'$.FileNo')=$no COLLATE NOCASE", ("$id", id), ("$no", fileNo));
        return q.ExecuteScalar() != null;
    }

    /// <summary>
    /// What the other copy brings in: records only it holds (Add), and records whose other version is
    /// newer and differs (Change, Delete when only it deleted the record, Restore when only it kept
    /// it). A contact permanently deleted here comes back only as Restore, if changed there since;
    /// one permanently deleted there after its last change here is a Delete.
    /// </summary>
    private static List<Pair> Differences(SqliteConnection c, SqliteTransaction tx, SqliteConnection o, SqliteTransaction otx)
    {
        // Version 1 libraries are refused here.
        if (Database.Version(o, otx) == 1) throw new InvalidOperationException(TextCatalog.Get("请先将旧备份恢复到单独文件并打开升级，然后再合并。"));
        // gone maps each contact purged here to its purge time.
        var mine = Rows(c, tx); var theirs = Rows(o, otx); var gone = RecycleBinStore.Purged(c, tx); var pairs = new List<Pair>();
        // Active means the record exists in the other copy and is not deleted there.
        bool Active(string kind, string id) => theirs.TryGetValue((kind, id), out var e) && e.Deleted == null;
        foreach (var e in theirs.Values)
        {
            mine.TryGetValue((e.Kind, e.Id), out var m);
            // Every record belonging to a contact purged here is held back. Only the contact
            // itself, if it is alive there and changed after the purge, is offered as a Restore.
            if (gone.TryGetValue(e.ContactId, out var at))
            {
                if (e.Kind == "contact" && e.Deleted == null && e.Version > at) pairs.Add(New("Restore", null, e));
            }
            else if (m == null)
            {
                // A record that only the other copy has is offered when it is alive there and is
                // either a contact or a category. A dependent record is also offered when its
                // contact is alive there and, for a membership, its category is alive there too.
                if (e.Deleted == null && (e.Kind is "contact" or "category" || Active("contact", e.ContactId) && (e.Kind != "membership" || Active("category", Database.Unpack<string>(e)))))
                    pairs.Add(New("Add", null, e));
            }
            else if ((m.Json != e.Json || m.Deleted != e.Deleted) && e.Version > m.Version)
                pairs.Add(New(e.Deleted != null && m.Deleted == null ? "Delete" : m.Deleted != null && e.Deleted == null ? "Restore" : "Change", m, e));
        }
        foreach (var (id, at) in RecycleBinStore.Purged(o, otx))
            if (mine.TryGetValue(("contact", id), out var m) && at > m.Version) pairs.Add(New("Delete", m, null, at));
        return pairs;
    }

    private static Pair New(string change, Entity? current, Entity? incoming, long purged = 0)
    {
        var e = (incoming ?? current)!;
        // string.Join writes a null version as empty. An Add of contact abc at version 7 gets
        // "contact|abc||7", and a purge Delete at time 9 against current version 5 gets
        // "contact|abc|5|9".
        var id = string.Join("|", e.Kind, e.Id, current?.Version, incoming?.Version ?? purged);
        // A membership's last field is its category id; every other kind uses its own id.
        return new(new DatabaseDifference(id, e.Kind, e.Id, e.ContactId, change, Label(e), e.Kind == "membership" ? Database.Unpack<string>(e) : e.Id), current, incoming, purged);
    }

    private static string Label(Entity e)
    {
        // A contact shows its File No and Contact field, and a meeting shows its start and
        // subject. Notes and history show their subject, or else the first line of the body.
        var o = JsonNode.Parse(e.Json);
        var text = e.Kind switch
        {
            "membership" => o!.GetValue<string>(),
            "contact" => $"{o?["FileNo"]} {o?["Fields"]?["Contact"]}",
            "category" => $"{o?["Name"]}",
            "meeting" => $"{o?["StartsAt"]} {o?["Subject"]}",
            _ => string.IsNullOrWhiteSpace($"{o?["Subject"]}") ? $"{o?["Body"]}".Split('\n')[0] : $"{o?["Subject"]}"
        };
        return text.Trim();
    }

    private static string Show(Entity? e, string missing, string deleted) =>
        e == null ? TextCatalog.Get(missing) : TextCatalog.Get(e.Deleted == null ? "正常保留" : deleted) + "\n" + JsonNode.Parse(e.Json)!.ToJsonString(Indented);

    private static Dictionary<(string, string), Entity> Rows(SqliteConnection c, SqliteTransaction tx)
    {
        // Contacts sort first, then categories, then other kinds, each ordered by file_no, kind
        // and id, and report records are left out. rows.Add throws on a repeated kind and id pair.
        using var q = Database.Command(c, tx, "SELECT kind,id,file_no,modified,deleted,json FROM entities WHERE kind<>'report' ORDER BY CASE kind WHEN 'contact' THEN 0 WHEN 'category' THEN 1 ELSE 2 END,file_no,kind,id");
        using var r = q.ExecuteReader();
        var rows = new Dictionary<(string, string), Entity>();
        while (r.Read()) { var e = Database.Row(r); rows.Add((e.Kind, e.Id), e); }
        return rows;
    }
}
