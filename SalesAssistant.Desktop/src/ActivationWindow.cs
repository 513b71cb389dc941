/*
 * Shows a window for activating the program on this computer: it reads a device UUID through the
 * supplied delegate, turns it into a machine request code for the user to copy, and accepts an
 * activation code that is typed in or read from a file. RefreshMachine runs at construction and on
 * Retry. When building the request throws InvalidDataException, it clears uuid and disables the
 * buttons. TryActivate activates through the given session, or through a new LicenseSession for
 * this UUID. On success it sets IsActivated, reports through successNotice and closes; on refusal
 * it shows a message for the returned status.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Called on every refresh; a null result is passed on to the request as an empty string.
    /// </summary>
    private readonly Func<string> uuidReader;
    private readonly Action<string> successNotice;
    private readonly string publicKey;
    private readonly string licensePath;
    private readonly TextBox machine = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 65,
        Padding = new Thickness(8)
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button copy;
    private readonly Button import;
    private readonly Button activate;
    /// <summary>
    /// Null while no machine code could be built; TryActivate refuses to run in that state.
    /// </summary>
    private string? uuid;
    /// <summary>
    /// Replaced by a copy bound to the current UUID when a refresh reads a different one.
    /// </summary>
    private LicenseSession? session;
    /// <summary>
    /// Set only after an allowed activation, so a caller can tell a successful close from the user
    /// simply closing the window.
    /// </summary>
    public bool IsActivated { get; private set; }
    public ActivationWindow(Func<string> uuidReader, string publicKey, string licensePath,
        DeviceBindingStatus reason = DeviceBindingStatus.MissingBinding,
        LicenseSession? session = null,
        Action<string>? successNotice = null)
    {
        this.uuidReader = uuidReader;
        this.publicKey = publicKey;
        this.licensePath = licensePath;
        this.session = session;
        // The default notice is a modal message box owned by this window.
        this.successNotice = successNotice ?? (message => MessageBox.Show(this, message, T("Activation successful"),
            MessageBoxButton.OK, MessageBoxImage.Information));
        Title = T("Activate CRM Sales Assistant");
        Width = 610; Height = 640; MinWidth = 520; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI");
        FontSize = 14;
        Background = System.Windows.Media.Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(25) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(new TextBlock { Text = "CRM Sales Assistant", FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 86, 139)) });
        panel.Children.Add(new TextBlock { Text = T("Copy this machine code and send it to your software provider. Then paste the activation code you receive below."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 14) });
        panel.Children.Add(machine);
        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(tools);
        // Clipboard errors are caught and turned into a hint to copy by hand.
        copy = Dialogs.Button(T("Copy machine code"), () =>
        {
            try
            {
                Clipboard.SetText(machine.Text);
                status.Text = T("Machine code copied.");
            }
            catch (Exception)
            {
                status.Text = T("Copy failed. Select the machine code and press Ctrl+C.");
            }
        });
        tools.Children.Add(copy);
        // Retry reads the UUID again and rebuilds the machine code and button state.
        tools.Children.Add(Dialogs.Button(T("Retry"), RefreshMachine));
        import = Dialogs.Button(T("Import authorization file"), () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CRM Sales Assistant authorization (*.salicense;*.json)|*.salicense;*.json|All files|*.*" };
            if (dialog.ShowDialog(this) == true) TryImportFile(dialog.FileName);
        });
        panel.Children.Add(new TextBlock { Text = T("Activation code"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) });
        var code = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100, Padding = new Thickness(8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 4) };
        System.Windows.Automation.AutomationProperties.SetName(code, T("Activation code"));
        panel.Children.Add(code);
        // Reads the text box when clicked, not when the button is built.
        activate = Dialogs.Button(T("Activate"), () => TryActivate(code.Text));
        activate.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        activate.Margin = new Thickness(0, 6, 0, 14);
        activate.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 86, 139));
        activate.Foreground = System.Windows.Media.Brushes.White;
        panel.Children.Add(activate);
        import.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        import.Margin = new Thickness(0, 8, 0, 8);
        panel.Children.Add(new Expander { Header = T("Import authorization file"), Content = import, IsExpanded = false, Foreground = System.Windows.Media.Brushes.DimGray });
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text = "Example Software Co · J. Rivera · 555-0100", Margin = new Thickness(0, 18, 0, 0) });
        panel.Children.Add(new TextBlock { Text = T("Your customer library is not changed by activation."),
            TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0) });
        RefreshMachine();
        // MissingBinding needs no message; other reasons appear only if the UUID was read, since a
        // failed refresh has already shown the invalid-device text.
        if (uuid != null && reason != DeviceBindingStatus.MissingBinding) ShowReason(reason);
    }
    private static string T(string text) => TextCatalog.Get(text);
    public bool TryImportFile(string path)
    {
        try
        {
            // Files over 24000 bytes are refused before reading; the thrown InvalidDataException
            // lands in the same catch as read errors.
            if (new FileInfo(path).Length > 24000)
                throw new InvalidDataException();
            // The file content goes through the same path as a pasted code.
            return TryActivate(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            status.Text = T("The authorization file could not be read. Please select a valid file.");
            return false;
        }
    }
    private void RefreshMachine()
    {
        // Called outside the try, so an exception from the delegate reaches the caller instead of
        // disabling the window.
        uuid = uuidReader();
        try
        {
            string version = typeof(ActivationWindow).Assembly.GetName().Version!.ToString(3);
            machine.Text = LicenseCodec.MachineRequest(uuid ?? "", version, ReadClientBuild(version));
            // A session bound to a different UUID (compared ignoring case) is swapped for a copy
            // for this device, both in LicenseRuntime and here.
            if (session != null && !string.Equals(session.DeviceUuid, uuid, StringComparison.OrdinalIgnoreCase))
            {
                var replacement = session.ForDevice(uuid!);
                LicenseRuntime.ReplaceSession(session, replacement);
                session = replacement;
            }
            // Re-enabling all three buttons and clearing the status undoes an earlier failed
            // refresh.
            copy.IsEnabled = import.IsEnabled = activate.IsEnabled = true;
            status.Text = string.Empty;
        }
        catch (InvalidDataException)
        {
            // Clearing uuid blocks TryActivate until a Retry succeeds.
            uuid = null;
            machine.Text = T("Machine code unavailable");
            copy.IsEnabled = import.IsEnabled = activate.IsEnabled = false;
            ShowReason(DeviceBindingStatus.InvalidDevice);
        }
    }
    internal static string ReadClientBuild(string version)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "app-build.json");
            // A missing file, or one over 16384 bytes, yields an empty build id.
            if (!File.Exists(path) || new FileInfo(path).Length > 16384) return "";
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // GetProperty throws KeyNotFoundException for a missing key, and GetString throws
            // InvalidOperationException for a non-string; both are caught below and give an empty
            // id.
            if (document.RootElement.GetProperty("Version").GetString() != version) return "";
            string value = document.RootElement.GetProperty("BuildId").GetString() ?? "";
            // For version 1.4.2, "1.4.2-a7" is kept while "1.4.3-a7" or "1.4.2_a7" give empty; the
            // id may hold only letters, digits, dots and hyphens, 1 to 80 of them.
            return value.StartsWith(version + "-", StringComparison.Ordinal)
                   && System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z0-9.-]{1,80}$") ? value : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { return ""; }
    }
    /// <summary>
    /// Any status not listed, MissingBinding included, gets the generic invalid-authorization text.
    /// </summary>
    private void ShowReason(DeviceBindingStatus reason) => status.Text = T(reason switch
    {
        DeviceBindingStatus.DifferentDevice => "This authorization belongs to another computer. Please import one issued for this machine code.",
        DeviceBindingStatus.InvalidDevice => "A valid system UUID could not be read. Retry or contact your software provider.",
        DeviceBindingStatus.TrialExpired => "Your 90-day trial has ended. Your customer records are preserved. Contact J. Rivera (555-0100) to purchase the full version and enter its activation code to continue.",
        DeviceBindingStatus.ClockError => "The computer date has changed unexpectedly. Check the date or contact your software provider.",
        DeviceBindingStatus.InvalidTrialState => "The trial record could not be verified. Contact your software provider. Your customer records are preserved.",
        _ => "The authorization is invalid. Please import the original file or paste the complete activation code."
    });
    public bool TryActivate(string content)
    {
        // No machine code could be built, so there is no device to bind the code to.
        if (uuid is null)
        {
            ShowReason(DeviceBindingStatus.InvalidDevice);
            return false;
        }
        try
        {
            // Uses the constructor's session, possibly rebound by RefreshMachine, or else a new
            // session for the current UUID, public key and license path.
            LicenseEvaluation evaluation = (session ?? new LicenseSession(uuid, publicKey, licensePath, null, null))
                .Activate(content, false);
            // A refused activation keeps the window open and explains the returned status.
            if (!evaluation.Allowed)
            {
                ShowReason(evaluation.Status);
                return false;
            }
            IsActivated = true;
            string message = T("CRM Sales Assistant is activated and ready to use.");
            // A Full license gets a fixed lifetime line; any other kind takes its text from
            // LicenseText.Status.
            message += "\n\n" + (evaluation.Kind == "Full" ? T("Full version · Lifetime") : LicenseText.Status(evaluation));
            // The notice runs before Close, so the default message box appears while this window
            // is still open.
            successNotice(message);
            Close();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = T("Authorization could not be saved. Please check folder permissions and try again.");
            return false;
        }
    }
}
