/*
 * Permanently strips ACT-import privacy metadata for a set of target contact ids, inside the
 * caller's SQLite connection and transaction. ApplyPurges first checks the schema and the reports.
 * It then gathers, per import source, the ACT contact ids that map to the targets. For each
 * source, PrepareReports builds edited copies of the reports, ScrubSources deletes or rewrites the
 * source records, the matching mapping rows are deleted, and the edited reports are written back
 * or deleted. Every mismatch found along the way throws the single exception built by Uncertain.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

internal static class ActImportPrivacy
{
    /// <summary>
    /// Shared by every check in this class. The bilingual message states that the whole permanent
    /// deletion is cancelled and the contacts stay in the Recycle Bin.
    /// </summary>
    private static InvalidDataException Uncertain()=>new("ACT privacy metadata cannot be safely matched. Permanent deletion was cancelled; the contacts remain in the Recycle Bin / ACT隐私资料归属无法安全确认，已取消整笔永久删除，客户仍保留在回收站。");

    /// <summary>
    /// targetIds are contact target ids and are matched ordinally against target_id. ACT-side
    /// contact ids, in contrast, are matched case-insensitively. With an empty collection no
    /// mapping matches, so after the schema and report checks nothing is changed.
    /// </summary>
    internal static void ApplyPurges(
        SqliteConnection c,
        SqliteTransaction tx,
        IReadOnlyCollection<string> targetIds
    )
    {
        // Collects which of the three import tables exist, so their presence can be judged before
        // any of them is queried.
        var present = new HashSet<string>(
            Enumerable.Empty<string>(),
            StringComparer.Ordinal
        );
        using (
            var command = Database.Command(
                c,
                tx,
                "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('act_import_sources','act_import_mappings','act_import_reports')"
            )
        )
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                present.Add(reader.GetString(0));
        }
        // No import tables means there is no ACT metadata to purge.
        if (present.Count == 0)
            return;
        // One or two tables alone is a partial schema that cannot be matched, so the purge stops.
        if (present.Count != 3)
            throw Uncertain();
        // Scans every report in the database, not just the affected ones: invalid JSON, or a
        // report whose source has no contact mapping row, aborts the purge.
        using (
            var command = Database.Command(
                c,
                tx,
                "SELECT 1 FROM act_import_reports r WHERE json_valid(json)=0 OR NOT EXISTS(SELECT 1 FROM act_import_mappings m WHERE m.source_id=r.source_id AND m.source_kind='contact') LIMIT 1"
            )
        )
            if (command.ExecuteScalar() is not null)
                throw Uncertain();
        // Older databases may predate this index. Keep an exact memoized scope
        // rather than falling back to an O(reports × mappings) scan.
        Database.Execute(
            c,
            tx,
            "CREATE INDEX IF NOT EXISTS ix_act_import_contact_target ON act_import_mappings(source_kind,target_id); CREATE INDEX IF NOT EXISTS ix_act_import_source_contact ON act_import_mappings(source_id,contact_id COLLATE NOCASE)"
        );
        // An ordinal set for the membership tests in PrepareReports; the JSON array form is bound
        // to json_each in SQL.
        var targets = targetIds.ToHashSet(StringComparer.Ordinal);
        var targetJson = JsonSerializer.Serialize(targetIds);
        // Maps a source id (case-insensitive) to the ACT contact ids whose mappings point at a
        // target. Example: target T1 mapped from contact "abc" of source S gives
        // affectedRemoved["S"] = {"abc"}.
        var affectedRemoved = new Dictionary<string, HashSet<string>>(
            StringComparer.OrdinalIgnoreCase
        );
        foreach (
            var direct in ReadMappings(
                c,
                tx,
                "source_kind='contact' AND target_kind='contact' AND target_id IN (SELECT value FROM json_each($ids))",
                ("$ids", targetJson)
            )
        )
        {
            // A row whose stored json disagrees with its columns aborts the purge before it can be
            // used for grouping.
            ValidateMapping(direct);
            if (!affectedRemoved.TryGetValue(direct.Source, out var identifiers))
                affectedRemoved[direct.Source] = identifiers = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase
                );
            identifiers.Add(direct.Contact);
        }
        // Aborts when any report mentions a target outside the mapping index. This covers a
        // contact mapping with no identical act_import_mappings row, or an issue for a target
        // contact that has no such exactly backed mapping. Without this check, the source-scoped
        // cleanup below could leave that report data behind.
        using (
            var command = Database.Command(
                c,
                tx,
                @"SELECT 1 FROM act_import_reports r WHERE
    EXISTS(SELECT 1 FROM json_each(r.json,'$.Mappings') m
        WHERE json_extract(m.value,'$.SourceKind')='contact' AND json_extract(m.value,'$.TargetId') IN (SELECT value FROM json_each($targets))
        AND NOT EXISTS(SELECT 1 FROM act_import_mappings exact WHERE exact.source_id=r.source_id AND exact.source_kind='contact'
            AND exact.record_id=json_extract(m.value,'$.SourceId') AND exact.contact_id=json_extract(m.value,'$.SourceContactId')
            AND exact.target_kind='contact' AND exact.target_id=json_extract(m.value,'$.TargetId'))) OR
    EXISTS(SELECT 1 FROM json_each(r.json,'$.Issues') i WHERE json_extract(i.value,'$.ContactId') IN (SELECT value FROM json_each($targets))
        AND NOT EXISTS(SELECT 1 FROM json_each(r.json,'$.Mappings') m JOIN act_import_mappings exact ON exact.source_id=r.source_id
            AND exact.source_kind='contact' AND exact.record_id=json_extract(m.value,'$.SourceId') AND exact.contact_id=json_extract(m.value,'$.SourceContactId')
            AND exact.target_kind='contact' AND exact.target_id=json_extract(m.value,'$.TargetId')
            WHERE json_extract(m.value,'$.SourceKind')='contact' AND json_extract(m.value,'$.TargetId')=json_extract(i.value,'$.ContactId'))) LIMIT 1",
                ("$targets", targetJson)
            )
        )
            if (command.ExecuteScalar() is not null)
                throw Uncertain();
        // Each source is handled in full before the next one; all writes go through the same
        // transaction.
        foreach (var (source, removed) in affectedRemoved)
        {
            // Capture and pre-validate the complete source-scoped index before any
            // mutation.
            foreach (
                var mapping in ReadMappings(
                    c,
                    tx,
                    "source_id=$source AND contact_id COLLATE NOCASE IN (SELECT value FROM json_each($ids))",
                    ("$source", source),
                    ("$ids", JsonSerializer.Serialize(removed))
                )
            )
                ValidateMapping(mapping);
            // Reports are read and checked before any write to this source. ScrubSources must run
            // before the DELETE below, because its query finds records through the
            // act_import_mappings rows that the DELETE removes.
            var prepared = PrepareReports(c, tx, source, removed, targets);
            ScrubSources(c, tx, source, removed);
            // COLLATE NOCASE matches the case-insensitive removed set, so "ABC" and "abc" rows are
            // both deleted.
            Database.Execute(
                c,
                tx,
                "DELETE FROM act_import_mappings WHERE source_id=$source AND contact_id COLLATE NOCASE IN (SELECT value FROM json_each($ids))",
                ("$source", source),
                ("$ids", JsonSerializer.Serialize(removed))
            );
            foreach (var (id, report) in prepared)
            {
                // A report that still holds a contact mapping after editing is saved. A report
                // with none left is deleted outright.
                if (report.Mappings.Any(m => m.SourceKind == "contact"))
                    Database.Execute(
                        c,
                        tx,
                        "UPDATE act_import_reports SET json=$json WHERE id=$id AND source_id=$source",
                        ("$json", JsonSerializer.Serialize(report)),
                        ("$id", id),
                        ("$source", source)
                    );
                else
                    Database.Execute(
                        c,
                        tx,
                        "DELETE FROM act_import_reports WHERE id=$id AND source_id=$source",
                        ("$id", id),
                        ("$source", source)
                    );
            }
        }
    }

    /// <summary>
    /// One act_import_mappings row: the indexed columns plus the serialized mapping in Json, which
    /// ValidateMapping compares against them.
    /// </summary>
    private sealed record MappingRow(
        string Source,
        string Kind,
        string RecordId,
        string Contact,
        string TargetKind,
        string Target,
        string Json
    );

    /// <summary>
    /// condition is concatenated into the SQL. Callers pass fixed text and bind all values through
    /// args.
    /// </summary>
    private static List<MappingRow> ReadMappings(
        SqliteConnection c,
        SqliteTransaction tx,
        string condition,
        params (string, object)[] args
    )
    {
        using var command = Database.Command(
            c,
            tx,
            "SELECT source_id,source_kind,record_id,contact_id,target_kind,target_id,json FROM act_import_mappings WHERE " + condition,
            args
        );
        using var reader = command.ExecuteReader();
        var rows = new List<MappingRow>();
        while (reader.Read())
            rows.Add(
                new(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6)
                )
            );
        return rows;
    }

    /// <summary>
    /// The json column must deserialize to a mapping whose kind, ids and target equal the row's
    /// columns, compared ordinally. Blank source, contact or target columns are also rejected.
    /// </summary>
    private static void ValidateMapping(MappingRow row)
    {
        ActImportMapping parsed;
        try
        {
            // A literal JSON null deserializes to null and is caught by the check below rather
            // than by the catch.
            parsed = JsonSerializer.Deserialize<ActImportMapping>(row.Json)!;
        }
        catch (JsonException)
        {
            throw Uncertain();
        }
        if (
            parsed is null
            || string.IsNullOrWhiteSpace(row.Source)
            || string.IsNullOrWhiteSpace(row.Contact)
            || string.IsNullOrWhiteSpace(row.Target)
            || parsed.SourceKind != row.Kind
            || parsed.SourceId != row.RecordId
            || parsed.SourceContactId != row.Contact
            || parsed.TargetKind != row.TargetKind
            || parsed.TargetId != row.Target
        )
            throw Uncertain();
    }

    /// <summary>
    /// Returns edited in-memory copies of every report of the source. Nothing is written here, so a
    /// failure on any report leaves all of them untouched.
    /// </summary>
    private static List<(string Id, ActImportReport Report)> PrepareReports(
        SqliteConnection c,
        SqliteTransaction tx,
        string source,
        HashSet<string> removed,
        HashSet<string> targets
    )
    {
        var rows = new List<(string Id, string Json)>();
        using (
            var command = Database.Command(
                c,
                tx,
                "SELECT id,json FROM act_import_reports WHERE source_id=$source",
                ("$source", source)
            )
        )
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                rows.Add((reader.GetString(0), reader.GetString(1)));
        // A source with affected mappings but no report cannot be reconciled.
        if (rows.Count == 0)
            throw Uncertain();
        var prepared = new List<(string Id, ActImportReport Report)>();
        foreach (var (id, json) in rows)
        {
            ActImportReport report;
            try
            {
                report = JsonSerializer.Deserialize<ActImportReport>(json)!;
            }
            catch (JsonException)
            {
                throw Uncertain();
            }
            // SourceId is compared case-insensitively, matching the comparer of affectedRemoved's
            // keys.
            if (
                report is null
                || report.Mappings is null
                || report.Issues is null
                || !source.Equals(report.SourceId, StringComparison.OrdinalIgnoreCase)
            )
                throw Uncertain();
            if (
                report.Mappings.Any(m =>
                    m is null || string.IsNullOrWhiteSpace(m.SourceContactId)
                        || string.IsNullOrWhiteSpace(m.TargetId)))
                throw Uncertain();
            var contacts = report.Mappings.Where(m => m.SourceKind == "contact" && m.TargetKind == "contact").ToList();
            // Each removed ACT contact must appear in this report as a contact-to-contact mapping
            // to one of the targets. Example: removed {"abc"} with the report only mapping abc to
            // T9, where T9 is not a target, throws.
            if (removed.Any(removedId => !contacts.Any(m => removedId.Equals(m.SourceContactId, StringComparison.OrdinalIgnoreCase) && targets.Contains(m.TargetId))))
                throw Uncertain();
            // The targets of this report's contact mappings. Issues must name one of these or be a
            // safe global issue.
            var known = contacts.Select(m => m.TargetId).ToHashSet(StringComparer.Ordinal);
            if (report.Issues.Any(i => i is null || i.ContactId is null))
                throw Uncertain();
            // Candidates are activity issues with an empty ContactId. The Code pattern reads as
            // Code being either of the two values.
            var unassociated = report.Issues
                .Where(i => i.ContactId.Length == 0 && i.SourceKind == "activity" && i.Code is "unassociated-activity" or "deleted-activity")
                .Select(i => i.SourceId)
                .ToArray();
            // An activity counts as unassociated only if its source record exists and has an empty
            // ContactIds array.
            var confirmedUnassociated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (
                var command = Database.Command(
                    c,
                    tx,
                    @"SELECT id FROM act_import_sources WHERE source_id=$source AND kind='activity' AND id IN (SELECT value FROM json_each($ids)) AND json_type(json,'$.ContactIds')='array' AND json_array_length(json,'$.ContactIds')=0",
                    ("$source", source),
                    ("$ids", JsonSerializer.Serialize(unassociated))
                )
            )
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    confirmedUnassociated.Add(reader.GetString(0));
            // Any issue tied to an unknown contact, or an unconfirmed global issue, aborts the
            // purge.
            if (report.Issues.Any(i => i is null || (!known.Contains(i.ContactId) && !SafeGlobalIssue(i, confirmedUnassociated))))
                throw Uncertain();
            // Issues are dropped by target id. Mappings are dropped by target id, or by ACT
            // contact id through removed's case-insensitive comparer.
            report.Issues.RemoveAll(i => targets.Contains(i.ContactId));
            report.Mappings.RemoveAll(m => targets.Contains(m.TargetId) || removed.Contains(m.SourceContactId));
            prepared.Add((id, report));
        }
        return prepared;
    }

    /// <summary>
    /// True only for issues with an empty ContactId: a source-level warning, or an activity issue
    /// whose activity was confirmed to have no contacts.
    /// </summary>
    private static bool SafeGlobalIssue(ActImportIssue issue, HashSet<string> unassociated) =>
        issue.ContactId.Length == 0
        && (
            issue.SourceKind == "source" && issue.Code == "source-warning"
            || issue.SourceKind == "activity"
                && issue.Code is "unassociated-activity" or "deleted-activity"
                && unassociated.Contains(issue.SourceId)
        );

    /// <summary>
    /// Deletes or rewrites every source record of the source that belongs to or links the removed
    /// ACT contacts. It also requires each removed contact to have its own contact record.
    /// </summary>
    private static void ScrubSources(
        SqliteConnection c,
        SqliteTransaction tx,
        string source,
        HashSet<string> removed
    )
    {
        var rows = new List<(string Kind, string Id, string Json)>();
        var removedJson = JsonSerializer.Serialize(removed);
        // Selects invalid-JSON rows so that they abort, records mapped from a removed contact, and
        // records whose ContactIds link one. The CASE keeps json_each from failing on invalid
        // JSON.
        using (
            var command = Database.Command(
                c,
                tx,
                @"SELECT kind,id,json FROM act_import_sources s WHERE source_id=$source AND (
    json_valid(json)=0 OR
    (kind,id) IN (SELECT source_kind,record_id FROM act_import_mappings WHERE source_id=$source AND contact_id COLLATE NOCASE IN (SELECT value FROM json_each($ids))) OR
    EXISTS(SELECT 1 FROM json_each(CASE WHEN json_valid(s.json) THEN s.json ELSE '{}' END,'$.ContactIds') links WHERE links.value COLLATE NOCASE IN (SELECT value FROM json_each($ids))))",
                ("$source", source),
                ("$ids", removedJson)
            )
        )
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        // Each removed id needs its own contact record here; otherwise its copy could not be
        // deleted.
        if (
            removed.Any(id =>
                !rows.Any(row => row.Kind == "contact" && id.Equals(row.Id, StringComparison.OrdinalIgnoreCase))
            )
        )
            throw Uncertain();
        foreach (var (kind, id, json) in rows)
        {
            ActImportSourceRecord record;
            JsonObject? node;
            try
            {
                // The record's Json string is parsed separately as an object, so its own
                // ContactIds and Fields can be edited alongside the typed ones.
                record = JsonSerializer.Deserialize<ActImportSourceRecord>(json)!;
                node = record is null ? null : JsonNode.Parse(record.Json) as JsonObject;
            }
            catch (JsonException)
            {
                throw Uncertain();
            }
            // The deserialized kind and id must equal the columns the row was selected by.
            if (
                record is null
                || record.ContactIds is null
                || record.ContactIds.Any(string.IsNullOrWhiteSpace)
                || record.Fields is null
                || node is null
                || record.Kind != kind
                || record.Id != id
            )
                throw Uncertain();
            if (kind == "contact")
            {
                // A contact source always stores its own contact identifier. Delete
                // that contact's complete one-to-one copy.
                if (
                    !removed.Contains(id)
                    || record.ContactIds.Count != 1
                    || !removed.Contains(record.ContactIds[0])
                )
                    throw Uncertain();
                Database.Execute(
                    c,
                    tx,
                    "DELETE FROM act_import_sources WHERE source_id=$source AND kind='contact' AND id=$id",
                    ("$source", source),
                    ("$id", id)
                );
                continue;
            }
            // A non-contact record picked only through a mapping, without linking a removed
            // contact, aborts the purge.
            if (!record.ContactIds.Any(removed.Contains))
                throw Uncertain();
            if (node["ContactIds"] is not JsonArray contactIds)
                throw Uncertain();
            string[] current;
            try
            {
                // GetValue throws InvalidOperationException for a non-string element. A JSON null
                // becomes "", which then fails the set comparison because ContactIds holds no
                // blanks.
                current = contactIds
                    .Select(link => link?.GetValue<string?>() ?? "")
                    .ToArray();
            }
            catch (InvalidOperationException)
            {
                throw Uncertain();
            }
            // The typed list and the nested array must hold the same ids, ignoring case. Example:
            // ["A","b"] against ["a","B"] passes.
            if (
                !record.ContactIds.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(current)
            )
                throw Uncertain();
            var remaining = record.ContactIds.Where(id => !removed.Contains(id)).ToArray();
            // A record linked only to removed contacts is deleted rather than left with an empty
            // list.
            if (remaining.Length == 0)
            {
                Database.Execute(
                    c,
                    tx,
                    "DELETE FROM act_import_sources WHERE source_id=$source AND kind=$kind AND id=$id",
                    ("$source", source),
                    ("$kind", kind),
                    ("$id", id)
                );
                continue;
            }
            // The typed and nested copies are updated together so that both keep matching.
            record.ContactIds = remaining.ToList();
            node["ContactIds"] = new JsonArray(remaining.Select(id => JsonValue.Create(id)).ToArray());
            // Drops CONTACTID fields that name a removed contact. ToArray materializes the keys
            // before removing them.
            foreach (
                var key in record
                    .Fields.Keys.Where(key =>
                        key.Equals("CONTACTID", StringComparison.OrdinalIgnoreCase)
                        && removed.Contains(record.Fields[key])
                    )
                    .ToArray()
            )
                record.Fields.Remove(key);
            // Applies the same removal to the nested Fields object, when one is present.
            if (node["Fields"] is JsonObject fields)
                foreach (
                    var key in fields
                        .Where(pair =>
                            pair.Key.Equals("CONTACTID", StringComparison.OrdinalIgnoreCase)
                            && removed.Contains(pair.Value?.ToString() ?? "")
                        )
                        .Select(pair => pair.Key)
                        .ToArray()
                )
                    fields.Remove(key);
            // The nested object is written back into record.Json first, and the whole record is
            // then serialized into the column.
            record.Json = node.ToJsonString();
            Database.Execute(
                c,
                tx,
                "UPDATE act_import_sources SET json=$json WHERE source_id=$source AND kind=$kind AND id=$id",
                ("$json", JsonSerializer.Serialize(record)),
                ("$source", source),
                ("$kind", kind),
                ("$id", id)
            );
        }
    }
}
