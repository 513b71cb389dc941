/*
 * Builds the About and license-notice dialogs, keeps user preferences saved as JSON, and supplies
 * a date picker that stores typed text next to the parsed date. The About dialog reads license
 * status from LicenseRuntime and shows an embedded image and fixed details. Its update button
 * hands off to the main window when that window owns the dialog, and otherwise starts a bundled
 * updater. Preferences loads once into a static instance; callers change Current and then call
 * Save to write it back. The date picker sends calendar picks and typed edits through one raw-text
 * field and tidies typed text only on Commit.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public static class AboutDialog
{
    /// <summary>
    /// Builds the dialog without showing it, so the caller chooses ShowDialog or Show.
    /// Dialogs.Shell returns the window and hands out the body and actions panels filled below.
    /// </summary>
    public static Window Create(Window owner)
    {
        var win = Dialogs.Shell(owner, TextCatalog.Get("About CRM Sales Assistant"), 550, 590, out var body, out var actions);
        body.Children.Add(new TextBlock { Text = TextCatalog.Get("CRM Sales Assistant"), FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(7, 86, 139)) });
        var version = typeof(AboutDialog).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        body.Children.Add(new TextBlock { Text = TextCatalog.Get("Version") + " " + version, Margin = new Thickness(0, 6, 0, 18) });
        // The license row and its change button appear only while a license session exists.
        if (LicenseRuntime.Session != null)
        {
            var licenseInfo = new TextBlock { Text = LicenseText.Status(LicenseRuntime.SafeCheck()), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(licenseInfo);
            body.Children.Add(Dialogs.Button(TextCatalog.Get("Change activation code"), () =>
            {
                LicenseRuntime.Activation(win, DeviceBindingStatus.DifferentDevice).ShowDialog();
                // The modal activation window has closed by this point, and the runtime is
                // refreshed before status is re-read, so the captured licenseInfo block shows the
                // new activation rather than the earlier state.
                LicenseRuntime.Refresh(); licenseInfo.Text = LicenseText.Status(LicenseRuntime.SafeCheck());
            }));
        }
        using var logo = typeof(AboutDialog).Assembly.GetManifestResourceStream("BelvivioCompanyLogo");
        // OnLoad makes EndInit read the whole stream, so the bitmap stays usable after the using
        // declaration disposes the stream at method end; Freeze makes it read-only.
        var wordmark = new BitmapImage(); wordmark.BeginInit(); wordmark.CacheOption = BitmapCacheOption.OnLoad; wordmark.StreamSource = logo!; wordmark.EndInit(); wordmark.Freeze();
        // Crops a 344×78 pixel region and draws it at 172×39, half size in each direction.
        var image = new Image { Source = new CroppedBitmap(wordmark, new Int32Rect(462, 402, 344, 78)), Width = 172, Height = 39, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(120, 0, 0, 10) };
        AutomationProperties.SetName(image, "Belvivio Inc — L1"); body.Children.Add(image);
        AddDetail(body, TextCatalog.Get("Developer"), "Belvivio Inc");
        AddDetail(body, TextCatalog.Get("Contact person"), "J. Doe");
        AddDetail(body, TextCatalog.Get("Contact phone"), "555-010-0199");
        var site = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        site.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        site.ColumnDefinitions.Add(new ColumnDefinition());
        site.Children.Add(new TextBlock { Text = TextCatalog.Get("Official website"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var link = new Hyperlink(new Run("belvivio.example")) { NavigateUri = new Uri("https://belvivio.example"), ToolTip = "https://belvivio.example" };
        // Marking the event handled stops the hyperlink from navigating on its own; shell execute
        // opens the default handler, and if the launch throws, the address is shown in a message
        // box instead.
        link.RequestNavigate += (_, e) => { e.Handled = true; try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception) { MessageBox.Show(win, TextCatalog.Get("Please open this address in your browser:") + "\nhttps://belvivio.example", TextCatalog.Get("Official website")); } };
        var linkBlock = new TextBlock { Padding = new Thickness(2), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Localization.Skip(linkBlock);
        linkBlock.Inlines.Add(link);
        Grid.SetColumn(linkBlock, 1); site.Children.Add(linkBlock); body.Children.Add(site);
        body.Children.Add(new TextBlock { Text = TextCatalog.Get("Offline · Local storage"), Margin = new Thickness(0, 18, 0, 10) });
        body.Children.Add(new TextBlock { Text = "© 2026 Belvivio Inc. " + TextCatalog.Get("All rights reserved."), TextWrapping = TextWrapping.Wrap });
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("License & Notices"), () => CreateNotices(win).ShowDialog()));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Install update"), () =>
        {
            // When MainWindow owns this dialog, the dialog closes first and the main window runs
            // the update; otherwise the updater executable under the application base directory is
            // started.
            if (owner is MainWindow main) { win.Close(); main.BeginSoftwareUpdate(); return; }
            var updater = Path.Combine(AppContext.BaseDirectory, "updater", "SalesAssistant.Updater.exe");
            if (!File.Exists(updater)) { MessageBox.Show(win, TextCatalog.Get("The update tool is missing. Please use the complete installation package.")); return; }
            try { Process.Start(new ProcessStartInfo(updater) { UseShellExecute = true }); } catch (Exception) { MessageBox.Show(win, TextCatalog.Get("The update tool could not be opened.")); }
        }));
        // IsCancel lets the Escape key trigger this button.
        var closeButton = Dialogs.Button(TextCatalog.Get("Close"), win.Close); closeButton.IsCancel = true;
        actions.Children.Add(closeButton);
        return win;
    }
    /// <summary>
    /// Adds a label/value row with a fixed 120-unit label column; the value is a borderless
    /// read-only TextBox, so it reads as plain text but can still be selected and copied.
    /// </summary>
    private static void AddDetail(Panel form, string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var detail = new TextBox { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(2), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(detail, 1); grid.Children.Add(detail); form.Children.Add(grid);
    }
    public static Window CreateNotices(Window owner)
    {
        var win = Dialogs.Shell(owner, TextCatalog.Get("License & Notices"), 680, 530, out var body, out var actions);
        var tabs = new TabControl();
        // Only the language value "zh" selects the Chinese text; every other value gets the
        // English text, and neither goes through TextCatalog.Get.
        var technical = TextCatalog.Language == "zh"
            ? "CRM Sales Assistant 为 Belvivio Inc 提供的专有软件。\n\n© 2026 Belvivio Inc。保留所有权利。\n\n软件使用授权范围以您与 Belvivio Inc 另行约定的许可协议为准。本声明不新增收费、授权席位、到期日或更新承诺，也不替代双方已订立的协议。咨询授权事宜请联系 J. Doe：555-010-0199。\n\n客户资料仍由用户掌管。本软件不会因用户录入客户资料而取得这些资料的所有权。\n\n第三方组件仍适用各自的许可条款。本声明不限制这些条款或适用法律赋予您的权利。"
            : "CRM Sales Assistant is proprietary software provided by Belvivio Inc.\n\n© 2026 Belvivio Inc. All rights reserved.\n\nYour permitted use is governed by the license agreement separately agreed with Belvivio Inc. This notice does not add fees, seats, expiry dates or update commitments, or replace an existing agreement. For licensing enquiries, contact J. Doe at 555-010-0199.\n\nCustomer records remain under your control. Entering records into this software does not transfer ownership of those records to Belvivio Inc.\n\nThird-party components remain subject to their own licenses. This notice does not limit rights granted by those licenses or applicable law.";
        AddTab(tabs, TextCatalog.Get("Software license"), technical);
        AddTab(tabs, TextCatalog.Get("Third-party notices"), ReadNotices()); body.Children.Add(tabs);
        var close = Dialogs.Button(TextCatalog.Get("Close"), win.Close); close.IsCancel = true; actions.Children.Add(close);
        return win;
    }
    private static void AddTab(TabControl tabs, string title, string text)
    {
        tabs.Items.Add(new TabItem { Header = title, Content = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, BorderThickness = new Thickness(0), Padding = new Thickness(12), Height = 365, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
    }
    /// <summary>
    /// Joins every embedded resource whose name contains ".Notices." and ends in ".txt", sorted by
    /// name, with a blank line between them; if none match, the tab shows an empty string.
    /// </summary>
    private static string ReadNotices()
    {
        var assembly = typeof(AboutDialog).Assembly;
        return string.Join("\n\n", assembly.GetManifestResourceNames().Where(n => n.Contains(".Notices.") && n.EndsWith(".txt")).OrderBy(n => n).Select(n =>
        {
            using var stream = assembly.GetManifestResourceStream(n); using var reader = new StreamReader(stream!); return reader.ReadToEnd();
        }));
    }
}
public sealed class Preferences
{
    /// <summary>
    /// Load runs when the type is first used, so a missing or unreadable file gives defaults
    /// instead of an exception at startup.
    /// </summary>
    public static Preferences Current { get; private set; } = Load();
    public string Language { get; set; } = "en";
    // Local operation should save automatically by default; users may disable it.
    public bool AutoSave { get; set; } = true;
    /// <summary>
    /// Backup keys compare without regard to case.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Backups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AdvancedDatabaseOptions> AdvancedDatabases { get; set; } = new();
    /// <summary>
    /// Keys are full paths in upper case, so "db\a.sqlite" with current directory C:\Work becomes
    /// "C:\WORK\DB\A.SQLITE". A missing entry is created and stored, so even a read changes the
    /// dictionary; nothing is written until Save is called.
    /// </summary>
    public AdvancedDatabaseOptions DatabaseOptions(string path)
    {
        var key = Path.GetFullPath(path).ToUpperInvariant();
        if (!AdvancedDatabases.TryGetValue(key, out var options)) AdvancedDatabases[key] = options = new AdvancedDatabaseOptions();
        return options;
    }
    public bool AdvancedMode { get; set; }
    /// <summary>
    /// The SA_PREFERENCES environment variable, when set, replaces the default per-user location.
    /// </summary>
    private static string FilePath => Environment.GetEnvironmentVariable("SA_PREFERENCES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalesAssistant", "preferences.json");
    /// <summary>
    /// Any read or parse error is swallowed, and a JSON "null" also yields a default instance.
    /// </summary>
    private static Preferences Load() { try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new(); } catch { return new(); } }
    /// <summary>
    /// Creates the folder first, then writes the whole Current object; write errors go to the
    /// caller.
    /// </summary>
    public static void Save() { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(Current)); }
}
public sealed class AdvancedDatabaseOptions { public bool OwnershipToolsEnabled { get; set; } public bool CopyChecksEnabled { get; set; } }
/// <summary>
/// Keeps rawText as the source of truth, so text that is not a date survives and is flagged instead
/// of being discarded.
/// </summary>
public sealed class ProfileDatePicker : DatePicker
{
    private TextBox? editor;
    /// <summary>
    /// Set while this class writes Text or SelectedDate itself, so the TextChanged and
    /// SelectedDateChanged handlers ignore those writes and don't loop.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Set by typing and cleared whenever a value is applied; Commit does nothing while it is
    /// false.
    /// </summary>
    private bool edited;
    private string rawText = "";
    public event EventHandler? ValueChanged;
    /// <summary>
    /// Stores the text even when it is not a date: "2024-13-01" is kept as text and SelectedDate
    /// becomes null. This setter does not raise ValueChanged.
    /// </summary>
    public string RawText { get => rawText; set { rawText = value; updating = true; SelectedDate = TryDate(value, out var date) ? date : null; if (editor != null) editor.Text = value; updating = false; edited = false; ShowValidation(); } }
    /// <summary>
    /// A calendar pick rewrites rawText as invariant yyyy-MM-dd, clearing the date gives "", and
    /// ValueChanged is raised.
    /// </summary>
    public ProfileDatePicker() => SelectedDateChanged += (_, _) =>
    {
        if (updating) return;
        rawText = SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        updating = true; if (editor != null) editor.Text = rawText; updating = false; edited = false; ShowValidation(); ValueChanged?.Invoke(this, EventArgs.Empty);
    };
    public override void OnApplyTemplate()
    {
        // The template can be applied more than once; detaching from the previous editor prevents
        // handlers from being attached twice.
        if (editor != null) { editor.TextChanged -= Edited; editor.LostKeyboardFocus -= LeaveEditor; editor.PreviewKeyDown -= EditorKeyDown; }
        // If the template has no TextBox named PART_Editor, the picker still works but without
        // syncing text.
        base.OnApplyTemplate(); editor = GetTemplateChild("PART_Editor") as TextBox; if (editor == null) return;
        editor.Text = rawText; editor.TextChanged += Edited; editor.LostKeyboardFocus += LeaveEditor; editor.PreviewKeyDown += EditorKeyDown; ShowValidation();
    }
    /// <summary>
    /// Each keystroke updates rawText and raises ValueChanged without parsing; the red border is
    /// cleared while typing and is checked again on commit.
    /// </summary>
    private void Edited(object sender, TextChangedEventArgs e) { if (updating) return; rawText = editor!.Text; edited = true; editor.ClearValue(Control.BorderBrushProperty); ValueChanged?.Invoke(this, EventArgs.Empty); }
    private void LeaveEditor(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => Commit();
    /// <summary>
    /// F4 or Alt+Down commit before the calendar opens, so the dropdown shows the typed date; with
    /// Alt held the key arrives in SystemKey.
    /// </summary>
    private void EditorKeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) { Commit(); e.Handled = true; } if (e.Key == System.Windows.Input.Key.F4 || (e.SystemKey == System.Windows.Input.Key.Down && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt)) { Commit(); IsDropDownOpen = true; e.Handled = true; } }
    public void Commit()
    {
        if (!edited) return;
        // Trims the text and turns any accepted form into yyyy-MM-dd, e.g. " 20240305 " becomes
        // "2024-03-05"; text that is not a date is kept as trimmed.
        var text = rawText.Trim(); if (TryDate(text, out var date)) text = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // The RawText setter sets SelectedDate under the updating guard and clears edited, so
        // ValueChanged is raised once here.
        RawText = text; ValueChanged?.Invoke(this, EventArgs.Empty);
    }
    private void ShowValidation()
    {
        // Empty text counts as valid, so a blank field gets no red border.
        if (editor == null) return; var invalid = rawText.Length > 0 && !TryDate(rawText, out _);
        editor.ToolTip = invalid ? rawText + " · YYYY-MM-DD" : "YYYY-MM-DD"; if (invalid) editor.BorderBrush = System.Windows.Media.Brushes.IndianRed; else editor.ClearValue(Control.BorderBrushProperty);
    }
    /// <summary>
    /// Only these two exact invariant formats are accepted; "2024-3-5" or "05/03/2024" fail.
    /// </summary>
    private static bool TryDate(string text, out DateTime date) => DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyyMMdd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
}
