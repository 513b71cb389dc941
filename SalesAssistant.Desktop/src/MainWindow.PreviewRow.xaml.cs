using System.Windows;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
    // One row in a meeting or journal preview list; the labels feed the row's buttons.
    private sealed record PreviewRow(string Time, string Subject, string State, string Body, object Value)
    {
        public string EditLabel => TextCatalog.Get("Edit");
        public string DeleteLabel => TextCatalog.Get("Delete");
        public string CompleteLabel => TextCatalog.Get("Complete");
        public Visibility CompleteVisibility => Value is Meeting { IsCompleted: false } ? Visibility.Visible : Visibility.Collapsed;
    }
}
