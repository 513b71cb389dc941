/*
 * Runs the contact workspace. The constructor opens a ContactStore and a RecordStore over the
 * library path, builds a ContactListController whose queries run off the UI thread, and loads the
 * first page once the window is shown. Every navigation or creation command first passes through
 * LeaveCurrent, which saves, asks about or discards pending edits before the edited contact
 * changes. FillContact loads a contact under the loading flag so that the field changes it causes
 * are not counted as edits. SetDirty arms auto-save, and SaveCurrent writes a draft and then
 * refreshes the list. Meeting, note and history creation for an unsaved contact waits in
 * pendingCreation until a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;




public partial class MainWindow : Window
{
	private readonly DatabaseCopyDiscovery copyDiscovery=new();
	/// <summary>
	/// A semaphore with a single slot, so at most one holder at a time.
	/// </summary>
	private readonly SemaphoreSlim copyQueue=new(1,1);
	/// <summary>
	/// Keys are compared without regard to case.
	/// </summary>
	private readonly Dictionary<string,string> dismissedCopies=new(StringComparer.OrdinalIgnoreCase);
	private readonly DispatcherTimer copyTimer=new(){ Interval=TimeSpan.FromSeconds(10) };
	private readonly Dictionary<string,ProfileDatePicker> dates=new();
	private readonly Dictionary<string,ComboBox> sexes=new();
	private readonly List<(FrameworkElement Primary,FrameworkElement Event,Grid Container,FrameworkElement Name,string[] Fields)> familyRows=new();
	private readonly Dictionary<string,ProfileDatePicker> familyDates=new();
	private readonly Dictionary<int,TextBlock> childCaptions=new();
	private double preferredProfileHeight=370;
	/// <summary>
	/// Passed to Query as the sort column.
	/// </summary>
	private string listSort="FileNo";
	/// <summary>
	/// An empty string means no filter on that column.
	/// </summary>
	private string filterCity="";
	private string filterSex="";
	/// <summary>
	/// Query maps this to a tri-state value: empty gives null (no filter), "pending" gives true,
	/// and any other text gives false.
	/// </summary>
	private string filterMeeting="";
	private readonly object trialReminderTag=new();
	/// <summary>
	/// Started only by SetDirty, so each new edit restarts the 10-second countdown.
	/// </summary>
	private readonly DispatcherTimer autoSaveTimer=new(){ Interval=TimeSpan.FromSeconds(10) };
	/// <summary>
	/// Text boxes keyed by field name; the "Contact" entry gets focus when a new contact is opened.
	/// </summary>
	private readonly Dictionary<string,TextBox> inputs=new();
	/// <summary>
	/// Category names being edited for the current contact. They are copied from the contact in
	/// FillContact and written into the draft by SaveCurrent.
	/// </summary>
	private readonly List<string> draftCategories=new();
	private ContactStore contacts;
	private RecordStore records;
	private ContactListController lists;
	private Contact? current;
	private bool loading,dirty,closed,bindingList,listDescending,suggestionEdited;
	private int pageOffset,recordOffset,recordTotal;
	private CreationRequest? pendingCreation;
	private CalendarView? calendar;
	private RecycleBinWindow? recycleWindow;
	private Window? reminderWindow;
	private Panel? reminderItems;
	private ReminderService? reminders;
	private System.Windows.Interop.HwndSource? screenSource;
	private bool screenAdjusting,screenAdjustmentPending;
	private double screenMinimumWidth,screenMinimumHeight;


	/// <summary>
	/// Journal maps to RecordKind.History when the editor opens.
	/// </summary>
	private enum CreationKind{ Meeting, Note, Journal }
	/// <summary>
	/// Date and Time reach only the meeting editor.
	/// </summary>
	private sealed record CreationRequest(CreationKind Kind, DateTime? Date=null, TimeSpan? Time=null);

	public string LibraryPath=>contacts.DatabasePath;

	/// <summary>
	/// The updater must sit in an "updater" folder under the application directory. It is started
	/// only after LeaveCurrent agrees, and it gets that directory through --install-dir.
	/// </summary>
	internal void BeginSoftwareUpdate()
	{
		var updater=Path.Combine(AppContext.BaseDirectory,"updater","SalesAssistant.Updater.exe");
		if(!File.Exists(updater)){MessageBox.Show(this,TextCatalog.Get("The update tool is missing. Please use the complete installation package."));return;}
		try
		{
			// Close raises Closing, which runs LeaveCurrent a second time.
			BeginUpdateTransition(LeaveCurrent,()=>{
				var start=new ProcessStartInfo(updater){UseShellExecute=true,WorkingDirectory=AppContext.BaseDirectory};
				start.ArgumentList.Add("--install-dir");
				start.ArgumentList.Add(AppContext.BaseDirectory);
				// Disposing the Process object releases only the handle and does not stop the
				// updater. A null result becomes an IOException, which the catch below shows as a
				// message.
				using var process=Process.Start(start)??throw new IOException("The update tool could not be opened.");
			},Close);
		}
		catch(Exception){MessageBox.Show(this,TextCatalog.Get("The update tool could not be opened."));}
	}

	/// <summary>
	/// Returns false without launching anything if the first step refuses. An exception from
	/// launchUpdater propagates and skips closeNormally.
	/// </summary>
	private static bool BeginUpdateTransition(Func<bool> saveOrCancel,Action launchUpdater,Action closeNormally)
	{
		if(!saveOrCancel())return false;
		launchUpdater();
		closeNormally();
		return true;
	}

	public MainWindow(string libraryPath)
	{
		// Set before any TextCatalog.Get call made while the fields and lists are built.
		TextCatalog.Language = Preferences.Current.Language;
		InitializeComponent();
		InitializeScreenBounds();
		contacts=new ContactStore(libraryPath);
		records=new RecordStore(contacts);
		// Needs contacts to exist already, because NewLists captures it.
		lists=NewLists();
		BuildFields();
		InitializePreferences();
		LoadCategories();
		InitializeContactFilters();
		LibraryLabel.Text=LibraryPath;
		Loaded+=async (_,_)=>{ await LoadList(); StartReminders(); ConfigureCopyChecks(); };
		// Records the scroll position for the current list, except while BindList is rebinding and
		// restoring it.
		ListGrid.AddHandler(ScrollViewer.ScrollChangedEvent,new ScrollChangedEventHandler((_,e)=>{ if(!bindingList)lists.Current.ScrollOffset=e.VerticalOffset; }));
		Closing+=(_,e)=>{ if(!LeaveCurrent())e.Cancel=true; };
		// The closed flag lets LoadList and RefreshListAfterSave stop after an await once the
		// window is gone.
		Closed+=(_,_)=>{ closed=true; autoSaveTimer.Stop(); StopReminders(); };
	}

	private ContactListController NewLists()
	{
		// The lambda captures this store in a local, so queries keep using it even if the field is
		// later replaced.
		var source=contacts;
		return new ContactListController(query=>Task.Run(()=>source.QueryContacts(query)));
	}

	private void LoadCategories(List<Category>? snapshot=null)
	{
		// The loading flag keeps FilterChanged from starting a search while the item sources are
		// replaced.
		loading=true;
		var selected=(FilterCategory.SelectedItem as Category)?.Id??"";
		var list=snapshot??contacts.ListCategories();
		// The leading entry has an empty Id and acts as a placeholder, which AddCategoryClick
		// ignores.
		CategorySelect.ItemsSource=new[]{new Category("","")}.Concat(list).ToList();
		CategorySelect.SelectedIndex=0;
		FilterCategory.ItemsSource=new[]{new Category("",TextCatalog.Get("全部分类"))}.Concat(list).ToList();
		// Keeps the previous filter by Id and falls back to the first "all categories" entry if
		// that category no longer exists.
		FilterCategory.SelectedItem=FilterCategory.Items.Cast<Category>().FirstOrDefault(c=>c.Id==selected)??FilterCategory.Items[0];
		loading=false;
	}

	private ContactQuery Query()=>new(SearchInput.Text,(FilterCategory.SelectedItem as Category)?.Id??"",pageOffset,SortBy:listSort,Descending:listDescending,City:filterCity,Sex:filterSex,HasPendingMeeting:filterMeeting.Length==0?null:filterMeeting=="pending");

	/// <summary>
	/// Clears the selection, loads the page at pageOffset, and reloads the last real page when the
	/// offset has run past the end.
	/// </summary>
	private async Task LoadList()
	{
		try
		{
			ListGrid.UnselectAll();
			lists.Current.SelectedContactId="";
			Status(TextCatalog.Get("正在读取联系人…"));
			await lists.LoadAsync(Query());
			if(closed)return;
			if(pageOffset>0&&pageOffset>=lists.Current.TotalCount)
			{
				// Pages hold 50 rows. Example: TotalCount 120 and offset 150 give (119/50)*50 =
				// 100, the third page. TotalCount 0 gives 0.
				pageOffset=Math.Max(0,(lists.Current.TotalCount-1)/ 50*50);
				await lists.LoadAsync(Query());
				if(closed)return;
			}
			// Cleared again because BindList reselects whatever SelectedContactId holds.
			lists.Current.SelectedContactId="";
			BindList();
			Status(TextCatalog.Get("就绪"));
			}catch(Exception ex)
			{
				Dialogs.Error(this,ex);
				Status(TextCatalog.Get("读取失败，可重新搜索"));
			}
		}

	/// <summary>
	/// Clearing ItemsSource before reassigning it makes the grid rebind even when the collection
	/// instance is the same.
	/// </summary>
	private void BindList()
	{
		bindingList=true;
		ListGrid.ItemsSource=null;
		ListGrid.ItemsSource=lists.Current.Items;
		ApplySortIndicators();
		ListGrid.SelectedItem=lists.Current.Items.FirstOrDefault(v=>v.ContactId==lists.Current.SelectedContactId);
		ListCount.Text=$"{lists.Current.TotalCount} {TextCatalog.Get("contacts")}";
		// Example: offset 100 with 120 contacts shows "3 / 3", since (120+49)/50 = 3. An empty
		// list shows "0 / 1".
		PagePosition.Text=$"{(lists.Current.TotalCount==0?0:pageOffset/50+1)} / {Math.Max(1,(lists.Current.TotalCount+49)/50)}";
		UpdateContactPosition();
		// bindingList stays true until this callback, queued at Loaded priority, restores the
		// saved offset. Until then, the scroll and selection events caused by the rebind cannot
		// overwrite the saved state.
		Dispatcher.BeginInvoke(new Action(()=>{FindVisual<ScrollViewer>(ListGrid)?.ScrollToVerticalOffset(lists.Current.ScrollOffset);bindingList=false;}),DispatcherPriority.Loaded);
	}

	/// <summary>
	/// Rebuilds the city, sex and meeting filter boxes from the current filter values. Each box is
	/// wired after its selection is set, so a rebuild never starts a search.
	/// </summary>
	private void InitializeContactFilters()
	{
		ContactFilters.Children.Clear();
		void Filter(string label,string value,Action<string> apply,IEnumerable<(string Value,string Text)> items)
		{
			var box=new ComboBox{ItemsSource=items.Select(i=>new KeyValuePair<string,string>(i.Value,i.Text)).ToList(),SelectedValuePath="Key",DisplayMemberPath="Value",SelectedValue=value,MinWidth=130,Margin=new Thickness(3)};
			System.Windows.Automation.AutomationProperties.SetName(box,TextCatalog.Get(label));
			box.SelectionChanged+=(sender,e)=>{apply(box.SelectedValue as string??"");FilterChanged(sender,e);};
			ContactFilters.Children.Add(box);
		}
		Filter("City",filterCity,v=>filterCity=v,contacts.ListCities().Select(c=>(c,c)).Prepend(("",TextCatalog.Get("All cities"))));
		// "unknown" asks the store for contacts with no sex recorded.
		Filter("Primary contact sex",filterSex,v=>filterSex=v,[("",TextCatalog.Get("Primary contact sex")),("Male",TextCatalog.Get("Male")),("Female",TextCatalog.Get("Female")),("unknown",TextCatalog.Get("Not recorded"))]);
		// Query turns "pending" into true and any other non-empty value into false.
		Filter("Meetings",filterMeeting,v=>filterMeeting=v,[("",TextCatalog.Get("All contacts")),("pending",TextCatalog.Get("Has pending meetings")),("none",TextCatalog.Get("No pending meetings"))]);
	}

	private void ResetContactFilters()
	{
		filterCity=filterSex=filterMeeting="";
		InitializeContactFilters();
	}

	/// <summary>
	/// Shows the sort arrow on the column the store sorts by; the other columns show none.
	/// </summary>
	private void ApplySortIndicators()
	{
		foreach(var column in ListGrid.Columns)column.SortDirection=column.SortMemberPath!=listSort?null:listDescending?System.ComponentModel.ListSortDirection.Descending:System.ComponentModel.ListSortDirection.Ascending;
	}

	/// <summary>
	/// The store sorts, not the grid: a click on the sorted column reverses it, a click on another
	/// column sorts that one ascending, and the list reloads from the first page.
	/// </summary>
	private async void ListSorting(object sender,DataGridSortingEventArgs e)
	{
		e.Handled=true;
		if(!LeaveCurrent())return;
		listDescending=listSort==e.Column.SortMemberPath&&!listDescending;
		listSort=e.Column.SortMemberPath;
		pageOffset=0;
		await LoadList();
	}

	/// <summary>
	/// Depth-first search of the visual tree below root; null before the template is applied.
	/// </summary>
	private static T? FindVisual<T>(DependencyObject root) where T:DependencyObject
	{
		for(var i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++)
		{
			var child=System.Windows.Media.VisualTreeHelper.GetChild(root,i);
			if((child as T??FindVisual<T>(child)) is {} found)return found;
		}
		return null;
	}

	/// <summary>
	/// The nearest T at or above item; text elements such as a Run climb through the logical tree.
	/// </summary>
	private static T? Ancestor<T>(DependencyObject? item) where T:DependencyObject
	{
		while(item is not null and not T)item=item is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D?System.Windows.Media.VisualTreeHelper.GetParent(item):LogicalTreeHelper.GetParent(item);
		return item as T;
	}

	private void ListSelected(object? sender,SelectionChangedEventArgs e){
		// Remembers only selections the user makes, not those set by BindList.
		if(!bindingList&&ListGrid.SelectedItem is ContactSummary selected)lists.Current.SelectedContactId=selected.ContactId;
		if(OpenContactMenu is not null)UpdateContactMenu();
	}


	private void ShowPanel(UIElement panel)
	{
		ListPanel.Visibility=DetailPanel.Visibility=CalendarPanel.Visibility=Visibility.Collapsed;
		panel.Visibility=Visibility.Visible;
	}

	private void FillContact(Contact contact)
	{
		// The record page resets only when a different contact is loaded, so reloading the same
		// contact keeps its record page.
		if(current?.ContactId!=contact.ContactId)recordOffset=0;
		loading=true;
		current=contact;
		FillFields(contact);
		DeleteContactButton.IsEnabled=contact.ContactId.Length>0;
		FileNumberHelp.Visibility=contact.ContactId.Length==0?Visibility.Visible:Visibility.Collapsed;
		draftCategories.Clear();draftCategories.AddRange(contact.Categories);RenderCategories();
		// A file number is suggested only for a contact that has never been saved.
		var suggested=contact.ContactId.Length==0?contacts.SuggestFileNo():"";
		FileNumber.Text=contact.ContactId.Length==0&&contact.FileNo.Length==0?suggested:contact.FileNo;
		CategorySelect.SelectedIndex=0;
		SuggestionControls.Visibility=contact.ContactId.Length==0?Visibility.Visible:Visibility.Collapsed;
		SuggestedFileNumber.Text=suggested;
		suggestionEdited=false;
		ContactHeading.Text=contact.Field("Contact").Length==0?TextCatalog.Get("新建联系人"):contact.Field("Contact");
		loading=false;
		// Comes after loading is cleared. It marks the freshly filled contact as clean and stops
		// any pending auto-save.
		SetDirty(false);
		RefreshRecords();
		UpdateContactPosition();
	}


	private void RenderCategories()
	{
		SelectedCategories.Children.Clear();
		foreach(var name in draftCategories.ToList()){
			// Each button removes its own name, re-renders the row and marks the contact dirty.
			var button=Dialogs.Button(name+"  ×",()=>{draftCategories.Remove(name);RenderCategories();SetDirty(true);});
			button.MinHeight=24;button.Height=24;button.Padding=new Thickness(7,1,7,1);button.Margin=new Thickness(3,1,3,1);button.FontSize=12;
			SelectedCategories.Children.Add(button);
		}
	}


	private void FieldChanged(object? sender,TextChangedEventArgs e)
	{
		// Skipped while FillContact or LoadCategories has loading set.
		if(!loading&&current is not null){SetDirty(true);RefreshFamilyVisibility();}
	}

	private void SetDirty(bool value)
	{
		dirty=value;
		autoSaveTimer.Stop();
		SaveState.Text=value?TextCatalog.Get("Unsaved changes"):current is null?"":current.ContactId.Length==0?TextCatalog.Get("Not saved yet"):TextCatalog.Get("Saved");
		// Auto-save arms only for a contact that already has an id, so a new contact must be saved
		// by hand first.
		if(value&&Preferences.Current.AutoSave&&current?.ContactId.Length>0)autoSaveTimer.Start();
	}

	/// <summary>
	/// Returns true when nothing is open, nothing changed, or the save succeeded. With automatic
	/// set, errors only update the status instead of opening dialogs.
	/// </summary>
	private bool SaveCurrent(bool automatic=false)
	{
		if(current is null)return true;
		autoSaveTimer.Stop();
		try
		{
			SaveState.Text=TextCatalog.Get("Saving…");
			var draft=new Contact{ContactId=current.ContactId,FileNo=FileNumber.Text,UpdatedAt=current.UpdatedAt,Fields=ReadFields(),Categories=draftCategories.ToList()};
			// Skips the write when the trimmed file number, every field and the category set all
			// match the stored contact.
			var unchanged=!dirty&&current.ContactId.Length>0&&draft.FileNo.Trim()==current.FileNo&&draft.Fields.All(p=>p.Value==current.Field(p.Key))&&draft.Categories.ToHashSet().SetEquals(current.Categories);
			if(unchanged){SetDirty(false);SaveState.Text=TextCatalog.Get("Saved at ")+DateTime.Now.ToString("HH:mm:ss");Status(TextCatalog.Get("All changes are saved."));return true;}
			// The draft carries the stored UpdatedAt and the suggestionEdited flag to the store.
			// The returned contact replaces current and is refilled, which also clears dirty.
			current=contacts.SaveContact(draft,DateTimeOffset.Now,suggestionEdited);
			FillContact(current);
			SaveState.Text=TextCatalog.Get("Saved at ")+DateTime.Now.ToString("HH:mm:ss");
			Status(TextCatalog.Get("已保存到本地客户库"));
			// Not awaited. RefreshListAfterSave catches its own errors and reports them in the
			// status bar.
			RefreshListAfterSave();
			return true;
		}
		catch(Exception ex)
		{
			SaveState.Text=TextCatalog.Get("Save failed");
			Status(TextCatalog.Get(ex.Message));
			if(!automatic)
			{
				// The duplicate dialog's result becomes the return value, so callers such as
				// LeaveCurrent follow the user's choice there.
				if(ex is DuplicateFileNoException duplicate)return ShowDuplicate(duplicate.Existing);
				Dialogs.Error(this,ex);
			}
			return false;
		}
	}

	private async Task RefreshListAfterSave()
	{
		try
		{
			await lists.RefreshAsync();
			if(closed)return;
			// Same last-page clamp as in LoadList, for when a save shrinks the result set.
			var maxOffset=Math.Max(0,(lists.Current.TotalCount-1)/ 50*50);
			if(pageOffset>maxOffset)
			{
				pageOffset=maxOffset;
				await lists.LoadAsync(Query());
			}
			if(!closed)BindList();
			}catch(Exception ex){Status(TextCatalog.Get("资料已保存，列表刷新失败：")+ex.Message);}
		}

	/// <summary>
	/// Checked in this order: the license exit allows leaving, a lock refuses it, a clean editor
	/// allows it, a silent auto-save of a stored contact allows it, and otherwise the user is
	/// asked.
	/// </summary>
	private bool LeaveCurrent()
	{
		if(LicenseRuntime.Exiting)return true;
		if(LicenseRuntime.IsLocked)return false;
		if(!dirty){ClearPendingCreation();return true;}
		if(Preferences.Current.AutoSave&&current?.ContactId.Length>0&&SaveCurrent(true)){ClearPendingCreation();return true;}
		var choice=Dialogs.Unsaved(this);
		if(choice==SaveChoice.Cancel)return false;
		if(choice==SaveChoice.Save){
			if(!SaveCurrent())return false;
			ClearPendingCreation();
			return true;
		}
		var id=current?.ContactId;
		// Discarding reloads the stored copy, dropping the edits. A never-saved contact is dropped
		// entirely.
		if(id is not null&&id.Length>0&&contacts.GetContact(id) is {} existing)FillContact(existing);
		else{current=null;SetDirty(false);}
		ClearPendingCreation();
		return true;
	}

	private bool EnsureContact()
	{
		if(!LeaveCurrent())return false;
		// Editors need a stored contact id, so a new, unsaved contact is refused here.
		if(current is null||current.ContactId.Length==0){MessageBox.Show(this,TextCatalog.Get("请先选择并保存一个客户。"),TextCatalog.Get("选择客户"));return false;}
		return true;
	}

	private bool OpenContact(string contactId)
	{
		if(!LeaveCurrent())return false;
		try
		{
			// Returns false when the id no longer exists, leaving the current view as it is.
			if(contacts.GetContact(contactId) is not {} contact)return false;
			FillContact(contact);ShowPanel(DetailPanel);return true;
		}
		catch(Exception ex){ Dialogs.Error(this,ex);return false; }
	}

	private void NewContactClick(object sender,RoutedEventArgs e)
	{
		if(!LeaveCurrent())return;
		FillContact(new Contact());
		ShowPanel(DetailPanel);
		inputs["Contact"].Focus();
		SaveState.Text=TextCatalog.Get("尚未保存");
	}

	private void SaveClick(object sender,RoutedEventArgs e)
	{
		if(!SaveCurrent()||pendingCreation is not {} request)return;
		ClearPendingCreation();
		OpenCreationEditor(request);
	}

	private void ClearPendingCreation()
	{
		pendingCreation=null;
		SaveButton.Content=TextCatalog.Get("Save");
	}

	private void OpenSelectedClick(object sender,RoutedEventArgs e)
	{
		if(ListGrid.SelectedItems.Count==1&&ListGrid.SelectedItem is ContactSummary selected)OpenContact(selected.ContactId);
	}

	private void ListDoubleClick(object sender,MouseButtonEventArgs e)
	{
		// Only double-clicks that land inside a row open a contact; clicks on headers or empty
		// space are ignored.
		if(e.OriginalSource is DependencyObject source&&Ancestor<DataGridRow>(source) is not null)OpenSelectedClick(sender,e);
	}

	private void ListRightClick(object sender,MouseButtonEventArgs e)
	{
		var row=e.OriginalSource is DependencyObject source?Ancestor<DataGridRow>(source):null;
		// Passes null when the click hits empty space. Handled stops the grid's default
		// right-click handling.
		SelectContextContact(row?.Item);
		e.Handled=true;
	}

	private void DetailClick(object sender,RoutedEventArgs e)
	{
		if(current is null){OpenSelectedClick(sender,e);return;}
		// A clean, stored contact is reloaded so the detail view shows the latest data. If it has
		// been deleted, the view returns to the list instead.
		if(!dirty&&current.ContactId.Length>0)
		{
			try
			{
				if(contacts.GetContact(current.ContactId) is not {} latest)
				{
					current=null;
					DeleteContactButton.IsEnabled=false;
					ShowPanel(ListPanel);
					_=LoadList();
					return;
				}
				FillContact(latest);
			}
			catch(Exception ex){ Dialogs.Error(this,ex);return; }
		}
		ShowPanel(DetailPanel);
	}

	private async void ListClick(object sender,RoutedEventArgs e)
	{
		if(!LeaveCurrent())return;
		ShowPanel(ListPanel);
		await LoadList();
	}

	private async void AllContactsClick(object sender,RoutedEventArgs e)
	{
		if(!LeaveCurrent())return;
		// Resetting the filters would fire FilterChanged, so loading is held to run a single
		// LoadList at the end.
		loading=true;
		SearchInput.Text="";
		pageOffset=0;
		FilterCategory.SelectedIndex=0;
		ResetContactFilters();
		loading=false;
		ShowPanel(ListPanel);
		await LoadList();
	}

	private async void SearchClick(object sender,RoutedEventArgs e)
	{
		if(!LeaveCurrent())return;
		// A new search always starts on the first page.
		pageOffset=0;
		ShowPanel(ListPanel);
		await LoadList();
	}

	private void SearchKeyDown(object sender,KeyEventArgs e)
	{
		if(e.Key==Key.Enter)SearchClick(sender,e);
	}

	private void FilterChanged(object sender,SelectionChangedEventArgs e)
	{
		// IsLoaded stops selection events raised during start-up from searching before the first
		// load.
		if(!loading&&IsLoaded)SearchClick(sender,e);
	}

	private void AddCategoryClick(object sender,RoutedEventArgs e)
	{
		// Category Ids are compared with the normalized form of draft names, so " VIP " and "vip"
		// count as the same category.
		if(current is null||CategorySelect.SelectedItem is not Category category||category.Id.Length==0||draftCategories.Any(n=>CategoryId(n)==category.Id))return;
		draftCategories.Add(category.Name);
		RenderCategories();
		SetDirty(true);
	}

	/// <summary>
	/// Trims, applies NFKC normalization, then lowercases, e.g. " Vip " gives "vip".
	/// </summary>
	private static string CategoryId(string name)=>name.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();

	private void CreateCategoryClick(object sender,RoutedEventArgs e)
	{
		var name=Dialogs.CategoryName(this);
		if(name is null)return;
		try
		{
			contacts.CreateCategory(name);
			LoadCategories();
			CategorySelect.SelectedIndex=0;
			Status(TextCatalog.Get("分类已新建，选择后点击添加"));
		}
		catch(Exception ex){ Dialogs.Error(this,ex); }
	}

	private void NewMeetingClick(object sender,RoutedEventArgs e)
	{
		// Uses the calendar's selected date only while the calendar panel is visible.
		CreateForContact(new CreationRequest(CreationKind.Meeting,CalendarPanel.Visibility!=Visibility.Visible?null:calendar?.SelectedDate));
	}

	/// <summary>
	/// Chooses a target contact from the detail view, else from a single list selection, else from
	/// a picker dialog, then opens the editor. An unsaved contact defers the request until it is
	/// saved.
	/// </summary>
	private void CreateForContact(CreationRequest request)
	{
		if(DetailPanel.Visibility==Visibility.Visible&&current is not null)
		{
			if(current.ContactId.Length==0)
			{
				// A pending request of the same kind is kept, so an earlier date and time survive
				// a repeated click.
				BeginCreationForNewCustomer(pendingCreation?.Kind==request.Kind?pendingCreation!:request);
				return;
			}
			if(EnsureContact())OpenCreationEditor(request);
			return;
		}
		if(ListPanel.Visibility==Visibility.Visible&&ListGrid.SelectedItems.Count==1&&ListGrid.SelectedItem is ContactSummary selected)
		{
			if(OpenContact(selected.ContactId))OpenCreationEditor(request);
			return;
		}
		if(!LeaveCurrent())return;
		var title=request.Kind switch
		{
			CreationKind.Meeting=>TextCatalog.Get("安排任务"),
			CreationKind.Note=>TextCatalog.Get("新建笔记"),
			_=>TextCatalog.Get("记录沟通")
		};
		var pick=Dialogs.PickContact(this,contacts,title);
		if(pick is null)return;
		if(pick.CreateNew)
		{
			FillContact(new Contact());
			ShowPanel(DetailPanel);
			BeginCreationForNewCustomer(request);
			return;
		}
		if(OpenContact(pick.ContactId))OpenCreationEditor(request);
	}

	private void ListMeetingClick(object sender,RoutedEventArgs e)
	{
		if(ListGrid.SelectedItems.Count==1)NewMeetingClick(sender,e);
	}

	private void BeginCreationForNewCustomer(CreationRequest request)
	{
		// SaveClick reads this after a successful save and opens the matching editor.
		pendingCreation=request;
		var action=request.Kind switch
		{
			CreationKind.Meeting=>TextCatalog.Get("安排 Meeting"),
			CreationKind.Note=>TextCatalog.Get("新建笔记"),
			_=>TextCatalog.Get("记录沟通")
		};
		SaveButton.Content=TextCatalog.Get("Save");
		Status(TextCatalog.Get("Save this contact to continue.")+" "+TextCatalog.Get(action));
		inputs["Contact"].Focus();
	}

	private void OpenCreationEditor(CreationRequest request)
	{
		if(request.Kind==CreationKind.Meeting)
		{
			// Meetings report back through AfterActivity; notes and history reuse RefreshRecords.
			Dialogs.MeetingEditor(this,current,records,null,AfterActivity,request.Date,request.Time);
			return;
		}
		Dialogs.RecordEditor(this,current,request.Kind==CreationKind.Note?RecordKind.Note:RecordKind.History,records,null,RefreshRecords);
	}

	private void NewNoteClick(object sender,RoutedEventArgs e)=>NewJournal(RecordKind.Note);

	private void NewHistoryClick(object sender,RoutedEventArgs e)=>NewJournal(RecordKind.History);

	private void NewJournal(RecordKind kind)
	{
		CreateForContact(new CreationRequest(kind==RecordKind.Note?CreationKind.Note:CreationKind.Journal));
	}

	private void RecordPageClick(object sender,RoutedEventArgs e)
	{
		// Steps 50 records at a time and clamps at zero: from 0, "previous" stays 0, and from 50,
		// "next" gives 100.
		recordOffset=Math.Max(0,recordOffset+(((Button)sender).Tag as string=="previous"?-50:50));
		RefreshRecords();
	}
}
