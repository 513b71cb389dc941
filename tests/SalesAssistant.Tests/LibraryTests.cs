/*
 * Exercises the library file end to end: creating and reopening a store, upgrading an older schema
 * on open, refusing unrelated SQLite files, stamping identity headers, taking backups, and moving
 * contacts through the recycle bin. xUnit builds a new instance for each test, so each test gets
 * its own temporary folder, and Dispose deletes it with everything inside. Several tests write raw
 * SQL through a separate unpooled connection to build states that the store API would not produce,
 * then open the file through ContactStore. A second class checks the bilingual text catalogue,
 * whose language is static state and so runs outside parallel execution.
 */
using Microsoft.Data.Sqlite;
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("library-").FullName;
    private string PathOf(string name) => Path.Combine(folder, name);
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Saves a contact with only a file number and a Contact field, stamped now, and returns the
    /// stored contact so callers can read its ContactId.
    /// </summary>
    private static Contact Save(ContactStore store, string name, string fileNo) =>
        store.SaveContact(new Contact { FileNo = fileNo, Fields = new() { ["Contact"] = name } }, DateTimeOffset.Now);

    private static long Pragma(string path, string name)
    {
        // Pooling is off so disposing the connection really closes the file, leaving nothing open
        // when Dispose deletes the folder.
        using var c = new SqliteConnection($"Data Source={path};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA " + name;
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void NewLibraryIsCreatedAndReopened()
    {
        var path = PathOf("Sales.salesdb");
        var id = Save(new ContactStore(path), "Lee", "P00001").ContactId;

        // A freshly created library is written at schema version 4.
        Assert.Equal(4, Pragma(path, "user_version"));
        var reopened = new ContactStore(path);
        Assert.Equal("Lee", reopened.GetContact(id)!.Field("Contact"));
        // The suggestion continues from the highest number in use: P00001 saved gives P00002.
        Assert.Equal("P00002", reopened.SuggestFileNo());
    }

    [Fact]
    public void VersionTwoLibraryIsUpgradedOnOpen()
    {
        var path = PathOf("Old.salesdb");
        var id = Guid.NewGuid().ToString("N");
        // Builds a version 2 library by hand: sets the application id and user_version, creates
        // the old two-table layout and inserts one contact whose file_no column holds the id while
        // its JSON carries P00042.
        using (var c = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA application_id=1129533745; PRAGMA user_version=2; CREATE TABLE entities(kind TEXT NOT NULL,id TEXT NOT NULL,file_no TEXT NOT NULL,modified INTEGER NOT NULL,deleted INTEGER,json TEXT NOT NULL,PRIMARY KEY(kind,id)); CREATE TABLE sequences(year INTEGER PRIMARY KEY,value INTEGER NOT NULL); INSERT INTO entities VALUES('contact',$id,$id,1,NULL,$json)";
            cmd.Parameters.AddWithValue("$id", id);
            // The triple-dollar raw string interpolates only through {{{ }}}, so the single braces
            // stay literal JSON.
            cmd.Parameters.AddWithValue("$json", $$$"""{"FileNo":"P00042","ContactId":"{{{id}}}","Fields":{"Contact":"Old"}}""");
            cmd.ExecuteNonQuery();
        }

        var store = new ContactStore(path);

        Assert.Equal(4, Pragma(path, "user_version"));
        Assert.Equal("Old", store.GetContact(id)!.Field("Contact"));
        // P00042 appears only in the JSON, so the upgraded store must read the number from there:
        // P00042 gives P00043.
        Assert.Equal("P00043", store.SuggestFileNo());
        // The upgrade must leave exactly two copies whose names start with the file name followed
        // by .before-v.
        Assert.Equal(2, Directory.GetFiles(folder, "Old.salesdb.before-v*").Length);
    }

    [Fact]
    public void AFileThatIsNotALibraryIsRefused()
    {
        var path = PathOf("Other.salesdb");
        // A valid SQLite file with an unrelated table and no library identity must be refused with
        // InvalidDataException rather than taken over.
        using (var c = new SqliteConnection($"Data Source={path};Pooling=False")) { c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "CREATE TABLE t(x)"; cmd.ExecuteNonQuery(); }
        Assert.Throws<InvalidDataException>(() => new ContactStore(path));
    }

    [Fact]
    public void EnableCopiesStampsAWorkingIdentityAfterASafetyBackup()
    {
        var path = PathOf("Sales.salesdb");
        Save(new ContactStore(path), "Lee", "P00001");

        DatabaseIdentity.EnableCopies(path);
        var header = DatabaseIdentity.ReadHeader(path)!;
        // The second call must leave the header as the first call stamped it and must not make a
        // second safety copy.
        DatabaseIdentity.EnableCopies(path);

        Assert.Equal("Working", header.Purpose);
        Assert.Equal(header, DatabaseIdentity.ReadHeader(path));
        // The safety copy goes into a CRM Backups folder beside the library and opens as a store
        // holding the one saved contact.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(folder, "CRM Backups")));
        Assert.Single(new ContactStore(backup).QueryContacts(new ContactQuery()).Items);
    }

    [Fact]
    public void BackupProducesAValidLibraryMarkedBackup()
    {
        var path = PathOf("Sales.salesdb");
        var id = Save(new ContactStore(path), "Lee", "P00001").ContactId;
        DatabaseIdentity.EnableCopies(path);

        LibraryTransfer.Backup(path, PathOf("Copy.salesdb"));

        Assert.Equal("Backup", DatabaseIdentity.ReadHeader(PathOf("Copy.salesdb"))!.Purpose);
        Assert.Equal("Lee", new ContactStore(PathOf("Copy.salesdb")).GetContact(id)!.Field("Contact"));
        // A destination that reaches the source through a "." segment is still refused, so the
        // check compares resolved paths rather than raw text.
        Assert.Throws<InvalidOperationException>(() => LibraryTransfer.Backup(path, Path.Combine(folder, ".", "Sales.salesdb")));
    }

    [Fact]
    public void BackupRefusesALibraryWithAnInvalidRecord()
    {
        var path = PathOf("Sales.salesdb");
        Save(new ContactStore(path), "Lee", "P00001");
        // Inserts a meeting row whose JSON holds only an Id, which the backup's validation
        // rejects.
        using (var c = new SqliteConnection($"Data Source={path};Pooling=False")) { c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "INSERT INTO entities VALUES('meeting','m1',(SELECT id FROM entities WHERE kind='contact'),1,NULL,'{\"Id\":\"m1\"}')"; cmd.ExecuteNonQuery(); }

        var error = Assert.Throws<InvalidDataException>(() => LibraryTransfer.Backup(path, PathOf("Copy.salesdb")));
        // The message is the catalogue lookup of that key in the current language, so the
        // comparison holds whichever language is set.
        Assert.Equal(TextCatalog.Get("日程内容无效。"), error.Message);
    }

    [Fact]
    public void RecycleBinTrashesRestoresAndPurges()
    {
        var store = new ContactStore(PathOf("Sales.salesdb"));
        var bin = new RecycleBinStore(store);
        var id = Save(store, "Lee", "P00001").ContactId;
        new RecordStore(store).SaveRecord(new JournalEntry { ContactId = id, Subject = "Note" }, DateTimeOffset.Now);

        // Capture with false takes contacts that are still live; after the move the contact no
        // longer loads and is listed in the bin under its file number.
        bin.MoveToTrash(bin.Capture([id], false), DateTimeOffset.Now);
        Assert.Null(store.GetContact(id));
        Assert.Equal("P00001", Assert.Single(bin.ListDeleted()).FileNo);
        // Capture with true takes contacts that are in the bin; restoring also brings back the
        // note saved against the contact.
        bin.Restore(bin.Capture([id], true), DateTimeOffset.Now);
        Assert.NotNull(store.GetContact(id));
        Assert.Equal(1, new RecordStore(store).CountRecords(id, RecordKind.Note));

        store.DeleteContact(id, DateTimeOffset.Now);
        // Purge removes the deleted contact for good, so the bin is empty and the file number
        // P00001 can be given to a new contact.
        bin.Purge(bin.Capture([id], true), DateTimeOffset.Now);
        Assert.Equal(0, bin.QueryDeleted().Total);
        Assert.Null(store.GetContact(id));
        Assert.Equal("P00001", Save(store, "Wu", "P00001").FileNo);
    }

    [Fact]
    public void StaleCaptureIsRefused()
    {
        var store = new ContactStore(PathOf("Sales.salesdb"));
        var bin = new RecycleBinStore(store);
        var contact = Save(store, "Lee", "P00001");
        var capture = bin.Capture([contact.ContactId], false);
        // Saving again changes the stored contact, so the capture taken before it is stale and
        // moving it to the bin is refused.
        store.SaveContact(contact, DateTimeOffset.Now);

        Assert.Throws<InvalidOperationException>(() => bin.MoveToTrash(capture, DateTimeOffset.Now));
        // Capture with true refuses a contact that is not in the bin, and the contact stays live.
        Assert.Throws<InvalidOperationException>(() => bin.Capture([contact.ContactId], true));
        Assert.NotNull(store.GetContact(contact.ContactId));
    }
}

/// <summary>
/// Disables parallel runs for this collection because TextCatalog.Language is static; other classes
/// that touch static state join it too.
/// </summary>
[CollectionDefinition(nameof(TextCatalogTests), DisableParallelization = true)]
[Collection(nameof(TextCatalogTests))]
public sealed class TextCatalogTests
{
    [Fact]
    public void CatalogueSpeaksBothLanguages()
    {
        try
        {
            Assert.Equal("Search", TextCatalog.Get("搜索"));
            // Switching to Chinese makes Get translate English keys into Chinese.
            TextCatalog.Language = "zh";
            Assert.Equal("搜索", TextCatalog.Get("Search"));
            // Text already in Chinese maps to itself, so either language's text works as a key.
            Assert.Equal("搜索", TextCatalog.Get("搜索"));
            // Text missing from the catalogue is returned unchanged.
            Assert.Equal("not in catalogue", TextCatalog.Get("not in catalogue"));
        }
        finally { TextCatalog.Language = "en"; }
    }
}
