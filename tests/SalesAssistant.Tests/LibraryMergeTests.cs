/*
 * Covers moving library files and merging a changed copy back. Diverge builds a library, enables
 * copies through DatabaseIdentity and copies it to Laptop.salesdb with
 * LibraryTransfer.CopyToLocation. The tests then change one side and call Compare, Detail and
 * Merge, each taking the current store and the other file's path. A merge is driven by a list of
 * MergeChoice values, each pairing a difference Id from Compare with a decision.
 */
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class LibraryMergeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("merge-").FullName;
    private string PathOf(string name) => Path.Combine(folder, name);
    public void Dispose() => Directory.Delete(folder, true);

    private static Contact Save(ContactStore store, string name, string fileNo) =>
        store.SaveContact(new Contact { FileNo = fileNo, Fields = new() { ["Contact"] = name } }, DateTimeOffset.Now);

    /// <summary>
    /// Reads the contact afresh before saving, so the save carries the stored UpdatedAt and passes
    /// the stale-edit check.
    /// </summary>
    private static Contact Rename(ContactStore store, string id, string name)
    {
        var contact = store.GetContact(id)!;
        contact.Fields["Contact"] = name;
        return store.SaveContact(contact, DateTimeOffset.Now);
    }

    /// <summary>A library with an identity and the given contacts, and a working copy of it beside it.</summary>
    private (ContactStore Current, ContactStore Copy, Contact[] Contacts) Diverge(params string[] names)
    {
        var current = new ContactStore(PathOf("Sales.salesdb"));
        // FileNos are numbered by position with five digits: P00001, P00002 and so on.
        var contacts = names.Select((name, i) => Save(current, name, $"P{i + 1:00000}")).ToArray();
        DatabaseIdentity.EnableCopies(current.DatabasePath);
        LibraryTransfer.CopyToLocation(current.DatabasePath, PathOf("Laptop.salesdb"));
        return (current, new ContactStore(PathOf("Laptop.salesdb")), contacts);
    }

    [Fact]
    public void CopyToLocationAndRestoreGiveWorkingLibrariesAndNeverOverwrite()
    {
        var (current, copy, contacts) = Diverge("Lee");
        var header = DatabaseIdentity.ReadHeader(current.DatabasePath)!;
        // The copy's header equals the original's except that Purpose is "Working".
        Assert.Equal(header with { Purpose = "Working" }, DatabaseIdentity.ReadHeader(copy.DatabasePath));
        Assert.Equal("Lee", copy.GetContact(contacts[0].ContactId)!.Field("Contact"));
        // Copying onto an existing file throws IOException.
        Assert.Throws<IOException>(() => LibraryTransfer.CopyToLocation(current.DatabasePath, copy.DatabasePath));

        LibraryTransfer.Backup(current.DatabasePath, PathOf("Backup.salesdb"));
        LibraryTransfer.Restore(PathOf("Backup.salesdb"), PathOf("Restored.salesdb"));
        // A library restored from a backup is also marked "Working".
        Assert.Equal("Working", DatabaseIdentity.ReadHeader(PathOf("Restored.salesdb"))!.Purpose);
        Assert.Equal("Lee", new ContactStore(PathOf("Restored.salesdb")).GetContact(contacts[0].ContactId)!.Field("Contact"));
        var before = File.ReadAllBytes(PathOf("Restored.salesdb"));
        Assert.Throws<IOException>(() => LibraryTransfer.Restore(PathOf("Backup.salesdb"), PathOf("Restored.salesdb")));
        // The refused restore leaves the existing file byte for byte as it was.
        Assert.Equal(before, File.ReadAllBytes(PathOf("Restored.salesdb")));
    }

    [Fact]
    public void ComparingDivergedCopiesListsAddedChangedAndDeletedRecords()
    {
        var (current, copy, contacts) = Diverge("Lee", "Wong");
        // The copy gains Chan, renames Lee and deletes Wong.
        var added = Save(copy, "Chan", "P00003");
        Rename(copy, contacts[0].ContactId, "Lee Ann");
        copy.DeleteContact(contacts[1].ContactId, DateTimeOffset.Now);

        var differences = LibraryTransfer.Compare(current, copy.DatabasePath);
        Assert.Equal([("contact", added.ContactId, "Add"), ("contact", contacts[0].ContactId, "Change"), ("contact", contacts[1].ContactId, "Delete")],
            differences.Select(d => (d.Kind, d.RecordId, d.Change)).OrderBy(d => d.Change));
        Assert.Equal(MergeDecision.UseIncoming, differences.Single(d => d.Change == "Add").DefaultDecision);

        var detail = LibraryTransfer.Detail(current, copy.DatabasePath, differences.Single(d => d.Change == "Change"));
        // Detail shows both versions, with the current one still holding the quoted old name.
        Assert.Contains("\"Lee\"", detail.Current);
        Assert.Contains("Lee Ann", detail.Incoming);
        // The copy was edited on this machine, so the incoming device is this machine's name.
        Assert.Equal(Environment.MachineName, detail.IncomingDevice);
        Assert.True(detail.CanUseIncoming);
        // Comparing the other way lists nothing, since only the copy changed after it was made.
        Assert.Empty(LibraryTransfer.Compare(copy, current.DatabasePath));
    }

    [Fact]
    public void MergeAppliesExactlyTheChosenDecisionsAndKeepsAReport()
    {
        var (current, copy, contacts) = Diverge("Lee", "Wong", "Ho");
        var added = Save(copy, "Chan", "P00004");
        foreach (var contact in contacts) Rename(copy, contact.ContactId, contact.Field("Contact") + " (laptop)");
        var differences = LibraryTransfer.Compare(current, copy.DatabasePath);
        var decisions = new Dictionary<string, MergeDecision>
        {
            [added.ContactId] = MergeDecision.UseIncoming, [contacts[0].ContactId] = MergeDecision.KeepCurrent,
            [contacts[1].ContactId] = MergeDecision.MoveToTrash, [contacts[2].ContactId] = MergeDecision.RestoreAsNew
        };
        var choices = differences.Select(d => new MergeChoice(d.Id, decisions[d.RecordId])).ToList();

        var result = LibraryTransfer.Merge(current, copy.DatabasePath, choices, DateTimeOffset.Now);

        // Added is 2, Chan plus the new contact made from Ho; Wong counts as deleted, and nothing
        // counts as changed.
        Assert.Equal((2, 0, 1), (result.Added, result.Changed, result.Deleted));
        Assert.True(File.Exists(result.BackupPath));
        Assert.Equal("Chan", current.GetContact(added.ContactId)!.Field("Contact"));
        // KeepCurrent leaves Lee's current name in place.
        Assert.Equal("Lee", current.GetContact(contacts[0].ContactId)!.Field("Contact"));
        Assert.Null(current.GetContact(contacts[1].ContactId));
        // MoveToTrash puts Wong in the recycle bin, not out of the library altogether.
        Assert.Equal([contacts[1].ContactId], new RecycleBinStore(current).ListDeleted().Select(t => t.ContactId));
        Assert.Equal("Ho", current.GetContact(contacts[2].ContactId)!.Field("Contact"));
        var page = current.QueryContacts(new ContactQuery(Search: "Ho (laptop)"));
        // RestoreAsNew keeps the original Ho and adds the copy's version as a new contact,
        // numbered P00005 because P00004 already belongs to Chan.
        Assert.Equal("P00005", page.Items.Single().FileNo);
        var summary = Assert.Single(LibraryTransfer.QueryMergeReports(current, 0, 50));
        // The KeepCurrent choice is not counted, so the report holds 3 changes.
        Assert.Equal((copy.DatabasePath, 3), (summary.Source, summary.ChangeCount));
        var report = LibraryTransfer.GetMergeReport(current, summary.Id)!;
        Assert.Equal(new[] { added.ContactId, contacts[1].ContactId, page.Items[0].ContactId }.Order(), report.Changes.Select(c => c.Id).Order());
    }

    [Fact]
    public void MergeIsRefusedWhenTheCopyChangedAfterTheComparison()
    {
        var (current, copy, contacts) = Diverge("Lee");
        Rename(copy, contacts[0].ContactId, "Lee Ann");
        var choices = LibraryTransfer.Compare(current, copy.DatabasePath).Select(d => new MergeChoice(d.Id, MergeDecision.UseIncoming)).ToList();
        // The copy changes again after the comparison the choices were made from.
        Rename(copy, contacts[0].ContactId, "Lee Chan");

        var error = Assert.Throws<InvalidOperationException>(() => LibraryTransfer.Merge(current, copy.DatabasePath, choices, DateTimeOffset.Now));
        Assert.Equal(TextCatalog.Get("预览后资料有变化，请重新核对再合并。"), error.Message);
        // The refused merge leaves the current library untouched.
        Assert.Equal("Lee", current.GetContact(contacts[0].ContactId)!.Field("Contact"));
    }

    [Fact]
    public void ContactDeletedHereComesBackOnlyAsNewAndOnlyOnce()
    {
        var (current, copy, contacts) = Diverge("Lee", "Wong");
        var bin = new RecycleBinStore(current);
        // Lee is deleted and then purged, while Wong is deleted but stays in the recycle bin.
        current.DeleteContact(contacts[0].ContactId, DateTimeOffset.Now);
        bin.Purge(bin.ListDeleted(), DateTimeOffset.Now);
        current.DeleteContact(contacts[1].ContactId, DateTimeOffset.Now);
        Rename(copy, contacts[0].ContactId, "Lee Ann");
        Rename(copy, contacts[1].ContactId, "Wong Kit");

        var differences = LibraryTransfer.Compare(current, copy.DatabasePath);
        // Both contacts edited on the copy are offered as "Restore".
        Assert.Equal(["Restore", "Restore"], differences.Select(d => d.Change));
        // The purged contact cannot take the incoming version.
        Assert.False(LibraryTransfer.Detail(current, copy.DatabasePath, differences.Single(d => d.RecordId == contacts[0].ContactId)).CanUseIncoming);
        // Asking for UseIncoming on them refuses the whole merge.
        Assert.Throws<InvalidOperationException>(() => LibraryTransfer.Merge(current, copy.DatabasePath, [.. differences.Select(d => new MergeChoice(d.Id, MergeDecision.UseIncoming))], DateTimeOffset.Now));
        LibraryTransfer.Merge(current, copy.DatabasePath, [.. differences.Select(d => new MergeChoice(d.Id, d.DefaultDecision))], DateTimeOffset.Now);
        Assert.Null(current.GetContact(contacts[0].ContactId));
        // The default decisions bring neither contact back.
        Assert.Equal(0, current.CountContacts(new ContactQuery()));

        var again = LibraryTransfer.Compare(current, copy.DatabasePath);
        // Comparing again and choosing RestoreAsNew adds both as new contacts under the copy's
        // names.
        LibraryTransfer.Merge(current, copy.DatabasePath, [.. again.Select(d => new MergeChoice(d.Id, MergeDecision.RestoreAsNew))], DateTimeOffset.Now);
        Assert.Equal(["Lee Ann", "Wong Kit"], current.QueryContacts(new ContactQuery()).Items.Select(c => c.Name).Order());
        // After that, the same copy yields no differences, so they cannot be restored twice.
        Assert.Empty(LibraryTransfer.Compare(current, copy.DatabasePath));
    }

    [Fact]
    public void ScanFindsAWorkingCopyAndSkipsABackup()
    {
        var (current, copy, _) = Diverge("Lee");
        LibraryTransfer.Backup(current.DatabasePath, PathOf("Backup.salesdb"));
        // The scan finds the working copy beside the library but not the backup.
        Assert.Equal([copy.DatabasePath], DatabaseCopyDiscovery.Scan(current.DatabasePath, CancellationToken.None));

        using var discovery = new DatabaseCopyDiscovery();
        // A fresh discovery reports nothing on its first Find.
        Assert.Empty(discovery.Find(current, CancellationToken.None));
        Save(copy, "Chan", "P00002");
        // After the copy is edited, Find returns it together with its current Stamp.
        Assert.Equal([(copy.DatabasePath, DatabaseCopyDiscovery.Stamp(copy.DatabasePath))], discovery.Find(current, CancellationToken.None));
    }
}
