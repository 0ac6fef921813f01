/*
 * Runs an async acceptance pass over favorite group ordering against synthetic clips and the real
 * encrypted group catalog. It seeds a text clip and an image clip in two groups, then checks
 * legacy and invalid catalog loads, explicit and default ordering, moves, renames, merges,
 * deletes, additions, temporary-only groups, a forced save failure, bad drag sources and foreign
 * drag data. After each step it confirms that records, queue, collapsed groups, item order, drafts
 * and notes are unchanged. The report goes to a text file beside previewPath, and a failure also
 * closes the window and shuts the application down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WpfDataObject = System.Windows.DataObject;

namespace BelvoFen {
  public partial class MainWindow {
    /// <summary>
    /// Returns true once every check passes; on the first failure it writes the report, shuts down
    /// and returns false.
    /// </summary>
    async Task<bool> RunGroupOrderAcceptanceChecks() {
      var report = new List<string>();
      // A failed check is recorded and thrown, so the first failure ends the run in the catch below.
      void Check(bool ok,string name) { report.Add((ok?"PASS ":"FAIL ")+name); if(!ok) throw new InvalidOperationException(name); }
      // Writes the report beside previewPath; a failure adds the exception after the lines that ran.
      void FinishChecks(bool failed,Exception error) { if(failed) report.Add("FAIL "+error); File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),report); }
      var previewField = typeof(MainWindow).GetField("preview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      // Records the preview flag so the finally block can restore it; if the field is not found,
      // the run treats preview as unlocked.
      var previewWasLocked = previewField != null && (bool)previewField.GetValue(this)!;
      try {
          // Starts from empty history, queue and content drafts so only the seeded clips take
          // part.
          history.Items.Clear(); queue.Clear(); ClearFavoriteContentDrafts();
          filter="收藏"; favoriteGroupFilter=null;
          var first=new Clip{Text="分组排序正文",Alias="收藏 A",Favorite=true,FavoriteGroup="甲",FavoriteSlot=2,Source="合成分组验收"};
          var image=new Clip{Text="图片",Png=ImageWorkflowChecks.QrFixture(),Kind="图片",Favorite=true,FavoriteGroup="乙",Source="合成分组验收"};
          history.Items.AddRange(new[]{first,image}); favoriteItemOrder=new[]{first.Id,image.Id}; queue.Add(first);
          preferences.CollapsedFavoriteGroups=new List<string>{"乙"};
          // Base64 of each encoded clip is the baseline, so a group move that alters any encoded
          // field of a record fails the later comparison.
          var historyBefore=history.Items.Select(x=>Convert.ToBase64String(Codec.Encode(x))).ToArray();
          var queueBefore=queue.Items.Select(x=>x.Id+":"+x.Text).ToArray();
          var itemOrderBefore=favoriteItemOrder.ToArray();
          // The group file path comes from Vault's private root field; the null-forgiving access
          // makes a missing field throw, and the catch reports that as a failure.
          var groupFile=Path.Combine((string)typeof(Vault).GetField("root",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(vault)!,"favorite-groups.dat");
          // Passing a null order saves a catalog with names only, which the next check must read
          // back with Order null.
          var legacySaved=await vault.SaveSavedGroups(new[]{"旧组"},null);
          Check(legacySaved,"旧格式目录加密保存成功");
          var legacy=vault.LoadSavedGroupCatalog();
          Check(legacy.Names.SequenceEqual(new[]{"旧组"})&&legacy.Order==null,"不含 Order 的旧目录正常读取");
          var invalid=new SavedGroupCatalog{Names=new[]{"旧组"},Order=new[]{"不存在的组"}};
          // Writes the catalog file directly, bypassing SaveSavedGroups, with an Order entry
          // absent from Names; loading must throw InvalidDataException and leave the bytes as they
          // were.
          var invalidBefore=Vault.Protect(Codec.Encode(invalid)); Vault.Atomic(groupFile,invalidBefore);
          var rejected=false; try{vault.LoadSavedGroupCatalog();}catch(InvalidDataException){rejected=true;}
          Check(rejected&&File.ReadAllBytes(groupFile).SequenceEqual(invalidBefore),"无效组序拒绝读取且保留原文件");
          // The empty name has a slot in the order like any named group.
          var names=new[]{"乙","甲","空组"}; var order=new[]{"乙","甲","空组",string.Empty};
          savedGroupCatalog=names.ToArray(); favoriteGroupOrder=order.ToArray();
          Check(OrderedFavoriteGroups(new[]{"乙","甲","空组",""}).SequenceEqual(order),"显式分组顺序保留");
          favoriteGroupOrder=Array.Empty<string>();
          // With no explicit order, named groups sort by current culture and the empty name goes
          // last, since OrderBy on Length==0 puts false before true.
          Check(OrderedFavoriteGroups(new[]{"乙","甲","空组",""}).SequenceEqual(new[]{"乙","甲","空组",""}.OrderBy(x=>x.Length==0).ThenBy(x=>x,StringComparer.CurrentCulture)),"无 Order 时使用默认排序");
          favoriteGroupOrder=order.ToArray();
          Refresh();
          // Pins the preview and opens a content draft and a text note for the first clip, so
          // later checks can prove group moves keep them.
          if(!previewPinned)PinPreview_Click(null,null);
          HistoryList.SelectedItem=first;
          UpdateFavoriteContent();
          BeginFavoriteContentEdit(null,null);
          var draft=activeFavoriteContent!;
          draft.Editor.Text="分组移动保留的草稿";
          ShowTextNote(first);
          // Saves only reach disk while the preview flag is clear.
          SetPreviewLocked(false);
          var catalogSaved=await vault.SaveSavedGroups(names,order);
          Check(catalogSaved,"分组目录首次加密写入成功");
          // Moving 甲 onto 乙 with false turns the order 乙, 甲, 空组, "" into 甲, 乙, 空组, "".
          await MoveFavoriteGroup("甲","乙",false);
          var moved=OrderedFavoriteGroups(new[]{"乙","甲","空组",""});
          Check(moved.SequenceEqual(new[]{"甲","乙","空组",""}),"分组前移且隐藏组相对顺序不变");
          Check(historyBefore.SequenceEqual(history.Items.Select(x=>Convert.ToBase64String(Codec.Encode(x)))) &&
              itemOrderBefore.SequenceEqual(favoriteItemOrder),"分组排序保持记录、图片和组内手动顺序");
          Check(queueBefore.SequenceEqual(queue.Items.Select(x=>x.Id+":"+x.Text)) &&
              preferences.CollapsedFavoriteGroups.SequenceEqual(new[]{"乙"}),"分组排序保持队列与折叠状态");
          Check(favoriteContentDrafts[first.Id].Editor.Text=="分组移动保留的草稿" &&
              editorDrafts.Contains(draft.Guard) && textNotes[first.Id].Plain.Text==first.Text,"分组排序保留正文草稿保护和同一便签");
          var sameOrder=moved.ToArray();
          await MoveFavoriteGroup("乙","乙",true);
          Check(OrderedFavoriteGroups(new[]{"乙","甲","空组",""}).SequenceEqual(sameOrder),"目标相同的拖拽不改变顺序");
          var reloaded=vault.LoadSavedGroupCatalog();
          Check(reloaded!=null&&reloaded.Order!=null&&reloaded.Order.SequenceEqual(sameOrder),"加密保存后重载保留分组顺序");
          await ChangeSavedGroup("甲","甲改名",false);
          Check(OrderedFavoriteGroups(new[]{"甲改名","乙","空组",""}).SequenceEqual(new[]{"甲改名","乙","空组",""}),"重命名保留原位置");
          // The merge is expected to drop the renamed group and leave the target at its current
          // place.
          var merged=favoriteGroupOrder.Where(x=>x!="甲改名").ToArray();
          await ChangeSavedGroup("甲改名","乙",false);
          Check(!SavedGroupNames().Contains("甲改名")&&merged.SequenceEqual(favoriteGroupOrder),"合并后保留目标位置并移除旧分组");
          await ChangeSavedGroup("空组",null,true);
          Check(!SavedGroupNames().Contains("空组"),"删除只移除对应分组");
          await ChangeSavedGroup(null,"新增组",false);
          Check(OrderedFavoriteGroups(SavedGroupNames().Concat(new[]{""})).Last()=="新增组","新分组追加到已有顺序末尾");
          // A group used only by a temporary clip must stay in memory but never be written to the
          // catalog.
          var temporary=new Clip{Text="临时内容",Favorite=true,FavoriteGroup="临时组",Temporary=true,Source="合成分组验收"};
          history.Items.Add(temporary); Refresh();
          await MoveFavoriteGroup("临时组","乙",false);
          var persistedCatalog=vault.LoadSavedGroupCatalog();
          Check(favoriteGroupOrder.Contains("临时组") && !persistedCatalog.Names.Contains("临时组") && !persistedCatalog.Order.Contains("临时组"),
              "仅临时条目的组名与组序标识不写入目录");
          var before=OrderedFavoriteGroups(SavedGroupNames().Concat(new[]{""})).ToArray();
          // The flag follows 乙's position relative to the empty name, so the later move really
          // changes the order.
          var visibleOrderChanged=Array.IndexOf(before,"乙")<Array.IndexOf(before,"");
          var root=typeof(Vault).GetField("root",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)?.GetValue(vault) as string;
          Check(!string.IsNullOrWhiteSpace(root),"可定位收藏分组存储目录");
          var file=Path.Combine(root,"favorite-groups.dat");
          var before_bytes=File.Exists(file)?File.ReadAllBytes(file):Array.Empty<byte>();
          // A directory at the .tmp path blocks that write; the move must throw
          // InvalidOperationException, and finally removes the directory whatever happens.
          var conflictFile=file+".tmp"; Directory.CreateDirectory(conflictFile); var save_failed=false;
          try { await MoveFavoriteGroup("乙","",visibleOrderChanged); }
          catch(InvalidOperationException) { save_failed=true; }
          finally { Directory.Delete(conflictFile); }
          Check(save_failed,"保存冲突会报告失败");
          Check(OrderedFavoriteGroups(SavedGroupNames().Concat(new[]{""})).SequenceEqual(before),"保存失败不改变内存顺序");
          Check(File.Exists(file)&&File.ReadAllBytes(file).SequenceEqual(before_bytes),"保存失败不覆盖旧文件");
          // The same move is retried with the conflict gone and must change both memory and the
          // reloaded catalog, apart from the temporary group.
          await MoveFavoriteGroup("乙","",visibleOrderChanged);
          Check(!before.SequenceEqual(OrderedFavoriteGroups(SavedGroupNames().Concat(new[]{""}))) &&
              vault.LoadSavedGroupCatalog().Order.SequenceEqual(favoriteGroupOrder.Where(x=>x!="临时组")),"移除冲突后真实重试并重载新顺序");
          var visible=OrderedFavoriteGroups(SavedGroupNames()).ToArray();
          // An unknown name and a null source must each throw ArgumentException without changing
          // the order.
          foreach(var bad in new[]{"不存在",(string?)null}) {
            var rejected_move=false;
            try { await MoveFavoriteGroup(bad,"乙",false); } catch(ArgumentException) { rejected_move=true; }
            Check(rejected_move,"无效源分组拒绝且不写入");
            Check(OrderedFavoriteGroups(SavedGroupNames()).SequenceEqual(visible),"无效拖拽保持顺序");
          }
          // Data in the drag format carrying a token this window did not issue must be refused.
          var foreign=new WpfDataObject(); foreign.SetData(FavoriteGroupDragFormat,"external-token");
          Check(!CanDropFavoriteGroup(foreign),"外部拖拽 Token 被拒绝");
          // Closes notes, drops the draft and resets width in small preview mode, so the window is
          // left as normal use expects.
          CloseTextNotes(); ForgetFavoriteContent(draft); Refresh(); if(previewMode.Contains("small")) Width=760;
          // Only PASS lines exist at this point, because a failing check throws, so the count
          // equals the number of passed checks.
          report.Add(report.Count + " group order checks passed.");
          report.Add("Scope: synthetic data, real encrypted catalog writes; no native mouse input or system clipboard access.");
          FinishChecks(false,null); return true;
      } catch(Exception ex) { FinishChecks(true,ex); quitting=true; try{Close();}catch{} try{Application.Current?.Shutdown(1);}catch{} return false; }
      finally { SetPreviewLocked(previewWasLocked); }
    }
    // The preview flag keeps writes off disk; like the probe's read above it is reached by
    // reflection, since the field is fixed at construction.
    void SetPreviewLocked(bool value) { typeof(MainWindow).GetField("preview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(this, value); }
  }
}
