using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using ZXing;
using System.Windows.Media.Effects;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelvoFen {
  public partial class MainWindow:Window {
    internal sealed class FavoriteDropTarget {
      public string Group; public string Anchor; public bool After; public bool Header; public FrameworkElement Element;
    }
    // Private formats; each drag also carries a fresh token, so a drop accepts only this window's own drag.
    const string FavoriteDragFormat="BelvoFen.FavoriteItems", FavoriteGroupDragFormat="BelvoFen.FavoriteGroup";
    string favoriteDragToken, favoriteGroupDragToken, favoriteDraggingGroup; string[] favoriteDraggingIds;
    // The header pressed and where, until the pointer either leaves the drag distance or is released.
    ToggleButton favoriteHeaderCandidate; Point favoriteHeaderOrigin;
    DateTime favoriteLastScroll; bool updatingFavoriteGroups;
    FavoriteDropTarget FavoriteTarget(DependencyObject origin,Func<UIElement,Point> position) {
      // Walks up from the hit element and stops at the list itself; a header toggle is checked
      // before its row or section so header hits win.
      while(origin!=null && origin!=HistoryList) {
        ToggleButton toggle=origin as ToggleButton;
        object toggleTag=toggle==null ? null : toggle.Tag;
        FavoriteListGroup header=toggleTag as FavoriteListGroup;
        if(header!=null)
          return new FavoriteDropTarget{Group=header.Key,Header=true,Element=toggle};
        ListBoxItem row=origin as ListBoxItem;
        Clip rowItem=row==null ? null : row.DataContext as Clip;
        if(rowItem!=null && rowItem.Favorite && history.Items.Contains(rowItem))
          return new FavoriteDropTarget{Group=rowItem.FavoriteGroup ?? "",Anchor=rowItem.Id,After=position(row).Y>=row.ActualHeight/2,Element=row};
        GroupItem section=origin as GroupItem;
        object sectionItem=section==null ? null : section.DataContext;
        CollectionViewGroup sectionGroup=sectionItem as CollectionViewGroup;
        FavoriteListGroup sectionKey=sectionGroup==null ? null : sectionGroup.Name as FavoriteListGroup;
        if(sectionKey!=null)
          return new FavoriteDropTarget{Group=sectionKey.Key,Header=true,Element=section};
        origin=DragVisualParent(origin);
      }
      return null;
    }
    void FavoriteList_DragOver(object sender,DragEventArgs e) {
      e.Handled=true; e.Effects=DragDropEffects.None; ClearFavoriteDropCue();
      if(FavoriteGroup_DragOver(e)) return;
      if(!CanDropFavorites(e.Data)||(e.AllowedEffects&DragDropEffects.Move)==0) return;
      FavoriteDropTarget target=FavoriteTarget(e.OriginalSource as DependencyObject,element=>e.GetPosition(element));
      // Dropping onto one of the rows being dragged is refused, since anchoring a move to a moving
      // item has no stable position.
      if(target==null || (target.Anchor!=null && favoriteDraggingIds.Contains(target.Anchor))) return;
      e.Effects=DragDropEffects.Move; ShowFavoriteDropCue(target); ScrollFavoriteDrag(e);
    }
    void ScrollFavoriteDrag(DragEventArgs e) {
      Point point=e.GetPosition(HistoryList);
      // Auto-scroll is throttled to one 32-pixel step per 100 ms while the pointer is within 24
      // pixels of the top or bottom edge.
      if(DateTime.UtcNow-favoriteLastScroll<TimeSpan.FromMilliseconds(100)) return;
      double amount=point.Y<24 ? -32 : point.Y>HistoryList.ActualHeight-24 ? 32 : 0;
      if(amount!=0) {
        favoriteLastScroll=DateTime.UtcNow;
        ScrollViewer scroll=FindScroll(HistoryList);
        if(scroll!=null) scroll.ScrollToVerticalOffset(scroll.VerticalOffset+amount);
      }
    }
    void FavoriteList_DragLeave(object sender,DragEventArgs e) { ClearFavoriteDropCue(); }
    async void FavoriteList_Drop(object sender,DragEventArgs e) {
      e.Handled=true; e.Effects=DragDropEffects.None; ClearFavoriteDropCue();
      if(CanDropFavoriteGroup(e.Data)) {
        FavoriteDropTarget groupTarget=FavoriteGroupTarget(e);
        if(groupTarget==null || (e.AllowedEffects&DragDropEffects.Move)==0) return;
        e.Effects=DragDropEffects.Move;
        favoriteDropCompletion=ApplyFavoriteGroupDrop(favoriteDraggingGroup,groupTarget.Group,groupTarget.After);
        await favoriteDropCompletion; return;
      }
      if(!CanDropFavorites(e.Data)||(e.AllowedEffects&DragDropEffects.Move)==0) return;
      FavoriteDropTarget target=FavoriteTarget(e.OriginalSource as DependencyObject,element=>e.GetPosition(element));
      if(target==null || (target.Anchor!=null && favoriteDraggingIds.Contains(target.Anchor))) return;
      // Ids are copied before the await because the drag's finally block clears the shared array
      // when DoDragDrop returns.
      string[] ids=favoriteDraggingIds.ToArray(); e.Effects=DragDropEffects.Move;
      favoriteDropCompletion=ApplyFavoriteDrop(ids,target);
      await favoriteDropCompletion;
    }
    internal async Task ApplyFavoriteDrop(string[] ids,FavoriteDropTarget target) {
      try {
        SetStatus((await MoveFavoriteItems(ids,target.Group,target.Anchor,target.After,true)).Message);
      } catch(Exception ex) {
        // Argument and invalid-operation errors carry user-facing text; anything else is reported
        // with a generic message that the existing order is kept.
        SetStatus(ex is ArgumentException || ex is InvalidOperationException ? ex.Message : "移动未完成，已有内容保留，请检查磁盘后重试。");
      }
    }
    /// <summary>
    /// Puts the records with these ids into a group as favourites. With reorder they also take their
    /// place in the manual order, before or after the anchor or at the group's end, and that order is
    /// saved. Each record is saved on its own: a failed one keeps its old group and its old place.
    /// </summary>
    internal async Task<FavoriteMoveResult> MoveFavoriteItems(string[] ids,string group,string anchor,bool after,bool reorder) {
      if(locked || exiting || groupWritePending || snippetWriting) throw new InvalidOperationException("正在保存，请稍后重试。");
      group=NormalizeFavoriteGroup(group);
      Clip[] items=ids.Distinct().Select(id=>history.Items.FirstOrDefault(x=>x.Id==id)).ToArray();
      if(items.Any(x=>x==null)) throw new ArgumentException("所选内容已变化，请重新选择。");
      // The order is checked before any write, so a stale anchor is refused with nothing changed.
      Clip[] source=reorder ? AllOrderedFavorites() : null;
      if(reorder) FavoriteOrdering.Move(source,ids,group,anchor,after);
      FavoriteMoveResult result=new FavoriteMoveResult{Total=items.Length};
      List<string> moved=new List<string>();
      groupWritePending=true;
      try {
        foreach(Clip item in items) {
          if(locked || exiting) break;
          if(item.Favorite && (item.FavoriteGroup ?? "")==group) { result.Saved++; moved.Add(item.Id); continue; }
          Clip updated=HistoryBackup.Snapshot(item); updated.Temporary=item.Temporary; updated.Favorite=true; updated.FavoriteGroup=group;
          // Memory changes only after the record is saved and while it is still in history.
          if(!(preview || await vault.SaveResult(updated)) || !history.Items.Contains(item)) continue;
          item.Favorite=true; item.AssignSavedGroup(group); queue.SyncMetadata(item); result.Saved++; moved.Add(item.Id);
        }
        if(reorder && !locked && !exiting) {
          string[] next=FavoriteOrdering.Move(source,moved.ToArray(),group,anchor,after);
          // Temporary favourites keep their place in memory only. An order file that could not be
          // read is not overwritten, and a failed write keeps the order shown before.
          string[] kept=next.Where(id=>history.Items.Any(x=>x.Id==id && !x.Temporary)).ToArray();
          if(!favoriteOrderReadFailed && (preview || await vault.SaveFavoriteOrder(kept))) favoriteItemOrder=next;
          else result.OrderSaved=false;
        }
      } finally {
        groupWritePending=false;
      }
      if(!locked && !exiting) Refresh();
      return result;
    }
    void HistoryDrag_Up(object sender,MouseButtonEventArgs e) {
      if(FinishFavoriteHeaderClick(e)) return;
      if(favoriteDeferredClick && dragCandidate!=null && !dragInProgress) {
        Clip clicked=dragCandidate;
        HistoryList.SelectedItems.Clear(); HistoryList.SelectedItem=clicked; e.Handled=true;
      }
      favoriteDeferredClick=false; dragCandidate=null;
    }
    void DragFavorites(Clip[] items) {
      if(items.Length==0||locked||exiting||sending||groupWritePending||snippetWriting)return;
      try {
        DataObject data=new DataObject();
        // A fresh token per drag lets the drop side accept only data produced by this drag, not
        // stale or foreign data objects of the same format.
        favoriteDragToken=Guid.NewGuid().ToString("N");
        favoriteDraggingIds=items.Select(x=>x.Id).ToArray();
        data.SetData(FavoriteDragFormat,favoriteDragToken);
        dragInProgress=true;
        SetStatus("拖动 "+items.Length+" 项收藏 · 指示线前后排序，拖到组名移入组末 · Esc 取消");
        if(DragDrop.DoDragDrop(HistoryList,data,DragDropEffects.Move)==DragDropEffects.None)
          SetStatus("已取消拖动，收藏与队列保持不变。");
      } catch {
        SetStatus("拖动失败，收藏与队列保持不变。");
      } finally {
        ClearFavoriteDropCue();
        favoriteDragToken=null; favoriteDraggingIds=null; favoriteDeferredClick=false; dragInProgress=false; dragCandidate=null;
        // Temporary drag files are cleaned once the drag ends if the window locked or began
        // exiting during it.
        if(locked || exiting) dragTempFiles.Clean(true);
      }
    }
    internal string[] OrderedFavoriteGroups(IEnumerable<string> keys) {
      LoadGroupMetadata();
      string[] order=favoriteGroupOrder ?? new string[0];
      // Names absent from the saved order rank last; among those the empty (ungrouped) key sorts
      // after named ones, then culture order.
      int Rank(string name){int index=Array.IndexOf(order,name);return index<0 ? int.MaxValue : index;}
      return keys.Distinct().OrderBy(Rank).ThenBy(x=>x.Length==0).ThenBy(x=>x,StringComparer.CurrentCulture).ToArray();
    }
    internal async Task MoveFavoriteGroup(string source,string target,bool after) {
      LoadGroupMetadata();
      // A group missing from the saved order (a new user has none) moves within the order shown, so
      // the drop still lands; a name no header shows is refused. Ungrouped and identical moves are no-ops.
      string[] current=favoriteGroupOrder!=null && favoriteGroupOrder.Contains(source) && favoriteGroupOrder.Contains(target) ? favoriteGroupOrder : OrderedFavoriteGroups(SavedGroupNames().Concat(new[]{""}));
      if(source=="" || source==target) return;
      if(source==null || !current.Contains(source) || !current.Contains(target)) throw new ArgumentException("分组已变化，请重新拖动。");
      string[] next=current.Where(x=>x!=source).ToArray();
      // The index is taken after the source is removed, so for order A,B,C moving A after C gives
      // B,C then index 2, producing B,C,A.
      int index=Array.IndexOf(next,target)+(after ? 1 : 0);
      // The previous array is kept so a failed save restores exactly the order shown before the
      // drop.
      string[] previous=favoriteGroupOrder;
      next=next.Take(index).Concat(new[]{source}).Concat(next.Skip(index)).ToArray();
      favoriteGroupOrder=next;
      try {
        await SaveGroupMetadataAsync();
        // The order is already saved here; the view is rebuilt only while the window is ready,
        // unlocked and not exiting.
        if(!ready || locked || exiting) return;
        BuildFavoriteGroupManager();
        Refresh();
      } catch {
        // Restoring before rethrowing keeps memory and disk in agreement when the save fails;
        // callers report the message.
        favoriteGroupOrder=previous;
        throw;
      }
    }
    void FavoriteHeader_Down(object sender,MouseButtonEventArgs e) {
      if(filter!="收藏"||Keyboard.Modifiers!=ModifierKeys.None||locked||exiting||sending||groupWritePending||snippetWriting)return;
      favoriteHeaderCandidate=sender as ToggleButton; favoriteHeaderOrigin=e.GetPosition(HistoryList);
      favoriteHeaderCandidate?.Focus(); e.Handled=true;
    }
    bool FinishFavoriteHeaderClick(MouseButtonEventArgs e) {
      ToggleButton header=favoriteHeaderCandidate; favoriteHeaderCandidate=null;
      if(header==null) return false;
      Point release=e.GetPosition(header);
      // Folding toggles only when the button is released inside the header and no drag started, so
      // a drag never also folds the group.
      if(!dragInProgress && release.X>=0 && release.Y>=0 && release.X<header.ActualWidth && release.Y<header.ActualHeight)
        header.IsChecked=!(header.IsChecked ?? false);
      e.Handled=true;
      return true;
    }
    bool TryDragFavoriteGroup(MouseEventArgs e) {
      ToggleButton header=favoriteHeaderCandidate;
      if(header==null || e.LeftButton!=MouseButtonState.Pressed || dragInProgress) return false;
      Point point=e.GetPosition(HistoryList);
      if(Math.Abs(point.X-favoriteHeaderOrigin.X)<SystemParameters.MinimumHorizontalDragDistance &&
        Math.Abs(point.Y-favoriteHeaderOrigin.Y)<SystemParameters.MinimumVerticalDragDistance) return false;
      FavoriteListGroup group=header.Tag as FavoriteListGroup;
      // The candidate is cleared once movement passes the threshold, so the later mouse-up is not
      // taken as a click; blocked states still claim the gesture.
      favoriteHeaderCandidate=null; if(group==null || locked || exiting || sending || groupWritePending || snippetWriting) { return true; }
      try {
        favoriteGroupDragToken=Guid.NewGuid().ToString("N"); favoriteDraggingGroup=group.Key; dragInProgress=true;
        SetStatus("拖动分组 · 放到组名上半区插到前面，下半区插到后面 · Esc 取消");
        DataObject data=new DataObject(FavoriteGroupDragFormat,favoriteGroupDragToken);
        if(DragDrop.DoDragDrop(HistoryList,data,DragDropEffects.Move)==DragDropEffects.None)
          SetStatus("已取消分组拖动，内容与折叠状态保持不变。");
      } catch { SetStatus("分组拖动失败，原顺序保留。"); }
      finally { ClearFavoriteDropCue(); favoriteGroupDragToken=favoriteDraggingGroup=null; favoriteHeaderCandidate=null; dragInProgress=false; }
      e.Handled=true; return true;
    }
    bool CanDropFavoriteGroup(IDataObject data) {
      // Group drops require the favourites view, no pending writes and a token matching the one
      // set when this drag started.
      return filter=="收藏" && !locked && !exiting && !sending && !groupWritePending && !snippetWriting && favoriteGroupDragToken!=null &&
        data.GetDataPresent(FavoriteGroupDragFormat,false) && (data.GetData(FavoriteGroupDragFormat,false) as string)==favoriteGroupDragToken;
    }
    FavoriteDropTarget FavoriteGroupTarget(DragEventArgs e) {
      FavoriteDropTarget target=FavoriteTarget(e.OriginalSource as DependencyObject,element=>e.GetPosition(element));
      // Groups move as units; only headers give this gesture a stable insertion point.
      if(target==null || !(target.Element is ToggleButton) || !target.Header || target.Group==favoriteDraggingGroup) return null;
      target.Header=false; target.After=e.GetPosition(target.Element).Y>=target.Element.RenderSize.Height/2;
      return target;
    }
    bool FavoriteGroup_DragOver(DragEventArgs e) {
      if(!CanDropFavoriteGroup(e.Data)) return false;
      ScrollFavoriteDrag(e);
      // Returning true without an effect keeps the item-drop path from handling a group drag.
      if((e.AllowedEffects&DragDropEffects.Move)==0) return true;
      FavoriteDropTarget target=FavoriteGroupTarget(e);
      if(target!=null) { e.Effects=DragDropEffects.Move; ShowFavoriteDropCue(target); }
      return true;
    }
    async Task ApplyFavoriteGroupDrop(string source,string target,bool after) {
      try { await MoveFavoriteGroup(source,target,after); SetStatus("已保存分组顺序，组内内容顺序保持。"); }
      catch(Exception ex) { SetStatus(ex is ArgumentException || ex is InvalidOperationException ? ex.Message : "分组排序未保存，原顺序保留，请重试。"); }
    }
    async Task<bool> RunFavoriteGroupOrderProbe() {
      // Sets a known three-group order so the probe can check that dragging the first header onto
      // the next one produces the swapped order.
      favoriteGroupOrder=new[]{"先","后","续"};
      Point point=await PreviewHeaderCoordinate("drag"); Point target=await PreviewHeaderCoordinate("drop-first");
      await PreviewEvent.MoveAndWait(favoriteHeaderCandidate,point,"favorite-group-drag-move-ready",stage=>PreviewEvent.NextStamp());
      await PreviewEvent.DraggedClick(point,target,"favorite-group-drag-click-ready",stage=>PreviewEvent.NextStamp());
      await Settle();
      var before=await PreviewHeaderPosition("before");
      var after=await PreviewHeaderPosition("after");
      var drop=await PreviewHeaderPosition("drop-first");
      // A filter tab still switches after the drag, so its release swallowed no later click.
      bool SwitchFilter(string value) { Button tab=FilterPanel.Children.OfType<Button>().FirstOrDefault(x=>x.IsVisible && Equals(x.Tag,value)); tab?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); return tab!=null && filter==value; }
      return favoriteGroupOrder.SequenceEqual(new[]{"后","先","续"}) && SwitchFilter("历史") && SwitchFilter("收藏")
        && suppressMenuClickUntil==default(DateTime) && before!=null && after!=null && drop!=null && before.Collapsed==after.Collapsed && after.Collapsed!=drop.Collapsed;
    }
    /// <summary>
    /// Real pointer input for the header-drag probe. Routed events made in code carry neither a
    /// position nor a held button, and a group drag starts only from a held left button crossing the
    /// drag distance, so the cursor is moved and the button pressed through the system input queue.
    /// Each stage waits until WPF has taken the input in, and times out under the stage's name.
    /// </summary>
    internal static class PreviewEvent {
      [DllImport("user32.dll")] static extern bool SetCursorPos(int x,int y);
      [DllImport("user32.dll")] static extern void mouse_event(uint flags,int dx,int dy,uint data,UIntPtr extra);
      const uint Moved=1, LeftDown=2, LeftUp=4;
      static int lastStamp;
      // Each injected event carries a fresh stamp as its extra information.
      internal static int NextStamp() { return System.Threading.Interlocked.Increment(ref lastStamp); }
      static void Send(Point screen,uint flags,int extra) { SetCursorPos((int)Math.Round(screen.X),(int)Math.Round(screen.Y)); mouse_event(flags,0,0,0,(UIntPtr)(uint)extra); }
      static async Task Until(Func<bool> done,string stage) {
        for(int i=0;i<100;i++) { await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Input); if(done()) return; await Task.Delay(20); }
        throw new TimeoutException(stage);
      }
      internal static async Task MoveAndWait(UIElement element,Point screen,string stage,Func<string,int> stamp) {
        Send(screen,Moved,stamp(stage));
        await Until(()=>element==null ? Mouse.DirectlyOver!=null : element.IsMouseOver,stage);
      }
      // Press at one point, move there in steps as a hand would, release at the other; equal points make a click.
      internal static async Task DraggedClick(Point from,Point to,string stage,Func<string,int> stamp) {
        Send(from,LeftDown,stamp(stage));
        await Until(()=>Mouse.LeftButton==MouseButtonState.Pressed,stage);
        for(int step=1;step<=4;step++) { Send(new Point(from.X+(to.X-from.X)*step/4,from.Y+(to.Y-from.Y)*step/4),Moved,stamp(stage)); await Task.Delay(40); }
        Send(to,LeftUp,stamp(stage));
        await Until(()=>Mouse.LeftButton==MouseButtonState.Released,stage);
      }
    }
    internal sealed class PreviewHeaderState { internal string Group; internal bool Collapsed; internal Point Point; }
    // The dragged header as the group-order probe found it before its drag.
    PreviewHeaderState previewHeaderBefore;
    /// <summary>
    /// A favourites header on screen for the probe: "drag" is the second header, taken at its middle;
    /// "after" is the group found by "drag", wherever it is now; any other role is the first header,
    /// taken in its upper part, where a group dropped goes in front of it.
    /// </summary>
    PreviewHeaderState PreviewHeaderAt(string role) {
      ToggleButton[] headers=VisualElements(HistoryList).OfType<ToggleButton>().Where(x=>x.Tag is FavoriteListGroup && x.IsVisible).OrderBy(x=>x.TranslatePoint(new Point(),HistoryList).Y).ToArray();
      ToggleButton header=role=="after" ? headers.FirstOrDefault(x=>((FavoriteListGroup)x.Tag).Key==previewHeaderBefore?.Group) : headers.Skip(role=="drag" ? 1 : 0).FirstOrDefault();
      if(header==null) return null;
      FavoriteListGroup group=(FavoriteListGroup)header.Tag;
      return new PreviewHeaderState{Group=group.Key,Collapsed=!group.IsExpanded,Point=header.PointToScreen(new Point(header.ActualWidth/2,header.ActualHeight*(role=="drag" ? .5 : .25)))};
    }
    async Task<Point> PreviewHeaderCoordinate(string role) {
      // Every group in the probe's order gets a temporary favourite when it has none, so its header shows.
      foreach(string key in favoriteGroupOrder.Where(key=>!history.Items.Any(x=>x.Favorite && x.FavoriteGroup==key)).ToArray())
        history.Items.Add(new Clip{Text="分组排序验收 · "+key,Favorite=true,FavoriteGroup=key,Source="合成分组验收",Temporary=true});
      filter="收藏"; favoriteGroupFilter=null; Refresh(); FindScroll(HistoryList)?.ScrollToTop(); await Settle();
      PreviewHeaderState header=PreviewHeaderAt(role);
      if(header==null) throw new InvalidOperationException("分组标题未显示："+role);
      if(role=="drag") previewHeaderBefore=header;
      return header.Point;
    }
    /// <summary>
    /// Fold state for the probe: "before" is the dragged header before its drag, "after" the same
    /// group now; any other role is clicked for real first, so the result shows what a click did.
    /// </summary>
    async Task<PreviewHeaderState> PreviewHeaderPosition(string role) {
      if(role=="before") return previewHeaderBefore;
      PreviewHeaderState header=PreviewHeaderAt(role);
      if(header==null || role=="after") return header;
      await PreviewEvent.DraggedClick(header.Point,header.Point,"favorite-group-click-ready",stage=>PreviewEvent.NextStamp());
      await Settle();
      return PreviewHeaderAt(role);
    }
    bool CanOrganizeSelection() {
      Clip[] items=HistoryList.SelectedItems.Cast<Clip>().ToArray();
      HashSet<string> retained=new HashSet<string>(history.Items.Select(item=>item.Id));
      return items.Length!=0 && items.All(item=>retained.Contains(item.Id));
    }
    async void Favorite_Click(object sender,RoutedEventArgs e) { await ToggleSelectedOrganization(false); }
    async void Pin_Click(object sender,RoutedEventArgs e) { await ToggleSelectedOrganization(true); }
    /// <summary>
    /// Toggles the favourite or pin flag of the one selected record, the one the preview buttons and
    /// single-item menu entries name; several selected rows go through ToggleSelectedFavorites.
    /// </summary>
    async Task ToggleSelectedOrganization(bool pin) {
      if(HistoryList.SelectedItems.Count!=1 || !CanOrganizeSelection()) return;
      // Queue rows are copies; the record itself is the history item with the same id.
      await ToggleOrganization(pin,history.Items.First(x=>x.Id==selected.Id));
    }
    /// <summary>
    /// Groups the selection. One text record is grouped in its own draft's properties, beside its
    /// name and shortcut, so an open draft is reused; other selections get the group dialog, whose
    /// save also makes them favourites.
    /// </summary>
    void FavoriteGroup_Click(object sender,RoutedEventArgs e) {
      if(locked || exiting || groupWritePending || snippetWriting || !CanOrganizeSelection()) return;
      if(HistoryList.SelectedItems.Count==1 && filter!="队列" && DeveloperTools.IsText(selected)) { OpenEditorProperties()?.Group?.Focus(); return; }
      FavoriteGroupDialog state=new FavoriteGroupDialog{owner=this,ids=OrderedSelection().Select(x=>x.Id).Distinct().ToArray()};
      string[] current=history.Items.Where(state.IsTarget).Select(x=>x.FavoriteGroup ?? "").Distinct().ToArray();
      state.choices=new ComboBox{ItemsSource=SavedGroupNames(),Margin=new Thickness(0,0,0,10)}; NameControl(state.choices,"已有收藏分组");
      state.input=new TextBox{MaxLength=32,Text=current.Length==1 ? current[0] : ""}; NameControl(state.input,"收藏分组名称");
      state.status=ManagementLabel("选择已有分组或输入新名称，留空为未分组。保存后 "+state.ids.Length+" 项内容加入收藏，原文与快捷键保持不变。");
      state.status.Margin=new Thickness(0,10,0,0);
      StackPanel form=new StackPanel();
      form.Children.Add(ManagementLabel("已有分组")); form.Children.Add(state.choices);
      form.Children.Add(ManagementLabel("分组名称")); form.Children.Add(state.input); form.Children.Add(state.status);
      state.save=new Button{Content="保存分组",IsDefault=true}; state.cancel=new Button{Content="取消",IsCancel=true};
      WrapPanel actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
      actions.Children.Add(state.save); actions.Children.Add(state.cancel);
      // The buttons are docked and the form scrolls, so a long status never pushes them out of view.
      state.root=new DockPanel{Margin=new Thickness(20)}; DockPanel.SetDock(actions,Dock.Bottom); state.root.Children.Add(actions);
      state.root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
      state.dialog=ManagementDialog("收藏分组",460,330,state.root,420,280);
      state.choices.SelectionChanged+=state.Choices_SelectionChanged; state.status.SizeChanged+=state.Status_SizeChanged;
      state.save.Click+=state.Save_Click; state.cancel.Click+=state.Cancel_Click;
      state.dialog.Closed+=state.Dialog_Closed; state.dialog.Loaded+=state.Dialog_Loaded;
      if(!string.IsNullOrWhiteSpace(previewPath) && previewMode.Contains("groupsave"))
        state.dialog.Loaded+=new FavoriteGroupProbe{dialogState=state,probe=state.RunSaveProbe}.StartProbe;
      else if(!string.IsNullOrWhiteSpace(previewPath) && previewMode.Contains("groupdialog")) state.dialog.Loaded+=state.RunLayoutProbe;
      state.dialog.ShowDialog();
    }
    // The favourites organising menu: group the selection, or open the group manager.
    void FavoriteOrganize_Click(object sender,RoutedEventArgs e) {
      ContextMenu menu=new ContextMenu{PlacementTarget=FavoriteManageGroupsButton,Placement=PlacementMode.Bottom,Style=(Style)FindResource(typeof(ContextMenu))};
      MenuItem group=new MenuItem{Header="归入收藏分组…",IsEnabled=CanOrganizeSelection() && !groupWritePending};
      group.Click+=FavoriteGroup_Click; menu.Items.Add(group);
      MenuItem manage=new MenuItem{Header="管理分组…",IsEnabled=!locked && !exiting};
      manage.Click+=ManageSavedGroups; menu.Items.Add(manage);
      FavoriteManageGroupsButton.ContextMenu=menu; menu.IsOpen=true;
    }
    /// <summary>
    /// Lists the open group manager again in the current group order, keeping its selection, as
    /// its own render does after a change.
    /// </summary>
    void BuildFavoriteGroupManager() {
      ListBox list=groupManager==null ? null : VisualElements(groupManager).OfType<ListBox>().FirstOrDefault(x=>System.Windows.Automation.AutomationProperties.GetName(x)=="收藏分组列表");
      if(list==null) return;
      string chosen=(list.SelectedItem as FavoriteGroupOption)?.Value;
      list.ItemsSource=SavedGroupNames().Select(x=>new FavoriteGroupOption{Value=x,
        Name=x+"  ·  "+history.Items.Count(y=>y.FavoriteGroup==x && (y.Favorite || y.IsCodeSnippet))+" 项"}).ToArray();
      list.SelectedItem=list.Items.Cast<FavoriteGroupOption>().FirstOrDefault(x=>x.Value==chosen);
    }
    void UpdateFavoriteGroups() {
      updatingFavoriteGroups=true;
      try {
        List<FavoriteGroupOption> options=SavedGroupNames().Select(x=>new FavoriteGroupOption{Name="分组："+x,Value=x}).ToList();
        options.Insert(0,new FavoriteGroupOption{Name="全部收藏",Value=null});
        options.Insert(1,new FavoriteGroupOption{Name="未分组",Value=""});
        // An unknown filter value, such as a deleted group, falls back to "all favourites".
        FavoriteGroupOption current=options.FirstOrDefault(x=>x.Value==favoriteGroupFilter) ?? options[0];
        favoriteGroupFilter=current.Value;
        FavoriteGroupFilter.ItemsSource=options;
        FavoriteGroupFilter.SelectedItem=current;
        FavoriteGroupFilter.Visibility=filter=="收藏" && !InlineFilterOpen ? Visibility.Visible : Visibility.Collapsed;
        FavoriteManagementHost.Visibility=filter=="收藏" ? Visibility.Visible : Visibility.Collapsed;
      } finally {
        updatingFavoriteGroups=false;
      }
    }
    void FavoriteGroupFilter_Changed(object sender,SelectionChangedEventArgs e) {
      if(updatingFavoriteGroups || !ready) return;
      FavoriteGroupOption option=FavoriteGroupFilter.SelectedItem as FavoriteGroupOption;
      favoriteGroupFilter=option==null ? null : option.Value;
      Refresh();
    }
    internal static string NormalizeFavoriteGroup(string name) {
      string value=(name ?? "").Trim();
      // Names are trimmed first, so surrounding spaces don't count toward the 32-character limit;
      // null becomes the ungrouped key.
      if(value.Length>32 || value.Any(char.IsControl))
        throw new ArgumentException("分组名称最多32个字符，不能包含换行或控制字符。");
      return value;
    }
    internal IEnumerable FavoriteListSource(Clip[] items) {
      if(filter!="收藏") return items;
      // With search or a source/time filter active only groups that have matching items are shown;
      // otherwise saved empty groups and the ungrouped section appear too.
      bool narrowed=SearchBox.Text.Length>0 || sourceFilter!=null || timeFilter!=null;
      IEnumerable<string> keys=narrowed ? items.Select(x=>x.FavoriteGroup ?? "")
        : SavedGroupNames().Concat(new[]{""}).Concat(items.Select(x=>x.FavoriteGroup ?? ""));
      string[] groups=OrderedFavoriteGroups(keys.Where(x=>favoriteGroupFilter==null || x==favoriteGroupFilter));
      HashSet<string> collapsed=new HashSet<string>(preferences.CollapsedFavoriteGroups ?? new List<string>());
      foreach(string key in groups) {
        FavoriteListGroup group;
        if(!favoriteListGroups.TryGetValue(key,out group)) {
          group=new FavoriteListGroup{Key=key,Changed=FavoriteExpansionChanged};
          favoriteListGroups.Add(key,group);
        }
        // Searching expands every group so matches are never hidden by a saved fold.
        group.Reset(SearchBox.Text.Length>0 || !collapsed.Contains(key));
      }
      return new ListCollectionView((IList)FavoriteOrdering.Apply(items,FavoriteItemOrder())){GroupDescriptions={new FavoriteListGrouping(favoriteListGroups,groups)}};
    }
    internal bool FavoriteRowExpanded(Clip item) {
      if(filter!="收藏") return true;
      FavoriteListGroup group;
      // Items whose group has no section object are treated as expanded.
      return !favoriteListGroups.TryGetValue(item.FavoriteGroup ?? "",out group) || group.IsExpanded;
    }
    void FavoriteExpansionChanged(FavoriteListGroup group) {
      if(loadingView || !ready || locked || exiting) return;
      // Folds made while searching are not saved, because searching forces all groups open.
      if(SearchBox.Text.Length==0) {
        HashSet<string> collapsed=new HashSet<string>(preferences.CollapsedFavoriteGroups ?? new List<string>());
        if(group.IsExpanded) collapsed.Remove(group.Key);
        else collapsed.Add(group.Key);
        preferences.CollapsedFavoriteGroups=collapsed.OrderBy(x=>x).ToList();
      }
      InvalidateViewportKeys();
      if(!group.IsExpanded) {
        loadingView=true;
        try {
          // Selected rows in a folded group are deselected; loadingView suppresses re-entry from
          // those selection changes.
          foreach(Clip item in HistoryList.SelectedItems.Cast<Clip>().Where(x=>(x.FavoriteGroup ?? "")==group.Key).ToArray())
            HistoryList.SelectedItems.Remove(item);
          if(selected==null)
            HistoryList.SelectedItem=HistoryList.Items.Cast<Clip>().FirstOrDefault(FavoriteRowExpanded);
        } finally {
          loadingView=false;
        }
      }
      UpdateQuickHints();
      UpdateDetail(true);
      ApplyPreviewLayout();
    }
    internal void ExpandFavoriteGroup(Clip item) {
      if(filter!="收藏" || item==null) return;
      FavoriteListGroup group;
      if(favoriteListGroups.TryGetValue(item.FavoriteGroup ?? "",out group)) group.IsExpanded=true;
    }
    internal ListBoxItem HistoryRow(Clip item) {
      if(item==null) return null;
      ListBoxItem row=HistoryList.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
      if(row==null) {
        if(filter!="收藏") return null;
        // Grouped views can virtualise differently, so the visual tree is searched when the
        // generator has no container.
        row=VisualElements(HistoryList).OfType<ListBoxItem>().FirstOrDefault(x=>x.DataContext==(object)item);
      }
      return row;
    }
    static IEnumerable<ListBoxItem> HistoryContainers(DependencyObject root) {
      ListBoxItem row=root as ListBoxItem;
      if(row!=null) {
        yield return row;
      } else {
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
          foreach(ListBoxItem child in HistoryContainers(VisualTreeHelper.GetChild(root,i)))
            yield return child;
      }
    }
  }
}
