/*
 * Exercises the ACT! import from a fixed snapshot to a written library. ActImportService.Preview
 * turns the snapshot into a plan, and Write stores that plan in a new library file. The result is
 * then read back through ContactStore, RecordStore, the import report calls and RecycleBinStore.
 * The lambda given to Preview returns its text unchanged, so the assertions see the snapshot's own
 * strings.
 */
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class ActImportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose deletes it with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("act-import-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The snapshot has two contacts, a note on C1, a history entry on C2 and three activities. A1
    /// is pending on C1, A2 is completed on C2, and A3 is pending with no contact, which the tests
    /// expect to be left out and reported.
    /// </summary>
    private static ActImportSnapshot Snapshot() => new()
    {
        SourceId = "act-db-1", SnapshotHash = "hash-1", SourceName = "Sales.bak",
        Contacts =
        [
            new() { Id = "C1", Fields = new() { ["FIRSTNAME"] = "Ann", ["LASTNAME"] = "Lee", ["CUST_FileNo_101103203"] = "P00012" }, Categories = ["VIP"] },
            new() { Id = "C2", Fields = new() { ["FIRSTNAME"] = "Bo", ["LASTNAME"] = "Wu", ["CUST_FileNo_101103203"] = "P00013" } }
        ],
        Notes = [new() { Id = "N1", ContactIds = ["C1"], Fields = new() { ["DISPLAYDATE"] = "2024-03-05T15:00:00Z", ["NOTETEXT"] = "Called back" } }],
        History = [new() { Id = "H1", ContactIds = ["C2"], Fields = new() { ["STARTTIME"] = "2024-03-06T15:00:00Z", ["REGARDING"] = "Review", ["DETAILS"] = "Done" } }],
        Activities =
        [
            new() { Id = "A1", ContactIds = ["C1"], Status = ActActivityStatus.Pending, Fields = new() { ["STARTTIME"] = "2030-01-02T14:00:00Z", ["REGARDING"] = "Meet" } },
            new() { Id = "A2", ContactIds = ["C2"], Status = ActActivityStatus.Completed, Fields = new() { ["STARTTIME"] = "2024-01-02T14:00:00Z", ["REGARDING"] = "Call" } },
            new() { Id = "A3", Status = ActActivityStatus.Pending, Fields = new() { ["STARTTIME"] = "2030-01-03T14:00:00Z" } }
        ]
    };

    /// <summary>
    /// Previews a fresh snapshot and writes it to "imported.salesdb" in the test folder, returning
    /// that path together with the report Write gives back.
    /// </summary>
    private (string Path, ActImportReport Report) Import()
    {
        var path = System.IO.Path.Combine(folder, "imported.salesdb");
        return (path, ActImportService.Write(ActImportService.Preview(Snapshot(), text => text), path));
    }

    [Fact]
    public void PreviewCountsAndMapsRecordsAndReportsTheOrphanActivity()
    {
        var plan = ActImportService.Preview(Snapshot(), text => text);

        Assert.True(plan.CanWrite);
        // Counts traced from the snapshot: 2 contacts, 1 note, 1 history entry, and 2 activities
        // (A1, A2) imported out of the 3 in the source.
        Assert.Equal((2, 1, 1, 2), (plan.Report.ContactCount, plan.Report.NoteCount, plan.Report.HistoryCount, plan.Report.ActivityCount));
        Assert.Equal((3, 1, 1), (plan.Report.SourceActivityCount, plan.Report.ExcludedActivityCount, plan.Report.UnassociatedActivityCount));
        // Mappings come in the order contacts, note, history, activities, and both the pending and
        // the completed activity map to the same "meeting" kind.
        Assert.Equal(["contact", "contact", "note", "history", "meeting", "meeting"], plan.Mappings.Select(m => m.TargetKind));
        var ann = Assert.Single(plan.Contacts, c => c.FileNo == "P00012");
        // The display name is built as "LASTNAME, FIRSTNAME".
        Assert.Equal("Lee, Ann", ann.Field("Contact"));
        Assert.Equal(["VIP"], plan.CategoryMemberships[ann.ContactId]);
        Assert.Equal(ann.ContactId, Assert.Single(plan.Notes).ContactId);
        // The flags follow each activity's Status, in source order: A1 pending, A2 completed.
        Assert.Equal([false, true], plan.Activities.Select(a => a.IsCompleted));
        var issue = Assert.Single(plan.Report.Issues);
        // The issue is not blocking, which is why CanWrite stays true at the top of the test; its
        // ContactId is empty because A3 has none.
        Assert.Equal(("unassociated-activity", "A3", "", false), (issue.Code, issue.SourceId, issue.ContactId, issue.Blocking));
    }

    [Fact]
    public void WriteCreatesANewLibraryWithItsReport()
    {
        var (path, report) = Import();

        var contacts = new ContactStore(path);
        // The library assigns its own contact ids, so the test finds Ann through the report
        // mapping whose SourceId is C1.
        var ann = contacts.GetContact(report.Mappings.Single(m => m.SourceId == "C1").TargetId)!;
        Assert.Equal(("P00012", "Lee, Ann"), (ann.FileNo, ann.Field("Contact")));
        Assert.Equal(["VIP"], ann.Categories);
        Assert.Equal(2, contacts.CountContacts(new ContactQuery()));
        var records = new RecordStore(path);
        Assert.Equal("Called back", Assert.Single(records.ListRecords(ann.ContactId, RecordKind.Note)).Body);
        // Only A1 comes back, because A2 was imported as completed and so is not pending.
        Assert.Equal("Meet", Assert.Single(records.ListPendingMeetings()).Subject);
        var summary = Assert.Single(ActImportService.ListReports(path));
        // The single issue (A3) gives IssueCount 1, and the name and hash are the ones set in the
        // snapshot.
        Assert.Equal((report.Id, "Sales.bak", "hash-1", 2, 1), (summary.Id, summary.SourceName, summary.SnapshotHash, summary.ContactCount, summary.IssueCount));
        Assert.Equal(6, ActImportService.GetReport(path, report.Id)!.Mappings.Count);
        // A second write to the same path throws IOException instead of replacing the library.
        Assert.Throws<IOException>(() => ActImportService.Write(ActImportService.Preview(Snapshot(), text => text), path));
    }

    [Fact]
    public void PermanentDeletionRemovesTheContactsActMappings()
    {
        var (path, report) = Import();
        var ann = report.Mappings.Single(m => m.SourceId == "C1").TargetId;
        var bin = new RecycleBinStore(path);
        // The contact is first moved to the recycle bin, and the purge below then removes it for
        // good.
        bin.MoveToTrash(bin.Capture([ann], false), DateTimeOffset.UtcNow);

        bin.Purge(bin.Capture([ann], true), DateTimeOffset.UtcNow);

        var kept = ActImportService.GetReport(path, report.Id)!;
        // Only C2's three mappings remain: the contact itself, history H1 and activity A2.
        Assert.Equal(["C2", "C2", "C2"], kept.Mappings.Select(m => m.SourceContactId));
        // Once C1 is purged, neither it nor its note N1 can be traced back to a source record,
        // while C2 still can.
        Assert.Empty(ActImportService.GetSourceRecords(path, "contact", "C1"));
        Assert.Empty(ActImportService.GetSourceRecords(path, "note", "N1"));
        Assert.Single(ActImportService.GetSourceRecords(path, "contact", "C2"));
    }
}
