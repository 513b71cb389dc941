/*
 * Builds the settings and data-management dialogs of the main window and handles moving between
 * contacts and between list pages. The settings dialog creates its tabs with a local helper, and
 * the database tab is filled by BuildDatabaseSettings, which runs again when advanced mode is
 * turned on. Switching the library creates the new stores first, then resets the per-library view
 * state and reloads the list. Licence suspension stops the auto-save timer and reminders, and
 * resuming restarts them. Position and page navigation both ask the contact store to locate the
 * current contact within the active query, then open the contact at the computed index.
 */
using Microsoft.Win32;
using SalesAssistant.Core;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Fills a form with the current library location, the last recorded backup time, the main
    /// action buttons and an advanced area that starts collapsed. The import/export row is added to
    /// the advanced panel before BuildAdvancedDataArea runs, so it stays at the top even though its
    /// buttons are appended afterwards.
    /// </summary>
    void BuildDatabaseSettings(Window w, StackPanel form)
    {
        var location = Dialogs.Text(LibraryPath, false); location.IsReadOnly = true; Dialogs.Field(form, TextCatalog.Get("当前客户库位置"), location);
        // Backup times are keyed by full path, so the same library reached through a relative path
        // still finds its entry; a missing entry gives the default value, which the next line
        // shows as "No backup recorded".
        var backup = Preferences.Current.Backups.GetValueOrDefault(Path.GetFullPath(LibraryPath));
        form.Children.Add(new TextBlock { Text = backup == default ? TextCatalog.Get("No backup recorded") : TextCatalog.Get("Last backup: ") + backup.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Margin = new(0, 10, 0, 0) });
        var actions = new WrapPanel { Margin = new(0, 12, 0, 12) };
        form.Children.Add(actions);
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Open Database Folder"), () => Process.Start(new ProcessStartInfo(Path.GetDirectoryName(LibraryPath)!) { UseShellExecute = true })));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Recycle Bin"), ShowRecycleBin));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Change location…"), () => ChooseExistingLibrary(w)));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("立即备份"), () => BackUpLibrary(w)));
        var advanced = new StackPanel();
        var importExport = new WrapPanel();
        advanced.Children.Add(importExport);
        BuildAdvancedDataArea(w, advanced);
        form.Children.Add(new Expander
        {
            Name = "DatabaseAdvanced",
            Header = TextCatalog.Get("Advanced options"),
            Content = advanced,
            IsExpanded = false,
            Margin = new(0, 8, 0, 0)
        });
        importExport.Children.Add(Dialogs.Button(TextCatalog.Get("从备份恢复"), () => RestoreFromExternalBackup(w, "")));
        // Merge-difference viewer: the list shows each report by its Label property, the read-only
        // preview shows report text, and the ‹ and › buttons call ChangeReportPage with -1 and +1;
        // the merge button goes on the import/export row.
        ListBox reports = new() { Height = 115, DisplayMemberPath = "Label" }; var preview = Dialogs.Text("", true); preview.IsReadOnly = true; preview.MinHeight = 220; var reportOffset = 0; var navigation = new StackPanel { Orientation = Orientation.Horizontal }; navigation.Children.Add(Dialogs.Button("‹", () => ChangeReportPage(-1))); navigation.Children.Add(Dialogs.Button("›", () => ChangeReportPage(1))); importExport.Children.Add(Dialogs.Button(TextCatalog.Get("合并资料库"), () => MergeLibrary(w)));
        var switchDatabase = Dialogs.Button(TextCatalog.Get("Switch database…"), () => ChooseExistingLibrary(w));
        switchDatabase.Name = "SwitchDatabaseButton";
        importExport.Children.Add(switchDatabase);
        Dialogs.Field(advanced, TextCatalog.Get("合并差异"), reports); advanced.Children.Add(navigation); advanced.Children.Add(preview);
        // The selection handler updates the buttons before showing the page, and the direct call
        // sets the button state before any report is selected.
        reports.SelectionChanged += delegate { UpdateReportButtons(); ShowReportPage(); }; UpdateReportButtons();
    }

    /// <summary>
    /// Always starts reminders after switching; SwitchLibraryCore's flag lets other callers start
    /// them later.
    /// </summary>
    void SwitchLibrary(string path) => SwitchLibraryCore(path, true);

    void SwitchLibraryCore(string path, bool startReminders)
    {
        // The new stores and the category list are created before any window state changes, so if
        // opening the file throws, the window still shows the old library intact.
        var nextContacts = new ContactStore(path); var nextRecords = new RecordStore(nextContacts); var nextCategories = nextContacts.ListCategories();
        // The recycle-bin window and the reminders belong to the old store, so they are closed and
        // stopped before the store fields are replaced.
        App.Remember(path, true); recycleWindow?.Close(); DeleteContactButton.IsEnabled = false; StopReminders();
        // Page, list cache, open contact and calendar all start fresh for the new library; loading
        // stays true while the editor fields are cleared so handlers that check it ignore the
        // clearing.
        pageOffset = 0; contacts = nextContacts; records = nextRecords; lists = NewLists(); current = null; calendar = null; CalendarPanel.Content = null; loading = true;
        // SetDirty(false) runs after loading is reset, so the cleared editor starts out
        // unmodified.
        foreach (var item in inputs.Values) item.Clear(); SelectedCategories.Children.Clear(); FileNumber.Text = ""; RecordsGrid.ItemsSource = null; loading = false; SetDirty(false);
        // LibraryLabel reads LibraryPath, which now comes from the new store; reminders restart
        // only when the caller asked for it.
        LoadCategories(nextCategories); FilterCategory.SelectedIndex = 0; SearchInput.Clear(); ResetContactFilters(); LibraryLabel.Text = LibraryPath; ShowPanel(ListPanel); LoadList(); if (startReminders) StartReminders(); ConfigureCopyChecks();
    }

    /// <summary>
    /// Pending editor changes are saved first, and the backup is abandoned if that save fails. The
    /// suggested file name carries a timestamp to the second, next to the library by default.
    /// </summary>
    void BackUpLibrary(Window owner)
    {
        if (!SaveDataBeforeBackup()) return;
        var dialog = new SaveFileDialog { Title = TextCatalog.Get("Back up to another location…"), InitialDirectory = Path.GetDirectoryName(LibraryPath), Filter = TextCatalog.Get("销售助手备份 (*.salesdb)|*.salesdb"), FileName = $"Backup-{DateTime.Now:yyyyMMdd-HHmmss}.salesdb", DefaultExt = ".salesdb", AddExtension = true };
        if (dialog.ShowDialog(owner) != true) return;
        // The backup time is recorded under the library's full path only after
        // LibraryTransfer.Backup returns; an exception from the copy or from saving preferences
        // goes to the error dialog.
        try { LibraryTransfer.Backup(LibraryPath, dialog.FileName); Preferences.Current.Backups[Path.GetFullPath(LibraryPath)] = DateTimeOffset.Now; Preferences.Save(); MessageBox.Show(owner, TextCatalog.Get("备份成功。\n") + dialog.FileName, TextCatalog.Get("手动备份")); }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
    }

    /// <summary>
    /// Returns an empty string when no contact is open. Otherwise it returns one "label: value"
    /// line per field, in this order: file number, text inputs, dates, sex choices, then the draft
    /// categories joined with commas. Each value passes through LicenseRuntime.DraftValue.
    /// </summary>
    internal string ProfileDraftSnapshot()
    {
        if (current is null) return "";
        List<string> lines = [TextCatalog.Get("File No") + ": " + LicenseRuntime.DraftValue(FileNumber.Text)];
        foreach (var input in inputs) lines.Add(FieldLabel(input.Key) + ": " + LicenseRuntime.DraftValue(input.Value.Text));
        foreach (var input in dates) lines.Add(FieldLabel(input.Key) + ": " + LicenseRuntime.DraftValue(input.Value.RawText));
        foreach (var input in sexes) lines.Add(FieldLabel(input.Key) + ": " + LicenseRuntime.DraftValue(Convert.ToString(input.Value.SelectedItem) ?? ""));
        lines.Add(TextCatalog.Get("Assistant Service") + ": " + LicenseRuntime.DraftValue(string.Join(", ", draftCategories)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The badge is visible only for the "Trial" kind, but its text and tooltip are refreshed for
    /// any evaluation.
    /// </summary>
    public void UpdateLicenseDisplay(LicenseEvaluation value)
    {
        TrialBadge.Visibility = value.Kind == "Trial" ? Visibility.Visible : Visibility.Collapsed;
        TrialBadge.Text = LicenseText.Badge(value); TrialBadge.ToolTip = LicenseText.Status(value);
    }

    /// <summary>
    /// Paired with ResumeAfterLicense: it stops both the pending auto-save and the reminders.
    /// </summary>
    public void SuspendForLicense()
    {
        autoSaveTimer.Stop(); StopReminders();
    }

    /// <summary>
    /// Does nothing after the window has closed. The auto-save timer restarts only when there are
    /// unsaved edits, auto-save is on and the open contact already has an id; a null current makes
    /// the comparison false. Reminders restart only once the window is loaded, because the Loaded
    /// handler starts them otherwise.
    /// </summary>
    public void ResumeAfterLicense()
    {
        if (closed) return;
        if (dirty && Preferences.Current.AutoSave && current?.ContactId.Length > 0) autoSaveTimer.Start();
        if (IsLoaded) StartReminders();
    }

    /// <summary>
    /// The trial reminder is a TextBlock marked by the trialReminderTag object reference, separate
    /// from the contact reminders, which are DockPanels in the same container.
    /// </summary>
    public void RefreshTrialReminder(LicenseEvaluation value)
    {
        var existing = reminderItems?.Children.OfType<TextBlock>().FirstOrDefault(x => x.Tag == trialReminderTag);
        // Outside an allowed trial, the trial text is removed, and the window closes if no contact
        // reminders remain.
        if (value.Kind != "Trial" || !value.Allowed)
        {
            if (existing != null)
            {
                reminderItems!.Children.Remove(existing);
                if (!reminderItems.Children.OfType<DockPanel>().Any()) reminderWindow?.Close();
            }
            return;
        }
        // An existing trial reminder is updated in place, and it is marked as shown when the
        // session says a reminder is due.
        if (existing != null) { existing.Text = TextCatalog.Get("Trial reminder") + "\n" + LicenseText.Reminder(value); if (LicenseRuntime.Session?.ShouldRemind() == true) LicenseRuntime.Session.MarkReminded(); return; }
        // A new reminder is created only when the session says one is due; it is inserted first
        // and marked as shown so it is not added again.
        if (LicenseRuntime.Session?.ShouldRemind() != true) return;
        EnsureReminderWindow(); reminderWindow!.Title = TextCatalog.Get("Reminders");
        existing = new TextBlock { Tag = trialReminderTag, Text = TextCatalog.Get("Trial reminder") + "\n" + LicenseText.Reminder(value), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 18), FontWeight = FontWeights.SemiBold };
        reminderItems!.Children.Insert(0, existing);
        LicenseRuntime.Session.MarkReminded();
    }

    /// <summary>
    /// Shows the open contact's 1-based position within the current query; for example, the 3rd of
    /// 12 shows "3" and "/ 12". A contact outside the query, or an unsaved one with an empty id,
    /// gets position 0 and a blank box. The box is disabled when the query has no contacts.
    /// </summary>
    void UpdateContactPosition()
    {
        if (ContactPosition is null) return;
        var location = contacts.LocateContact(Query(), current?.ContactId ?? "");
        ContactPosition.Text = location.Position == 0 ? "" : location.Position.ToString();
        ContactTotal.Text = $"/ {location.Total}"; ContactPosition.IsEnabled = location.Total > 0;
    }

    /// <summary>
    /// Escape restores the displayed position. Enter parses a 1-based number, and any value that
    /// doesn't parse or falls outside 1..total (for example 0 or 13 when there are 12) shows a
    /// status message and restores the box. A valid number is converted to a zero-based index, and
    /// a null id from a changed list opens nothing.
    /// </summary>
    void ContactPositionKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { UpdateContactPosition(); e.Handled = true; return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true; int total = contacts.CountContacts(Query());
        if (!int.TryParse(ContactPosition.Text.Trim(), out int index) || index < 1 || index > total)
        { Status(TextCatalog.Get("Enter a contact number between 1 and ") + total); UpdateContactPosition(); ContactPosition.SelectAll(); return; }
        var id = contacts.ContactIdAt(Query(), index - 1);
        if (id is not null) OpenContact(id); UpdateContactPosition(); ContactPosition.SelectAll();
    }

    /// <summary>
    /// Pages hold 50 contacts, and last is the first offset of the final page. With 120 contacts it
    /// is 119/50*50 = 100, and with 0 contacts integer division gives 0. Tags "first", "last" and
    /// "previous" are matched, while any other tag or none moves forward, clamped to last: from
    /// offset 100, next stays at 100.
    /// </summary>
    async void PageNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return; var last = Math.Max(0, (lists.Current.TotalCount - 1) / 50 * 50);
        pageOffset = ((sender as Button)?.Tag as string) switch { "first" => 0, "last" => last, "previous" => Math.Max(0, pageOffset - 50), _ => Math.Min(last, pageOffset + 50) };
        ShowPanel(ListPanel); await LoadList();
    }

    /// <summary>
    /// When the open contact is not in the query, Position is 0 and index becomes -1. Then
    /// "previous" clamps to Max(0, -2) = 0 and the default case gives Min(total-1, 0) = 0, so both
    /// land on the first contact.
    /// </summary>
    void ContactNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        var location = contacts.LocateContact(Query(), current?.ContactId ?? ""); if (location.Total == 0) return;
        int index = location.Position - 1; index = ((sender as Button)?.Tag as string) switch
        { "first" => 0, "last" => location.Total - 1, "previous" => Math.Max(0, index - 1), _ => Math.Min(location.Total - 1, index + 1) };
        var id = contacts.ContactIdAt(Query(), index); if (id is not null) OpenContact(id);
    }

    void SuggestClick(object sender, RoutedEventArgs e) => FileNumber.Text = contacts.SuggestFileNo();

    /// <summary>
    /// Shows a modal dialog and returns true only when the user chose to save without a number and
    /// that save succeeded. A contact that GetContact can't find is offered through the recycle bin
    /// instead of being opened. Viewing the existing contact asks for confirmation and clears the
    /// dirty flag first, so the discarded edits are not treated as pending.
    /// </summary>
    bool ShowDuplicate(Contact existing)
    {
        var w = Dialogs.Shell(this, TextCatalog.Get("File No already exists"), 600, 350, out var panel, out var actions);
        bool saved = false;
        panel.Children.Add(new TextBlock { Text = TextCatalog.Get("This number is already used by the customer below. Choose a different number, or save this customer without a number."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = $"{existing.FileNo}  {existing.Field("Contact")}\n{existing.Field("Mobile")}", TextWrapping = TextWrapping.Wrap, FontSize = 17 });
        if (contacts.GetContact(existing.ContactId) is not null)
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("View Contact"), () =>
            {
                if (MessageBox.Show(w, TextCatalog.Get("Discard these changes and open the contact?"), TextCatalog.Get("View Contact"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                w.Close(); SetDirty(false); OpenContact(existing.ContactId);
            }));
        else
        {
            panel.Children.Add(new TextBlock { Text = TextCatalog.Get("该档案号属于回收站中的客户，可前往恢复。"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("回收站"), () => { w.Close(); ShowRecycleBin(); }));
        }
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Save without a number"), () => { w.Close(); FileNumber.Clear(); saved = SaveCurrent(false); }));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Back to editing"), () => w.Close())); w.ShowDialog(); return saved;
    }

    void InitializePreferences()
    {
        // The checkbox is synced while loading is set, so AutoSaveChanged ignores this
        // programmatic change.
        loading = true; AutoSaveToggle.IsChecked = Preferences.Current.AutoSave; loading = false;
        // Stopping the timer on each tick makes it a one-shot delay, and only a contact that
        // already has an id is auto-saved.
        autoSaveTimer.Tick += (_, _) =>
        {
            autoSaveTimer.Stop();
            if (dirty && current?.ContactId.Length > 0) SaveCurrent(true);
        };
        PreviewKeyDown += (_, e) =>
        {
            // Handled on the preview route so Ctrl+S (with no other modifier) saves even when a
            // focused control would handle the key itself.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; SaveClick(this, new RoutedEventArgs()); }
        };
        Localization.Apply(this); ApplyInterfaceMode(); DeleteContactButton.ToolTip = TextCatalog.Get("Delete Contact"); AutomationProperties.SetName(DeleteContactButton, TextCatalog.Get("Delete Contact"));
        FileNumber.ToolTip = TextCatalog.Get("A customer number helps distinguish people with the same name and find their records. You may change it or leave it blank."); ContactPosition.ToolTip = TextCatalog.Get("Enter contact number and press Enter");
    }

    void AutoSaveChanged(object sender, RoutedEventArgs e)
    {
        // Ignored during programmatic updates and before the window loads. A failed save keeps the
        // new value in memory, and SetDirty(dirty) reapplies the current state under the new
        // setting.
        if (loading || !IsLoaded) return; Preferences.Current.AutoSave = AutoSaveToggle.IsChecked == true;
        try { Preferences.Save(); } catch (Exception ex) { Dialogs.Error(this, ex); }
        SetDirty(dirty);
    }

    void SettingsClick(object sender, RoutedEventArgs e)
    {
        // Builds a modal settings dialog with tabs; the Tab helper wraps each tab's panel in a
        // ScrollViewer.
        var w = Dialogs.Shell(this, TextCatalog.Get("Settings"), 820, 640, out var panel, out var actions);
        var tabs = new TabControl(); panel.Children.Add(tabs);
        StackPanel Tab(string title) { var p = new StackPanel { Margin = new(16) }; tabs.Items.Add(new TabItem { Header = TextCatalog.Get(title), Content = new ScrollViewer { Content = p } }); return p; }
        var general = Tab("General"); ComboBox language = new() { ItemsSource = new[] { "English", "中文" }, SelectedIndex = Preferences.Current.Language == "zh" ? 1 : 0 }; Dialogs.Field(general, "Language / 语言", language);
        // Changing the language saves the preference, then reapplies localisation to this window,
        // the dialog, the settings and database windows and the application, and re-shows the open
        // contact. Unchecking auto-save also stops a pending auto-save.
        language.SelectionChanged += delegate { Preferences.Current.Language = language.SelectedIndex == 1 ? "zh" : "en"; try { Preferences.Save(); Localization.LoadFromPreferences(); Localization.Apply(this); Localization.Apply(w); ApplyInterfaceMode(); Localization.Apply(settingsWindow!); Localization.Apply(databaseWindow!); Localization.Apply(Application.Current); if (current is not null) ShowContact(current); } catch (Exception ex) { Dialogs.Error(settingsWindow!, ex); } }; var autoSave = new CheckBox { Content = TextCatalog.Get("Auto-save"), IsChecked = Preferences.Current.AutoSave, Margin = new(0, 20, 0, 6) }; general.Children.Add(autoSave); autoSave.Checked += (_, _) => { Preferences.Current.AutoSave = true; Preferences.Save(); SetDirty(dirty); }; autoSave.Unchecked += (_, _) => { Preferences.Current.AutoSave = false; Preferences.Save(); autoSaveTimer.Stop(); SetDirty(dirty); }; general.Children.Add(new TextBlock { Text = TextCatalog.Get("Saves after 10 seconds without typing."), TextWrapping = TextWrapping.Wrap }); CheckBox advanced = new() { Content = TextCatalog.Get("Advanced mode"), IsChecked = Preferences.Current.AdvancedMode, Margin = new(0, 20, 0, 6) }; general.Children.Add(advanced); general.Children.Add(new TextBlock { Text = TextCatalog.Get("Show delete and Recycle Bin on the main screen."), TextWrapping = TextWrapping.Wrap });
        var database = Tab("Database Backup"); BuildDatabaseSettings(w, database);
        // changingMode makes both handlers ignore Checked/Unchecked raised while a mode change is
        // being applied. Each change rebuilds an open lookup window, enabling the mode rebuilds
        // the database tab, and disabling it closes the recycle bin.
        bool changingMode = false; advanced.Checked += (_, _) => { if (changingMode) return; changingMode = true; Preferences.Current.AdvancedMode = true; Preferences.Save(); ApplyInterfaceMode(); var normal = searchWindow?.Content as StackPanel; if (normal != null) BuildLookupArea(searchWindow!, normal, EditingPreviousProgram); database.Children.Clear(); BuildDatabaseSettings(w, database); changingMode = false; }; advanced.Unchecked += (_, _) => { if (changingMode) return; changingMode = true; Preferences.Current.AdvancedMode = false; Preferences.Save(); ApplyInterfaceMode(); var normal = searchWindow?.Content as StackPanel; if (normal != null) BuildLookupArea(searchWindow!, normal, EditingPreviousProgram); recycleWindow?.Close(); changingMode = false; };
        // The guide buttons show fixed text in output dialogs owned by the settings dialog.
        var guides = Tab("Local data & guides"); guides.Children.Add(new TextBlock { Text = TextCatalog.Get("This is an offline, local application. Customer records are saved in the file you choose. The application does not upload customer records to us."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) }); guides.Children.Add(Dialogs.Button(TextCatalog.Get("Block network access guide"), () => Dialogs.Output(w, TextCatalog.Get("Block network access guide"), "Create an outbound block rule for SalesAssistant.Desktop.exe and SalesAssistant.Mobile.exe.\r\nSet both rules to Block.\r\nKeep Windows Defender Firewall enabled if your organization requires it.\r\nYou can remove the rules later in Windows Security settings."))); guides.Children.Add(Dialogs.Button(TextCatalog.Get("Installation & Windows security guide"), () => Dialogs.Output(w, TextCatalog.Get("Installation & Windows security guide"), "Install the application to a writable folder such as Documents or Desktop.\r\nKeep SalesAssistant.Desktop.exe, SalesAssistant.Mobile.exe, SalesAssistant.Core.dll, and nested library folders together.\r\n'Do not use Save As when entering customer data. Use Save in the application instead.'\r\n'Back up with File > Save As so the new copy remains linked to SalesAssistant.'"))); guides.Children.Add(Dialogs.Button(TextCatalog.Get("Data & privacy statement"), () => Dialogs.Output(w, TextCatalog.Get("Data & privacy statement"), "This is an offline Windows application.\r\nThere is no server-based customer database.\r\nCustomer records are saved in a local .salesdb file.\r\nBack up your database file and store it securely.\r\nDo not put sensitive information in notes unless storing it is necessary and permitted."))); actions.Children.Add(Dialogs.Button(TextCatalog.Get("Close"), w.Close)); w.ShowDialog();
    }


    /// <summary>
    /// Delete and Recycle Bin on the main screen appear only in advanced mode.
    /// </summary>
    void ApplyInterfaceMode() { DeleteContactButton.Visibility = RecycleBinButton.Visibility = Preferences.Current.AdvancedMode ? Visibility.Visible : Visibility.Collapsed; }
}
