/*
 * Holds the process-wide license session and enforces it on the UI, checking it on a 15-second
 * timer, on main-window activation and before guarded data access. Configure must run first to
 * install the session, the activation inputs and the hooks into AccessPolicy and DatabaseAccess;
 * Attach then binds the main window and starts polling. When a check fails, Refresh disables the
 * content of every visible window, blocks their closing and shows a LicenseLockWindow; a later
 * allowed check restores each window through Unfreeze. The frozen map is shared by locking,
 * restoring and CopyableDrafts, which reads unsaved input from those windows. Reset undoes the
 * hooks and the lock state.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public static class LicenseRuntime
{
    private static Func<string>? uuidReader;
    private static string key = "", path = "";
    private static MainWindow? main;
    private static LicenseLockWindow? lockWindow;
    /// <summary>
    /// Maps each locked window to its root's IsEnabled value before locking, so Unfreeze restores a
    /// root that was already disabled as disabled instead of forcing it on.
    /// </summary>
    private static readonly Dictionary<Window, bool> frozen = [];
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Refresh can touch windows directly.
    /// </summary>
    private static readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Guards against re-entry, for example when showing or activating a window during Refresh
    /// raises Activated and calls Refresh again.
    /// </summary>
    private static bool refreshing;
    public static LicenseSession? Session { get; private set; }
    public static bool IsLocked { get; private set; }
    public static bool Exiting { get; private set; }

    /// <summary>
    /// The static constructor wires the tick handler once; Attach and Reset only start and stop the
    /// timer.
    /// </summary>
    static LicenseRuntime() => timer.Tick += (_, _) => Refresh();

    public static void Configure(LicenseSession session, Func<string> reader, string publicKey, string licensePath)
    {
        Session = session; uuidReader = reader; key = publicKey; path = licensePath;
        // Every guarded access now calls Demand, which throws while the license is not allowed.
        AccessPolicy.BeforeAccess = Demand;
        DatabaseAccess.CurrentOwner = () => Session?.CurrentOwner();
        DatabaseAccess.IssuerKey = () => key;
    }

    /// <summary>Installs the new session only while the previous one is still current.</summary>
    public static void ReplaceSession(LicenseSession previous, LicenseSession next)
    {
        // If the session was already replaced or cleared by Reset, the stale next session is
        // dropped.
        if (ReferenceEquals(Session, previous)) Session = next;
    }

    public static void Attach(MainWindow window)
    {
        main = window;
        window.Activated += OnActivated;
        // The check against main stops a closing older window from stopping the timer for a newer
        // main window.
        window.Closed += (_, _) => { if (ReferenceEquals(main, window)) { timer.Stop(); main = null; } };
        // Refresh runs at once so a failed license locks the UI without waiting for the first
        // 15-second tick.
        Refresh(); timer.Start();
    }

    private static void OnActivated(object? sender, EventArgs e) => Refresh();

    private static void Demand()
    {
        if (Session is not null && !SafeCheck().Allowed)
        {
            // BeginInvoke queues the lock UI after the current operation instead of nesting it
            // inside the caller; the exception is thrown either way, even when Application.Current
            // is null.
            Application.Current?.Dispatcher.BeginInvoke(Refresh);
            throw new LicenseRequiredException();
        }
    }

    /// <summary>I/O failures are reported as an unverifiable trial record, not as clock rollbacks.</summary>
    public static LicenseEvaluation SafeCheck()
    {
        // Without a session access is treated as an allowed "Full" license with no expiry;
        // exceptions other than these two types propagate to the caller.
        try { return Session?.Check() ?? new LicenseEvaluation(DeviceBindingStatus.Allowed, "Full", null, 0); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new LicenseEvaluation(DeviceBindingStatus.InvalidTrialState, null, null, 0); }
    }

    public static ActivationWindow Activation(Window? owner = null, DeviceBindingStatus reason = DeviceBindingStatus.MissingBinding)
    {
        // The non-null assertion relies on Configure having run before any activation window is
        // requested.
        var window = new ActivationWindow(uuidReader!, key, path, reason, Session, null);
        if (owner is not null) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        return window;
    }

    public static void Refresh()
    {
        // No session, a check already in progress or a shutdown all skip the check entirely.
        if (Session is null || refreshing || Exiting) return;
        refreshing = true;
        try
        {
            var result = SafeCheck();
            // The main window's license display is updated on every result, allowed or not.
            main?.UpdateLicenseDisplay(result);
            if (result.Allowed)
            {
                if (IsLocked) Unfreeze();
                main?.RefreshTrialReminder(result);
                return;
            }
            // Without an attached main window there is nothing to lock, so a failure only updates
            // state on the next check.
            if (main is null) return;
            if (!IsLocked)
            {
                IsLocked = true;
                main.SuspendForLicense();
                // Only visible windows are frozen; the lock notice is owned by the last active
                // one, or by the main window when none is active.
                var windows = Application.Current.Windows.Cast<Window>().Where(w => w.IsVisible).ToList();
                var owner = windows.LastOrDefault(w => w.IsActive) ?? main;
                foreach (var item in windows)
                    if (item.Content is UIElement root)
                    {
                        // Only windows whose Content is a UIElement are frozen; IsLocked ensures
                        // PreventClose is added once per lock.
                        frozen[item] = root.IsEnabled; root.IsEnabled = false; item.Closing += PreventClose;
                    }
                lockWindow = new LicenseLockWindow(result, main.LibraryPath, true) { Owner = owner };
                lockWindow.Show();
            }
            else lockWindow?.UpdateStatus(result);
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// A blocked close also brings the lock notice forward so the user sees why nothing happened.
    /// </summary>
    private static void PreventClose(object? sender, System.ComponentModel.CancelEventArgs e) { if (IsLocked && !Exiting) { e.Cancel = true; lockWindow?.Activate(); } }
    private static void Unfreeze()
    {
        IsLocked = false;
        foreach (var (window, enabled) in frozen) { if (window.Content is UIElement root) root.IsEnabled = enabled; window.Closing -= PreventClose; }
        // PermitClose must come before Close, otherwise the lock window's own Closing handler
        // would cancel it.
        frozen.Clear(); lockWindow?.PermitClose(); lockWindow?.Close(); lockWindow = null; main?.ResumeAfterLicense();
    }

    public static string CopyableDrafts()
    {
        var text = new StringBuilder();
        // Only frozen windows are read, so the text is empty unless a lock is in place.
        foreach (var window in frozen.Keys)
        {
            text.AppendLine(window.Title);
            // The main window supplies its own profile snapshot; every other window is scanned
            // element by element.
            if (window is MainWindow owner) text.AppendLine(owner.ProfileDraftSnapshot()); else foreach (var input in Visuals(window).OfType<FrameworkElement>())
            {
                // The label falls back from the automation name to the element name, and below to
                // "Input".
                var label = AutomationProperties.GetName(input); if (label.Length == 0) label = input.Name;
                // Text boxes inside a DatePicker or ComboBox template are skipped because the
                // owning control is already reported; read-only boxes and other elements yield
                // null and are left out.
                var value = input switch
                {
                    DatePicker picker => picker.SelectedDate?.ToString("yyyy-MM-dd") ?? picker.Text,
                    ComboBox box => box.IsEditable ? box.Text : Convert.ToString(box.SelectedItem),
                    CheckBox box => box.IsChecked?.ToString() ?? "",
                    TextBox box when !box.IsReadOnly && !InsideSelector(box) => box.Text,
                    _ => null
                };
                if (value is not null) text.AppendLine((label.Length > 0 ? label : TextCatalog.Get("Input")) + ": " + DraftValue(value));
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// An empty value is shown as a blank marker so an empty field still appears in the copied
    /// text.
    /// </summary>
    internal static string DraftValue(string value) => value.Length == 0 ? TextCatalog.Get("[blank]") : value;

    private static bool InsideSelector(DependencyObject item)
    {
        for (var parent = VisualTreeHelper.GetParent(item); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is DatePicker or ComboBox) return true;
        return false;
    }
    /// <summary>
    /// Yields the whole visual subtree depth-first, parent before children.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    /// <summary>
    /// Exiting is set before Shutdown so PreventClose and the lock window's Closing handler let
    /// every window close.
    /// </summary>
    public static void Exit() { Exiting = true; Application.Current.Shutdown(); }
    public static void Reset()
    {
        timer.Stop();
        if (main is not null) main.Activated -= OnActivated;
        // Unfreeze runs even when not locked, restoring any frozen windows, closing the notice and
        // resuming the main window before main is cleared.
        Session = null; AccessPolicy.BeforeAccess = null; DatabaseAccess.CurrentOwner = null; DatabaseAccess.IssuerKey = null; Unfreeze(); main = null; Exiting = false;
    }
}
