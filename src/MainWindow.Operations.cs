using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BelvoFen;
public partial class MainWindow {
 private bool DefaultPlain(Clip item,bool copy=false)=>OperationOptions.Plain(preferences,scene,item,copy);
 /// <summary>
 /// Only history items whose Id is among the clip's origin ids are counted; both counters saturate
 /// at int.MaxValue instead of wrapping.
 /// </summary>
 private void RecordReuse(Clip item,bool copy){Clip[] sources=history.Items
  .Where(x=>item.OriginIds.Contains(x.Id)).ToArray();foreach(Clip source in sources){if(copy){
   source.CopyCount=source.CopyCount==int.MaxValue?int.MaxValue:source.CopyCount+1;source.LastCopiedUtc=DateTime.UtcNow;
  }else{source.UseCount=source.UseCount==int.MaxValue?int.MaxValue:source.UseCount+1;source.LastSentUtc=DateTime.UtcNow;}
  source.NotifyPresentation();queue.SyncMetadata(source);}if(!preview)SaveReuseMetadata(sources);
  // The history refresh is deferred at background priority and skipped if the app is locked or
  // exiting by then.
  Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,()=>{if(!locked&&!exiting)RefreshCapturedHistory(true);});}
 private void PreparePanelOpen(){if(preferences.PanelOpening!="查看最新")return;
  ShowLatestContents();}
 private void ShowLatestContents(){preferLatestOrder=true;
  CloseInlineFilter(false);if(previewOpen)ClosePreview_Click(null,null);
  filter="全部";favoriteGroupFilter=null;sourceFilter=null;timeFilter=null;searchActive=false;developerSearchFlags=DeveloperSearchFlags.None;
  // ready is cleared around SearchBox.Clear so the text change does not set off a search, then
  // restored to its prior value.
  bool loading=ready;ready=false;SearchBox.Clear();ready=loading;HistoryList.SelectedItems.Clear();
  selectionOrder.Clear();Refresh();FocusPanelInput();var source=HistoryList.ItemsSource;
  // Selection is applied at ContextIdle after the list is regenerated; it is skipped if the
  // ItemsSource was swapped or the user typed meanwhile.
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
 private void ApplyRowTools(StackPanel tools){if(tools.DataContext is not Clip clip)return;
  string kind=OperationOptions.Kind(clip);string[] visible=OperationOptions.RowActions(preferences,scene,kind);
  Button? open=tools.Children.OfType<Button>().FirstOrDefault(x=>x.Tag as string=="open");
  // The open button moves to the first slot for links and to the third slot otherwise.
  int target=kind=="链接"?0:2;
  if(open!=null&&tools.Children.IndexOf(open)!=target){tools.Children.Remove(open);tools.Children.Insert(target,open);}
  foreach(Button button in tools.Children.OfType<Button>()){
   string? action=button.Tag as string;
   // The open and delete buttons also depend on the clip being openable and on the deletion policy
   // in the queue view.
   bool show=visible.Contains(action)&&(action!="open"||clip.CanOpenContent)&&
    (action!="delete"||!OperationOptions.DeletionBlocked(preferences,[clip],filter=="队列"));
   button.Visibility=show?Visibility.Visible:Visibility.Collapsed;
   if(action=="copy")button.ToolTip=DefaultPlain(clip,true)?"复制纯文本":"复制此条";}}

 private async void History_MiddleDown(object sender,MouseButtonEventArgs e){
  if(e.ChangedButton!=MouseButton.Middle||locked||exiting||sending)return;
  string preference=OperationOptions.Choice(preferences.MiddleClickAction,OperationOptions.MiddleActions);
  if(preference=="禁用")return;
  DependencyObject? current=e.OriginalSource as DependencyObject;ListBoxItem? item=null;
  // The walk stops at buttons or text boxes so middle-clicks on inner controls keep their own
  // behaviour; non-visual nodes end the walk.
  while(current!=null&&current!=HistoryList){
   if(current is ButtonBase||current is TextBox)return;if(current is ListBoxItem row){item=row;break;}
   current=current is Visual ? VisualTreeHelper.GetParent(current):null;}
  if(item?.DataContext is not Clip clip)return;e.Handled=true;
  if(preference=="仅复制")CopyOutput(clip);
  else if(preference=="加入队列")EnqueueRow(clip);
  else await Send(clip,preference=="纯文本粘贴"||DefaultPlain(clip),lastTarget,lastTargetPid,true);
 }
}
