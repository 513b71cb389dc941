/*
 * Covers ContactStore on a new library file in a temporary folder per test: saving and reading
 * contacts, FileNo uniqueness and suggestion, refusal of stale edits, field validation, search,
 * filters, paging and categories. The last test drives ContactListController through a query
 * function that can hold back later pages, to check that loads running at the same time do not
 * duplicate rows.
 */
using SalesAssistant.Core;
using Xunit;

namespace SalesAssistant.Tests;

public sealed class ContactStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("contacts-").FullName;
    private readonly ContactStore store;
    /// <summary>
    /// The library file does not exist when the store is constructed; the saves that follow work on
    /// it directly.
    /// </summary>
    public ContactStoreTests() => store = new ContactStore(Path.Combine(folder, "Sales.salesdb"));
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Puts the name in the "Contact" field, then applies the extra pairs, which can overwrite any
    /// field, including "Contact".
    /// </summary>
    private Contact Save(string name, string fileNo, params (string Key, string Value)[] fields)
    {
        var draft = new Contact { FileNo = fileNo, Fields = new() { ["Contact"] = name } };
        foreach (var (key, value) in fields) draft.Fields[key] = value;
        return store.SaveContact(draft, DateTimeOffset.Now);
    }

    [Fact]
    public void NewContactIsSavedAndReadBackWithFieldsAndCategories()
    {
        store.CreateCategory("VIP");
        // Input is padded and loosely written: " P00007 ", "19800102" and the category "vip ".
        var saved = store.SaveContact(new Contact { FileNo = " P00007 ", Fields = new() { ["Contact"] = "Lee, Ann", ["DateOfBirth"] = "19800102" }, Categories = ["vip "] }, DateTimeOffset.Now);

        var read = store.GetContact(saved.ContactId)!;
        Assert.Matches("^[0-9a-f]{32}$", read.ContactId);
        // FileNo is trimmed, the compact date comes back as "1980-01-02", and "vip " resolves to
        // the existing "VIP" category.
        Assert.Equal("P00007", read.FileNo);
        Assert.Equal("1980-01-02", read.Field("DateOfBirth"));
        Assert.Equal(["VIP"], read.Categories);
        // The stamp returned by the save is the one stored, and the stale-edit check depends on
        // that stamp.
        Assert.Equal(saved.UpdatedAt, read.UpdatedAt);
    }

    [Fact]
    public void EditOfAnExistingContactKeepsItsIdAndSyncsCategories()
    {
        store.CreateCategory("VIP");
        store.CreateCategory("Gold");
        var saved = store.SaveContact(new Contact { FileNo = "P00001", Fields = new() { ["Contact"] = "Lee" }, Categories = ["VIP"] }, DateTimeOffset.Now);
        saved.Fields["City"] = "Ottawa";
        saved.Categories = ["Gold"];

        // Saving the returned contact again updates the same record.
        var edited = store.SaveContact(saved, DateTimeOffset.Now);

        Assert.Equal(saved.ContactId, edited.ContactId);
        Assert.Equal("Ottawa", store.GetContact(saved.ContactId)!.Field("City"));
        // Categories are replaced, not merged: VIP is dropped and only Gold remains.
        Assert.Equal(["Gold"], edited.Categories);
    }

    [Fact]
    public void DuplicateFileNoIsRefusedForActiveAndTrashedContacts()
    {
        var first = Save("Lee", "P00007");
        // "p00007" collides with "P00007", so FileNos are compared without regard to case; the
        // exception names the existing contact.
        var active = Assert.Throws<DuplicateFileNoException>(() => Save("Wu", "p00007"));
        Assert.Equal(first.ContactId, active.Existing.ContactId);
        Assert.False(active.InRecycleBin);

        // Once deleted, the contact sits in the recycle bin, and its FileNo is still refused, now
        // with InRecycleBin true.
        store.DeleteContact(first.ContactId, DateTimeOffset.Now);
        Assert.True(Assert.Throws<DuplicateFileNoException>(() => Save("Wu", "P00007")).InRecycleBin);
        // An empty FileNo is not checked for duplicates, so this save creates a new contact.
        Assert.NotEqual(first.ContactId, Save("Wu", "").ContactId);
    }

    [Fact]
    public void StaleEditIsRefused()
    {
        var saved = Save("Lee", "P00001");
        var other = store.GetContact(saved.ContactId)!;
        // Both objects were read with the same UpdatedAt; after this save the stored stamp moves
        // on, so the second object carries an old one.
        store.SaveContact(saved, DateTimeOffset.Now);

        // The out-of-date copy is refused with the catalogue message, and the first save is kept.
        var error = Assert.Throws<InvalidOperationException>(() => store.SaveContact(other, DateTimeOffset.Now));
        Assert.Equal(TextCatalog.Get("客户资料已有更新，请重新打开后保存；本次修改尚未保存。"), error.Message);
    }

    [Fact]
    public void SuggestionContinuesFromANumberTypedOverIt()
    {
        // An empty library suggests P00001; after P00005 is saved, the next suggestion counts on
        // to P00006.
        Assert.Equal("P00001", store.SuggestFileNo());
        Save("Lee", "P00005");
        Assert.Equal("P00006", store.SuggestFileNo());

        // With restartNumbering the typed "A0100" becomes the base, keeping its prefix and
        // four-digit width, so the next suggestion is A0101.
        store.SaveContact(new Contact { FileNo = "A0100" }, DateTimeOffset.Now, restartNumbering: true);
        Assert.Equal("A0101", store.SuggestFileNo());
        // Saving the suggested number moves the suggestion on again, to A0102.
        Save("Wu", "A0101");
        Assert.Equal("A0102", store.SuggestFileNo());
    }

    [Fact]
    public void BadDateAndUnknownCategoryAreRefusedWithTheCatalogueMessages()
    {
        // Month 13 and day 40 are refused with ArgumentException and the catalogue text.
        var date = Assert.Throws<ArgumentException>(() => Save("Lee", "P00001", ("DateOfBirth", "2020-13-40")));
        Assert.Equal(TextCatalog.Get("请输入YYYY-MM-DD格式的有效日期。"), date.Message);
        // A category that was never created is refused with InvalidOperationException and not
        // created on the fly.
        var category = Assert.Throws<InvalidOperationException>(() => store.SaveContact(new Contact { Categories = ["Missing"] }, DateTimeOffset.Now));
        Assert.Equal(TextCatalog.Get("请先创建分类，再添加到客户。"), category.Message);
        // Neither refused save left a contact behind.
        Assert.Equal(0, store.CountContacts(new ContactQuery()));
    }

    [Fact]
    public void ProfileValuesRefuseABadDateAndABadSin()
    {
        // February 30 is refused, and so is an eight-digit SIN.
        Assert.Throws<ArgumentException>(() => ProfileValues.Normalize("SpouseDOB", "2020-02-30", ""));
        Assert.Throws<ArgumentException>(() => ProfileValues.Normalize("SIN", "12345678", ""));
        // Spaces and hyphens are stripped, leaving nine digits.
        Assert.Equal("123456789", ProfileValues.Normalize("SpouseSIN", "123 456-789", ""));
        // Here the invalid date comes back unchanged when the third argument holds that same text.
        Assert.Equal("bad", ProfileValues.Normalize("DateOfBirth", "bad", "bad"));
    }

    [Fact]
    public void SearchFindsContactsByNameFamilyAndPhoneDigits()
    {
        Save("Lee, Ann", "P00001", ("SpouseName", "Bob Lee"), ("Mobile", "4165550101"));
        Save("Wu, Bo", "P00002", ("Child4", "Amy Wu"));

        // Search also looks in family fields, matches without regard to case, and labels the field
        // that matched in Match.
        Assert.Equal("Spouse: Bob Lee", Assert.Single(store.QueryContacts(new ContactQuery("bob")).Items).Match);
        // A hyphenated phone query matches the stored digits "4165550101", and Phone comes back
        // formatted as 416-555-0101.
        Assert.Equal("416-555-0101", Assert.Single(store.QueryContacts(new ContactQuery("555-0101")).Items).Phone);
        Assert.Equal("Child 4: Amy Wu", Assert.Single(store.QueryContacts(new ContactQuery("amy")).Items).Match);
    }

    [Fact]
    public void CategoryFilterListsOnlyMembers()
    {
        var category = store.CreateCategory("VIP");
        store.SaveContact(new Contact { FileNo = "P00001", Fields = new() { ["Contact"] = "Lee" }, Categories = ["VIP"] }, DateTimeOffset.Now);
        Save("Wu", "P00002");

        // The filter takes the category's Id, not its name.
        Assert.Equal("Lee", Assert.Single(store.QueryContacts(new ContactQuery(CategoryId: category.Id)).Items).Name);
    }

    [Fact]
    public void CitySexAndPendingMeetingFiltersNarrowTheList()
    {
        var lee = Save("Lee", "P00001", ("City", " toronto "), ("ContactSex", "F"));
        Save("Wu", "P00002", ("City", "Ottawa"), ("ContactSex", "M"));
        Save("Ma", "P00003");
        new RecordStore(store).SaveMeeting(new Meeting { ContactId = lee.ContactId, StartsAt = DateTimeOffset.Now.AddDays(1) }, DateTimeOffset.Now);

        // The city " toronto " is stored trimmed but keeps its lower case.
        Assert.Equal(["Ottawa", "toronto"], store.ListCities());
        // The city filter matches "toronto" for "Toronto", ignoring case.
        Assert.Equal("Lee", Assert.Single(store.QueryContacts(new ContactQuery(City: "Toronto")).Items).Name);
        Assert.Equal("Wu", Assert.Single(store.QueryContacts(new ContactQuery(Sex: "M")).Items).Name);
        // "unknown" selects the contact that has no ContactSex value.
        Assert.Equal("Ma", Assert.Single(store.QueryContacts(new ContactQuery(Sex: "unknown")).Items).Name);
        Assert.Equal("Lee", Assert.Single(store.QueryContacts(new ContactQuery(HasPendingMeeting: true)).Items).Name);
        // Only Lee has the future meeting, so the false filter counts the other two.
        Assert.Equal(2, store.CountContacts(new ContactQuery(HasPendingMeeting: false)));
    }

    [Fact]
    public void PagingReturnsPagesInFileNoOrder()
    {
        // Saved in the order P3, P1, P10, P2.
        foreach (var n in new[] { 3, 1, 10, 2 }) Save("C" + n, "P" + n);

        var first = store.QueryContacts(new ContactQuery(Limit: 3));
        var last = store.QueryContacts(new ContactQuery(Offset: 3, Limit: 3));
        // Pages come in numeric order, P1, P2, P3, then P10, not in text order, which would put
        // P10 before P2.
        Assert.Equal(["P1", "P2", "P3"], first.Items.Select(c => c.FileNo));
        Assert.True(first.HasMore);
        // TotalCount is the size of the whole result, here 4, not the page size.
        Assert.Equal(4, first.TotalCount);
        Assert.Equal("P10", Assert.Single(last.Items).FileNo);
        Assert.False(last.HasMore);
        // Descending order puts P10 first.
        Assert.Equal(["P10", "P3"], store.QueryContacts(new ContactQuery(Limit: 2, Descending: true)).Items.Select(c => c.FileNo));
    }

    [Fact]
    public void LocateContactAndContactIdAtAgree()
    {
        var ids = new[] { "P3", "P1", "P2" }.ToDictionary(n => n, n => Save("C" + n, n).ContactId);

        // LocateContact gives a 1-based position and the total: P2 is second of three in ascending
        // order, and P3 is first in descending order.
        Assert.Equal((2, 3), store.LocateContact(new ContactQuery(), ids["P2"]));
        Assert.Equal((1, 3), store.LocateContact(new ContactQuery(Descending: true), ids["P3"]));
        // ContactIdAt takes a 0-based index, so 1 gives P2 and 3 is past the end and gives null.
        Assert.Equal(ids["P2"], store.ContactIdAt(new ContactQuery(), 1));
        Assert.Null(store.ContactIdAt(new ContactQuery(), 3));
    }

    [Fact]
    public void CategoriesAreCreatedRenamedAndDeleted()
    {
        // The name is trimmed on creation.
        var vip = store.CreateCategory(" VIP ");
        var contact = store.SaveContact(new Contact { Fields = new() { ["Contact"] = "Lee" }, Categories = ["VIP"] }, DateTimeOffset.Now);
        // Creating "vip" returns the existing category instead of a second one.
        Assert.Equal(vip, store.CreateCategory("vip"));

        var gold = store.RenameCategory(vip.Id, "Gold", DateTimeOffset.Now);
        Assert.Equal(["Gold"], store.ListCategories().Select(c => c.Name));
        // The rename shows up on the member contact.
        Assert.Equal(["Gold"], store.GetContact(contact.ContactId)!.Categories);

        store.DeleteCategory(gold.Id, DateTimeOffset.Now);
        Assert.Empty(store.ListCategories());
        // Deleting the category also removes it from the contact.
        Assert.Empty(store.GetContact(contact.ContactId)!.Categories);
    }

    [Fact]
    public async Task ListControllerLoadsMore()
    {
        foreach (var n in new[] { 1, 2, 3 }) Save("C" + n, "P" + n);
        TaskCompletionSource? hold = null;
        // The query function waits on hold only for pages after the first (Offset > 0) and only
        // while hold is set, so the test decides when those pages finish.
        var lists = new ContactListController(async query => { if (query.Offset > 0 && hold is not null) await hold.Task; return store.QueryContacts(query); });

        await lists.LoadAsync(new ContactQuery(Limit: 2));
        Assert.Equal(2, lists.Current.Items.Count);
        Assert.True(lists.Current.HasMore);
        // Load-more appends the third row to the first two, and HasMore turns false.
        await lists.LoadMoreAsync();
        Assert.Equal(["P1", "P2", "P3"], lists.Current.Items.Select(c => c.FileNo));
        Assert.False(lists.Current.HasMore);
        Assert.Equal(3, lists.Current.TotalCount);

        // Coming back to the filter restores its three rows; a load-more meanwhile adds none twice.
        await lists.LoadAsync(new ContactQuery(Descending: true));
        // Setting hold here makes only the page requests issued from now on, with a nonzero
        // offset, wait until SetResult.
        hold = new();
        var restoring = lists.LoadAsync(new ContactQuery(Limit: 2));
        var more = lists.LoadMoreAsync();
        // Releases both pending loads together, so their results arrive while the other is still
        // unfinished.
        hold.SetResult();
        await Task.WhenAll(restoring, more);
        Assert.Equal(["P1", "P2", "P3"], lists.Current.Items.Select(c => c.FileNo));
    }
}
