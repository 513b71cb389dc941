/*
 * Covers the main window's language switching, data-location and backup dialogs, help documents,
 * recycle bin, contact deletion, on-screen window fitting and database switching. Deleting
 * contacts goes through LeaveCurrent, then RecycleBinStore capture, a confirmation and a move to
 * trash, and ends in RefreshAfterContactChange; the recycle bin window gets the same method as its
 * callback. Window messages and window events all go through QueueScreenAdjustment into
 * FitToScreen. The screenAdjusting and screenAdjustmentPending flags stop that path from
 * re-entering or queuing twice. Switching databases runs a file picker, two confirmation dialogs
 * and LeaveCurrent, in that order, before SwitchLibraryCore.
 */
using System.Collections.Generic;
using System.Linq;

namespace SalesAssistant.Desktop;
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Stores the language preference first, then re-translates every visible surface while keeping
    /// the user's selections and scroll position.
    /// </summary>
    public void ChangeLanguage(string language)
    {
        // Any value other than "zh" becomes "en", so "fr" or null both give English.
        var newLanguage = language == "zh" ? "zh" : "en";
        var oldLanguage = Preferences.Current.Language;
        Preferences.Current.Language = newLanguage;
        // The preference is saved before anything visible changes; if Save throws, the in-memory
        // language is put back and the exception rethrown, so the catalog and the UI stay on the
        // old language.
        try { Preferences.Save(); } catch { Preferences.Current.Language = oldLanguage; throw; }
        SalesAssistant.Core.TextCatalog.Language = newLanguage;
        // loading stays true for the whole refresh, and the finally block resets it even if a step
        // throws.
        loading = true;
        try
        {
            Localization.Skip(ContactHeading);
            Localization.Apply(this);
            UpdateContactMenu();
            recycleWindow?.RefreshLanguage();
            DeleteContactButton.ToolTip = SalesAssistant.Core.TextCatalog.Get("Delete Contact");
            System.Windows.Automation.AutomationProperties.SetName(DeleteContactButton, SalesAssistant.Core.TextCatalog.Get("Delete Contact"));
            FileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("A customer number helps distinguish people with the same name and find their records. You may change it or leave it blank.");
            SuggestedFileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("Edit the suggested File No. After saving, new contacts continue from this number.");
            ContactPosition.ToolTip = SalesAssistant.Core.TextCatalog.Get("Enter contact number and press Enter");
            // Each hint box keeps its catalog key in Tag, which is replaced here with the
            // translated text for the new language.
            foreach (var box in inputs.Values.Concat(new System.Windows.Controls.TextBox[] { FindName("Family_Nickname") as System.Windows.Controls.TextBox, FindName("Family_SpouseNickname") as System.Windows.Controls.TextBox }.OfType<System.Windows.Controls.TextBox>()))
                if (box.Tag is string key) box.Tag = SalesAssistant.Core.TextCatalog.Get(key);
            // Replacing ItemsSource clears the selection, so the index is saved and put back;
            // index 0 is the blank entry, 1 and 2 the two sexes.
            foreach (var box in sexes.Values) { var index = box.SelectedIndex; box.ItemsSource = new string[] { "", SalesAssistant.Core.TextCatalog.Get("Male"), SalesAssistant.Core.TextCatalog.Get("Female") }; box.SelectedIndex = index; }
            // The category filter is rebuilt with a translated "All Categories" entry (empty Id)
            // at the front, and the old choice is found again by Id because the Category objects
            // are new.
            var category = (FilterCategory.SelectedItem as SalesAssistant.Core.Category)?.Id;
            FilterCategory.ItemsSource = contacts.ListCategories().Prepend(new SalesAssistant.Core.Category("", SalesAssistant.Core.TextCatalog.Get("All Categories"))).ToList();
            FilterCategory.SelectedItem = FilterCategory.Items.Cast<SalesAssistant.Core.Category>().FirstOrDefault(c => c.Id == category);
            RefreshFamilyVisibility();
            ListCount.Text = $"{lists.Current.TotalCount} {SalesAssistant.Core.TextCatalog.Get("contacts")}";
            InitializeContactFilters();
            // The selected row and scroll offset are captured before RefreshRecords replaces the
            // rows.
            var selected = (RecordsGrid.SelectedItem as PreviewRow)?.Value;
            var offset = FindVisual<System.Windows.Controls.ScrollViewer>(RecordsGrid)?.VerticalOffset ?? 0;
            RefreshRecords();
            // The rows are new objects, so the old selection is matched by type and Id, either a
            // journal summary or a meeting.
            if (selected != null) RecordsGrid.SelectedItem = RecordsGrid.Items.Cast<PreviewRow>().FirstOrDefault(r => (r.Value is SalesAssistant.Core.JournalSummary journal && selected is SalesAssistant.Core.JournalSummary selectedJournal && journal.Id == selectedJournal.Id) || (r.Value is SalesAssistant.Core.Meeting meeting && selected is SalesAssistant.Core.Meeting selectedMeeting && meeting.Id == selectedMeeting.Id));
            // The scroll is restored later through the dispatcher, after the grid has laid out its
            // new rows.
            Dispatcher.BeginInvoke(() => FindVisual<System.Windows.Controls.ScrollViewer>(RecordsGrid)?.ScrollToVerticalOffset(offset));
            calendar?.RefreshLanguage();
            if (reminderWindow != null) Localization.Apply(reminderWindow);
            // License text is refreshed only while a license session exists.
            if (LicenseRuntime.Session != null) { var value = LicenseRuntime.SafeCheck(); UpdateLicenseDisplay(value); RefreshTrialReminder(value); }
            // Unsaved changes win; no open contact shows nothing; an open contact with an empty
            // ContactId shows "Not saved yet"; otherwise "Saved".
            SaveState.Text = SalesAssistant.Core.TextCatalog.Get(dirty ? "Unsaved changes" : current == null ? "" : current.ContactId.Length == 0 ? "Not saved yet" : "Saved");
        }
        finally { loading = false; }
    }
    /// <summary>
    /// Builds a modal dialog showing the data file path and the last recorded backup time, with
    /// buttons to open the folder, back up, or read the network-blocking guide.
    /// </summary>
    void YourDataClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var window = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("Your Data"), 650, 440, out var panel, out var buttons);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("This is an offline, local application. Customer records are saved in the file you choose. The application does not upload customer records to us."), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 17 });
        Dialogs.Field(panel, SalesAssistant.Core.TextCatalog.Get("Data location"), new System.Windows.Controls.TextBox { Text = LibraryPath, IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap });
        // Backup times are keyed by full path, so a relative and an absolute form of the same file
        // find the same entry; a missing entry gives the default value, shown as no backup.
        var last = Preferences.Current.Backups.GetValueOrDefault(System.IO.Path.GetFullPath(LibraryPath));
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = last == default ? SalesAssistant.Core.TextCatalog.Get("No backup recorded") : SalesAssistant.Core.TextCatalog.Get("Last backup: ") + last.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Margin = new System.Windows.Thickness(0, 12, 0, 0) });
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Open Database Folder"), () => OpenLocal(System.IO.Path.GetDirectoryName(LibraryPath)!)));
        // The dialog closes first, and the backup runs only if LeaveCurrent allows leaving the
        // current contact.
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Back Up Now"), () => { window.Close(); if (LeaveCurrent()) BackUpLibrary(this); }));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Block network access guide"), () => OpenDocument("禁止软件联网教程.md")));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Close"), () => window.Close()));
        window.ShowDialog();
    }
    /// <summary>
    /// Searches a docs folder in the program directory and then in each parent up to the drive
    /// root, preferring an .html file with the same name over the given file; for example, from
    /// C:\app\bin it checks C:\app\bin\docs, then C:\app\docs, then C:\docs.
    /// </summary>
    void OpenDocument(string file)
    {
        for (var directory = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var path = System.IO.Path.Combine(directory.FullName, "docs", file);
            var html = System.IO.Path.ChangeExtension(path, ".html");
            if (System.IO.File.Exists(html)) { OpenLocal(html); return; }
            if (System.IO.File.Exists(path)) { OpenLocal(path); return; }
        }
        // Reached only when no folder on the way up holds either file.
        Status(SalesAssistant.Core.TextCatalog.Get("Document not found."));
    }
    /// <summary>
    /// Shell execution opens a file with its associated program and a folder in the file browser;
    /// any failure is shown in an error dialog instead of being thrown.
    /// </summary>
    void OpenLocal(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception failure) { Dialogs.Error(this, failure); }
    }
    /// <summary>
    /// The recycle bin opens only after LeaveCurrent agrees to leave the current contact.
    /// </summary>
    void RecycleBinClick(object sender, System.Windows.RoutedEventArgs e)
    { if (LeaveCurrent()) ShowRecycleBin(); }

    /// <summary>
    /// Keeps one recycle bin window at most: a second request brings the open one forward, and
    /// Closed clears the field so the next request creates a new one.
    /// </summary>
    void ShowRecycleBin()
    {
        if (recycleWindow != null) { recycleWindow.Activate(); return; }
        try
        {
            recycleWindow = new RecycleBinWindow(this, contacts, RefreshAfterContactChange);
            recycleWindow.Closed += (_, _) => recycleWindow = null;
            recycleWindow.Show();
        }
        catch (System.Exception failure) { Dialogs.Error(this, failure); }
    }

    /// <summary>
    /// Open and meeting actions need exactly one selected contact; delete needs at least one, and
    /// its header key changes when more than one is selected.
    /// </summary>
    void UpdateContactMenu()
    {
        var count = ListGrid.SelectedItems.Count;
        OpenContactMenu.IsEnabled = ListMeetingMenu.IsEnabled = count == 1;
        DeleteContactsMenu.IsEnabled = count > 0;
        DeleteContactsMenu.Header = SalesAssistant.Core.TextCatalog.Get(count > 1 ? "（删除所选客户）" : "（删除客户）");
    }

    void ContactMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        UpdateContactMenu();
        // Marking the event handled stops the context menu from opening when nothing is selected.
        if (ListGrid.SelectedItems.Count == 0) e.Handled = true;
    }

    /// <summary>
    /// A right-click on a contact outside the current selection replaces the selection with it, but
    /// one inside a multi-selection keeps it, so delete acts on all of them; null clears
    /// everything.
    /// </summary>
    void SelectContextContact(object? item)
    {
        if (item == null) { ListGrid.UnselectAll(); return; }
        if (!ListGrid.SelectedItems.Contains(item)) { ListGrid.UnselectAll(); ListGrid.SelectedItems.Add(item); }
        UpdateContactMenu();
    }

    void DeleteSelectedContactsClick(object sender, System.Windows.RoutedEventArgs e)
        => DeleteContacts(ListGrid.SelectedItems.Cast<SalesAssistant.Core.ContactSummary>().Select(c => c.ContactId).ToList());

    void DeleteCurrentContactClick(object sender, System.Windows.RoutedEventArgs e)
    { var id = current?.ContactId; if (!string.IsNullOrEmpty(id)) DeleteContacts([id]); }

    /// <summary>
    /// Moves contacts to the recycle bin after confirmation; an empty list or a refused
    /// LeaveCurrent does nothing.
    /// </summary>
    void DeleteContacts(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0 || !LeaveCurrent()) return;
        try
        {
            var trash = new SalesAssistant.Core.RecycleBinStore(contacts);
            // Targets are captured before the confirmation so the dialog can list them; cancelling
            // leaves every contact untouched.
            var targets = trash.Capture(ids, false);
            if (!ContactDeleteDialog.Confirm(this, targets, false)) return;
            trash.MoveToTrash(targets, System.DateTimeOffset.Now);
            // An open recycle bin window is closed because its list no longer matches the trash.
            recycleWindow?.Close();
            RefreshAfterContactChange();
        }
        catch (System.Exception failure) { Dialogs.Error(this, failure); }
    }

    /// <summary>
    /// Runs after any delete or restore; it is async void, so every failure is caught here and
    /// shown in a dialog.
    /// </summary>
    async void RefreshAfterContactChange()
    {
        try
        {
            var currentId = current?.ContactId;
            // The open contact is cleared only if it no longer exists in the store, which drops
            // its detail view, dirty flag and pending creation.
            if (!string.IsNullOrEmpty(currentId) && contacts.GetContact(currentId) == null)
            {
                current = null;
                SetDirty(false);
                ClearPendingCreation();
                DeleteContactButton.IsEnabled = false;
                RecordsGrid.ItemsSource = null;
                ContactHeading.Text = SalesAssistant.Core.TextCatalog.Get("Detail View");
            }
            ListGrid.UnselectAll();
            lists.Current.SelectedContactId = "";
            RefreshCalendar();
            if (reminderItems != null)
            {
                // Reminder rows carry a contact id in Tag; rows whose contact is gone are removed,
                // and the reminder window closes once no rows remain.
                var active = contacts.GetContactNames(reminderItems.Children.OfType<System.Windows.Controls.DockPanel>().Select(row => row.Tag).OfType<string>());
                foreach (var row in reminderItems.Children.OfType<System.Windows.Controls.DockPanel>().Where(row => row.Tag is string id && !active.ContainsKey(id)).ToList())
                    reminderItems.Children.Remove(row);
                if (!reminderItems.Children.OfType<System.Windows.Controls.DockPanel>().Any()) reminderWindow?.Close();
            }
            var total = contacts.CountContacts(Query());
            // Keeps the page offset on a page that still exists, with 50 contacts per page: 120
            // contacts gives (119 / 50) * 50 = 100, and 0 contacts gives 0.
            pageOffset = System.Math.Min(pageOffset, System.Math.Max(0, (total - 1) / 50 * 50));
            lists = NewLists();
            ShowPanel(ListPanel);
            await LoadList();
            Status(SalesAssistant.Core.TextCatalog.Get("客户列表已更新。"));
        }
        catch (System.Exception failure) { Dialogs.Error(this, failure); }
    }
    /// <summary>
    /// Keeps the designed minimum size so FitToScreen can lower it on small screens without ever
    /// going above it. Manual startup placement leaves positioning to FitToScreen.
    /// </summary>
    void InitializeScreenBounds()
    {
        screenMinimumWidth = MinWidth;
        screenMinimumHeight = MinHeight;
        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        // The window handle first exists here, so the message hook is attached and the window is
        // centered on the monitor under the cursor.
        SourceInitialized += (_, _) =>
        {
            screenSource = System.Windows.Interop.HwndSource.FromHwnd(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            screenSource?.AddHook(ScreenMessage);
            FitToScreen(center: true, useCursor: true);
        };
        Loaded += (_, _) => FitToScreen(true);
        // Returning to the normal state can leave the window off screen, so an adjustment is
        // queued.
        StateChanged += (_, _) =>
        {
            if (WindowState == System.Windows.WindowState.Normal) QueueScreenAdjustment();
        };
        // The hook is removed only while the source is still alive.
        Closed += (_, _) =>
        {
            if (screenSource is { IsDisposed: false })
                screenSource.RemoveHook(ScreenMessage);
            screenSource = null;
        };
    }

    /// <summary>
    /// Settings, display and DPI change messages queue an adjustment; the message is never marked
    /// handled and zero is returned, so normal processing goes on.
    /// </summary>
    System.IntPtr ScreenMessage(System.IntPtr hwnd, int message, System.IntPtr wParam,
        System.IntPtr lParam, ref bool handled)
    {
        const int SettingChange = 0x001a, DisplayChange = 0x007e, DpiChanged = 0x02e0;
        if (message == SettingChange || message == DisplayChange || message == DpiChanged)
            QueueScreenAdjustment();
        return System.IntPtr.Zero;
    }

    /// <summary>
    /// Merges bursts of requests into a single fit at idle priority, and skips while a fit is
    /// running or the window is closed.
    /// </summary>
    void QueueScreenAdjustment()
    {
        if (closed || screenAdjusting || screenAdjustmentPending) return;
        screenAdjustmentPending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            screenAdjustmentPending = false;
            if (!closed) FitToScreen(false);
        });
    }

    /// <summary>
    /// Moves and resizes a normal-state window to lie within its monitor's work area, less padding;
    /// a missing handle, window rect or monitor info, or an empty work area, leaves it unchanged.
    /// </summary>
    void FitToScreen(bool center, bool useCursor = false)
    {
        if (screenAdjusting || WindowState != System.Windows.WindowState.Normal) return;
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == System.IntPtr.Zero ||
            !GetScreenWindowRect(handle, out var current)) return;
        var monitor = useCursor && GetScreenCursorPos(out var cursor)
            ? ScreenMonitorFromPoint(cursor, 2)
            : ScreenMonitorFromWindow(handle, 2);
        var information = new ScreenMonitorInfo
        {
            Size = System.Runtime.InteropServices.Marshal.SizeOf<ScreenMonitorInfo>()
        };
        if (!GetScreenMonitorInfo(monitor, ref information) ||
            information.Work.Right <= information.Work.Left ||
            information.Work.Bottom <= information.Work.Top) return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Padding is 12 device-independent pixels scaled to device pixels: at 150% it is 18.
        var padding = System.Math.Ceiling(
            12 * System.Math.Max(dpi.DpiScaleX, dpi.DpiScaleY));
        var bounds = FitWindowBounds(
            current.Value,
            information.Work.Value,
            center,
            padding);

        // screenAdjusting makes QueueScreenAdjustment ignore the changes this method causes, and
        // finally clears it even if a step throws.
        screenAdjusting = true;
        try
        {
            // The minimum size is converted from work-area device pixels to device-independent
            // units and never exceeds the designed minimum: a 1280-pixel-wide area at 1.5 scale
            // with padding 18 gives (1280 - 36) / 1.5 ≈ 829.
            MinWidth = System.Math.Min(screenMinimumWidth,
                System.Math.Max(1, (information.Work.Right - information.Work.Left - 2 * padding) / dpi.DpiScaleX));
            MinHeight = System.Math.Min(screenMinimumHeight,
                System.Math.Max(1, (information.Work.Bottom - information.Work.Top - 2 * padding) / dpi.DpiScaleY));
            // The window is moved only when the bounds differ; size is floored so rounding cannot
            // push it past the available area.
            if (bounds != current.Value)
                SetScreenWindowPos(handle, 0, (int)System.Math.Round(bounds.X),
                    (int)System.Math.Round(bounds.Y), (int)System.Math.Floor(bounds.Width),
                    (int)System.Math.Floor(bounds.Height), 0x0010 | 0x0004);
        }
        finally { screenAdjusting = false; }
    }

    /// <summary>
    /// Stores edges, not a size: Value computes width and height as differences, so Left 10 and
    /// Right 110 give a width of 100.
    /// </summary>
    private struct ScreenRect { public int Left, Top, Right, Bottom; public readonly System.Windows.Rect Value => new(Left, Top, Right - Left, Bottom - Top); }
    private struct ScreenPoint { public int X; public int Y; }
    private struct ScreenMonitorInfo
    {
        public int Size; public ScreenRect Monitor; public ScreenRect Work; public uint Flags;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool GetScreenWindowRect(System.IntPtr window, out ScreenRect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    static extern bool GetScreenCursorPos(out ScreenPoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    static extern System.IntPtr ScreenMonitorFromPoint(ScreenPoint point, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    static extern System.IntPtr ScreenMonitorFromWindow(System.IntPtr window, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    static extern bool GetScreenMonitorInfo(System.IntPtr monitor, ref ScreenMonitorInfo information);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    static extern bool SetScreenWindowPos(System.IntPtr window, System.IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Pure geometry: shrinks the window to fit the padded work area, then either centers it or
    /// slides it inside.
    /// </summary>
    static System.Windows.Rect FitWindowBounds(System.Windows.Rect bounds,
        System.Windows.Rect work, bool center, double padding)
    {
        // Padding is capped so the padded area stays at least 1 unit wide and tall; a 20 by 10
        // area allows at most (10 - 1) / 2 = 4.5.
        padding = System.Math.Max(0, System.Math.Min(padding,
            (System.Math.Min(work.Width, work.Height) - 1) / 2));
        var available = new System.Windows.Rect(work.Left + padding, work.Top + padding,
            work.Width - 2 * padding, work.Height - 2 * padding);
        // Since the size is at most the available size, the position clamps below always have a
        // minimum no larger than their maximum.
        var width = System.Math.Clamp(bounds.Width, 1, available.Width);
        var height = System.Math.Clamp(bounds.Height, 1, available.Height);
        // Example without centering: work area 0,0,1920,1040 with padding 12 and a 400-wide window
        // at x 1800 gives x = Clamp(1800, 12, 1908 - 400) = 1508.
        return new System.Windows.Rect(
            center ? available.Left + (available.Width - width) / 2
                : System.Math.Clamp(bounds.Left, available.Left, available.Right - width),
            center ? available.Top + (available.Height - height) / 2
                : System.Math.Clamp(bounds.Top, available.Top, available.Bottom - height),
            width, height);
    }

    /// <summary>
    /// Builds a modal dialog offering either a save into the current database or a copy to a chosen
    /// place.
    /// </summary>
    void SaveBackupClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var window = Dialogs.Shell(
            this,
            SalesAssistant.Core.TextCatalog.Get("Database Backup"),
            570,
            370,
            out var panel,
            out var buttons);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = SalesAssistant.Core.TextCatalog.Get(
                "Save your latest changes, or keep a separate copy."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        });
        var feedback = new System.Windows.Controls.TextBlock
        {
            Name = "DataSaveFeedback",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.DarkGreen,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(4, 16, 4, 0)
        };
        // The feedback line holds a timestamp, so it is kept out of Localization.
        Localization.Skip(feedback);

        var save = Dialogs.Button(
            SalesAssistant.Core.TextCatalog.Get("Save current data"),
            () =>
            {
                // The saved time shows only after the save succeeds; a failed save leaves the
                // feedback as it was.
                if (!SaveDataBeforeBackup()) return;
                feedback.Text = SalesAssistant.Core.TextCatalog.Get("Saved at ") +
                    System.DateTime.Now.ToString("HH:mm:ss");
                Status(feedback.Text);
                feedback.BringIntoView();
            });
        save.Name = "SaveDataNow";
        save.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        panel.Children.Add(save);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = SalesAssistant.Core.TextCatalog.Get(
                "Save changes to the database you are using. No extra copy is created."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(12, 0, 12, 12)
        });

        var backup = Dialogs.Button(
            SalesAssistant.Core.TextCatalog.Get("Back up to another location…"),
            () => BackUpLibrary(window));
        backup.Name = "BackupElsewhere";
        backup.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        panel.Children.Add(backup);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = SalesAssistant.Core.TextCatalog.Get(
                "Keep a copy on a USB drive, external drive, or a folder you choose."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(12, 0, 12, 0)
        });
        panel.Children.Add(feedback);
        window.ShowDialog();
    }

    /// <summary>
    /// Saves the open contact when it has changes or already has an id; an untouched new contact is
    /// skipped, and a failed save returns false without the status message.
    /// </summary>
    bool SaveDataBeforeBackup()
    {
        if (current != null && (dirty || current.ContactId.Length > 0) && !SaveCurrent(false))
            return false;
        Status(SalesAssistant.Core.TextCatalog.Get("All changes are saved."));
        return true;
    }

    /// <summary>
    /// Two dialogs in a row; the short-circuit &amp;&amp; shows the final one only after the first
    /// is approved.
    /// </summary>
    bool ConfirmDatabaseSwitch(System.Windows.Window owner, string path)
    {
        bool Confirm(bool final)
        {
            var approved = false;
            var window = Dialogs.Shell(
                owner,
                SalesAssistant.Core.TextCatalog.Get(final
                    ? "Confirm database switch"
                    : "Switch to another database?"),
                650,
                430,
                out var panel,
                out var buttons);
            window.Name = final ? "FinalDatabaseSwitchConfirmation" : "DatabaseSwitchWarning";
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = SalesAssistant.Core.TextCatalog.Get(final
                    ? "Switch now? You will be working in the selected database."
                    : "You are about to switch to a different database."),
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.DarkRed,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            // The two file paths are not catalog text, so they are kept out of Localization.
            var paths = new System.Windows.Controls.TextBlock
            {
                Text = SalesAssistant.Core.TextCatalog.Get("Current database") + ":\n" + LibraryPath +
                    "\n\n" + SalesAssistant.Core.TextCatalog.Get("Selected database") + ":\n" + path,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 12, 0, 12)
            };
            Localization.Skip(paths);
            panel.Children.Add(paths);
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = SalesAssistant.Core.TextCatalog.Get("Customers and appointments that are not in the selected database will no longer appear here. Your original database stays in its current location; nothing is deleted or merged. To combine both sets of records, cancel and use Merge Databases instead."),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            var cancel = Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Cancel"), () => window.Close());
            cancel.IsCancel = true;
            // Cancel is both the default and the cancel button, so Enter and Escape both decline;
            // only the proceed button sets approved, and closing the window returns false.
            cancel.IsDefault = true;
            buttons.Children.Add(cancel);
            var proceed = Dialogs.Button(
                SalesAssistant.Core.TextCatalog.Get(final ? "Confirm switch" : "Continue…"),
                () => { approved = true; window.Close(); });
            proceed.Name = "ProceedDatabaseSwitch";
            proceed.Foreground = System.Windows.Media.Brushes.DarkRed;
            buttons.Children.Add(proceed);
            window.ShowDialog();
            return approved;
        }
        return Confirm(false) && Confirm(true);
    }

    /// <summary>
    /// Lets the user pick another database file and switches to it after the confirmations.
    /// </summary>
    void ChooseDatabaseToSwitch(System.Windows.Window owner)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = SalesAssistant.Core.TextCatalog.Get("Switch database…"),
            Filter = SalesAssistant.Core.TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*")
        };
        if (picker.ShowDialog(owner) != true) return;
        // Full paths are compared case-insensitively, so another spelling of the open file is
        // caught here.
        if (string.Equals(System.IO.Path.GetFullPath(picker.FileName),
            System.IO.Path.GetFullPath(LibraryPath), System.StringComparison.OrdinalIgnoreCase))
        {
            Status(SalesAssistant.Core.TextCatalog.Get("This database is already open."));
            return;
        }
        // Confirmation comes before LeaveCurrent, so declining never leaves or saves the current
        // contact.
        if (!ConfirmDatabaseSwitch(owner, picker.FileName) || !LeaveCurrent()) return;
        try
        {
            // Reminders are not started by the switch itself; the finally block below starts them
            // once the message has been shown.
            SwitchLibraryCore(picker.FileName, startReminders: false);
            owner.Close();
            try
            {
                // The finally block restarts reminders for the new database even if the message
                // box throws.
                System.Windows.MessageBox.Show(this, SalesAssistant.Core.TextCatalog.Get(
                        "Database switched. You are now viewing customers and appointments from:") +
                        "\n" + LibraryPath + "\n\n" +
                        SalesAssistant.Core.TextCatalog.Get(
                            "Your original database has been kept. No records were merged or deleted."),
                    SalesAssistant.Core.TextCatalog.Get("Database switched"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            finally { StartReminders(); }
        }
        catch (System.Exception failure) { Dialogs.Error(owner.IsVisible ? owner : this, failure); }
    }
}
