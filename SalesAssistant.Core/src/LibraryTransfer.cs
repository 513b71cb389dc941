/*
 * Makes checked backups of a library file and holds the checks shared with copying and merging.
 * Backup and ReadOnly both open a file through DatabaseIdentity.OpenHeader and pass
 * DatabaseAccess.Require before reading it. ValidateEntity tests one stored record's shape against
 * its kind.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;

/// <summary>Backs up and checks whole .salesdb libraries.</summary>
public static partial class LibraryTransfer
{
    /// <summary>Copies the library with SQLite's online backup; the copy is checked and its identity, if any, marked Backup.</summary>
    public static void Backup(string source, string destination)
    {
        // The destination is refused when it is the same file as the source, after both paths are
        // made absolute and case is ignored.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(TextCatalog.Get("备份位置不能是正在使用的客户库。"));
        using var from = DatabaseIdentity.OpenHeader(source);
        DatabaseAccess.Require(from);
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(destination), Pooling = false }.ToString());
        to.Open();
        // The backup API replaces whatever database the destination file already holds.
        from.BackupDatabase(to);
        DatabaseIdentity.Purpose(to, "Backup");
        Database.Validate(to);
    }

    /// <summary>Checks one stored record against its kind; a version 1 library keeps its older contact numbers and record shapes.</summary>
    internal static void ValidateEntity(Entity e, bool legacyV1, bool v4)
    {
        string? error;
        try
        {
            // Each arm yields null for a valid record or a message key for TextCatalog. A legacy
            // contact needs an id of 3 to 5 digits, such as "0123". A newer contact needs an id
            // accepted by OwnerLicense.Id or "act" plus 64 lowercase hex digits, matching
            // ContactId fields, and a File No of at most 64 characters that may be empty only when
            // v4 is set.
            error = e.Kind switch
            {
                "contact" => Database.Unpack<Contact>(e) is var contact && contact.Fields != null && (legacyV1 ? Regex.IsMatch(e.Id, "^[0-9]{3,5}$")
                    : (OwnerLicense.Id(e.Id) || Regex.IsMatch(e.Id, "^act[0-9a-f]{64}$")) && e.ContactId == e.Id && contact.ContactId == e.Id && contact.FileNo.Length <= 64 && (v4 || contact.FileNo.Length > 0)) ? null
                    : legacyV1 ? "旧客户记录无效。" : "客户身份或编号无效。",
                "category" => Database.Unpack<Category>(e) is var category && category.Id == e.Id && !string.IsNullOrWhiteSpace(category.Name) ? null : "分类内容无效。",
                "membership" => Database.Unpack<string>(e) is { Length: > 0 } categoryId && (legacyV1 || e.Id == e.ContactId + "|" + categoryId) ? null : "分类归属无效。",
                "note" or "history" => Database.Unpack<JournalEntry>(e) is var entry && (legacyV1 || entry.Id == e.Id && entry.ContactId == e.ContactId) ? null : "沟通记录内容无效。",
                "meeting" => Database.Unpack<Meeting>(e) is var meeting && meeting.StartsAt != null && (legacyV1 || meeting.Id == e.Id && meeting.ContactId == e.ContactId) ? null : "日程内容无效。",
                "report" => Database.Unpack<MergeReport>(e).Changes != null ? null : "客户库记录内容无效。",
                _ => "客户库包含不兼容的记录类型。"
            };
        }
        catch (JsonException) { error = "客户库记录内容无效。"; }
        if (error != null) throw new InvalidDataException(TextCatalog.Get(error));
    }

    /// <summary>Opens a library read-only after the owner check; validate also checks its content.</summary>
    internal static SqliteConnection ReadOnly(string path, bool validate)
    {
        var c = DatabaseIdentity.OpenHeader(path);
        // On success the caller owns the returned connection; on any failure the connection is
        // disposed before the exception is rethrown.
        try { DatabaseAccess.Require(c); if (validate) Database.Validate(c); return c; }
        catch { c.Dispose(); throw; }
    }
}
