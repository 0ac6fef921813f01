/*
 * Runs a scripted acceptance scenario for duplicate clipboard captures against the live window,
 * its history and its storage vault. Each check becomes a PASS or FAIL line rather than stopping
 * the run. The report is written next to previewPath as checks.txt, either at the end or, if an
 * exception escapes, with that exception added as a final FAIL line. The scenario steps share
 * state: the same clips, filter and scroll position carry from one step into the next, so their
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelvoFen {
  public partial class MainWindow {
    async Task<bool> RunDuplicateCaptureChecks() {
      var checks = new List<string>();
      // A failed check only records a FAIL line and never throws, so every later step still runs
      // and the method can still return true.
      Action<bool, string> check = (ok, name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
      // Awaiting an empty dispatcher operation at ApplicationIdle lets pending higher-priority
      // layout and render work finish before scroll offsets or row positions are read.
      Func<Task> settle = () => Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
      try {
        // Resets shared state and fixes the window size so that row positions and scroll offsets
        // are produced the same way on every run.
        ClearFavoriteContentDrafts(); history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear(); preferences.SortByUse = true; preferLatestOrder = false; Width = 500; Height = 700;
        var item = new Clip { Text = "重复复制验收正文", Html = "<b>重复复制验收正文</b>", Rtf = "{\\rtf1 duplicate}", Favorite = true, FavoriteGroup = "验收", Alias = "保留名称", Note = "保留备注", Tags = new[] { "保留标签" }, FavoriteSlot = 2, Created = DateTime.UtcNow.AddMinutes(-2), Source = "SyntheticA" };
        check(await history.AddResult(item), "首次复制保存成功");
        // Drops the sub-millisecond part of the ticks, since 10000 ticks make one millisecond; for
        // example, a remainder of 4567 ticks becomes 0. The later comparison with the copy
        // reloaded from the vault can then match exactly.
        var now = DateTime.UtcNow; var beforeDuplicate = new DateTime(now.Ticks - now.Ticks % 10000, DateTimeKind.Utc);
        var duplicate = new Clip { Text = item.Text, Html = item.Html, Rtf = item.Rtf, Created = beforeDuplicate, Source = "SyntheticB" };
        // The flag is set only if the merge raises a change notification for Created, which is how
        // the next check knows the list display was told to update.
        var moved = false; item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BelvoFen.Clip.Created)) moved = true; };
        check(await history.AddResult(duplicate) && history.Items.Count == 1 && history.Items[0] == item, "相同完整内容复用同一条记录");
        check(item.Created == beforeDuplicate && item.Source == "SyntheticB" && moved, "重复复制更新时间、来源和列表显示");
        check(item.Alias == "保留名称" && item.Note == "保留备注" && item.Tags.SequenceEqual(new[] { "保留标签" }) && item.Favorite && item.FavoriteSlot == 2 && item.FavoriteGroup == "验收", "重复复制保留收藏、名称、分组、标签、备注与快捷键");
        var saved = vault.Load(preferences, out _); check(saved.Count(x => x.Text == "重复复制验收正文") == 1 && saved.Single(x => x.Text == "重复复制验收正文").Created == beforeDuplicate, "重新读取存储仍只有一条且保留最新复制时间");
        // Only Html differs here, so a second record must appear and the count goes from 1 to 2.
        var differentFormats = new Clip { Text = item.Text, Html = "<i>重复复制验收正文</i>", Rtf = item.Rtf }; check(await history.AddResult(differentFormats) && history.Items.Count == 2, "文字相同但富文本格式不同不会误合并");
        // Forty filler rows with UseCount 100 give the list enough height to scroll, and they
        // outrank fresh items by use count. The first filler row is pinned, to test pin priority.
        for (var i = 0; i < 40; i++) history.Items.Add(new Clip { Text = "历史验收条目 " + i, Created = DateTime.UtcNow.AddMinutes(-i - 10), UseCount = 100, Pinned = i == 0 });
        Refresh(); await settle(); FindScroll(HistoryList).ScrollToBottom(); await settle(); check(FindScroll(HistoryList).VerticalOffset > 0, "建立滚动到历史底部的场景"); FindScroll(HistoryList).ScrollToVerticalOffset(FindScroll(HistoryList).ScrollableHeight / 2); await settle();
        // quickBefore and offsetBefore are only used in the diagnostic text of the next check.
        var anchor = HistoryList.Items.Cast<Clip>().First(x => !x.Pinned); var anchorBefore = HistoryRow(anchor).TranslatePoint(new Point(), HistoryList).Y; var offsetBefore = FindScroll(HistoryList).VerticalOffset; var quickBefore = VisibleQuickItems().FirstOrDefault()?.Text;
        // Passing false to RefreshCapturedHistory is the background case; the check expects the
        // anchor row to stay within 3 pixels of its earlier position.
        await history.AddResult(new Clip { Text = "后台新记录", Created = DateTime.UtcNow }); RefreshCapturedHistory(false); await settle();
        check(HistoryRow(anchor) != null && Math.Abs(HistoryRow(anchor).TranslatePoint(new Point(), HistoryList).Y - anchorBefore) < 3, "浏览历史中段时后台采集保留当前条目位置 visible=" + IsVisible + ", offset=" + offsetBefore + "->" + FindScroll(HistoryList).VerticalOffset + ", quick=" + quickBefore + ", anchor=" + anchor.Text + ", status=" + StatusText.Text + ", before=" + anchorBefore + ", after=" + HistoryRow(anchor)?.TranslatePoint(new Point(), HistoryList).Y); check(HistoryList.Items.Cast<Clip>().First().Pinned, "后台刷新保留置顶优先级");
        // Passing true is expected to put the new clip first after pinned rows, ahead of the
        // UseCount 100 fillers, and to scroll to offset 0.
        var latest = new Clip { Text = "刚复制的内容", Created = DateTime.UtcNow }; check(await history.AddResult(latest), "新内容保存成功"); RefreshCapturedHistory(true); await settle(); check(HistoryList.Items.Cast<Clip>().First(x => !x.Pinned) == latest && FindScroll(HistoryList).VerticalOffset == 0, "新内容在置顶之后优先于使用次数并自动滚动顶部");
        var duplicateLater = new Clip { Text = item.Text, Html = item.Html, Rtf = item.Rtf, Created = DateTime.UtcNow, Source = "SyntheticC" }; await history.AddResult(duplicateLater); RefreshCapturedHistory(true); await settle(); check(HistoryList.Items.Cast<Clip>().First(x => !x.Pinned) == item && history.Items.Count(x => x.Text == item.Text) == 1, "重复复制同样自动排在历史顶部而不增加条数");
        // Setting favoriteItemOrder places orderedRecord before item in the favorites view, which
        // the snapshot on the next line records.
        var orderedRecord = new Clip { Text = "另一个收藏", Favorite = true, FavoriteGroup = "验收" }; await history.AddResult(orderedRecord); favoriteItemOrder = new[] { orderedRecord.Id, item.Id }; filter = "收藏"; Refresh(); await settle();
        var orderSnapshot = HistoryList.Items.Cast<Clip>().Select(x => x.Id).ToArray(); await history.AddResult(new Clip { Text = item.Text, Html = item.Html, Rtf = item.Rtf }); RefreshCapturedHistory(true); await settle(); check(HistoryList.Items.Cast<Clip>().Select(x => x.Id).SequenceEqual(orderSnapshot), "收藏手动顺序不受重复复制影响");
        // The appended draft text must survive the refresh, stay dirty and leave item.Text
        // unchanged.
        HistoryList.SelectedItem = item; OpenFavoriteContentEditor(item); var draftBox = favoriteContentDrafts[item.Id]; draftBox.Editor.AppendText("未保存草稿"); var draft = draftBox.Editor.Text; RefreshCapturedHistory(true); await settle(); check(draftBox.Editor.Text == draft && draftBox.Guard.Dirty() && item.Text == "重复复制验收正文", "刷新不覆盖编辑草稿与原正文");
        ClearFavoriteContentDrafts(); filter = "全部"; SearchBox.Text = "刚复制"; RefreshCapturedHistory(true); await settle(); check(SearchBox.Text == "刚复制" && HistoryList.Items.Cast<Clip>().All(x => x.Text.Contains("刚复制")), "自动回顶部保留当前搜索筛选"); SearchBox.Clear(); RefreshCapturedHistory(true); await settle();
        // ChangeExtension replaces previewPath's extension, so "out.png" becomes "out.latest.png".
        CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "latest.png"));
        // RecordReuse with false must move the clip to the top while keeping its capture time.
        var reuseCreated = differentFormats.Created; RecordReuse(differentFormats, false); await settle(); check(HistoryList.Items.Cast<Clip>().First(x => !x.Pinned) == differentFormats && FindScroll(HistoryList).VerticalOffset == 0 && differentFormats.Created == reuseCreated, "历史粘贴成功后的共用回调移到顶部且保留采集时间");
        RecordReuse(latest, true); await settle(); check(HistoryList.Items.Cast<Clip>().First(x => !x.Pinned) == latest && history.Items.Count(x => x.Text == latest.Text) == 1, "历史仅复制后的共用回调移到顶部且不增加记录");
        await history.UpdateResult(latest);
        // A fresh History is built over the reloaded records, so the recent-use order is checked
        // without the in-memory list.
        saved = vault.Load(preferences, out _); var reloaded = new History(vault, preferences); reloaded.Items.AddRange(saved); check(reloaded.Search("", "全部").First(x => !x.Pinned).Id == latest.Id, "重新加载保留最近使用排序");
        filter = "收藏"; Refresh(); await settle(); var beforeHistoryReuse = HistoryList.Items.Cast<Clip>().Select(x => x.Id).ToArray(); RecordReuse(item, false); await settle();
        check(HistoryList.Items.Cast<Clip>().Select(x => x.Id).SequenceEqual(beforeHistoryReuse), "历史使用回调不改变收藏手动顺序");
        File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
        return true;
      } catch (Exception ex) {
        // Checks recorded before the exception are kept, and false tells the caller the run did
        // not finish.
        File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex }));
        return false;
      }
    }

    /// <summary>
    /// The "capturelatest" check mode. The duplicate-capture checks above keep going past a failed
    /// check, so any FAIL line in their report makes this result false too.
    /// </summary>
    async Task<bool> RunCaptureLatestChecks() => await RunDuplicateCaptureChecks() && !File.ReadLines(Path.ChangeExtension(previewPath, "checks.txt")).Any(x => x.StartsWith("FAIL "));
  }
}
