/*
 * Handles the main window's record rows (edit, complete, delete), navigation to the calendar and
 * the backup manager, the reminder service's lifecycle, and the label and sort-order helpers for
 * profile fields. Each row handler uses the clicked control's row first and falls back to the
 * grid's selected row. It then branches on whether the row holds a JournalSummary or a Meeting.
 * Changes end in AfterActivity, which refreshes the records list and, once it has been opened, the
 * calendar.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SalesAssistant.Core;
using static SalesAssistant.Core.TextCatalog;

namespace SalesAssistant.Desktop;

/// <summary>
/// Main window of the sales assistant.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Handles Edit from a record row's button or for the selected record.</summary>
    private void EditRecordClick(object sender, RoutedEventArgs e)
    {
        // The button's own DataContext comes first, so a row button acts on its row even when
        // another row is selected. If EnsureContact fails, nothing happens, and the later code
        // relies on current being set.
        if (((sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow) is not { } row || !EnsureContact())
            return;
        // Record edits refresh only the records list. Meeting edits use AfterActivity, which also
        // reloads the calendar.
        if (row.Value is JournalSummary j && records.GetRecord(current!.ContactId, j.Id, j.Kind) is { } record)
            Dialogs.RecordEditor(this, current!, j.Kind, records, record, RefreshRecords);
        if (row.Value is Meeting m && records.GetMeeting(m.Id) is { } meeting)
            Dialogs.MeetingEditor(this, current!, records, meeting, AfterActivity);
    }

    /// <summary>Opens the selected row's editor with a row double-click.</summary>
    private void RecordDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks inside a Button are ignored so that row buttons do not also open the editor. The
        // DataGridRow is passed as the sender so that its DataContext selects the row.
        if (e.OriginalSource is DependencyObject source
            && Ancestor<Button>(source) is null
            && Ancestor<DataGridRow>(source) is { } row)
            EditRecordClick(row, e);
    }

    private void CompleteRecordClick(object sender, RoutedEventArgs e)
    {
        // Only meeting rows can be completed. Any other row is ignored.
        if (((sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow) is { Value: Meeting m })
            Complete(m);
    }

    private void DeleteRecordClick(object sender, RoutedEventArgs e)
    {
        // Answering anything other than Yes cancels the deletion. The row's subject is shown so
        // the user can confirm the target.
        if (((sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow) is not { } row ||
            MessageBox.Show(this, Get("确定删除选中的记录？删除日程会保留已有 History。") + "\n\n" + row.Subject,
                Get("确认删除"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            if (row.Value is Meeting m) records.DeleteMeeting(m.Id, DateTimeOffset.Now);
            else if (row.Value is JournalSummary j) records.DeleteRecord(j.Id, j.Kind, DateTimeOffset.Now);
            // The refresh runs only after a successful delete. A thrown exception goes to the
            // error dialog and nothing is refreshed.
            AfterActivity();
        }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }

    /// <summary>Marks a meeting completed and refreshes.</summary>
    private void Complete(Meeting m)
    {
        // The status message appears only if completing and refreshing both succeed.
        try { records.CompleteMeeting(m.Id, DateTimeOffset.Now); AfterActivity(); Status(Get("任务已完成")); }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }

    private void AfterActivity()
    {
        RefreshRecords();
        RefreshCalendar();
    }

    private void Status(string text) { StatusText.Text = Get(text); }

    /// <summary>Goes to the full calendar view, asking before leaving a form.</summary>
    private void CalendarClick(object sender, RoutedEventArgs e)
    {
        // If LeaveCurrent returns false, the user stays on the current form.
        if (!LeaveCurrent()) return;
        OpenCalendar();
    }

    /// <summary>Opens the backup manager page after the current contact is safe.</summary>
    private void LibraryClick(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        ManageLibrary();
    }

    private void OpenCalendar()
    {
        try
        {
            // This is captured before the ??= so that a newly built view is not reloaded at once,
            // while a reused view reloads to pick up changes made since it was last shown.
            var reuseCalendar = calendar is not null;
            // Creating a meeting from a calendar slot goes through CreateForContact with the
            // chosen date and time.
            calendar ??= new CalendarView(records, ContactName, EditCalendarMeeting, Complete,
                m => DeleteCalendarMeeting(m), (date, time) => CreateForContact(new CreationRequest(
                    CreationKind.Meeting, date, time)), AfterActivity, contacts.GetContactNames,
                m => OpenContact(m.ContactId));
            CalendarPanel.Content = calendar;
            if (reuseCalendar) calendar.Reload();
            ShowPanel(CalendarPanel);
        }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }

    private void RefreshCalendar()
    {
        // This does nothing until the calendar has been opened once.
        calendar?.Reload();
    }

    private void StartReminders()
    {
        // Any previous service is stopped before it is replaced, so only one service polls at a
        // time.
        reminders?.Stop();
        reminders = new ReminderService(records, ShowReminders, ex =>
            Status(Get("提醒读取失败：") + ex.Message));
        reminders.Start();
    }

    private void StopReminders()
    {
        reminders?.Stop();
        reminderWindow?.Close();
    }

    /// <summary>Opens the manager that backs up, compares and merges databases.</summary>
    private void ManageLibrary()
    {
        var shell = Dialogs.Shell(this, Get("Database Backup"), 850, 650, out var body, out var buttons);
        BuildDatabaseSettings(shell, body);
        buttons.Children.Add(Dialogs.Button(Get("关闭"), () => shell.Close()));
        // ShowDialog blocks until the Close button or the window closes the shell.
        shell.ShowDialog();
    }

    /// <summary>Sort position of a family member key: contact, spouse, children, then father and mother.</summary>
    internal static long MemberOrder(string key)
    {
        // Child keys sort at their number plus one. A key numbered 1 sorts at 2, just after the
        // spouse at 1. Father and Mother sit at the top of the long range, so they come after
        // every child.
        return key switch
        {
            "Contact" => 0L,
            "SpouseName" => 1L,
            "Father" => long.MaxValue - 1,
            "Mother" => long.MaxValue,
            _ => ChildFields.Number(key) + 1L
        };
    }

    /// <summary>Display label for a profile field key.</summary>
    internal static string FieldLabel(string key)
    {
        var child = ChildFields.Number(key);
        // Child keys are checked first. A key matching none of the prefixes gets an empty member
        // and falls through to the plain-key lookup below.
        var member = child > 0 ? "Child " + child
            : key.StartsWith("Spouse") ? "Spouse"
            : key.StartsWith("Father") ? "Father"
            : key.StartsWith("Mother") ? "Mother"
            : "";
        if (member.Length > 0)
        {
            // For "SpouseDOB" the suffix is "DOB", which gives "Spouse / Birthday".
            var suffix = child > 0 ? key.Substring(("Child" + child).Length) : key.Substring(member.Length);
            // Any unlisted suffix, such as "Name" from "SpouseName", is labeled as Name.
            var field = suffix switch
            {
                "DOB" => "Birthday",
                "Sex" => "Sex",
                "Nickname" => "English Name",
                "SIN" => "SIN",
                "Mobile" => "Mobile",
                "Email" => "E-mail",
                _ => "Name"
            };
            return Get(member) + " / " + Get(field);
        }
        // Other keys use the ClientFields label, and the raw key when no field matches.
        return key switch
        {
            "DateOfBirth" => Get("Primary contact") + " / " + Get("Birthday"),
            "Mobile" => Get("Mobile"),
            _ => ClientFields.All.FirstOrDefault(f => f.Key == key)?.Label ?? key
        };
    }

    private sealed record ReportDisplay(string Label, LibraryTransfer.MergeReportSummary Report);

    private sealed partial record CreationRequest(CreationKind Kind, DateTime? Date, TimeSpan? Time);
}
