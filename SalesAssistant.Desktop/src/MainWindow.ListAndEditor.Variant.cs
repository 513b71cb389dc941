/*
 * Drives the contact list and the contact editor. The list is paged 50 at a time through lists,
 * using a ContactQuery built from the search text, category filter and filter fields. BindList
 * rebinds the grid and sets bindingList so that selection events raised during a rebind are
 * ignored. The editor holds one contact in current, tracks edits through dirty, and uses loading
 * to suppress change events while fields are filled. LeaveCurrent is the gate every navigation
 * passes: it auto-saves, prompts or reverts. Creating a meeting, note or history entry needs a
 * saved contact, so for an unsaved page the request is parked in pendingCreation and resumed by
 * SaveClick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// loading is set so FilterChanged does not start a search while items are replaced. The
    /// optional snapshot avoids a second read of the store.
    /// </summary>
    private void LoadCategories(List<Category>? snapshot = null)
    {
        loading = true;
        var selected = (FilterCategory.SelectedItem as Category)?.Id ?? "";
        var all = snapshot ?? contacts.ListCategories();
        // Both lists start with a placeholder Category whose id is empty: in CategorySelect it
        // means none, and in the filter it means all categories.
        CategorySelect.ItemsSource = new[] { new Category("", "") }.Concat(all).ToList();
        CategorySelect.SelectedIndex = 0;
        FilterCategory.ItemsSource = new[] { new Category("", TextCatalog.Get("全部分类")) }.Concat(all).ToList();
        // The previous filter choice is restored by id. If that category was deleted, the filter
        // falls back to the all-categories entry.
        FilterCategory.SelectedItem = FilterCategory.Items.Cast<Category>().FirstOrDefault(c => c.Id == selected) ?? FilterCategory.Items[0];
        loading = false;
    }

    /// <summary>
    /// Page size is 50. An empty filterMeeting gives null (no meeting filter), "pending" gives
    /// true, and any other value gives false.
    /// </summary>
    private ContactQuery Query() => new(
        SearchInput.Text,
        (FilterCategory.SelectedItem as Category)?.Id ?? "",
        pageOffset,
        50,
        listDescending,
        listSort,
        filterCity,
        filterSex,
        filterMeeting.Length == 0 ? null : filterMeeting == "pending");

    private async Task LoadList()
    {
        try
        {
            // Selection and the cached id are cleared before loading, so a row picked on the old
            // page cannot carry over.
            ListGrid.UnselectAll();
            lists.Current.SelectedContactId = "";
            Status(TextCatalog.Get("正在读取联系人…"));
            await lists.LoadAsync(Query());
            // closed is checked after each await because the window may close while a load is in
            // flight.
            if (closed) return;
            // If the offset lies past the end, it moves to the last page. For example, offset 100
            // with 73 results gives (73-1)/50*50 = 50 and reloads. With 0 results it gives 0.
            if (pageOffset > 0 && pageOffset >= lists.Current.TotalCount)
            {
                pageOffset = Math.Max(0, (lists.Current.TotalCount - 1) / 50 * 50);
                await lists.LoadAsync(Query());
                if (closed) return;
            }
            // DataGrid never clears its selection during a rebind.  Reset the
            // cached ContactId as well so row-selection events cannot restore a
            // stale choice after the new page has been displayed.
            lists.Current.SelectedContactId = "";
            BindList();
            Status(TextCatalog.Get("就绪"));
        }
        catch (Exception ex) { Dialogs.Error(this, ex); Status(TextCatalog.Get("读取失败，可重新搜索")); }
    }

    private void BindList()
    {
        // bindingList stays true until the deferred callback runs, covering selection events
        // raised while the grid generates rows.
        bindingList = true;
        // Setting null first forces the grid to rebind even if lists.Current.Items is the same
        // instance as before.
        ListGrid.ItemsSource = null;
        ListGrid.ItemsSource = lists.Current.Items;
        ApplySortIndicators();
        ListGrid.SelectedItem = lists.Current.Items.FirstOrDefault(v => v.ContactId == lists.Current.SelectedContactId);
        ListCount.Text = $"{lists.Current.TotalCount} {TextCatalog.Get("contacts")}";
        // The page label reads, for example, "2 / 2" for 73 contacts at offset 50, and "0 / 1"
        // when nothing matched.
        PagePosition.Text = $"{(lists.Current.TotalCount == 0 ? 0 : pageOffset / 50 + 1)} / {Math.Max(1, (lists.Current.TotalCount + 49) / 50)}";
        UpdateContactPosition();
        // Scroll restoration waits until Loaded priority so the grid's ScrollViewer exists and
        // rows are laid out. Only then is bindingList cleared.
        Dispatcher.BeginInvoke(() =>
        {
            FindVisual<ScrollViewer>(ListGrid)?.ScrollToVerticalOffset(lists.Current.ScrollOffset);
            bindingList = false;
        }, DispatcherPriority.Loaded);
    }

    private void ListSelected(object sender, SelectionChangedEventArgs e)
    {
        // WPF DataGrid selection events can run while a new result set is
        // being rebound.  Record an explicit user selection only.  Never use
        // SelectedIndex here as a menu-row fallback, and do not abandon other
        // view-state work merely because the grid has an empty selection.
        if (!bindingList && ListGrid.SelectedItem is ContactSummary summary)
            lists.Current.SelectedContactId = summary.ContactId;
        // The contact menu is updated even when the selection was not recorded.
        if (OpenContactMenu != null) UpdateContactMenu();
    }

    private void ShowPanel(UIElement panel)
    {
        // Exactly one of the three panels is visible afterwards.
        ListPanel.Visibility = DetailPanel.Visibility = CalendarPanel.Visibility = Visibility.Collapsed;
        panel.Visibility = Visibility.Visible;
    }

    private void FillContact(Contact contact)
    {
        // Record paging resets only when a different contact is shown; refilling the same contact
        // keeps the current record page.
        if (current?.ContactId != contact.ContactId) recordOffset = 0;
        // loading suppresses FieldChanged for the TextChanged events that FillFields raises.
        loading = true;
        current = contact;
        FillFields(contact);
        DeleteContactButton.IsEnabled = contact.ContactId.Length > 0;
        // New contacts are provisional: the file-number explanation is
        // actionable and must be visible.
        FileNumberHelp.Visibility = contact.ContactId.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Categories are copied into a draft list; removing or adding chips changes only the draft
        // until SaveCurrent writes it.
        draftCategories.Clear();
        draftCategories.AddRange(contact.Categories);
        RenderCategories();
        // A new contact without a file number gets a suggested one; an existing contact shows its
        // stored number.
        FileNumber.Text = contact.ContactId.Length == 0 && contact.FileNo.Length == 0 ? contacts.SuggestFileNo() : contact.FileNo;
        CategorySelect.SelectedIndex = 0;
        SuggestButton.Visibility = contact.ContactId.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SuggestButton.Content = TextCatalog.Get("Use ") + contacts.SuggestFileNo();
        ContactHeading.Text = contact.Field("Contact").Length == 0 ? TextCatalog.Get("新建联系人") : contact.Field("Contact");
        loading = false;
        // Dirty is cleared only after loading is reset, which also stops any pending auto-save
        // countdown.
        SetDirty(false);
        RefreshRecords();
        UpdateContactPosition();
    }

    private void RenderCategories()
    {
        SelectedCategories.Children.Clear();
        // The loop walks a copy, so a remove button can edit draftCategories and re-render without
        // disturbing iteration. Remove drops the first entry equal to that name.
        foreach (var name in draftCategories.ToList())
        {
            var button = Dialogs.Button(name + "  ×", () =>
            {
                draftCategories.Remove(name);
                RenderCategories();
                SetDirty(true);
            });
            button.MinHeight = 24;
            button.Height = 24;
            button.Padding = new Thickness(7, 1, 7, 1);
            button.Margin = new Thickness(3, 1, 3, 1);
            button.FontSize = 12;
            SelectedCategories.Children.Add(button);
        }
    }

    private void FieldChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes are ignored while a contact is being filled or when no contact is open.
        if (!loading && current != null) { SetDirty(true); RefreshFamilyVisibility(); }
    }

    private void SetDirty(bool value)
    {
        dirty = value;
        // Every call stops the timer, and it starts again only for a dirty, already-saved contact
        // with AutoSave on, so each edit restarts the countdown.
        autoSaveTimer.Stop();
        // The label shows unsaved when dirty; otherwise it is blank with no contact, "not saved
        // yet" for a new contact, and "saved" for a stored one.
        SaveState.Text = value ? TextCatalog.Get("Unsaved changes") : current == null ? "" : current.ContactId.Length == 0 ? TextCatalog.Get("Not saved yet") : TextCatalog.Get("Saved");
        if (value && Preferences.Current.AutoSave && current?.ContactId.Length > 0)
        {
            // A natural client-management pause is a better save boundary than
            // a keystroke.  This also covers edits made in the details panel
            // while the user stays there instead of switching rows or tabs.
            autoSaveTimer.Start();
        }
    }

    private bool SaveCurrent(bool automatic = false)
    {
        // With no contact there is nothing to save, and it reports success so navigation can
        // continue.
        if (current == null) return true;
        autoSaveTimer.Stop();
        try
        {
            SaveState.Text = TextCatalog.Get("Saving…");
            var save = new Contact
            {
                ContactId = current.ContactId,
                FileNo = FileNumber.Text,
                UpdatedAt = current.UpdatedAt,
                Fields = ReadFields(),
                Categories = draftCategories.ToList()
            };
            // Unchanged saves must be true no-ops: never write files, never
            // disturb the revision the user selected after a field conflict.
            if (!dirty && current.ContactId.Length > 0 && save.FileNo.Trim() == current.FileNo &&
                save.Fields.All(p => p.Value == current.Field(p.Key)) && save.Categories.ToHashSet().SetEquals(current.Categories))
            {
                // Reached only when nothing differs: the file number matches after trimming, every
                // field from ReadFields matches, and the category sets match regardless of order,
                // so [A, B] equals [B, A].
                SetDirty(false);
                SaveState.Text = TextCatalog.Get("Saved at ") + DateTime.Now.ToString("HH:mm:ss");
                Status(TextCatalog.Get("All changes are saved."));
                return true;
            }
            // The store returns the saved contact, which replaces current. FillContact then
            // redraws and clears dirty, and the list refresh runs without being awaited.
            current = contacts.SaveContact(save, DateTimeOffset.Now);
            FillContact(current);
            SaveState.Text = TextCatalog.Get("Saved at ") + DateTime.Now.ToString("HH:mm:ss");
            Status(TextCatalog.Get("已保存到本地客户库"));
            _ = RefreshListAfterSave();
            return true;
        }
        catch (Exception ex)
        {
            SaveState.Text = TextCatalog.Get("Save failed");
            Status(TextCatalog.Get(ex.Message));
            // Automatic saves report failure only in the status bar. A manual save that hits a
            // duplicate file number returns whatever ShowDuplicate decides.
            if (!automatic)
            {
                if (ex is DuplicateFileNoException duplicate) return ShowDuplicate(duplicate.Existing);
                Dialogs.Error(this, ex);
            }
            return false;
        }
    }

    private async Task RefreshListAfterSave()
    {
        // The contact has already been written.  A list reload can still
        // fail temporarily, but that must not look like a lost editor save.
        try
        {
            await lists.RefreshAsync();
            if (closed) return;
            // The same last-page clamp as LoadList applies: if a save leaves 50 contacts while
            // viewing offset 50, the offset drops to 0.
            var maxOffset = Math.Max(0, (lists.Current.TotalCount - 1) / 50 * 50);
            if (pageOffset > maxOffset)
            {
                pageOffset = maxOffset;
                await lists.LoadAsync(Query());
            }
            if (!closed) BindList();
        }
        catch (Exception ex)
        {
            Status(TextCatalog.Get("资料已保存，列表刷新失败：") + ex.Message);
        }
    }

    private bool LeaveCurrent()
    {
        // While exiting, leaving is always allowed; while locked, it is always refused.
        if (LicenseRuntime.Exiting) return true;
        if (LicenseRuntime.IsLocked) return false;
        if (!dirty)
        {
            ClearPendingCreation();
            return true;
        }
        // Auto-save is tried only for saved contacts. If it fails, SaveCurrent(true) has shown no
        // dialog and the code falls through to the prompt.
        if (Preferences.Current.AutoSave && current?.ContactId.Length > 0)
        {
            if (SaveCurrent(true))
            {
                ClearPendingCreation();
                return true;
            }
        }
        var choice = Dialogs.Unsaved(this);
        if (choice == SaveChoice.Cancel) return false;
        if (choice == SaveChoice.Save)
        {
            if (!SaveCurrent()) return false;
            ClearPendingCreation();
            return true;
        }
        // Discard reloads the stored revision, throwing away the edits. A new contact, or one no
        // longer in the store, leaves the editor empty.
        var savedId = current?.ContactId;
        if (savedId?.Length > 0 && contacts.GetContact(savedId) is { } saved) FillContact(saved);
        else { current = null; SetDirty(false); }
        ClearPendingCreation();
        return true;
    }

    private bool EnsureContact()
    {
        if (!LeaveCurrent()) return false;
        if (current == null || current.ContactId.Length == 0)
        {
            MessageBox.Show(this, TextCatalog.Get("请先选择并保存一个客户。"), TextCatalog.Get("选择客户"));
            return false;
        }
        return true;
    }

    private bool OpenContact(string contactId)
    {
        if (!LeaveCurrent()) return false;
        try
        {
            var contact = contacts.GetContact(contactId);
            // A contact missing from the store returns false without an error, but LeaveCurrent
            // has already run, so the previous page may have been saved or reverted.
            if (contact == null) return false;
            FillContact(contact);
            ShowPanel(DetailPanel);
            return true;
        }
        catch (Exception ex) { Dialogs.Error(this, ex); return false; }
    }

    private void NewContactClick(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        FillContact(new Contact());
        ShowPanel(DetailPanel);
        inputs["Contact"].Focus();
        SaveState.Text = TextCatalog.Get("尚未保存");
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // A parked creation resumes only after a successful save. It is cleared before the editor
        // opens, so a later save cannot reopen it.
        if (SaveCurrent() && pendingCreation is { } request)
        {
            ClearPendingCreation();
            OpenCreationEditor(request);
        }
    }

    private void ClearPendingCreation()
    {
        pendingCreation = null;
        SaveButton.Content = TextCatalog.Get("Save");
    }

    private void OpenSelectedClick(object sender, RoutedEventArgs e)
    {
        // Multi-row selections are ignored.
        if (ListGrid.SelectedItems.Count != 1) return;
        // ListContextClick selects the row before invoking these menu
        // handlers, so the current DataGrid selection is the authoritative
        // target.  Do not use a remembered ContactId here.
        if (ListGrid.SelectedItem is ContactSummary summary) OpenContact(summary.ContactId);
    }

    private void ListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignore blank list space while leaving DataGrid header resizing and
        // sorting entirely to the native control.
        if (e.OriginalSource is DependencyObject origin && Ancestor<DataGridRow>(origin) is not null)
            OpenSelectedClick(sender, e);
    }

    private void ListRightClick(object sender, MouseButtonEventArgs e)
    {
        // Menu actions remain intentionally row-based; select the row under
        // the pointer and mark the event handled.
        var row = e.OriginalSource is DependencyObject origin ? Ancestor<DataGridRow>(origin) : null;
        // Right-clicking blank space passes null, as no row lies under the pointer.
        SelectContextContact(row?.Item);
        e.Handled = true;
    }

    private void DetailClick(object sender, RoutedEventArgs e)
    {
        // With no contact in the editor, the command opens the selected list row instead.
        if (current == null) { OpenSelectedClick(sender, e); return; }
        // This command is the route back to the editor.  On a clean page,
        // re-read the saved revision before showing the details.
        if (!dirty && current.ContactId.Length > 0)
        {
            try
            {
                // If the contact was removed from the store meanwhile, the editor is emptied and
                // the list is shown and reloaded.
                if (contacts.GetContact(current.ContactId) is { } fresh) FillContact(fresh);
                else { current = null; DeleteContactButton.IsEnabled = false; ShowPanel(ListPanel); _ = LoadList(); return; }
            }
            catch (Exception ex) { Dialogs.Error(this, ex); return; }
        }
        ShowPanel(DetailPanel);
    }

    private async void ListClick(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        ShowPanel(ListPanel);
        await LoadList();
    }

    private async void AllContactsClick(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        // loading keeps FilterChanged quiet while the filters are reset, so only one search runs
        // at the end.
        loading = true;
        SearchInput.Text = "";
        pageOffset = 0;
        FilterCategory.SelectedIndex = 0;
        ResetContactFilters();
        loading = false;
        ShowPanel(ListPanel);
        await LoadList();
    }

    private async void SearchClick(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        pageOffset = 0;
        ShowPanel(ListPanel);
        await LoadList();
    }

    private void SearchKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) SearchClick(sender, e); }
    /// <summary>
    /// IsLoaded prevents searches from selection changes raised while the window is still
    /// initializing.
    /// </summary>
    private void FilterChanged(object sender, SelectionChangedEventArgs e) { if (!loading && IsLoaded) SearchClick(sender, e); }

    private void AddCategoryClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens for the placeholder entry, with no contact open, or when a draft name
        // already normalizes to the chosen category id.
        if (current == null || CategorySelect.SelectedItem is not Category cat || cat.Id.Length == 0 || draftCategories.Any(n => CategoryId(n) == cat.Id)) return;
        draftCategories.Add(cat.Name);
        RenderCategories();
        SetDirty(true);
    }

    /// <summary>
    /// The name is trimmed, normalized with NFKC and lowercased, so "  ＶＩＰ " becomes "vip".
    /// </summary>
    private static string CategoryId(string name) => name.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();

    private void CreateCategoryClick(object sender, RoutedEventArgs e)
    {
        var name = Dialogs.CategoryName(this);
        if (name == null) return;
        try { contacts.CreateCategory(name); LoadCategories(); CategorySelect.SelectedIndex = 0; Status(TextCatalog.Get("分类已新建，选择后点击添加")); }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }

    private void NewMeetingClick(object sender, RoutedEventArgs e)
    {
        // On the calendar the meeting starts on the selected day.
        CreateForContact(new CreationRequest(CreationKind.Meeting,
            CalendarPanel.Visibility == Visibility.Visible ? calendar?.SelectedDate : null, null));
    }

    private void CreateForContact(CreationRequest request)
    {
        // In contact detail the user has already chosen the client.  If that
        // contact is still a blank provisional page, save it first; otherwise
        // a half-completed record cannot be attributed by contact name.
        if (DetailPanel.Visibility == Visibility.Visible && current != null)
        {
            // On an unsaved new page the request is parked. If one of the same kind is already
            // pending, that earlier request is kept along with its date and time.
            if (current.ContactId.Length == 0)
            {
                BeginCreationForNewCustomer(pendingCreation?.Kind == request.Kind ? pendingCreation : request);
                return;
            }
            if (EnsureContact()) OpenCreationEditor(request);
            return;
        }
        // From the list, the single selected row becomes the contact; OpenContact still runs
        // LeaveCurrent first.
        if (ListPanel.Visibility == Visibility.Visible && ListGrid.SelectedItems.Count == 1 &&
            ListGrid.SelectedItem is ContactSummary summary)
        {
            // Do not silently discard a partially typed new page merely because
            // a list row is selected.
            if (OpenContact(summary.ContactId)) OpenCreationEditor(request);
            return;
        }
        // With no contact implied by the view, the user picks one or chooses to create a new
        // customer.
        if (!LeaveCurrent()) return;
        var activity = request.Kind == CreationKind.Meeting ? TextCatalog.Get("安排任务")
            : request.Kind == CreationKind.Note ? TextCatalog.Get("新建笔记") : TextCatalog.Get("记录沟通");
        var pick = Dialogs.PickContact(this, contacts, activity);
        if (pick == null) return;
        // Creating a new customer opens a blank page and parks the request until that page is
        // saved.
        if (pick.CreateNew)
        {
            FillContact(new Contact());
            ShowPanel(DetailPanel);
            BeginCreationForNewCustomer(request);
        }
        else if (OpenContact(pick.ContactId)) OpenCreationEditor(request);
    }

    private void ListMeetingClick(object sender, RoutedEventArgs e)
    {
        if (ListGrid.SelectedItems.Count == 1) NewMeetingClick(sender, e);
    }

    private void BeginCreationForNewCustomer(CreationRequest request)
    {
        pendingCreation = request;
        var kind = request.Kind == CreationKind.Meeting ? TextCatalog.Get("安排 Meeting")
            : request.Kind == CreationKind.Note ? TextCatalog.Get("新建笔记") : TextCatalog.Get("记录沟通");
        SaveButton.Content = TextCatalog.Get("Save");
        Status(TextCatalog.Get("Save this contact to continue.") + " " + TextCatalog.Get(kind));
        inputs["Contact"].Focus();
    }

    private void OpenCreationEditor(CreationRequest request)
    {
        if (request.Kind == CreationKind.Meeting) Dialogs.MeetingEditor(this, current!, records, null, AfterActivity, request.Date, request.Time);
        else Dialogs.RecordEditor(this, current!, request.Kind == CreationKind.Note ? RecordKind.Note : RecordKind.History, records, null, RefreshRecords);
    }

    private void NewNoteClick(object sender, RoutedEventArgs e) => NewJournal(RecordKind.Note);
    private void NewHistoryClick(object sender, RoutedEventArgs e) => NewJournal(RecordKind.History);
    private void NewJournal(RecordKind kind)
        => CreateForContact(new CreationRequest(kind == RecordKind.Note ? CreationKind.Note : CreationKind.Journal, null, null));

    private void RecordPageClick(object sender, RoutedEventArgs e)
    {
        // A sender tagged "previous" steps back 50, clamped at 0; any other sender steps forward
        // 50.
        recordOffset = Math.Max(0, recordOffset + ((sender as Button)?.Tag as string == "previous" ? -50 : 50));
        RefreshRecords();
    }

    private void RefreshRecords()
    {
        // Returns early while the grid is not yet created; other named elements are null-checked
        // for the same reason.
        if (RecordsGrid == null) return;
        // Tab index 2 is meetings and 1 is history; anything else is notes.
        if (AddRecordButton != null) AddRecordButton.Content = TextCatalog.Get(RecordTabs.SelectedIndex == 2 ? "Schedule Meeting" : RecordTabs.SelectedIndex == 1 ? "Add History" : "Add Note");
        IncludeCompleted.Visibility = RecordTabs.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (RecordStatusColumn != null) RecordStatusColumn.Visibility = IncludeCompleted.Visibility;
        if (RecordActionsColumn != null) RecordActionsColumn.Width = RecordTabs.SelectedIndex == 2 ? 190 : 110;
        RecordsGrid.ItemsSource = null;
        RecordPageControls.Visibility = Visibility.Collapsed;
        // The grid and page controls are cleared first, so a new or absent contact shows an empty
        // record list.
        if (current == null || current.ContactId.Length == 0) return;
        try
        {
            if (RecordTabs.SelectedIndex == 2)
            {
                var page = records.QueryActivities(current.ContactId, recordOffset, 50, IncludeCompleted.IsChecked == true, "Date", false);
                recordTotal = page.Total;
                // If the offset lies past the end, it is clamped and queried again. For example,
                // offset 100 with 60 activities gives 50.
                if (recordOffset >= recordTotal && recordOffset > 0)
                {
                    recordOffset = Math.Max(0, (recordTotal - 1) / 50 * 50);
                    page = records.QueryActivities(current.ContactId, recordOffset, 50, IncludeCompleted.IsChecked == true, "Date", false);
                }
                RecordsGrid.ItemsSource = page.Items.Select(m => new PreviewRow(m.DisplayTime, m.Subject,
                    m.IsCompleted ? TextCatalog.Get("已完成") : TextCatalog.Get("未完成"), "", m)).ToList();
            }
            else
            {
                var kind = RecordTabs.SelectedIndex == 1 ? RecordKind.History : RecordKind.Note;
                recordTotal = records.CountRecords(current.ContactId, kind);
                // For notes and history the count is read first, so the offset is clamped before
                // the single list query.
                if (recordOffset >= recordTotal && recordOffset > 0) recordOffset = Math.Max(0, (recordTotal - 1) / 50 * 50);
                RecordsGrid.ItemsSource = records.ListRecordSummaries(current.ContactId, kind, recordOffset, 50).Select(r => new PreviewRow(r.OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), r.Subject, "", "", r)).ToList();
            }
            RecordPageControls.Visibility = recordTotal > 50 ? Visibility.Visible : Visibility.Collapsed;
            RecordPrevious.IsEnabled = recordOffset > 0; RecordNext.IsEnabled = recordOffset + 50 < recordTotal;
            // For example, offset 50 with 120 records shows "2 / 3".
            RecordPageLabel.Text = $"{recordOffset / 50 + 1} / {Math.Max(1, (recordTotal + 49) / 50)}";
            if (RecordsGrid.Items.Count > 0) RecordsGrid.SelectedIndex = 0;
        }
        catch (Exception ex) { Status(ex.Message); }
    }

    private void RecordTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as RecordsGrid, so only the tab
        // control's own changes reset paging.
        if (ReferenceEquals(e.Source, RecordTabs)) { recordOffset = 0; RefreshRecords(); }
    }

    private void IncludeCompletedChanged(object sender, RoutedEventArgs e) { recordOffset = 0; RefreshRecords(); }

    private void NewRecordClick(object sender, RoutedEventArgs e)
    {
        if (RecordTabs.SelectedIndex == 2) NewMeetingClick(sender, e);
        else NewJournal(RecordTabs.SelectedIndex == 1 ? RecordKind.History : RecordKind.Note);
    }
}
