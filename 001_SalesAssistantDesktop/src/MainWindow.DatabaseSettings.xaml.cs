/*
 * Builds the database tab of Settings and handles switching, backing up and snapshotting the open
 * customer database. BuildDatabaseSettings fills a form inside the Settings window, wiring buttons
 * to folder, recycle-bin, backup, restore, merge and switch actions, plus a paged list of merge
 * reports with a text preview. SwitchLibraryCore opens the new stores first, then swaps the
 * contacts, records and lists fields and resets every view tied to the old database. BackUpLibrary
 * saves pending edits, copies the file and records the backup time in preferences keyed by full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    void BuildDatabaseSettings(Window w, StackPanel form)
    {
        var location = Dialogs.Text(LibraryPath);
        location.IsReadOnly = true;
        Dialogs.Field(form, SalesAssistant.Core.TextCatalog.Get("当前客户库位置"), location);
        // Backup times are keyed by the full path, matching the write in BackUpLibrary, so
        // relative and absolute forms of the same file match; a default value means none is
        // recorded.
        var backup = Preferences.Current.Backups.GetValueOrDefault(Path.GetFullPath(LibraryPath));
        form.Children.Add(new TextBlock
        {
            Text = backup == default
                ? SalesAssistant.Core.TextCatalog.Get("No backup recorded")
                : SalesAssistant.Core.TextCatalog.Get("Last backup: ") + backup.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            Margin = new Thickness(0, 10, 0, 0)
        });
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        form.Children.Add(buttons);
        // explorer's /select opens the containing folder with the file highlighted; the path is
        // quoted so spaces survive.
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Open Database Folder"), () =>
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{Path.GetFullPath(LibraryPath)}\"")));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Recycle Bin"), ShowRecycleBin));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Change location…"), ChangeLibrary));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("立即备份"), () => BackUpLibrary(w)));
        // The ACT! import buttons appear only when the BuildFeatures flag is on.
        if (BuildFeatures.ActImportEnabled)
        {
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Import ACT! backup…"), async () => await ChooseSourceForMerge()));
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("ACT! import reports"), ShowActImportReports));
        }

        var advanced = new StackPanel();
        var advancedActions = new WrapPanel();
        advanced.Children.Add(advancedActions);
        // advancedActions was added to the panel before this call, so its buttons sit above
        // whatever BuildAdvancedDataArea adds, even though they are added later.
        BuildAdvancedDataArea(w, advanced);
        form.Children.Add(new Expander
        {
            Name = "DatabaseAdvanced",
            Header = SalesAssistant.Core.TextCatalog.Get("Advanced options"),
            Content = advanced,
            IsExpanded = false,
            Margin = new Thickness(0, 8, 0, 0)
        });
        advancedActions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("从备份恢复"), RestoreBackup));
        var reports = new ListBox { Height = 115, DisplayMemberPath = "Label" };
        var preview = Dialogs.Text("", true);
        preview.IsReadOnly = true;
        preview.MinHeight = 220;
        // Shared by the two pager buttons and ShowReportPage; each click moves 25 reports, going
        // back clamps at 0, and forward has no upper bound here.
        var reportOffset = 0;
        var pager = new StackPanel { Orientation = Orientation.Horizontal };
        pager.Children.Add(Dialogs.Button("‹", () => { reportOffset = Math.Max(0, reportOffset - 25); ShowReportPage(); }));
        pager.Children.Add(Dialogs.Button("›", () => { reportOffset += 25; ShowReportPage(); }));
        advancedActions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("合并资料库"), () => _ = ChooseSourceForMerge()));
        var switchButton = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Switch database…"), SwitchDatabase);
        switchButton.Name = "SwitchDatabaseButton";
        advancedActions.Children.Add(switchButton);
        Dialogs.Field(advanced, SalesAssistant.Core.TextCatalog.Get("合并差异"), reports);
        advanced.Children.Add(pager);
        advanced.Children.Add(preview);
        // Selecting a report reads its whole file into the preview; clearing the selection empties
        // the preview.
        reports.SelectionChanged += (_, _) =>
        {
            var item = reports.SelectedItem as DatabaseTransfer.ImportReport;
            preview.Text = item == null ? "" : File.ReadAllText(item.Path);
        };
        ShowReportPage();
    }
    /// <summary>
    /// The public entry always restarts reminders; SwitchLibraryCore lets a caller skip that.
    /// </summary>
    void SwitchLibrary(string path) => SwitchLibraryCore(path, startReminders: true);
    void SwitchLibraryCore(string path, bool startReminders)
    {
        var nextContacts = new ContactStore(path);
        // Open the complete new database before changing the visible one, so a
        // corrupt/read-only target leaves the current database untouched.
        var nextRecords = new RecordStore(nextContacts);
        // Categories are also read before the swap, so a failure here still leaves the current
        // database in place.
        var categories = nextContacts.ListCategories();
        // The path is remembered only after both stores and the category list opened without
        // throwing.
        App.Remember(path, true);
        recycleWindow?.Close();
        DeleteContactButton.IsEnabled = false;
        StopReminders();
        // Old page offsets and the open contact mean nothing in the new database, so they are
        // reset before the stores are swapped in.
        pageOffset = 0;
        contacts = nextContacts;
        records = nextRecords;
        lists = NewLists();
        current = null;
        calendar = null;
        CalendarPanel.Content = null;
        // Inputs are cleared with loading set so their change handlers ignore the clear;
        // SetDirty(false) then marks the empty form as clean.
        loading = true;
        foreach (var input in inputs.Values) input.Clear();
        SelectedCategories.Children.Clear();
        FileNumber.Text = "";
        RecordsGrid.ItemsSource = null;
        loading = false;
        SetDirty(false);
        // Categories come from the new store; selecting index 0 resets the category filter.
        LoadCategories(categories);
        FilterCategory.SelectedIndex = 0;
        SearchInput.Clear();
        ResetContactFilters();
        LibraryLabel.Text = LibraryPath;
        ShowPanel(ListPanel);
        LoadList();
        // Reminders restart only after the new stores and list have been set.
        if (startReminders) StartReminders();
        ConfigureCopyChecks();
    }
    void BackUpLibrary(Window owner)
    {
        // Backup freezes the database: rows still in the edit box belong in the
        // source before it is copied.
        if (!SaveDataBeforeBackup()) return;
        var dialog = new SaveFileDialog
        {
            Title = SalesAssistant.Core.TextCatalog.Get("Back up to another location…"),
            InitialDirectory = Path.GetDirectoryName(LibraryPath),
            Filter = SalesAssistant.Core.TextCatalog.Get("销售助手备份 (*.salesdb)|*.salesdb"),
            FileName = $"Backup-{DateTime.Now:yyyyMMdd-HHmmss}.salesdb",
            DefaultExt = ".salesdb",
            AddExtension = true
        };
        // Cancelling the dialog records nothing.
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            LibraryTransfer.Backup(LibraryPath, dialog.FileName);
            // The time is recorded only after Backup returns without throwing; any exception in
            // the copy or the preference save is shown and the success message is skipped.
            Preferences.Current.Backups[Path.GetFullPath(LibraryPath)] = DateTimeOffset.Now;
            Preferences.Save();
            MessageBox.Show(owner, SalesAssistant.Core.TextCatalog.Get("备份成功。\n") + dialog.FileName, SalesAssistant.Core.TextCatalog.Get("手动备份"));
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
    }
    /// <summary>
    /// Returns "" when no contact is open; otherwise one "label: value" line each for the file
    /// number, text inputs, date inputs, sex selectors and draft categories, with every value
    /// passed through LicenseRuntime.DraftValue.
    /// </summary>
    internal string ProfileDraftSnapshot()
    {
        if (current == null) return "";
        var fields = new List<string> { SalesAssistant.Core.TextCatalog.Get("File No") + ": " + LicenseRuntime.DraftValue(FileNumber.Text) };
        foreach (var pair in inputs) fields.Add(CustomFieldName(pair.Key) + ": " + LicenseRuntime.DraftValue(pair.Value.Text));
        // Dates use RawText, the text as typed.
        foreach (var pair in dates) fields.Add(CustomFieldName(pair.Key) + ": " + LicenseRuntime.DraftValue(pair.Value.RawText));
        foreach (var pair in sexes) fields.Add(CustomFieldName(pair.Key) + ": " + LicenseRuntime.DraftValue(Convert.ToString(pair.Value.SelectedItem) ?? ""));
        fields.Add(SalesAssistant.Core.TextCatalog.Get("Assistant Service") + ": " + LicenseRuntime.DraftValue(string.Join(", ", draftCategories)));
        return string.Join(Environment.NewLine, fields);
    }
}
