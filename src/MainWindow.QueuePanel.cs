/*
 * Manages the window's send queue: selected history records are added in the order the selection
 * setting names, the queue is bound to the external window the panel was called up from, and
 * entries are sent one at a time, advancing only after a successful paste. Reordering by buttons,
 * drag and drop and removal all refuse to run while the queue is armed or a send is in progress.
 * The same file keeps the number-key hints for visible rows and a settings dialog. It also holds
 * an OCR search-text save, plus a scripted UI self-check that writes PASS/FAIL lines and
 * screenshots next to previewPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelvoFen {
  public partial class MainWindow:Window {
    /// <summary>
    /// Runs scripted checks against the live window and returns whether all passed. On success the
    /// PASS lines go to checks.txt; on the first failure the catch writes the lines gathered so far
    /// plus a FAIL line with the exception, and returns false.
    /// </summary>
    async Task<bool> RunQualityUiChecks() {
      var checks=new List<string>();
      // A failed check throws, so no later step runs against a window already known to be wrong;
      // the name appears both in the list and in the exception.
      Action<bool,string> check=(ok,name)=>{ checks.Add((ok?"PASS ":"FAIL ")+name); if(!ok)throw new InvalidOperationException(name); };
      // Lays out, waits 400 ms and lays out again so that sizes and positions read afterwards
      // reflect the rendered state.
      Func<Task> settle=async()=>{ UpdateLayout(); await Task.Delay(400); UpdateLayout(); };
      try {
        // Starts from a known state: no hover handler, empty history and queue, category 全部, empty
        // search and a 500×760 window, so position checks are repeatable.
        HistoryList.PreviewMouseMove-=new MouseEventHandler(HistoryHover_Move); history.Items.Clear(); queue.Clear(); filter="全部"; SearchBox.Clear(); Width=500; Height=760;
        var text=new Clip { Text="正文保留，格式与草稿保护不变。",Alias="内容整理",Favorite=true };
        history.Items.Add(text); Refresh(); await settle();
        // Every category except 图片 must collapse the layout button, meaning it takes no space, not
        // merely hidden.
        foreach(var category in new[]{"全部","文字","文件","链接","收藏","队列"}) { filter=category; Refresh(); await settle(); check(ImageViewButton.Visibility==Visibility.Collapsed,category+"分类隐藏布局入口且不占位"); }
        filter="图片"; ImageView.SetCards(preferences,scene,false); Refresh(); await settle(); check(ImageViewButton.IsVisible,"图片分类显示布局入口");
        // Calling the click handler with null arguments builds the context menu that is then
        // inspected; it must offer exactly 列表 (checked) and 图片卡片.
        LayoutChoices_Click(null,null); var menu=ImageViewButton.ContextMenu;
        check(menu.Items.Count==2 && ((MenuItem)menu.Items[0]).Header.ToString()=="列表" && ((MenuItem)menu.Items[0]).IsChecked && ((MenuItem)menu.Items[1]).Header.ToString()=="图片卡片", "视图菜单仅含列表和图片卡片");
        menu.IsOpen=false;
        check(((string)CountText.ToolTip).Contains("原格式"),"条数说明明确完全内容去重并保留不同富文本格式");
        // Opens the favourite editor for the sample record; the draft is then found in
        // favoriteContentDrafts under the record's Id.
        filter="收藏"; Refresh(); HistoryList.SelectedItem=text; OpenFavoriteContentEditor(text); var editor=favoriteContentDrafts[text.Id]; EmbedFavoriteContent(editor); await settle();
        // Appends an unsaved edit and sets a long status so the check below can confirm that the
        // visible status is shortened and the full text moves to the tooltip.
        editor.Editor.AppendText("未保存修改"); editor.Status="已将当前结果加入队列 · 仅存内存，原记录保留"; UpdateFavoriteContentTools(); await settle();
        check(FavoriteContentStatus.Text=="有未保存修改" && ((string)FavoriteContentStatus.ToolTip).Contains("加入队列"),"编辑状态简短，操作详细反馈保留在悬停说明");
        // Positions are taken in window coordinates so that controls in different containers can
        // be compared.
        var left=FavoriteContentStatus.TranslatePoint(new Point(),this); var right=FavoriteContentCount.TranslatePoint(new Point(),this);
        // The status must start within 1 px of the status line's left edge, and the count must lie
        // past the status's right edge on the same row, within 3 px vertically.
        check(Math.Abs(left.X-FavoriteContentStatusLine.TranslatePoint(new Point(),this).X)<1,"保存状态与状态栏左侧对齐"); check(right.X>left.X+FavoriteContentStatus.ActualWidth && Math.Abs(right.Y-left.Y)<3,"字符数与状态同排且位于右侧");
        // The source record's text must be unchanged and the draft guard still dirty after the
        // status update.
        check(text.Text=="正文保留，格式与草稿保护不变。" && editor.Guard.Dirty(),"状态显示不修改原记录或清除草稿");
        CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"editor.png"));
        Width=740; await settle(); CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"narrow.png"));
        // The count's right edge, in window coordinates, must not exceed the window's width.
        check(FavoriteContentCount.TranslatePoint(new Point(FavoriteContentCount.ActualWidth,0),this).X<=ActualWidth,"窄窗口字符数位于可见范围");
        // Drops drafts and preview, then adds a synthetic 600×320 image record for the card
        // checks.
        ClearFavoriteContentDrafts(); previewOpen=previewPinned=false; filter="图片"; Width=500; history.Items.Add(new Clip { Kind="图片",Png=MasonryFixture(600,320,Colors.SteelBlue),Text="合成图片" });
        ImageView.SetCards(preferences,scene,true); Refresh(); await settle(); var grid=VisualElements(HistoryList).OfType<ImageMasonryPanel>().Single();
        // Only buttons whose Tag is a string are counted as card actions.
        check(grid.Slots[0].Height<=348,"图片卡片减少底部占用且保持比例高度限制"); var actions=VisualElements(HistoryRow(HistoryList.Items[0] as Clip)).OfType<Button>().Where(x=>x.Tag is string).ToArray();
        check(actions.Count(x=>new[]{"preview","copy","ocr","reference"}.Contains((string)x.Tag))==4,"紧凑操作区保留完整预览、复制、识别和参考图");
        var style=(Style)FindResource("ImageCardActionButton");
        // The card action style must have exactly two DataTriggers, and every action button must
        // be focusable.
        check(style.Triggers.OfType<DataTrigger>().Count()==2 && actions.All(x=>x.Focusable),"图片操作具备悬停与键盘聚焦显示规则且可键盘访问"); CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"cards.png"));
        File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks); return true;
      } catch(Exception ex) { File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks.Concat(new[]{"FAIL "+ex})); return false; }
    }
    /// <summary>
    /// Builds a one-line label for the bound window. A blank process becomes 未知应用, and CR, LF and
    /// tab in the title become spaces before trimming. For example, process "notepad" with title
    /// "\r\n" gives just "notepad"; a non-empty title is appended after " · ", truncated to 52.
    /// </summary>
    internal static string QueueTargetLabel(string process,string title) {
      process=string.IsNullOrWhiteSpace(process)?"未知应用":process;
      title=(title??"").Replace("\r"," ").Replace("\n"," ").Replace("\t"," ").Trim();
      return title.Length==0?process:process+" · "+Truncate(title,52);
    }
    /// <summary>
    /// Rebuilds the queue list's rows. Automatic height is 64 per entry plus 4, clamped to 72–180:
    /// 0 entries give 72, 2 give 132, and 3 give 196, which becomes 180. An empty queue drops a
    /// manual height.
    /// </summary>
    void UpdateQueueEntries() {
      if(queue.Items.Count==0)queueHeightCustomized=false;
      if(!queueHeightCustomized)QueueEntries.Height=Math.Max(72,Math.Min(180,queue.Items.Count*64+4));
      var selectedEntry=QueueEntries.SelectedItem as QueueEntryView;
      // Rows are numbered from 1; entries before Position are marked done, the one at Position is
      // next, and later ones are pending.
      var rows=queue.Items.Select((item,index)=>new QueueEntryView{Key=item.QueueKey,Title=item.Title,Label=(index+1)+" · "+(index<queue.Position?"已处理":index==queue.Position?"下一条":"待发送"),
        Editable=!queue.Armed&&!sending,CanMoveUp=index>0,CanMoveDown=index<queue.Items.Count-1}).ToArray();
      QueueEntries.ItemsSource=rows;
      // New row objects are built on every update, so the previous selection is found again by
      // Key.
      if(selectedEntry!=null)QueueEntries.SelectedItem=rows.FirstOrDefault(x=>x.Key==selectedEntry.Key);
    }
    /// <summary>
    /// Moving needs exactly one selected history row that is also in the queue, and the target
    /// index must stay in range. With 3 entries and the selection at index 2, moving down gives 3,
    /// which is refused.
    /// </summary>
    bool CanMoveQueueSelection(int direction) {
      if(sending||queue.Armed||HistoryList.SelectedItems.Count!=1||selected==null)return false;
      int source=queue.Items.IndexOf(selected); return source>=0&&source+direction>=0&&source+direction<queue.Items.Count;
    }
    void QueueEntryUp_Click(object sender,RoutedEventArgs e) { MoveQueueEntry(sender,-1); }
    void QueueEntryDown_Click(object sender,RoutedEventArgs e) { MoveQueueEntry(sender,1); }
    /// <summary>
    /// Finds the row's entry by QueueKey; if MoveTo declines, nothing is redrawn and no status is
    /// shown.
    /// </summary>
    void MoveQueueEntry(object sender,int direction) {
      if(sending||queue.Armed)return;
      var row=((Button)sender).DataContext as QueueEntryView; if(row==null)return;
      int index=queue.Items.FindIndex(x=>x.QueueKey==row.Key); if(!queue.MoveTo(index,index+direction))return;
      // When the queue filter is showing, the history list itself lists the queue and needs a full
      // Refresh; otherwise only the queue panel is redrawn.
      if(filter=="队列")Refresh(); else UpdateQueue(); SetStatus("队列顺序已调整，进度重置为第一条；尚未发送",false);
    }
    void QueueUp_Click(object sender,RoutedEventArgs e) { MoveQueueSelection(-1); }
    void QueueDown_Click(object sender,RoutedEventArgs e) { MoveQueueSelection(1); }
    void MoveQueueSelection(int direction) {
      if(!CanMoveQueueSelection(direction))return;
      var item=selected; int index=queue.Items.IndexOf(item); if(!queue.MoveTo(index,index+direction))return;
      if(filter=="队列")Refresh(); else UpdateQueue();
      // Reselects and scrolls to the moved record after the redraw so it stays in view.
      HistoryList.SelectedItem=item; HistoryList.ScrollIntoView(item);
      SetStatus("队列顺序已调整，进度重置为第一条；尚未发送",false);
    }
    /// <summary>
    /// When the queue filter is active, the selection comes from the queue itself, so adding is
    /// refused.
    /// </summary>
    void QueueAdd_Click(object sender,RoutedEventArgs e) {
      if(locked||exiting||sending)return;
      if(filter=="队列") { SetStatus("当前已是队列，历史与现有顺序保持不变。",false); return; }
      // The queue takes the selection in the order the setting names (click or list order);
      // adding stops at the 1,000-item limit.
      var items=OrderedSelection();
      if(items.Length==0) { SetStatus("请先选择要加入队列的内容。",false); return; }
      // TakeWhile stops at the first Add that returns false, so later items are not tried. For
      // example, with 5 selected and room for 3, the status reports 3 / 5.
      int added=items.TakeWhile(queue.Add).Count(); UpdateQueue();
      SetStatus(added==items.Length?"已加入队列 "+added+" 项 · 现有顺序保留":"队列已达 1,000 项，已加入 "+added+" / "+items.Length+" 项。",false);
    }
    /// <summary>
    /// One button for the whole round: bind the window the panel was called up from, then send
    /// the next entry, and start over once the round has ended. Binding never sends.
    /// </summary>
    async void QueueStart_Click(object sender,RoutedEventArgs e) {
      // Nothing happens with an empty queue or while locked, exiting or sending.
      if(locked||exiting||sending||queue.Items.Count==0)return;
      // A null Current means the round has ended; the click only restarts at the first entry and
      // sends nothing.
      if(queue.Current==null) { queue.Restart(); UpdateQueue(); SetStatus("队列已回到第一条，尚未发送；绑定目标后继续。",false); return; }
      // Once armed, the same button sends the next entry from the panel.
      if(queue.Armed) { await QueueSend(true); return; }
      // Binding needs the last target to still be a valid external window whose process id matches
      // the one recorded with it, and Bind must accept it; otherwise the user is told how to call
      // up the panel from the target.
      if(!ValidExternal(lastTarget)||Native.Pid(lastTarget)!=lastTargetPid||!queue.Bind(lastTarget,lastTargetPid)) { SetStatus("先在目标输入框按 "+activeShowShortcut+" 唤出面板，再绑定队列。",false); return; }
      UpdateQueue(); SetStatus("队列已绑定 "+QueueTargetLabel(Native.ProcessName(lastTarget),Native.WindowTitle(lastTarget,lastTargetPid))+" · 在目标中按 "+activeQueueShortcut+" 发送下一条",false);
    }
    void QueueStop_Click(object sender,RoutedEventArgs e) {
      // Only an armed, idle queue can be stopped.
      if(sending||!queue.Armed)return;
      queue.Disarm(); UpdateQueue(); SetStatus("队列已停止，进度保留；重新绑定目标后可继续。",false);
    }
    void QueueBack_Click(object sender,RoutedEventArgs e) {
      // Back is refused at the first entry.
      if(sending||queue.Position==0)return;
      queue.Back(); UpdateQueue(); SetStatus("已回到上一条，仍需手动发送",false);
    }
    void QueueSkip_Click(object sender,RoutedEventArgs e) {
      // Skipping advances without pasting; if that passes the last entry, Current becomes null and
      // the status says the round is over.
      if(sending||queue.Current==null)return;
      queue.Advance(); UpdateQueue(); SetStatus(queue.Current==null?"已略过，本轮已结束":"已略过当前条目，未发送粘贴",false);
    }
    /// <summary>
    /// Sends the current entry to the bound window and advances only after it was pasted. From the
    /// queue hotkey that window must already be in front; from the panel it is brought forward. A
    /// failed send pauses the queue with its reason and keeps the position.
    /// </summary>
    async Task QueueSend(bool fromPanel) {
      if(locked||exiting||sending)return;
      if(queue.Current==null) { SetStatus(queue.Items.Count==0?"队列为空 · 选中内容后按 Ctrl+Q 加入队列":"本轮队列已结束，请在面板中重新开始。",false); return; }
      if(!queue.Armed) { SetStatus("队列尚未绑定目标：在目标输入框按 "+activeShowShortcut+" 唤出面板，点“开始队列”绑定。",false); return; }
      var foreground=Native.GetForegroundWindow();
      // From the hotkey, the foreground window and its process id must match the binding; from the
      // panel this check is skipped because the send brings the target forward.
      if(!fromPanel&&!queue.CanSend(foreground,Native.Pid(foreground))) { SetStatus("当前窗口不是队列绑定的目标，未发送；请回到原输入框或重新绑定。",false); return; }
      var item=queue.Current;
      // The failure callback pauses the queue with Send's reason; the position is not advanced and
      // only the view is redrawn.
      if(!await Send(item,DefaultPlain(item),queue.Target,queue.TargetProcess,fromPanel,null,reason=>queue.Pause(reason))) { UpdateQueue(); return; }
      // The queue advances only after Send reports success.
      queue.Advance(); UpdateQueue();
      if(queue.Current==null)SetStatus("队列本轮已全部发送 · 请在目标应用确认结果",true);
    }
    /// <summary>
    /// Drops queued entries whose source records have left the history; the queue view is redrawn
    /// only when something went.
    /// </summary>
    void RemoveStaleQueue() {
      // Counts entries before pruning so that a redraw happens only when entries were removed.
      int before=queue.Items.Count; queue.PruneMissingSources(history.Items);
      if(queue.Items.Count!=before)UpdateQueue();
    }
    // Data format of a queue row being dragged to a new position; only drags that started here carry it.
    const string QueueDragFormat="BelvoFen.QueueEntry";
    /// <summary>
    /// Key of the row whose grip was pressed; null when no drag is pending. It is cleared when the
    /// button is released and after each drag ends.
    /// </summary>
    string draggingQueueKey;
    /// <summary>
    /// Press point in QueueEntries coordinates, used for the drag threshold.
    /// </summary>
    Point dragOrigin;
    // Set by a manual resize of the queue list; the automatic height returns once the queue empties.
    bool queueHeightCustomized;
    /// <summary>
    /// Records the pressed row and position; nothing is recorded while the queue is armed or
    /// sending.
    /// </summary>
    void QueueGrip_Down(object sender,MouseButtonEventArgs e) {
      if(queue.Armed||sending)return;
      var row=((FrameworkElement)sender).DataContext as QueueEntryView;
      draggingQueueKey=row==null?null:row.Key; dragOrigin=e.GetPosition(QueueEntries);
    }
    void QueueGrip_Move(object sender,MouseEventArgs e) {
      // A move without the left button abandons the pending drag.
      if(e.LeftButton!=MouseButtonState.Pressed) { draggingQueueKey=null; return; }
      if(draggingQueueKey==null||queue.Armed||sending)return;
      var current=e.GetPosition(QueueEntries);
      // A drag starts only once the pointer passes the system minimum distance on either axis.
      if(Math.Abs(current.X-dragOrigin.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(current.Y-dragOrigin.Y)<SystemParameters.MinimumVerticalDragDistance)return;
      string key=draggingQueueKey;
      // DoDragDrop returns only after the drag ends, so the finally clears the key; a later drop
      // cannot match a stale key.
      try { DragDrop.DoDragDrop((DependencyObject)sender,new DataObject(QueueDragFormat,key),DragDropEffects.Move); }
      finally { draggingQueueKey=null; }
    }
    /// <summary>
    /// Shows a move effect only for a drag this window started, carrying the queue format, while
    /// the queue is editable.
    /// </summary>
    void QueueRow_DragOver(object sender,DragEventArgs e) { e.Effects=!queue.Armed&&!sending&&draggingQueueKey!=null&&e.Data.GetDataPresent(QueueDragFormat)?DragDropEffects.Move:DragDropEffects.None; e.Handled=true; }
    void QueueRow_Drop(object sender,DragEventArgs e) {
      e.Handled=true;
      if(queue.Armed||sending||draggingQueueKey==null||!e.Data.GetDataPresent(QueueDragFormat))return;
      var target=((FrameworkElement)sender).DataContext as QueueEntryView; if(target==null)return;
      // The carried key must equal the key being dragged; other data in the same format is
      // ignored.
      var dropped=e.Data.GetData(QueueDragFormat) as string; if(dropped!=draggingQueueKey)return;
      // The dragged entry moves to the index of the row it was dropped on.
      int source=queue.Items.FindIndex(x=>x.QueueKey==dropped), destination=queue.Items.FindIndex(x=>x.QueueKey==target.Key);
      if(!queue.MoveTo(source,destination))return;
      if(filter=="队列")Refresh(); else UpdateQueue();
      // Reselects the dropped entry by key in the rebuilt rows and scrolls it into view.
      QueueEntries.SelectedItem=QueueEntries.Items.Cast<QueueEntryView>().FirstOrDefault(x=>x.Key==dropped); QueueEntries.ScrollIntoView(QueueEntries.SelectedItem);
      SetStatus("已调整队列顺序，进度重置为第一条；尚未发送",false);
    }
    void QueueResize_DragDelta(object sender,System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
      // Marks the height as user-set so UpdateQueueEntries stops resizing it until the queue
      // empties.
      queueHeightCustomized=true;
      // Subtracting the change makes an upward drag grow the list. The height is clamped between
      // 72 and the window height minus 370, never below 72. A 760 px window allows up to 390.
      QueueEntries.Height=Math.Max(72,Math.Min(Math.Max(72,ActualHeight-370),QueueEntries.ActualHeight-e.VerticalChange));
    }
    void QueueEntryRemove_Click(object sender,RoutedEventArgs e) {
      if(sending||queue.Armed)return;
      var row=((Button)sender).DataContext as QueueEntryView; if(row==null)return;
      // Refreshes the history list as well when it is showing the queue.
      queue.RemoveEntry(row.Key); UpdateQueue(); if(filter=="队列")Refresh();
    }
    /// <summary>
    /// Wires the events that keep viewportKeys, the rows numbered for quick keys, current. Any
    /// change marks them pending and restarts viewportTimer; the keys are reassigned only when the
    /// timer ticks, after the view has been still for one interval.
    /// </summary>
    void InitializeViewportKeys() {
      viewportTimer.Tick+=(s,e)=>{ viewportTimer.Stop(); observedViewport=VisibleQuickItems(); viewportKeys=observedViewport; viewportPending=false; UpdateQuickHints(); };
      // Reacts only to the list's own scroll viewer, and only to vertical or viewport-height
      // changes, so nested scrollers and horizontal scrolling are ignored.
      HistoryList.AddHandler(ScrollViewer.ScrollChangedEvent,new ScrollChangedEventHandler((s,e)=>{ if(e.OriginalSource==FindScroll(HistoryList)&&(e.VerticalChange!=0||e.ViewportHeightChange!=0))InvalidateViewportKeys(); }));
      // Catches changes in the visible rows that come without a scroll event by comparing them
      // with the last observed set.
      HistoryList.LayoutUpdated+=(s,e)=>{ var visible=VisibleQuickItems(); if(!visible.SequenceEqual(observedViewport)){observedViewport=visible;InvalidateViewportKeys();} };
      // Hiding the window ends text composition, cancels a direct number paste and empties the
      // keys, which stay pending until the window is shown again.
      IsVisibleChanged+=(s,e)=>{ if(IsVisible)InvalidateViewportKeys(); else { listTextComposing=false; CancelDirectNumberPaste(); viewportTimer.Stop(); viewportPending=true; viewportKeys=new Clip[0]; } };
      // Composition is cancelled only when focus has left the list and all of its children.
      HistoryList.LostKeyboardFocus+=(s,e)=>{ if(!HistoryList.IsKeyboardFocusWithin){listTextComposing=false;CancelDirectNumberPaste();}UpdateQuickHints(); };
      HistoryList.GotKeyboardFocus+=(s,e)=>UpdateQuickHints();
      TextCompositionManager.AddPreviewTextInputStartHandler(HistoryList,HistoryList_CompositionPending);
      TextCompositionManager.AddPreviewTextInputUpdateHandler(HistoryList,HistoryList_CompositionPending);
      HistoryList.PreviewTextInput+=HistoryList_SearchTextInput;
      Deactivated+=(s,e)=>{ listTextComposing=false; CancelDirectNumberPaste(); };
      Closed+=(s,e)=>viewportTimer.Stop();
    }
    /// <summary>
    /// Depth-first search that returns the first ScrollContentPresenter found under root, or null.
    /// </summary>
    static ScrollContentPresenter FindViewport(DependencyObject root) {
      if(root is ScrollContentPresenter)return (ScrollContentPresenter)root;
      for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++) { var found=FindViewport(VisualTreeHelper.GetChild(root,i)); if(found!=null)return found; }
      return null;
    }
    /// <summary>
    /// Returns up to nine rows, in realized order, that are expanded per FavoriteRowExpanded and
    /// lie fully inside the viewport vertically, with a half-pixel tolerance, and overlap it
    /// horizontally. A row with its top at −0.3 counts; one at −1 does not.
    /// </summary>
    Clip[] VisibleQuickItems() {
      if(!HistoryList.IsVisible)return new Clip[0];
      var scroll=FindScroll(HistoryList);
      var viewport=scroll==null?null:FindViewport(scroll);
      if(viewport==null || viewport.ActualHeight<=0)return new Clip[0];
      var rows=new List<Clip>();
      foreach(var row in RealizedHistoryRows()) {
        var item=(Clip)row.DataContext;
        if(FavoriteRowExpanded(item) && row.IsVisible) {
          Rect visible=row.TransformToAncestor(viewport).TransformBounds(new Rect(new Point(),row.RenderSize));
          if(visible.Height>0 && visible.Top>=-.5 && visible.Bottom<=viewport.ActualHeight+.5 && visible.Right>0 && visible.Left<viewport.ActualWidth) rows.Add(item);
        }
        // The count is checked after every row, so at most nine rows are collected.
        if(rows.Count==9)break;
      }
      return rows.ToArray();
    }
    /// <summary>
    /// Restarting the timer delays reassignment until changes stop; the hints are redrawn right
    /// away without keys.
    /// </summary>
    void InvalidateViewportKeys() { viewportPending=true;viewportTimer.Stop();viewportTimer.Start();UpdateQuickHints(); }
    /// <summary>
    /// While keys are pending, no row counts as visible; otherwise rows no longer in the list are
    /// dropped before the lookup.
    /// </summary>
    Clip[] ViewportTargets(int number,bool favorite) { IEnumerable<Clip> visible=viewportPending?new Clip[0]:viewportKeys.Where(x=>HistoryList.Items.Contains(x)); return QuickLookup.Targets(visible,history.Items,number,favorite); }
    /// <summary>
    /// Builds a modal settings dialog. Save edits a copy of the preferences made by an
    /// encode/decode round trip, so a failed save leaves the live preferences untouched.
    /// </summary>
    void WorkflowSettings() {
      var panel=new StackPanel{Margin=new Thickness(22)};
      var fuzzy=new CheckBox{Content="无精确结果时显示近似匹配",IsChecked=preferences.FuzzyFallback,Margin=new Thickness(0,0,0,16),Style=(Style)FindResource("ThemedCheckBox")}; panel.Children.Add(fuzzy);
      var sort=new CheckBox{Content="按使用次数排列（不改变队列顺序）",IsChecked=preferences.SortByUse,Margin=new Thickness(0,0,0,16),Style=(Style)FindResource("ThemedCheckBox")}; panel.Children.Add(sort);
      panel.Children.Add(new TextBlock{Text="弹出位置",Margin=new Thickness(0,0,0,8)});
      var placement=new ComboBox{ItemsSource=new[]{"鼠标附近","当前窗口中央","记住位置"},SelectedItem=preferences.PopupPlacement??"鼠标附近"}; panel.Children.Add(placement);
      var autoAvoid=new CheckBox{Content="自动避让输入框",IsChecked=preferences.AutoAvoidInput!=false,Margin=new Thickness(0,12,0,0),Style=(Style)FindResource("ThemedCheckBox"),
        ToolTip="关闭后固定在记住的位置；拖动主窗口可重新指定位置。"}; panel.Children.Add(autoAvoid);
      // The placement choice is enabled only while auto-avoid is on; turning auto-avoid off forces
      // 记住位置.
      placement.IsEnabled=autoAvoid.IsChecked==true;
      autoAvoid.Click+=(s,e)=>{ placement.IsEnabled=autoAvoid.IsChecked==true; if(!placement.IsEnabled)placement.SelectedItem="记住位置"; };
      var status=new TextBlock{Text="近似匹配仅在没有精确结果时出现；次数表示已发送操作。数字选取与固定收藏快捷键统一在“设置 → 快捷键”配置。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,18,0,18)}; panel.Children.Add(status);
      var buttons=new WrapPanel(); var save=new Button{Content="保存",IsDefault=true}; var cancel=new Button{Content="取消",IsCancel=true}; buttons.Children.Add(save); buttons.Children.Add(cancel); panel.Children.Add(buttons);
      // closed records whether the dialog closed while a save was awaited, so the save does not
      // refresh or close it again.
      var dialog=Dialog("搜索与位置",540,420,panel,420,320); cancel.Click+=(s,e)=>dialog.Close(); bool closed=false; dialog.Closed+=(s,e)=>closed=true;
      // The button is disabled during the save so that only one save runs at a time, and the
      // finally turns it back on.
      save.Click+=async(s,e)=> { if(locked||exiting)return; save.IsEnabled=false; var candidate=Codec.Decode<Preferences>(Codec.Encode(preferences));
        candidate.FuzzyFallback=fuzzy.IsChecked==true; candidate.SortByUse=sort.IsChecked==true; candidate.PopupPlacement=placement.SelectedItem as string;
        ConfigurePopupAvoidance(candidate,autoAvoid.IsChecked==true);
        // In preview mode nothing is written to the vault; after a save succeeds, only these three
        // fields and the avoidance settings are copied to the live preferences.
        try { if(preview||await vault.SavePreferences(candidate)) { preferences.FuzzyFallback=candidate.FuzzyFallback; preferences.SortByUse=candidate.SortByUse; preferences.PopupPlacement=candidate.PopupPlacement; ConfigurePopupAvoidance(preferences,autoAvoid.IsChecked==true); if(!closed&&!locked&&!exiting){Refresh();dialog.Close();} } else status.Text="保存失败，原设置保留。"; }
        finally { save.IsEnabled=true; } };
      RenderFeatureDialog(dialog,null,null); dialog.ShowDialog();
    }
    // One metadata save at a time (OCR search text, favourite name and slot); other writers wait.
    bool workflowSaving;
    /// <summary>
    /// Saves OCR text as the image's search text. Checks run in order: state guards, a
    /// 100,000-character cap, then the sensitivity check, before any copy is made.
    /// </summary>
    async Task SaveOcrSearch(Clip item,string text,TextBlock status) {
      if(locked||exiting||workflowSaving||!history.Items.Contains(item))return;
      if(text.Length>100000) { status.Text="搜索文字超过 10 万字，请缩短后保存。"; return; }
      if(Privacy.Sensitive(text,preferences)) { status.Text="识别文字可能含敏感信息，未保存为图片搜索文字。"; return; }
      workflowSaving=true;
      try {
        // The size limit is checked on the updated copy, because the search text adds to the
        // stored bytes.
        var updated=Codec.Decode<Clip>(Codec.Encode(item)); updated.Temporary=item.Temporary; updated.OcrSearchText=text;
        if(updated.Bytes>History.MaxItemBytes) { status.Text="保存搜索文字后超过单条容量限制，未保存。"; return; }
        if(!preview&&!await vault.SaveResult(updated)) { status.Text="搜索文字保存失败，原记录保持不变。"; return; }
        // The record may have left the history while the save was awaited; it is then not updated
        // in memory.
        if(!history.Items.Contains(item))return;
        // SyncMetadata brings the queued copy of the record in line with the new search text.
        item.OcrSearchText=text; queue.SyncMetadata(item);
        if(!locked&&!exiting) { Refresh(); status.Text=string.IsNullOrEmpty(text)?"已移除图片搜索文字。":"已确认保留为图片搜索文字 · "+(item.Temporary?"仅在内存中":"随原图加密保存"); }
      } finally { workflowSaving=false; }
    }
    /// <summary>
    /// Orders the selected records by click order or list order, according to QueueClickOrder.
    /// </summary>
    Clip[] OrderedSelection() {
      return selectionOrder.Ordered(HistoryList.Items.Cast<Clip>(),HistoryList.SelectedItems.Cast<Clip>(),preferences.QueueClickOrder);
    }
    /// <summary>
    /// Recomputes the per-row hints and sizes the hint column. Global numbers are used only when
    /// nine keys are registered and the foreground window is external.
    /// </summary>
    void UpdateQuickHints() {
      SyncGlobalNumberKeys(false);
      bool globalNumbers=globalNumberIds.Count==9 && ValidExternal(Native.GetForegroundWindow());
      string group=globalNumbers?globalNumberGroup:QuickLookup.Group(preferences.ResultModifiers,"Ctrl");
      double width;
      // The width follows the label length: "Ctrl" (4 characters) gives 68, "Ctrl+Alt" (8) gives
      // 105, and more than 12 gives 140.
      width=group.Length>12 ? 140 : group.Length>4 ? 105 : 68;
      // Resources are written only when their values change, so an unchanged value does not
      // replace its entry.
      if(!width.Equals(Resources["QuickHintWidth"])) Resources["QuickHintWidth"]=width;
      var margin=new Thickness(0,2,width+8,2);
      if(!margin.Equals(Resources["RowTrailingMargin"])) Resources["RowTrailingMargin"]=margin;
      // Selected rows reserve 72 px more on the right than other rows.
      var selectedMargin=new Thickness(0,2,width+80,2);
      if(!selectedMargin.Equals(Resources["RowTrailingSelectedMargin"])) Resources["RowTrailingSelectedMargin"]=selectedMargin;
      var column=new GridLength(width+8);
      if(!column.Equals(Resources["QuickHintColumn"])) Resources["QuickHintColumn"]=column;
      ApproximateNotice.Visibility=approximateResults?Visibility.Visible:Visibility.Collapsed;
      var rows=HistoryList.Items.Cast<Clip>().ToArray();
      var selection=OrderedSelection();
      QuickScope.Content="范围："+filter+" ×";
      // The scope chip shows only for filters that are not primary categories, the scene filter or
      // the queue.
      QuickScope.Visibility=!AutoCategories.PrimaryFilters.Contains(filter)&&filter!=AutoCategories.SceneFilter(scene)&&filter!="队列"?Visibility.Visible:Visibility.Collapsed;
      // Direct number-paste hints drop the modifier prefix; they need the preference, and focus
      // either in the search box while browsing or in the list but not in a numeric-paste editor
      // or preview text.
      bool altHints=!globalNumbers && preferences.DirectNumberPaste &&
        (PickerBrowsing && SearchBox.IsKeyboardFocusWithin || HistoryList.IsKeyboardFocusWithin && !NumericPasteEditor(Keyboard.FocusedElement) && !IsPreviewTextFocus(Keyboard.FocusedElement));
      for(int i=0;i<rows.Length;i++) {
        // While keys are pending every row gets −1, so no number hint is shown.
        int key=viewportPending?-1:Array.IndexOf(viewportKeys,rows[i]);
        int order=Array.IndexOf(selection,rows[i]);
        // Queue-order hints appear only when more than one row is selected; the second selected
        // row shows 入队 2.
        rows[i].QueueOrderHint=selection.Length>1&&order>=0?"入队 "+(order+1):"";
        // A row at viewportKeys[0] shows "Ctrl+1" with group Ctrl, or just "1" with direct
        // number-paste hints.
        rows[i].QuickHint=key>=0?(altHints?"":group+"+")+(key+1).ToString():"";
      }
      SelectionOrderButton.Visibility=selection.Length>1?Visibility.Visible:Visibility.Collapsed;
      SelectionOrderButton.Content="入队顺序："+(preferences.QueueClickOrder?"选择顺序":"列表顺序")+" ⇄";
    }
  }
}
