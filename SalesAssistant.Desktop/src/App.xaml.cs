/*
 * Runs startup in a fixed order: it takes a per-installation lock, refuses to start while an
 * update recovery is pending, checks the device binding and configures the license runtime before
 * any window opens. When the device is not allowed, it shows a lock or activation dialog and exits
 * unless the license then passes. It then picks a customer library from a --library argument, the
 * remembered settings file or a default folder. It keeps offering the selection window until a
 * MainWindow opens or the user cancels. The chosen path is saved to the settings file as a JSON
 * string, written through a temporary file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole process and released in OnExit, so while it is held another instance or
    /// the updater cannot acquire it for the same installation folder.
    /// </summary>
    private IDisposable? installationLock;
    protected override void OnExit(ExitEventArgs e) { installationLock?.Dispose(); base.OnExit(e); }
    /// <summary>
    /// SA_SETTINGS overrides the per-user location; the file holds one JSON-serialized string, the
    /// full path of the last library.
    /// </summary>
    private static string SettingsFile => Environment.GetEnvironmentVariable("SA_SETTINGS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalesAssistant", "settings.json");
    protected override void OnStartup(StartupEventArgs e)
    {
        installationLock = SalesAssistant.Deployment.InstallationLock.TryAcquire(AppContext.BaseDirectory);
        // With --check-binding the run is silent and reports only through the exit code; exit code
        // 40 means the lock was not acquired.
        if (installationLock is null) { if (!e.Args.Contains("--check-binding")) MessageBox.Show("CRM Sales Assistant or its updater is already running for this installation.\n\n此安装的软件或更新工具已在运行。", "CRM Sales Assistant"); Shutdown(40); return; }
        if (SalesAssistant.Deployment.UpdateEngine.HasPendingRecovery(AppContext.BaseDirectory)) { if (!e.Args.Contains("--check-binding")) MessageBox.Show("An update did not finish. Open the recovery tool at the following location, restore the previous program, then start again.\n\n更新尚未完成。请打开以下位置的更新工具恢复旧程序，再启动软件：\n\n" + Path.Combine(AppContext.BaseDirectory, "updater", "SalesAssistant.Updater.exe"), "CRM Sales Assistant"); Shutdown(41); return; }
        var deviceStatus = DeviceAccess.CheckInstalled();
        // Check mode exits with 0 when the device is allowed, otherwise 20 plus the numeric
        // status, so a status of value 3 gives 23. It returns before any license session is
        // opened.
        if (e.Args.Contains("--check-binding")) { Shutdown(deviceStatus == SalesAssistant.Core.DeviceBindingStatus.Allowed ? 0 : 20 + (int)deviceStatus); return; }
        var licenseSession = DeviceAccess.OpenSession();
        LicenseRuntime.Configure(licenseSession, DeviceAccess.SystemUuid, DeviceAccess.PublicKey, DeviceAccess.LicensePath);
        if (deviceStatus != SalesAssistant.Core.DeviceBindingStatus.Allowed)
        {
            // Set here as well because the lock and activation dialogs appear before the normal
            // language setup below.
            TextCatalog.Language = Preferences.Current.Language;
            // Closing these dialogs must not end the application before a main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (deviceStatus is SalesAssistant.Core.DeviceBindingStatus.TrialExpired or SalesAssistant.Core.DeviceBindingStatus.ClockError or SalesAssistant.Core.DeviceBindingStatus.InvalidTrialState)
            {
                string? oldCustomers = null;
                // Reads the same settings file that stores the remembered library path; any read
                // or parse failure leaves the value null.
                try { if (File.Exists(SettingsFile)) oldCustomers = JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsFile)); } catch { }
                new LicenseLockWindow(LicenseRuntime.SafeCheck(), oldCustomers, false) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
                // Startup continues only if the session check passes after the dialog closes;
                // otherwise the exit code is 20 plus the status.
                if (!licenseSession.Check().Allowed) { Shutdown(20 + (int)deviceStatus); return; }
            }
            else
            {
                var activation = LicenseRuntime.Activation(null, deviceStatus);
                activation.ShowDialog();
                if (!activation.IsActivated) { Shutdown(20 + (int)deviceStatus); return; }
            }
        }
        TextCatalog.Language = Preferences.Current.Language;
        base.OnStartup(e); ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Every unhandled UI exception is marked handled so the program keeps running; license
        // exceptions trigger a refresh instead of a message box.
        DispatcherUnhandledException += (_, args) =>
        {
            if (args.Exception is SalesAssistant.Core.LicenseRequiredException) LicenseRuntime.Refresh();
            else MessageBox.Show(TextCatalog.Get(args.Exception.Message), TextCatalog.Get("操作未完成"), MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        string? path = null;
        // Resolution failures (a missing argument value, an unreadable settings file or a missing
        // library file) fall back to the selection window instead of ending startup.
        try { path = ResolveStartupLibrary(e.Args, SettingsFile, DefaultDatabaseDirectory()); }
        catch (Exception ex) { MessageBox.Show(TextCatalog.Get(ex.Message), TextCatalog.Get("客户库无法打开，请选择其他客户库"), MessageBoxButton.OK, MessageBoxImage.Warning); path = SelectLibrary(); }
        // Each time MainWindow construction throws, the user picks another path; a cancelled
        // selection returns null and ends the loop.
        while (path != null)
        {
            try
            {
                // The path is remembered only after the window is shown, so a library that failed
                // to open is never saved. ShutdownMode switches to main-window close only at this
                // point.
                var w = new MainWindow(path); MainWindow = w; ShutdownMode = ShutdownMode.OnMainWindowClose; w.Show(); LicenseRuntime.Attach(w); Remember(path);
                break;
            }
            catch (Exception ex) { MessageBox.Show(TextCatalog.Get(ex.Message), TextCatalog.Get("客户库无法打开，请选择其他客户库"), MessageBoxButton.OK, MessageBoxImage.Warning); path = SelectLibrary(); }
        }
        // A null path here means the selection window was closed without a choice.
        if (path is null) Shutdown();
    }
    internal static void Remember(string path, bool required = false)
    {
        // The temp file sits beside the settings file so File.Move with overwrite replaces it in
        // one step, and the GUID keeps concurrent writers apart.
        var temp = SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Errors are swallowed unless required is true; the finally removes a leftover temp file
        // in either case.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(Path.GetFullPath(path)));
            File.Move(temp, SettingsFile, true);
        }
        catch when (!required) { }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static string DefaultDatabaseDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CRM Sales Assistant");
    /// <summary>
    /// An explicit --library argument wins, then the settings file, then the default folder. With
    /// args {"--library", "a.salesdb"} that file must exist or FileNotFoundException is thrown, and
    /// the settings file is not read.
    /// </summary>
    internal static string ResolveStartupLibrary(string?[] args, string settingsFile, string defaultDirectory)
    {
        string? reopened = null;
        var requestedIndex = Array.IndexOf(args, "--library");
        // Once either source is present, a blank or nonexistent path is an error rather than a
        // fallback to the default folder.
        var remembered = requestedIndex >= 0 || File.Exists(settingsFile);
        if (requestedIndex >= 0)
        {
            // A --library flag given as the last argument has no value and is treated as an error.
            if (requestedIndex + 1 >= args.Length) throw new ArgumentException(TextCatalog.Get("找不到原客户资料文件，请重新选择原文件。"));
            reopened = args[requestedIndex + 1];
        }
        else if (remembered)
        {
            try { reopened = JsonSerializer.Deserialize<string>(File.ReadAllText(settingsFile)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { throw new InvalidDataException(TextCatalog.Get("无法读取上次使用的客户库位置，请选择原客户库。"), ex); }
        }
        if (remembered)
        {
            if (string.IsNullOrWhiteSpace(reopened) || !File.Exists(reopened)) throw new FileNotFoundException(TextCatalog.Get("找不到原客户资料文件，请重新选择原文件。"));
            return Path.GetFullPath(reopened);
        }
        if (!Path.IsPathFullyQualified(defaultDirectory)) throw new DirectoryNotFoundException(TextCatalog.Get("无法确定客户资料的默认保存位置。"));
        Directory.CreateDirectory(defaultDirectory);
        var current = Path.Combine(defaultDirectory, "Customers.salesdb");
        var legacyChinese = Path.Combine(defaultDirectory, "客户库.salesdb");
        // Customers.salesdb is preferred. The legacyChinese name is used only when that file
        // exists and the current one does not. If neither exists, the current name is returned
        // even though the file is not there yet.
        return File.Exists(current) || !File.Exists(legacyChinese) ? current : legacyChinese;
    }
    string? SelectLibrary()
    {
        string? path = null;
        // The callback stores the chosen file; path stays null if the window closes without a
        // choice.
        var w = CreateLibrarySelectionWindow(p => path = p);
        w.ShowDialog();
        return path;
    }
    internal static Window CreateLibrarySelectionWindow(Action<string> select)
    {
        var w = new Window { Title = TextCatalog.Get("销售助手 · 选择客户库"), FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"), Width = 520, Height = 340, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize };
        var p = new StackPanel { Margin = new Thickness(25) };
        p.Children.Add(new TextBlock { Text = TextCatalog.Get("欢迎使用本地销售助手"), FontSize = 23, Margin = new Thickness(0, 0, 0, 12) });
        p.Children.Add(new TextBlock { Text = TextCatalog.Get("这是客户资料的保存位置。以后请从桌面的 CRM Sales Assistant 打开软件。\n.salesdb 文件存放客户资料，不是程序，请保留。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15), FontSize = 15 });
        // If the default folder cannot be created, the save dialog starts in Documents. Setting
        // DialogResult closes the modal window.
        p.Children.Add(Dialogs.Button(TextCatalog.Get("新建客户库"), () => { var initial = DefaultDatabaseDirectory(); try { Directory.CreateDirectory(initial); } catch { initial = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } var f = new SaveFileDialog { InitialDirectory = initial, Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"), FileName = TextCatalog.Get("客户库.salesdb"), AddExtension = true, DefaultExt = ".salesdb" }; if (f.ShowDialog(w) == true) { select(f.FileName); w.DialogResult = true; } }));
        p.Children.Add(Dialogs.Button(TextCatalog.Get("打开已有客户库"), () => { var f = new OpenFileDialog { Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*") }; if (f.ShowDialog(w) == true) { select(f.FileName); w.DialogResult = true; } }));
        w.Content = p;
        Localization.Apply(w);
        return w;
    }
}
