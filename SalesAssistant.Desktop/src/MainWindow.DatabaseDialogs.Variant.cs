/*
 * Builds the database-management and authorization dialogs that live inside the main window, plus
 * a static builder for the About and notices windows. The nested dialog classes keep references to
 * the main window and their own controls, and pass each button action on to main-window methods
 * such as LeaveCurrent, SwitchLibrary and Status. Most actions that replace or change the open
 * database first call LeaveCurrent and stop if it returns false. They then show a file picker, do
 * the transfer and switch the window to the resulting file. Errors are caught per action and shown
 * through Dialogs.Error against the owning window. The About builder reads the version, licence
 * state and embedded resources when the window is built, and wires buttons for activation, notices
 * and updates.
 */
using System;
using System.Collections.Generic;
using System.IO; using System.Text.Json; using System.IO.Compression; using System.Diagnostics; using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class AdvancedIdentityDialog
    {
        /// <summary>
        /// Builds a modal dialog with one text box, where the Activate button checks the pasted
        /// authorization against the current licence session and this device before activating it.
        /// The dialog closes with DialogResult true only when every check passes. Any exception
        /// keeps the dialog open and shows the error.
        /// </summary>
        public void ImportAuthorization()
        {
            StackPanel panel, buttons;
            var dialog = Dialogs.Shell(owner, TextCatalog.Get("Import advanced authorization"), 640, 360, out panel, out buttons);
            var input = Dialogs.Text("", true);
            panel.Children.Add(input);
            buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Activate"), () =>
            {
                try
                {
                    // A licence session must already exist; without one the import fails before
                    // the text is even normalized.
                    var session = LicenseRuntime.Session ?? throw new InvalidOperationException("Activation required.");
                    // The normalized text is what reading, device verification and activation all
                    // receive, so all three see the same form.
                    string text = LicenseCodec.Normalize(input.Text);
                    var record = OwnerLicense.Read(text, session.IssuerPublicKey);
                    // The record must parse under the issuer key and the device binding must
                    // report Ok for this device's UUID; either failure gives the same message.
                    if (record == null || DeviceBinding.Verify(text, session.DeviceUuid, session.IssuerPublicKey) != DeviceBindingStatus.Ok)
                        throw new InvalidDataException(TextCatalog.Get("Advanced authorization is invalid for this device."));
                    var current = session.CurrentOwner();
                    // changed is true only when an owner is already installed and its purchase id
                    // differs. A first install with no current owner counts as unchanged and skips
                    // the confirmation.
                    bool changed = current != null && current.PurchaseId != record.PurchaseId;
                    // Declining returns from the handler without closing the dialog, so the user
                    // can edit the text or cancel.
                    if (changed && MessageBox.Show(dialog, TextCatalog.Get("Change purchaser authorization? Protected databases belonging to the previous purchaser will no longer open."), TextCatalog.Get("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                    // The open database is checked against the new record before activation, so if
                    // this throws, Activate is never reached.
                    DatabaseAccess.Check(yd.LibraryPath, record);
                    // Activate receives changed; a result whose Allowed is false is reported with
                    // the same invalid-device message.
                    if (!session.Activate(text, changed).Allowed)
                        throw new InvalidDataException(TextCatalog.Get("Advanced authorization is invalid for this device."));
                    // ye runs only after a successful activation and before the dialog closes.
                    ye();
                    dialog.DialogResult = true;
                }
                catch (Exception error) { Dialogs.Error(dialog, error); }
            }));
            buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Cancel"), dialog.Close));
            dialog.ShowDialog();
        }
        /// <summary>
        /// Registers a database file to the installed owner and this device, optionally
        /// constructing a store first. The owner comes from the current licence session. The user
        /// must accept the warning, and the device key loaded from the identity directory must
        /// equal the key recorded in the authorization.
        /// </summary>
        public void Protect(string path,bool create)
        {
            try
            {
                var owner=LicenseRuntime.Session?.CurrentOwner()??throw new InvalidOperationException(TextCatalog.Get("Advanced authorization is not installed."));
                if(MessageBox.Show(this.owner,owner.Purchaser+" · "+TextCatalog.Get(owner.Role)+"\n\n"+TextCatalog.Get("Register this database to this device? A backup is kept first. Earlier copies remain unprotected. Older software cannot open the protected database."),TextCatalog.Get("Confirm"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
                // The device identity is disposed when the method ends, after Adopt has used it.
                using var device=DeviceIdentity.LoadOrCreate(MainWindow.DeviceIdentityDirectory);
                // This check runs before any file is touched, so a key mismatch leaves the target
                // unchanged.
                if(device.PublicKey!=owner.DevicePublicKey)throw new InvalidDataException(TextCatalog.Get("This device key does not match the advanced authorization. Request a replacement authorization."));
                // Only when create is true is a ContactStore constructed on the path, ahead of
                // Adopt.
                if(create)new ContactStore(path);
                DatabaseAccess.Adopt(path,owner,device);
                // A newly created protected file becomes the open database and the owning dialog
                // closes; protecting the current file only reports a status.
                if(create)
                {
                    yd.SwitchLibrary(path);
                    this.owner.Close();
                }
                else yd.Status(TextCatalog.Get("Database protection enabled."));
            }catch(Exception error){Dialogs.Error(this.owner,error);}
        }
        public void ProtectCurrent()
        {
            // LeaveCurrent must return true before the open file is protected in place; create is
            // false, so no new store is constructed.
            if(yd.LeaveCurrent())Protect(yd.LibraryPath,false);
        }
        public void ProtectNew()
        {
            if(!yd.LeaveCurrent())return;
            // Overwrite prompting is off; an existing name is refused after the picker closes, so
            // protection never targets a file that already exists.
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="CRM (*.salesdb)|*.salesdb",DefaultExt=".salesdb",AddExtension=true,OverwritePrompt=false};
            if(dialog.ShowDialog(owner)==true)
            {
                if(File.Exists(dialog.FileName)){MessageBox.Show(owner,TextCatalog.Get("Choose a new file name."));return;}
                Protect(dialog.FileName,true);
            }
        }
        /// <summary>
        /// Turning the box on requires leaving the current database and enabling copies on it
        /// before the preference is saved; turning it off only saves. If LeaveCurrent refuses, the
        /// box is unchecked again and nothing is saved.
        /// </summary>
        public void CopyChecksChanged(object sender,RoutedEventArgs e)
        {
            try
            {
                if(copies.IsChecked==true)
                {
                    if(!yd.LeaveCurrent()){copies.IsChecked=false;return;}
                    DatabaseIdentity.EnableCopies(yd.LibraryPath);
                }
                options.CopyChecksEnabled=copies.IsChecked==true;Preferences.Save();yd.ConfigureCopyChecks();
            }catch(Exception error){copies.IsChecked=options.CopyChecksEnabled;Dialogs.Error(owner,error);}
        }
    }
    private sealed class SelectionReset
    {
        public ComboBox box;
        public void Clear(){box.SelectedValue="";}
    }
    /// <summary>
    /// State for the database management window: main gives access to the open library and its
    /// actions, w is the owner for pickers and messages, and reportOffset pages through merge
    /// reports in steps of 50.
    /// </summary>
    private sealed class DatabaseDialog
    {
        public MainWindow main;
        public Window w;
        public TextBox location;
        public ListBox reports;
        public int reportOffset;
        public TextBox preview;
        public void OpenFolder()
        {
            // Opens the folder that holds the current database file, not the file itself.
            main.OpenLocal(Path.GetDirectoryName(main.LibraryPath));
        }
        public void OpenRecycleBin()
        {
            // This dialog closes before the recycle bin is shown.
            w.Close();
            main.ShowRecycleBin();
        }
        /// <summary>
        /// Copies the open database to a chosen path and switches to the copy; the source file is
        /// left in place.
        /// </summary>
        public void MoveDatabase()
        {
            if(!main.LeaveCurrent())return;
            var dialog=new Microsoft.Win32.SaveFileDialog{Title=TextCatalog.Get("Choose new database location"),Filter=TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),FileName=Path.GetFileName(main.LibraryPath),DefaultExt=".salesdb",AddExtension=true,OverwritePrompt=false};
            if(dialog.ShowDialog(w)!=true)return;
            try
            {
                LibraryTransfer.CopyToLocation(main.LibraryPath,dialog.FileName);
                main.SwitchLibrary(dialog.FileName);
                // The location box is refreshed from main.LibraryPath after the switch, so it
                // shows the path the window actually opened.
                location.Text=main.LibraryPath;
                main.Status(TextCatalog.Get("Database copied. The original file has been kept."));
            }catch(Exception error){Dialogs.Error(w,error);}
        }
        public void BackUp()
        {
            main.BackUpLibrary(w);
        }
        public void ImportActBackup()
        {
            main.ImportActBackup(w);
        }
        public void ShowActImportReports()
        {
            main.ShowActImportReports(w);
        }
        /// <summary>
        /// Asks for a backup and then a destination, restores into the destination and opens it.
        /// Cancelling either picker ends the method without changes. The suggested name embeds
        /// local time to the second.
        /// </summary>
        public void RestoreBackup()
        {
            if(!main.LeaveCurrent())return;
            var source=new Microsoft.Win32.OpenFileDialog{Title=TextCatalog.Get("选择备份"),Filter=TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*")};
            if(source.ShowDialog(w)!=true)return;
            var target=new Microsoft.Win32.SaveFileDialog{Title=TextCatalog.Get("保存恢复后的客户库"),Filter=TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb"),FileName=$"Restored-{DateTime.Now:yyyyMMdd-HHmmss}.salesdb",DefaultExt=".salesdb",AddExtension=true};
            if(target.ShowDialog(w)!=true)return;
            try
            {
                LibraryTransfer.Restore(source.FileName,target.FileName);
                main.SwitchLibrary(target.FileName);
                // The dialog closes only after restore and switch succeed; on error it stays open
                // with the message shown.
                w.Close();
                main.Status(TextCatalog.Get("已恢复并打开客户库，原库保留"));
            }catch(Exception error){Dialogs.Error(w,error);}
        }
        public void LoadReports()
        {
            // Fetches at most 50 reports starting at reportOffset and labels each with its local
            // time and change count, for example "… · 7 changes".
            reports.ItemsSource=LibraryTransfer.QueryMergeReports(main.contacts,reportOffset,50)
                .Select(r=>new ReportDisplay($"{r.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  {r.ChangeCount} {TextCatalog.Get("changes")}",r))
                .ToList();
        }
        public void PreviousReports()
        {
            // Clamped at zero, so from offset 30 the page goes back to 0 rather than -20.
            reportOffset=Math.Max(0,reportOffset-50);
            LoadReports();
        }
        public void NextReports()
        {
            // A full page of 50 is taken to mean more may follow. With exactly 100 reports, Next
            // from offset 50 loads an empty page at 100, and a further Next does nothing because
            // the count is 0.
            if(reports.Items.Count==50)
            {
                reportOffset+=50;
                LoadReports();
            }
        }
        public void MergeDatabase()
        {
            if(!main.LeaveCurrent())return;
            var dialog=new Microsoft.Win32.OpenFileDialog{Title=TextCatalog.Get("选择要合并的备份或客户库"),Filter=TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*")};
            if(dialog.ShowDialog(w)!=true)return;
            // Nothing is merged in this method; the chosen file goes to OpenComparison with this
            // dialog as owner.
            main.OpenComparison(w,dialog.FileName);
        }
        public void SwitchDatabase()
        {
            main.ChooseDatabaseToSwitch(w);
        }
        public void ReportSelected(object sender,SelectionChangedEventArgs e)
        {
            // Only ReportDisplay items are handled. The full report is reloaded by id, and the
            // preview is cleared if it no longer exists.
            if(reports.SelectedItem is not ReportDisplay selected)return;
            var report=LibraryTransfer.GetMergeReport(main.contacts,selected.Report.Id);
            if(report==null){preview.Clear();return;}
            // Maps change kinds to display names; any kind not listed falls back to a generic
            // record label.
            var labels=new Dictionary<string,string>
            {
                ["contact"]=TextCatalog.Get("客户资料"),
                ["note"]=TextCatalog.Get("笔记"),
                ["history"]=TextCatalog.Get("沟通历史"),
                ["meeting"]=TextCatalog.Get("日程"),
                ["category"]=TextCatalog.Get("分类"),
                ["membership"]=TextCatalog.Get("分类归属")
            };
            // Each change is shown as action, kind and contact id, then its before and incoming
            // text, with changes separated by a rule line. A report with no changes shows a
            // no-difference message instead.
            preview.Text=$"{TextCatalog.Get("Merged")}: {report.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n{TextCatalog.Get("Source")}: {report.Source}\n\n"
                +(report.Changes.Count==0
                    ?TextCatalog.Get("没有内容差异。")
                    :string.Join("\n\n──────────\n\n",report.Changes.Select(c=>$"{c.Action} · {labels.GetValueOrDefault(c.Kind,TextCatalog.Get("记录"))} · {c.ContactId}\n{TextCatalog.Get("Before")}:\n{c.Before}\n\n{TextCatalog.Get("Incoming")}:\n{c.After}")));
        }
    }
    private sealed class FieldKeyFilter
    {
        public string key;
        /// <summary>
        /// String equality here is ordinal and case-sensitive, so "Email" does not match "email".
        /// </summary>
        public bool Matches(ClientField field)=>field.Key==key;
    }
    private enum CreationKind
    {
        Meeting,
        Note,
        History
    }
    private struct ScreenPoint { public int X; public int Y; }
    private struct ScreenMonitorInfo
    {
        public int Size; public ScreenRect Monitor; public ScreenRect Work; public uint Flags;
    }
}

/// <summary>
/// Each method builds and returns a new window without showing it; the caller decides when to call
/// ShowDialog.
/// </summary>
public static class AboutDialog
{
    public static Window Create(Window owner)
    {
        StackPanel form,buttons;
        var dialog=Dialogs.Shell(owner,TextCatalog.Get("About CRM Sales Assistant"),550,590,out form,out buttons);
        form.Children.Add(new TextBlock{Text=TextCatalog.Get("CRM Sales Assistant"),FontSize=28,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(7,86,139))});
        string version=typeof(AboutDialog).Assembly.GetName().Version?.ToString(3)??"1.0.0";
        form.Children.Add(new TextBlock{Text=TextCatalog.Get("Version")+" "+version,Margin=new Thickness(0,6,0,18)});
        // The licence status line and the change button appear only when a session exists.
        if(LicenseRuntime.Session!=null)
        {
            var licenseText=new TextBlock{Text=LicenseText.Status(LicenseRuntime.SafeCheck()),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
            form.Children.Add(licenseText);
            form.Children.Add(Dialogs.Button(TextCatalog.Get("Change activation code"),()=>
            {
                // Activation opens with the DeviceMismatch status. After it closes, the runtime is
                // refreshed and the status text is read again so the label shows the new state.
                LicenseRuntime.Activation(dialog,SalesAssistant.Core.DeviceBindingStatus.DeviceMismatch).ShowDialog();
                LicenseRuntime.Refresh();
                licenseText.Text=LicenseText.Status(LicenseRuntime.SafeCheck());
            }));
        }
        // The stream is disposed when the method ends. OnLoad caching makes EndInit read all the
        // data, so the bitmap stays usable afterwards, and Freeze makes it read-only.
        using var logoStream=typeof(AboutDialog).Assembly.GetManifestResourceStream("BelvivioCompanyLogo");
        var logo=new BitmapImage();
        logo.BeginInit();
        logo.CacheOption=BitmapCacheOption.OnLoad;
        logo.StreamSource=logoStream;
        logo.EndInit();
        logo.Freeze();
        // A 344 by 78 pixel region of the embedded image is shown at 172 by 39, half size in each
        // direction.
        var image=new Image{Source=new CroppedBitmap(logo,new Int32Rect(462,402,344,78)),Width=172,Height=39,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(120,0,0,10)};
        System.Windows.Automation.AutomationProperties.SetName(image,"Belvivio Inc — L1");
        form.Children.Add(image);
        AddDetail(form,TextCatalog.Get("Developer"),"Belvivio Inc");
        AddDetail(form,TextCatalog.Get("Contact person"),"A.Reed");
        AddDetail(form,TextCatalog.Get("Contact phone"),"555-555-0100");
        var web=new Grid{Margin=new Thickness(0,4,0,4)};web.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});web.ColumnDefinitions.Add(new ColumnDefinition());
        web.Children.Add(new TextBlock{Text=TextCatalog.Get("Official website"),VerticalAlignment=VerticalAlignment.Center});
        var link=new Hyperlink(new Run("belvivio.example")){NavigateUri=new Uri("https://belvivio.example"),ToolTip="https://belvivio.example"};
        // Navigation is marked handled and opened through the shell. If starting the process
        // fails, the address is shown in a message box instead.
        link.RequestNavigate+=(_,e)=>{e.Handled=true;try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri){UseShellExecute=true});}catch(System.Exception){MessageBox.Show(dialog,TextCatalog.Get("Please open this address in your browser:")+"\nhttps://belvivio.example",TextCatalog.Get("Official website"));}};
        var linkText=new TextBlock{Padding=new Thickness(2),VerticalAlignment=VerticalAlignment.Center};
        Localization.Skip(linkText);
        linkText.Inlines.Add(link);
        System.Windows.Controls.Grid.SetColumn(linkText,1);web.Children.Add(linkText);
        form.Children.Add(web);
        form.Children.Add(new TextBlock{Text=TextCatalog.Get("Offline · Local storage"),Margin=new Thickness(0,18,0,10)});
        form.Children.Add(new TextBlock{Text="© 2026 Belvivio Inc. "+TextCatalog.Get("All rights reserved."),TextWrapping=TextWrapping.Wrap});
        buttons.Children.Add(Dialogs.Button(TextCatalog.Get("License & Notices"),()=>CreateNotices(dialog).ShowDialog()));
        // When the owner is the main window, this dialog closes and the main window's update path
        // runs. Otherwise the updater in the application directory's updater folder is started
        // directly, with a message if it is absent or fails to start.
        buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Install update"),()=>
        {
            if(owner is MainWindow main)
            {
                dialog.Close();main.BeginSoftwareUpdate();return;
            }
            string updater=Path.Combine(AppContext.BaseDirectory,"updater","SalesAssistant.Updater.exe");
            if(!File.Exists(updater))
            {
                MessageBox.Show(dialog,TextCatalog.Get("The update tool is missing. Please use the complete installation package."));
                return;
            }
            try{Process.Start(new ProcessStartInfo(updater){UseShellExecute=true});}catch(Exception){MessageBox.Show(dialog,TextCatalog.Get("The update tool could not be opened."));}
        }));
        // IsCancel lets the Escape key trigger this button and close the dialog.
        var close=Dialogs.Button(TextCatalog.Get("Close"),dialog.Close);close.IsCancel=true;buttons.Children.Add(close);
        return dialog;
    }
    /// <summary>
    /// Adds a two-column row with a fixed 120-unit label column. The value sits in a borderless
    /// read-only text box, so it can be selected and copied.
    /// </summary>
    private static void AddDetail(Panel form,string label,string value)
    {
        var row=new Grid{Margin=new Thickness(0,4,0,4)};
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});
        var field=new TextBox{Text=value,IsReadOnly=true,BorderThickness=new Thickness(0),Background=Brushes.Transparent,Padding=new Thickness(2),TextWrapping=TextWrapping.Wrap};
        Grid.SetColumn(field,1);row.Children.Add(field);
        form.Children.Add(row);
    }
    public static Window CreateNotices(Window owner)
    {
        StackPanel form,buttons;
        var dialog=Dialogs.Shell(owner,TextCatalog.Get("License & Notices"),680,530,out form,out buttons);
        var tabs=new TabControl();
        // The licence text is chosen by language code: "zh" gets the Chinese text, and any other
        // value gets the English text.
        string license=TextCatalog.Language=="zh"
            ? "CRM Sales Assistant 为 Belvivio Inc 提供的专有软件。\n\n© 2026 Belvivio Inc。保留所有权利。\n\n软件使用授权范围以您与 Belvivio Inc 另行约定的许可协议为准。本声明不新增收费、授权席位、到期日或更新承诺，也不替代双方已订立的协议。咨询授权事宜请联系 A.Reed：555-555-0100。\n\n客户资料仍由用户掌管。本软件不会因用户录入客户资料而取得这些资料的所有权。\n\n第三方组件仍适用各自的许可条款。本声明不限制这些条款或适用法律赋予您的权利。"
            : "CRM Sales Assistant is proprietary software provided by Belvivio Inc.\n\n© 2026 Belvivio Inc. All rights reserved.\n\nYour permitted use is governed by the license agreement separately agreed with Belvivio Inc. This notice does not add fees, seats, expiry dates or update commitments, or replace an existing agreement. For licensing enquiries, contact A.Reed at 555-555-0100.\n\nCustomer records remain under your control. Entering records into this software does not transfer ownership of those records to Belvivio Inc.\n\nThird-party components remain subject to their own licenses. This notice does not limit rights granted by those licenses or applicable law.";
        AddTab(tabs,TextCatalog.Get("Software license"),license);
        AddTab(tabs,TextCatalog.Get("Third-party notices"),ReadNotices());
        form.Children.Add(tabs);
        var close=Dialogs.Button(TextCatalog.Get("Close"),dialog.Close);close.IsCancel=true;buttons.Children.Add(close);
        return dialog;
    }
    private static void AddTab(TabControl tabs,string title,string text)
    {
        tabs.Items.Add(new TabItem{Header=title,Content=new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,BorderThickness=new Thickness(0),Padding=new Thickness(12),Height=365,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
    }
    /// <summary>
    /// Joins every embedded resource whose name contains ".Notices." and ends in ".txt", ordered by
    /// name with the default comparer and separated by blank lines. With no matches it returns an
    /// empty string.
    /// </summary>
    private static string ReadNotices()
    {
        var assembly=typeof(AboutDialog).Assembly;
        var names=assembly.GetManifestResourceNames().Where(n=>n.Contains(".Notices.") && n.EndsWith(".txt")).OrderBy(n=>n);
        return string.Join("\n\n",names.Select(n=>{using var stream=assembly.GetManifestResourceStream(n)!;using var reader=new StreamReader(stream);return reader.ReadToEnd();}));
    }
}
#pragma warning restore CA1416
