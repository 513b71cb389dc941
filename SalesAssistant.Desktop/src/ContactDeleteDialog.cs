/*
 * Builds a modal window that asks the user to confirm deleting a list of contacts, either into the
 * recycle bin or permanently, depending on the permanent flag. Confirm returns false at once for
 * an empty list. Otherwise it shows the window and returns whether the user pressed the confirm
 * button. The constructor lays out a bottom button row and a scrolling body: a heading, up to five
 * names, a count of the rest, and a note about what deletion means.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public sealed class ContactDeleteDialog : Window
{
    /// <summary>
    /// Only the confirm button's handler sets this, so Cancel, Escape or closing the window frame
    /// all leave it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ContactDeleteDialog(Window owner, IReadOnlyList<SalesAssistant.Core.ContactDeletionTarget> targets, bool permanent)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 570;
        Height = 500;
        MinWidth = 420;
        MinHeight = 320;
        FontFamily = owner.FontFamily;
        FontSize = 14;
        Background = System.Windows.Media.Brushes.White;
        // The same Title string is reused below as the body heading.
        Title = string.Format(TextCatalog.Get(permanent ? "永久删除 {0} 位客户？" : "将 {0} 位客户移入回收站？"), targets.Count);
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The button row is docked before the ScrollViewer is added, so the ScrollViewer, as the
        // last child, fills the remaining space.
        root.Children.Add(buttons);
        var cancel = Dialogs.Button(TextCatalog.Get("取消"), Close);
        cancel.Name = "DeleteCancelButton";
        cancel.IsCancel = true;
        // Cancel is both the cancel and the default button, so Enter and Escape both dismiss the
        // window without deleting.
        cancel.IsDefault = true;
        buttons.Children.Add(cancel);
        var confirm = Dialogs.Button(TextCatalog.Get(permanent ? "永久删除" : "移入回收站"), () =>
        {
            Confirmed = true;
            Close();
        });
        confirm.Name = "DeleteConfirmButton";
        confirm.Foreground = System.Windows.Media.Brushes.DarkRed;
        confirm.FontWeight = FontWeights.Bold;
        // This guards direct construction with an empty list; Confirm itself never shows the
        // window in that case.
        confirm.IsEnabled = targets.Count > 0;
        buttons.Children.Add(confirm);
        var stack = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        stack.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
        // Only the first five targets are listed. With 8 targets, five names appear, followed by a
        // line for the remaining 3.
        foreach (var target in targets.Take(5))
        {
            var label = new TextBlock
            {
                Name = "DeletionName",
                Text = target.Name + " · " + target.FileNo,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4)
            };
            Localization.Skip(label);
            stack.Children.Add(label);
        }

        if (targets.Count > 5)
        {
            stack.Children.Add(new TextBlock
            {
                Name = "RemainingContacts",
                Text = string.Format(TextCatalog.Get("……另有 {0} 位客户"), targets.Count - 5),
                Margin = new Thickness(0, 6, 0, 10)
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = TextCatalog.Get(permanent
                ? "这些客户及其家庭资料、笔记、历史、日程将从当前客户库永久删除，无法从回收站恢复。此前保存的备份不受影响。"
                : "客户及关联记录将保留，可在回收站恢复。"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 12)
        });
        // Keyboard focus starts on Cancel once the window has loaded, not on the destructive
        // button.
        Loaded += (_, _) => Keyboard.Focus(cancel);
    }

    public static bool Confirm(Window owner, IReadOnlyList<SalesAssistant.Core.ContactDeletionTarget> targets, bool permanent)
    {
        if (targets.Count == 0)
        {
            return false;
        }

        var dialog = new ContactDeleteDialog(owner, targets, permanent);
        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so Confirmed holds its final value here.
        return dialog.Confirmed;
    }
}
