/*
 * Holds the handlers behind the advanced database options: reading and importing a purchaser
 * authorization, copying a device request code, registering the current or a new database to this
 * device, toggling copy checks, and copying, backing up or restoring the library file. The
 * authorization steps need LicenseRuntime.Session and throw when it or its owner license is
 * missing. Errors are caught and shown on the window passed in. Most file operations call
 * LeaveCurrent first, so an unsaved contact is settled before the library changes, and relocations
 * open the new file through SwitchLibrary.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    // Advanced database options: purchaser details, device code, authorization
    // import, database protection and copy checks.
    void ShowOwnerInfo(TextBlock info)
    {
        // With no session or no installed owner, the "not installed" text is shown. Otherwise the
        // first line is purchaser and translated role, and the second line is the purchase id.
        var owner = LicenseRuntime.Session?.CurrentOwner();
        info.Text = owner == null ? TextCatalog.Get("Advanced authorization is not installed.") : owner.Purchaser + " · " + TextCatalog.Get(owner.Role) + "\n" + owner.PurchaseId;
    }

    void ApplyOwnershipTools(AdvancedDatabaseOptions options, CheckBox ownership, StackPanel tools)
    {
        // Unchecked and indeterminate both disable the tools. The preference is saved at once, not
        // when the options window closes.
        options.OwnershipToolsEnabled = ownership.IsChecked == true;
        tools.Visibility = options.OwnershipToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
        Preferences.Save();
    }

    void CopyAdvancedDeviceCode(Window owner)
    {
        try
        {
            var session = LicenseRuntime.Session ?? throw new InvalidOperationException("Activation required.");
            using var device = DeviceIdentity.LoadOrCreate(DeviceIdentityDirectory);
            var version = typeof(Contact).Assembly.GetName().Version!.ToString(3);
            // The request code combines the session's device UUID, the version, the client build
            // and this device's public key, and is placed on the clipboard for the user to send.
            Clipboard.SetText(LicenseCodec.MachineRequestV3(session.DeviceUuid, version, ActivationWindow.ReadClientBuild(version), device.PublicKey));
            Status(TextCatalog.Get("Advanced device code copied."));
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
    }

    void ImportAdvancedAuthorization(Window owner, TextBlock info)
    {
        var dialog = Dialogs.Shell(owner, TextCatalog.Get("Import advanced authorization"), 640, 360, out var panel, out var actions);
        var input = Dialogs.Text("", true);
        panel.Children.Add(input);
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Activate"), () =>
        {
            try
            {
                var session = LicenseRuntime.Session ?? throw new InvalidOperationException("Activation required.");
                // The same normalized text is used for the license read, the device-binding check
                // and Activate, so all three see identical input.
                var normalized = LicenseCodec.Normalize(input.Text);
                var license = OwnerLicense.Read(normalized, session.IssuerPublicKey);
                // A license that fails to parse and one bound to another device produce the same
                // message.
                if (license == null || DeviceBinding.Verify(normalized, session.DeviceUuid, session.IssuerPublicKey) != DeviceBindingStatus.Allowed)
                    throw new InvalidDataException(TextCatalog.Get("Advanced authorization is invalid for this device."));
                var current = session.CurrentOwner();
                // It counts as a replacement only when a different purchase id is already
                // installed. Re-importing the same purchase, or importing with none installed,
                // skips the warning.
                var replace = current != null && current.PurchaseId != license.PurchaseId;
                if (replace && MessageBox.Show(dialog, TextCatalog.Get("Change purchaser authorization? Protected databases belonging to the previous purchaser will no longer open."), TextCatalog.Get("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // DatabaseAccess.Check runs against the open library before Activate. If it
                // throws, the catch shows the error and the session has not been activated yet.
                DatabaseAccess.Check(LibraryPath, license);
                if (!session.Activate(normalized, replace).Allowed)
                    throw new InvalidDataException(TextCatalog.Get("Advanced authorization is invalid for this device."));
                ShowOwnerInfo(info);
                // Setting DialogResult closes the modal dialog; this line is reached only after
                // activation succeeds.
                dialog.DialogResult = true;
            }
            catch (Exception ex) { Dialogs.Error(dialog, ex); }
        }));
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("Cancel"), dialog.Close));
        dialog.ShowDialog();
    }

    void ProtectDatabase(Window owner, string path, bool create)
    {
        try
        {
            var license = LicenseRuntime.Session?.CurrentOwner() ?? throw new InvalidOperationException(TextCatalog.Get("Advanced authorization is not installed."));
            if (MessageBox.Show(owner, license.Purchaser + " · " + TextCatalog.Get(license.Role) + "\n\n" + TextCatalog.Get("Register this database to this device? A backup is kept first. Earlier copies remain unprotected. Older software cannot open the protected database."), TextCatalog.Get("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            using var device = DeviceIdentity.LoadOrCreate(DeviceIdentityDirectory);
            // The local device key must equal the key named in the license; otherwise registration
            // stops before any file is created or adopted.
            if (device.PublicKey != license.DevicePublicKey)
                throw new InvalidDataException(TextCatalog.Get("This device key does not match the advanced authorization. Request a replacement authorization."));
            // For a new database, a ContactStore is constructed on the chosen path before Adopt
            // registers it to the license and device.
            if (create) new ContactStore(path);
            DatabaseAccess.Adopt(path, license, device);
            if (create)
            {
                // A newly created protected database becomes the open library and the options
                // window closes. Protecting the current database only reports status.
                SwitchLibrary(path);
                owner.Close();
            }
            else Status(TextCatalog.Get("Database protection enabled."));
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
    }

    void ProtectCurrentDatabase(Window owner)
    {
        if (LeaveCurrent()) ProtectDatabase(owner, LibraryPath, false);
    }

    void CreateProtectedDatabase(Window owner)
    {
        if (!LeaveCurrent()) return;
        // Overwrite prompting is off because existing files are rejected outright below rather
        // than replaced.
        var dialog = new SaveFileDialog { Filter = "CRM (*.salesdb)|*.salesdb", DefaultExt = ".salesdb", AddExtension = true, OverwritePrompt = false };
        if (dialog.ShowDialog(owner) != true) return;
        if (File.Exists(dialog.FileName)) { MessageBox.Show(owner, TextCatalog.Get("Choose a new file name.")); return; }
        ProtectDatabase(owner, dialog.FileName, true);
    }

    void ApplyCopyChecks(Window owner, AdvancedDatabaseOptions options, CheckBox copies)
    {
        try
        {
            // Enabling copy checks first requires the current contact to be settled. If
            // LeaveCurrent refuses, the box is unticked again and no preference changes. Disabling
            // skips both steps.
            if (copies.IsChecked == true)
            {
                if (!LeaveCurrent()) { copies.IsChecked = false; return; }
                DatabaseIdentity.EnableCopies(LibraryPath);
            }
            options.CopyChecksEnabled = copies.IsChecked == true;
            Preferences.Save();
            ConfigureCopyChecks();
        }
        catch (Exception ex)
        {
            // On failure the checkbox goes back to the last saved option value, keeping the UI and
            // the preferences in step.
            copies.IsChecked = options.CopyChecksEnabled;
            Dialogs.Error(owner, ex);
        }
    }

    // Database location: open its folder, recycle bin, copy elsewhere, back up and restore.
    void OpenLibraryFolder() => OpenLocal(Path.GetDirectoryName(LibraryPath));

    void OpenRecycleBinFrom(Window w)
    {
        // The options window closes before the recycle bin is shown.
        w.Close();
        ShowRecycleBin();
    }

    void CopyLibraryTo(Window w, TextBox location)
    {
        if (!LeaveCurrent()) return;
        var dialog = new SaveFileDialog
        {
            Title = TextCatalog.Get("Choose new database location"),
            Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),
            FileName = Path.GetFileName(LibraryPath),
            DefaultExt = ".salesdb", AddExtension = true, OverwritePrompt = false
        };
        if (dialog.ShowDialog(w) != true) return;
        try
        {
            // The file is copied to the chosen location, the copy is opened as the library, and
            // the location box shows the new LibraryPath. If copying throws, the current library
            // stays open.
            LibraryTransfer.CopyToLocation(LibraryPath, dialog.FileName);
            SwitchLibrary(dialog.FileName);
            location.Text = LibraryPath;
            Status(TextCatalog.Get("Database copied. The original file has been kept."));
        }
        catch (Exception ex) { Dialogs.Error(w, ex); }
    }

    void BackUpLibraryFrom(Window w) => BackUpLibrary(w);

    void RestoreLibraryBackup(Window w)
    {
        if (!LeaveCurrent()) return;
        var source = new OpenFileDialog { Title = TextCatalog.Get("选择备份"), Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*") };
        if (source.ShowDialog(w) != true) return;
        // The default restored file name carries a yyyyMMdd-HHmmss timestamp, so repeated restores
        // get distinct names.
        var target = new SaveFileDialog
        {
            Title = TextCatalog.Get("保存恢复后的客户库"),
            Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),
            FileName = $"Restored-{DateTime.Now:yyyyMMdd-HHmmss}.salesdb",
            DefaultExt = ".salesdb", AddExtension = true
        };
        if (target.ShowDialog(w) != true) return;
        try
        {
            // The backup is restored into the chosen target file, which is then opened, and the
            // options window closes.
            LibraryTransfer.Restore(source.FileName, target.FileName);
            SwitchLibrary(target.FileName);
            w.Close();
            Status(TextCatalog.Get("已恢复并打开客户库，原库保留"));
        }
        catch (Exception ex) { Dialogs.Error(w, ex); }
    }
}
