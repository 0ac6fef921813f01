/*
 * Three self-test routines drive the main window against synthetic clips and write their PASS/FAIL
 * lines to a checks.txt file beside previewPath. Each routine first clears history.Items and queue
 * (the refresh and soak checks also reset the search box and filter), then seeds its own records.
 * Each one records results through a local check lambda that throws on the first failure, so one
 * catch block logs the exception and returns false. The recovery check locks a saved clip file to
 * force a metadata save failure, then confirms that retry and reload behave. The refresh check
 * compares VisibleQuickItems with a geometric reference and times it, and the soak check runs 180
 * capture and search cycles while sampling memory and handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BelvoFen
{
    public partial class MainWindow : System.Windows.Window
    {
        private async Task<bool> RunRecoveryQualityChecks()
        {
            var checks = new List<string>();
            // Appends a result line and throws on failure, which skips the remaining checks and
            // sends control to the catch.
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            try
            {
                history.Items.Clear();
                queue.Clear();
                var item = new Clip { Text = "原格式正文", Html = "<b>原格式正文</b>", Source = "Synthetic" };
                check(await history.AddResult(item), "建立已持久保存的原记录");
                // Reads Vault's private root field through reflection so the test can locate the
                // clip file on disk.
                var root = (string)typeof(Vault).GetField("root", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(vault);
                var path = Path.Combine(root, item.Id + ".clip");
                // Keeps the persisted bytes so the test can later prove that a failed metadata
                // save left the file unchanged.
                var saved = File.ReadAllBytes(path);
                // Opening with FileShare.Read denies write access to other handles, so saves to
                // this clip fail until the using block ends.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    item.CopyCount = 3; item.LastCopiedUtc = DateTime.UtcNow;
                    check(!await SaveReuseMetadata(new[] { item }), "输出使用记录保存失败会返回明确失败结果");
                    check(vault.UnpersistedRecordIds.Contains(item.Id) && item.CopyCount == 3 && StatusText.Text.Contains("尚未保存"), "保留真实使用计数并明确标识尚未保存");
                    check(saved.SequenceEqual(File.ReadAllBytes(path)), "失败不破坏已保存的正文与原格式");
                    // Pausing first means RetryPendingHistory is tried while capture is paused and
                    // the file is still locked. It must report failure rather than success.
                    paused = true;
                    check(!await RetryPendingHistory(), "文件仍被占用时重试不会误报成功");
                }
                // Runs after the lock is released. The following check expects this to trigger a
                // retry that succeeds and clears paused.
                Pause_Click(null, null);
                // Polls for at most 100 × 20 ms, about two seconds, for the background retry to
                // finish.
                for (int i = 0; i < 100 && retryingHistory; i++) await Task.Delay(20);
                check(!paused && !retryingHistory && !vault.UnpersistedRecordIds.Contains(item.Id), "恢复记录入口成功重试后才恢复采集");
                // Loading from the vault stands in for a restart. Single throws if the record is
                // missing or duplicated, which also fails the run.
                Clip read = vault.Load(preferences, out _).Single(x => x.Id == item.Id);
                check(read.CopyCount == 3 && read.Text == item.Text && read.Html == item.Html, "重启读取保留真实使用次数、正文和富文本");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception ex) { File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex })); return false; }
        }

        private async Task<bool> RunRefreshSpeedChecks()
        {
            var log = new List<string>();
            Action<bool, string> check = (ok, name) => { log.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            Func<Task> settle = async () => { await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); UpdateLayout(); };
            // Reference result. It walks every item, keeps those whose rows are fully inside the
            // scroll viewport with half-pixel tolerance, and stops at 9 matches in list order.
            Func<Clip[]> legacy = () =>
            {
                var viewport = FindViewport(FindScroll(HistoryList)); var visible = new List<Clip>();
                if (viewport == null) return visible.ToArray();
                foreach (Clip entry in HistoryList.Items)
                    if (FavoriteRowExpanded(entry))
                    {
                        ListBoxItem row = HistoryRow(entry);
                        if (row != null && row.IsVisible)
                        {
                            Rect bounds = row.TransformToAncestor(viewport).TransformBounds(new Rect(new Point(0, 0), row.RenderSize));
                            // The row must be entirely within the viewport vertically but only
                            // needs to overlap it horizontally.
                            if (bounds.Height > 0 && bounds.Top >= -.5 && bounds.Bottom <= viewport.ActualHeight + .5 && bounds.Right > 0 && bounds.Left < viewport.ActualWidth) visible.Add(entry);
                            if (visible.Count == 9) break;
                        }
                    }
                return visible.ToArray();
            };
            try
            {
                history.Items.Clear(); queue.Clear(); SearchBox.Clear(); previewOpen = previewPinned = largePreview = false; ApplyPreviewLayout();
                // Seeds 1000 favorites with 1200-character bodies, split into ten groups of 100
                // ("分组 0" to "分组 9"). Created times fall one second apart per index.
                for (int i = 0; i < 1000; i++) history.Items.Add(new Clip { Text = "查找目标 " + i + " " + new string('字', 1200), Favorite = true, FavoriteGroup = "分组 " + (i / 100), Created = DateTime.UtcNow.AddSeconds(-i) });
                foreach (string category in new[] { "全部", "收藏" })
                {
                    filter = category; Refresh(); await settle();
                    foreach (int index in new[] { 0, 500, 999 })
                    {
                        // Selects rows at the top, middle and end, then waits about 220 ms between
                        // two settles so the scroll and any delayed updates have landed before
                        // sampling.
                        HistoryList.SelectedItem = HistoryList.Items[index]; ScrollHistoryIntoView(selected); await settle(); await Task.Delay(220); await settle();
                        Clip[] expected = legacy();
                        check(VisibleQuickItems().SequenceEqual(expected), category + " 中段/边界编号保持逻辑顺序 index=" + index);
                        var timer = Stopwatch.StartNew();
                        for (int i = 0; i < 20; i++) VisibleQuickItems();
                        double viewportMs = timer.Elapsed.TotalMilliseconds / 20;
                        int events = 0;
                        // Counts only the notifications tied to the quick numbering and queue
                        // order.
                        PropertyChangedEventHandler count = (s, e) => { if (e.PropertyName == "QuickHint" || e.PropertyName == "QuickNumber" || e.PropertyName == "QueueOrderHint" || e.PropertyName == "HasQueueOrder") events++; };
                        foreach (Clip entry in history.Items) entry.PropertyChanged += count;
                        // The first call brings the hints up to date and the counter is then
                        // reset, so only repeat calls, which should change nothing, are counted.
                        UpdateQuickHints(); events = 0; timer.Restart();
                        for (int i = 0; i < 20; i++) UpdateQuickHints();
                        double hintsMs = timer.Elapsed.TotalMilliseconds / 20;
                        foreach (Clip entry in history.Items) entry.PropertyChanged -= count;
                        log.Add("METRIC category=" + category + " index=" + index + " viewportMs=" + viewportMs.ToString("F3") + " hintsMs=" + hintsMs.ToString("F3") + " redundantHintEvents=" + events);
                        check(events == 0, "重复刷新不重发编号通知 " + category + " index=" + index);
                        // The 50 ms limit applies to the average of 20 calls, not to a single
                        // call.
                        check(viewportMs < 50, "千条记录的可见行检查低于50毫秒 " + category + " index=" + index);
                    }
                    var timings = new List<double>();
                    for (int count = 0; count < 6; count++)
                    {
                        Stopwatch clock = Stopwatch.StartNew();
                        // Each pass times a match, a no-match and a cleared search, including
                        // layout settles, as one sample.
                        SearchBox.Text = "查找目标"; await settle();
                        SearchBox.Text = "不存在的检索结果"; await settle();
                        SearchBox.Clear(); await settle(); timings.Add(clock.Elapsed.TotalMilliseconds);
                    }
                    // With six sorted samples, ElementAt(3) is the fourth smallest, which is the
                    // upper of the two middle values.
                    log.Add("METRIC category=" + category + " searchThreeStatesMedianMs=" + timings.OrderBy(x => x).ElementAt(3).ToString("F2"));
                    check(HistoryList.Items.Count == 1000, "搜索清空恢复全部 " + category);
                }
                filter = "收藏"; Refresh(); await settle();
                // Collapsing the first group should drop its rows from both the reference and the
                // quick numbering.
                favoriteListGroups.Values.First(x => x.Key == "分组 0").IsExpanded = false; await settle();
                check(VisibleQuickItems().SequenceEqual(legacy()) && VisibleQuickItems().All(x => x.FavoriteGroup != "分组 0"), "折叠组不参与编号");
                // The large preview hides the list, so no row should count as visible.
                largePreview = previewOpen = true; ApplyPreviewLayout(); await settle();
                check(VisibleQuickItems().Length == 0, "放大预览隐藏列表后不保留可点击编号");
                return true;
            }
            catch (Exception ex) { log.Add("FAIL " + ex); return false; }
            finally { File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), log); }
        }

        private async Task<bool> RunResponsivenessSoak()
        {
            var report = new List<string>();
            var windows = new List<WeakReference>();
            var samples = new List<long[]>();
            string path = Path.ChangeExtension(previewPath, "checks.txt");
            var elapsed = Stopwatch.StartNew();
            Action<bool, string> check = (ok, name) => { report.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            Func<Task> settle = async () => { await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); UpdateLayout(); };
            try
            {
                history.Items.Clear(); queue.Clear(); SearchBox.Clear(); filter = "全部";
                for (int i = 0; i < 300; i++) history.Items.Add(new Clip { Text = "合成持续运行记录 " + i + new string('字', 1000), Source = "Synthetic" });
                Refresh(); await settle();
                int runs = capturedRefreshRuns;
                // Twenty scheduled refreshes before the dispatcher goes idle should collapse into
                // a single run of the refresh counter.
                for (int i = 0; i < 20; i++) ScheduleCapturedRefresh();
                await settle(); check(capturedRefreshRuns == runs + 1, "一批后台采集通知只刷新一次");
                Clip original = history.Items[100];
                // Opens a content editor for a favorite and leaves unsaved text in it, which the
                // cycles below must not lose or write back.
                original.Favorite = true; previewOpen = previewPinned = true; HistoryList.SelectedItem = original; OpenFavoriteContentEditor(original);
                TextEditorSurface draft = favoriteContentDrafts[original.Id]; draft.Editor.AppendText("未保存草稿");
                // 180 cycles with a one-second delay each take at least three minutes.
                for (int cycle = 0; cycle < 180; cycle++)
                {
                    var captured = new Clip { Text = "持续复制模拟 " + cycle, Source = "Synthetic" };
                    await history.AddResult(captured);
                    ScheduleCapturedRefresh(); await settle();
                    SearchBox.Text = "合成持续运行"; await settle();
                    SearchBox.Clear(); await settle();
                    if (HistoryList.Items.Count > 120) HistoryList.ScrollIntoView(HistoryList.Items[120]);
                    await settle();
                    // Every sixth cycle opens and closes a real settings window, 30 windows in
                    // all. Only weak references are kept, so they can be collected.
                    if (cycle % 6 == 0)
                    {
                        var center = new SettingsCenter(this); settingsCenter = center; center.Window.Show();
                        center.Navigate("界面", "外观"); await settle(); center.Navigate("历史", "搜索与排序"); await settle();
                        center.Window.Close(); windows.Add(new WeakReference(center)); settingsCenter = null; center = null;
                    }
                    if (cycle % 30 == 29)
                    {
                        await settle();
                        // Collecting, waiting for finalizers and collecting again lets objects
                        // freed by finalizers be reclaimed before memory is sampled.
                        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                        using (Process process = Process.GetCurrentProcess())
                        {
                            // Records managed heap size, private bytes and handle count. There are
                            // six samples, at cycles 30, 60 and so on up to 180.
                            process.Refresh(); long[] sample = { GC.GetTotalMemory(false), process.PrivateMemorySize64, process.HandleCount };
                            samples.Add(sample);
                            report.Add("cycle=" + (cycle + 1) + " managed=" + sample[0] + " private=" + sample[1] + " handles=" + sample[2] + " liveSettings=" + windows.Count(x => x.IsAlive));
                        }
                        report.Add("elapsedSeconds=" + elapsed.Elapsed.TotalSeconds.ToString("F1"));
                        File.WriteAllLines(path, report); // 每30轮落盘，避免长采样只有退出后才有证据。
                    }
                    await Task.Delay(1000);
                }
                check(draft.Guard.Dirty() && original.Text.IndexOf("未保存草稿", StringComparison.Ordinal) < 0, "反复采集、搜索、打开设置不丢草稿或修改原文");
                // Allows one settings window to stay alive, since the most recent one may still be
                // referenced.
                check(windows.Count(x => x.IsAlive) <= 1, "关闭的设置窗口可被回收");
                // Uses the second sample, at cycle 60, as the baseline, so warm-up growth before
                // it does not count toward the 16 MiB limit.
                check(samples.Last()[0] - samples[1][0] < 16L * 1024 * 1024, "稳定阶段托管保留内存增长小于16MiB（含新增记录）");
                check(samples.Last()[2] - samples[1][2] < 50, "稳定阶段句柄增长小于50");
                // Discards the draft editors and flushes pending vault writes before reporting
                // success.
                ClearFavoriteContentDrafts(); await vault.Flush();
                report.Add("Scope: 180 synthetic capture/search cycles, 30 real settings windows, periodic forced-GC retained-memory samples. Not hours-long unattended use or native cross-app paste.");
                return true;
            }
            catch (Exception ex) { report.Add("FAIL " + ex); return false; }
            finally { File.WriteAllLines(path, report); }
        }
    }
}
