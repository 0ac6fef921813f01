/*
 * Runs a self-check of favourite grouping and ordering, then supplies the lazily loaded favourite
 * order and the ordered favourites list that the view draws from. The probe seeds four synthetic
 * favourites in two groups. It first checks the pure FavoriteOrdering rules, then drives real
 * moves through MoveFavoriteItems with the private preview flag cleared by reflection. It forces
 * save failures by putting directories where temporary files would go, then checks in-memory
 * state, encrypted reloads, drafts, notes, routed drag-and-drop and the batch group dialog. Each
 * check logs a PASS or FAIL line, and the first failure aborts the run, writes the log and shuts
 * the application down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices; using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace BelvoFen {
public partial class MainWindow : Window{
  /// <summary>
  /// Returns true only when every check passes; a failing check throws, and the catch below turns
  /// that into a checks log, closes the window and exits with code 1.
  /// </summary>
  private async Task<bool> RunFavoriteManagementProbe(){
    // A failing check both records its FAIL line and throws, so no later check runs and the log
    // ends at the first failure.
    var checks=new List<string>();Action<bool,string> check=delegate(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);if(!ok)throw new InvalidOperationException(name);};
    // setPreview writes the private field by reflection, and each save block restores wasPreview
    // in its own finally so a throwing move cannot leave the flag cleared; the null-conditional
    // makes a missing field a silent no-op.
    var wasPreview=preview;Action<bool> setPreview=delegate(bool value){typeof(MainWindow).GetField("preview",BindingFlags.Instance|BindingFlags.NonPublic)?.SetValue(this,value);};
    // Clearing favoriteItemOrder and favoriteOrderReadFailed makes the next FavoriteItemOrder call
    // read the vault again instead of reusing a cached or failed state.
    try{history.Items.Clear();queue.Clear();favoriteItemOrder=null;favoriteOrderReadFailed=false;filter="收藏";favoriteGroupFilter=null;previewOpen=true;
      // Created times rise from a to d, and only a carries a slot and pin, so the later move check
      // can tell whether that metadata survived.
      Clip a=new Clip{Text="收藏 A",Alias="A",Favorite=true,FavoriteGroup="甲",FavoriteSlot=2,Pinned=true,Source="合成管理",Created=DateTime.UtcNow.AddMinutes(-5)};
      Clip b=new Clip{Text="收藏 B",Alias="B",Favorite=true,FavoriteGroup="甲",Source="合成管理",Created=DateTime.UtcNow.AddMinutes(-4)};
      Clip c=new Clip{Text="收藏 C",Alias="C",Favorite=true,FavoriteGroup="乙",Source="合成管理",Created=DateTime.UtcNow.AddMinutes(-3)};
      Clip d=new Clip{Text="收藏 D",Alias="D",Favorite=true,FavoriteGroup="乙",Source="合成管理",Created=DateTime.UtcNow.AddMinutes(-2)};
      history.Items.AddRange(new[]{a,b,c,d});Refresh();UpdateFavoriteSelectionTools();
      // With an empty order list, Apply leaves the source sequence unchanged.
      check(FavoriteOrdering.Apply(new[]{a,b,c,d},new string[0]).SequenceEqual(new[]{a,b,c,d}),"Old records without an order file keep their existing order");
      // Moving b before anchor a inside 甲 turns a,b,c,d into b,a,c,d; c and d keep their places.
      check(FavoriteOrdering.Move(new[]{a,b,c,d},new[]{b.Id},"甲",a.Id,false).SequenceEqual(new[]{b.Id,a.Id,c.Id,d.Id}),"Within-group move before target changes only the selected item");
      // Selecting a and b and dropping them after c yields c,a,b,d: the block keeps a ahead of b
      // even though it comes from another group.
      check(FavoriteOrdering.Move(new[]{a,b,c,d},new[]{a.Id,b.Id},"乙",c.Id,true).SequenceEqual(new[]{c.Id,a.Id,b.Id,d.Id}),"Block move keeps selected relative order across groups");
      check(FavoriteOrdering.Move(new[]{a,b,c,d},new[]{a.Id},"甲",a.Id,false).SequenceEqual(new[]{a.Id,b.Id,c.Id,d.Id}),"Dropping an item onto itself is a no-op");
      var hidden=new Clip{Text="隐藏",Alias="隐藏",Favorite=true,FavoriteGroup="甲",Source="合成管理"};
      // hidden sits between b and c in the full sequence; placing b after hidden gives
      // a,hidden,b,c,d, so items not shown still anchor positions.
      check(FavoriteOrdering.Move(new[]{a,b,hidden,c,d},new[]{b.Id},"甲",hidden.Id,true).SequenceEqual(new[]{a.Id,hidden.Id,b.Id,c.Id,d.Id}),"Hidden items retain their relative order in the full source sequence");
      HistoryList.SelectedItems.Clear();HistoryList.SelectedItems.Add(a);HistoryList.SelectedItems.Add(b);UpdateFavoriteSelectionTools();
      check(FavoriteBatchGroupButton.Visibility==Visibility.Visible,"Batch group entry appears for multiple selected favorites");
      // The callback is queued before the click, and batchOpened is read right after the click
      // returns, so the check passes only if the dispatcher ran the callback while the dialog was
      // open.
      bool batchOpened=false;Dispatcher.BeginInvoke(DispatcherPriority.Loaded,(Action)delegate{
        var dialog=OwnedWindows.Cast<Window>().FirstOrDefault(delegate(Window x){return x.IsVisible&&x.Title=="收藏分组";});
        batchOpened=dialog!=null;dialog?.Close();
      });
      FavoriteBatchGroupButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      check(batchOpened,"Batch group entry opens the existing group dialog");
      // The vault's private root is read by reflection to build the record, temporary and order
      // file paths used below.
      string vaultRoot=(string)typeof(Vault).GetField("root",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(vault);
      check(queue.Add(a),"Selected favorite can still be added to the existing queue");
      // The last queued entry and its text are kept so the queue can later be shown to hold a
      // content snapshot rather than follow the moved record.
      Clip queueBefore=queue.Items.Cast<Clip>().Last();string queueText=queueBefore.Text;
      FavoriteMoveResult moved;
      // a moves into 乙 ahead of c; Complete is expected to cover both the record save and the
      // order save.
      try{setPreview(false);moved=await MoveFavoriteItems(new[]{a.Id},"乙",c.Id,false,true);check(moved.Complete,"Real encrypted cross-group move and order save succeeds");}finally{setPreview(wasPreview);}
      Clip actual=history.Items.Single(x=>x.Id==a.Id);
      check(actual.Id==a.Id&&actual.Alias=="A"&&actual.Text=="收藏 A"&&actual.FavoriteSlot==2&&actual.Pinned&&actual.FavoriteGroup=="乙","Cross-group move preserves identity, content, slot and pin metadata");
      check(queue.Items.Cast<Clip>().First(x=>x.QueueKey==queueBefore.QueueKey).Text==queueText,"Existing queue entries remain content snapshots after a group move");
      // Loading from the vault again proves the new group and the order entry were persisted, not
      // just held in memory.
      var reloaded=vault.Load(preferences,out int reloadedUseCount);
      check(reloaded.Single(x=>x.Id==a.Id).FavoriteGroup=="乙"&&vault.LoadFavoriteOrder().Contains(a.Id),"Cross-group move survives encrypted reload");
      // The check expects no .clip file for a temporary favourite and no order-file entry for its
      // id after a move.
      var temporary=new Clip{Text="临时",Alias="临时",Favorite=true,FavoriteGroup="乙",Temporary=true,Source="合成管理"};
      history.Items.Add(temporary);Refresh();
      try{setPreview(false);var temporaryMoved=await MoveFavoriteItems(new[]{temporary.Id},"丙",null,false,true);
       check(temporaryMoved.Complete&&!File.Exists(Path.Combine(vaultRoot,temporary.Id+".clip"))&&!vault.LoadFavoriteOrder().Contains(temporary.Id),"Temporary favorite changes remain memory-only and out of the order file");}finally{setPreview(wasPreview);}
      var failed=new Clip{Text="失败",Alias="失败",Favorite=true,FavoriteGroup="甲",Source="合成管理"};history.Items.Add(failed);Refresh();
      // A directory occupying failed's .clip.tmp path makes that record's save fail while a's save
      // proceeds, giving a partial result.
      string failedPath=Path.Combine(vaultRoot,failed.Id+".clip.tmp");Directory.CreateDirectory(failedPath);
      try{setPreview(false);var mixed=await MoveFavoriteItems(new[]{failed.Id,a.Id},"丙",null,false,true);
       // Saved==1 means one record was written; failed must still read 甲 in memory while a reads
       // 丙.
       check(mixed.Saved==1&&failed.FavoriteGroup=="甲"&&a.FavoriteGroup=="丙","Partial record save failure rolls back only the failed item");}finally{setPreview(wasPreview);if(Directory.Exists(failedPath))Directory.Delete(failedPath);}
      // The blocking directory was deleted in the previous finally, so this retry is expected to
      // complete.
      FavoriteMoveResult retried;try{setPreview(false);retried=await MoveFavoriteItems(new[]{failed.Id},"丙",null,false,true);}finally{setPreview(wasPreview);}
      var afterRetry=vault.Load(preferences,out _);
      check(retried.Complete&&failed.FavoriteGroup=="丙"&&afterRetry.Single(x=>x.Id==failed.Id).FavoriteGroup=="丙","Failed group move can be retried and survives reload");
      // The in-memory order and the raw encrypted order bytes are captured so a failed order save
      // can be compared byte for byte.
      string[] sameGroupBefore=FavoriteItemOrder().ToArray();byte[] sameGroupBytes=File.ReadAllBytes(Path.Combine(vaultRoot,"favorite-order.dat"));
      // A directory at the order file's .tmp path blocks the order write without touching any
      // record.
      string sameGroupTemp=Path.Combine(vaultRoot,"favorite-order.dat.tmp");Directory.CreateDirectory(sameGroupTemp);
      // Moving d before c inside 乙 changes only the order, so with the order write blocked the
      // result must report OrderSaved false and leave memory and file unchanged.
      try{setPreview(false);var sameGroup=await MoveFavoriteItems(new[]{d.Id},"乙",c.Id,false,true);
       check(!sameGroup.OrderSaved&&sameGroupBefore.SequenceEqual(FavoriteItemOrder())&&sameGroupBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(vaultRoot,"favorite-order.dat")))&&d.FavoriteGroup=="乙","Same-group order failure keeps the previous memory and encrypted order unchanged");}
      finally{setPreview(wasPreview);Directory.Delete(sameGroupTemp);}
      string[] beforeOrder=FavoriteItemOrder().ToArray();byte[] orderBytes=File.ReadAllBytes(Path.Combine(vaultRoot,"favorite-order.dat"));
      string orderTemp=Path.Combine(vaultRoot,"favorite-order.dat.tmp");Directory.CreateDirectory(orderTemp);
      // b moves after d into 乙: its record save succeeds (Saved==1), but the blocked order write
      // must leave the last saved order in memory and on disk.
      try{setPreview(false);var orderFailed=await MoveFavoriteItems(new[]{b.Id},"乙",d.Id,true,true);
       check(orderFailed.Saved==1&&!orderFailed.OrderSaved&&FavoriteItemOrder().SequenceEqual(beforeOrder)&&orderBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(vaultRoot,"favorite-order.dat")))&&b.FavoriteGroup=="乙","Order write failure reports clearly, preserves bytes and retains the last saved order");}
      finally{setPreview(wasPreview);if(Directory.Exists(orderTemp))Directory.Delete(orderTemp);}
      // With the blocking directory removed, the same move is repeated to show the order save
      // recovers.
      FavoriteMoveResult retriedOrder;try{setPreview(false);retriedOrder=await MoveFavoriteItems(new[]{b.Id},"乙",d.Id,true,true);}finally{setPreview(wasPreview);}
      check(retriedOrder.Complete&&vault.LoadFavoriteOrder().Contains(b.Id),"Order save succeeds on retry and survives reload");
      // An anchor id not present in the list must raise ArgumentException; c still being in 乙
      // shows nothing was written first.
      bool invalidRejected=false;try{await MoveFavoriteItems(new[]{c.Id},"乙","missing-anchor",false,true);}catch(ArgumentException){invalidRejected=true;}
      check(invalidRejected&&c.FavoriteGroup=="乙","Invalid anchor is rejected before any write");
      // Selects a alone, keeps the favourites view and pins the preview so the inline content
      // editor can open for a.
      HistoryList.SelectedItems.Clear();HistoryList.SelectedItem=a;filter="收藏";previewOpen=true;if(!previewPinned)PinPreview_Click(null,null);
      Refresh();UpdateFavoriteContent();BeginFavoriteContentEdit(null,null);TextEditorSurface draft=activeFavoriteContent;
      draft.Editor.Text="移动后仍保留的草稿";ShowTextNote(a);
      // No anchor is given, and a moves back to 甲 while its editor holds unsaved text and its note
      // is open.
      var moveWithDrafts=await MoveFavoriteItems(new[]{a.Id},"甲",null,false,true);
      check(moveWithDrafts.Complete&&favoriteContentDrafts.ContainsKey(a.Id)&&favoriteContentDrafts[a.Id].Dirty&&favoriteContentDrafts[a.Id].Editor.Text=="移动后仍保留的草稿"&&editorDrafts.Contains(favoriteContentDrafts[a.Id].Guard),"Moving a favorite keeps its unsaved inline draft and guard");
      check(textNotes.ContainsKey(a.Id)&&textNotes[a.Id].Plain.Text=="收藏 A"&&textNotes[a.Id].LastGroup=="甲","The same-id note remains open with its saved body after a group move");
      // Closing the notes and releasing the draft keeps the drag checks below from running with
      // open editors.
      CloseTextNotes();ForgetFavoriteContent(draft);
      // Real routed drag-and-drop: reordering and highlighted group-header moves, without injecting OS mouse input.
      var tokenField=typeof(MainWindow).GetField("favoriteDragToken",BindingFlags.Instance|BindingFlags.NonPublic);
      var idsField=typeof(MainWindow).GetField("favoriteDraggingIds",BindingFlags.Instance|BindingFlags.NonPublic);
      // The private drag token and dragged ids are set directly instead of starting an OS drag;
      // the DataObject carries the same token under FavoriteDragFormat.
      tokenField.SetValue(this,"valid-token");idsField.SetValue(this,new[]{a.Id});
      var data=new DataObject();data.SetData(FavoriteDragFormat,"valid-token");
      check(CanDropFavorites(data),"A matching favorite drag token is accepted");
      // Acceptance needs a matching token, the favourites filter and still-favourite dragged ids;
      // each line breaks one condition and then restores it.
      tokenField.SetValue(this,"wrong-token");check(!CanDropFavorites(data),"A stale drag token is rejected");
      filter="全部";check(!CanDropFavorites(data),"Favorite drops are rejected outside the favorites view");
      tokenField.SetValue(this,"valid-token");filter="收藏";a.Favorite=false;check(!CanDropFavorites(data),"A non-favorite selection cannot be used as a favorite drag");
      a.Favorite=true;check(CanDropFavorites(data),"Favorite drag remains available after restoring the favorites view");
      tokenField.SetValue(this,"valid-token");idsField.SetValue(this,new[]{c.Id});Refresh();
      // d is scrolled into view and the test waits 120 ms so the virtualised list has created d's
      // row container before HistoryRow looks it up.
      HistoryList.SelectedItem=c;ScrollHistoryIntoView(d);UpdateLayout();await Task.Delay(120);
      var dropRow=HistoryRow(d);
      check(dropRow!=null,"Drop anchor row is realized in the grouped list");
      // DragEventArgs has no public constructor, so the five-argument non-public one is used:
      // data, key states, allowed effects, target element and position.
      var dragEventConstructor=typeof(DragEventArgs).GetConstructors(BindingFlags.Instance|BindingFlags.NonPublic).Single(delegate(ConstructorInfo x){return x.GetParameters().Length==5;});
      Func<UIElement,Point,RoutedEvent,DragEventArgs> dragEvent=delegate(UIElement element,Point point,RoutedEvent routed){
        var args=(DragEventArgs)dragEventConstructor.Invoke(new object[]{data,DragDropKeyStates.LeftMouseButton,DragDropEffects.Move,element,point});
        args.RoutedEvent=routed;return args;
      };
      // A point 2 DIPs from the row's top is used, and the check at 116 expects c to land before
      // d.
      var over=dragEvent(dropRow,new Point(20,2),DragDrop.PreviewDragOverEvent);
      dropRow.RaiseEvent(over);
      check(over.Handled&&over.Effects==DragDropEffects.Move&&favoriteDropCue!=null,"Routed drag-over accepts an internal token and displays an insertion cue");
      var drop=dragEvent(dropRow,new Point(20,2),DragDrop.PreviewDropEvent);
      dropRow.RaiseEvent(drop);
      // The drop's save finishes asynchronously, so awaiting favoriteDropCompletion is needed
      // before reading the order.
      await favoriteDropCompletion;
      var rowIds=FavoriteItemOrder().ToList();
      check(drop.Handled&&drop.Effects==DragDropEffects.Move&&favoriteDropCue==null&&rowIds.IndexOf(c.Id)<rowIds.IndexOf(d.Id),"Routed drop inserts before the row and clears its cue");
      // The dragged ids are set to c again for the group-header drop.
      idsField.SetValue(this,new[]{c.Id});
      HistoryList.SelectedItem=a;ScrollHistoryIntoView(a);UpdateLayout();await Task.Delay(120);
      // The header toggle for group 甲 is found through its Tag, which holds the FavoriteListGroup.
      var groupToggle=VisualElements(HistoryList).OfType<ToggleButton>().First(delegate(ToggleButton x){return (x.Tag as FavoriteListGroup)?.Key=="甲";});
      var overHeader=dragEvent(groupToggle,new Point(10,10),DragDrop.PreviewDragOverEvent);
      groupToggle.RaiseEvent(overHeader);
      check(overHeader.Effects==DragDropEffects.Move&&favoriteDropCue!=null,"Routed drag-over highlights a destination group header");
      var dropHeader=dragEvent(groupToggle,new Point(10,10),DragDrop.PreviewDropEvent);
      groupToggle.RaiseEvent(dropHeader);
      await favoriteDropCompletion;
      check(c.FavoriteGroup=="甲",
        "Routed group-header drop moves the favorite to that group");
      // Clearing the drag state keeps the batch dialog path below from seeing a leftover drag.
      favoriteDragToken=null;favoriteDraggingIds=null;
      HistoryList.SelectedItems.Clear();HistoryList.SelectedItems.Add(a);HistoryList.SelectedItems.Add(b);UpdateFavoriteSelectionTools();
      var batchDone=new TaskCompletionSource<bool>();
      // The dialog automation is queued before the click: it fills the name, presses save, then
      // polls up to 300 times at 10 ms (about 3 s) for the write to finish and the dialog to
      // close. Errors go to batchDone, so they surface at the await on 140.
      Dispatcher.BeginInvoke(DispatcherPriority.Loaded,(Action)async delegate{
        Window dialog=null;try{dialog=OwnedWindows.Cast<Window>().Single(delegate(Window x){return x.IsVisible&&x.Title=="收藏分组";});
          VisualElements(dialog).OfType<TextBox>().Single(delegate(TextBox x){return AutomationProperties.GetName(x)=="收藏分组名称";}).Text="批量验收";
          VisualElements(dialog).OfType<System.Windows.Controls.Button>().Single(delegate(System.Windows.Controls.Button x){return Equals(x.Content,"保存分组");}).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
          for(int wait=0;wait<300&&(groupWritePending||dialog.IsVisible);wait++)await Task.Delay(10);
          batchDone.TrySetResult(!groupWritePending&&!dialog.IsVisible&&a.FavoriteGroup=="批量验收"&&b.FavoriteGroup=="批量验收");
        }catch(Exception error){batchDone.TrySetException(error);}finally{if(dialog?.IsVisible==true)dialog.Close();}
      });
      try{setPreview(false);FavoriteBatchGroupButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
       check(await batchDone.Task,"Batch button and dialog save move multiple selected favorites");}finally{setPreview(wasPreview);}
      // Both a and b must read 批量验收 after a fresh load, so the count must be exactly 2.
      var multiDisk=vault.Load(preferences,out _);check(multiDisk.Count(x=>(x.Id==a.Id||x.Id==b.Id)&&x.FavoriteGroup=="批量验收")==2,"Batch dialog changes survive encrypted reload");
      // In small preview mode the window is narrowed to 760 before the screenshot.
      if(previewMode.Contains("small"))Width=760;
      // Two favourites are reselected so the screenshot shows the batch selection tools.
      HistoryList.SelectedItems.Clear();HistoryList.SelectedItems.Add(a);HistoryList.SelectedItems.Add(b);Refresh();UpdateFavoriteSelectionTools();
      if(!string.IsNullOrWhiteSpace(previewPath)){
        // Only PASS lines are counted; the scope line is added after the count.
        checks.Add(checks.Count(x=>x.StartsWith("PASS "))+" PASS lines; Scope excluded from the count.");
        checks.Add("Scope: synthetic WPF favorite ordering probe; real routed WPF drag-over/drop events; no OS mouse drag injection, clipboard listener, or private user history.");
        // ChangeExtension swaps the image's extension, so out.png writes its log to
        // out.checks.txt.
        File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks);UpdateLayout();var target=(FrameworkElement)Content;
        // Math.Max(1,…) keeps the bitmap at least 1×1 if the content has not been measured; a
        // width of 759.2 rounds up to 760 pixels at 96 DPI.
        var bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(target.ActualWidth)),Math.Max(1,(int)Math.Ceiling(target.ActualHeight)),96,96,PixelFormats.Pbgra32);bitmap.Render(target);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var output=File.Create(previewPath))encoder.Save(output);
      }
      return true;
    }catch(Exception ex){if(!string.IsNullOrWhiteSpace(previewPath))File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks.Concat(new[]{"FAIL "+ex,"Scope: synthetic WPF favorite ordering probe."}));quitting=true;Close();Application.Current.Shutdown(1);return false;}finally{setPreview(wasPreview);}
  }
  // The manual favourite order by record id; null until first read from the vault.
  string[] favoriteItemOrder;bool favoriteOrderReadFailed;
  /// <summary>
  /// Reads the order once; an IO, access, crypto or serialization failure sets
  /// favoriteOrderReadFailed so later calls skip the read, shows a status and yields an empty
  /// order, which Apply treats as keeping the default order. Any other exception propagates.
  /// </summary>
  internal string[] FavoriteItemOrder(){
    if(favoriteItemOrder==null&&!favoriteOrderReadFailed){try{favoriteItemOrder=vault.LoadFavoriteOrder();}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is CryptographicException||ex is System.Runtime.Serialization.SerializationException){favoriteOrderReadFailed=true;SetStatus("收藏顺序读取失败，按默认顺序显示；原文件保留。",false);}}
    return favoriteItemOrder??new string[0];
  }
  /// <summary>
  /// Takes the favourites that the empty search returns under 收藏, optionally re-sorts them, then
  /// lays the manual order over that base sequence.
  /// </summary>
  internal Clip[] AllOrderedFavorites(){
    IEnumerable<Clip> source=history.Search("","收藏");
    // preferLatestOrder puts the newest first; otherwise SortByUse orders pinned first, then by
    // total uses, then newest; with neither, the search order stands.
    if(preferLatestOrder)source=source.OrderByDescending(x=>x.Created);
    else if(preferences.SortByUse)source=source.OrderByDescending(x=>x.Pinned).ThenByDescending(OperationOptions.TotalUses).ThenByDescending(x=>x.Created);
    return FavoriteOrdering.Apply(source,FavoriteItemOrder());
  }
}
}
