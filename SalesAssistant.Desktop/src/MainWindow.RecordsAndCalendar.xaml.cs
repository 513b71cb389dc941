/*
 * Drives the contact's records panel and the shared calendar and reminder hooks. RefreshRecords
 * reads the selected tab (0 notes, 1 history, 2 meetings), pages results 50 at a time from records
 * and fills RecordsGrid with PreviewRow items. The row buttons, the double-click and the toolbar
 * resolve a PreviewRow, then branch on whether Value is a JournalSummary or a Meeting. Any meeting
 * change ends in AfterActivity, so the records grid and the calendar stay in step. The calendar
 * view is built once and reused, with callbacks into this window's methods.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    private void RefreshRecords()
    {
        if (RecordsGrid is null) return;
        // Caption, the completed-filter checkbox, the status column and a wider actions column
        // (room for Complete) all follow the meetings tab.
        if (AddRecordButton is not null) AddRecordButton.Content = TextCatalog.Get(RecordTabs.SelectedIndex == 2 ? "Schedule Meeting" : RecordTabs.SelectedIndex == 1 ? "Add History" : "Add Note");
        IncludeCompleted.Visibility = RecordTabs.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (RecordStatusColumn is not null) RecordStatusColumn.Visibility = IncludeCompleted.Visibility;
        if (RecordActionsColumn is not null) RecordActionsColumn.Width = RecordTabs.SelectedIndex == 2 ? 190 : 110;
        // Clearing first means an early return below leaves an empty grid with hidden paging.
        RecordsGrid.ItemsSource = null;
        RecordPageControls.Visibility = Visibility.Collapsed;
        if (current is null || current.ContactId.Length == 0) return;
        try
        {
            if (RecordTabs.SelectedIndex == 2)
            {
                RecordPage<Meeting> rows = records.QueryActivities(current.ContactId, recordOffset, 50, IncludeCompleted.IsChecked == true, "Date", false);
                recordTotal = rows.Total;
                // An offset past the end, such as after deletions, snaps to the last full page:
                // total 120 at offset 150 gives (119 / 50) * 50 = 100. Total 0 gives 0. Meetings
                // are queried again because the first page was already fetched.
                if (recordOffset >= recordTotal && recordOffset > 0)
                {
                    recordOffset = Math.Max(0, ((recordTotal - 1) / 50) * 50);
                    rows = records.QueryActivities(current.ContactId, recordOffset, 50, IncludeCompleted.IsChecked == true, "Date", false);
                }
                RecordsGrid.ItemsSource = rows.Items.Select(m => new PreviewRow(m.DisplayTime, m.Subject, m.IsCompleted ? TextCatalog.Get("已完成") : TextCatalog.Get("未完成"), "", m)).ToList();
            }
            else
            {
                RecordKind kind = RecordTabs.SelectedIndex == 1 ? RecordKind.History : RecordKind.Note;
                recordTotal = records.CountRecords(current.ContactId, kind);
                // Journals count before listing, so the offset is clamped before the only fetch.
                if (recordOffset >= recordTotal && recordOffset > 0) recordOffset = Math.Max(0, ((recordTotal - 1) / 50) * 50);
                RecordsGrid.ItemsSource = records.ListRecordSummaries(current.ContactId, kind, recordOffset, 50)
                    .Select(r => new PreviewRow(r.OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), r.Subject, "", "", r)).ToList();
            }
            RecordPageControls.Visibility = recordTotal > 50 ? Visibility.Visible : Visibility.Collapsed;
            RecordPrevious.IsEnabled = recordOffset > 0;
            RecordNext.IsEnabled = recordOffset + 50 < recordTotal;
            // Offset 100 of 120 rows shows "3 / 3", since (120 + 49) / 50 = 3; an empty list still
            // shows "1 / 1".
            RecordPageLabel.Text = $"{(recordOffset / 50) + 1} / {Math.Max(1, (recordTotal + 49) / 50)}";
            if (RecordsGrid.Items.Count > 0) RecordsGrid.SelectedIndex = 0;
        }
        catch (Exception ex) { Status(ex.Message); }
    }
    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as the grid, so only a change raised
    /// by RecordTabs itself resets paging.
    /// </summary>
    private void RecordTabChanged(object sender, SelectionChangedEventArgs e) { if (ReferenceEquals(e.Source, RecordTabs)) { recordOffset = 0; RefreshRecords(); } }
    private void IncludeCompletedChanged(object sender, RoutedEventArgs e) { recordOffset = 0; RefreshRecords(); }
    private void NewRecordClick(object sender, RoutedEventArgs e)
    {
        if (RecordTabs.SelectedIndex == 2) NewMeetingClick(sender, e);
        else NewJournal(RecordTabs.SelectedIndex == 1 ? RecordKind.History : RecordKind.Note);
    }
    private void EditRecordClick(object sender, RoutedEventArgs e)
    {
        // In-row buttons carry their row as DataContext; toolbar buttons fall back to the grid's
        // selected row.
        PreviewRow? row = (sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow;
        if (row is null || !EnsureContact()) return;
        // The record is reloaded by Id before editing; if the lookup returns nothing, no editor
        // opens. Journal edits refresh only the grid, while meeting edits also refresh the
        // calendar.
        if (row.Value is JournalSummary summary && records.GetRecord(current!.ContactId, summary.Id, summary.Kind) is { } record) Dialogs.RecordEditor(this, current, summary.Kind, records, record, RefreshRecords);
        else if (row.Value is Meeting meeting && records.GetMeeting(meeting.Id) is { } dbMeeting) Dialogs.MeetingEditor(this, current!, records, dbMeeting, AfterActivity);
    }
    private void RecordDoubleClick(object sender, MouseButtonEventArgs e)
    { if (e.OriginalSource is DependencyObject s && Ancestor<Button>(s) is null && Ancestor<DataGridRow>(s) is { } r) EditRecordClick(r, e); }
    private void CompleteRecordClick(object sender, RoutedEventArgs e)
    {
        PreviewRow? row = (sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow;
        if (row?.Value is Meeting meeting) Complete(meeting);
    }
    private void DeleteRecordClick(object sender, RoutedEventArgs e)
    {
        PreviewRow? row = (sender as FrameworkElement)?.DataContext as PreviewRow ?? RecordsGrid.SelectedItem as PreviewRow;
        // Only an explicit Yes continues; the row's subject is appended so the user sees what is
        // deleted.
        if (row is null || MessageBox.Show(this, TextCatalog.Get("确定删除选中的记录？删除日程会保留已有 History。") + $"\n\n{row.Subject}", TextCatalog.Get("确认删除"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try {
            if (row.Value is Meeting meeting) records.DeleteMeeting(meeting.Id, DateTimeOffset.Now);
            else if (row.Value is JournalSummary summary) records.DeleteRecord(summary.Id, summary.Kind, DateTimeOffset.Now);
            AfterActivity();
        } catch (Exception ex) { Dialogs.Error(this, ex); }
    }
    private void Complete(Meeting m)
    {
        try
        {
            records.CompleteMeeting(m.Id, DateTimeOffset.Now);
            AfterActivity();
            Status(TextCatalog.Get("任务已完成"));
        }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }
    /// <summary>
    /// Every meeting change goes through here so the grid and calendar never diverge.
    /// </summary>
    private void AfterActivity() { RefreshRecords(); RefreshCalendar(); }
    /// <summary>
    /// The text passes through TextCatalog.Get before display.
    /// </summary>
    private void Status(string text) { StatusText.Text = TextCatalog.Get(text); }
    private void CalendarClick(object sender, RoutedEventArgs e) { if (!LeaveCurrent()) return; OpenCalendar(); }
    private void LibraryClick(object sender, RoutedEventArgs e) { if (!LeaveCurrent()) return; ManageLibrary(); }
    private void AboutClick(object sender, RoutedEventArgs e) => AboutDialog.Create(this).ShowDialog();
    private void OpenCalendar()
    {
        try
        {
            // Reload runs only when an existing view is reused; a new view is shown as built.
            bool reload = calendar is not null;
            // The callbacks let the calendar edit, complete, delete, create and open contacts
            // through this window.
            calendar ??= new CalendarView(records, ContactName, EditCalendarMeeting, Complete, DeleteCalendarMeeting, (date, time) => CreateForContact(new CreationRequest(CreationKind.Meeting, date, time)), AfterActivity, contacts.GetContactNames, m => OpenContact(m.ContactId));
            CalendarPanel.Content = calendar;
            if (reload) calendar.Reload();
            ShowPanel(CalendarPanel);
        }
        catch (Exception e) { Dialogs.Error(this, e); }
    }
    private void RefreshCalendar() => calendar?.Reload();
    /// <summary>
    /// An unknown id yields an empty name.
    /// </summary>
    private string ContactName(string contactId) => contacts.GetContactNames(new[] { contactId }).GetValueOrDefault(contactId, "");
    private void EditCalendarMeeting(Meeting m)
    {
        try
        {
            // The meeting and its contact are read again; if either lookup returns nothing, the
            // status is set and the calendar refreshed instead of opening an editor.
            if (records.GetMeeting(m.Id) is { } meeting && contacts.GetContact(meeting.ContactId) is { } contact) Dialogs.MeetingEditor(this, contact, records, meeting, AfterActivity);
            else { Status("该日程已删除"); RefreshCalendar(); }
        }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }
    private void DeleteCalendarMeeting(Meeting m)
    {
        if (MessageBox.Show(this, TextCatalog.Get("确定删除该日程？已有 History 会保留。") + $"\n\n{m.DisplayTime}  {m.Subject}", TextCatalog.Get("确认删除"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { records.DeleteMeeting(m.Id, DateTimeOffset.Now); AfterActivity(); Status("日程已删除，History 保留"); }
        catch (Exception ex) { Dialogs.Error(this, ex); }
    }
    private void StartReminders()
    {
        // Any running service is stopped first so only one polls at a time; read failures go to
        // the status bar.
        reminders?.Stop();
        reminders = new ReminderService(records, ShowReminders, ex => Status(TextCatalog.Get("提醒读取失败：") + ex.Message));
        reminders.Start();
    }
    private void StopReminders() { reminders?.Stop(); reminderWindow?.Close(); }

    private void ManageLibrary()
    {
        // Shell returns the window plus its body and action panels, which are filled before the
        // modal show.
        Window w = Dialogs.Shell(this, TextCatalog.Get("Database Backup"), 850, 650, out StackPanel body, out StackPanel actions);
        BuildDatabaseSettings(w, body);
        actions.Children.Add(Dialogs.Button(TextCatalog.Get("关闭"), w.Close));
        w.ShowDialog();
    }
}
