/*
 * Holds the data shapes of an import: a snapshot read from the source, the plan that Preview
 * builds from it, and the report, issues, mappings and preserved source rows that Write stores
 * with the new library. Source records keep their raw columns in string dictionaries, so the
 * mapper can look keys up ignoring case and move anything it does not map into a memo. Every
 * collection starts empty rather than null.
 */
namespace SalesAssistant.Core;

/// <summary>An ACT! database read from a backup: the source of an import.</summary>
public sealed class ActImportSnapshot
{
    /// <summary>
    /// SourceId and SnapshotHash must both be non-blank or Preview throws. SourceId is hashed into
    /// every target id, so the same snapshot always yields the same ids.
    /// </summary>
    public string SourceId { get; set; } = "";
    public string SnapshotHash { get; set; } = "";
    public string SourceName { get; set; } = "";
    public List<ActSourceContact> Contacts { get; set; } = [];
    public List<ActSourceRecord> Notes { get; set; } = [];
    public List<ActSourceRecord> History { get; set; } = [];
    public List<ActSourceActivity> Activities { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

public sealed class ActSourceContact
{
    /// <summary>
    /// Must be non-blank and unique, ignoring case, among the snapshot's contacts; Preview throws
    /// on a blank or repeated id.
    /// </summary>
    public string Id { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = [];
    public List<ActSourceValue> Phones { get; set; } = [];
    public List<ActSourceValue> Emails { get; set; } = [];
    public List<ActSourceValue> Addresses { get; set; } = [];
    public List<string> Categories { get; set; } = [];
}

/// <summary>A phone, e-mail or address row of an ACT! contact.</summary>
public sealed class ActSourceValue
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsPrimary { get; set; }
    /// <summary>
    /// Extra columns of the row; MapValues and MapAddresses copy the ones they do not use into the
    /// contact's memo.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = [];
}

/// <summary>An ACT! note, history entry or activity with the contacts it belongs to.</summary>
public class ActSourceRecord
{
    public string Id { get; set; } = "";
    /// <summary>
    /// May repeat an id; consumers deduplicate ignoring case. An empty list blocks notes and
    /// history, but only excludes an activity.
    /// </summary>
    public List<string> ContactIds { get; set; } = [];
    public Dictionary<string, string> Fields { get; set; } = [];
}

public enum ActActivityStatus { Unknown, Pending, Completed, Deleted }

public sealed class ActSourceActivity : ActSourceRecord
{
    /// <summary>
    /// Deleted activities are excluded. Unknown ones block the import unless they are recurring or
    /// carry a review reason.
    /// </summary>
    public ActActivityStatus Status { get; set; }
    public bool IsRecurring { get; set; }
    public bool IsAllDay { get; set; }
}

/// <summary>The preview of an import: the records to write and the report.</summary>
public sealed class ActImportPlan
{
    public ActImportReport Report { get; set; } = new();
    public List<Contact> Contacts { get; set; } = [];
    /// <summary>
    /// Keyed by target ContactId; Write normalises the names before storing categories and
    /// memberships.
    /// </summary>
    public Dictionary<string, List<string>> CategoryMemberships { get; set; } = [];
    public List<JournalEntry> Notes { get; set; } = [];
    public List<JournalEntry> History { get; set; } = [];
    public List<Meeting> Activities { get; set; } = [];
    public List<ActImportMapping> Mappings { get; set; } = [];
    public List<ActImportSourceRecord> SourceRecords { get; set; } = [];
    /// <summary>
    /// False as soon as any issue is blocking; Write refuses such a plan.
    /// </summary>
    public bool CanWrite => !Report.Issues.Any(i => i.Blocking);
}

public sealed class ActImportReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset When { get; set; } = DateTimeOffset.Now;
    public string SourceId { get; set; } = "";
    public string SnapshotHash { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public int SourceContactCount { get; set; }
    public int SourceNoteCount { get; set; }
    public int SourceHistoryCount { get; set; }
    public int SourceActivityCount { get; set; }
    public int SourceNoteAssociationCount { get; set; }
    public int SourceHistoryAssociationCount { get; set; }
    public int SourceActivityAssociationCount { get; set; }
    public int ContactCount { get; set; }
    public int NoteCount { get; set; }
    public int HistoryCount { get; set; }
    public int ActivityCount { get; set; }
    /// <summary>
    /// Excluded is the sum of deleted and unassociated activities. Archived and Review count the
    /// notes written, one per associated contact, not the source activities.
    /// </summary>
    public int ExcludedActivityCount { get; set; }
    public int DeletedActivityCount { get; set; }
    public int UnassociatedActivityCount { get; set; }
    public int ArchivedActivityCount { get; set; }
    public int ReviewActivityCount { get; set; }
    /// <summary>
    /// After Preview, IdentifyIssues has rewritten this list so each message names the affected
    /// contact or source record.
    /// </summary>
    public List<ActImportIssue> Issues { get; set; } = [];
    public List<ActImportMapping> Mappings { get; set; } = [];
}

public sealed class ActImportIssue
{
    public string Code { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string ContactId { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Blocking { get; set; }
}

/// <summary>Where one ACT! record, for one of its contacts, went in the new library.</summary>
public sealed class ActImportMapping
{
    public string SourceKind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceContactId { get; set; } = "";
    public string TargetKind { get; set; } = "";
    public string TargetId { get; set; } = "";
    /// <summary>
    /// Set only on contact mappings; they differ when a repeated File No was given a "-N" suffix.
    /// </summary>
    public string OriginalFileNo { get; set; } = "";
    public string AssignedFileNo { get; set; } = "";
}

/// <summary>A complete copy of an ACT! record, kept with the import.</summary>
public sealed class ActImportSourceRecord
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public List<string> ContactIds { get; set; } = [];
    public Dictionary<string, string> Fields { get; set; } = [];
    /// <summary>
    /// Serialisation of the whole source object, so phone rows, status and flags outside Fields are
    /// kept too.
    /// </summary>
    public string Json { get; set; } = "";
}

/// <summary>
/// Built by ListReports from the stored report JSON; IssueCount is the length of its Issues array.
/// </summary>
public sealed record ActImportReportSummary(string Id, DateTimeOffset When, string SourceName, string SnapshotHash, int ContactCount, int IssueCount);
