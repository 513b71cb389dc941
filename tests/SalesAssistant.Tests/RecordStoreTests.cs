/*
 * Covers notes, history entries and meetings attached to one contact. The constructor opens a
 * fresh library in a temporary folder, wraps it in a RecordStore and saves the contact whose id
 * every test uses; Meet saves a meeting for that contact at a given time. Tests cover ordering,
 * refusal of stale edits, completion that turns a meeting into history, filters by day and status,
 * due reminders, and the MeetingSchedule helpers for parsing, moving and postponing.
 */
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class RecordStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("records-").FullName;
    private readonly ContactStore contacts;
    private readonly RecordStore records;
    private readonly string contactId;

    public RecordStoreTests()
    {
        contacts = new ContactStore(Path.Combine(folder, "Sales.salesdb"));
        records = new RecordStore(contacts);
        contactId = contacts.SaveContact(new Contact { FileNo = "P00001", Fields = new() { ["Contact"] = "Lee" } }, DateTimeOffset.Now).ContactId;
    }

    public void Dispose() => Directory.Delete(folder, true);

    private Meeting Meet(DateTimeOffset at, string subject = "Call") =>
        records.SaveMeeting(new Meeting { ContactId = contactId, StartsAt = at, Subject = subject }, DateTimeOffset.Now);

    [Fact]
    public void NotesAndHistoryAreSavedListedCountedAndDeleted()
    {
        var note = records.SaveRecord(new JournalEntry { ContactId = contactId, Kind = RecordKind.Note, Subject = "Old" }, DateTimeOffset.Now);
        // This note has a body but no subject and is dated tomorrow.
        records.SaveRecord(new JournalEntry { ContactId = contactId, Kind = RecordKind.Note, Body = "New", OccurredAt = DateTimeOffset.Now.AddDays(1) }, DateTimeOffset.Now);
        records.SaveRecord(new JournalEntry { ContactId = contactId, Kind = RecordKind.History, Subject = "Called" }, DateTimeOffset.Now);

        // Summaries put the newest first, and a summary without a subject takes its body as the
        // subject, so tomorrow's "New" precedes "Old".
        Assert.Equal(["New", "Old"], records.ListRecordSummaries(contactId, RecordKind.Note).Select(s => s.Subject));
        Assert.Equal("Called", Assert.Single(records.ListRecords(contactId, RecordKind.History)).Subject);
        note.Subject = "Edited";
        records.SaveRecord(note, DateTimeOffset.Now);
        Assert.Equal("Edited", records.GetRecord(contactId, note.Id, RecordKind.Note)!.Subject);

        records.DeleteRecord(note.Id, RecordKind.Note, DateTimeOffset.Now);
        // Deleted notes drop out of the count, leaving one of the two.
        Assert.Equal(1, records.CountRecords(contactId, RecordKind.Note));
        // An entry with neither subject nor body is refused; the same call with a subject succeeds
        // in the next test.
        Assert.Throws<ArgumentException>(() => records.SaveRecord(new JournalEntry { ContactId = contactId }, DateTimeOffset.Now));
    }

    [Fact]
    public void StaleRecordEditIsRefusedAndAnEditAlwaysGetsANewerStamp()
    {
        var note = records.SaveRecord(new JournalEntry { ContactId = contactId, Subject = "A" }, DateTimeOffset.Now);
        // The copy is read before the note is saved again, so its stamp is out of date by the time
        // it is saved.
        var copy = records.GetRecord(contactId, note.Id, RecordKind.Note)!;
        records.SaveRecord(note, DateTimeOffset.Now.AddSeconds(1));
        Assert.Throws<InvalidOperationException>(() => records.SaveRecord(copy, DateTimeOffset.Now.AddSeconds(2)));

        // Saved with a clock five minutes behind, the edit still gets a stamp newer than the
        // note's.
        var behind = records.SaveRecord(records.GetRecord(contactId, note.Id, RecordKind.Note)!, DateTimeOffset.Now.AddMinutes(-5));
        Assert.True(behind.UpdatedAt > note.UpdatedAt);
    }

    [Fact]
    public void MeetingsAreSavedCompletedIntoHistoryAndDeleted()
    {
        var meeting = Meet(DateTimeOffset.Now.AddHours(1));
        records.CompleteMeeting(meeting.Id, DateTimeOffset.Now);
        // Completing twice must produce only one history entry, linked back to the meeting by
        // MeetingId.
        records.CompleteMeeting(meeting.Id, DateTimeOffset.Now);

        Assert.True(records.GetMeeting(meeting.Id)!.IsCompleted);
        var history = Assert.Single(records.ListRecords(contactId, RecordKind.History));
        Assert.Equal(meeting.Id, history.MeetingId);

        // Deleting the meeting removes it from lookup and the contact's list but keeps the history
        // entry it produced.
        records.DeleteMeeting(meeting.Id, DateTimeOffset.Now);
        Assert.Null(records.GetMeeting(meeting.Id));
        Assert.Empty(records.ContactMeetings(contactId));
        Assert.Equal(1, records.CountRecords(contactId, RecordKind.History));
    }

    [Fact]
    public void ListMeetingsAndQueryActivitiesSelectByDayAndStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A fixed 9:00 local time today keeps the day filters independent of when the test runs.
        var morning = new DateTimeOffset(today.ToDateTime(new TimeOnly(9, 0)));
        Meet(morning.AddHours(2), "Late");
        Meet(morning, "Early");
        var allDay = new Meeting { ContactId = contactId, Subject = "Tomorrow" };
        // Moving with no time leaves the meeting without a start time, on tomorrow's date.
        MeetingSchedule.Move(allDay, today.AddDays(1), null);
        records.SaveMeeting(allDay, DateTimeOffset.Now);
        records.CompleteMeeting(Meet(morning.AddDays(-3), "Done").Id, DateTimeOffset.Now);

        // Meetings for a day are ordered by start time, whatever order they were saved in, and
        // other days are left out.
        Assert.Equal(["Early", "Late"], records.ListMeetings(today).Select(m => m.Subject));
        Assert.Equal("Tomorrow", Assert.Single(records.ListMeetings(today.AddDays(1))).Subject);
        // By default completed meetings are left out, ordering is ascending and the items are
        // summaries.
        var pending = records.QueryActivities(contactId);
        Assert.Equal(["Early", "Late", "Tomorrow"], pending.Items.Select(m => m.Subject));
        Assert.All(pending.Items, m => Assert.True(m.IsSummary));
        // Including completed gives all four meetings, and descending order puts tomorrow's
        // meeting first.
        Assert.Equal(4, records.QueryActivities(includeCompleted: true, descending: true).Total);
        Assert.Equal("Tomorrow", records.QueryActivities(includeCompleted: true, descending: true).Items[0].Subject);
    }

    [Fact]
    public void FindDueAndReminderTrackerShowADueMeetingOnce()
    {
        var now = DateTimeOffset.Now;
        var due = Meet(now.AddMinutes(-5));
        Meet(now.AddDays(2));
        // The tracker's clock is pinned to now and its callback passes along the set of meetings
        // already shown, so a shown meeting is not returned again.
        var tracker = new ReminderTracker(() => now, (time, shown) => records.FindDue(time, true, shown));

        // The meeting five minutes past is due; the one two days ahead is not.
        Assert.Equal(due.Id, Assert.Single(records.FindDue(now)).Id);
        Assert.Equal(due.Id, Assert.Single(tracker.CheckDue()).Id);
        Assert.Empty(tracker.CheckDue());
    }

    [Fact]
    public void MeetingScheduleParsesMovesAndPostpones()
    {
        Assert.True(MeetingSchedule.TryParseTime("9:15 pm", out var evening));
        Assert.Equal(new TimeOnly(21, 15), evening);
        // Blank input is valid and means no time, hence true with null.
        Assert.True(MeetingSchedule.TryParseTime(" ", out var none));
        Assert.Null(none);
        // 24:00 is out of range, and 13 with pm is refused rather than read as 13:00.
        Assert.False(MeetingSchedule.TryParseTime("24:00", out _));
        Assert.False(MeetingSchedule.TryParseTime("13:00 pm", out _));

        var today = DateOnly.FromDateTime(DateTime.Now);
        var meeting = new Meeting { IsCompleted = true };
        MeetingSchedule.Move(meeting, today.AddDays(-10), new TimeOnly(14, 30));
        // Postponing counts the days from the given today rather than from the meeting's old date,
        // keeps 14:30 and clears IsCompleted.
        MeetingSchedule.Postpone(meeting, 2, today);
        Assert.Equal(today.AddDays(2).ToDateTime(new TimeOnly(14, 30)), meeting.StartsAt!.Value.LocalDateTime);
        Assert.False(meeting.IsCompleted);
        // Postponing by zero days is refused.
        Assert.Throws<ArgumentException>(() => MeetingSchedule.Postpone(meeting, 0, today));
    }
}
