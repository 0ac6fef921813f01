/*
 * Handles actions on history rows. It counts reuse on the source clips, resets the panel to the
 * newest items on opening, decides which hover buttons each row shows, and carries out the
 * middle-click action. RecordReuse updates every history clip whose id is among the output clip's
 * origin ids, syncs the queue, saves outside preview, and defers a history refresh. ApplyRowTools
 * runs per row on load and on data-context change, and across visible rows after settings change.
 * RunOperationProbe drives these paths on synthetic records and restores the preferences it
 * changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BelvoFen;
public partial class MainWindow {
 /// <summary>
 /// OperationOptions decides plain text from the preferences, the scene and the clip, separately
 /// for copying and sending.
 /// </summary>
 private bool DefaultPlain(Clip item,bool copy=false)=>OperationOptions.Plain(preferences,scene,item,copy);
 private void RecordReuse(Clip item,bool copy){Clip[] sources=history.Items
  .Where(x=>item.OriginIds.Contains(x.Id)).ToArray();foreach(Clip source in sources){if(copy){
   // Counters stop at int.MaxValue instead of wrapping to a negative value.
   source.CopyCount=source.CopyCount==int.MaxValue?int.MaxValue:source.CopyCount+1;source.LastCopiedUtc=DateTime.UtcNow;
  }else{source.UseCount=source.UseCount==int.MaxValue?int.MaxValue:source.UseCount+1;source.LastSentUtc=DateTime.UtcNow;}
  source.NotifyPresentation();queue.SyncMetadata(source);}if(!preview)SaveReuseMetadata(sources);
  // The refresh runs later at background priority and is skipped if by then the app is locked or
  // exiting.
  Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,()=>{if(!locked&&!exiting)RefreshCapturedHistory(true);});}
 /// <summary>
 /// Only the latest-first opening setting resets the view; any other value, including null, keeps
 /// the current filter and search.
 /// </summary>
 private void PreparePanelOpen(){if(preferences.PanelOpening!="查看最新")return;
  ShowLatestContents();}
 private void ShowLatestContents(){preferLatestOrder=true;
  CloseInlineFilter(false);if(previewOpen)ClosePreview_Click(null,null);
  filter="全部";favoriteGroupFilter=null;sourceFilter=null;timeFilter=null;searchActive=false;developerSearchFlags=DeveloperSearchFlags.None;
  // ready is held false while the search box is cleared and then restored to its earlier value
  // rather than forced to true.
  bool wasReady=ready;ready=false;SearchBox.Clear();ready=wasReady;HistoryList.SelectedItems.Clear();
  selectionOrder.Clear();Refresh();FocusPanelInput();var source=HistoryList.ItemsSource;
  // Selecting the first row waits until ContextIdle. It is skipped if the items source was
  // replaced or a search was typed in the meantime.
  Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,()=>{
   if(!ReferenceEquals(source,HistoryList.ItemsSource)||SearchBox.Text.Length>0)return;
   HistoryList.SelectedIndex=HistoryList.Items.Count>0?0:-1;
   if(HistoryList.Items.Count>0)HistoryList.ScrollIntoView(HistoryList.Items[0]);
   HistoryList.UpdateLayout();FindScroll(HistoryList)?.ScrollToTop();InvalidateViewportKeys();
  });}

 private void RowTools_Loaded(object sender,RoutedEventArgs e)=>ApplyRowTools((StackPanel)sender);
 private void RowTools_ContextChanged(object sender,DependencyPropertyChangedEventArgs e)=>ApplyRowTools((StackPanel)sender);
 private void ApplyVisibleRowTools(){foreach(StackPanel tools in VisualElements(HistoryList)
  .OfType<StackPanel>().Where(x=>x.Name=="HoverTools"))ApplyRowTools(tools);}
 /// <summary>
 /// Rows whose data context is not a Clip are left unchanged.
 /// </summary>
 private void ApplyRowTools(StackPanel tools){if(tools.DataContext is not Clip clip)return;
  string kind=OperationOptions.Kind(clip);string[] visible=OperationOptions.RowActions(preferences,scene,kind);
  Button? open=tools.Children.OfType<Button>().FirstOrDefault(x=>x.Tag as string=="open");
  // The open button is moved to index 0 for links and to index 2 for every other kind.
  int target=kind=="链接"?0:2;
  if(open!=null&&tools.Children.IndexOf(open)!=target){tools.Children.Remove(open);tools.Children.Insert(target,open);}
  foreach(Button button in tools.Children.OfType<Button>()){
   string? action=button.Tag as string;
   // A button shows only if its tag is among the configured actions. Open also needs openable
   // content, and delete must not be blocked by the deletion policy, which is told when the queue
   // filter is active.
   bool show=visible.Contains(action)&&(action!="open"||clip.CanOpenContent)&&
    (action!="delete"||!OperationOptions.DeletionBlocked(preferences,[clip],filter=="队列"));
   button.Visibility=show?Visibility.Visible:Visibility.Collapsed;
   // The copy tooltip states whether copying this clip would produce plain text.
   if(action=="copy")button.ToolTip=DefaultPlain(clip,true)?"复制纯文本":"复制此条";}}

 private async void History_MiddleDown(object sender,MouseButtonEventArgs e){
  if(e.ChangedButton!=MouseButton.Middle||locked||exiting||sending)return;
  string preference=OperationOptions.Choice(preferences.MiddleClickAction,OperationOptions.MiddleActions);
  if(preference=="禁用")return;
  // Walks up the visual tree to the row. Clicks inside buttons or text boxes are left to those
  // controls, and a non-visual element ends the walk with no row.
  DependencyObject? current=e.OriginalSource as DependencyObject;ListBoxItem? item=null;
  while(current!=null&&current!=HistoryList){
   if(current is ButtonBase||current is TextBox)return;if(current is ListBoxItem row){item=row;break;}
   current=current is Visual ? VisualTreeHelper.GetParent(current):null;}
  // Handled is set only once a clip row is found, so other middle clicks keep their default
  // behavior.
  if(item?.DataContext is not Clip clip)return;e.Handled=true;
  if(preference=="仅复制")CopyOutput(clip);
  else if(preference=="加入队列")EnqueueRow(clip);
  else await Send(clip,preference=="纯文本粘贴"||DefaultPlain(clip),lastTarget,lastTargetPid,true);
 }

 /// <summary>
 /// The operation flow on the real list with synthetic records: row toolbars follow the saved
 /// actions, copy wording and deletion policy, the latest-first opening resets the view, and reuse
 /// counts copies and pastes apart. One PASS/FAIL line per check goes beside previewPath; the first
 /// failure shuts the application down with exit code 1.
 /// </summary>
 private async System.Threading.Tasks.Task RunOperationProbe(){var checks=new System.Collections.Generic.List<string>();
  // The four preferences it changes are captured first and restored in finally; history, queue,
  // filter and search are emptied so the run starts from a known state.
  var textActions=preferences.TextRowActions;string copyFormat=preferences.CopyTextFormat,deletion=preferences.ImportantDeletion,opening=preferences.PanelOpening;
  try{ClearFavoriteContentDrafts();history.Items.Clear();queue.Clear();filter="全部";SearchBox.Clear();
   Clip text=new Clip{Text="操作流程验收正文",Html="<b>操作流程验收正文</b>",Source="合成操作验收"};
   Clip link=new Clip{Text="https://example.test/flow?q=1#top",Source="合成操作验收",Created=text.Created.AddSeconds(-1)};
   Clip favorite=new Clip{Text="收藏的操作正文",Favorite=true,Source="合成操作验收",Created=text.Created.AddSeconds(-2)};
   history.Items.AddRange(new[]{text,link,favorite});Refresh();HistoryList.SelectedItem=text;await Settle();
   // tools finds a realized row's HoverTools panel; shown lists the visible tags in panel order.
   Func<Clip,Button[]> tools=clip=>VisualElements(HistoryRow(clip)).OfType<StackPanel>().Single(x=>x.Name=="HoverTools").Children.OfType<Button>().ToArray();
   Func<Clip,string[]> shown=clip=>tools(clip).Where(x=>x.Visibility==Visibility.Visible).Select(x=>(string)x.Tag).ToArray();
   preferences.TextRowActions=new System.Collections.Generic.List<string>{"queue","copy"};ApplyVisibleRowTools();
   // The link row is expected to keep open first, then copy, queue and favorite, whatever the
   // text-row setting holds.
   Check(checks,shown(text).OrderBy(x=>x).SequenceEqual(new[]{"copy","queue"})&&shown(link).SequenceEqual(new[]{"open","copy","queue","favorite"}),"文字行按设置显示操作，链接保留专用工具栏");
   preferences.TextRowActions=new System.Collections.Generic.List<string>();ApplyVisibleRowTools();
   Check(checks,shown(text).Length==0&&shown(link).Length==4,"清空的文字行操作保持为空");
   preferences.TextRowActions=new System.Collections.Generic.List<string>{"copy","delete"};preferences.ImportantDeletion="先取消收藏和置顶";ApplyVisibleRowTools();
   Check(checks,shown(text).Contains("delete")&&!shown(favorite).Contains("delete"),"严格删除策略隐藏收藏条目的删除按钮");
   preferences.CopyTextFormat="纯文本";ApplyVisibleRowTools();string plainTip=tools(text).Single(x=>(string)x.Tag=="copy").ToolTip as string;
   preferences.CopyTextFormat="保留原格式";ApplyVisibleRowTools();
   Check(checks,plainTip=="复制纯文本"&&tools(text).Single(x=>(string)x.Tag=="copy").ToolTip as string=="复制此条","复制按钮说明跟随复制格式");
   // One copy and one paste on the text clip must each raise their own counter by one and leave
   // the link's counters at zero.
   int copies=text.CopyCount,uses=text.UseCount;RecordReuse(text,true);RecordReuse(text,false);await Settle();
   Check(checks,text.CopyCount==copies+1&&text.UseCount==uses+1&&link.CopyCount==0&&link.UseCount==0,"复制与粘贴分别计入来源记录");
   // With no opening setting the favorites filter must survive; the latest-first setting must then
   // clear filter and search and select the first of the three rows.
   preferences.PanelOpening=null;filter="收藏";Refresh();PreparePanelOpen();
   Check(checks,filter=="收藏","其他打开方式保留当前筛选");
   preferences.PanelOpening="查看最新";SearchBox.Text="收藏";Refresh();HistoryList.SelectedItem=favorite;PreparePanelOpen();await Settle();
   Check(checks,filter=="全部"&&SearchBox.Text.Length==0&&HistoryList.Items.Count==3&&HistoryList.SelectedIndex==0,"查看最新清除筛选与搜索并选中第一条");
  }catch(Exception ex){checks.Add("FAIL "+ex);quitting=true;Close();Application.Current.Shutdown(1);}
  finally{preferences.TextRowActions=textActions;preferences.CopyTextFormat=copyFormat;preferences.ImportantDeletion=deletion;preferences.PanelOpening=opening;
   // The checks are written beside previewPath, with the extension replaced by checks.txt, even
   // after an exception has been recorded as a failure.
   System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath,"checks.txt"),checks);}}
}
