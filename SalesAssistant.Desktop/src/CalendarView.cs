/*
 * Shows meetings as a calendar grid or an agenda list, and rebuilds its whole control tree on
 * every Reload. The mode and SelectedDate fields are the only view state. Toolbar buttons, arrows,
 * cell clicks and drag moves change them and then rebuild. Meetings for the visible range come
 * from RecordStore, and contact names are fetched in one batch per rebuild. Editing, completing,
 * deleting, opening a contact and creating a meeting are handed to the constructor's callbacks.
 * Errors during a rebuild or a move are shown through Dialogs.Error instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SalesAssistant.Core;
using CalendarMode = SalesAssistant.Core.CalendarMode;

namespace SalesAssistant.Desktop;

/// <summary>The meetings of all contacts by day, week, month, the next 30 days or as the to-do list.</summary>
public sealed class CalendarView : UserControl
{
	/// <summary>
	/// Monday-first, matching the index returned by Day.
	/// </summary>
	private static readonly string[] WeekDays = { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
	private readonly RecordStore records;
	private readonly Func<string, string> contactName;
	private readonly Action<Meeting> edit, complete, delete, open;
	private readonly Action<DateTime, TimeSpan?> create;
	private readonly Action changed;
	private readonly Func<IEnumerable<string>, Dictionary<string, string>> names;
	private CalendarMode mode = CalendarMode.Month;

	public DateTime SelectedDate { get; private set; } = DateTime.Today;

	public CalendarView(RecordStore records, Func<string, string> contactName, Action<Meeting> edit, Action<Meeting> complete, Action<Meeting> delete,
		Action<DateTime, TimeSpan?> create, Action changed, Func<IEnumerable<string>, Dictionary<string, string>> names, Action<Meeting> open)
	{
		(this.records, this.contactName, this.edit, this.complete, this.delete, this.create, this.changed, this.names, this.open) = (records, contactName, edit, complete, delete, create, changed, names, open);
		Background = Brushes.White;
		Reload();
	}

	public void RefreshLanguage() => Reload();

	/// <summary>Rebuilds the bar and the period of the selected date from the library.</summary>
	public void Reload()
	{
		try
		{
			DockPanel root = new() { Margin = new Thickness(12) };
			// The next-30-days and to-do modes show a flat list instead of a grid and hide the
			// hint.
			bool agenda = mode is CalendarMode.Recent30Days or CalendarMode.ToDo;
			WrapPanel bar = new();
			foreach ((CalendarMode value, string text) in new[] { (CalendarMode.Day, "Day / 日"), (CalendarMode.Week, "Week / 周"), (CalendarMode.Month, "Month / 月"), (CalendarMode.Recent30Days, "未来30天"), (CalendarMode.ToDo, "待办列表") })
			{
				// Each button captures its own mode value, and the current mode's button is bold.
				Button button = Dialogs.Button(TextCatalog.Get(text), () => { mode = value; Reload(); });
				if (value == mode) button.FontWeight = FontWeights.Bold;
				bar.Children.Add(button);
			}
			// Month starts on the Monday on or before the 1st: if the 1st is a Thursday, the grid
			// starts three days earlier.
			DateTime from = mode switch { CalendarMode.Week => Monday(SelectedDate), CalendarMode.Month => Monday(SelectedDate.AddDays(1 - SelectedDate.Day)), _ => SelectedDate };
			// 42 days are six full weeks, enough rows for any month; to-do still gets 30 but does
			// not use it when loading.
			int days = mode switch { CalendarMode.Day => 1, CalendarMode.Week => 7, CalendarMode.Month => 42, _ => 30 };
			string title = mode switch
			{
				CalendarMode.Day => $"{SelectedDate:yyyy-MM-dd} {TextCatalog.Get(WeekDays[Day(SelectedDate)])}",
				CalendarMode.Month => SelectedDate.ToString("yyyy-MM"),
				CalendarMode.ToDo => TextCatalog.Get("全部未完成事项，包含逾期和未来日期。"),
				_ => $"{from:yyyy-MM-dd} – {from.AddDays(days - 1):yyyy-MM-dd}"
			};
			// To-do lists every pending meeting regardless of date, so it has no navigation.
			if (mode != CalendarMode.ToDo)
			{
				bar.Children.Add(Dialogs.Button("‹", () => Step(-1)));
				bar.Children.Add(Dialogs.Button(TextCatalog.Get("Today / 今天"), () => { SelectedDate = DateTime.Today; Reload(); }));
				bar.Children.Add(Dialogs.Button("›", () => Step(1)));
			}
			bar.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
			DockPanel.SetDock(bar, Dock.Top);
			root.Children.Add(bar);
			TextBlock hint = new() { Text = TextCatalog.Get("右键空白日期或时间格新建 Meeting · 点选任务查看操作 · 已完成任务划线显示"), Foreground = Brushes.SlateGray, FontSize = 12, Margin = new Thickness(4, 4, 0, 8), Visibility = agenda ? Visibility.Collapsed : Visibility.Visible };
			DockPanel.SetDock(hint, Dock.Top);
			root.Children.Add(hint);
			// The end passed is the day after the last shown day.
			List<Meeting> meetings = mode == CalendarMode.ToDo ? records.ListPendingMeetings(true) : records.ListMeetings(DateOnly.FromDateTime(from), DateOnly.FromDateTime(from.AddDays(days)), true);
			// One name lookup covers all shown meetings; a contact missing from the result shows
			// an empty name.
			Dictionary<string, string> people = names(meetings.Select(m => m.ContactId));
			// Agenda entries carry the full time and completion state, while grid cells use the
			// short clock label.
			string Label(Meeting m, bool full) => $"{(full ? m.DisplayTime : m.ClockLabel)}  {people.GetValueOrDefault(m.ContactId, "")} · {m.Subject}" + (full ? "  " + TextCatalog.Get(m.IsCompleted ? "已完成" : "未完成") : "");
			root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = agenda ? Agenda(meetings, m => Label(m, true)) : Table(from, days, meetings, m => Label(m, false)) });
			Content = root;
		}
		catch (Exception ex) { Dialogs.Error(Owner, ex); }
	}

	private Window Owner => Window.GetWindow(this) ?? Application.Current.MainWindow;
	/// <summary>
	/// Monday is 0 and Sunday is 6: Sunday's DayOfWeek of 0 gives (0 + 6) % 7 = 6.
	/// </summary>
	private static int Day(DateTime date) => ((int)date.DayOfWeek + 6) % 7;
	private static DateTime Monday(DateTime date) => date.AddDays(-Day(date));

	private void Step(int direction)
	{
		// AddMonths clamps to the month's last day, so stepping forward from the 31st can land on
		// the 30th or on February's last day.
		SelectedDate = mode switch { CalendarMode.Day => SelectedDate.AddDays(direction), CalendarMode.Week => SelectedDate.AddDays(7 * direction), CalendarMode.Month => SelectedDate.AddMonths(direction), _ => SelectedDate.AddDays(30 * direction) };
		Reload();
	}

	private UIElement Agenda(List<Meeting> meetings, Func<Meeting, string> label)
	{
		StackPanel list = new();
		foreach (Meeting m in meetings) list.Children.Add(Item(m, label(m)));
		if (meetings.Count == 0) list.Children.Add(new TextBlock { Text = TextCatalog.Get(mode == CalendarMode.ToDo ? "没有未完成事项。" : "没有日程"), Margin = new Thickness(4) });
		return list;
	}

	/// <summary>Month: six weeks of day cells. Day and week: an all-day row and hour rows 7 to 21; earlier and later times sit in the first and last.</summary>
	private UIElement Table(DateTime from, int days, List<Meeting> meetings, Func<Meeting, string> label)
	{
		Grid grid = new();
		bool month = mode == CalendarMode.Month;
		// Day view has one column; week and month have seven.
		int columns = Math.Min(days, 7);
		if (!month) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
		// -1 marks the all-day row, and the rest are the hours 7 to 21, sixteen rows in all.
		int[] hours = month ? new[] { -1 } : new[] { -1 }.Concat(Enumerable.Range(7, 15)).ToArray();
		int rows = month ? 6 : hours.Length;
		// One extra row holds the weekday headers at row 0.
		for (int r = 0; r <= rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		// Day and week reserve column 0 for the hour labels.
		int shift = month ? 0 : 1;
		for (int c = 0; c < columns; c++)
			Place(grid, new TextBlock { Text = TextCatalog.Get(WeekDays[Day(from.AddDays(c))]) + (month ? "" : from.AddDays(c).ToString(" MM-dd")), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4) }, 0, c + shift);
		for (int r = 0; r < rows && !month; r++)
			Place(grid, new TextBlock { Text = hours[r] < 0 ? TextCatalog.Get("全天") : $"{hours[r]:00}:00", Margin = new Thickness(4, 4, 8, 4) }, r + 1, 0);
		for (int i = 0; i < days; i++)
			for (int r = 0; r < (month ? 1 : rows); r++)
			{
				DateTime date = from.AddDays(i);
				TimeSpan? time = hours[r] < 0 ? null : TimeSpan.FromHours(hours[r]);
				StackPanel cell = new();
				if (month) cell.Children.Add(new TextBlock { Text = date.Day.ToString(), Margin = new Thickness(4, 2, 4, 2), FontWeight = date == DateTime.Today ? FontWeights.Bold : FontWeights.Normal, Foreground = date.Month == SelectedDate.Month ? Brushes.Black : Brushes.Gray });
				// Timed meetings are clamped to 7–21, so one starting at 06:30 shows in the 07:00
				// row and one at 23:00 shows in the 21:00 row.
				foreach (Meeting m in meetings.Where(m => m.ScheduledLocalDate == date && (month || (m.IsAllDay ? time is null : time is not null && Math.Clamp(m.StartsAt!.Value.LocalDateTime.Hour, 7, 21) == hours[r]))))
					cell.Children.Add(Item(m, label(m)));
				Border border = new() { Child = cell, MinHeight = month ? 90 : 30, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(0.5), AllowDrop = true, Background = date == SelectedDate ? Brushes.AliceBlue : Brushes.White };
				border.MouseLeftButtonUp += (_, _) => { SelectedDate = date; Reload(); };
				// A right-click on a meeting's text is left to its own menu. Elsewhere it creates
				// a meeting at the cell's date and hour, with no time for the all-day row and for
				// month cells.
				border.MouseRightButtonUp += (_, e) => { if (e.OriginalSource is TextBlock { Tag: Meeting }) return; e.Handled = true; SelectedDate = date; create(date, time); };
				border.Drop += (_, e) => { if (e.Data.GetData(typeof(Meeting)) is Meeting m) Move(m, date, time, month); };
				// In month view, day i goes to row 1 + i / 7 and column i % 7, so i = 9 lands at
				// row 2, column 2.
				Place(grid, border, month ? 1 + i / 7 : r + 1, month ? i % 7 : i + 1);
			}
		return grid;
	}

	private static void Place(Grid grid, UIElement element, int row, int column)
	{
		Grid.SetRow(element, row);
		Grid.SetColumn(element, column);
		grid.Children.Add(element);
	}

	/// <summary>A meeting: a click opens its actions, dragging it to another cell moves it.</summary>
	private TextBlock Item(Meeting m, string text)
	{
		ContextMenu menu = new();
		MenuItem heading = new() { IsEnabled = false };
		// The heading is filled when the menu opens, so it shows the contact's current name.
		menu.Opened += (_, _) => heading.Header = $"{contactName(m.ContactId)} · {m.DisplayTime}";
		menu.Items.Add(heading);
		foreach ((string caption, Action<Meeting> action) in new[] { ("编辑", edit), ("完成活动", complete), ("删除日程", delete), ("打开客户档案", open) })
		{
			// Completing is disabled for a meeting that is already done.
			MenuItem entry = new() { Header = TextCatalog.Get(caption), IsEnabled = caption != "完成活动" || !m.IsCompleted };
			entry.Click += (_, _) => action(m);
			menu.Items.Add(entry);
		}
		TextBlock item = new() { Text = text, Tag = m, ContextMenu = menu, Cursor = Cursors.Hand, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 1, 4, 1), Foreground = m.IsCompleted ? Brushes.Gray : Brushes.DarkBlue, TextDecorations = m.IsCompleted ? TextDecorations.Strikethrough : null };
		Point start = default;
		item.MouseLeftButtonDown += (_, e) => start = e.GetPosition(item);
		// A press counts as a drag only after the pointer moves more than 6 units, so plain clicks
		// still open the menu.
		item.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(item) - start).Length > 6) DragDrop.DoDragDrop(item, m, DragDropEffects.Move); };
		// Handled keeps the cell's click handler from selecting the day and rebuilding the view
		// under the open menu.
		item.MouseLeftButtonUp += (_, e) => { e.Handled = true; menu.PlacementTarget = item; menu.IsOpen = true; };
		return item;
	}

	/// <summary>Moves a pending meeting to the day of the cell: to its hour (minutes kept), to all day, or (month) keeping its time.</summary>
	private void Move(Meeting m, DateTime date, TimeSpan? time, bool keepTime)
	{
		try
		{
			if (m.IsCompleted) throw new InvalidOperationException(TextCatalog.Get("请先恢复未完成，再移动任务。"));
			// Works on the stored meeting rather than the copy carried by the drag.
			Meeting meeting = records.GetMeeting(m.Id) ?? throw new InvalidOperationException(TextCatalog.Get("日程已不存在。"));
			TimeOnly? old = meeting.IsAllDay ? null : TimeOnly.FromDateTime(meeting.StartsAt!.Value.LocalDateTime);
			// Month keeps the old time, and an all-day meeting stays all-day. An hour row takes
			// that hour with the old minutes, so 10:45 dropped on 14:00 becomes 14:45. The all-day
			// row clears the time.
			MeetingSchedule.Move(meeting, DateOnly.FromDateTime(date), keepTime ? old : time is { } t ? new TimeOnly(t.Hours, old?.Minute ?? 0) : null);
			records.SaveMeeting(meeting, DateTimeOffset.Now);
			SelectedDate = date;
			// The view is not rebuilt here; the host is told through the changed callback.
			changed();
		}
		catch (Exception ex) { Dialogs.Error(Owner, ex); }
	}
}
