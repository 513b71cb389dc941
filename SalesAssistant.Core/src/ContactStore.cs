/*
 * Stores contacts, categories and their memberships as rows of one SQLite entities table, and
 * builds the queries that the contact list pages through. Each write opens a connection and a
 * transaction, checks the current rows, and stamps its writes later than every stamp they
 * supersede. Category and membership removal sets a deleted stamp and keeps the row. A membership
 * row is keyed by contact id and category id, and holds the contact id as its file number and the
 * category id as its JSON value. Filter and Order give counting, paging, locating and indexing one
 * shared row set and order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

public sealed class ContactStore
{
    private readonly Database db;
    /// <summary>
    /// Validates the name, then rekeys by its normalized form. If only case, width or spacing
    /// changed, the id stays and the row is rewritten with the new display name. Otherwise the new
    /// category is written, each live membership is copied to the new id and tombstoned, and the
    /// old category is tombstoned, all in one transaction.
    /// </summary>
    public Category RenameCategory(string id, string name, DateTimeOffset now)
    {
        name = name.Trim();
        if (name.Length == 0 || name.Length > 200 || name.Any(char.IsControl)) throw new ArgumentException("Enter a category name.");
        using var c = db.Open(false);
        using var t = c.BeginTransaction();
        var old = Database.Read(c, t, "category", id);
        if (old == null || old.Deleted != null) throw new InvalidOperationException("This category no longer exists. Refresh the list.");
        var next = Normalize(name);
        var collision = Database.Read(c, t, "category", next);
        if (next != id && collision != null && collision.Deleted == null) throw new ArgumentException("This category already exists.");
        // Passing both ids makes the stamp later than anything on either category or their
        // memberships, so rows written under a previously deleted id supersede it.
        var stamp = CategoryStamp(c, t, id, next, now);
        var renamed = new Category(next, name);
        Database.Put(c, t, Database.Pack("category", next, "", renamed, stamp));
        if (next != id)
        {
            foreach (var page in CategoryMemberships(c, t, id))
                foreach (var membership in page)
                {
                    Database.Put(c, t, Database.Pack("membership", membership.ContactId + "|" + next, membership.ContactId, next, stamp));
                    Database.Put(c, t, membership with { Deleted = stamp.UtcTicks });
                }
            Database.Put(c, t, old with { Deleted = stamp.UtcTicks });
        }
        t.Commit();
        return renamed;
    }

    /// <summary>
    /// A missing or already deleted category commits unchanged. Otherwise each live membership,
    /// then the category, gets the same deleted stamp.
    /// </summary>
    public void DeleteCategory(string id, DateTimeOffset now)
    {
        using var c = db.Open(false);
        using var t = c.BeginTransaction();
        var category = Database.Read(c, t, "category", id);
        if (category == null || category.Deleted != null)
        {
            t.Commit();
            return;
        }

        var deletedAt = CategoryStamp(c, t, id, id, now);
        foreach (var page in CategoryMemberships(c, t, id))
            foreach (var membership in page)
                Database.Put(c, t, membership with { Deleted = deletedAt.UtcTicks });
        Database.Put(c, t, category with { Deleted = deletedAt.UtcTicks });
        t.Commit();
    }

    /// <summary>
    /// Returns the largest modified or deleted ticks over both categories and over memberships
    /// pointing at either, plus one, or now if that is later. Now at 1000 ticks with a stored peak
    /// of 1500 gives 1501, so writes still order after old ones when the clock lags. With no rows
    /// MAX yields NULL and now is used; checked makes an overflowing peak throw.
    /// </summary>
    private static DateTimeOffset CategoryStamp(SqliteConnection c, SqliteTransaction? t, string id, string next, DateTimeOffset now)
    {
        using var cmd = Database.Command(c, t, "SELECT MAX(MAX(modified,COALESCE(deleted,0))) FROM entities WHERE (kind='category' AND id IN ($id,$next)) OR (kind='membership' AND json_extract(json,'$') IN ($id,$next))",
            ("$id", id), ("$next", next));
        var peak = cmd.ExecuteScalar() is long raw ? checked(raw + 1) : 0;
        return new DateTimeOffset(Math.Max(now.UtcTicks, peak), TimeSpan.Zero);
    }

    /// <summary>
    /// Lazily yields one category's live memberships in pages of 250, resuming after the last id
    /// seen rather than by offset, so rows the caller tombstones between pages do not shift later
    /// pages. The reader is disposed before each yield, leaving the connection free for those
    /// writes.
    /// </summary>
    private static IEnumerable<List<Entity>> CategoryMemberships(SqliteConnection c, SqliteTransaction? t, string id)
    {
        var last = "";
        while (true)
        {
            using var cmd = Database.Command(c, t, "SELECT kind,id,file_no,modified,deleted,json FROM entities WHERE kind='membership' AND json_extract(json,'$')=$id AND deleted IS NULL AND id>$last ORDER BY id LIMIT 250",
                ("$id", id), ("$last", last));
            var page = new List<Entity>();
            using (var r = cmd.ExecuteReader()) { while (r.Read()) page.Add(Database.Row(r)); }
            if (page.Count == 0) yield break;
            last = page[^1].Id;
            yield return page;
        }
    }

    internal Database Session => db;
    public string DatabasePath => db.Path;
    public ContactStore(string databasePath) { db = new Database(databasePath); }

    public string SuggestFileNo()
    {
        using var c = db.Open(false);
        using var t = c.BeginTransaction(true);
        return FileNumberSequence.Suggest(c, t);
    }

    /// <summary>
    /// An empty ContactId creates a contact. Otherwise the stored row must be live with modified
    /// ticks equal to the draft's UpdatedAt, so a save from an outdated copy throws instead of
    /// overwriting. After all checks it reconciles memberships, records the file number and writes
    /// the contact under one stamp. Once committed it rereads through GetContact, so the result
    /// carries category names.
    /// </summary>
    public Contact SaveContact(Contact draft, DateTimeOffset now, bool restartNumbering = false)
    {
        using var c = db.Open(false);
        using var t = c.BeginTransaction();
        var existing = draft.ContactId.Length == 0 ? null : Database.Read(c, t, "contact", draft.ContactId);
        if (draft.ContactId.Length > 0 && (existing == null || existing.Deleted != null || existing.Modified != draft.UpdatedAt.UtcTicks))
            throw new InvalidOperationException(TextCatalog.Get("客户资料已有更新，请重新打开后保存；本次修改尚未保存。"));
        var stored = existing == null ? new Contact() : Database.Unpack<Contact>(existing);
        // Each field is normalized against its stored value, and fields that end up empty are not
        // stored.
        var fields = draft.Fields.Select(p => (p.Key, Value: ProfileValues.Normalize(p.Key, p.Value, stored.Field(p.Key)))).Where(p => p.Value.Length > 0).ToDictionary(p => p.Key, p => p.Value);
        var fileNo = draft.FileNo.Trim();
        if (fileNo.Length > 64) throw new ArgumentException(TextCatalog.Get("编号最多填写64个字符，也可以留空。"));
        var id = existing?.Id ?? Guid.NewGuid().ToString("N");
        // A file number clashes with any other contact, deleted ones included, compared without
        // case; a blank number never clashes. The exception reports the holder and whether it is
        // deleted.
        using (var cmd = Database.Command(c, t, "SELECT kind,id,file_no,modified,deleted,json FROM entities WHERE kind='contact' AND id<>$id AND $no<>'' AND json_extract(json,'$.FileNo')=$no COLLATE NOCASE LIMIT 1", ("$id", id), ("$no", fileNo)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { var duplicate = Database.Row(r); throw new DuplicateFileNoException(Database.Unpack<Contact>(duplicate), duplicate.Deleted != null); }
        var categories = draft.Categories.Select(Normalize).Distinct().ToList();
        if (categories.Any(category => Database.Read(c, t, "category", category) is not { Deleted: null }))
            throw new InvalidOperationException(TextCatalog.Get("请先创建分类，再添加到客户。"));
        // At least now and after the stored version. After applies the same rule to each
        // membership, so a revived or tombstoned membership is stamped past its own version.
        var stamp = new DateTimeOffset(Math.Max(now.UtcTicks, (existing?.Version ?? 0) + 1), TimeSpan.Zero);
        DateTimeOffset After(Entity e) => new(Math.Max(stamp.UtcTicks, e.Version + 1), TimeSpan.Zero);
        // Remove both tests and consumes a requested category, so what remains afterwards is new.
        // With memberships a (live) and b (deleted) and requested {b, c}: a is tombstoned, b
        // revived and c created.
        foreach (var membership in Database.List(c, t, "membership", id, deleted: true))
        {
            var keep = categories.Remove(Database.Unpack<string>(membership));
            if (keep && membership.Deleted != null) Database.Put(c, t, Database.Pack("membership", membership.Id, id, Database.Unpack<string>(membership), After(membership)));
            else if (!keep && membership.Deleted == null) Database.Put(c, t, membership with { Deleted = After(membership).UtcTicks });
        }
        foreach (var category in categories) Database.Put(c, t, Database.Pack("membership", id + "|" + category, id, category, stamp));
        FileNumberSequence.Record(c, t, fileNo, restartNumbering);
        Database.Put(c, t, Database.Pack("contact", id, id, new Contact { ContactId = id, FileNo = fileNo, Fields = fields, UpdatedAt = stamp }, stamp));
        FileNumberWatermark.Advance(c, t, fileNo);
        t.Commit();
        return GetContact(id)!;
    }

    /// <summary>
    /// Null for missing or deleted contacts. Names come from live memberships whose file number is
    /// this id, joined to live categories.
    /// </summary>
    public Contact? GetContact(string contactId)
    {
        using var c = db.Open(false);
        var entity = Database.Read(c, null, "contact", contactId);
        if (entity == null || entity.Deleted != null) return null;
        var contact = Database.Unpack<Contact>(entity);
        using var cmd = Database.Command(c, null,
            "SELECT json_extract(cat.json,'$.Name') FROM entities m JOIN entities cat ON cat.kind='category' AND cat.id=json_extract(m.json,'$') AND cat.deleted IS NULL WHERE m.kind='membership' AND m.file_no=$id AND m.deleted IS NULL",
            ("$id", contactId));
        using var r = cmd.ExecuteReader();
        while (r.Read()) contact.Categories.Add(r.GetString(0));
        contact.Categories.Sort(StringComparer.CurrentCultureIgnoreCase);
        return contact;
    }

    /// <summary>
    /// A live category with the same normalized id is returned unchanged, keeping its display name.
    /// A deleted one is overwritten with a stamp after its version.
    /// </summary>
    public Category CreateCategory(string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Enter a category name.");
        var id = Normalize(name);
        using var c = db.Open(false);
        using var t = c.BeginTransaction();
        var current = Database.Read(c, t, "category", id);
        if (current is { Deleted: null }) return Database.Unpack<Category>(current);
        var stamp = new DateTimeOffset(Math.Max(DateTimeOffset.UtcNow.UtcTicks, (current?.Version ?? 0) + 1), TimeSpan.Zero);
        var category = new Category(id, name);
        Database.Put(c, t, Database.Pack("category", id, "", category, stamp));
        t.Commit();
        return category;
    }

    public List<Category> ListCategories()
    {
        using var c = db.Open(false);
        return Database.List(c, null, "category").Select(Database.Unpack<Category>).OrderBy(v => v.Name).ToList();
    }

    public void DeleteContact(string id, DateTimeOffset now)
    {
        var bin = new RecycleBinStore(this);
        bin.MoveToTrash(bin.Capture([id], false), now);
    }

    /// <summary>
    /// Category id: fullwidth and ASCII spellings fold together under NFKC, and case variants fold
    /// under lowercasing.
    /// </summary>
    internal static string Normalize(string name) => name.Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant();
    /// <summary>
    /// Backslash is doubled first; doing it after % and _ would double the escapes just added.
    /// Paired with ESCAPE so search text matches literally.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Searched name fields. The label groups a nickname with its person; for child keys
    /// ChildFields.Label supplies the label instead.
    /// </summary>
    private static readonly (string Key, string Label)[] SearchNames =
    [
        ("Contact", "Contact"), ("Nickname", "Contact"), ("SpouseName", "Spouse"), ("SpouseNickname", "Spouse"),
        ("Child1", "Child 1"), ("Child1Nickname", "Child 1"), ("Child2", "Child 2"), ("Child2Nickname", "Child 2"),
        ("Child3", "Child 3"), ("Child3Nickname", "Child 3"), ("Father", "Father"), ("FatherNickname", "Father"),
        ("Mother", "Mother"), ("MotherNickname", "Mother")
    ];

    /// <summary>
    /// Returns a FROM and WHERE fragment over live contacts with its parameters; callers prefix
    /// SELECT and may append ORDER BY. It registers the child-name function and CONTACT_SORT
    /// collation on the connection, so it must run before any command using this fragment or Order.
    /// </summary>
    private static (string Sql, (string, object)[] Params) Filter(SqliteConnection c, ContactQuery query)
    {
        c.CreateFunction<string, bool>("is_extra_child_name", ChildFields.IsExtraName, isDeterministic: true);
        // Ignores case and compares digit runs as numbers, so A2 sorts before A10.
        c.CreateCollation("CONTACT_SORT", (a, b) => CultureInfo.InvariantCulture.CompareInfo.Compare(a, b,
            CompareOptions.IgnoreCase | CompareOptions.NumericOrdering));
        const string From = " FROM entities e INDEXED BY ix_contact_list WHERE e.kind='contact' AND e.deleted IS NULL";
        var sql = From;
        var args = new List<(string, object)>();
        var search = query.Search.Trim();
        if (search.Length > 0)
        {
            var names = SearchNames.Select(p => p.Key)
                .Concat(["Mobile", "HomePhone", "BizPhone", "Email", "Email2", "SpouseMobile", "SpouseEmail"]);
            // Profile phone values may contain separators. Match both the stored phone and its digit string.
            var digits = new string(search.Where(char.IsAsciiDigit).ToArray());
            var phoneSql = "";
            // For example "(555) 12" gives 55512, and a stored 555-123-4567 with the same
            // punctuation stripped contains it.
            if (digits.Length >= 3 && search.All(ch => char.IsAsciiDigit(ch) || " -+()".Contains(ch)))
            {
                phoneSql = " OR " + string.Join(" OR ",
                    new[] { "Mobile", "HomePhone", "BizPhone", "SpouseMobile" }
                    .Select(k => "replace(replace(replace(replace(replace(json_extract(e.json,'$.Fields." + k + "'),'-',''),' ',''),'(',''),')',''),'+','') LIKE $phone"));
                args.Add(("$phone", "%" + digits + "%"));
            }
            sql += " AND (json_extract(e.json,'$.FileNo') LIKE $like ESCAPE '\\' OR " +
                string.Join(" OR ", names.Select(k => "json_extract(e.json,'$.Fields." + k + "') LIKE $like ESCAPE '\\'")) +
                " OR EXISTS(SELECT 1 FROM json_each(e.json,'$.Fields') f WHERE is_extra_child_name(f.key) AND f.value LIKE $like ESCAPE '\\')" + phoneSql + ")";
            args.Add(("$like", "%" + Escape(search) + "%"));
        }
        if (query.CategoryId.Length > 0)
        {
            // Membership ids are contact id, a bar and category id, so this probes one exact row
            // per contact.
            sql += " AND EXISTS(SELECT 1 FROM entities m WHERE m.kind='membership' AND m.id=e.id||'|'||$cat AND m.file_no=e.id AND m.deleted IS NULL)";
            args.Add(("$cat", query.CategoryId));
        }
        if (query.City.Trim().Length > 0)
        {
            sql += " AND TRIM(COALESCE(json_extract(e.json,'$.Fields.City'),'')) COLLATE NOCASE=$city";
            args.Add(("$city", query.City.Trim()));
        }
        if (query.Sex.Length > 0)
        {
            sql += " AND COALESCE(json_extract(e.json,'$.Fields.ContactSex'),'')=$sex";
            // The value unknown selects contacts whose sex field is missing or empty.
            args.Add(("$sex", query.Sex == "unknown" ? "" : query.Sex));
        }
        // Null adds nothing. True keeps contacts with a live meeting not marked completed, where a
        // missing IsCompleted counts as open; false keeps contacts with none.
        if (query.HasPendingMeeting is { } pending)
            sql += " AND " + (pending ? "" : "NOT ") + "EXISTS(SELECT 1 FROM entities m WHERE m.kind='meeting' AND m.file_no=e.id AND m.deleted IS NULL AND COALESCE(json_extract(m.json,'$.IsCompleted'),0)=0)";
        return (sql, args.ToArray());
    }

    private static string SortValue(ContactQuery q) => q.SortBy == "Name"
        ? "COALESCE(json_extract(e.json,'$.Fields.Contact'),'')"
        : "COALESCE(json_extract(e.json,'$.FileNo'),'')";
    /// <summary>
    /// Blank keys sort last in either direction, then the key under CONTACT_SORT, then ascending id
    /// as a tie-break, so OFFSET paging is stable.
    /// </summary>
    private static string Order(ContactQuery q)
    {
        var key = SortValue(q);
        return $"({key}='') ASC, {key} COLLATE CONTACT_SORT {(q.Descending ? "DESC" : "ASC")}, e.id";
    }

    public int CountContacts(ContactQuery query)
    {
        using var c = db.Open(false);
        var filter = Filter(c, query);
        using var cmd = Database.Command(c, null, "SELECT COUNT(*)" + filter.Sql, filter.Params);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns a 1-based position with the total, or position 0 when the id is empty or the contact
    /// is not in the filtered set. The three queries share one transaction, so they see the same
    /// rows.
    /// </summary>
    public (int Offset, int Total) LocateContact(ContactQuery query, string contactId)
    {
        using var c = db.Open(false);
        using var t = c.BeginTransaction(true);
        var filter = Filter(c, query);
        using var cntCmd = Database.Command(c, t, "SELECT COUNT(*)" + filter.Sql, filter.Params);
        var total = Convert.ToInt32(cntCmd.ExecuteScalar());
        if (contactId.Length == 0) { t.Commit(); return (0, total); }
        using var selCmd = Database.Command(c, t, "SELECT " + SortValue(query) + filter.Sql + " AND e.id=$id", [.. filter.Params, ("$id", contactId)]);
        var number = selCmd.ExecuteScalar() as string;
        if (number == null) { t.Commit(); return (0, total); }
        var key = SortValue(query);
        // Counts rows ordered ahead under Order's three keys: blankness, then the key in the
        // chosen direction, then a smaller id. Three rows ahead gives position 4.
        using var cmd = Database.Command(c, t,
            "SELECT COUNT(*)" + filter.Sql + $" AND (({key}='')<($number='') OR (({key}='')=($number='') AND ({key} COLLATE CONTACT_SORT {(query.Descending ? ">" : "<")} $number OR ({key} COLLATE CONTACT_SORT=$number AND e.id<$id))))", [.. filter.Params, ("$number", number), ("$id", contactId)]);
        var offset = Convert.ToInt32(cmd.ExecuteScalar()) + 1;
        t.Commit();
        return (offset, total);
    }

    /// <summary>
    /// Zero-based, unlike LocateContact. Offsets past the end also give null.
    /// </summary>
    public string? ContactIdAt(ContactQuery query, int offset)
    {
        if (offset < 0)
        {
            return null;
        }

        using var c = db.Open(false);
        var filter = Filter(c, query);
        using var cmd = Database.Command(c, null, "SELECT e.id" + filter.Sql + " ORDER BY " + Order(query) + " LIMIT 1 OFFSET $offset", [.. filter.Params, ("$offset", offset)]);
        return cmd.ExecuteScalar() as string;
    }
    /// <summary>
    /// HasMore is true while offset plus rows returned stays below the total: offset 100, 50 rows,
    /// total 160 gives true. Limit is clamped to 1–200 and a negative offset to 0.
    /// </summary>
    public ContactPage QueryContacts(ContactQuery query)
    {
        using var c = db.Open(false);
        using var t = c.BeginTransaction(true);
        var filter = Filter(c, query);
        var search = query.Search.Trim();
        using var countCmd = Database.Command(c, t, "SELECT COUNT(*)" + filter.Sql, filter.Params);
        var total = Convert.ToInt32(countCmd.ExecuteScalar());
        c.CreateFunction<string, string, bool>("ordinal_contains", (value, term) => value?.Contains(term, StringComparison.OrdinalIgnoreCase) == true, isDeterministic: true);
        var names = string.Join(",", SearchNames.Where(p => p.Key != "Contact").Select(p => "'" + p.Key + "'"));
        // With a search, collects the relative-name fields containing the term, plus every
        // ChildNRelation field for labels. Without a search it yields an empty object.
        var match = search.Length == 0 ? "'{}'" : "(SELECT json_group_object(f.key,f.value) FROM json_each(e.json,'$.Fields') f WHERE ((f.key IN (" + names + ") OR is_extra_child_name(f.key)) AND ordinal_contains(f.value,$term)) OR f.key GLOB 'Child[0-9]*Relation')";
        var sql = "SELECT e.id,json_extract(e.json,'$.FileNo'),COALESCE(json_extract(e.json,'$.Fields.Contact'),''),COALESCE(NULLIF(json_extract(e.json,'$.Fields.Mobile'),''),json_extract(e.json,'$.Fields.HomePhone'),''),COALESCE(json_extract(e.json,'$.Fields.Email'),''),COALESCE(json_extract(e.json,'$.Fields.City'),'')," +
            match + filter.Sql + " ORDER BY " + Order(query) + " LIMIT $limit OFFSET $offset";
        using var cmd = Database.Command(c, t, sql, [.. filter.Params, ("$term", search), ("$limit", Math.Clamp(query.Limit, 1, 200)), ("$offset", Math.Max(0, query.Offset))]);
        var result = new List<ContactSummary>();
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(6))!;
                string Label(string key, string fallback)
                {
                    // A child field takes its child's relation as label, so Child1 with relation
                    // Son shows as Son. Other fields use the catalog label.
                    var child = ChildFields.Number(key);
                    return child <= 0
                        ? TextCatalog.Get(fallback)
                        : ChildFields.Label(child, fields.GetValueOrDefault("Child" + child + "Relation", ""));
                }
                // Fixed names come in SearchNames order, then extra children by number. Distinct
                // drops repeated entries.
                var matches = SearchNames.Where(p => p.Key != "Contact" && fields.ContainsKey(p.Key)).Select(p => Label(p.Key, p.Label) + ": " + fields[p.Key])
                    .Concat(fields.Where(p => ChildFields.IsExtraName(p.Key)).OrderBy(p => ChildFields.Number(p.Key)).Select(p => Label(p.Key, "") + ": " + p.Value));
                result.Add(new ContactSummary(r.GetString(0), r.GetString(2), ProfileValues.FormatPhone(r.GetString(3)), r.GetString(4),
                    r.GetString(5), r.GetString(1), string.Join("; ", matches.Distinct())));
            }
        t.Commit();
        return new ContactPage(result, Math.Max(0, query.Offset) + result.Count < total, total);
    }
    /// <summary>
    /// Batches of 500 ids, each passed as one JSON array parameter. Missing or deleted ids are
    /// absent from the result.
    /// </summary>
    public Dictionary<string, string> GetContactNames(IEnumerable<string> contactIds)
    {
        var ids = contactIds.Distinct(StringComparer.Ordinal).ToArray();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ids.Length == 0) { return result; }
        using var c = db.Open(false);
        foreach (var batch in ids.Chunk(500))
        {
            using var cmd = Database.Command(c, null, "SELECT id,COALESCE(json_extract(json,'$.Fields.Contact'),'') FROM entities WHERE kind='contact' AND deleted IS NULL AND id IN (SELECT value FROM json_each($ids))",
                ("$ids", JsonSerializer.Serialize(batch)));
            using var r = cmd.ExecuteReader();
            while (r.Read()) { result.Add(r.GetString(0), r.GetString(1)); }
        }
        return result;
    }

    /// <summary>
    /// Non-blank cities trimmed and grouped without case. Each group shows its lowest spelling in
    /// binary order, so Paris and paris collapse to Paris.
    /// </summary>
    public List<string> ListCities()
    {
        using var c = db.Open(false);
        using var cmd = Database.Command(c, null,
            "SELECT MIN(TRIM(json_extract(json,'$.Fields.City'))) FROM entities WHERE kind='contact' AND deleted IS NULL AND TRIM(COALESCE(json_extract(json,'$.Fields.City'),''))<>'' GROUP BY TRIM(json_extract(json,'$.Fields.City')) COLLATE NOCASE ORDER BY 1 COLLATE NOCASE");
        using var r = cmd.ExecuteReader();
        var result = new List<string>();
        while (r.Read()) result.Add(r.GetString(0));
        return result;
    }
}

/// <summary>Names the numbered child fields of a contact: Child1, Child1Nickname, Child1DOB and so on.</summary>
public static class ChildFields
{
    /// <summary>
    /// Captures the digits after Child. Suffixes such as Nickname or Relation are ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Key = new("^Child([0-9]+)");
    public static int Number(string key) { var match = Key.Match(key); return match.Success && int.TryParse(match.Groups[1].Value, out var n) ? n : 0; }
    /// <summary>True for the names of children after the third, which have no fixed search column.</summary>
    public static bool IsExtraName(string key) { var n = Number(key); return n >= 4 && (key == "Child" + n || key == "Child" + n + "Nickname"); }
    /// <summary>
    /// Uses the trimmed relation when present. Otherwise it uses the catalog label for that child
    /// if one exists, else the generic child label followed by the number.
    /// </summary>
    public static string Label(int number, string relation) => relation.Trim().Length > 0 ? relation.Trim()
        : TextCatalog.IsKnown("Child " + number) ? TextCatalog.Get("Child " + number) : TextCatalog.Get("Child") + " " + number;
}
