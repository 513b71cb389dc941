/*
 * Constructs the main window's stores for a library path, wires its load and close lifecycle, and
 * switches the interface language in place. It also handles deletion into the recycle bin, the
 * backup dialogs and a two-step confirmation for switching databases. The contact list is driven
 * by a ContactListController whose query function captures the store at creation, so NewLists is
 * called again when the store or its contents change. Actions that leave the editor first call
 * LeaveCurrent, which can veto them. Deletions and recycle-bin callbacks end in
 * RefreshAfterContactChange, which drops stale editor, reminder and selection state before
 * reloading the list.
 */
using Microsoft.Win32;
using SalesAssistant.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SalesAssistant.Desktop;

public partial class MainWindow : Window
{
	private readonly DatabaseCopyDiscovery copyDiscovery = new DatabaseCopyDiscovery();

	/// <summary>
	/// Single-slot semaphore: at most one holder at a time.
	/// </summary>
	private readonly SemaphoreSlim copyQueue = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Keys compare case-insensitively.
	/// </summary>
	private readonly Dictionary<string, string> dismissedCopies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	private readonly DispatcherTimer copyTimer = new DispatcherTimer
	{
		Interval = TimeSpan.FromSeconds(10.0)
	};

	/// <summary>
	/// Date pickers by field key, read by ProfileDraftSnapshot as raw text.
	/// </summary>
	private readonly Dictionary<string, ProfileDatePicker> dates = new Dictionary<string, ProfileDatePicker>();

	/// <summary>
	/// Sex choices by field key; their items are rebuilt on each language change, keeping the
	/// selected index.
	/// </summary>
	private readonly Dictionary<string, ComboBox> sexes = new Dictionary<string, ComboBox>();

	private readonly List<(FrameworkElement, FrameworkElement, Grid, FrameworkElement, string[])> familyRows = new List<(FrameworkElement, FrameworkElement, Grid, FrameworkElement, string[])>();

	private readonly Dictionary<string, ProfileDatePicker> familyDates = new Dictionary<string, ProfileDatePicker>();

	private readonly Dictionary<int, TextBlock> childCaptions = new Dictionary<int, TextBlock>();

	private double preferredProfileHeight = 370.0;

	private string listSort = "FileNo";

	private string filterCity = "";

	private string filterSex = "";

	private string filterMeeting = "";

	/// <summary>
	/// Compared by reference to find the trial reminder among the reminder items.
	/// </summary>
	private readonly object trialReminderTag = new object();

	/// <summary>
	/// Restarted while editing; its tick stops it and saves once, giving the 10-second quiet
	/// period.
	/// </summary>
	private readonly DispatcherTimer autoSaveTimer = new DispatcherTimer
	{
		Interval = TimeSpan.FromSeconds(10.0)
	};

	/// <summary>
	/// Text inputs by field key; a string Tag is passed through the catalogue when the language
	/// changes.
	/// </summary>
	private readonly Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>();

	/// <summary>
	/// Joined with commas into the draft snapshot.
	/// </summary>
	private readonly List<string> draftCategories = new List<string>();

