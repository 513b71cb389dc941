/*
 * Starts the desktop program through a fixed series of gates before any customer library opens: an
 * installation lock, a deployer state check, a pending-update check, then device binding and
 * licensing. Failures at these gates end the process with distinct exit codes. When binding is not
 * OK, a license lock or activation dialog must succeed before startup continues. A library path
 * then comes from the --library argument, the settings file or a picker, and is retried until a
 * main window opens or the user cancels. The settings file holds the last opened library path as a
 * JSON string.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SalesAssistant.Core;
using SalesAssistant.Deployment;

namespace SalesAssistant.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole run and released in OnExit; it stays null when TryAcquire reports the
    /// installation as already in use.
    /// </summary>
    private IDisposable? installationLock;

    protected override void OnExit(ExitEventArgs e)
    {
        installationLock?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// When the SA_SETTINGS environment variable is set, it replaces the per-user path under local
    /// application data.
    /// </summary>
    private static string SettingsFile => Environment.GetEnvironmentVariable("SA_SETTINGS")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalesAssistant", "settings.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        // The lock is taken before any other check. With --check-binding, every message box is
        // suppressed and only the exit code reports the outcome.
        installationLock = InstallationLock.TryAcquire(AppContext.BaseDirectory);
        if (installationLock is null)
        {
            if (!e.Args.Contains("--check-binding")) MessageBox.Show("CRM Sales Assistant or its updater is already running for this installation.\n\n此安装的软件或更新工具已在运行。");
            Shutdown(40);
            return;
        }
        if (DeployerProcess.Sell)
        {
            if (!e.Args.Contains("--check-binding")) MessageBox.Show("Use the salesassistant-deployer Sell command to finish and export this device.\n\n请使用 salesassistant-deployer 的“出售”命令完成出售并导出此设备。");
            Shutdown(43);
            return;
        }
        if (UpdateEngine.HasPendingRecovery(AppContext.BaseDirectory))
        {
            if (!e.Args.Contains("--check-binding"))
                MessageBox.Show("An update did not finish. Open the recovery tool at the following location, restore the previous program, then start again.\n\n更新尚未完成。请打开以下位置的更新工具恢复旧程序，再启动软件：\n\n" + Path.Combine(AppContext.BaseDirectory, "updater", "SalesAssistant.Updater.exe"));
            Shutdown(41);
            return;
        }
        DeviceBindingStatus status = DeviceAccess.CheckInstalled();
        if (e.Args.Contains("--check-binding"))
        {
            // A result of OK exits with 0. Any other status exits with 20 plus its enum value, so
            // a status whose value is 3 gives 23.
            Shutdown(status is DeviceBindingStatus.OK ? 0 : 20 + (int)status);
            return;
        }
        LicenseSession session = DeviceAccess.OpenSession();
        // Licensing is configured before the status branch because SafeCheck, Activation, Refresh
        // and Attach below all go through LicenseRuntime.
        LicenseRuntime.Configure(session, DeviceAccess.SystemUuid, DeviceAccess.PublicKey, DeviceAccess.LicensePath);
        if (status is not DeviceBindingStatus.OK)
        {
            TextCatalog.Language = Preferences.Current.Language;
            // Explicit shutdown keeps closing the lock or activation dialog from ending the
            // application, which the default last-window-closed mode would do.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (status is DeviceBindingStatus.LicenseExpired or DeviceBindingStatus.LicenseSequenceStale or DeviceBindingStatus.CommercialPeriodElapsed)
            {
                string? repairCode = null;
                // The string stored in the settings file is passed as repairCode. A missing file
                // or unreadable content leaves it null.
                try { if (File.Exists(SettingsFile)) repairCode = JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsFile)); }
                catch { }
                // SafeCheck supplies a fallback decision. An exception from CheckAccess is
                // swallowed only for CommercialPeriodElapsed; for the other two statuses it
                // escapes OnStartup.
                LicenseDecision decision = LicenseRuntime.SafeCheck();
                try { decision = session.CheckAccess(repairCode); }
                catch when (status == DeviceBindingStatus.CommercialPeriodElapsed) { }
                LicenseLockWindow locked = new(decision, repairCode, false) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                locked.ShowDialog();
                // The session is checked again after the dialog closes. If it is still not
                // allowed, the process exits with 20 plus the status value.
                if (!session.Check().Allowed) { Shutdown(20 + (int)status); return; }
            }
            else
            {
                // First start or a stolen or tampered installation: require the factory authorisation QR code.
                ActivationWindow activation = LicenseRuntime.Activation(null, status);
                activation.ShowDialog();
                if (!activation.IsActivated) { Shutdown(20 + (int)status); return; }
            }
        }
        TextCatalog.Language = Preferences.Current.Language;
        base.OnStartup(e);
        // The mode is set back to explicit after base.OnStartup so that closing the library picker
        // cannot end the program before a main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Every dispatcher exception is marked handled. License exceptions trigger a license
        // refresh, and all others are shown as a warning with their message localised.
        DispatcherUnhandledException += (_, args) =>
        {
            if (args.Exception is LicenseRequiredException) LicenseRuntime.Refresh();
            else MessageBox.Show(TextCatalog.Get(args.Exception.Message), TextCatalog.Get("操作未完成"), MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        string? path = null;
        // With args "--library a.salesdb", option is 0 and 1 < 2, so path becomes a.salesdb. A
        // trailing "--library" with no value falls back to the settings file.
        int option = Array.IndexOf(e.Args, "--library");
        if (option >= 0 && option + 1 < e.Args.Length) path = e.Args[option + 1];
        else
        {
            try { if (File.Exists(SettingsFile)) path = JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsFile)); }
            catch { }
        }
        // A stored path whose file no longer exists is treated like no path at all.
        if (path is null || !File.Exists(path)) path = SelectLibrary();
        // Each failed MainWindow construction shows the error and reopens the picker. The loop
        // ends on success or when the picker returns null.
        while (path is not null)
        {
            try
            {
                MainWindow window = new(path);
                MainWindow = window;
                // The close mode switches only once a window was built, so closing the main window
                // now ends the program.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
                LicenseRuntime.Attach(window);
                // The path is remembered only after the window opened, so a library that fails to
                // open is never stored.
                Remember(path);
                break;
            }
            catch (Exception ex)
            {
                MessageBox.Show(TextCatalog.Get(ex.Message), TextCatalog.Get("客户库无法打开，请选择其他客户库"), MessageBoxButton.OK, MessageBoxImage.Warning);
                path = SelectLibrary();
            }
        }
        if (path is null) Shutdown();
    }

    /// <summary>
    /// The full path is stored so that a relative --library argument still resolves from a
    /// different working directory. When required is false, any failure is ignored; when true, it
    /// propagates after cleanup. The finally block deletes the temp file only if the move did not
    /// consume it.
    /// </summary>
    internal static void Remember(string path, bool required = false)
    {
        // Atomic replacement avoids a truncated startup settings file after a power interruption.
        string temp = SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(Path.GetFullPath(path)));
            File.Move(temp, SettingsFile, true);
        }
        catch when (!required) { }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static string DefaultDatabaseDirectory()
    {
        // Keep the database out of the replaceable program folder while remaining easy to find and back up.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CRM Sales Assistant");
    }

    private string? SelectLibrary()
    {
        // The result stays null unless a file dialog was confirmed, because closing the picker any
        // other way returns without setting it.
        string? result = null;
        Window window = new()
        {
            Title = TextCatalog.Get("销售助手 · 选择客户库"),
            Width = 470,
            Height = 285,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize
        };
        StackPanel panel = new() { Margin = new Thickness(25) };
        panel.Children.Add(new TextBlock { Text = TextCatalog.Get("欢迎使用本地销售助手"), FontSize = 23, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = TextCatalog.Get("请选择客户库。资料只保存在你选择的本地文件中。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
        panel.Children.Add(Dialogs.Button(TextCatalog.Get("新建客户库"), () =>
        {
            string initialDirectory = DefaultDatabaseDirectory();
            // If the default folder cannot be created, the save dialog starts in Documents
            // instead.
            try { Directory.CreateDirectory(initialDirectory); }
            catch { initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                InitialDirectory = initialDirectory,
                Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),
                FileName = TextCatalog.Get("客户库.salesdb"),
                AddExtension = true,
                DefaultExt = ".salesdb"
            };
            // Setting DialogResult closes the modal picker, which returns control to the
            // ShowDialog call below.
            if (dialog.ShowDialog(window) == true) { result = dialog.FileName; window.DialogResult = true; }
        }));
        panel.Children.Add(Dialogs.Button(TextCatalog.Get("打开已有客户库"), () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*") };
            if (dialog.ShowDialog(window) == true) { result = dialog.FileName; window.DialogResult = true; }
        }));
        window.Content = panel;
        Localization.Apply(window);
        window.ShowDialog();
        return result;
    }
}
