/*
 * Lets the user review and merge the differences between the open library and another library
 * file. The window first shows a pending message. Once loaded, it runs the comparison on a worker
 * thread and fills the grid with one Row per difference. Selecting a row reads both sides and
 * offers the allowed decisions, and changing the combo box writes the choice back onto that Row.
 * Confirm merge sends every row's decision to LibraryTransfer.Merge in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

/// <summary>
/// Compares the open library with another .salesdb. Each difference starts at its default
/// decision; selecting one shows both sides with the device that last wrote them, and Confirm
/// merge applies the decisions after a safety backup. DialogResult is true once a merge was applied.
/// </summary>
public sealed class ComparisonWindow : Window
{
	private readonly ContactStore contacts;
	private readonly string path;
	/// <summary>
	/// Serves both as the grid's items and as the source of the decisions sent to the merge.
	/// </summary>
	private readonly List<Row> rows = new();
	private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
	private readonly DataGrid grid = new()
	{
		IsReadOnly = true,
		AutoGenerateColumns = false,
		CanUserAddRows = false,
		SelectionMode = DataGridSelectionMode.Single,
		HeadersVisibility = DataGridHeadersVisibility.Column,
		Height = 250
	};
	private readonly TextBlock currentLabel = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
	private readonly TextBlock incomingLabel = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
	private readonly TextBox currentText = Dialogs.Text("", true);
	private readonly TextBox incomingText = Dialogs.Text("", true);
	/// <summary>
	/// Stays disabled until a selected difference offers more than one decision.
	/// </summary>
	private readonly ComboBox decision = new() { DisplayMemberPath = "Label", MinWidth = 220, IsEnabled = false };
	private readonly Button apply;

	/// <summary>One difference with the decision chosen for it.</summary>
	private sealed class Row(DatabaseDifference difference)
	{
		public DatabaseDifference Difference { get; } = difference;
		/// <summary>
		/// Starts at the difference's default, so rows never reviewed merge with that decision.
		/// </summary>
		public MergeDecision Decision { get; set; } = difference.DefaultDecision;
		public string Kind => TextCatalog.Get(Difference.Kind);
		public string Change => TextCatalog.Get(Difference.Change);
		public string Label => Difference.Label;
		/// <summary>
		/// Row raises no change events, so the grid is refreshed by hand after a decision changes.
		/// </summary>
		public string DecisionLabel => DecisionText(Decision);
	}
	private sealed record Choice(MergeDecision Value, string Label);

	public ComparisonWindow(ContactStore contacts, string path)
	{
		this.contacts = contacts;
		this.path = path;
		Title = TextCatalog.Get("核对资料");
		Width = 980;
		Height = 720;
		MinWidth = 760;
		MinHeight = 520;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		FontSize = 14;
		Background = Brushes.White;
		var root = new DockPanel { Margin = new Thickness(18) };
		Content = root;
		var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(footer);
		// Enabled only after a comparison finds at least one difference.
		apply = Dialogs.Button(TextCatalog.Get("确认合并"), Apply);
		apply.IsEnabled = false;
		footer.Children.Add(apply);
		footer.Children.Add(Dialogs.Button(TextCatalog.Get("关闭"), Close));
		var body = new StackPanel();
		root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		summary.Text = TextCatalog.Get("正在核对资料…");
		body.Children.Add(summary);
		body.Children.Add(new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 8) });
		// Each column binds to the Row property of the same name.
		foreach ((string title, string binding, double width) in new[] { ("记录", "Kind", 1d), ("联系人姓名", "Label", 2.5d), ("状态", "Change", 1d), ("这一项", "DecisionLabel", 1.5d) })
			grid.Columns.Add(new DataGridTextColumn { Header = TextCatalog.Get(title), Binding = new System.Windows.Data.Binding(binding), Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
		grid.SelectionChanged += (_, _) => ShowDetail();
		body.Children.Add(grid);
		var choose = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
		choose.Children.Add(new TextBlock { Text = TextCatalog.Get("这一项"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
		choose.Children.Add(decision);
		body.Children.Add(choose);
		decision.SelectionChanged += (_, _) =>
		{
			// Returns early on the empty selection left when ShowDetail clears the list, and when
			// the value is unchanged, so merely showing a row does not refresh the grid.
			if (grid.SelectedItem is not Row row || decision.SelectedItem is not Choice choice || row.Decision == choice.Value) return;
			row.Decision = choice.Value;
			grid.Items.Refresh();
		};
		var sides = new Grid();
		sides.ColumnDefinitions.Add(new ColumnDefinition());
		sides.ColumnDefinitions.Add(new ColumnDefinition());
		var left = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
		var right = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
		Grid.SetColumn(right, 1);
		foreach (var (panel, label, text) in new[] { (left, currentLabel, currentText), (right, incomingLabel, incomingText) })
		{
			text.IsReadOnly = true;
			panel.Children.Add(label);
			panel.Children.Add(text);
			sides.Children.Add(panel);
		}
		body.Children.Add(sides);
		// Deferring to Loaded lets the window appear with its pending text before the comparison
		// starts.
		Loaded += async (_, _) => await Compare();
	}

	private static string DecisionText(MergeDecision value) => TextCatalog.Get(value switch
	{
		MergeDecision.UseIncoming => "采用另一份资料",
		MergeDecision.MoveToTrash => "移入回收站",
		MergeDecision.RestoreAsNew => "恢复为新客户档案",
		_ => "保留当前"
	});

	/// <summary>
	/// The decisions a difference offers: the other copy's version where it can be used, the
	/// Recycle Bin for a record the other copy deleted, and a new contact for one it kept.
	/// </summary>
	private static List<MergeDecision> Choices(DifferenceDetail detail)
	{
		// Keeping the current version is always offered and listed first.
		var choices = new List<MergeDecision> { MergeDecision.KeepCurrent };
		if (detail.CanUseIncoming) choices.Add(MergeDecision.UseIncoming);
		if (detail.Difference.Change == "Delete") choices.Add(MergeDecision.MoveToTrash);
		if (detail.Difference.Change == "Restore" && detail.Difference.Kind == "contact") choices.Add(MergeDecision.RestoreAsNew);
		return choices;
	}

	private async Task Compare()
	{
		try
		{
			// The comparison runs off the UI thread, and the rest of the method continues on the
			// UI thread after the await.
			var differences = await Task.Run(() => LibraryTransfer.Compare(contacts, path));
			rows.Clear();
			rows.AddRange(differences.Select(d => new Row(d)));
			// Clearing the source first makes the grid rebind, since the same list instance is
			// assigned again.
			grid.ItemsSource = null;
			grid.ItemsSource = rows;
			apply.IsEnabled = rows.Count > 0;
			// Additions are counted apart from all other changes, so three additions and two
			// conflicts show 3 and 2.
			summary.Text = rows.Count == 0
				? TextCatalog.Get("两份客户资料相同，不需要合并。")
				: TextCatalog.Get("两份客户资料不一致") + "  ·  " + TextCatalog.Get("可补入") + " " + rows.Count(r => r.Difference.Change == "Add") + "  ·  " + TextCatalog.Get("需要选择") + " " + rows.Count(r => r.Difference.Change != "Add");
		}
		catch (Exception error)
		{
			Dialogs.Error(this, error);
			// A failed comparison leaves nothing to review, so the window closes after showing the
			// error.
			Close();
		}
	}

	/// <summary>Shows both sides of the selected difference and the decisions it allows.</summary>
	private void ShowDetail()
	{
		decision.IsEnabled = false;
		decision.ItemsSource = null;
		// Cleared first, so a missing selection or a failed read leaves empty panes and a disabled
		// choice.
		currentText.Text = incomingText.Text = currentLabel.Text = incomingLabel.Text = "";
		if (grid.SelectedItem is not Row row) return;
		try
		{
			// Reads the details synchronously on each selection change.
			var detail = LibraryTransfer.Detail(contacts, path, row.Difference);
			currentLabel.Text = TextCatalog.Get("当前电脑") + (detail.CurrentDevice.Length > 0 ? " · " + detail.CurrentDevice : "");
			incomingLabel.Text = TextCatalog.Get("另一份资料") + (detail.IncomingDevice.Length > 0 ? " · " + detail.IncomingDevice : "");
			currentText.Text = detail.Current;
			incomingText.Text = detail.Incoming;
			var choices = Choices(detail).Select(c => new Choice(c, DecisionText(c))).ToList();
			decision.ItemsSource = choices;
			// Reselects the row's stored decision; if it is not among the offered ones, nothing is
			// selected.
			decision.SelectedItem = choices.FirstOrDefault(c => c.Value == row.Decision);
			decision.IsEnabled = choices.Count > 1;
		}
		catch (Exception error) { Dialogs.Error(this, error); }
	}

	/// <summary>
	/// Applies every decision in one step after the user confirms that no other computer is
	/// writing; the result names the merged library and the backup kept before it.
	/// </summary>
	private void Apply()
	{
		var question = TextCatalog.Get("其他电脑都已保存并关闭 CRM 了吗？合并前会先保留一份备份。");
		// The extra note appears only when some row restores a deleted contact as new.
		if (rows.Any(r => r.Decision == MergeDecision.RestoreAsNew)) question += "\n\n" + TextCatalog.Get("您选择恢复的已删除客户，将建立新档案并保留相关笔记及日程。");
		if (MessageBox.Show(this, question, TextCatalog.Get("确认合并"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
		try
		{
			// Every row is sent, including those still on their default decision.
			var result = LibraryTransfer.Merge(contacts, path, rows.Select(r => new MergeChoice(r.Difference.Id, r.Decision)).ToList(), DateTimeOffset.Now);
			// Zero added, changed and deleted means the other copy contributed nothing; the backup
			// path is shown either way.
			var text = result.Added + result.Changed + result.Deleted == 0
				? TextCatalog.Get("另一份资料没有需要补入的新内容或修改。当前资料全部保留。")
				: TextCatalog.Get("资料已合并到：") + "\n" + contacts.DatabasePath + "\n" + TextCatalog.Get("来源") + ": " + result.Path + "\n\n" + TextCatalog.Get("新增内容") + " " + result.Added + "  ·  " + TextCatalog.Get("内容不同") + " " + result.Changed + "  ·  " + TextCatalog.Get("删除记录") + " " + result.Deleted;
			MessageBox.Show(this, text + "\n\n" + TextCatalog.Get("备份：") + "\n" + result.BackupPath, TextCatalog.Get("合并已完成"), MessageBoxButton.OK, MessageBoxImage.Information);
			// For a window shown with ShowDialog, setting DialogResult also closes it; after an
			// error the window stays open.
			DialogResult = true;
		}
		catch (Exception error) { Dialogs.Error(this, error); }
	}
}
