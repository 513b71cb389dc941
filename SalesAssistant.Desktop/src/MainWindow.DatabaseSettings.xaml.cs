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
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Import ACT! backup…"), () => ImportActBackup(w)));
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("ACT! import reports"), () => ShowActImportReports(w)));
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
        // Selecting a report reads it again by id into the preview; clearing the selection, or a
        // report that no longer exists, empties the preview.
        reports.SelectionChanged += (_, _) =>
        {
            var report = reports.SelectedItem is ReportDisplay item ? LibraryTransfer.GetMergeReport(contacts, item.Report.Id) : null;
            if (report == null) { preview.Text = ""; return; }
            var labels = new Dictionary<string, string>
            {
                ["contact"] = SalesAssistant.Core.TextCatalog.Get("客户资料"),
                ["note"] = SalesAssistant.Core.TextCatalog.Get("笔记"),
                ["history"] = SalesAssistant.Core.TextCatalog.Get("沟通历史"),
                ["meeting"] = SalesAssistant.Core.TextCatalog.Get("日程"),
                ["category"] = SalesAssistant.Core.TextCatalog.Get("分类"),
                ["membership"] = SalesAssistant.Core.TextCatalog.Get("分类归属")
            };
            preview.Text = $"{SalesAssistant.Core.TextCatalog.Get("Merged")}: {report.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                           $"{SalesAssistant.Core.TextCatalog.Get("Source")}: {report.Source}\n\n" +
                           (report.Changes.Count == 0 ? SalesAssistant.Core.TextCatalog.Get("没有内容差异。") :
                           string.Join("\n\n──────────\n\n", report.Changes.Select(c =>
                           $"{c.Action} · {labels.GetValueOrDefault(c.Kind, SalesAssistant.Core.TextCatalog.Get("记录"))} · {c.ContactId}\n{SalesAssistant.Core.TextCatalog.Get("Before")}:\n{c.Before}\n\n{SalesAssistant.Core.TextCatalog.Get("Incoming")}:\n{c.After}")));
        };
        ShowReportPage();

        void ChangeLibrary() => CopyLibraryTo(w, location);
        void RestoreBackup() => RestoreLibraryBackup(w);
        void SwitchDatabase() => ChooseDatabaseToSwitch(w);
        // One page of 25 merge reports from reportOffset, each labelled with its time and change
        // count.
        void ShowReportPage() => reports.ItemsSource = LibraryTransfer.QueryMergeReports(contacts, reportOffset, 25)
            .Select(r => new ReportDisplay($"{r.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  {r.ChangeCount} {SalesAssistant.Core.TextCatalog.Get("changes")}", r)).ToList();
        // Nothing is merged here: the chosen file goes to the comparison, and the report list
        // then shows the report of a merge that was applied.
        async Task ChooseSourceForMerge()
        {
            if (!LeaveCurrent()) return;
            var dialog = new OpenFileDialog { Title = SalesAssistant.Core.TextCatalog.Get("选择要合并的备份或客户库"), Filter = SalesAssistant.Core.TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*") };
            if (dialog.ShowDialog(w) != true) return;
            await OpenComparison(w, dialog.FileName);
            ShowReportPage();
        }
    }
    /// <summary>
    /// Pairs a display label with a merge report summary so both can be bound together.
    /// </summary>
    private sealed record ReportDisplay(string Label, LibraryTransfer.MergeReportSummary Report);
    /// <summary>
    /// Shows the differences with another library. After a merge the categories, the open
    /// contact and the list are read again, since the merge may have changed any of them.
    /// </summary>
    async Task OpenComparison(Window owner, string path)
    {
        try
        {
            if (new ComparisonWindow(contacts, path) { Owner = owner }.ShowDialog() != true) return;
            LoadCategories();
            if (current?.ContactId is { Length: > 0 } id)
            {
                if (contacts.GetContact(id) is { } latest) FillContact(latest);
                else { current = null; SetDirty(false); ShowPanel(ListPanel); }
            }
            RefreshCalendar();
            lists = NewLists();
            await LoadList();
            Status("合并完成，差异已保存在本地");
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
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
    /// The folder DeviceIdentity.LoadOrCreate keeps this device's key in.
    /// </summary>
    internal static string DeviceIdentityDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalesAssistant", "device");
    /// <summary>
    /// Fills the advanced area: the primary / secondary tools (owner, device code, authorization,
    /// protection), shown only while their switch is on, and the copy checks switch. Both
    /// switches are kept per library in Preferences.
    /// </summary>
    void BuildAdvancedDataArea(Window w, StackPanel advanced)
    {
        var options = Preferences.Current.DatabaseOptions(LibraryPath);
        advanced.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("多设备与资料核对"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
        var ownership = new CheckBox { Content = SalesAssistant.Core.TextCatalog.Get("启用主副设备数据库工具"), IsChecked = options.OwnershipToolsEnabled, Margin = new Thickness(0, 6, 0, 6) };
        var tools = new StackPanel { Visibility = options.OwnershipToolsEnabled ? Visibility.Visible : Visibility.Collapsed };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ShowOwnerInfo(info);
        tools.Children.Add(info);
        tools.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("开启工具不会自动保护数据库，登记需另行确认。隐藏工具不会解除已有数据库限制。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        var toolButtons = new WrapPanel();
        toolButtons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("复制高级设备码"), () => CopyAdvancedDeviceCode(w)));
        toolButtons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("导入高级授权"), () => ImportAdvancedAuthorization(w, info)));
        toolButtons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("为当前数据库启用限制…"), () => ProtectCurrentDatabase(w)));
        toolButtons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("新建受保护数据库…"), () => CreateProtectedDatabase(w)));
        tools.Children.Add(toolButtons);
        ownership.Checked += (_, _) => ApplyOwnershipTools(options, ownership, tools);
        ownership.Unchecked += (_, _) => ApplyOwnershipTools(options, ownership, tools);
        var copies = new CheckBox { Content = SalesAssistant.Core.TextCatalog.Get("检查其他资料副本"), IsChecked = options.CopyChecksEnabled, Margin = new Thickness(0, 10, 0, 6) };
        copies.Checked += (_, _) => ApplyCopyChecks(w, options, copies);
        copies.Unchecked += (_, _) => ApplyCopyChecks(w, options, copies);
        advanced.Children.Add(ownership);
        advanced.Children.Add(tools);
        advanced.Children.Add(copies);
        advanced.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("只检查当前文件夹。核对前请在另一台电脑保存并关闭 CRM。软件不管理云盘同步。"), TextWrapping = TextWrapping.Wrap });
    }
    /// <summary>
    /// The copy timer runs only while the open library's copy checks are on; switching library
    /// or turning them off stops it and drops the cached scan.
    /// </summary>
    void ConfigureCopyChecks()
    {
        copyTimer.Stop();
        copyTimer.Tick -= CheckCopies;
        copyDiscovery.Invalidate();
        if (!Preferences.Current.DatabaseOptions(LibraryPath).CopyChecksEnabled) return;
        copyTimer.Tick += CheckCopies;
        copyTimer.Start();
    }
    /// <summary>
    /// Tells the user about each other working copy once per stamp, so a copy is raised again
    /// only after it changes; one check runs at a time. A folder that cannot be scanned is
    /// reported in the status line.
    /// </summary>
    async void CheckCopies(object? sender, EventArgs e)
    {
        if (closed || !copyQueue.Wait(0)) return;
        try
        {
            var store = contacts;
            foreach (var copy in await Task.Run(() => copyDiscovery.Find(store, CancellationToken.None)))
            {
                if (dismissedCopies.TryGetValue(copy.Path, out var stamp) && stamp == copy.Stamp) continue;
                dismissedCopies[copy.Path] = copy.Stamp;
                var compare = false;
                var ask = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("两份客户资料不一致"), 560, 260, out var form, out var actions);
                form.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("请先在另一台电脑保存并关闭 CRM，再核对资料。"), TextWrapping = TextWrapping.Wrap });
                form.Children.Add(new TextBlock { Text = copy.Path, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
                actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("核对资料"), () => { compare = true; ask.Close(); }));
                actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("以后再说"), ask.Close));
                ask.ShowDialog();
                if (compare && LeaveCurrent()) await OpenComparison(this, copy.Path);
            }
        }
        catch (Exception) { Status("文件夹监控暂不可用，仍可手动核对资料。"); }
        finally { copyQueue.Release(); }
    }
    /// <summary>
    /// Builds a separate library from an ACT! backup: the backup is read and previewed with its
    /// counts and issues, written to a new file chosen in a save dialog when nothing blocks it,
    /// and the new library can then be opened. The open library and the backup stay unchanged.
    /// </summary>
    void ImportActBackup(Window owner)
    {
        var dialog = Dialogs.Shell(owner, SalesAssistant.Core.TextCatalog.Get("导入 ACT! 备份"), 760, 640, out var form, out var actions);
        form.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("从 ACT! 备份建立一份独立客户库。当前客户库和原备份保持不变。"), TextWrapping = TextWrapping.Wrap });
        form.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("读取 ACT! 备份需要 SQL Server 2022 LocalDB。导入后的客户库日常使用不需要 SQL Server。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        var state = new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("选择 .bak 或 ACT! 备份 ZIP 以查看预览。"), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 8) };
        form.Children.Add(state);
        var report = Dialogs.Text("", true);
        report.IsReadOnly = true;
        report.MinHeight = 300;
        form.Children.Add(report);
        ActImportPlan? plan = null;
        CancellationTokenSource? work = null;
        var target = "";
        Button choose = null!, write = null!, open = null!, cancel = null!, close = null!;
        choose = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("选择 ACT! 备份…"), async () =>
        {
            var source = new OpenFileDialog { Title = SalesAssistant.Core.TextCatalog.Get("选择 ACT! 备份…"), Filter = "ACT! (*.bak;*.zip)|*.bak;*.zip|*.*|*.*" };
            if (source.ShowDialog(dialog) != true) return;
            plan = null;
            report.Text = "";
            Busy(true);
            var token = work!.Token;
            try
            {
                var snapshot = await Task.Run(() => ActBackupReader.Read(source.FileName, token));
                // A backup already imported into this library can open the earlier result
                // instead of a second import.
                if (ActImportService.ListReports(LibraryPath).Any(r => r.SnapshotHash == snapshot.SnapshotHash))
                {
                    var answer = MessageBox.Show(dialog, SalesAssistant.Core.TextCatalog.Get("当前客户库已处理过这份备份。\n是：打开已有结果。\n否：预览并另存一份新客户库。\n取消：停止。"), SalesAssistant.Core.TextCatalog.Get("导入 ACT! 备份"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.No)
                    {
                        state.Text = SalesAssistant.Core.TextCatalog.Get("已取消，客户库没有改变。");
                        if (answer == MessageBoxResult.Yes) ShowActImportReports(dialog);
                        return;
                    }
                }
                state.Text = SalesAssistant.Core.TextCatalog.Get("正在准备导入预览…");
                plan = await Task.Run(() => ActImportService.Preview(snapshot, ActText.Decode, token));
                report.Text = ActReportText(plan.Report, plan.Contacts.Count, plan.Notes.Count, plan.History.Count, plan.Activities.Count);
                state.Text = SalesAssistant.Core.TextCatalog.Get(plan.CanWrite ? "预览已就绪。核对报告后，请选择新客户库位置。" : "部分记录需要处理，尚未建立客户库。");
            }
            catch (OperationCanceledException) { state.Text = SalesAssistant.Core.TextCatalog.Get("已取消，客户库没有改变。"); }
            catch (Exception ex)
            {
                state.Text = SalesAssistant.Core.TextCatalog.Get("备份无法读取，尚未建立客户库。");
                Dialogs.Error(dialog, ex);
            }
            finally { Busy(false); }
        });
        write = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("导入到新客户库…"), async () =>
        {
            var ready = plan!;
            var save = new SaveFileDialog
            {
                Title = SalesAssistant.Core.TextCatalog.Get("保存导入后的客户库"),
                Filter = SalesAssistant.Core.TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),
                FileName = Path.GetFileNameWithoutExtension(ready.Report.SourceName) + ".salesdb",
                DefaultExt = ".salesdb", AddExtension = true, OverwritePrompt = false
            };
            if (save.ShowDialog(dialog) != true) return;
            if (File.Exists(save.FileName)) { MessageBox.Show(dialog, SalesAssistant.Core.TextCatalog.Get("请选择新文件名，不会覆盖已有客户库。")); return; }
            Busy(true);
            var token = work!.Token;
            state.Text = SalesAssistant.Core.TextCatalog.Get("正在导入到新客户库…");
            try
            {
                var written = await Task.Run(() => ActImportService.Write(ready, save.FileName, token));
                target = written.TargetPath;
                plan = null;
                state.Text = SalesAssistant.Core.TextCatalog.Get("导入完成，原备份和之前的客户库已保留。");
            }
            catch (OperationCanceledException) { state.Text = SalesAssistant.Core.TextCatalog.Get("已取消，客户库没有改变。"); }
            catch (Exception ex)
            {
                state.Text = SalesAssistant.Core.TextCatalog.Get("导入失败，之前的客户库没有改变。");
                Dialogs.Error(dialog, ex);
            }
            finally { Busy(false); }
        });
        open = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("打开导入后的客户库"), () =>
        {
            if (!LeaveCurrent()) return;
            try
            {
                SwitchLibrary(target);
                dialog.Close();
                owner.Close();
            }
            catch (Exception ex) { Dialogs.Error(dialog, ex); }
        });
        cancel = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("取消"), () =>
        {
            state.Text = SalesAssistant.Core.TextCatalog.Get("正在取消，请等待清理完成…");
            work?.Cancel();
        });
        close = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("关闭"), dialog.Close);
        foreach (var button in new[] { choose, write, open, cancel, close }) actions.Children.Add(button);
        // While a read or write runs only Cancel is enabled, and closing waits for it to end.
        void Busy(bool running)
        {
            work = running ? new CancellationTokenSource() : null;
            choose.IsEnabled = close.IsEnabled = !running;
            cancel.IsEnabled = running;
            write.IsEnabled = !running && plan?.CanWrite == true;
            open.IsEnabled = !running && target.Length > 0;
        }
        dialog.Closing += (_, e) => e.Cancel = work != null;
        Busy(false);
        dialog.ShowDialog();
    }
    /// <summary>
    /// Lists the ACT! imports recorded in the open library, newest first; selecting one shows
    /// its report with the original ACT! records behind each item to review.
    /// </summary>
    void ShowActImportReports(Window owner)
    {
        var dialog = Dialogs.Shell(owner, SalesAssistant.Core.TextCatalog.Get("ACT! 导入报告"), 820, 640, out var form, out var actions);
        var path = LibraryPath;
        var list = new ListBox { Height = 160 };
        var preview = Dialogs.Text("", true);
        preview.IsReadOnly = true;
        preview.MinHeight = 300;
        try
        {
            foreach (var summary in ActImportService.ListReports(path))
                list.Items.Add(new ListBoxItem { Tag = summary.Id, Content = $"{summary.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  {summary.SourceName}  ·  {summary.ContactCount} {SalesAssistant.Core.TextCatalog.Get("位客户")}  ·  {SalesAssistant.Core.TextCatalog.Get("待核对项目")} {summary.IssueCount}" });
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); return; }
        if (list.Items.Count == 0) form.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("这个客户库中没有 ACT! 导入报告。") });
        form.Children.Add(list);
        form.Children.Add(preview);
        list.SelectionChanged += (_, _) =>
        {
            try
            {
                var report = (list.SelectedItem as ListBoxItem)?.Tag is string id ? ActImportService.GetReport(path, id) : null;
                if (report == null) { preview.Text = ""; return; }
                var sources = report.Issues.Where(i => i.SourceId.Length > 0).DistinctBy(i => (i.SourceKind, i.SourceId))
                    .SelectMany(i => ActImportService.GetSourceRecords(path, i.SourceKind, i.SourceId))
                    .Select(r => $"ACT {r.Kind} {r.Id}\n" + string.Join("\n", r.Fields.Select(f => $"  {f.Key}: {f.Value}")));
                preview.Text = ActReportText(report, report.ContactCount, report.NoteCount, report.HistoryCount, report.ActivityCount)
                    + "\n\n" + SalesAssistant.Core.TextCatalog.Get("来源记录") + ":\n" + string.Join("\n\n", sources);
            }
            catch (Exception ex) { Dialogs.Error(dialog, ex); }
        };
        actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("关闭"), dialog.Close));
        dialog.ShowDialog();
    }
    /// <summary>
    /// The text of an ACT! import report: what the backup held, what the library gets (the
    /// given counts, so a preview can pass its plan's), the activities set aside and the items
    /// to review.
    /// </summary>
    static string ActReportText(ActImportReport report, int contacts, int notes, int history, int activities)
    {
        string Counts(int c, int n, int h, int a) => $"{c} {SalesAssistant.Core.TextCatalog.Get("位客户")} · {SalesAssistant.Core.TextCatalog.Get("笔记")} {n} · {SalesAssistant.Core.TextCatalog.Get("沟通历史")} {h} · {SalesAssistant.Core.TextCatalog.Get("日程")} {a}";
        return string.Join("\n", new[]
        {
            $"{report.SourceName}  ·  {report.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
            "ACT!: " + Counts(report.SourceContactCount, report.SourceNoteCount, report.SourceHistoryCount, report.SourceActivityCount),
            "CRM: " + Counts(contacts, notes, history, activities),
            $"{SalesAssistant.Core.TextCatalog.Get("已归档的循环活动")}: {report.ArchivedActivityCount}  ·  {SalesAssistant.Core.TextCatalog.Get("保留待核对的活动")}: {report.ReviewActivityCount}  ·  {SalesAssistant.Core.TextCatalog.Get("已排除的活动")}: {report.ExcludedActivityCount}  ·  {SalesAssistant.Core.TextCatalog.Get("无客户归属")}: {report.UnassociatedActivityCount}",
            SalesAssistant.Core.TextCatalog.Get("循环活动保存在 Notes，不生成未来重复待办。"),
            "",
            SalesAssistant.Core.TextCatalog.Get("待核对项目") + ":",
            report.Issues.Count == 0 ? SalesAssistant.Core.TextCatalog.Get("未发现问题。") : string.Join("\n", report.Issues.Select(i => (i.Blocking ? "✖ " : "• ") + i.Message))
        });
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
        foreach (var pair in inputs) fields.Add(FieldLabel(pair.Key) + ": " + LicenseRuntime.DraftValue(pair.Value.Text));
        // Dates use RawText, the text as typed.
        foreach (var pair in dates) fields.Add(FieldLabel(pair.Key) + ": " + LicenseRuntime.DraftValue(pair.Value.RawText));
        foreach (var pair in sexes) fields.Add(FieldLabel(pair.Key) + ": " + LicenseRuntime.DraftValue(Convert.ToString(pair.Value.SelectedItem) ?? ""));
        fields.Add(SalesAssistant.Core.TextCatalog.Get("Assistant Service") + ": " + LicenseRuntime.DraftValue(string.Join(", ", draftCategories)));
        return string.Join(Environment.NewLine, fields);
    }
}
