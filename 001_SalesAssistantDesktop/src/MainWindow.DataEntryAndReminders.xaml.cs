/*
 * Handles the main window's list and contact navigation, file-number suggestions, the
 * duplicate-number dialog and the one-time wiring of preferences. Both navigation handlers first
 * call LeaveCurrent and stop when it returns false, then pick a target from the clicked button's
 * Tag and load it. The shared loading flag suppresses change handlers while code fills controls.
 * The auto-save timer and Ctrl+S both end in saving the current contact.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public partial class MainWindow
{
    async void PageNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        // Offset of the final 50-row page, using integer division: 120 rows give 119 / 50 * 50 =
        // 100, and zero rows give -1 / 50 = 0, so the result is 0.
        var last = Math.Max(0, (lists.Current.TotalCount - 1) / 50 * 50);
        // Any tag other than first, last or previous, including a missing Tag, means next, clamped
        // to last: from offset 100 with last at 100 the offset stays 100.
        pageOffset = ((sender as Button)?.Tag as string) switch
        {
            "first" => 0,
            "last" => last,
            "previous" => Math.Max(0, pageOffset - 50),
            _ => Math.Min(last, pageOffset + 50)
        };
        ShowPanel(ListPanel);
        await LoadList();
    }
    void ContactNavigate(object sender, RoutedEventArgs e)
    {
        if (!LeaveCurrent()) return;
        // LocateContact gives the current contact's 1-based position in the filtered query and the
        // visible total; an unsaved contact passes an empty id.
        var (visiblePosition, visibleTotal) = contacts.LocateContact(Query(), current?.ContactId ?? "");
        if (visibleTotal == 0) return;
        // A position of 0 (current contact not in view) gives -1 here, so next goes to index 0 and
        // previous stays at 0.
        var globalIndex = visiblePosition - 1;
        var target = ((sender as Button)?.Tag as string) switch
        {
            "first" => 0,
            "last" => visibleTotal - 1,
            "previous" => Math.Max(0, globalIndex - 1),
            _ => Math.Min(visibleTotal - 1, globalIndex + 1)
        };
        // If ContactIdAt returns null, nothing is opened.
        if (contacts.ContactIdAt(Query(), target) is { } id) OpenContact(id);
    }
    void SuggestClick(object sender, RoutedEventArgs e)
    {
        FileNumber.Text = SuggestedFileNumber.Text;
    }
    void SuggestedNumberChanged(object sender, TextChangedEventArgs e)
    {
        // Reacts only to the user editing the suggestion while a new, not-yet-stored contact
        // (empty ContactId) is open; text set by code during loading is ignored.
        if (loading || current == null || current.ContactId.Length > 0) return;
        suggestionEdited = true;
        FileNumber.Text = SuggestedFileNumber.Text;
        SetDirty(true);
    }
    /// <summary>
    /// Returns true only when the user picks "Save without a number" and SaveCurrent succeeds;
    /// every other button leaves saved false.
    /// </summary>
    bool ShowDuplicate(Contact existing)
    {
        var w = Dialogs.Shell(this, SalesAssistant.Core.TextCatalog.Get("File No already exists"), 600, 350, out var stack, out var buttons);
        var saved = false;
        stack.Children.Add(new TextBlock
        {
            Text = SalesAssistant.Core.TextCatalog.Get("This number is already used by the customer below. Choose a different number, or save this customer without a number."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{existing.FileNo}  {existing.Field("Contact")}\n{existing.Field("Mobile")}",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 17
        });
        // When GetContact finds no live contact with that ID, the dialog offers the Recycle Bin
        // instead of opening the contact.
        if (contacts.GetContact(existing.ContactId) != null)
        {
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("View Contact"), () =>
            {
                if (MessageBox.Show(w, SalesAssistant.Core.TextCatalog.Get("Discard these changes and open the contact?"), SalesAssistant.Core.TextCatalog.Get("View Contact"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                w.Close();
                // The user has just agreed to discard the edits, so the dirty flag is cleared
                // before OpenContact.
                SetDirty(false);
                OpenContact(existing.ContactId);
            }));
        }
        else
        {
            stack.Children.Add(new TextBlock { Text = SalesAssistant.Core.TextCatalog.Get("该档案号属于回收站中的客户，可前往恢复。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("回收站"), () =>
            {
                w.Close();
                ShowRecycleBin();
            }));
        }
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Save without a number"), () =>
        {
            w.Close();
            // Emptying the number removes the collision before saving again.
            FileNumber.Clear();
            saved = SaveCurrent(false);
        }));
        buttons.Children.Add(Dialogs.Button(SalesAssistant.Core.TextCatalog.Get("Back to editing"), () => w.Close()));
        // ShowDialog blocks until a button closes the window, so saved is read only after the
        // user's choice.
        w.ShowDialog();
        return saved;
    }
    void InitializePreferences()
    {
        // Setting IsChecked while loading is true keeps AutoSaveChanged from writing the
        // preference back.
        loading = true;
        AutoSaveToggle.IsChecked = Preferences.Current.AutoSave;
        loading = false;
        autoSaveTimer.Tick += (_, _) =>
        {
            autoSaveTimer.Stop();
            // The timer is stopped on every tick, so it fires once per start; it saves only edited
            // contacts that already have an ID.
            if (dirty && current?.ContactId.Length > 0) SaveCurrent(true);
        };
        PreviewKeyDown += (_, e) =>
        {
            // Requires Control alone; Ctrl+Shift+S does not match, and Handled keeps the focused
            // control from also acting on the key.
            if (e.Key == System.Windows.Input.Key.S && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                SaveClick(this, new RoutedEventArgs());
            }
        };
        Localization.Apply(this);
        ApplyInterfaceMode();
        DeleteContactButton.ToolTip = SalesAssistant.Core.TextCatalog.Get("Delete Contact");
        System.Windows.Automation.AutomationProperties.SetName(DeleteContactButton, SalesAssistant.Core.TextCatalog.Get("Delete Contact"));
        FileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("A customer number helps distinguish people with the same name and find their records. You may change it or leave it blank.");
        ContactPosition.ToolTip = SalesAssistant.Core.TextCatalog.Get("Enter contact number and press Enter");
        SuggestedFileNumber.ToolTip = SalesAssistant.Core.TextCatalog.Get("Edit the suggested File No. After saving, new contacts continue from this number.");
    }
    void AutoSaveChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the change made while loading and any event raised before the window is loaded.
        if (loading || !IsLoaded) return;
        Preferences.Current.AutoSave = AutoSaveToggle.IsChecked == true;
        try { Preferences.Save(); }
        catch (Exception ex) { Dialogs.Error(this, ex); }
        // Reapplies the unchanged dirty flag now that the auto-save preference has changed.
        SetDirty(dirty);
    }
}
