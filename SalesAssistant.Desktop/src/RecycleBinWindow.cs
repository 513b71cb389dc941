/*
 * Shows contacts in the recycle bin as a read-only grid, fifty rows per page, with actions to
 * restore the selected contacts or empty the bin. Each page change, sort, restore or purge goes
 * through Reload. Reload asks the store for one page using the current offset, sort key and
 * direction, then resets the buttons, the page label and the title. The caller's changed callback
 * runs only after a restore or purge succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public sealed class RecycleBinWindow : Window
{
	private readonly RecycleBinStore store;
	private readonly Action changed;
	private readonly Button restore;
	private readonly Button empty;
	private readonly Button previous;
	private readonly Button next;
	private readonly DataGrid grid = new()
	{
		IsReadOnly = true,
		AutoGenerateColumns = false,
		CanUserAddRows = false,
		SelectionMode = DataGridSelectionMode.Extended,
		SelectionUnit = DataGridSelectionUnit.FullRow,
		EnableRowVirtualization = true,
		HeadersVisibility = DataGridHeadersVisibility.Column,
		RowHeight = 34
	};
	private readonly TextBlock pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
	private string sort = "DeletedLocal";
	private bool descending = true;
	/// <summary>
	/// offset is the row index of the page's first row and total is the count of deleted contacts
	/// from the last query.
	/// </summary>
	private int offset;
	private int total;

	public RecycleBinWindow(Window owner, string libraryPath, Action changed) : this(owner, new ContactStore(libraryPath), changed)
	{
	}

	public RecycleBinWindow(Window owner, ContactStore contacts, Action changed)
	{
		Owner = owner;
		this.changed = changed;
		store = new RecycleBinStore(contacts);
		Width = 760;
		Height = 520;
		MinWidth = 520;
		MinHeight = 340;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		FontFamily = owner.FontFamily;
		FontSize = 14;
		Background = Brushes.White;
		DockPanel content = new() { Margin = new Thickness(18) };
		Content = content;
		TextBlock note = new()
		{
			Text = TextCatalog.Get("回收站不会自动清空。恢复后，客户及原有记录会重新显示。"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 14)
		};
		DockPanel.SetDock(note, Dock.Top);
		content.Children.Add(note);
		WrapPanel footer = new() { Margin = new Thickness(0, 12, 0, 0) };
		DockPanel.SetDock(footer, Dock.Bottom);
		content.Children.Add(footer);
		restore = Dialogs.Button(TextCatalog.Get("恢复所选"), RestoreSelected);
		restore.Name = "RestoreContactsButton";
		footer.Children.Add(restore);
		empty = Dialogs.Button(TextCatalog.Get("清空回收站"), Empty);
		empty.Name = "EmptyRecycleBinButton";
		empty.Foreground = Brushes.DarkRed;
		empty.Margin = new Thickness(24, 4, 4, 4);
		footer.Children.Add(empty);
		footer.Children.Add(Dialogs.Button(TextCatalog.Get("关闭"), Close));
		previous = Dialogs.Button("‹", () => { offset = Math.Max(0, offset - 50); Reload(); });
		footer.Children.Add(previous);
		footer.Children.Add(pageLabel);
		next = Dialogs.Button("›", () => { offset += 50; Reload(); });
		footer.Children.Add(next);
		foreach ((string title, string path, double width) in new[] { ("Contact", "Name", 2d), ("File No", "FileNo", 1d), ("删除时间", "DeletedLocal", 1.5d) })
			grid.Columns.Add(new DataGridTextColumn { Header = TextCatalog.Get(title), Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
		grid.Sorting += (_, e) =>
		{
			// The store does the sorting, so the grid's own in-memory sort is suppressed and the
			// list is queried again from the first page.
			e.Handled = true;
			sort = e.Column.SortMemberPath;
			// The direction the column had before this click picks the new one: a column that was
			// ascending turns descending, and any other column becomes ascending.
			descending = e.Column.SortDirection == ListSortDirection.Ascending;
			foreach (DataGridColumn column in grid.Columns) column.SortDirection = null;
			e.Column.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
			offset = 0;
			Reload();
		};
		grid.SelectionChanged += (_, _) => restore.IsEnabled = grid.SelectedItems.Count > 0;
		content.Children.Add(grid);
		Reload();
	}

	private void Reload()
	{
		(IReadOnlyList<ContactDeletionTarget> targets, total) = store.QueryDeleted(offset, 50, sort, descending);
		// If the offset now lies past the end, as after restoring the last rows of the final page,
		// it steps back to the start of the last page. For example, total 120 with offset 150
		// gives (119 / 50) * 50 = 100, and total 0 gives 0.
		if (offset > 0 && offset >= total)
		{
			offset = Math.Max(0, ((total - 1) / 50) * 50);
			(targets, _) = store.QueryDeleted(offset, 50, sort, descending);
		}
		grid.ItemsSource = targets;
		restore.IsEnabled = false;
		empty.IsEnabled = total > 0;
		previous.IsEnabled = offset > 0;
		// Forward paging stays enabled only while rows remain after this page; for example, offset
		// 50 with 50 rows out of 120 gives 100 < 120.
		next.IsEnabled = offset + targets.Count < total;
		// Shows the page number over the page count: offset 100 of 120 gives "3 / 3", and an empty
		// bin gives "0 / 1".
		pageLabel.Text = $"{(total == 0 ? 0 : (offset / 50) + 1)} / {Math.Max(1, (total + 49) / 50)}";
		// This runs last so the title shows the new total.
		RefreshLanguage();
	}

	public void RefreshLanguage()
	{
		Localization.Apply(this);
		Title = TextCatalog.Get("回收站") + " · " + total;
	}

	private void RestoreSelected()
	{
		// The selection is copied into a list before Restore and Reload replace the grid's items.
		List<ContactDeletionTarget> selected = grid.SelectedItems.Cast<ContactDeletionTarget>().ToList();
		if (selected.Count == 0) return;
		try
		{
			store.Restore(selected, DateTimeOffset.Now);
			Reload();
			changed();
		}
		catch (Exception error)
		{
			// On failure the error is shown and the grid is reloaded to match the store, and
			// changed is not called.
			Dialogs.Error(this, error);
			Reload();
		}
	}

	private void Empty()
	{
		try
		{
			// Emptying acts on every deleted contact, not only the visible page, and declining the
			// confirmation changes nothing.
			IReadOnlyList<ContactDeletionTarget> all = store.ListDeleted();
			if (!ContactDeleteDialog.Confirm(this, all, true)) return;
			store.Purge(all, DateTimeOffset.Now);
			Reload();
			changed();
		}
		catch (Exception error)
		{
			Dialogs.Error(this, error);
			Reload();
		}
	}
}