	public MainWindow(string libraryPath)
	{
		// Set before any component is built or localised.
		TextCatalog.Language = Preferences.Current.Language;
		InitializeComponent();
		contacts = new ContactStore(libraryPath);
		records = new RecordStore(contacts);
		lists = NewLists();
		BuildFields();
		InitializePreferences();
		LoadCategories(null);
		InitializeContactFilters();
		LibraryLabel.Text = LibraryPath;
		// The list loads only once the window is shown; reminders and copy checks start after the
		// first load finishes.
		base.Loaded += async delegate
		{
			await LoadList();
			StartReminders();
			ConfigureCopyChecks();
		};
		ListGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(delegate(object _, ScrollChangedEventArgs e)
		{
			// Offsets are not recorded while the list is being rebound, so rebinding doesn't
			// overwrite the remembered position.
			if (!bindingList)
			{
				lists.Current.ScrollOffset = e.VerticalOffset;
			}
		}));
		base.Closing += delegate(object _, CancelEventArgs e)
		{
			// Closing is cancelled when leaving the current contact is refused.
			if (!LeaveCurrent())
			{
				e.Cancel = true;
			}
		};
		base.Closed += delegate
		{
			// The flag keeps ResumeAfterLicense from restarting timers once the window has closed.
			closed = true;
			autoSaveTimer.Stop();
			StopReminders();
		};
	}

	private ContactListController NewLists()
	{
		// The local copy pins the store, so this controller keeps querying it even after the
		// contacts field is replaced. Queries run on the thread pool.
		ContactStore source = contacts;
		return new ContactListController((ContactQuery q) => Task.Run(() => source.QueryContacts(q)));
	}

	public string LibraryPath => contacts.DatabasePath;

	/// <summary>
	/// Any value other than "zh" becomes "en". If saving preferences throws, the previous language
	/// is restored and the exception is rethrown before any text changes.
	/// </summary>
	public void ChangeLanguage(string language)
	{
		string selectedCategory = (FilterCategory.SelectedItem as Category)?.Id;
		string newLanguage = (language == "zh") ? "zh" : "en";
		string previousLanguage = Preferences.Current.Language;
		Preferences.Current.Language = newLanguage;
		try
		{
			Preferences.Save();
		}
		catch
		{
			Preferences.Current.Language = previousLanguage;
			throw;
		}
		TextCatalog.Language = newLanguage;
		// Kept true for the whole refresh so change handlers ignore the rebuilt controls; finally
		// resets it even on failure.
		loading = true;
		try
		{
			// The heading is excluded from translation before Localization.Apply runs.
			Localization.Skip(ContactHeading);
			Localization.Apply(this);
			UpdateContactMenu();
			recycleWindow?.RefreshLanguage();
			DeleteContactButton.ToolTip = TextCatalog.Get("Delete Contact");
			AutomationProperties.SetName(DeleteContactButton, TextCatalog.Get("Delete Contact"));
			FileNumber.ToolTip = TextCatalog.Get("A customer number helps distinguish people with the same name and find their records. You may change it or leave it blank.");
			ContactPosition.ToolTip = TextCatalog.Get("Enter contact number and press Enter");
			// Tags holding a string are translated, including the two family nickname boxes when
			// FindName finds them.
			foreach (TextBox control in inputs.Values.Concat(from TextBox box in new TextBox[2]
			{
				FindName("Family_Nickname") as TextBox,
				FindName("Family_SpouseNickname") as TextBox
			}
			where box is not null
			select box))
			{
				if (control.Tag is string key)
				{
					control.Tag = TextCatalog.Get(key);
				}
			}
			foreach (ComboBox sexBox in sexes.Values)
			{
				int selectedIndex = sexBox.SelectedIndex;
				// The item texts change with the language, so the selection is restored by index;
				// index 0 is the blank choice.
				sexBox.ItemsSource = new string[3]
				{
					"",
					TextCatalog.Get("Male"),
					TextCatalog.Get("Female")
				};
				sexBox.SelectedIndex = selectedIndex;
			}
			// Re-selects the category that was selected before, by id.
			LoadCategories(selectedCategory);
			RefreshFamilyVisibility();
			ListCount.Text = $"{lists.Current.TotalCount} {TextCatalog.Get("contacts")}";
			InitializeContactFilters();
			// The selected record and scroll offset are captured before RefreshRecords replaces
			// the rows. Rows are re-matched by Id only against the same type, JournalSummary or
			// Meeting.
			object selected = (RecordsGrid.SelectedItem as PreviewRow)?.Value;
			double offset = FindVisual<ScrollViewer>(RecordsGrid)?.VerticalOffset ?? 0.0;
			RefreshRecords();
			if (selected != null)
			{
				RecordsGrid.SelectedItem = (from row in RecordsGrid.Items.Cast<PreviewRow>()
				where (row.Value is JournalSummary journal && selected is JournalSummary selectedJournal) ? (journal.Id == selectedJournal.Id) : ((row.Value is Meeting meeting && selected is Meeting selectedMeeting) ? (meeting.Id == selectedMeeting.Id) : false)
				select row).FirstOrDefault();
			}
			// Deferred through the dispatcher so the offset is applied after the refreshed grid
			// has been laid out.
			Dispatcher.BeginInvoke((Action)delegate
			{
				FindVisual<ScrollViewer>(RecordsGrid)?.ScrollToVerticalOffset(offset);
			}, Array.Empty<object>());
			calendar?.RefreshLanguage();
			if (reminderWindow != null)
			{
				Localization.Apply(reminderWindow);
			}
			// Licence badge and trial reminder are refreshed only when a licence session exists.
			if (LicenseRuntime.Session != null)
			{
				LicenseEvaluation license = LicenseRuntime.SafeCheck();
				UpdateLicenseDisplay(license);
				RefreshTrialReminder(license);
			}
			// Dirty shows "Unsaved changes", no contact shows nothing, an id shows "Saved" and an
			// empty id shows "Not saved yet".
			SaveState.Text = TextCatalog.Get(dirty ? "Unsaved changes" : ((current == null) ? "" : ((current.ContactId.Length != 0) ? "Saved" : "Not saved yet")));
		}
		finally
		{
			loading = false;
		}
	}

	private void YourDataClick(object sender, RoutedEventArgs e)
	{
		StackPanel panel;
		StackPanel buttons;
		Window dialog = Dialogs.Shell(this, TextCatalog.Get("Your Data"), 650.0, 440.0, out panel, out buttons);
		panel.Children.Add(new TextBlock
		{
			Text = TextCatalog.Get("This is an offline, local application. Customer records are saved in the file you choose. The application does not upload customer records to us."),
			TextWrapping = TextWrapping.Wrap,
			FontSize = 17.0
		});
		Dialogs.Field(panel, TextCatalog.Get("Data location"), new TextBox
		{
			Text = LibraryPath,
			IsReadOnly = true,
			TextWrapping = TextWrapping.Wrap
		});
		DateTimeOffset backup = Preferences.Current.Backups.GetValueOrDefault(Path.GetFullPath(LibraryPath));
		panel.Children.Add(new TextBlock
		{
			Text = ((backup != default(DateTimeOffset)) ? (TextCatalog.Get("Last backup: ") + backup.ToLocalTime().ToString("yyyy-MM-dd HH:mm")) : TextCatalog.Get("No backup recorded")),
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
		});
		buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Open Database Folder"), delegate
		{
			OpenLocal(Path.GetDirectoryName(LibraryPath));
		}));
		// The dialog closes first, and the backup runs only if the editor can be left, with the
		// main window as owner.
		buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Back Up Now"), delegate
		{
			dialog.Close();
			if (LeaveCurrent())
			{
				BackUpLibrary(this);
			}
		}));
		buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Block network access guide"), delegate
		{
			OpenDocument("\u7981\u6b62\u8f6f\u4ef6\u8054\u7f51\u6559\u7a0b.md");
		}));
		buttons.Children.Add(Dialogs.Button(TextCatalog.Get("Close"), delegate
		{
			dialog.Close();
		}));
		dialog.ShowDialog();
	}

	/// <summary>
	/// Walks from the application folder up through each parent to the root, looking in each
	/// level's docs folder. At every level an .html file of the same name is preferred over the
	/// given file, and the first hit is opened. Reaching the root without a match only sets a
	/// status message.
	/// </summary>
	private void OpenDocument(string file)
	{
		for (DirectoryInfo directoryInfo = new DirectoryInfo(AppContext.BaseDirectory); directoryInfo != null; directoryInfo = directoryInfo.Parent)
		{
			string path = Path.Combine(directoryInfo.FullName, "docs", file);
			string html = Path.ChangeExtension(path, ".html");
			if (File.Exists(html))
			{
				OpenLocal(html);
				return;
			}
			if (File.Exists(path))
			{
				OpenLocal(path);
				return;
			}
		}
		Status(TextCatalog.Get("Document not found."));
	}

	private void OpenLocal(string path)
	{
		try
		{
			// Shell execution opens the folder or document with its associated program; any
			// failure is shown as an error.
			Process.Start(new ProcessStartInfo(path)
			{
				UseShellExecute = true
			});
		}
		catch (Exception ex)
		{
			Dialogs.Error(this, ex);
		}
	}

	private void RecycleBinClick(object s, RoutedEventArgs e)
	{
		if (LeaveCurrent())
		{
			ShowRecycleBin();
		}
	}

	/// <summary>
	/// Only one recycle-bin window exists at a time: a second call activates it, and the Closed
	/// handler clears the field so the next call creates a new one. RefreshAfterContactChange is
	/// handed over so restores refresh this window.
	/// </summary>
	private void ShowRecycleBin()
	{
		if (recycleWindow != null)
		{
			recycleWindow.Activate();
			return;
		}
		try
		{
			recycleWindow = new RecycleBinWindow(this, contacts, RefreshAfterContactChange);
			recycleWindow.Closed += delegate
			{
				recycleWindow = null;
			};
			recycleWindow.Show();
		}
		catch (Exception ex)
		{
			Dialogs.Error(this, ex);
		}
	}

	private void UpdateContactMenu()
	{
		int count = ListGrid.SelectedItems.Count;
		// Open and meeting actions need exactly one selected contact; delete needs at least one
		// and switches its header to the plural form when more are selected.
		OpenContactMenu.IsEnabled = (ListMeetingMenu.IsEnabled = count == 1);
		DeleteContactsMenu.IsEnabled = count > 0;
		DeleteContactsMenu.Header = TextCatalog.Get((count > 1) ? "\uff08删除所选客户\uff09" : "\uff08删除客户\uff09");
	}

	private void ContactMenuOpening(object s, ContextMenuEventArgs e)
	{
		UpdateContactMenu();
		// Suppresses the menu when nothing is selected.
		if (ListGrid.SelectedItems.Count == 0)
		{
			e.Handled = true;
		}
	}

	/// <summary>
	/// Null clears the selection and returns without updating the menu. A clicked item that is
	/// already selected keeps a multi-selection, and any other item replaces it.
	/// </summary>
	private void SelectContextContact(object item)
	{
		if (item == null)
		{
			ListGrid.UnselectAll();
			return;
		}
		else
		{
			if (!ListGrid.SelectedItems.Contains(item))
			{
				ListGrid.UnselectAll();
				ListGrid.SelectedItems.Add(item);
			}
		}
		UpdateContactMenu();
	}

	private void DeleteSelectedContactsClick(object s, RoutedEventArgs e)
	{
		IReadOnlyList<string> ids = (from c in ListGrid.SelectedItems.Cast<ContactSummary>()
		select c.ContactId).ToList();
		DeleteContacts(ids);
	}

	private void DeleteCurrentContactClick(object s, RoutedEventArgs e)
	{
		string contactId = current?.ContactId;
		if (contactId != null && contactId.Length > 0)
		{
			DeleteContacts(new string[1]
			{
				contactId
			});
		}
	}

	/// <summary>
	/// An empty list or a refused LeaveCurrent does nothing. Targets are captured before the
	/// confirmation dialog and moved to the trash with the current time only after confirmation.
	/// The recycle-bin window is closed because its contents are now out of date, and any exception
	/// goes to the error dialog.
	/// </summary>
	private void DeleteContacts(IReadOnlyList<string> ids)
	{
		if (ids.Count == 0 || !LeaveCurrent())
		{
			return;
		}
		try
		{
			RecycleBinStore recycleBin = new RecycleBinStore(contacts);
			IReadOnlyList<ContactDeletionTarget> targets = recycleBin.Capture(ids);
			if (ContactDeleteDialog.Confirm(this, targets))
			{
				recycleBin.MoveToTrash(targets, DateTimeOffset.Now);
				recycleWindow?.Close();
				RefreshAfterContactChange();
			}
		}
		catch (Exception ex)
		{
			Dialogs.Error(this, ex);
		}
	}

	/// <summary>
	/// async void, so every exception is caught here. If the open contact no longer exists in the
	/// store, the editor is reset without saving.
	/// </summary>
	private async void RefreshAfterContactChange()
	{
		try
		{
			string contactId = current?.ContactId;
			if (contactId != null && contactId.Length > 0 && contacts.GetContact(contactId) == null)
			{
				current = null;
				SetDirty(value: false);
				ClearPendingCreation();
				DeleteContactButton.IsEnabled = false;
				RecordsGrid.ItemsSource = null;
				ContactHeading.Text = TextCatalog.Get("Detail View");
			}
			ListGrid.UnselectAll();
			lists.Current.SelectedContactId = "";
			RefreshCalendar();
			if (reminderItems != null)
			{
				// Contact reminder panels carry the contact id in Tag; those whose id is missing
				// from the returned names are removed, and the window closes when none remain.
				Dictionary<string, string> active = contacts.GetContactNames(reminderItems.Children.OfType<DockPanel>().Select((DockPanel r) => r.Tag).OfType<string>());
				foreach (DockPanel reminder in (from r in reminderItems.Children.OfType<DockPanel>().ToList()
				where r.Tag is string id && !active.ContainsKey(id)
				select r).ToList())
				{
					reminderItems.Children.Remove(reminder);
				}
				if (!reminderItems.Children.OfType<DockPanel>().Any())
				{
					reminderWindow?.Close();
				}
			}
			int count = contacts.CountContacts(Query());
			// The page offset is clamped to the first offset of the last page: with 120 contacts,
			// offset 150 becomes Min(150, 100) = 100, and with 0 contacts it becomes 0. A new
			// controller then drops the cached list state.
			pageOffset = Math.Min(pageOffset, Math.Max(0, (count - 1) / 50 * 50));
			lists = NewLists();
			ShowPanel(ListPanel);
			await LoadList();
			Status(TextCatalog.Get("客户列表已更新。"));
		}
		catch (Exception ex)
		{
			Dialogs.Error(this, ex);
		}
	}

	private void SaveBackupClick(object s, RoutedEventArgs e)
	{
		StackPanel stack;
		StackPanel buttons;
		Window dialog = Dialogs.Shell(this, TextCatalog.Get("Database Backup"), 570.0, 370.0, out stack, out buttons);
		stack.Children.Add(new TextBlock
		{
			Text = TextCatalog.Get("Save your latest changes, or keep a separate copy."),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
		});
		TextBlock feedback = new TextBlock
		{
			Name = "DataSaveFeedback",
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.DarkGreen,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(4.0, 16.0, 4.0, 0.0)
		};
		// Excluded from localisation so the timestamped text isn't replaced when the language is
		// reapplied.
		Localization.Skip(feedback);
		Button button = Dialogs.Button(TextCatalog.Get("Save current data"), delegate
		{
			if (SaveDataBeforeBackup())
			{
				feedback.Text = TextCatalog.Get("Saved at ") + DateTime.Now.ToString("HH:mm:ss");
				Status(feedback.Text);
				feedback.BringIntoView();
			}
		});
		button.Name = "SaveDataNow";
		button.HorizontalContentAlignment = HorizontalAlignment.Left;
		stack.Children.Add(button);
		stack.Children.Add(new TextBlock
		{
			Text = TextCatalog.Get("Save changes to the database you are using. No extra copy is created."),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(12.0, 0.0, 12.0, 12.0)
		});
		Button saveElsewhere = Dialogs.Button(TextCatalog.Get("Back up to another location…"), delegate
		{
			BackUpLibrary(dialog);
		});
		saveElsewhere.Name = "BackupElsewhere";
		saveElsewhere.HorizontalContentAlignment = HorizontalAlignment.Left;
		stack.Children.Add(saveElsewhere);
		stack.Children.Add(new TextBlock
		{
			Text = TextCatalog.Get("Keep a copy on a USB drive, external drive, or a folder you choose."),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(12.0, 0.0, 12.0, 0.0)
		});
		stack.Children.Add(feedback);
		dialog.ShowDialog();
	}

	private bool SaveDataBeforeBackup()
	{
		// Saves only when a contact is open and is either edited or already stored, so a new
		// untouched contact is skipped. Returns false only when that save fails.
		if (current != null && (dirty || current.ContactId.Length > 0) && !SaveCurrent(reload: false))
		{
			return false;
		}
		Status(TextCatalog.Get("All changes are saved."));
		return true;
	}

	/// <summary>
	/// Shows a warning dialog and then a final confirmation; the &amp;&amp; means the second
	/// appears only if the first was approved.
	/// </summary>
	private bool ConfirmDatabaseSwitch(Window owner, string path)
	{
		bool Confirm(bool final)
		{
			bool approved = false;
			StackPanel panel;
			StackPanel buttons;
			Window dialog = Dialogs.Shell(owner, TextCatalog.Get(final ? "Confirm database switch" : "Switch to another database?"), 650.0, 430.0, out panel, out buttons);
			dialog.Name = (final ? "FinalDatabaseSwitchConfirmation" : "DatabaseSwitchWarning");
			panel.Children.Add(new TextBlock
			{
				Text = TextCatalog.Get(final ? "Switch now? You will be working in the selected database." : "You are about to switch to a different database."),
				FontSize = 18.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = Brushes.DarkRed,
				TextWrapping = TextWrapping.Wrap
			});
			TextBlock details = new TextBlock
			{
				Text = (TextCatalog.Get("Current database") + ":\n" + LibraryPath + "\n\n" + TextCatalog.Get("Selected database") + ":\n" + path),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 12.0, 0.0, 12.0)
			};
			// Holds file paths, so it is excluded from translation.
			Localization.Skip(details);
			panel.Children.Add(details);
			panel.Children.Add(new TextBlock
			{
				Text = TextCatalog.Get("Customers and appointments that are not in the selected database will no longer appear here. Your original database stays in its current location; nothing is deleted or merged. To combine both sets of records, cancel and use Merge Databases instead."),
				TextWrapping = TextWrapping.Wrap
			});
			Button no = Dialogs.Button(TextCatalog.Get("Cancel"), delegate
			{
				dialog.Close();
			});
			// Cancel is both the default and the cancel button, so Enter and Escape both decline.
			no.IsCancel = (no.IsDefault = true);
			buttons.Children.Add(no);
			Button switchNow = Dialogs.Button(TextCatalog.Get(final ? "Confirm switch" : "Continue…"), delegate
			{
				approved = true;
				dialog.Close();
			});
			switchNow.Name = "ProceedDatabaseSwitch";
			switchNow.Foreground = Brushes.DarkRed;
			buttons.Children.Add(switchNow);
			dialog.ShowDialog();
			return approved;
		}
		return Confirm(final: false) && Confirm(final: true);
	}

	private void ChooseDatabaseToSwitch(Window owner)
	{
		OpenFileDialog open = new OpenFileDialog
		{
			Title = TextCatalog.Get("Switch database…"),
			Filter = TextCatalog.Get("销售助手客户库 (*.salesdb)|*.salesdb|所有文件|*.*")
		};
		if (!open.ShowDialog(owner).GetValueOrDefault())
		{
			return;
		}
		// Full paths are compared case-insensitively, so choosing the open library only reports
		// that it is already open.
		if (string.Equals(Path.GetFullPath(open.FileName), Path.GetFullPath(LibraryPath), StringComparison.OrdinalIgnoreCase))
		{
			Status(TextCatalog.Get("This database is already open."));
		}
		else if (ConfirmDatabaseSwitch(owner, open.FileName) && LeaveCurrent())
		{
			try
			{
				SwitchLibraryCore(open.FileName, reload: false);
				owner.Close();
				try
				{
					MessageBox.Show(this, TextCatalog.Get("Database switched. You are now viewing customers and appointments from:") + "\n" + LibraryPath + "\n\n" + TextCatalog.Get("Your original database has been kept. No records were merged or deleted."), TextCatalog.Get("Database switched"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				finally
				{
					// Reminders start in the finally block, so they run even if showing the
					// message fails.
					StartReminders();
				}
			}
			catch (Exception ex)
			{
				// Errors are owned by the dialog while it is still visible, otherwise by the main
				// window.
				Dialogs.Error(owner.IsVisible ? owner : this, ex);
			}
		}
	}
}
