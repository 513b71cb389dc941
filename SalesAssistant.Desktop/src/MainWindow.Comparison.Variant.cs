/*
 * Validates a chosen database file and opens an inspect-and-merge dialog for it against the
 * current customer database. OpenComparison checks, in order, that the file is recognized, that it
 * is not the open library itself, that it is not a work directory, and that it holds at least one
 * contact. The first failing check throws, and the outer catch shows the error on the owner. The
 * dialog then lists past merge reports from the current library, 50 per page, and offers buttons
 * to pick another file (re-entering OpenComparison), switch libraries, open a ComparisonWindow for
 * the path, or close.
 */
using System.Diagnostics;
using SalesAssistant.Core;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// These are the kinds of record a creation request can start; CreateForContact and
    /// OpenCreationEditor branch on this value.
    /// </summary>
    private enum CreationKind { Meeting, Note, History }
    private void OpenComparison(Window owner, string path)
    {
        try
        {
            var incoming = AppPaths.InspectStorage(path);
            if (!incoming.Recognized) throw new InvalidOperationException(TextCatalog.Get("The selected file is not a valid Sales Assistant customer database."));
            // Full paths are compared case-insensitively, so a path that differs only in letter
            // case or in "..\" segments still counts as the same file. The check runs only while a
            // library is open.
            if (contacts != null && string.Equals(Path.GetFullPath(contacts.DatabasePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(TextCatalog.Get("Cannot merge or inspect the current database against itself."));
            if (string.Equals(incoming.Application, AppPaths.WorkspaceApplicationId, StringComparison.Ordinal))
                throw new InvalidOperationException(TextCatalog.Get("This is a work directory, not the customer database. Please select W1-Customer Inquiry and Follow-up Plan Table/Library/crm_sales.salesdb."));
            // The second store is opened only to count its contacts, and ComparisonWindow later
            // receives the path, not this store. Because of `using var`, it stays open until the
            // method returns, which is after the dialog below has closed.
            using var another = new ContactStore(path);
            if (another.Contacts().Count == 0) throw new InvalidOperationException(TextCatalog.Get("The selected database contains no customer records to inspect or merge."));
            var win = Dialogs.Shell(owner, TextCatalog.Get("Inspect and merge"), 980, 680, out var body, out var actions);
            var reports = new ListBox { Height = 230 };
            var preview = new TextBox { IsReadOnly = true, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap };
            const int pageSize = 50;
            var reportOffset = 0;
            // Reads one page of reports from the current library starting at reportOffset. Each
            // list item keeps its report record so that a selection can look up the report id.
            void LoadReports()
            {
                reports.ItemsSource = LibraryTransfer.QueryMergeReports(contacts!, reportOffset, pageSize)
                    .Select(r => new ReportDisplay($"{r.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  {r.ChangeCount} {TextCatalog.Get("changes")}", r)).ToList();
            }
            LoadReports();
            body.Children.Add(Dialogs.Text("选择要比对或合并的 W1 用户库（备份库或他人的 crm_sales.salesdb）。比对报告只显示最近 50 条。"));
            body.Children.Add(Dialogs.Button(TextCatalog.Get("Choose another W1 user library to inspect and merge..."), () =>
            {
                if (!LeaveCurrent()) return;
                var dialog = new OpenFileDialog { Title = TextCatalog.Get("选择要合并的 W1 用户库"), Filter = TextCatalog.Get("W1 用户库 (*.salesdb)|*.salesdb|所有文件|*.*") };
                if (dialog.ShowDialog(win) == true) OpenComparison(win, dialog.FileName);
            }));
            body.Children.Add(Dialogs.Button(TextCatalog.Get("Switch to another W1 user library..."), () => ChooseDatabaseToSwitch(win)));
            body.Children.Add(Dialogs.Text(TextCatalog.Get("Recent comparison reports")));
            body.Children.Add(reports);
            body.Children.Add(Dialogs.Text(TextCatalog.Get("Historical report detail (select a report)")));
            body.Children.Add(preview);
            // Report details are fetched again by id on each selection; if that report no longer
            // exists, the preview is cleared.
            reports.SelectionChanged += (_, _) =>
            {
                if (reports.SelectedItem is not ReportDisplay display) return;
                var report = LibraryTransfer.GetMergeReport(contacts!, display.Report.Id);
                if (report is null) { preview.Clear(); return; }
                // Maps change kinds to display labels; any kind not in this map falls back to a
                // generic label through GetValueOrDefault.
                var labels = new Dictionary<string, string>
                {
                    ["contact"] = TextCatalog.Get("客户资料"),
                    ["note"] = TextCatalog.Get("笔记"),
                    ["history"] = TextCatalog.Get("沟通历史"),
                    ["meeting"] = TextCatalog.Get("日程"),
                    ["category"] = TextCatalog.Get("分类"),
                    ["membership"] = TextCatalog.Get("分类归属")
                };
                // Changes are joined with a divider line. Each one shows its action, kind label
                // and contact id, then the stored text under Before and the other file's text
                // under Incoming.
                preview.Text = $"{TextCatalog.Get("Merged")}: {report.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                               $"{TextCatalog.Get("Source")}: {report.Source}\n\n" +
                               (report.Changes.Count == 0 ? TextCatalog.Get("没有内容差异。") :
                               string.Join("\n\n──────────\n\n", report.Changes.Select(c =>
                               $"{c.Action} · {labels.GetValueOrDefault(c.Kind, TextCatalog.Get("记录"))} · {c.ContactId}\n{TextCatalog.Get("Before")}:\n{c.Before}\n\n{TextCatalog.Get("Incoming")}:\n{c.After}")));
            };
            var previous = new Button { Content = TextCatalog.Get("Previous"), IsEnabled = false };
            // Previous steps back one page, clamped at zero. From offset 50 it goes to 0 and
            // disables itself; from 0 it stays at 0.
            previous.Click += (_, _) => { reportOffset = Math.Max(0, reportOffset - pageSize); LoadReports(); previous.IsEnabled = reportOffset > 0; };
            var next = new Button { Content = TextCatalog.Get("Next") };
            // Next advances only when the current page is full, exactly 50 items; a shorter page
            // is treated as the last. Next itself is never disabled.
            next.Click += (_, _) => { if (reports.Items.Count == pageSize) { reportOffset += pageSize; LoadReports(); previous.IsEnabled = true; } };
            actions.Children.Add(previous); actions.Children.Add(next);
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("Open comparison"), () =>
            {
                try
                {
                    // The inspect dialog closes before the comparison window opens. Afterwards
                    // ReloadAndRefresh re-reads the library, since applied comparison changes may
                    // have altered it.
                    win.Close();
                    new ComparisonWindow(contacts!, path).ShowDialog();
                    ReloadAndRefresh();
                    Status.Text = TextCatalog.Get("Comparison changes are applied only after you choose Apply; unselected items remain unchanged.");
                }
                catch (Exception ex) { Dialogs.Error(this, ex); }
            }));
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("Switch to the library"), () =>
            {
                try
                {
                    // Unsaved edits are resolved before switching. SwitchTo runs before Close, so
                    // if switching throws, the dialog stays open and shows the error.
                    if (!LeaveCurrent()) return;
                    SwitchTo(path); win.Close();
                }
                catch (Exception ex) { Dialogs.Error(win, ex); }
            }));
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("Close"), win.Close));
            win.ShowDialog();
        }
        catch (Exception ex) { Dialogs.Error(owner, ex); }
    }
}
