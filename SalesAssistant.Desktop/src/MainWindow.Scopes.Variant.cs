/*
 * Supports the main window with family-field ordering and labels, small records that feed grids
 * and dialogs, and scope classes that carry the state their event handlers need. Each scope holds
 * public fields: a reference back to the main window, the dialog window and the controls it reads.
 * Its methods read those fields when they run, so the fields must be set before any handler is
 * wired or called. Handlers call back into the main window in a fixed order. For example, a
 * category edit reloads the categories, then the current contact, then the list, then the dialog
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Shell;
using SalesAssistant.Core;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using WpfBrushes = System.Windows.Media.Brushes;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using UserControl = System.Windows.Controls.UserControl;
namespace SalesAssistant.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Puts the primary contact first at 0 and the spouse at 1. Father and Mother go at the very
    /// end, with Mother last. Every other key sorts at ChildFields.Number(key) + 1 as a long, so if
    /// Number gives 3 the key sorts at 4, after the spouse and before the parents.
    /// </summary>
    internal static long FamilySortOrder(string key)
    {
        return key == "Contact" ? 0 : key == "SpouseName" ? 1 : key == "Father" ? long.MaxValue - 1 : key == "Mother" ? long.MaxValue : ChildFields.Number(key) + 1L;
    }
    /// <summary>
    /// Builds a "person / field" label. A positive child number takes priority; otherwise a Spouse,
    /// Father or Mother prefix is used. Keys with none of these fall through to the fixed lookups
    /// at the end.
    /// </summary>
    internal static string FamilyFieldLabel(string key)
    {
        int n = ChildFields.Number(key);
        string p = n > 0 ? "Child " + n : key.StartsWith("Spouse", StringComparison.Ordinal) ? "Spouse" : key.StartsWith("Father", StringComparison.Ordinal) ? "Father" : key.StartsWith("Mother", StringComparison.Ordinal) ? "Mother" : "";
        if (p.Length > 0) {
            // For a child key the prefix length is "Child" plus the digits of n, so "Child12DOB"
            // with n = 12 skips 7 characters and leaves "DOB". A bare prefix such as "Father"
            // leaves an empty suffix, which maps to "Name".
            string suffix = n > 0 ? key[("Child".Length + n.ToString(CultureInfo.InvariantCulture).Length)..] : key[p.Length..];
            string field = suffix switch {
                "DOB" => "Birthday",
                "Sex" => "Sex",
                "Nickname" => "English Name",
                "SIN" => "SIN", "Mobile" => "Mobile", "Email" => "E-mail", _ => "Name"
            };
            return TextCatalog.Get(p) + " / " + TextCatalog.Get(field);
        }
        // DateOfBirth belongs to the primary contact. Other keys use the matching ClientFields
        // label, or the raw key when no field matches.
        return key switch {
            "DateOfBirth" => TextCatalog.Get("Primary contact") + " / " + TextCatalog.Get("Birthday"),
            "Mobile" => TextCatalog.Get("Mobile"),
            _ => ClientFields.All.FirstOrDefault(f => f.Key == key)?.Label ?? key
        };
    }
    /// <summary>
    /// Pairs a display label with a merge report summary so both can be bound together.
    /// </summary>
    private sealed record ReportDisplay(string Label, SalesAssistant.Core.LibraryTransfer.MergeReportSummary Report);
    /// <summary>
    /// Stores edges, not a size: Value computes width and height as differences, so Left 10 and
    /// Right 110 give a width of 100.
    /// </summary>
    private struct ScreenRect { public int Left, Top, Right, Bottom; public readonly Rect Value => new(Left, Top, Right - Left, Bottom - Top); }
    /// <summary>
    /// Date and Time are optional. CreateMeetingAt fills both so a meeting can start at a chosen
    /// slot.
    /// </summary>
    private sealed record CreationRequest(CreationKind Kind, DateTime? Date = null, TimeSpan? Time = null);
    /// <summary>
    /// One row of the records grid. Value holds the underlying journal summary or meeting.
    /// </summary>
    private sealed record PreviewRow(string Time, string Subject, string State, string Body, object Value)
    {
        /// <summary>
        /// Button captions are looked up on every read, so they follow the language active at
        /// binding time.
        /// </summary>
        public string EditLabel => TextCatalog.Get("Edit");
        public string DeleteLabel => TextCatalog.Get("Delete");
        public string CompleteLabel => TextCatalog.Get("Complete");
        /// <summary>
        /// The Complete button shows only for a meeting that is not yet completed. Journal rows and
        /// completed meetings hide it.
        /// </summary>
        public Visibility CompleteVisibility => Value is SalesAssistant.Core.Meeting meeting && !meeting.IsCompleted ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Trial reminder blocks are recognised by the tag object they carry, not by their text.
    /// </summary>
    private bool IsTrialReminder(TextBlock x) => x.Tag == trialReminderTag;
    private void CreateMeetingAt(DateTime date, TimeSpan? time) => CreateForContact(new CreationRequest(CreationKind.Meeting, date, time));
    private void OpenMeetingContact(SalesAssistant.Core.Meeting m) => OpenContact(m.ContactId);

    /// <summary>
    /// Key/value projections, plus filters that pick SIN and phone entries from a map of field keys
    /// to text boxes. They are shared through the single Instance.
    /// </summary>
    private sealed class Selectors
    {
        public static readonly Selectors Instance = new();

        internal string KeyOf(KeyValuePair<string, string> p) => p.Key;

        internal string ValueOf(KeyValuePair<string, string> p) => p.Value;

        internal bool IsSinBox(KeyValuePair<string, TextBox> p) => ProfileValues.IsSin(p.Key);

        internal bool IsPhoneBox(KeyValuePair<string, TextBox> p) => ProfileValues.IsPhone(p.Key);
    }

    private sealed class SettingsScope
    {
        public TabControl tabs;

        public MainWindow main;

        public ComboBox language;

        public Window w;

        /// <summary>
        /// Set while the checkbox is reverted in code, so the Checked/Unchecked handlers that this
        /// triggers return at once instead of applying the mode again.
        /// </summary>
        public bool changingMode;
        public CheckBox advanced;
        public StackPanel database;

        internal StackPanel AddTab(string title)
        {
            StackPanel panel = new()
            {
                Margin = new Thickness(12)
            };
            tabs.Items.Add(new TabItem {
                Header = TextCatalog.Get(title),
                Content = panel
            });
            return panel;
        }

        /// <summary>
        /// Index 1 selects "zh" and any other index selects "en". The settings window is then
        /// relocalised so it matches at once. Errors are shown in a dialog rather than escaping the
        /// event.
        /// </summary>
        internal void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            try {
                main.ChangeLanguage(language.SelectedIndex == 1 ? "zh" : "en");
                Localization.Apply(w);
            }
            catch (Exception ex) {
                Dialogs.Error(w, ex);
            }
        }

        /// <summary>
        /// The settings checkbox only mirrors its state onto the main window's AutoSaveToggle.
        /// </summary>
        internal void OnAutoSaveChecked(object sender, RoutedEventArgs e)
        {
            main.AutoSaveToggle.IsChecked = true;
        }

        internal void OnAutoSaveUnchecked(object sender, RoutedEventArgs e)
        {
            main.AutoSaveToggle.IsChecked = false;
        }

        /// <summary>
        /// Saves the preference, then reapplies the interface mode, rebuilds the database panel and
        /// reconfigures the copy checks. On any failure the in-memory preference and the checkbox
        /// go back to the old value under changingMode, and the error is shown.
        /// </summary>
        internal void ApplyAdvancedMode()
        {
            if (changingMode)
                return;
            bool old = Preferences.Current.AdvancedMode;
            try {
                Preferences.Current.AdvancedMode = advanced.IsChecked.GetValueOrDefault();
                Preferences.Save();
                main.ApplyInterfaceMode();
                database.Children.Clear();
                main.BuildDatabaseSettings(w, database);
                main.ConfigureCopyChecks();
            }
            catch (Exception ex) {
                Preferences.Current.AdvancedMode = old;
                changingMode = true;
                advanced.IsChecked = old;
                changingMode = false;
                Dialogs.Error(w, ex);
            }
        }

        /// <summary>
        /// Both the checked and unchecked handlers call the same method, because it reads IsChecked
        /// itself.
        /// </summary>
        internal void OnAdvancedChecked(object sender, RoutedEventArgs e)
        {
            ApplyAdvancedMode();
        }

        internal void OnAdvancedUnchecked(object sender, RoutedEventArgs e)
        {
            ApplyAdvancedMode();
        }

        /// <summary>
        /// Each guide is opened by its bundled document file name through OpenDocument.
        /// </summary>
        internal void OpenOfflineGuide()
        {
            main.OpenDocument("禁止软件联网教程.md");
        }

        internal void OpenInstallGuide()
        {
            main.OpenDocument("安装与Windows安全提示教程.md");
        }

        internal void OpenPrivacyGuide()
        {
            main.OpenDocument("客户资料保密与本地使用约定.md");
        }

        internal void CloseWindow()
        {
            w.Close();
        }
    }

    /// <summary>
    /// Keeps the category filter, the selected row and the scroll offset so they can be restored
    /// after the records grid reloads.
    /// </summary>
    private sealed class RecordsScope
    {
        public MainWindow main;
        public string category;
        public object selected;
        public double offset;

        internal bool IsCategory(SalesAssistant.Core.Category c) => c.Id == category;

        /// <summary>
        /// Matching is by type and Id, not by reference, so a freshly loaded row with the same Id
        /// still counts as selected. A journal and a meeting that share an Id never match.
        /// </summary>
        internal bool IsSelected(PreviewRow r)
        {
            if (r.Value is SalesAssistant.Core.JournalSummary journal && selected is SalesAssistant.Core.JournalSummary picked && journal.Id == picked.Id)
                return true;
            if (r.Value is SalesAssistant.Core.Meeting meeting && selected is SalesAssistant.Core.Meeting chosen && meeting.Id == chosen.Id)
                return true;
            return false;
        }

        /// <summary>
        /// Does nothing when the grid has no ScrollViewer yet.
        /// </summary>
        internal void RestoreScroll()
        {
            FindVisual<ScrollViewer>(main.RecordsGrid)?.ScrollToVerticalOffset(offset);
        }
    }

    private sealed class CategoryMatch
    {
        /// <summary>
        /// Holds the category Id that Matches compares against.
        /// </summary>
        public string selected;

        internal bool Matches(SalesAssistant.Core.Category c) => c.Id == selected;
    }

    private sealed class CategoryManagerScope
    {
        public MainWindow main;

        public Window w;

        public StackPanel form;

        /// <summary>
        /// Categories reload first. The open contact is then refilled only if it has a non-empty Id
        /// and still exists, so its category display reflects the change. The list and this
        /// dialog's rows are rebuilt last.
        /// </summary>
        internal void Reload()
        {
            main.LoadCategories(null);
            if (main.current?.ContactId is { Length: > 0 } id && main.contacts.GetContact(id) is { } contact)
                main.FillContact(contact);
            main.LoadList();
            BuildRows();
        }

        /// <summary>
        /// On a save error the edit dialog stays open with the typed name, so it can be corrected.
        /// </summary>
        internal void Rename(SalesAssistant.Core.Category category)
        {
            Window edit = Dialogs.Shell(w, TextCatalog.Get("Rename category"), 430, 240, out StackPanel body, out StackPanel foot);
            TextBox input = new() {
                Text = category.Name
            };
            Dialogs.Field(body, "Category name", input);
            foot.Children.Add(Dialogs.Button(TextCatalog.Get("Cancel"), () => edit.Close()));
            foot.Children.Add(Dialogs.Button(TextCatalog.Get("Save"), delegate {
                try {
                    main.contacts.RenameCategory(category.Id, input.Text, DateTimeOffset.Now);
                    edit.Close();
                    Reload();
                }
                catch (Exception ex) {
                    Dialogs.Error(edit, ex);
                }
            }));
            edit.ShowDialog();
        }

        internal void Delete(SalesAssistant.Core.Category category)
        {
            // The default answer is No, and only an explicit Yes continues.
            if (MessageBox.Show(w, TextCatalog.Get("Remove this category from all contacts? Customer profiles, notes and activities will stay.") + "\n\n" + category.Name, TextCatalog.Get("Delete category"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try {
                main.contacts.DeleteCategory(category.Id, DateTimeOffset.Now);
                Reload();
            }
            catch (Exception ex) {
                Dialogs.Error(w, ex);
            }
        }

        /// <summary>
        /// Rebuilds the rows from scratch for each category. Delete is docked right first so it
        /// sits rightmost, and Rename sits left of it.
        /// </summary>
        internal void BuildRows()
        {
            form.Children.Clear();
            foreach (SalesAssistant.Core.Category category in main.contacts.ListCategories()) {
                DockPanel row = new() {
                    Margin = new Thickness(0, 4, 0, 4)
                };
                Button delete = Dialogs.Button(TextCatalog.Get("Delete"), () => Delete(category));
                delete.Foreground = WpfBrushes.Firebrick;
                DockPanel.SetDock(delete, Dock.Right);
                row.Children.Add(delete);
                Button rename = Dialogs.Button(TextCatalog.Get("Rename"), () => Rename(category));
                DockPanel.SetDock(rename, Dock.Right);
                row.Children.Add(rename);
                TextBlock label = new() {
                    Text = category.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                // The user-entered category name is passed to Localization.Skip, which keeps it
                // out of localization.
                Localization.Skip(label);
                row.Children.Add(label);
                form.Children.Add(row);
            }
        }

        internal void AddCategory()
        {
            // A null name means the dialog was cancelled, so nothing is created.
            string name = Dialogs.CategoryName(w);
            if (name is null)
                return;
            try {
                main.contacts.CreateCategory(name);
                Reload();
            }
            catch (Exception ex) {
                Dialogs.Error(w, ex);
            }
        }

        internal void CloseWindow()
        {
            w.Close();
        }
    }

    private sealed partial class AdvancedDatabaseScope
    {
        /// <summary>
        /// Shows the current owner's licence details or the not-installed message.
        /// </summary>
        public TextBlock info;

        public AdvancedDatabaseOptions options;

        public CheckBox ownership;

        public StackPanel tools;

        public MainWindow main;
        public Window owner;

        public CheckBox copies;

        /// <summary>
        /// With no session or no owner, the not-installed message is shown. Otherwise the purchaser
        /// and translated role are on the first line and the purchase id on the second.
        /// </summary>
        internal void ShowOwner()
        {
            OwnerLicense owner = LicenseRuntime.Session?.CurrentOwner();
            info.Text = owner is null ? TextCatalog.Get("Advanced authorization is not installed.") : owner.Purchaser + " · " + TextCatalog.Get(owner.Role) + "\n" + owner.PurchaseId;
        }

        /// <summary>
        /// The option is saved immediately, and the ownership tools are shown only while it is
        /// enabled.
        /// </summary>
        internal void OnOwnershipChanged(object sender, RoutedEventArgs e)
        {
            options.OwnershipToolsEnabled = ownership.IsChecked.GetValueOrDefault();
            tools.Visibility = options.OwnershipToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
            Preferences.Save();
        }

        /// <summary>
        /// Needs an active licence session. The device identity is loaded or created and disposed
        /// after use. The build is the three-part assembly version. The request combines the
        /// session's device UUID, that build, the client build and the identity's public key, and
        /// is placed on the clipboard. Failures appear in a dialog owned by the owner window.
        /// </summary>
        internal void CopyDeviceCode()
        {
            try {
                LicenseSession session = LicenseRuntime.Session ?? throw new InvalidOperationException("Activation required.");
                using DeviceIdentity identity = DeviceIdentity.LoadOrCreate(DeviceIdentityDirectory);
                string build = typeof(Contact).Assembly.GetName().Version.ToString(3);
                System.Windows.Clipboard.SetText(LicenseCodec.MachineRequestV3(session.DeviceUuid, build, ActivationWindow.ReadClientBuild(build), identity.PublicKey));
                main.Status(TextCatalog.Get("Advanced device code copied."));
            }
            catch (Exception ex) {
                Dialogs.Error(owner, ex);
            }
        }
    }
}
