/*
 * Handles the main window's list and contact navigation, file-number suggestions, the
 * duplicate-number dialog and the one-time wiring of preferences. Both navigation handlers first
 * call LeaveCurrent and stop when it returns false, then pick a target from the clicked button's
 * Tag and load it. The shared loading flag suppresses change handlers while code fills controls.
 * The auto-save timer and Ctrl+S both end in saving the current contact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    async void PageNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        // Offset of the final 50-row page, using integer division: 120 rows give 119 / 50 * 50 =
        // 100, and zero rows give -1 / 50 = 0, so the result is 0.
        var last = Math.Max(0, (lists.Current.TotalCount - 1) / 50 * 50);
        // Any tag other than first, last or previous, including a missing Tag, means next, clamped
        // to last: from offset 100 with last at 100 the offset stays 100.
        pageOffset = ((sender as Button)?.Tag as string) switch
        {
            "first" => 0,
            "last" => last,
            "previous" => Math.Max(0, pageOffset - 50),
            _ => Math.Min(last, pageOffset + 50)
        };
        ShowPanel(ListPanel);
        await LoadList();
    }
    void ContactNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        // LocateContact gives the current contact's 1-based position in the filtered query and the
        // visible total; an unsaved contact passes an empty id.
        var (visiblePosition, visibleTotal) = contacts.LocateContact(Query(), current?.ContactId ?? "");
        if (visibleTotal == 0) return;
        // A position of 0 (current contact not in view) gives -1 here, so next goes to index 0 and
        // previous stays at 0.
        var globalIndex = visiblePosition - 1;
        var target = ((sender as Button)?.Tag as string) switch
        {
            "first" => 0,
            "last" => visibleTotal - 1,
            "previous" => Math.Max(0, globalIndex - 1),
            _ => Math.Min(visibleTotal - 1, globalIndex + 1)
        };
        // If ContactIdAt returns null, nothing is opened.
        if (contacts.ContactIdAt(Query(), target) is { } id) OpenContact(id);
    }
    void SuggestClick(object sender, RoutedEventArgs e)
    {
        FileNumber.Text = SuggestedFileNumber.Text;
    }
    void SuggestedNumberChanged(object sender, TextChangedEventArgs e)
    {
        // Reacts only to the user editing the suggestion while a new, not-yet-stored contact
        // (empty ContactId) is open; text set by code during loading is ignored.
        if (loading || current == null || current.ContactId.Length > 0) return;
        suggestionEdited = true;
        FileNumber.Text = SuggestedFileNumber.Text;
        SetDirty(true);
    }
    /// <summary>
    /// Returns true only when the user picks "Save without a number" and SaveCurrent succeeds;
    /// every other button leaves saved false.
    /// </summary>
    bool ShowDuplicate(Contact existing)
    {
        var w = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("File No already exists"), 600, 350, out var stack, out var buttons);
        var saved = false;
        stack.Children.Add(new TextBlock
        {
            Text = SalesAssistant.Core.TextCatalog.Get("This number is already used by the customer below. Choose a different number, or save this customer without a number."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{existing.FileNo}  {existing.Field("Contact")}\n{existing.Field("Mobile")}",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 17
        });
        // When GetContact finds no live contact with that ID, the dialog offers the Recycle Bin
        // instead of opening the contact.
        if (contacts.GetContact(existing.ContactId) != null)
        {
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("View Contact"), () =>
            {
                if (MessageBox.Show(w, SalesAssistant.Core.TextCatalog.Get("Discard these changes and open the contact?"), SalesAssistant.Core.TextCatalog.Get("View Contact"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                w.Close();
                // The user has just agreed to discard the edits, so the dirty flag is cleared
                // before OpenContact.
                SetDirty(false);
                OpenContact(existing.ContactId);
            }));
        }
        else
        {
            stack.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("该档案号属于回收站中的客户，可前往恢复。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("回收站"), () =>
            {
                w.Close();
                ShowRecycleBin();
            }));
        }
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Save without a number"), () =>
        {
            w.Close();
            // Emptying the number removes the collision before saving again.
            FileNumber.Clear();
            saved = SaveCurrent(false);
        }));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Back to editing"), () => w.Close()));
        // ShowDialog blocks until a button closes the window, so saved is read only after the
        // user's choice.
        w.ShowDialog();
        return saved;
    }
    void InitializePreferences()
    {
        // Setting IsChecked while loading is true keeps AutoSaveChanged from writing the
        // preference back.
        loading = true;
        AutoSaveToggle.IsChecked = Preferences.Current.AutoSave;
        loading = false;
        autoSaveTimer.Tick += (_, _) =>
        {
            autoSaveTimer.Stop();
            // The timer is stopped on every tick, so it fires once per start; it saves only edited
            // contacts that already have an ID.
            if (dirty && current?.ContactId.Length > 0) SaveCurrent(true);
        };
        PreviewKeyDown += (_, e) =>
        {
            // Requires Control alone; Ctrl+Shift+S does not match, and Handled keeps the focused
            // control from also acting on the key.
            if (e.Key == System.Windows.Input.Key.S && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                SaveClick(this, new RoutedEventArgs());
            }
        };
        Localization.Apply(this);
        ApplyInterfaceMode();
        DeleteContactButton.ToolTip = SalesAssistant.Core.TextCatalog.Get("Delete Contact");
        System.Windows.Automation.AutomationProperties.SetName(DeleteContactButton, SalesAssistant.Core.TextCatalog.Get("Delete Contact"));
        FileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("A customer number helps distinguish people with the same name and find their records. You may change it or leave it blank.");
        ContactPosition.ToolTip = SalesAssistant.Core.TextCatalog.Get("Enter contact number and press Enter");
        SuggestedFileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("Edit the suggested File No. After saving, new contacts continue from this number.");
    }
    void AutoSaveChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the change made while loading and any event raised before the window is loaded.
        if (loading || !IsLoaded) return;
        Preferences.Current.AutoSave = AutoSaveToggle.IsChecked == true;
        try { Preferences.Save(); }
        catch (Exception ex) { Dialogs.Error(this, ex); }
        // Reapplies the unchanged dirty flag now that the auto-save preference has changed.
        SetDirty(dirty);
    }
    /// <summary>
    /// Profile fields outside the family grid, with their catalog labels.
    /// </summary>
    static readonly (string Key, string Label)[] ProfileFieldLabels =
    [
        ("HomePhone", "Home Phone"), ("BizPhone", "Work Phone"), ("Ext", "Extension"), ("Fax", "Fax"), ("Email2", "Other Email"),
        ("Address", "Address"), ("City", "City"), ("Province", "Province"), ("PostalCode", "Postal Code"),
        ("DriverLicence", "Driver Licence"), ("SpDriverLicence", "Spouse Driver Licence"), ("Memo", "Memo")
    ];
    /// <summary>
    /// Family grid columns: the member caption, then name, sex, English name, birthday, SIN, mobile,
    /// email and relationship.
    /// </summary>
    static readonly (string Label, double Width)[] FamilyColumns = [("", 100), ("Name", 170), ("Sex", 80), ("English Name", 120), ("Birthday", 130), ("SIN", 110), ("Mobile", 120), ("Email", 170), ("Relationship", 110)];
    /// <summary>
    /// Stored sex values by combo box index; the shown items are their translations.
    /// </summary>
    static readonly string[] SexValues = ["", "Male", "Female"];
    /// <summary>
    /// Builds the family grid (the primary contact, spouse, nine children, father and mother) and the
    /// other profile fields. Children after the third stay hidden until they hold a value or are added.
    /// </summary>
    void BuildFields()
    {
        DetailPanel.RowDefinitions[3].Height = new GridLength(preferredProfileHeight);
        FamilyArea.Children.Add(FamilyGrid(FamilyColumns.Select(c => (UIElement)new TextBlock { Text = c.Label, FontWeight = FontWeights.SemiBold }).ToArray()));
        AddFamilyRow("Primary contact", "Contact", "ContactSex", "Nickname", "DateOfBirth", "SIN", "Mobile", "Email", null);
        AddFamilyRow("Spouse", "SpouseName", "SpouseSex", "SpouseNickname", "SpouseDOB", "SpouseSIN", "SpouseMobile", "SpouseEmail", null);
        for (var n = 1; n <= 9; n++) AddFamilyRow("Child " + n, $"Child{n}", $"Child{n}Sex", $"Child{n}Nickname", $"Child{n}DOB", $"Child{n}SIN", null, null, $"Child{n}Relation");
        AddFamilyRow("Father", "Father", null, "FatherNickname", "FatherDOB", "FatherSIN", null, null, null);
        AddFamilyRow("Mother", "Mother", null, "MotherNickname", "MotherDOB", "MotherSIN", null, null, null);
        var more = new StackPanel { Orientation = Orientation.Horizontal };
        more.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Add Child"), () => ShowNextChild(false)));
        more.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Add Other"), () => ShowNextChild(true)));
        FamilyArea.Children.Add(more);
        foreach (var (key, label) in ProfileFieldLabels)
        {
            var field = new StackPanel { Width = key is "Memo" or "Address" ? 520 : 250, Margin = new Thickness(3) };
            Dialogs.Field(field, SalesAssistant.Core.TextCatalog.Get(label), Input(key, key == "Memo"));
            ProfileArea.Children.Add(field);
        }
    }
    static Grid FamilyGrid(UIElement?[] cells)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        for (var i = 0; i < FamilyColumns.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FamilyColumns[i].Width) });
            if (cells[i] is not { } cell) continue;
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }
    /// <summary>
    /// Keys come in column order, null where the member has no such field. Text boxes are also
    /// registered as "Family_" + key, so FindName finds them.
    /// </summary>
    void AddFamilyRow(string caption, params string?[] keys)
    {
        var name = new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get(caption), VerticalAlignment = VerticalAlignment.Center };
        var cells = new UIElement?[FamilyColumns.Length];
        cells[0] = name;
        for (var i = 0; i < keys.Length; i++)
        {
            if (keys[i] is not { } key) continue;
            FrameworkElement editor = i == 1 ? Sex(key) : i == 3 ? Date(key) : Input(key, false);
            AutomationProperties.SetName(editor, FieldLabel(key));
            if (editor is TextBox) RegisterName("Family_" + key, editor);
            editor.Margin = new Thickness(2, 0, 2, 0);
            cells[i + 1] = editor;
        }
        var row = FamilyGrid(cells);
        var child = ChildFields.Number(keys[0]!);
        if (child > 0) childCaptions[child] = name;
        if (child > 3) row.Visibility = Visibility.Collapsed;
        familyDates[keys[3]!] = dates[keys[3]!];
        familyRows.Add(((FrameworkElement)cells[1]!, (FrameworkElement)cells[4]!, row, name, keys.OfType<string>().ToArray()));
        FamilyArea.Children.Add(row);
    }
    TextBox Input(string key, bool multiline)
    {
        var box = Dialogs.Text("", multiline);
        box.TextChanged += FieldChanged;
        inputs[key] = box;
        return box;
    }
    ComboBox Sex(string key)
    {
        var box = new ComboBox { ItemsSource = new[] { "", SalesAssistant.Core.TextCatalog.Get("Male"), SalesAssistant.Core.TextCatalog.Get("Female") }, SelectedIndex = 0 };
        box.SelectionChanged += (_, _) => FieldChanged(box, null!);
        sexes[key] = box;
        return box;
    }
    ProfileDatePicker Date(string key)
    {
        var picker = new ProfileDatePicker();
        picker.ValueChanged += (_, _) => FieldChanged(picker, null!);
        dates[key] = picker;
        return picker;
    }
    /// <summary>
    /// Shows the first hidden child row; for another relative the relationship box takes the focus.
    /// </summary>
    void ShowNextChild(bool other)
    {
        var next = familyRows.FirstOrDefault(r => r.Container.Visibility != Visibility.Visible);
        if (next.Container is null) return;
        next.Container.Visibility = Visibility.Visible;
        (other ? inputs[next.Fields[0] + "Relation"] : next.Primary).Focus();
    }
    string FieldValue(string key) => inputs.TryGetValue(key, out var box) ? box.Text
        : dates.TryGetValue(key, out var date) ? date.RawText
        : sexes.TryGetValue(key, out var sex) ? SexValues[Math.Max(0, sex.SelectedIndex)] : "";
    /// <summary>
    /// Called under the loading flag. Hidden extra children stay hidden unless the contact has values
    /// for them.
    /// </summary>
    void FillFields(Contact contact)
    {
        foreach (var (key, box) in inputs) box.Text = contact.Field(key);
        foreach (var (key, picker) in dates) picker.RawText = contact.Field(key);
        foreach (var (key, box) in sexes) box.SelectedIndex = Math.Max(0, Array.IndexOf(SexValues, contact.Field(key)));
        foreach (var row in familyRows) if (ChildFields.Number(row.Fields[0]) > 3) row.Container.Visibility = Visibility.Collapsed;
        RefreshFamilyVisibility();
    }
    /// <summary>
    /// Starts from the stored fields, so values without an editor survive a save; empty values are
    /// left out.
    /// </summary>
    Dictionary<string, string> ReadFields()
    {
        foreach (var picker in dates.Values) picker.Commit();
        var fields = new Dictionary<string, string>(current?.Fields ?? []);
        foreach (var key in inputs.Keys.Concat(dates.Keys).Concat(sexes.Keys)) fields[key] = FieldValue(key);
        return fields.Where(p => p.Value.Length > 0).ToDictionary();
    }
    /// <summary>
    /// Shows every family row that holds a value and names each child row by its relationship.
    /// </summary>
    void RefreshFamilyVisibility()
    {
        foreach (var row in familyRows)
            if (row.Fields.Any(key => FieldValue(key).Length > 0)) row.Container.Visibility = Visibility.Visible;
        foreach (var (number, caption) in childCaptions) caption.Text = ChildFields.Label(number, inputs[$"Child{number}Relation"].Text);
    }
    /// <summary>
    /// Builds a "person / field" label. A positive child number takes priority; otherwise a Spouse,
    /// Father or Mother prefix is used. Other keys use their profile label, or the key itself.
    /// </summary>
    static string FieldLabel(string key)
    {
        int n = ChildFields.Number(key);
        string p = n > 0 ? "Child " + n : key.StartsWith("Spouse", StringComparison.Ordinal) ? "Spouse" : key.StartsWith("Father", StringComparison.Ordinal) ? "Father" : key.StartsWith("Mother", StringComparison.Ordinal) ? "Mother" : "";
        if (p.Length > 0)
        {
            // For a child key the prefix length is "Child" plus the digits of n, so "Child12DOB"
            // with n = 12 skips 7 characters and leaves "DOB". A bare prefix such as "Father"
            // leaves an empty suffix, which maps to "Name".
            string suffix = n > 0 ? key[("Child".Length + n.ToString(System.Globalization.CultureInfo.InvariantCulture).Length)..] : key[p.Length..];
            string field = suffix switch
            {
                "DOB" => "Birthday",
                "Sex" => "Sex",
                "Nickname" => "English Name",
                "Relation" => "Relationship",
                "SIN" => "SIN", "Mobile" => "Mobile", "Email" => "Email", _ => "Name"
            };
            return SalesAssistant.Core.TextCatalog.Get(p) + " / " + SalesAssistant.Core.TextCatalog.Get(field);
        }
        return key switch
        {
            "DateOfBirth" => SalesAssistant.Core.TextCatalog.Get("Primary contact") + " / " + SalesAssistant.Core.TextCatalog.Get("Birthday"),
            "Mobile" => SalesAssistant.Core.TextCatalog.Get("Mobile"),
            "Contact" => SalesAssistant.Core.TextCatalog.Get("Name"),
            "ContactSex" => SalesAssistant.Core.TextCatalog.Get("Primary contact sex"),
            "Nickname" => SalesAssistant.Core.TextCatalog.Get("Nickname / English Name"),
            "Email" => SalesAssistant.Core.TextCatalog.Get("Contact email"),
            _ => SalesAssistant.Core.TextCatalog.Get(ProfileFieldLabels.FirstOrDefault(f => f.Key == key).Label ?? key)
        };
    }
    /// <summary>
    /// Adds one row per due meeting, each a DockPanel tagged with the contact id, so rows of deleted
    /// contacts can be found and removed; the window closes when its last row goes.
    /// </summary>
    void ShowReminders(List<Meeting> due)
    {
        EnsureReminderWindow();
        var names = contacts.GetContactNames(due.Select(m => m.ContactId));
        foreach (var meeting in due)
        {
            var row = new DockPanel { Tag = meeting.ContactId, Margin = new Thickness(0, 4, 0, 4) };
            void Remove()
            {
                reminderItems?.Children.Remove(row);
                if (reminderItems?.Children.OfType<DockPanel>().Any() == false) reminderWindow?.Close();
            }
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Open Contact"), () => { if (OpenContact(meeting.ContactId)) Activate(); }));
            actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Complete"), () => { Complete(meeting); Remove(); }));
            row.Children.Add(actions);
            var text = new TextBlock { Text = meeting.DisplayTime + "  " + names.GetValueOrDefault(meeting.ContactId, "") + "\n" + meeting.Subject, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            // Names and subjects are user text, kept out of Localization.
            Localization.Skip(text);
            row.Children.Add(text);
            reminderItems.Children.Add(row);
        }
    }
    /// <summary>
    /// Opens the modeless reminder window once; closing it clears both fields, so the next reminder
    /// opens a new one.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(reminderWindow), nameof(reminderItems))]
    void EnsureReminderWindow()
    {
        if (reminderWindow != null && reminderItems != null) return;
        var window = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("Reminders"), 620, 460, out var form, out var actions);
        form.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("以下任务已到期，包含关闭软件期间错过的安排。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var items = new StackPanel();
        form.Children.Add(items);
        actions.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Later"), window.Close));
        window.Closed += (_, _) => { if (ReferenceEquals(reminderWindow, window)) { reminderWindow = null; reminderItems = null; } };
        reminderWindow = window;
        reminderItems = items;
        window.Show();
    }
}
