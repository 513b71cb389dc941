/*
 * Connects licence state to the main window and hosts typed contact-position entry and the
 * Settings dialog. Licence code calls SuspendForLicense to stop auto-save and reminders and
 * ResumeAfterLicense to restart them, while RefreshTrialReminder keeps a single tagged trial line
 * in the reminder window in step with the licence evaluation. The position box shows the current
 * contact's 1-based place in the filtered list and jumps to a typed number. SettingsClick builds a
 * modal tabbed window whose controls apply each change at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    public void UpdateLicenseDisplay(LicenseEvaluation value)
    {
        // The badge is visible only for Kind "Trial", but its text and tooltip are always updated.
        TrialBadge.Visibility = value.Kind == "Trial" ? Visibility.Visible : Visibility.Collapsed;
        TrialBadge.Text = LicenseText.Badge(value);
        TrialBadge.ToolTip = LicenseText.Status(value);
    }
    public void SuspendForLicense()
    {
        autoSaveTimer.Stop();
        StopReminders();
    }
    public void ResumeAfterLicense()
    {
        // A closed window restarts nothing.
        if (closed) return;
        // Activation can come from the License window during startup, before this
        // window has restored the persisted dirty state or been shown. Use the
        // current evidence rather than relying on the startup call order.
        if (dirty && Preferences.Current.AutoSave && current?.ContactId.Length > 0)
            autoSaveTimer.Start();
        // Reminders start only once the window is loaded.
        if (IsLoaded) StartReminders();
    }
    public void RefreshTrialReminder(LicenseEvaluation value)
    {
        // The trial line is found by its Tag matching trialReminderTag; existing is null when no
        // reminder list exists yet.
        var existing = reminderItems?.Children.OfType<TextBlock>().FirstOrDefault(x => x.Tag == trialReminderTag);
        if (value.Kind != "Trial" || !value.Allowed)
        {
            // Expiry/activation must remove the just-consumed current reminder,
            // not merely leave it visible until the next Home visit.
            if (existing != null)
            {
                reminderItems.Children.Remove(existing);
                // The window closes only when no DockPanel entries remain; the removed trial
                // TextBlock is not one of them.
                if (!reminderItems.Children.OfType<System.Windows.Controls.DockPanel>().Any()) reminderWindow?.Close();
            }
            return;
        }
        if (existing != null)
        {
            // An existing trial line is refreshed whatever the schedule says; MarkReminded is
            // called only when ShouldRemind is true.
            existing.Text = SalesAssistant.Core.TextCatalog.Get("Trial reminder") + "\n" + LicenseText.Reminder(value);
            if (LicenseRuntime.Session?.ShouldRemind() == true) LicenseRuntime.Session.MarkReminded();
            return;
        }
        // A new trial line is added only when a session exists and says a reminder is due.
        if (LicenseRuntime.Session?.ShouldRemind() != true) return;
        EnsureReminderWindow();
        reminderWindow.Title = SalesAssistant.Core.TextCatalog.Get("Reminders");
        existing = new TextBlock { Tag = trialReminderTag, Text = SalesAssistant.Core.TextCatalog.Get("Trial reminder") + "\n" + LicenseText.Reminder(value), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 18), FontWeight = System.Windows.FontWeights.SemiBold };
        // Inserted at index 0, the trial line stays above other reminders.
        reminderItems.Children.Insert(0, existing);
        LicenseRuntime.Session.MarkReminded();
    }
    void UpdateContactPosition()
    {
        if (ContactPosition == null) return;
        var (position, total) = contacts.LocateContact(Query(), current?.ContactId ?? "");
        // Position 0 means the current contact is not in the filtered list, so the box is blank;
        // the box is disabled when the list is empty.
        ContactPosition.Text = position == 0 ? "" : position.ToString(); ContactTotal.Text = "/ " + total; ContactPosition.IsEnabled = total > 0;
    }
    void ContactPositionKeyDown(object sender, KeyEventArgs e)
    {
        // Escape restores the displayed position.
        if (e.Key == Key.Escape) { UpdateContactPosition(); e.Handled = true; return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var visibleTotal = contacts.CountContacts(Query());
        // Accepts 1 through the visible total: with 40 visible, "41", "0" or "abc" are rejected,
        // while "40" opens index 39.
        if (!int.TryParse(ContactPosition.Text.Trim(), out var request) || request < 1 || request > visibleTotal)
        {
            Status(SalesAssistant.Core.TextCatalog.Get("Enter a contact number between 1 and ") + visibleTotal); UpdateContactPosition(); ContactPosition.SelectAll(); return;
        }
        if (contacts.ContactIdAt(Query(), request - 1) is { } selected) OpenContact(selected);
        // The box is refreshed and selected so the next number can be typed straight over it.
        UpdateContactPosition(); ContactPosition.SelectAll();
    }
    void SettingsClick(object sender, RoutedEventArgs e)
    {
        var w = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("Settings"), 820, 640, out var stack, out var buttons);
        var tabs = new TabControl(); stack.Children.Add(tabs);
        var changingMode = false;
        var general = Page("General");
        // Index 1 maps to "zh"; any other choice maps to "en".
        var language = new ComboBox { ItemsSource = new[] { "English", "中文" }, SelectedIndex = Preferences.Current.Language == "zh" ? 1 : 0 };
        Dialogs.Field(general, "Language / 语言", language);
        language.SelectionChanged += (_, _) =>
        {
            // ChangeLanguage saves the preference and re-translates the main window; the Settings
            // window is re-translated here.
            try { ChangeLanguage(language.SelectedIndex == 1 ? "zh" : "en"); Localization.Apply(w); }
            catch (Exception ex) { Dialogs.Error(w, ex); }
            // Localization is reapplied to the main window straight after the language changes.
            Localization.Apply(this);
        };
        var autoSave = new CheckBox
        {
            Content = SalesAssistant.Core.TextCatalog.Get("Auto-save"), IsChecked = Preferences.Current.AutoSave, Margin = new Thickness(0, 20, 0, 6)
        };
        general.Children.Add(autoSave);
        // The setting applies as soon as it changes; saving the library or
        // closing Settings should not be required to make a preference useful.
        autoSave.Checked += (_, _) => SetAutoSave(true);
        autoSave.Unchecked += (_, _) => SetAutoSave(false);
        general.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("Saves after 10 seconds without typing."), TextWrapping = TextWrapping.Wrap });
        // Ordinary mode keeps beginners away from destructive actions. Advanced
        // mode exposes the original delete/Recycle Bin controls immediately.
        var advanced = new CheckBox
        {
            Content = SalesAssistant.Core.TextCatalog.Get("Advanced mode"), IsChecked = Preferences.Current.AdvancedMode, Margin = new Thickness(0, 20, 0, 6)
        };
        general.Children.Add(advanced);
        general.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("Show delete and Recycle Bin on the main screen."), TextWrapping = TextWrapping.Wrap });
        // The Settings window is passed in so backup dialogs are owned by it.
        var database = Page("Database Backup"); BuildDatabaseSettings(w, database);
        // The mode checkbox applies through UpdateMode as soon as it is ticked or cleared.
        advanced.Checked += (_, _) => UpdateMode(true);
        advanced.Unchecked += (_, _) => UpdateMode(false);
        var guides = Page("Local data & guides");
        guides.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("This is an offline, local application. Customer records are saved in the file you choose. The application does not upload customer records to us."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        guides.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Block network access guide"), () => ShowHelp("block")));
        guides.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Installation & Windows security guide"), () => ShowHelp("install")));
        guides.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Data & privacy statement"), () => ShowHelp("privacy")));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Close"), () => w.Close())); w.ShowDialog();

        StackPanel Page(string title)
        {
            var panel = new StackPanel { Margin = new Thickness(12) };
            tabs.Items.Add(new TabItem { Header = SalesAssistant.Core.TextCatalog.Get(title), Content = panel });
            return panel;
        }
        // The Settings box only mirrors onto the main window's toggle, whose handler saves the preference.
        void SetAutoSave(bool value) => AutoSaveToggle.IsChecked = value;
        // On failure the preference and the box go back to the old value under changingMode, so the
        // handlers that the revert triggers return at once.
        void UpdateMode(bool value)
        {
            if (changingMode) return;
            var old = Preferences.Current.AdvancedMode;
            try
            {
                Preferences.Current.AdvancedMode = value;
                Preferences.Save();
                ApplyInterfaceMode();
                database.Children.Clear();
                BuildDatabaseSettings(w, database);
                ConfigureCopyChecks();
            }
            catch (Exception ex)
            {
                Preferences.Current.AdvancedMode = old;
                changingMode = true; advanced.IsChecked = old; changingMode = false;
                Dialogs.Error(w, ex);
            }
        }
        void ShowHelp(string topic) => OpenDocument(topic switch { "block" => "禁止软件联网教程.md", "install" => "安装与Windows安全提示教程.md", _ => "客户资料保密与本地使用约定.md" });
    }
    /// <summary>
    /// The delete button and the Recycle Bin button share one visibility, taken from AdvancedMode.
    /// </summary>
    void ApplyInterfaceMode() => DeleteContactButton.Visibility = RecycleBinButton.Visibility = Preferences.Current.AdvancedMode ? Visibility.Visible : Visibility.Collapsed;
}
