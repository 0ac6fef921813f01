/*
 * Runs the grouped favorites list in the main window and its self-check. It collects realized rows
 * in list order, scrolls a clip into view with retries, steps the keyboard selection over expanded
 * rows only, and toggles group headers from the keyboard. The probe replaces history with
 * synthetic favorites, drives the real controls, and writes PASS/FAIL lines next to previewPath.
 * Each step waits on a shared settle delay so deferred dispatcher work can finish first. The first
 * failed check stops the run, saves a screenshot and shuts the application down with exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelvoFen {
public partial class MainWindow : Window {
 /// <summary>
 /// Containers whose item has left Items get index -1 and are dropped. Sorting by item index
 /// returns rows in list order rather than in the order the containers were generated.
 /// </summary>
 IEnumerable<ListBoxItem> RealizedHistoryRows(){ return HistoryContainers(HistoryList).Where(x=>x.DataContext is Clip).Select(x=>new{Row=x,Index=HistoryList.Items.IndexOf(x.DataContext)}).Where(x=>x.Index>=0).OrderBy(x=>x.Index).Select(x=>x.Row); }
 /// <summary>
 /// Marking the event handled keeps any context menu from opening on group headers.
 /// </summary>
 void FavoriteHeader_ContextMenuOpening(object sender,ContextMenuEventArgs e){ e.Handled=true; }
 /// <summary>
 /// The item's group is expanded first because a collapsed row has no container to scroll to.
 /// </summary>
 internal void ScrollHistoryIntoView(Clip item){
  if(item==null)return;
  ExpandFavoriteGroup(item);
  // Favorites get three synchronous attempts and other filters get one. Outside favorites a found
  // row ends the method; in favorites it still falls through to the deferred pass.
  for(int attempt=0;attempt<(filter=="收藏"?3:1);attempt++){
   HistoryList.ScrollIntoView(item);HistoryList.UpdateLayout();
   var row=HistoryRow(item);
   if(row!=null){ if(filter!="收藏")return; row.BringIntoView(); break; }
  }
  // The current source is captured so the deferred pass can tell when a Refresh has swapped it.
  IEnumerable itemsSource=HistoryList.ItemsSource;
  // Queued at Loaded priority so it runs after the pending layout. Each of up to three rounds then
  // yields at Background priority so virtualization can generate containers before the row is
  // checked.
  Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(async()=>{
   for(int attempt=0;attempt<3&&(object)itemsSource==HistoryList.ItemsSource&&(object)selected==item;attempt++){
    HistoryList.ScrollIntoView(item);HistoryList.UpdateLayout();HistoryRow(item)?.BringIntoView();
    await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.Background);
    // Stops if the list was rebuilt or the selection moved during the yield, so stale scrolling
    // never overrides newer navigation.
    if((object)itemsSource!=HistoryList.ItemsSource||(object)selected!=item)return;
    // Done only when the row exists and the item also counts as visible for the quick slots.
    if(HistoryRow(item)!=null&&VisibleQuickItems().Contains(item))return;
   }
  }));
 }
 /// <summary>
 /// Only expanded rows are candidates and the target index is clamped to the ends. With four rows,
 /// a selection outside them gives -1; direction +1 gives row 0 and direction -1 gives -2, which is
 /// clamped to 0. With no rows the selection becomes null and the scroll call returns at once.
 /// </summary>
 void MoveHistorySelection(int direction){ Clip[] rows=HistoryList.Items.Cast<Clip>().Where(FavoriteRowExpanded).ToArray(); int index=Array.IndexOf(rows,selected); HistoryList.SelectedItem=rows.Length==0?null:rows[Math.Max(0,Math.Min(rows.Length-1,index+direction))]; ScrollHistoryIntoView(selected); }
 /// <summary>
 /// Acts only when a ToggleButton tagged with a FavoriteListGroup has focus and the key is Enter or
 /// Space. A null IsChecked counts as false, so it becomes checked.
 /// </summary>
 bool HandleFavoriteHeaderKey(KeyEventArgs e){ var header=Keyboard.FocusedElement as ToggleButton; if(header==null||!(header.Tag is FavoriteListGroup)||e.Key!=Key.Return&&e.Key!=Key.Space)return false; header.IsChecked=!header.IsChecked.GetValueOrDefault(); e.Handled=true; return true; }
 async Task<bool> RunFavoriteListProbe(){
  var results=new List<string>();
  // A failed check logs its line and then throws, so the catch block writes the log and the
  // screenshot.
  Action<bool,string> check=(ok,name)=>{ results.Add((ok?"PASS ":"FAIL ")+name); if(!ok)throw new InvalidOperationException(name); };
  // The 220 ms delay between two layout passes lets queued dispatcher work, such as the
  // Loaded-priority scroll pass, run before the next assertion.
  Func<Task> settle=async()=>{ UpdateLayout(); await Task.Delay(220); UpdateLayout(); };
  try{
   // Real history and the paste queue are wiped; the probe works only on the clips it creates
   // below.
   history.Items.Clear(); queue.Clear();
   // The last catalog name has no clip, so that group exists only through the catalog.
   savedGroupCatalog=new[]{"常用话术","提示词","设计素材","空分组"};
   var first=new Clip{Text="您好，已收到您的反馈。\n我们会核对问题，并在确认后回复处理结果。",Alias="收到反馈后的回复",Favorite=true,FavoriteGroup="常用话术",Source="合成收藏",Created=DateTime.UtcNow};
   var second=new Clip{Text="会议结束后，请整理结论、负责人和下一步安排。",Alias="会议纪要整理",Favorite=true,FavoriteGroup="常用话术",Source="合成收藏",Created=DateTime.UtcNow.AddMinutes(-1)};
   var prompt=new Clip{Text="请将以下内容整理成简洁的工作清单，保留关键约束。",Alias="工作清单提示词",Favorite=true,FavoriteGroup="提示词",Source="合成收藏",Created=DateTime.UtcNow.AddMinutes(-2)};
   var image=new Clip{Text="合成图片",Png=ImageWorkflowChecks.QrFixture(),Kind="图片",Alias="项目参考图",Favorite=true,FavoriteGroup="设计素材",Source="合成收藏",Created=DateTime.UtcNow.AddMinutes(-3)};
   var loose=new Clip{Text="随手保存的灵感，稍后再归组。",Alias="待整理的灵感",Favorite=true,Source="合成收藏",Created=DateTime.UtcNow.AddMinutes(-4)};
   history.Items.AddRange(new[]{first,second,prompt,image,loose});
   filter="收藏"; favoriteGroupFilter=null; Refresh(); await settle();
   var view=HistoryList.ItemsSource as ListCollectionView;
   // Five view groups are expected while Items still holds exactly the five Clip objects, so group
   // headers are not list items.
   check(view!=null&&view.Groups.Count==5&&HistoryList.Items.Cast<Clip>().Count()==5,"Favorites group headers preserve the original Clip list and include empty groups");
   check(FavoriteManagementHost.IsVisible&&FavoriteManageGroupsButton.IsVisible,"Favorite group management is directly visible");
   check(VisualElements(HistoryList).OfType<ToggleButton>().Count(x=>x.Tag is FavoriteListGroup)>=4,"Real WPF group headers are realized");
   check(HistoryRow(first)!=null&&HistoryRow(first).IsVisible,"Grouped leaf containers remain available for preview and shortcuts");
   // Selection order matters because OrderedSelection feeds the paste queue in that order.
   HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(first); HistoryList.SelectedItems.Add(second);
   check(HistoryList.SelectedItems.Count==2&&OrderedSelection().Length==2,"Grouped favorites retain multiselection and selection order");
   foreach(Clip clip in OrderedSelection())queue.Add(clip);
   check(queue.Items.Count==2,"Grouped favorites still enter the existing paste queue");
   queue.Clear();
   FavoriteListGroup group=favoriteListGroups["常用话术"];
   var header=VisualElements(HistoryList).OfType<ToggleButton>().First(x=>x.Tag==(object)group);
   // Unchecking the header collapses the group, which must drop its rows from the selection and
   // from the numeric paste slots.
   header.IsChecked=false; await settle();
   check(!group.IsExpanded&&!FavoriteRowExpanded(first)&&!HistoryList.SelectedItems.Cast<Clip>().Any(x=>x.FavoriteGroup==group.Key),"Collapsing a group removes hidden selections");
   check(!VisibleQuickItems().Any(x=>x.FavoriteGroup==group.Key),"Collapsed rows never receive ordinary numeric paste slots");
   HistoryList.SelectAll();
   check(!HistoryList.SelectedItems.Cast<Clip>().Any(x=>x.FavoriteGroup==group.Key),"Select-all cannot silently select collapsed content");
   MoveHistorySelection(1);
   check(selected==null||FavoriteRowExpanded(selected),"Arrow navigation skips collapsed groups");
   // A search that matches a collapsed row expands its group only for the search. Clearing it must
   // restore the state saved in preferences.CollapsedFavoriteGroups.
   SearchBox.Text="反馈"; await settle();
   check(group.IsExpanded&&HistoryList.Items.Contains(first),"Search temporarily expands matching collapsed favorites");
   SearchBox.Clear(); await settle();
   check(!group.IsExpanded&&preferences.CollapsedFavoriteGroups.Contains(group.Key),"Clearing search restores the saved collapsed state");
   header=VisualElements(HistoryList).OfType<ToggleButton>().First(x=>x.Tag==(object)group);
   header.Focus();
   // A synthetic PreviewKeyDown for Return is raised on the focused header to test the keyboard
   // path, not just the toggle.
   var key=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(header),Environment.TickCount,Key.Return){RoutedEvent=Keyboard.PreviewKeyDownEvent};
   header.RaiseEvent(key); await settle();
   check(key.Handled&&group.IsExpanded,"Enter on a group header expands it instead of invoking paste");
   ExpandFavoriteGroup(first); HistoryList.SelectedItem=first; HistoryList.ScrollIntoView(first); await settle();
   favoriteGroupFilter="提示词"; Refresh(); await settle();
   check(HistoryList.Items.Count==1&&HistoryList.Items[0]==(object)prompt,"Existing favorite group filter still selects the intended content");
   favoriteGroupFilter=null; Refresh(); HistoryList.SelectedItem=first; await settle();
   FavoriteManageGroupsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await settle();
   var menu=FavoriteManageGroupsButton.ContextMenu;
   check(menu!=null&&menu.IsOpen,"Favorite organization button opens its menu");
   menu.Items.OfType<MenuItem>().Single(x=>Equals(x.Header,"管理分组…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   menu.IsOpen=false; await settle();
   check(groupManager!=null&&groupManager.IsVisible,"Group management menu opens the existing group manager");
   groupManager.Close();
   // The group is collapsed before the rename so the collapsed key must follow the new name. The
   // renames at 98 and 101 restore the original names for later steps.
   favoriteListGroups["提示词"].IsExpanded=false;
   await ChangeSavedGroup("提示词","提示词验收",false); await settle();
   check(prompt.FavoriteGroup=="提示词验收"&&preferences.CollapsedFavoriteGroups.Contains("提示词验收")&&!preferences.CollapsedFavoriteGroups.Contains("提示词"),"Renaming a group keeps its contents and collapsed state together");
   await ChangeSavedGroup("提示词验收","提示词",false);
   await ChangeSavedGroup("空分组","空分组验收",false); await settle();
   check(favoriteListGroups.ContainsKey("空分组验收")&&SavedGroupNames().Contains("空分组验收"),"Empty groups remain manageable through the existing catalog");
   await ChangeSavedGroup("空分组验收","空分组",false);
   // The compact width is kept for the comparison after the preview is unpinned.
   double compact=Width;
   PinPreview_Click(null,null); await settle();
   // With the preview pinned in favorites, the list column must be a fixed 310.
   check(previewPinned&&ListColumn.Width.IsAbsolute&&Math.Abs(ListColumn.ActualWidth-310)<1,"Favorites use a 310 DIP pixel list column");
   Width=1120; await settle();
   check(Math.Abs(ListColumn.ActualWidth-310)<1&&PreviewColumn.ActualWidth>500,"Growing the window gives extra width to the preview");
   ListColumn.Width=new GridLength(350); await settle();
   // The splitter completion handler, called with null arguments, is what persists
   // FavoriteListWidth as 350.
   PreviewSplitter_Completed(null,null); await settle();
   check(Math.Abs(preferences.FavoriteListWidth.Value-350)<1,"Favorite splitter completion remembers the list width");
   // Favorites and ordinary mode keep separate widths: favorites 1120/350, ordinary 980. Each mode
   // switch must restore only its own values.
   filter="全部"; Refresh(); await settle();
   check(!ListColumn.Width.IsAbsolute&&Math.Abs(Width-920)<1,"Leaving favorites restores ordinary preview width and star ratio");
   Width=980; await settle();
   check(Math.Abs(Width-980)<1,"Ordinary preview can still be resized freely");
   filter="收藏"; Refresh(); await settle();
   check(Math.Abs(Width-1120)<1&&Math.Abs(ListColumn.ActualWidth-350)<1,"Returning to favorites restores its own window and list widths");
   filter="全部"; Refresh(); await settle();
   check(Math.Abs(Width-980)<1,"Resizing favorites does not overwrite ordinary preview memory");
   filter="收藏"; Refresh(); await settle();
   // The encode/decode round trip gives a Preferences value whose collapsed list is set to one
   // group and saved through the vault.
   var changed=Codec.Decode<Preferences>(Codec.Encode<Preferences>(preferences));
   changed.CollapsedFavoriteGroups=new List<string>{"提示词"};
   check(await vault.SavePreferences(changed),"Favorite view settings save through the encrypted preference queue");
   var reloaded=vault.LoadPreferences();
   check(reloaded.FavoriteListWidth==350&&reloaded.FavoritePreviewWidth==1120&&reloaded.CollapsedFavoriteGroups.SequenceEqual(new[]{"提示词"}),"Favorite widths and collapsed groups survive encrypted reload");
   // Vault's private root field is read by reflection so a second window can open the same
   // storage.
   string root=(string)typeof(Vault).GetField("root",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(vault);
   var fresh=new MainWindow(root,true,null,"",96);
   fresh.filter="收藏"; fresh.PinPreview_Click(null,null);
   check(Math.Abs(fresh.Width-1120)<1&&Math.Abs(fresh.ListColumn.Width.Value-350)<1&&fresh.preferences.CollapsedFavoriteGroups.Contains("提示词"),"A fresh window restores independent favorite settings from encrypted storage");
   fresh.quitting=true; fresh.Close();
   // A second PinPreview_Click unpins the preview, which must return the window to its compact
   // width.
   PinPreview_Click(null,null); await settle();
   check(Math.Abs(Width-compact)<1,"Closing the dual preview restores the compact window width");
   favoriteListGroups["提示词"].IsExpanded=false; Refresh(); await settle();
   // previewMode switches on the extra scenarios below. The names are matched by substring, so one
   // mode string can enable several.
   if(previewMode.Contains("dual")){ HistoryList.SelectedItem=first; PinPreview_Click(null,null); Width=1000; ListColumn.Width=new GridLength(310); await settle(); PreviewSplitter_Completed(null,null); }
   if(previewMode.Contains("empty")){ history.Items.Clear(); Refresh(); await settle(); check(VisualElements(HistoryList).OfType<ToggleButton>().Any(x=>x.Tag is FavoriteListGroup),"Empty saved groups remain available for management"); }
   if(previewMode.Contains("small")){ Width=previewPinned?760:420; await settle(); check(HistoryList.ActualWidth>=280&&FavoriteManageGroupsButton.IsVisible,"Small favorite layout keeps group management accessible"); }
   FindScroll(HistoryList)?.ScrollToTop(); await settle();
   // Source records must be untouched unless the empty scenario cleared them on purpose.
   check(history.Items.Count==(previewMode.Contains("empty")?0:5),"Presentation changes leave source records intact");
   if(previewMode.Contains("stress")){
    Clip[] originals=history.Items.ToArray();
    history.Items.Clear();
    // The 1000 clips fall into 20 groups of 50. For example, i=120 gives 120/50=2, formatted "D2"
    // as "02". Created times count back one second per clip.
    history.Items.AddRange(Enumerable.Range(0,1000).Select(i=>new Clip{Text="合成收藏压力内容 "+i,Favorite=true,FavoriteGroup="压力分组 "+(i/50).ToString("D2"),Source="合成压力验收",Created=DateTime.UtcNow.AddSeconds(-i)}));
    Refresh(); FindScroll(HistoryList)?.ScrollToTop(); await settle();
    // Fewer than 200 realized containers for 1000 rows shows that virtualization still works with
    // grouping.
    check(VisualElements(HistoryList).OfType<ListBoxItem>().Count()<200,"One thousand grouped favorites retain container virtualization");
    // The last clip is i=999, in group 19, and it is the oldest.
    Clip last=history.Items.Last();
    HistoryList.SelectedItem=last; ScrollHistoryIntoView(last); await settle();
    var scroll=FindScroll(HistoryList);
    // Scroll offset, extent, viewport and realization numbers are logged before the assertion so a
    // failure can be diagnosed from the log.
    results.Add("INFO last="+last.FavoriteGroup+" expanded="+FavoriteRowExpanded(last)+" inView="+HistoryList.Items.Contains(last)+" realized="+VisualElements(HistoryList).OfType<ListBoxItem>().Count()+" offset="+scroll.VerticalOffset+" extent="+scroll.ExtentHeight+" viewport="+scroll.ViewportHeight+" row="+(HistoryRow(last)!=null));
    check(HistoryRow(last)!=null&&HistoryRow(last).IsVisible&&VisibleQuickItems().Contains(last),"Grouped virtualization brings the last favorite fully into the viewport");
    // The five original clips are restored so the stress data does not leak into later state.
    history.Items.Clear(); history.Items.AddRange(originals); Refresh(); FindScroll(HistoryList)?.ScrollToTop(); await settle();
   }
   // The count covers every line logged so far.
   results.Add(results.Count+" favorite view checks passed.");
   // ChangeExtension swaps previewPath's extension, so the log sits next to the preview file.
   File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),results);
   return true;
  }catch(Exception ex){
   // The full exception text, including the message of the failed check, ends the log.
   results.Add("FAIL "+ex);
   File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),results);
   var content=(FrameworkElement)Content;
   // Ceiling keeps fractional layout sizes from cutting off the last pixel row or column in the 96
   // DPI capture.
   var bitmap=new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth),(int)Math.Ceiling(content.ActualHeight),96,96,PixelFormats.Pbgra32);
   bitmap.Render(content);
   var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
   using(var stream=File.Create(Path.ChangeExtension(previewPath,"failure.png")))encoder.Save(stream);
   // Exit code 1 lets the launching process tell that the probe failed.
   quitting=true; Close(); Application.Current.Shutdown(1);
   return false;
  }
 }
}
}
