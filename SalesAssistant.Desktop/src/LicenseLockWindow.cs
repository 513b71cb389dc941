/*
 * Builds the modeless lock notice shown while the license check fails, and turns a
 * LicenseEvaluation into the status text used by this window and by the badge and reminder
 * helpers. The window shows the status first, then an activation button, backup and folder buttons
 * for the database file, and, when drafts exist, buttons to copy or abandon unsaved input. Its
 * Closing handler cancels every close until canClose is set by a successful activation, by Exit or
 * by PermitClose, or until LicenseRuntime is exiting. LicenseRuntime creates it, calls
 * UpdateStatus on later failed checks and calls PermitClose before closing it once access is
 * allowed again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SalesAssistant.Core;
using Microsoft.Win32;

namespace SalesAssistant.Desktop;

/// <summary>Locking notices remain modeless.</summary>
public sealed class LicenseLockWindow : Window
{
    /// <summary>
    /// canClose starts false, so the title-bar close button and Alt+F4 are refused until one of the
    /// paths below sets it.
    /// </summary>
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16), FontSize = 16 }; private bool canClose;
    public LicenseLockWindow(LicenseEvaluation result, string library, bool hasDrafts)
    {
        Title = TextCatalog.Get("Activation required"); Width = 650; Height = 460; MinWidth = 540; MinHeight = 400; FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Background = System.Windows.Media.Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroller;
        panel.Children.Add(message);
        // The message block is already in the panel, so the status text appears above every
        // button.
        UpdateStatus(result);
        panel.Children.Add(new TextBlock { Text = "Example Software Inc · J.Doe · 555-0100", Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(Dialogs.Button(TextCatalog.Get("Enter full-version activation code"), () =>
        {
            // The activation dialog is modal, so the check below runs only after it has been
            // dismissed.
            var activation = LicenseRuntime.Activation(this, result.Status); activation.ShowDialog();
            // Closing needs both a reported activation and a fresh allowed check; canClose is set
            // before Close so the Closing handler does not cancel, and Refresh then lets
            // LicenseRuntime unlock the other windows.
            if (activation.IsActivated && LicenseRuntime.SafeCheck().Allowed) { canClose = true; Close(); LicenseRuntime.Refresh(); }
        }));
        var actions = new WrapPanel(); panel.Children.Add(actions);
        var backup = Dialogs.Button(TextCatalog.Get("Back Up Now"), () => Run(() =>
        {
            // The suggested file name embeds the current local date and time to the minute, so
            // repeated backups on one day still get distinct names.
            var dialog = new SaveFileDialog { Filter = "CRM database (*.salesdb)|*.salesdb", FileName = "CRM-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".salesdb" };
            if (dialog.ShowDialog(this) == true) { LibraryTransfer.Backup(library, dialog.FileName); MessageBox.Show(this, TextCatalog.Get("Backup saved.")); }
        }));
        // Both file buttons need an existing database file; the folder button copies this state so
        // Path.GetDirectoryName is never given a null path.
        backup.IsEnabled = library is not null && File.Exists(library); actions.Children.Add(backup);
        var folder = Dialogs.Button(TextCatalog.Get("Open Database Folder"), () => Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(library)!) { UseShellExecute = true })));
        folder.IsEnabled = backup.IsEnabled; actions.Children.Add(folder);
        // An empty draft text skips Clipboard.SetText, leaving the clipboard unchanged.
        if (hasDrafts) panel.Children.Add(Dialogs.Button(TextCatalog.Get("Copy unsaved input"), () => Run(() => { var text = LicenseRuntime.CopyableDrafts(); if (text.Length > 0) Clipboard.SetText(text); })));
        panel.Children.Add(Dialogs.Button(TextCatalog.Get("Exit"), () => {
            // Any answer other than Yes keeps the window open and the drafts in place.
            if (hasDrafts && MessageBox.Show(this, TextCatalog.Get("Unsaved input will be lost when you exit. Exit now?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // With no drafts only this window closes; with drafts the whole application shuts down
            // through LicenseRuntime.Exit.
            canClose = true; Close(); if (hasDrafts) LicenseRuntime.Exit();
        }));
        // Cancelling here is what keeps the notice on screen; LicenseRuntime.Exiting lets
        // application shutdown close it anyway.
        Closing += (_, e) => { if (!canClose && !LicenseRuntime.Exiting) e.Cancel = true; };
    }
    /// <summary>
    /// Exceptions from backup, folder and copy actions are shown in an error dialog instead of
    /// escaping the click handler.
    /// </summary>
    private void Run(Action action) { try { action(); } catch (Exception ex) { Dialogs.Error(this, ex); } }
    public void PermitClose() => canClose = true;
    public void UpdateStatus(LicenseEvaluation value) => message.Text = LicenseText.Status(value);
}

public static class LicenseText
{
    /// <summary>
    /// A null ExpiresAt gives an empty string; otherwise the time is converted to local time and
    /// shown to the minute.
    /// </summary>
    public static string Expiry(LicenseEvaluation value) => value.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    public static string Badge(LicenseEvaluation value) => string.Format(TextCatalog.Get("Trial · {0} days left"), value.RemainingDays);
    public static string Reminder(LicenseEvaluation value) => string.Format(TextCatalog.Get("Your trial ends in {0} days, on {1}. Please contact us to purchase the full version and avoid interruption."), value.RemainingDays, Expiry(value)) + "\nExample Software Inc · J.Doe · 555-0100";
    /// <summary>
    /// Arms are tried in order: the three failure statuses first, then an allowed "Full" kind, then
    /// any other allowed result as a trial with badge and expiry, and anything left gets the
    /// generic activation prompt.
    /// </summary>
    public static string Status(LicenseEvaluation value) => value.Status switch
    {
        DeviceBindingStatus.TrialExpired => TextCatalog.Get("Your 90-day trial has ended. Your customer records are preserved. Contact J.Doe (555-0100) to purchase the full version and enter its activation code to continue.") + "\n" + TextCatalog.Get("Expires: ") + Expiry(value),
        DeviceBindingStatus.ClockError => TextCatalog.Get("The computer date has changed unexpectedly. Check the date or contact your software provider."),
        DeviceBindingStatus.InvalidTrialState => TextCatalog.Get("The trial record could not be verified. Contact your software provider. Your customer records are preserved."),
        _ when value.Allowed && value.Kind == "Full" => TextCatalog.Get("Full version · Lifetime"),
        _ when value.Allowed => Badge(value) + "\n" + TextCatalog.Get("Expires: ") + Expiry(value),
        _ => TextCatalog.Get("Activation is required to continue.")
    };
}
