/*
 * Builds the app's modal WPF dialogs: a paged contact picker, an error display, an unsaved-changes
 * prompt, a category-name prompt, and editors for meetings and journal records. Each dialog window
 * comes from Shell, which returns the form and action panels the caller fills. The caller then
 * runs ShowDialog and returns a result captured by closures. The two editors attach Guard to their
 * form so that edits made after the window first renders count as changes, and closing then asks
 * through Unsaved. A successful save calls the action Guard returns, so the close that follows is
 * not questioned again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SalesAssistant.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace SalesAssistant.Desktop;
public static class Dialogs
{
 /// <summary>
 /// Returns null when the dialog is cancelled or closed. It returns a pick with the contact id and
 /// false when a row is chosen, or an empty id and true when the user asks for a new contact.
 /// </summary>
 public static ContactPick? PickContact(Window owner, ContactStore store, string purpose)
 {
  ContactPick? result = null;
  var w = Shell(owner, TextCatalog.Get("选择客户并") + purpose, 610, 470,
   out StackPanel form, out StackPanel actions);
  form.Children.Add(new TextBlock{Text=TextCatalog.Get("请选择客户，再")+purpose+"。",FontSize=19,FontWeight=FontWeights.SemiBold});
  // The button starts with an empty action; its real Click handler is attached further down, once
  // load exists.
  var search=Text(); var searchButton=Button(TextCatalog.Get("搜索"),()=>{});
  var searchLine=new DockPanel{Margin=new Thickness(0,12,0,10)}; DockPanel.SetDock(searchButton,Dock.Right);
  searchLine.Children.Add(searchButton); searchLine.Children.Add(search); form.Children.Add(searchLine);
  var hint=new TextBlock{Text=TextCatalog.Get("查找姓名、电话或编号；也可以直接新建客户。"),Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new Thickness(0,0,0,8),FontSize=12};
  form.Children.Add(hint);
  var list=new ListBox{Height=205,DisplayMemberPath=nameof(PickRow.Label),FontSize=14,Padding=new Thickness(4)};
  form.Children.Add(list);
  // rows holds every page loaded so far. keyword is frozen at the last reset, so "more" continues
  // the same query even if the search box was edited since.
  var rows=new List<PickRow>(); var more=false; string keyword="";
  var moreButton=Button(TextCatalog.Get("更多客户"),()=>{}); form.Children.Add(moreButton);
  void load(bool reset)
  {
   try
   {
    // A reset empties rows, which also drops the query offset back to zero.
    if(reset)
    {
     rows.Clear();
     keyword=search.Text;
    }
    // The offset is the number of rows already loaded, with pages of 50: after two pages
    // rows.Count is 100, so the next query skips 100.
    var page=store.QueryContacts(new ContactQuery(keyword,"",rows.Count,50,false,"FileNo","","",null));
    // ItemsSource is cleared and given a fresh copy so the ListBox rebuilds from the new rows. The
    // selection is lost, which disables the choose button through SelectionChanged.
    rows.AddRange(page.Items.Select(c=>new PickRow(c))); more=page.HasMore; list.ItemsSource=null; list.ItemsSource=rows.ToList();
    moreButton.Visibility=more?Visibility.Visible:Visibility.Collapsed;
    // Three hints: no rows with an empty keyword, no rows for a search, or rows to pick from.
    hint.Text=rows.Count==0
   ?(keyword.Length==0?TextCatalog.Get("还没有客户，点击“新建客户”继续。"):TextCatalog.Get("没有找到客户，可以修改搜索或新建客户。"))
   :TextCatalog.Get("选中一位客户再继续，或点击“新建客户”。");
   }
   catch(Exception ex){Error(w.IsVisible?w:owner,ex);}
  }
  void done()
  {
   // Setting DialogResult closes the modal window; nothing happens without a selected row.
   if(list.SelectedItem is PickRow r){result=new ContactPick(r.Contact.ContactId,false);w.DialogResult=true;}
  }
  // Marking Enter as handled stops the key from going on to other handlers after the search
  // reload.
  search.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;load(true);}};
  searchButton.Click+=(_,_)=>load(true); moreButton.Click+=(_,_)=>load(false);
  // Disabled until the list has a selection.
  var choose=Button(TextCatalog.Get("选择并继续"),done);choose.IsEnabled=false;
  actions.Children.Add(Button(TextCatalog.Get("新建客户"),()=>{result=new ContactPick("",true);w.DialogResult=true;}));
  actions.Children.Add(choose);actions.Children.Add(Button(TextCatalog.Get("取消"),()=>w.Close()));
  list.SelectionChanged+=(_,_)=>choose.IsEnabled=list.SelectedItem is PickRow;
  list.MouseDoubleClick+=(_,_)=>{if(list.SelectedItem is PickRow)done();};
  // The first page is loaded before ShowDialog, which blocks until the window closes.
  load(true); w.ShowDialog(); return result;
 }
 public static WpfButton Button(string text,Action action){var b=new WpfButton{Content=text,Padding=new Thickness(14,7,14,7),Margin=new Thickness(4),MinHeight=32};b.Click+=(_,_)=>action();return b;}
 /// <summary>
 /// The minimum size is 80 less than the start size, so 610×470 allows shrinking to 530×390.
 /// </summary>
 public static Window Shell(Window owner,string title,int width,int height,out StackPanel form,out StackPanel actions)
 {
  var w=new Window{Owner=owner,Title=title,Width=width,Height=height,MinWidth=width-80,MinHeight=height-80,
   WindowStartupLocation=WindowStartupLocation.CenterOwner,FontFamily=owner.FontFamily,FontSize=14,Background=System.Windows.Media.Brushes.White};
  var root=new DockPanel{Margin=new Thickness(18)};
  // actions is added to the DockPanel first and docked at the bottom, so the scroll viewer added
  // last fills the remaining space.
  actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; DockPanel.SetDock(actions,Dock.Bottom); root.Children.Add(actions);
  form=new StackPanel(); root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}); w.Content=root; w.Loaded+=(_,_)=>Localization.Apply(w); return w;
 }
 /// <summary>
 /// The label text also becomes the input's automation name, so screen readers announce the field.
 /// </summary>
 public static void Field(Panel form,string label,UIElement input){AutomationProperties.SetName(input,label);form.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,10,0,5),FontWeight=FontWeights.SemiBold});form.Children.Add(input);}
 /// <summary>
 /// Multiline boxes accept Enter, wrap, and start at 180 high; single-line boxes start at 34.
 /// </summary>
 public static WpfTextBox Text(string value="",bool multiline=false)=>new(){Text=value,Padding=new Thickness(7),MinHeight=multiline?180:34,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,VerticalScrollBarVisibility=multiline?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden};
 /// <summary>
 /// License errors only refresh the license runtime and show nothing. Recognised messages get a
 /// short warning box; anything else opens a window with a generic line and the raw message under
 /// Details.
 /// </summary>
 public static void Error(Window owner,Exception ex)
 {
  if(ex is LicenseRequiredException) { LicenseRuntime.Refresh(); return; }
  var message=TextCatalog.Get(ex.Message);
  if(TextCatalog.IsKnown(ex.Message)||ex.Message.Contains(TextCatalog.Get("Current software version"))||ex.Message.StartsWith(TextCatalog.Get("File No conflict. Merge cancelled:"))){MessageBox.Show(owner,message,TextCatalog.Get("操作未完成"),MessageBoxButton.OK,MessageBoxImage.Warning);return;}
  var w=Shell(owner,TextCatalog.Get("操作未完成"),580,300,out var form,out var actions);
  form.Children.Add(new TextBlock{Text=TextCatalog.Get("The operation failed. Your input has been kept."),TextWrapping=TextWrapping.Wrap});
  form.Children.Add(new Expander{Header=TextCatalog.Get("Details"),Content=new WpfTextBox{Text=ex.Message,IsReadOnly=true,TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,14,0,0)});
  actions.Children.Add(Button(TextCatalog.Get("Close"),()=>w.Close())); w.ShowDialog();
 }
 public static SaveChoice Unsaved(Window owner)
 {
  // result starts as Cancel, so closing with the title bar answers Cancel.
  var result=SaveChoice.Cancel;var w=Shell(owner,TextCatalog.Get("尚有未保存的修改"),430,210,out var form,out var actions);
  form.Children.Add(new TextBlock{Text=TextCatalog.Get("是否保存当前修改？"),Margin=new Thickness(0,16,0,10)});
  // Each button sets its own choice and closes the window.
  foreach(var item in new[]{(TextCatalog.Get("保存"),SaveChoice.Save),(TextCatalog.Get("不保存"),SaveChoice.Discard),(TextCatalog.Get("取消"),SaveChoice.Cancel)})
   actions.Children.Add(Button(item.Item1,()=>{result=item.Item2;w.Close();}));
  w.ShowDialog();return result;
 }
 /// <summary>
 /// Returns the trimmed name, or null on cancel. A blank name only puts the focus back in the box.
 /// </summary>
 public static string? CategoryName(Window owner)
 {
  string? result=null;var w=Shell(owner,TextCatalog.Get("新建分类"),430,230,out var form,out var actions);
  var name=Text();Field(form,TextCatalog.Get("分类名称"),name);
  actions.Children.Add(Button(TextCatalog.Get("新建"),()=>{if(string.IsNullOrWhiteSpace(name.Text))name.Focus();else{result=name.Text.Trim();w.DialogResult=true;}}));
  actions.Children.Add(Button(TextCatalog.Get("取消"),()=>w.Close()));w.ShowDialog();return result;
 }
 /// <summary>
 /// original null means a new meeting. The start date is the meeting's own date, then initialDate,
 /// then today.
 /// </summary>
 public static void MeetingEditor(Window owner,Contact contact,RecordStore store,Meeting? original,Action saved,
  DateTime? initialDate=null,TimeSpan? initialTime=null)
 {
  var w=Shell(owner,original==null?TextCatalog.Get("安排 Meeting"):TextCatalog.Get("编辑 Meeting"),560,640,
   out var form,out var actions);
  form.Children.Add(new TextBlock{Text=contact.FileNo+"  "+contact.Field("Contact"),FontSize=18,FontWeight=FontWeights.SemiBold});
  var date=new DatePicker{SelectedDate=original?.ScheduledLocalDate ?? initialDate?.Date ?? DateTime.Today,Name="MeetingDate"};
  // All-day meetings show a blank time. Otherwise the box shows the meeting's local start as
  // HH:mm, then initialTime, then blank.
  var time=Text(original?.IsAllDay==true?"":
   original?.StartsAt?.ToLocalTime().ToString("HH:mm")??initialTime?.ToString(@"hh\:mm")??"",false); time.Name="MeetingTime";
  var subject=Text(original?.Subject ?? "appointment");
  // The default subject is selected on focus, so typing replaces it.
  subject.GotKeyboardFocus+=(_,_)=>{if(subject.Text=="appointment")subject.SelectAll();};
  Field(form,TextCatalog.Get("日期（必填）"),date);
  Field(form,TextCatalog.Get("Time (optional: 14:30 or 2:30pm)"),time);
  form.Children.Add(new TextBlock{Text=TextCatalog.Get("Leave time blank for an all-day activity."),Margin=new Thickness(0,5,0,0)});
  // When the box loses focus, a time that TryParseTime accepts is rewritten as HH:mm; a parse with
  // no time leaves the box empty.
  time.LostKeyboardFocus+=(_,_)=>{if(MeetingSchedule.TryParseTime(time.Text,out var t))time.Text=t?.ToString("HH:mm")??"";};
  Field(form,TextCatalog.Get("主题"),subject);
  var state=new System.Windows.Controls.ComboBox{Name="MeetingStatus",ItemsSource=new[]{TextCatalog.Get("Not completed"),TextCatalog.Get("Completed")},SelectedIndex=original?.IsCompleted==true?1:0};
  Field(form,TextCatalog.Get("Status"),state);
  var postpone=new WrapPanel{Visibility=Visibility.Collapsed};
  var days=Text("3");days.Width=65;
  var feedback=new TextBlock{Name="PostponeFeedback",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Foreground=System.Windows.Media.Brushes.DarkBlue};
  var feedbackBox=new Border{Child=feedback,Visibility=Visibility.Collapsed,Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231,242,252)),Padding=new Thickness(10),Margin=new Thickness(4,6,4,6),CornerRadius=new CornerRadius(4)};Localization.Skip(feedback);
  // Any edit to date, time or status hides the postpone message so it never shows a stale date.
  date.SelectedDateChanged+=(_,_)=>feedbackBox.Visibility=Visibility.Collapsed;
  time.TextChanged+=(_,_)=>feedbackBox.Visibility=Visibility.Collapsed;
  state.SelectionChanged+=(_,_)=>feedbackBox.Visibility=Visibility.Collapsed;
  void doPostpone(int n) {
   try{
    // The assignments below fire the handlers above, so the box is shown again only after them.
    feedbackBox.Visibility=Visibility.Collapsed;
    if(!date.SelectedDate.HasValue||!MeetingSchedule.TryParseTime(time.Text,out var m))throw new ArgumentException(TextCatalog.Get("请填写有效日期和时间，时间格式为 HH:mm。"));
    var oldDate=date.SelectedDate.Value;
    // A throwaway Meeting holds the current date and time, so Postpone computes the new date
    // without touching the real meeting. Only the date is copied back.
    var temp=new Meeting();MeetingSchedule.Move(temp,DateOnly.FromDateTime(oldDate),m);
    MeetingSchedule.Postpone(temp,n,DateOnly.FromDateTime(DateTime.Today));
    date.SelectedDate=temp.ScheduledLocalDate; state.SelectedIndex=0;
    // Always leave state.SelectedIndex=0 = "Not completed". Moving a meeting
    // reschedules it; it does not silently close an unfinished meeting.
    feedback.Text=string.Format(TextCatalog.Get("Date changed: {0} → {1}\nClick Save to confirm. Status: Not completed."),oldDate.ToString("yyyy-MM-dd"),temp.ScheduledLocalDate.ToString("yyyy-MM-dd"));
    feedbackBox.Visibility=Visibility.Visible;
    // BringIntoView is queued at Loaded priority so layout has run and the newly visible box has a
    // position to scroll to.
    w.Dispatcher.BeginInvoke(new Action(()=>feedbackBox.BringIntoView()),System.Windows.Threading.DispatcherPriority.Loaded);
   } catch(Exception ex){Error(w,ex);}
  }
  // save starts as an empty delegate because Guard needs a callback first. The lambda calls save()
  // at run time, so it picks up the assignment below.
  Action save=delegate{}; var markSaved=Guard(w,form,()=>save());
  save=()=>{try{
   if(!date.SelectedDate.HasValue||!MeetingSchedule.TryParseTime(time.Text,out var m))throw new ArgumentException(TextCatalog.Get("请填写有效日期和时间，时间格式为 HH:mm。"));
   // An existing meeting is edited through a JSON copy, so a failed save leaves original
   // unchanged.
   var meeting=original==null?new Meeting{ContactId=contact.ContactId}:JsonSerializer.Deserialize<Meeting>(JsonSerializer.Serialize(original))!;
   MeetingSchedule.Move(meeting,DateOnly.FromDateTime(date.SelectedDate.Value),m);
   meeting.IsCompleted=state.SelectedIndex==1;meeting.Subject=subject.Text;
   // markSaved must come before DialogResult, because setting DialogResult closes the window.
   // Closing then runs Guard's handler, which would otherwise ask about unsaved changes.
   store.SaveMeeting(meeting,DateTimeOffset.Now);markSaved();w.DialogResult=true;saved();}catch(Exception ex){Error(w,ex);}};
  form.Children.Add(Button(TextCatalog.Get("Postpone…"),()=>postpone.Visibility=postpone.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible));
  postpone.Children.Add(Button(TextCatalog.Get("1 day"),()=>doPostpone(1)));
  postpone.Children.Add(Button(TextCatalog.Get("1 week"),()=>doPostpone(7)));
  postpone.Children.Add(days);
  // Text that is not an integer is reported without calling doPostpone.
  postpone.Children.Add(Button(TextCatalog.Get("Apply days"),()=>{if(int.TryParse(days.Text,out var n))doPostpone(n);else{feedbackBox.Visibility=Visibility.Collapsed;Error(w,new ArgumentException(TextCatalog.Get("Enter 1 to 3650 days.")));}}));
  form.Children.Add(postpone);form.Children.Add(feedbackBox);
  actions.Children.Add(Button(TextCatalog.Get("保存"),save));actions.Children.Add(Button(TextCatalog.Get("取消"),()=>w.Close()));w.ShowDialog();
 }
 /// <summary>
 /// kind picks the title and body label. Notes need body text, and a new record's time defaults to
 /// now.
 /// </summary>
 public static void RecordEditor(Window owner,Contact contact,RecordKind kind,RecordStore store,JournalEntry? original,Action saved)
 {
  var w=Shell(owner,kind==RecordKind.Note?TextCatalog.Get("Notes / 笔记"):TextCatalog.Get("History / 沟通记录"),650,620,out var form,out var actions);
  form.Children.Add(new TextBlock{Text=contact.FileNo+"  "+contact.Field("Contact"),FontSize=18,FontWeight=FontWeights.SemiBold});
  var date=new DatePicker{SelectedDate=original?.OccurredAt.LocalDateTime.Date ?? DateTime.Today};
  var time=Text(original?.OccurredAt.ToLocalTime().ToString("HH:mm") ?? DateTime.Now.ToString("HH:mm"));
  var subject=Text(original?.Subject??"");var body=Text(original?.Body??"",true);
  // For notes, the body gets focus once the window has rendered.
  w.ContentRendered += (_, _) => { if(kind==RecordKind.Note) body.Focus(); };
  Field(form,TextCatalog.Get("日期"),date);Field(form,TextCatalog.Get("时间"),time);Field(form,TextCatalog.Get("主题"),subject);Field(form,kind==RecordKind.Note?TextCatalog.Get("笔记正文"):TextCatalog.Get("沟通结果"),body);
  Action save=delegate{}; var markSaved=Guard(w,form,()=>save());
  save=()=>{try{
   if(kind==RecordKind.Note && string.IsNullOrWhiteSpace(body.Text)) throw new ArgumentException(TextCatalog.Get("Enter the note text."));
   // A new record gets a fresh GUID in 32-hex-digit form. Id, MeetingId and UpdatedAt are carried
   // over from the original, or UpdatedAt is default for a new record.
   var entry=new JournalEntry{Id=original?.Id??Guid.NewGuid().ToString("N"),ContactId=contact.ContactId,Kind=kind,OccurredAt=ParseTime(date,time),Subject=subject.Text,Body=body.Text,MeetingId=original?.MeetingId,UpdatedAt=original?.UpdatedAt ?? default};
   store.SaveRecord(entry,DateTimeOffset.Now);markSaved();w.DialogResult=true;saved();}catch(Exception ex){Error(w,ex);}};
  actions.Children.Add(Button(TextCatalog.Get(kind==RecordKind.Note?"Save Note":"Save"),save));actions.Children.Add(Button(TextCatalog.Get("取消"),()=>w.Close()));w.ShowDialog();
 }
 /// <summary>
 /// Returns the action that marks the form as accepted.
 /// </summary>
 static Action Guard(Window window,StackPanel form,Action save)
 {
  bool tracking=false,changed=false,accepted=false;
  // Changes are counted only after the first render, so values set while building the form do not
  // mark it changed.
  window.ContentRendered+=(_,_)=>tracking=true;
  // The handlers sit on the form and catch routed events bubbling up from any child input,
  // including ones added after Guard runs.
  form.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,new TextChangedEventHandler((_,_)=>{if(tracking)changed=true;}));
  form.AddHandler(DatePicker.SelectedDateChangedEvent,new EventHandler<SelectionChangedEventArgs>((_,_)=>{if(tracking)changed=true;}));
  form.AddHandler(Selector.SelectionChangedEvent,new SelectionChangedEventHandler((_,_)=>{if(tracking)changed=true;}));
  window.Closing+=delegate(object? _,System.ComponentModel.CancelEventArgs e)
  {
   if (LicenseRuntime.Exiting) return;
   if (LicenseRuntime.IsLocked) {e.Cancel=true;return;}
   // A license exit lets the window close, and a locked license keeps it open. Otherwise an
   // unchanged or accepted form closes without asking.
   if(!changed||accepted)return;
   var choice=Unsaved(window);
   // Discard lets the close go ahead. Cancel and Save keep the window open, and Save queues the
   // save on the dispatcher; a successful save sets DialogResult, which closes the window.
   if(choice!=SaveChoice.Discard){e.Cancel=true;if(choice==SaveChoice.Save)window.Dispatcher.BeginInvoke(save);}
  };
  return()=>accepted=true;
 }
 /// <summary>
 /// Unlike the meeting editor, a blank time is rejected here, since t must have a value.
 /// </summary>
 static DateTimeOffset ParseTime(DatePicker date,WpfTextBox time)
 {
  if(!date.SelectedDate.HasValue || !MeetingSchedule.TryParseTime(time.Text,out var t) || !t.HasValue)throw new ArgumentException(TextCatalog.Get("请填写有效日期和时间，时间格式为 HH:mm。"));
  var dt=date.SelectedDate.Value.Date.Add(t.Value.ToTimeSpan());
  // A local time skipped by a daylight-saving jump cannot be stored, so it is refused before the
  // local offset is applied.
  if(TimeZoneInfo.Local.IsInvalidTime(dt))throw new ArgumentException(TextCatalog.Get("该时间处于夏令时跳过的时段，请选择其他时间。"));
  return new DateTimeOffset(dt);
 }
 /// <summary>
 /// Label is the text the picker's ListBox shows, through DisplayMemberPath.
 /// </summary>
 sealed record PickRow(ContactSummary Contact){public string Label=>$"{Contact.FileNo}   {Contact.Name}   {Contact.Phone}";}
}
