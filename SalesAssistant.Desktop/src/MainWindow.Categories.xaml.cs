/*
 * Builds a modal dialog that lists every category with Rename and Delete buttons, plus a footer
 * with Add and Close. Each successful create, rename or delete goes through the contacts store and
 * then Refresh. Refresh reloads the category pickers, refills the open contact from the store,
 * reloads the contact list in the background, and rebuilds the rows. The entry point calls
 * LeaveCurrent first, so unsaved edits are saved or discarded before category changes can touch
 * the open contact.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The dialog does not open when LeaveCurrent refuses, for example when the unsaved-changes
    /// prompt is cancelled or the license is locked.
    /// </summary>
    void ManageCategoriesClick(object sender, RoutedEventArgs e) { if (!LeaveCurrent()) return; ManageCategories(); }
    void ManageCategories()
    {
        var w = Dialogs.Shell(this, TextCatalog.Get("Manage categories"), 520, 560, out var form, out _);
        // Re-reading the open contact matters because a rename or delete changes the category
        // names it carries. The list reload is started without awaiting it, so the dialog stays
        // responsive.
        void Refresh()
        {
            LoadCategories();
            // Only a saved contact (non-empty id) that still exists in the store is refilled; a
            // new, unsaved page is left as it is.
            if (current?.ContactId is { Length: > 0 } id && contacts.GetContact(id) is { } refreshed)
                FillContact(refreshed);
            _ = LoadList();
            Repaint();
        }
        void Rename(Category category)
        {
            // The rename dialog is owned by the manager window w rather than the main window, so
            // it stays above it.
            var edit = Dialogs.Shell(w, TextCatalog.Get("Rename category"), 430, 240, out var panel, out var actions);
            var input = new TextBox { Text = category.Name };
            Dialogs.Field(panel, "Category name", input);
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("Cancel"), edit.Close));
            // On success the rename dialog closes before Refresh runs. On failure the error is
            // shown and the dialog stays open for another try.
            actions.Children.Add(Dialogs.Button(TextCatalog.Get("Save"), () => { try { contacts.RenameCategory(category.Id, input.Text, DateTimeOffset.Now); edit.Close(); Refresh(); } catch (Exception ex) { Dialogs.Error(edit, ex); } })); edit.ShowDialog();
        }
        void Delete(Category category)
        {
            // The default result is No, so pressing Enter leaves the category in place; any answer
            // other than Yes returns without deleting.
            if (MessageBox.Show(w, TextCatalog.Get("Remove this category from all contacts? Customer profiles, notes and activities will stay.") + "\n\n" + category.Name, TextCatalog.Get("Delete category"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try { contacts.DeleteCategory(category.Id, DateTimeOffset.Now); Refresh(); } catch (Exception ex) { Dialogs.Error(w, ex); }
        }
        void Repaint()
        {
            // All rows are rebuilt from the store on every repaint, so names shown after a rename
            // or delete come straight from storage.
            form.Children.Clear();
            foreach (var category in contacts.ListCategories())
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                // Right-docked children stack inward from the right edge in insertion order.
                // Delete ends up rightmost, Rename sits to its left, and the name fills the rest.
                var delete = Dialogs.Button(TextCatalog.Get("Delete"), () => Delete(category)); delete.Foreground = Brushes.Firebrick; DockPanel.SetDock(delete, Dock.Right); row.Children.Add(delete);
                var rename = Dialogs.Button(TextCatalog.Get("Rename"), () => Rename(category)); DockPanel.SetDock(rename, Dock.Right); row.Children.Add(rename);
                var text = new TextBlock { Text = category.Name, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                // The name block is passed to Localization.Skip; unlike the button captions, its
                // text is a user-entered name and not TextCatalog text.
                Localization.Skip(text); row.Children.Add(text); form.Children.Add(row);
            }
        }
        // Dialogs.CategoryName returns null when the user cancels, and nothing is created then.
        var add = Dialogs.Button("Add category", () => { var value = Dialogs.CategoryName(w); if (value == null) return; try { contacts.CreateCategory(value); Refresh(); } catch (Exception ex) { Dialogs.Error(w, ex); } });
        // The grid has three columns: Auto, Star, Auto. Add sits on the left, Close is pinned
        // right, and the star column absorbs any extra width between them.
        var footer = new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        add.HorizontalAlignment = HorizontalAlignment.Left; Grid.SetColumn(add, 0); footer.Children.Add(add);
        var close = Dialogs.Button("Close", () => w.Close()); close.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(close, 2); footer.Children.Add(close);
        // The shell's first child is swapped for this footer, docked to the bottom. The cast
        // assumes Dialogs.Shell builds a DockPanel as the window content.
        var shell = (DockPanel)w.Content; DockPanel.SetDock(footer, Dock.Bottom); footer.Margin = new Thickness(0, 10, 0, 0); shell.Children.RemoveAt(0); shell.Children.Insert(0, footer);
        // Rows are painted before ShowDialog, which blocks until the manager window closes.
        Repaint(); w.ShowDialog();
    }
}
