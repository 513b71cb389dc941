/*
 * Turns a source snapshot into an import plan, then writes that plan into a brand-new SQLite
 * library. Preview checks identities, assigns File Nos, and maps each contact before mapping
 * notes, history and activities onto those contacts. It collects issues along the way and finally
 * relabels them per contact. Target ids are SHA-256 hashes of the source id, kind, record id and
 * contact id, so a rerun on the same snapshot gives the same ids. Write fills a temporary database
 * in one transaction, checks the counts, commits and only then moves the file to its final name.
 * The Get and List methods read the stored import tables back read-only.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

public static class ActImportService
{
    /// <summary>
    /// All source times are converted into this zone. The id differs by OS because Windows and IANA
    /// use different zone names.
    /// </summary>
    private static readonly TimeZoneInfo Toronto = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Eastern Standard Time" : "America/Toronto");

    /// <summary>
    /// Replaces the report's issues with copies that name who is affected. It must run after all
    /// mapping, because it reads SourceRecords and the finished contacts map. A note linked to
    /// three contacts yields three labelled issues; when no contact resolves, one issue labelled
    /// with the source kind and id is kept instead.
    /// </summary>
    private static void IdentifyIssues(ActImportPlan plan, Dictionary<string, Contact> contacts)
    {
        // Preview already checked ids for uniqueness per kind, so "kind|id" keys cannot collide
        // here. Contact issues are resolved through their own SourceId instead.
        var sources = plan.SourceRecords.Where(r => r.Kind != "contact").ToDictionary(r => r.Kind + "|" + r.Id, StringComparer.OrdinalIgnoreCase);
        var issues = new List<ActImportIssue>();
        foreach (var issue in plan.Report.Issues)
        {
            var targets = new List<Contact>();
            if (issue.SourceKind == "contact")
            {
                if (contacts.TryGetValue(issue.SourceId, out var contact)) targets.Add(contact);
            }
            else if (issue.ContactId.Length > 0)
            {
                // Only unknown-contact issues carry a ContactId. Because that contact is absent,
                // they normally fall through to the source-identity label below.
                if (contacts.TryGetValue(issue.ContactId, out var associated)) targets.Add(associated);
            }
            else if (sources.TryGetValue(issue.SourceKind + "|" + issue.SourceId, out var source))
            {
                foreach (var id in source.ContactIds.Distinct(StringComparer.OrdinalIgnoreCase))
                    if (contacts.TryGetValue(id, out var contact)) targets.Add(contact);
            }

            // An issue is repeated once per affected contact and labelled with
            // that contact's File No and name.
            if (targets.Count > 0)
            {
                foreach (var contact in targets)
                {
                    var number = contact.FileNo.Length > 0 ? contact.FileNo : "(blank / 空)";
                    issues.Add(CopyIssue(issue, contact.ContactId, "[File No / 编号：" + number + " | Contact / 姓名：" + contact.Field("Contact") + "] " + issue.Message));
                }
                continue;
            }

            // Exact and complete source identity for a contact, a record with no
            // surviving contact, or an association to a contact absent from this library.
            var sourceId = issue.SourceId.Length > 0 ? issue.SourceId : plan.Report.SourceId;
            // Issues without a SourceId, such as source warnings, are labelled with the snapshot's
            // SourceId. An unresolved contact id moves into the message text, because the copy's
            // ContactId is set to empty.
            issues.Add(CopyIssue(issue, "", "[ACT " + issue.SourceKind + " ID：" + sourceId + (issue.ContactId.Length > 0 ? " | Source contact ID / 来源客户ID：" + issue.ContactId : "") + "] " + issue.Message));
        }
        plan.Report.Issues = issues;
    }

    /// <summary>
    /// Keeps the code, kind, source id and blocking flag. ContactId becomes the target contact id,
    /// or empty when no contact resolved.
    /// </summary>
    private static ActImportIssue CopyIssue(ActImportIssue issue, string targetContactId, string message) =>
        new() { Code = issue.Code, SourceKind = issue.SourceKind, SourceId = issue.SourceId, ContactId = targetContactId, Message = message, Blocking = issue.Blocking };
    /// <summary>
    /// Tries each key in turn and matches names ignoring case with a linear scan. A present but
    /// blank value counts as missing. For example, Value(f, "CUST_FileNo_101103203", "FileNo")
    /// falls back to FileNo when the first key is absent or whitespace, and returns "" when neither
    /// key has a value.
    /// </summary>
    private static string Value(Dictionary<string, string> fields, params string[] keys)
    {
        foreach (var key in keys)
        {
            var pair = fields.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(pair.Value)) return pair.Value;
        }
        return "";
    }

    /// <summary>
    /// The parts are serialised as a JSON array before hashing, so part boundaries are unambiguous:
    /// ["a|b","c"] and ["a","b|c"] hash differently. The result is "act" followed by 64 lowercase
    /// hex characters.
    /// </summary>
    private static string StableId(params string[] parts)
    {
        var text = JsonSerializer.Serialize(parts);
        return "act" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    private static void Issue(ActImportPlan p, string code, string kind, string id, string message, bool blocking = false, string contactId = "") =>
        p.Report.Issues.Add(new() { Code = code, SourceKind = kind, SourceId = id, ContactId = contactId, Message = message, Blocking = blocking });

    /// <summary>
    /// Throws on the first blank id or the first repeat ignoring case, so "A1" and "a1" collide.
    /// Write calls it without a token.
    /// </summary>
    private static void Unique(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in Checked(ids, cancellationToken))
            if (string.IsNullOrWhiteSpace(id) || !seen.Add(id)) throw new InvalidDataException("Missing or duplicate ACT identity / ACT 来源身份缺失或重复。");
    }

    /// <summary>
    /// A lazy wrapper that checks the token before each item and once more after the last. A long
    /// loop over it can therefore be cancelled between items.
    /// </summary>
    private static IEnumerable<T> Checked<T>(IEnumerable<T> items, CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Builds the plan in memory without opening any database. Missing snapshot identity and blank
    /// or duplicate ids throw before any mapping starts; all later problems become issues.
    /// decodeText turns raw note and detail text into readable text.
    /// </summary>
    public static ActImportPlan Preview(ActImportSnapshot snapshot, Func<string, string> decodeText, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(decodeText);
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(snapshot.SourceId) || string.IsNullOrWhiteSpace(snapshot.SnapshotHash))
            throw new InvalidDataException("ACT source identity and snapshot hash are required / 缺少 ACT 来源身份或快照哈希。");
        // Ids must be unique per kind because they key the contacts map, the numbers map and the
        // act_import_sources primary key.
        Unique(snapshot.Contacts.Select(c => c.Id), cancellationToken);
        Unique(snapshot.Notes.Select(c => c.Id), cancellationToken);
        Unique(snapshot.History.Select(c => c.Id), cancellationToken);
        Unique(snapshot.Activities.Select(c => c.Id), cancellationToken);
        var plan = new ActImportPlan { Report = new() {
            SourceId = snapshot.SourceId, SnapshotHash = snapshot.SnapshotHash, SourceName = snapshot.SourceName,
            SourceContactCount = snapshot.Contacts.Count, SourceNoteCount = snapshot.Notes.Count,
            SourceHistoryCount = snapshot.History.Count, SourceActivityCount = snapshot.Activities.Count,
            SourceNoteAssociationCount = snapshot.Notes.Sum(n => n.ContactIds.Distinct(StringComparer.OrdinalIgnoreCase).Count()),
            SourceHistoryAssociationCount = snapshot.History.Sum(n => n.ContactIds.Distinct(StringComparer.OrdinalIgnoreCase).Count()),
            SourceActivityAssociationCount = snapshot.Activities.Sum(n => n.ContactIds.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        } };
        // Each snapshot warning becomes a non-blocking issue with no id, so IdentifyIssues labels
        // it with the snapshot's SourceId.
        foreach (var warning in Checked(snapshot.Warnings, cancellationToken)) Issue(plan, "source-warning", "source", "", warning);

        // Holds every non-blank File No in the snapshot, so a generated suffix can never take a
        // number that some contact really has.
        var reserved = snapshot.Contacts.Select(c => Value(c.Fields, "CUST_FileNo_101103203", "FileNo").Trim()).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var numbers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Groups on the trimmed number ignoring case. All contacts without a number fall into one
        // blank group, and they keep their blank number.
        foreach (var group in Checked(snapshot.Contacts.GroupBy(c => Value(c.Fields, "CUST_FileNo_101103203", "FileNo").Trim(), StringComparer.OrdinalIgnoreCase), cancellationToken))
        {
            // Sorting by Id decides which member of a group keeps the plain number, so the choice
            // is the same on every run.
            var ordered = group.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var value = Value(ordered[i].Fields, "CUST_FileNo_101103203", "FileNo").Trim();
                var target = value;
                // ACT may hold duplicate File No values and explicit blanks. Later
                // duplicates get a free "-N" suffix; blanks stay blank.
                if (value.Length > 0 && i > 0) { var suffix = 2; while (!reserved.Add(target = value + "-" + suffix++)) { } }
                numbers[ordered[i].Id] = target;
            }
        }

        var contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);
        // Numbers shared by two or more contacts. Every member is flagged, including the one that
        // keeps the plain number.
        var duplicates = snapshot.Contacts.GroupBy(c => Value(c.Fields, "CUST_FileNo_101103203", "FileNo").Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0 && g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Contacts are mapped in Id order, so plan lists and mappings come out in a stable order.
        foreach (var source in Checked(snapshot.Contacts.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase), cancellationToken))
        {
            // The raw contact is preserved before mapping, so a complete copy survives whatever
            // issues mapping raises.
            Preserve(plan, "contact", source.Id, [source.Id], source.Fields, source);
            var originalFileNo = Value(source.Fields, "CUST_FileNo_101103203", "FileNo").Trim();
            var target = MapContact(plan, source, StableId(snapshot.SourceId, "contact", source.Id), numbers[source.Id], duplicates.Contains(originalFileNo));
            // Add would throw on a duplicate key, but Unique has already rejected case-insensitive
            // duplicates.
            contacts.Add(source.Id, target);
            plan.Contacts.Add(target);
            plan.CategoryMemberships[target.ContactId] = target.Categories.ToList();
            plan.Mappings.Add(new() { SourceKind = "contact", SourceId = source.Id, SourceContactId = source.Id, TargetKind = "contact", TargetId = target.ContactId, OriginalFileNo = originalFileNo, AssignedFileNo = target.FileNo });
        }

        // Notes, history and activities are mapped only after every contact exists, because they
        // resolve their contacts through this map.
        foreach (var note in Checked(snapshot.Notes, cancellationToken)) MapJournal(plan, snapshot.SourceId, note, "note", contacts, decodeText);
        foreach (var history in Checked(snapshot.History, cancellationToken)) MapJournal(plan, snapshot.SourceId, history, "history", contacts, decodeText);
        foreach (var activity in Checked(snapshot.Activities, cancellationToken)) MapActivity(plan, snapshot.SourceId, activity, contacts, decodeText);
        cancellationToken.ThrowIfCancellationRequested();
        IdentifyIssues(plan, contacts);
        // Counts are taken after mapping. Write recomputes them on its own copy of the report.
        plan.Report.ContactCount = plan.Contacts.Count; plan.Report.NoteCount = plan.Notes.Count;
        plan.Report.HistoryCount = plan.History.Count; plan.Report.ActivityCount = plan.Activities.Count;
        plan.Report.Mappings = plan.Mappings;
        return plan;
    }

    /// <summary>
    /// Copies the contact list and fields into new collections and serialises the whole source
    /// object. Members outside Fields, such as phones or activity status, are therefore kept as
    /// well.
    /// </summary>
    private static void Preserve<T>(ActImportPlan p, string kind, string id, List<string> contactIds, Dictionary<string, string> fields, T source) =>
        p.SourceRecords.Add(new() { Kind = kind, Id = id, ContactIds = contactIds.ToList(), Fields = new(fields), Json = JsonSerializer.Serialize(source) });

    /// <summary>
    /// Every source key read through Take is marked consumed. At the end, each unconsumed,
    /// non-system, non-blank field is appended to the memo under a label, so no source value is
    /// dropped silently. Issues raised here are attached to the contact's source id.
    /// </summary>
    private static Contact MapContact(ActImportPlan p, ActSourceContact source, string targetId, string number, bool duplicate)
    {
        var fields = new Dictionary<string, string>();
        var extra = new List<string>();
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Marks every candidate key consumed, even when the first one supplies the value, so an
        // alternate column is not repeated in the memo.
        string Take(params string[] keys) { foreach (var k in keys) consumed.Add(k); return Value(source.Fields, keys); }
        void Copy(string key, params string[] sources) { var value = Take(sources); if (value.Length > 0) fields[key] = value; }
        void Date(string key, params string[] sources) { var value = Take(sources); if (value.Length > 0) fields[key] = DateValue(p, value, "contact", source.Id, key); }

        Copy("FirstName", "FIRSTNAME"); Copy("LastName", "LASTNAME"); Copy("MiddleName", "MIDDLENAME");
        var first = fields.GetValueOrDefault("FirstName", "").Trim();
        var last = fields.GetValueOrDefault("LastName", "").Trim();
        var full = Take("FULLNAME");
        // Last "Lee" and first "Ann" give "Lee, Ann". With only one of the two present, that name
        // is used alone; with neither, FULLNAME is used.
        fields["Contact"] = last.Length > 0 && first.Length > 0 ? last + ", " + first : last.Length > 0 ? last : first.Length > 0 ? first : full;
        // When the name is still blank, the contact gets a labelled placeholder ending in its File
        // No, or else the last eight characters of its id. A non-blocking missing-name issue is
        // recorded.
        if (string.IsNullOrWhiteSpace(fields["Contact"])) { var c = Value(source.Fields, "CUST_FileNo_101103203", "FileNo"); fields["Contact"] = "ACT unnamed contact / ACT未填写姓名 · " + (c.Length > 0 ? c : (source.Id.Length <= 8 ? source.Id : source.Id[^8..])); Issue(p, "missing-name", "contact", source.Id, "Contact name is missing; explicit unnamed status retained / 客户未填写姓名，已用明确状态标签保留，请核对。"); }
        // A differing FULLNAME is kept in the memo, so the original spelling is not lost.
        if (full.Length > 0 && full != fields["Contact"]) extra.Add("原 Contact：" + full);
        Copy("Nickname", "SALUTATION");
        var customBirthday = Take("CUST_CBirthday_101103953"); var legacyBirthday = Take("BIRTHDATE");
        if (customBirthday.Length > 0 || legacyBirthday.Length > 0) fields["DateOfBirth"] = DateValue(p, customBirthday.Length > 0 ? customBirthday : legacyBirthday, "contact", source.Id, "DateOfBirth");
        // Both birthdays are compared after normalising through DateValue, so the yyyyMMdd and
        // yyyy-MM-dd forms of the same day agree.
        if (customBirthday.Length > 0 && legacyBirthday.Length > 0 && fields["DateOfBirth"] != DateValue(p, legacyBirthday, "contact", source.Id, "BIRTHDATE")) Issue(p, "birthday-conflict", "contact", source.Id, "Birthday conflict; custom date used / 生日冲突，采用自定义主来源。C-Birthday：" + customBirthday + "；BIRTHDATE：" + legacyBirthday);
        Copy("SpouseName", "USER1", "S-Name");
        Copy("Child1", "USER2"); Copy("Child2", "USER3"); Copy("Child3", "USER4"); Copy("Child4", "CUST_Child4_101126359");
        Copy("Father", "USER5"); Copy("Mother", "USER6");
        Date("SpouseDOB", "USER7"); Date("Child1DOB", "USER8"); Date("Child2DOB", "USER9"); Date("Child3DOB", "CUST_Ch3Birthday_101100406"); Date("Child4DOB", "CUST_Ch4Birthday_101127218"); Date("FatherDOB", "CUST_FBirthday_101102500"); Date("MotherDOB", "CUST_MBirthday_101101796");
        Copy("SIN", "CUST_SIN_101116234", "SIN"); Copy("SpouseSIN", "CUST_SSIN_101112296", "S-SIN"); Copy("Child1SIN", "CUST_C1SIN_101113875", "C1-SIN"); Copy("Child2SIN", "CUST_C2SIN_101114656", "C2-SIN"); Copy("Child3SIN", "CUST_C3SIN_101115453", "C3-SIN"); Copy("Child4SIN", "CUST_C4SIN_101128078", "C4-SIN"); Copy("FatherSIN", "CUST_FSIN_101119500", "F-SIN"); Copy("MotherSIN", "CUST_MSIN_101120328", "M-SIN");
        Copy("DriverLicence", "CUST_Driver_Licence_101124593", "Driver_Licence"); Copy("SpDriverLicence", "CUST_SP_Dr_Licence_101125468", "SP_Dr_Licence"); Copy("Email2", "CUST_EmailAdd2_101118687");
        // Checks the fields accepted by ProfileValues.IsSin. A value that is not exactly nine
        // digits is kept as is and raises a non-blocking issue.
        foreach (var f in fields.Where(f => ProfileValues.IsSin(f.Key) && !Regex.IsMatch(f.Value, "^[0-9]{9}$"))) Issue(p, "legacy-sin", "contact", source.Id, "Legacy SIN retained unchanged / 旧 SIN 原样保留：" + f.Key + "：" + f.Value);
        var title = Take("JOBTITLE"); var normalizedTitle = Regex.Replace(title, "[.\\s]", "");
        // Dots and spaces are removed before comparing, so "Mrs." counts as a plain honorific and
        // is dropped; "Dr." is kept in the memo.
        if (title.Length > 0 && !new[] { "Mr", "Mrs", "Ms", "Miss" }.Contains(normalizedTitle, StringComparer.OrdinalIgnoreCase)) extra.Add("Title：" + title);
        // The File No keys are only consumed here, because the assigned number arrives as a
        // parameter.
        Take("CUST_FileNo_101103203", "FileNo");
        if (duplicate) { extra.Add("原 File No：" + Value(source.Fields, "CUST_FileNo_101103203", "FileNo")); Issue(p, "duplicate-file-no", "contact", source.Id, "Duplicate File No preserved separately / 重号客户分别保留：" + number); }
        // A number longer than 64 characters or holding control characters is a blocking issue, so
        // Write will refuse the plan.
        if (number.Length > 64 || number.Any(char.IsControl)) Issue(p, "invalid-file-no", "contact", source.Id, "File No exceeds supported format / 原编号超出支持范围。", true);
        var memo = Take("CUST_Memo_101104656", "Memo");
        // Falls back to the single value of the assistant-service field. A blank fallback is
        // filtered out when the contact is built.
        var categories = source.Categories.Count > 0 ? source.Categories : [Take("CUST_Assistant_Service_101121156")];
        consumed.Add("CUST_Assistant_Service_101121156"); // represented as membership, never a character property
        // Slots are filled only while empty, so an Email2 already copied from the custom field
        // wins over an e-mail row typed Email2. That row then goes to the memo unless it holds the
        // same value.
        MapValues(source.Phones, false, fields, extra);
        MapValues(source.Emails, true, fields, extra);
        MapAddresses(source.Addresses, fields, extra);
        // Phone, fax and second e-mail slot values are listed in the memo as well as kept in
        // fields.
        foreach (var (key, label) in new[] { ("HomePhone", "Home Phone"), ("BizPhone", "Business Phone"), ("Ext", "Ext"), ("Fax", "Fax"), ("Email2", "E-mail2") })
            if (fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) extra.Add(label + "：" + value);
        // Maps known source column names to memo labels; any other key appears under its raw name.
        var attribute = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["CUST_Warm_101105390"] = "Warm", ["CUST_BLife_101106109"] = "B-Life", ["CUST_BCST_101106890"] = "B-CST", ["CUST_BRRSP_101107656"] = "B-RRSP", ["CUST_BMFRESP_101108406"] = "B-MF RESP", ["CUST_BMFCASH_101109218"] = "B-M FCASH", ["CUST_BTIC_101109968"] = "B-TIC", ["CUST_BTax_101110734"] = "B-Tax", ["CUST_exchange_101117031"] = "exchange", ["CUST_GLS_101117875"] = "GLS", ["CUST_Portus_101122031"] = "Portus", ["CUST_Coldcall_101122890"] = "Coldcall", ["CUST_WarmList_101123718"] = "Warm List", ["CUST_Owner_101057671"] = "Owner", ["CATEGORY"] = "ID/Status", ["CUST_ResStatus_101113046"] = "Res Status", ["LASTMEETDATE"] = "Last Meeting", ["LASTREACHDATE"] = "Last Reach", ["LASTATTEMPTDATE"] = "Last Attempt", ["LASTEMAILDATE"] = "Last E-mail" };
        // Bookkeeping columns that are never copied into the memo.
        var system = new HashSet<string>(["CONTACTID","TYPENUM","ISPRIVATE","ISIMPORTED","COMPANYID","MANAGEUSERID","CREATEUSERID","CREATEDATE","EDITUSERID","EDITDATE","ISUSER","IMPORTDATE","ISFAVORITE","AEM_OPTOUT","AEM_BOUNCEBACK"], StringComparer.OrdinalIgnoreCase);
        // Leftover fields are sorted by key, so the memo text is the same on every run.
        foreach (var field in source.Fields.Where(f => !consumed.Contains(f.Key) && !system.Contains(f.Key) && !string.IsNullOrWhiteSpace(f.Value)).OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
            extra.Add(attribute.GetValueOrDefault(field.Key, field.Key) + "：" + field.Value);
        // The original memo is followed by a blank line, a header and one line per extra value.
        // When there are no extras, the memo is left unchanged.
        fields["Memo"] = memo + (extra.Count > 0 ? (memo.Length > 0 ? "\n\n" : "") + "[原 ACT 资料]\n" + string.Join("\n", extra) : "");
        // Categories are trimmed and deduplicated ignoring case. UpdatedAt is the report time, so
        // every record of one preview shares the same timestamp.
        return new() { ContactId = targetId, FileNo = number, Fields = fields, Categories = categories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), UpdatedAt = p.Report.When };
    }

    /// <summary>
    /// Parses only the first ten characters, so a date with a trailing time, or a yyyyMMdd value,
    /// comes back as yyyy-MM-dd. Anything else is returned unchanged with a non-blocking
    /// legacy-date issue.
    /// </summary>
    private static string DateValue(ActImportPlan p, string raw, string kind, string id, string field)
    {
        var text = raw.Length >= 10 ? raw[..10] : raw;
        if (DateOnly.TryParseExact(text, ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Issue(p, "legacy-date", kind, id, "Unrecognized date preserved / 无法识别的旧日期原样保留：" + field + "：" + raw);
        return raw;
    }

    private static void MapValues(List<ActSourceValue> values, bool email, Dictionary<string, string> fields, List<string> memo)
    {
        // Id and raw number columns are skipped, because the row's Value already represents them.
        var metadata = new HashSet<string>(["PHONEID", "EMAILID", "CONTACTID", "TYPEID", "TYPE_NAME", "NUMBERVALUE", "NUMBERDISPLAY", "ADDRESS"], StringComparer.OrdinalIgnoreCase);
        // Primary rows fill the fixed slots first; the rest go to the memo.
        foreach (var value in values.OrderByDescending(v => v.IsPrimary).ThenBy(v => v.Id, StringComparer.OrdinalIgnoreCase).ThenBy(v => v.Type, StringComparer.OrdinalIgnoreCase).ThenBy(v => v.Value, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(value.Value)) continue;
            // Spaces, underscores, slashes and hyphens are removed, so "Home Phone" and
            // "home_phone" both become "homephone". A phone of unknown type gets key "" and goes
            // to the memo; an e-mail of unknown type defaults to Email.
            var type = Regex.Replace(value.Type, @"[\s_/-]", "").ToLowerInvariant();
            var key = email ? type switch { "email2" or "secondary" or "other" => "Email2", "spouseemail" => "SpouseEmail", _ => "Email" } : type switch { "home" or "homephone" => "HomePhone", "cell" or "mobile" or "cellular" => "Mobile", "work" or "business" or "bizphone" or "businessphone" => "BizPhone", "fax" => "Fax", "spousemobile" => "SpouseMobile", _ => "" };
            // A second value for a filled slot goes to the memo unless it equals the value already
            // there, so exact repeats disappear.
            if (key.Length > 0 && !fields.ContainsKey(key)) fields[key] = value.Value;
            else if (key.Length == 0 || fields[key] != value.Value) memo.Add((email ? "E-mail" : "Phone") + " [" + value.Type + "]：" + value.Value);
            foreach (var f in value.Fields.Where(f => !metadata.Contains(f.Key) && !string.IsNullOrWhiteSpace(f.Value)))
            {
                // ACT stores a single phone extension on the Business phone value.
                if (!email && key == "BizPhone" && fields.GetValueOrDefault(key) == value.Value && f.Key.Equals("SUFFIX", StringComparison.OrdinalIgnoreCase) && !fields.ContainsKey("Ext")) fields["Ext"] = f.Value;
                else memo.Add((email ? "E-mail" : "Phone") + " [" + value.Type + "] " + f.Key + "：" + f.Value);
            }
        }
    }

    /// <summary>
    /// The first usable address, ordered by primary, then Business type, then id, fills Address,
    /// City, Province and PostalCode. Its other fields go to the memo. Every later address is
    /// copied to the memo in full.
    /// </summary>
    private static void MapAddresses(List<ActSourceValue> addresses, Dictionary<string, string> fields, List<string> memo)
    {
        var first = false;
        foreach (var address in addresses.OrderByDescending(a => a.IsPrimary).ThenByDescending(a => a.Type.Equals("Business", StringComparison.OrdinalIgnoreCase)).ThenBy(a => a.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Skips rows whose value and fields are all blank, so such a row does not take the
            // main address slot.
            if (string.IsNullOrWhiteSpace(address.Value) && !address.Fields.Any(f => !string.IsNullOrWhiteSpace(f.Value))) continue;
            // The id columns and LINE1 to LINE3 of the main address are kept out of the memo.
            if (!first) { fields["Address"] = address.Value; var handled = new HashSet<string>(["ADDRESSID", "TYPEID", "CONTACTID", "TYPE_NAME", "LINE1", "LINE2", "LINE3"], StringComparer.OrdinalIgnoreCase); foreach (var (key, sources) in new[] { ("City", new[] { "CITY", "City" }), ("Province", new[] { "STATE", "PROVINCE" }), ("PostalCode", new[] { "POSTALCODE", "ZIPCODE" }) }) { var v = Value(address.Fields, sources); if (v.Length > 0) fields[key] = v; foreach (var s in sources) handled.Add(s); } foreach (var f in address.Fields.Where(f => !handled.Contains(f.Key) && !string.IsNullOrWhiteSpace(f.Value))) memo.Add("Address " + f.Key + "：" + f.Value); first = true; }
            else { memo.Add("Address [" + address.Type + "]：" + address.Value); foreach (var f in address.Fields.Where(f => !string.IsNullOrWhiteSpace(f.Value))) memo.Add("Address [" + address.Type + "] " + f.Key + "：" + f.Value); }
        }
    }

    /// <summary>
    /// A time without an offset is taken as UTC, then converted to Toronto time. For all-day
    /// records, the local date at midnight is kept with that date's offset. For example, 03:00 UTC
    /// in summer becomes 23:00 the previous day at -04:00, so an all-day activity lands on the
    /// previous day. A missing or unparsable value records a blocking invalid-time issue.
    /// </summary>
    private static bool ReadTime(ActImportPlan p, ActSourceRecord source, string kind, string key, out DateTimeOffset result, bool allDay = false)
    {
        var raw = Value(source.Fields, key);
        result = default;
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var offset))
        {
            var local = TimeZoneInfo.ConvertTime(offset, Toronto);
            result = allDay ? new DateTimeOffset(local.Date, Toronto.GetUtcOffset(local.Date)) : local;
            return true;
        }
        Issue(p, "invalid-time", kind, source.Id, "Missing or invalid source time / 原始记录时间缺失或无效：" + key + "：" + raw, true); return false;
    }

    /// <summary>
    /// A missing field passes "" to the decoder. A null result or any exception records a blocking
    /// text-decode issue. Cancellation is rethrown so that it is not recorded as an issue.
    /// </summary>
    private static bool Decode(ActImportPlan p, ActSourceRecord source, string kind, string key, Func<string, string> decode, out string text)
    {
        text = ""; try { text = decode(Value(source.Fields, key)) ?? throw new InvalidDataException(); return true; }
        catch (OperationCanceledException) { throw; }
        catch { Issue(p, "text-decode", kind, source.Id, "Text could not be safely decoded; import stopped / 正文无法安全还原，已阻止导入。", true); return false; }
    }

    /// <summary>
    /// Returns only the contacts that resolve, each paired with its source id, which is then hashed
    /// into the target id. An empty list and each unknown id raise blocking issues; the unknown id
    /// is carried in ContactId.
    /// </summary>
    private static List<(string, Contact)> Associated(ActImportPlan p, ActSourceRecord source, string kind, Dictionary<string, Contact> contacts)
    {
        var result = new List<(string, Contact)>();
        if (source.ContactIds.Count == 0) Issue(p, "missing-contact", kind, source.Id, "Record has no customer association / 记录没有客户归属。", true);
        foreach (var id in source.ContactIds.Distinct(StringComparer.OrdinalIgnoreCase))
            if (contacts.TryGetValue(id, out var contact)) result.Add((id, contact)); else Issue(p, "unknown-contact", kind, source.Id, "Record refers to an unknown customer / 记录关联了不存在的客户。", true, id);
        return result;
    }

    /// <summary>
    /// Joins the remaining non-blank fields as "key：value" lines sorted by key, or returns "" when
    /// none remain.
    /// </summary>
    private static string Attributes(ActSourceRecord source, params string[] excluded)
    {
        var skip = excluded.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return string.Join("\n", source.Fields.Where(f => !skip.Contains(f.Key) && !string.IsNullOrWhiteSpace(f.Value)).OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => f.Key + "：" + f.Value));
    }

    /// <summary>
    /// Notes use DISPLAYDATE and NOTETEXT, and the whole decoded text serves as the subject.
    /// History uses STARTTIME, DETAILS and REGARDING, and its other fields are appended. One entry
    /// is created per resolved contact.
    /// </summary>
    private static void MapJournal(ActImportPlan p, string sourceId, ActSourceRecord source, string kind, Dictionary<string, Contact> contacts, Func<string, string> decode)
    {
        Preserve(p, kind, source.Id, source.ContactIds, source.Fields, source);
        var associations = Associated(p, source, kind, contacts);
        var timeKey = kind == "note" ? "DISPLAYDATE" : "STARTTIME";
        // Time and text are both read before the check, so a record missing both reports both
        // issues.
        var timeRead = ReadTime(p, source, kind, timeKey, out var occurred);
        var textDecoded = Decode(p, source, kind, kind == "note" ? "NOTETEXT" : "DETAILS", decode, out var detail);
        if (!timeRead || !textDecoded) return;
        var text = detail;
        var subject = kind == "note" ? detail : Value(source.Fields, "REGARDING");
        if (kind == "history") { var attrs = Attributes(source, "DETAILS", "REGARDING"); if (attrs.Length > 0) text += (text.Length > 0 ? "\n\n" : "") + "[原 ACT History / Original ACT History]\n" + attrs; }
        foreach (var (sourceContactId, contact) in associations)
        {
            // Hashing in the contact id gives a record shared by two contacts two distinct target
            // ids.
            var targetId = StableId(sourceId, kind, source.Id, sourceContactId);
            var entry = new JournalEntry { Id = targetId, ContactId = contact.ContactId, Kind = kind == "note" ? RecordKind.Note : RecordKind.History, OccurredAt = occurred, Subject = subject, Body = text, UpdatedAt = p.Report.When };
            if (kind == "note") p.Notes.Add(entry); else p.History.Add(entry);
            p.Mappings.Add(new() { SourceKind = kind, SourceId = source.Id, SourceContactId = sourceContactId, TargetKind = kind, TargetId = targetId });
        }
    }

    private static void MapActivity(ActImportPlan p, string sourceId, ActSourceActivity source, Dictionary<string, Contact> contacts, Func<string, string> decode)
    {
        Preserve(p, "activity", source.Id, source.ContactIds, source.Fields, source);
        // The decision order is deleted, then unassociated (both excluded without blocking), then
        // review, then unknown status. A review activity or any recurring activity is archived as
        // a note. A non-recurring activity in another state that is not Pending or Completed
        // blocks the import. Pending and Completed activities become meetings.
        if (source.Status == ActActivityStatus.Deleted)
        {
            p.Report.ExcludedActivityCount++;
            p.Report.DeletedActivityCount++;
            Issue(p, "deleted-activity", "activity", source.Id, "Deleted activity excluded / 已删除活动不生成待办。");
            return;
        }

        if (source.ContactIds.Count == 0)
        {
            p.Report.ExcludedActivityCount++;
            p.Report.UnassociatedActivityCount++;
            Issue(p, "unassociated-activity", "activity", source.Id, "Activity has no customer association; excluded with complete source retained / 活动未关联普通客户，已排除并完整保留来源资料。");
            return;
        }
        var reviewReason = Value(source.Fields, "ACT_IMPORT_REVIEW_REASON");
        // Review applies only to non-recurring activities with Unknown status that carry a review
        // reason field.
        var reviewActivity = !source.IsRecurring && source.Status == ActActivityStatus.Unknown && reviewReason.Length > 0;
        if (reviewActivity) Issue(p, "review-activity", "activity", source.Id, "Activity needs timezone review; original state archived as a Note / 活动时区待核对，原始状态完整归档为笔记。");
        else if (source.Status is not ActActivityStatus.Pending and not ActActivityStatus.Completed)
        {
            Issue(p, "unknown-activity-status", "activity", source.Id,
                source.IsRecurring ? "Recurring activity state is unconfirmed; original state archived as a Note / 循环活动状态未核实，原状态完整归档为笔记。" : "Activity state is unconfirmed / 活动状态尚未核实。",
                !source.IsRecurring);
            // A non-recurring activity of unconfirmed state stops here, before association,
            // leaving only its blocking issue.
            if (!source.IsRecurring) return;
        }
        var associations = Associated(p, source, "activity", contacts);
        var archived = source.IsRecurring || reviewActivity;
        // All-day normalisation applies only to meetings; archived notes keep the converted start
        // time.
        var timeRead = ReadTime(p, source, "activity", "STARTTIME", out var time, allDay: source.IsAllDay && !archived);
        var textDecoded = Decode(p, source, "activity", "DETAILS", decode, out var details);
        if (!timeRead || !textDecoded) return;
        var subject = Value(source.Fields, "REGARDING");
        // Only DETAILS is excluded, so REGARDING and the review reason also appear in the body.
        var attrs = Attributes(source, "DETAILS");
        var title = reviewActivity ? "[原 ACT 待核对活动 / Original ACT activity for review]" : source.IsRecurring ? "[原 ACT 循环活动 / Original ACT recurring activity]" : "[原 ACT 活动 / Original ACT activity]";
        var body = details + (details.Length > 0 ? "\n\n" : "") + title + "\nStatus：" + source.Status + "\nIsAllDay：" + source.IsAllDay + (attrs.Length > 0 ? "\n" + attrs : "");
        foreach (var (sourceContactId, contact) in associations)
        {
            var targetId = StableId(sourceId, "activity", source.Id, sourceContactId);
            var targetKind = archived ? "note" : "meeting";
            if (archived)
            {
                p.Notes.Add(new() { Id = targetId, ContactId = contact.ContactId, Kind = RecordKind.Note, OccurredAt = time, Subject = (reviewActivity ? "原 ACT 待核对活动 / Original ACT activity for review: " : "原 ACT 循环活动 / Original ACT recurring activity: ") + subject, Body = body, UpdatedAt = p.Report.When });
                // Counted per contact, so an archived activity with two contacts adds two.
                if (reviewActivity) p.Report.ReviewActivityCount++; else p.Report.ArchivedActivityCount++;
            }
            else p.Activities.Add(new() { Id = targetId, ContactId = contact.ContactId, StartsAt = time, Subject = subject, Result = body, IsAllDay = source.IsAllDay, IsCompleted = source.Status == ActActivityStatus.Completed, UpdatedAt = p.Report.When });
            p.Mappings.Add(new() { SourceKind = "activity", SourceId = source.Id, SourceContactId = sourceContactId, TargetKind = targetKind, TargetId = targetId });
        }
    }

    // The caller chooses a new path; the existing database is never modified or replaced.
    public static ActImportReport Write(ActImportPlan plan, string targetPath, CancellationToken cancellationToken = default)
    {
        // All preconditions run before any file is created: the access hook, cancellation, no
        // blocking issues, a target that does not exist yet, and an existing folder.
        ArgumentNullException.ThrowIfNull(plan);
        AccessPolicy.Demand();
        cancellationToken.ThrowIfCancellationRequested();
        if (!plan.CanWrite) throw new InvalidDataException("Resolve import errors before writing / 导入存在阻止项，无法写入。");
        var fullTarget = Path.GetFullPath(targetPath);
        if (File.Exists(fullTarget) || Directory.Exists(fullTarget)) throw new IOException("Choose a new customer library filename / 请选择新的客户库文件名，原有文件不会被覆盖。");
        if (!Directory.Exists(Path.GetDirectoryName(fullTarget))) throw new DirectoryNotFoundException("The destination folder does not exist / 保存文件夹不存在。");
        // The temporary file sits in the target's own folder, so the final File.Move stays inside
        // one directory.
        var temp = fullTarget + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Do not mutate the caller's cached preview report. A failed write must
        // leave plan.Report.TargetPath empty and must not overwrite the source database.
        var report = JsonSerializer.Deserialize<ActImportReport>(JsonSerializer.Serialize(plan.Report))!;
        report.TargetPath = fullTarget;
        report.ContactCount = plan.Contacts.Count; report.NoteCount = plan.Notes.Count; report.HistoryCount = plan.History.Count; report.ActivityCount = plan.Activities.Count;
        // Mappings is shared with the plan, not copied.
        report.Mappings = plan.Mappings;
        // Ids are rechecked because Write accepts any plan. A repeat throws before the temporary
        // file exists.
        Unique(plan.Contacts.Select(c => c.ContactId)); Unique(plan.Notes.Select(c => c.Id)); Unique(plan.History.Select(c => c.Id)); Unique(plan.Activities.Select(c => c.Id));
        try
        {
            // Everything is written in one transaction, so an exception before Commit leaves
            // nothing committed; the finally block then deletes the temporary files.
            var tempDatabase = new Database(temp);
            using (var c = tempDatabase.Open(false)) using (var tx = c.BeginTransaction())
            {
                // Mapping rows are keyed by source, kind, record and source contact; source rows
                // by source, kind and id. A repeated key makes the insert fail and aborts the
                // write. The kind and id index serves GetSourceRecords.
                Database.Execute(c, tx, """
CREATE TABLE act_import_reports(id TEXT PRIMARY KEY NOT NULL,source_id TEXT NOT NULL,snapshot_hash TEXT NOT NULL,json TEXT NOT NULL);
CREATE TABLE act_import_mappings(source_id TEXT NOT NULL,source_kind TEXT NOT NULL,record_id TEXT NOT NULL,contact_id TEXT NOT NULL,target_kind TEXT NOT NULL,target_id TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(source_id,source_kind,record_id,contact_id));
CREATE TABLE act_import_sources(source_id TEXT NOT NULL,kind TEXT NOT NULL,id TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(source_id,kind,id));
CREATE INDEX ix_act_import_source_lookup ON act_import_sources(kind,id);
CREATE INDEX ix_act_import_contact_target ON act_import_mappings(source_kind,target_id);
CREATE INDEX ix_act_import_source_contact ON act_import_mappings(source_id,contact_id COLLATE NOCASE);
""");
                // Deduplicated by normalised name. The first spelling seen becomes the trimmed
                // display name, stored under the normalised key.
                foreach (var name in plan.CategoryMemberships.Values.SelectMany(v => v).Where(v => !string.IsNullOrWhiteSpace(v)).DistinctBy(ContactStore.Normalize))
                { cancellationToken.ThrowIfCancellationRequested(); var normalized = ContactStore.Normalize(name); Database.Put(c, tx, Database.Pack("category", normalized, "", new Category(normalized, name.Trim()), report.When), true); }
                foreach (var contact in plan.Contacts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Database.Put(c, tx, Database.Pack("contact", contact.ContactId, contact.ContactId, contact, contact.UpdatedAt), true);
                    // A membership's key is the contact id and the normalised category joined by
                    // "|".
                    foreach (var category in plan.CategoryMemberships.GetValueOrDefault(contact.ContactId, []).Select(ContactStore.Normalize).Distinct())
                        Database.Put(c, tx, Database.Pack("membership", contact.ContactId + "|" + category, contact.ContactId, category, report.When), true);
                }
                // Archived activities sit in Notes, so they are stored as "note".
                foreach (var j in plan.Notes.Concat(plan.History)) { cancellationToken.ThrowIfCancellationRequested(); var kind = j.Kind == RecordKind.Note ? "note" : "history"; Database.Put(c, tx, Database.Pack(kind, j.Id, j.ContactId, j, j.UpdatedAt), true); }
                foreach (var a in plan.Activities) { cancellationToken.ThrowIfCancellationRequested(); Database.Put(c, tx, Database.Pack("meeting", a.Id, a.ContactId, a, a.UpdatedAt), true); }
                // Only original numbers made of digits, optionally prefixed by P or p, are passed
                // on. "P1234" is passed; a suffixed "100-2" is not.
                FileNumberWatermark.AdvanceAll(c, tx, plan.Mappings.Where(m => m.SourceKind == "contact").Select(m => m.OriginalFileNo).Where(n => Regex.IsMatch(n, @"^[Pp]?[0-9]+$")));
                foreach (var m in plan.Mappings)
                {
                    cancellationToken.ThrowIfCancellationRequested(); Database.Execute(c, tx,
                        "INSERT INTO act_import_mappings VALUES($source,$kind,$id,$contact,$targetKind,$targetId,$json)",
                        ("$source", report.SourceId), ("$kind", m.SourceKind), ("$id", m.SourceId), ("$contact", m.SourceContactId), ("$targetKind", m.TargetKind), ("$targetId", m.TargetId), ("$json", JsonSerializer.Serialize(m)));
                }
                foreach (var record in plan.SourceRecords)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Database.Execute(c, tx,
                        "INSERT INTO act_import_sources VALUES($source,$kind,$id,$json)",
                        ("$source", report.SourceId), ("$kind", record.Kind), ("$id", record.Id), ("$json", JsonSerializer.Serialize(record)));
                }
                // The full report JSON is what ListReports and GetReport read back later.
                Database.Execute(c, tx, "INSERT INTO act_import_reports VALUES($id,$source,$hash,$json)", ("$id", report.Id), ("$source", report.SourceId), ("$hash", report.SnapshotHash), ("$json", JsonSerializer.Serialize(report)));
                Database.Validate(c, tx);
                // The per-kind counts are checked last, inside the transaction, so a mismatch
                // throws before Commit.
                VerifyCounts(c, tx, report);
                cancellationToken.ThrowIfCancellationRequested();
                tx.Commit();
            }
            // A cancellation after Commit still prevents the move, and the finally block deletes
            // the committed temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            AccessPolicy.Demand();
            // Only after commit is the target visible. A crash, cancellation or
            // disk error before this point leaves no final destination file.
            File.Move(temp, fullTarget, overwrite: false);
            return report;
        }
        finally { foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" }) { var file = temp + suffix; if (File.Exists(file)) File.Delete(file); } }
    }

    /// <summary>
    /// Compares row counts in entities with the report for each kind. ActivityCount is compared
    /// with meetings only, because archived activities are counted as notes.
    /// </summary>
    private static void VerifyCounts(SqliteConnection c, SqliteTransaction tx, ActImportReport report)
    {
        foreach (var (kind, count) in new[] { ("contact", report.ContactCount), ("note", report.NoteCount), ("history", report.HistoryCount), ("meeting", report.ActivityCount) })
        { using var cmd = Database.Command(c, tx, "SELECT COUNT(*) FROM entities WHERE kind=$kind", ("$kind", kind)); if (Convert.ToInt32(cmd.ExecuteScalar()) != count) throw new InvalidDataException("ACT import count mismatch / ACT 导入数量校验不一致。"); }
    }
    /// <summary>
    /// Looks the table up in sqlite_master, so a library without import tables gives empty results
    /// instead of an SQL error.
    /// </summary>
    private static bool HasReports(SqliteConnection c)
    {
        using var cmd = Database.Command(c, null,
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name='act_import_reports'");
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Lists reports newest first by their stored When value, then by id.
    /// </summary>
    public static List<ActImportReportSummary> ListReports(string databasePath)
    {
        AccessPolicy.Demand();
        using var c = LibraryTransfer.ReadOnly(databasePath, false);
        var result = new List<ActImportReportSummary>();
        if (!HasReports(c)) return result;
        using var cmd = Database.Command(c, null, "SELECT id,json_extract(json,'$.When'),json_extract(json,'$.SourceName'),snapshot_hash,json_extract(json,'$.ContactCount'),json_array_length(json,'$.Issues') FROM act_import_reports ORDER BY json_extract(json,'$.When') DESC,id");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result.Add(new(reader.GetString(0), DateTimeOffset.Parse(reader.GetString(1)), reader.GetString(2), reader.GetString(3), reader.GetInt32(4), reader.GetInt32(5)));
        return result;
    }

    /// <summary>
    /// Returns null when the import tables are absent or no report has that id.
    /// </summary>
    public static ActImportReport? GetReport(string databasePath, string reportId)
    {
        AccessPolicy.Demand();
        using var c = LibraryTransfer.ReadOnly(databasePath, false);
        if (!HasReports(c)) return null;
        using var cmd = Database.Command(c, null, "SELECT json FROM act_import_reports WHERE id=$id", ("$id", reportId));
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<ActImportReport>(json) : null;
    }

    /// <summary>
    /// Filters on kind and id only, not on source_id, so rows for the same id from different
    /// sources all come back; that is why it returns a list.
    /// </summary>
    public static List<ActImportSourceRecord> GetSourceRecords(string databasePath, string kind, string sourceId)
    {
        AccessPolicy.Demand();
        using var c = LibraryTransfer.ReadOnly(databasePath, false);
        var result = new List<ActImportSourceRecord>();
        if (!HasReports(c)) return result;
        using var cmd = Database.Command(c, null,
            "SELECT json FROM act_import_sources WHERE kind=$kind AND id=$id",
            ("$kind", kind), ("$id", sourceId));
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result.Add(JsonSerializer.Deserialize<ActImportSourceRecord>(reader.GetString(0))!);
        return result;
    }
}
