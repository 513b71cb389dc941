/*
 * Translates the fixed text of a WPF element tree in place by passing each string through
 * TextCatalog.Get. Apply walks the logical tree recursively, including context menus, and Skip
 * marks text blocks whose text must stay untranslated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

/// <summary>Generic WPF text localization. Dynamic values are never part of source text keys.</summary>
public static class Localization
{
    /// <summary>
    /// A ConditionalWeakTable lets a skip mark exist without keeping its element alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, object> skipped = new();
    public static void Skip(DependencyObject item) => skipped.GetValue(item, _ => new object());

    public static void Apply(DependencyObject root)
    {
        if (root is Window window) window.Title = TextCatalog.Get(window.Title);
        // Data-bound TextBlocks are left alone, since assigning Text would replace the binding.
        if (root is TextBlock text && !skipped.TryGetValue(text, out _) && !BindingOperations.IsDataBound(text, TextBlock.TextProperty)) text.Text = TextCatalog.Get(text.Text);
        if (root is ContentControl content && content.Content is string s) content.Content = TextCatalog.Get(s);
        if (root is HeaderedItemsControl items && items.Header is string ih) items.Header = TextCatalog.Get(ih);
        if (root is HeaderedContentControl hc && hc.Header is string h) hc.Header = TextCatalog.Get(h);
        if (root is DataGrid grid)
            foreach (var column in grid.Columns)
                if (column.Header is string header) column.Header = TextCatalog.Get(header);
        if (root is FrameworkElement fe && fe.ContextMenu is not null) Apply(fe.ContextMenu);
        // Only the logical tree is walked, so elements created by control templates are not
        // translated.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child);
    }
}
