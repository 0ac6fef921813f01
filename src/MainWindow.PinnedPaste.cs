/*
 * Covers the pinned paste panel and its self-checks. A foreground hook feeds TrackExternalTarget,
 * which records lastTarget and lastTargetPid while the panel is hidden or pinned. Send pastes into
 * that recorded window through the clipboard and an injected paste. While it runs, the sending,
 * deliveryTarget and pinnedDelivery fields redirect the hook to ObservePinnedDeliveryTarget, which
 * only flags target changes. A successful send stores a snapshot that RepeatSubmittedPaste can
 * paste again, and UpdatePinnedPasteChrome refreshes the hints and buttons from this shared state.
 * The preview-only probe methods drive these paths and write PASS/FAIL or timing lines to files
 * derived from previewPath; menu icons are picked by label keywords.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs only in preview with an output path. It calls the preview click handlers with null
        /// arguments in a fixed order, and each check reads the state the previous handler left
        /// behind, so reordering the calls changes what is tested. A selected image record must
        /// already exist, or the first check fails.
        /// </summary>
        void RunImagePreviewProbe()
        {
            if (!preview || string.IsNullOrWhiteSpace(previewPath)) return;
            var checks = new List<string>();
            // Records PASS or FAIL and carries on, so every check is reported even after a
            // failure; RunPinnedPasteChecks instead stops at the first failure.
            Action<bool, string> check = (ok, name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
            check(selected != null && selected.Png != null && DetailImage.Source == null,
                "Collapsed selection does not decode hidden detail image");
            Preview_Click(null, null);
            check(expandedClip != null && expandedClip.InlinePreview != null && DetailImage.Source == null,
                "Inline preview uses its own image without duplicate detail decode");
            ClosePreview_Click(null, null);
            check(expandedClip == null && DetailImage.Source == null,
                "Closing inline preview releases preview controls");
            LargePreview_Click(null, null);
            check(DetailImage.Source != null && DetailPanel.Visibility == Visibility.Visible,
                "Large preview loads visible original image");
            ClosePreview_Click(null, null);
            check(DetailImage.Source == null, "Closing large preview releases original reference");
            PinPreview_Click(null, null);
            check(DetailImage.Source != null && previewPinned, "Pinned preview loads image");
            ClosePreview_Click(null, null);
            check(DetailImage.Source == null && !previewPinned, "Unpin and close release image");

            // RunMixedImageProbe and RunPerformanceProbe write to the same .txt path, so each run
            // replaces the previous report.
            File.WriteAllLines(Path.ChangeExtension(previewPath, ".txt"), checks);
        }

        /// <summary>
        /// Builds six synthetic PNGs and a 1000-record history in which every tenth record is an
        /// image. It then scrolls through the list, timing layout and render each time. Pass
        /// requires that all 1000 records are listed, that fewer than 50 row containers are
        /// realized at once, and that the preview cache never exceeds its limit.
        /// </summary>
        void RunMixedImageProbe()
        {
            if (!preview || string.IsNullOrWhiteSpace(previewPath)) return;
            // Empties the history, queue and cache so that the counts and the cache peak reflect
            // only this corpus.
            history.Items.Clear(); queue.Clear(); PreviewCache.Clear();
            var images = new List<byte[]>();
            for (var p = 0; p < 6; p++)
            {
                // Pattern 5 is tall (600×2400), pattern 4 is wide (2400×1600) and the rest are
                // 960×540, so both extreme aspect ratios reach the preview code.
                int pixelWidth = p == 5 ? 600 : p == 4 ? 2400 : 960;
                int pixelHeight = p == 5 ? 2400 : p == 4 ? 1600 : 540;
                // Four bytes per pixel for Bgra32; the 2400×1600 pattern needs 2400*1600*4 =
                // 15,360,000 bytes.
                var pixels = new byte[pixelWidth * pixelHeight * 4];
                for (int y = 0; y < pixelHeight; y++)
                    for (int x = 0; x < pixelWidth; x++)
                    {
                        // Row-major byte offset; for width 960, pixel x=3, y=2 starts at
                        // (2*960+3)*4 = 7692.
                        int o = (y * pixelWidth + x) * 4;
                        // Each channel changes in bands of 8 or 16 pixels, shifted per pattern so
                        // the six images differ; for p=1 and x=16 blue is (2+23)%256 = 25.
                        pixels[o] = (byte)((x / 8 + p * 23) % 256);
                        pixels[o + 1] = (byte)((y / 8 + p * 41) % 256);
                        pixels[o + 2] = (byte)((x / 16 + y / 16 + p * 17) % 256);
                        pixels[o + 3] = 255;
                    }
                // Stride is one row of Bgra32 bytes, pixelWidth*4, matching the buffer layout
                // above.
                var bitmap = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96, PixelFormats.Bgra32,
                    null, pixels, pixelWidth * 4);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var png = new MemoryStream()) { encoder.Save(png); images.Add(png.ToArray()); }
            }
            for (var i = 0; i < 1000; i++)
            {
                var item = new Clip
                {
                    Text = "混合历史 " + i + " · 合成验收文字",
                    Source = "Synthetic", Created = DateTime.UtcNow.AddSeconds(-i)
                };
                if (i % 10 == 0)
                {
                    // Every tenth record is an image, so there are 100 images cycling through 6
                    // patterns. The label text must match the sizes chosen above.
                    var imageIndex = (i / 10) % images.Count;
                    // Record 50 gives index 5 and the label "600 × 2400"; record 60 wraps back to
                    // index 0 and "960 × 540".
                    item.Kind = "图片"; item.Text = imageIndex == 5 ? "600 × 2400" :
                        imageIndex == 4 ? "2400 × 1600" : "960 × 540";
                    // Cloning gives every image record its own byte array, so the 100 records do
                    // not share one buffer.
                    item.Png = (byte[])images[imageIndex].Clone();
                }
                history.Items.Add(item);
            }
            // Forces a layout pass and renders the whole window content into an offscreen bitmap,
            // so the timings include real rendering work; the bitmap itself is discarded. The cast
            // assumes Content is a FrameworkElement.
            Action layout = () =>
            {
                UpdateLayout();
                var root = (FrameworkElement)Content;
                var target = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                target.Render(root);
            };
            var timer = Stopwatch.StartNew();
            Refresh();
            layout();
            long initialMs = timer.ElapsedMilliseconds;
            var samples = new List<long>();
            int maximumRealized = 0;
            long maximumCacheBytes = 0;
            // Scroll targets are 0, 20, …, 980 (50 positions), then the last row 999 and back to
            // 0, which gives the 52 samples named in the report.
            foreach (int index in Enumerable.Range(0, 50).Select(x => x * 20).Concat(new[] { 999, 0 }))
            {
                timer.Restart();
                HistoryList.ScrollIntoView(HistoryList.Items[index]);
                layout();
                samples.Add(timer.ElapsedMilliseconds);
                // Counts the rows that currently have a generated container; with row
                // virtualization this stays near the visible count rather than 1000.
                maximumRealized = Math.Max(maximumRealized, Enumerable.Range(0, HistoryList.Items.Count)
                    .Count(i => HistoryList.ItemContainerGenerator.ContainerFromIndex(i) != null));
                maximumCacheBytes = Math.Max(maximumCacheBytes, PreviewCache.Bytes);
            }
            // Sorting lets an index serve as a percentile. With 52 samples the p95 index is
            // ceil(52*0.95)-1 = 49, and Last() is the maximum.
            samples.Sort();
            bool pass = HistoryList.Items.Count == 1000 && maximumRealized < 50 &&
                maximumCacheBytes <= PreviewCache.Limit;
            File.WriteAllLines(Path.ChangeExtension(previewPath, ".txt"), new[]
            {
                (pass ? "PASS" : "FAIL") + " mixed-image layout/cache checks",
                "Version: " + typeof(MainWindow).Assembly.GetName().Version,
                "Scene: " + scene,
                "Corpus: 100 distinct image records / 900 text records; 6 synthetic patterns including 2400x1600 and 600x2400",
                "Logical payload bytes: " + Enumerable.Sum(history.Items, item => item.Bytes),
                "Initial refresh/layout/render ms: " + initialMs,
                "52 scroll-to/layout/render samples; p95 ms: " + samples[(int)Math.Ceiling(samples.Count * 0.95) - 1] + "; max ms: " + samples.Last(),
                "Max realized rows: " + maximumRealized,
                "Max cached decoded pixel bytes: " + maximumCacheBytes,
                "Managed memory before collection: " + GC.GetTotalMemory(false),
                "Scope: in-memory synthetic PNG workload, programmatic scroll-to and WPF render; excludes cold filesystem load, native wheel latency and compositor frame rate."
            });
        }

        /// <summary>
        /// Fills the history with 1000 large text records, then times the initial refresh, the
        /// first search and a repeated identical search. The report includes cache hits, result
        /// count, realized rows and managed memory.
        /// </summary>
        void RunPerformanceProbe()
        {
            if (!preview || string.IsNullOrWhiteSpace(previewPath)) return;
            history.Items.Clear();
            queue.Clear();
            // The search phrase sits after 24000 filler characters, so every record matches only
            // at its very end.
            for (int i = 0; i < 1000; i++) history.Items.Add(new Clip
            {
                Text = "记录 " + i + "\n" + new string('x', 24000) + "\n性能目标 命中末尾",
                Source = "Synthetic", Created = DateTime.UtcNow.AddSeconds(-i)
            });
            var timer = Stopwatch.StartNew();
            Refresh(); UpdateLayout();
            // Unlike the mixed-image probe, this render action does not call UpdateLayout itself;
            // each timed step calls it first.
            Action layout = () =>
            {
                var root = (FrameworkElement)Content;
                var target = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                target.Render(root);
            };
            layout();
            long initial = timer.ElapsedMilliseconds;
            timer.Restart();
            // The timed span runs from setting the query through FlushSearchRefresh, layout and
            // render.
            SearchBox.Text = "性能目标 命中末尾";
            FlushSearchRefresh(); UpdateLayout(); layout();
            long firstSearch = timer.ElapsedMilliseconds;
            // Clearing the diagnostics here means Hits counts only the repeated refresh below.
            SearchMatchCache.ResetDiagnostics();
            timer.Restart(); Refresh(); UpdateLayout(); layout();
            long repeatedSearch = timer.ElapsedMilliseconds;
            int realized = Enumerable.Range(0, HistoryList.Items.Count)
                .Count(i => HistoryList.ItemContainerGenerator.ContainerFromIndex(i) != null);
            var result = "Version: " + typeof(MainWindow).Assembly.GetName().Version + Environment.NewLine +
                "Scene: " + scene + Environment.NewLine +
                "Synthetic records: 1000 x 24000 characters plus labels" + Environment.NewLine +
                "Initial refresh/layout/render ms: " + initial + Environment.NewLine +
                "Search/layout/render ms: " + firstSearch + Environment.NewLine +
                "Repeated same-query refresh/layout/render ms: " + repeatedSearch + Environment.NewLine +
                "Repeated query cache hits: " + SearchMatchCache.Hits + Environment.NewLine +
                "Search results: " + HistoryList.Items.Count + Environment.NewLine +
                "Realized row containers: " + realized + Environment.NewLine +
                "Managed memory bytes: " + GC.GetTotalMemory(false) + Environment.NewLine +
                "Scope: in-memory text history; excludes encrypted startup loading, disk I/O, image decoding and actual keyboard latency.";
            File.WriteAllText(Path.ChangeExtension(previewPath, ".txt"), result);
        }
        /// <summary>
        /// Runs history.UpdateResult for every item concurrently and succeeds only if all calls
        /// return true; an empty array yields true. The failure status appears only when not
        /// exiting and at least one item is still listed as unpersisted in the vault. The result is
        /// returned either way.
        /// </summary>
        async Task<bool> SaveReuseMetadata(Clip[] items)
        {
            var ok = (await Task.WhenAll(items.Select(history.UpdateResult))).All(x => x);
            if (!ok && !exiting &&
                items.Any(x => vault.UnpersistedRecordIds.Contains(x.Id)))
                SetStatus("内容已输出，使用记录尚未保存 · 点击恢复记录重试", false);
            return ok;
        }
        /// <summary>
        /// Flushes the vault first, so that UnpersistedRecordIds is read only after the flush. It
        /// then retries the non-temporary history records still listed there. It returns true
        /// without any calls when none remain.
        /// </summary>
        async Task<bool> RetryPendingHistory()
        {
            await vault.Flush();
            var ids = vault.UnpersistedRecordIds;
            var pending = history.Items.Where(x => ids.Contains(x.Id) && !x.Temporary).ToArray();
            if (pending.Length == 0) return true;
            return (await Task.WhenAll(pending.Select(history.UpdateResult))).All(x => x);
        }
        // Unhooked in Window_Closing; null in preview runs or when the hook could not be set.
        IDisposable foregroundWatch;
        // The output of the last successful send and whether it went out as plain text; the repeat
        // button pastes exactly this again.
        Clip lastSubmittedPaste;
        bool lastSubmittedPlain;
        // The window and process a running send is frozen to; a pinned send watches the foreground
        // and marks any other window seen meanwhile.
        IntPtr deliveryTarget;
        uint deliveryTargetPid;
        /// <summary>
        /// pinnedDelivery copies Topmost when a send starts. pinnedTargetChanged is reset at each
        /// send start and set only by ObservePinnedDeliveryTarget.
        /// </summary>
        bool pinnedDelivery, pinnedTargetChanged;
        void WindowPin_Click(object sender, RoutedEventArgs e)
        {
            // A pinned panel stays in front after each paste and keeps tracking the last external
            // window; focus returns to the panel input rather than staying on the pin button.
            Topmost = !Topmost;
            // Topmost decides which hints and buttons are shown, so the chrome is rebuilt right
            // after toggling it.
            UpdatePinnedPasteChrome();
            if (IsVisible && !locked && !exiting) FocusPanelInput();
        }
        /// <summary>
        /// The foreground hook is installed on SourceInitialized, once the window exists natively.
        /// It is skipped in preview, so foregroundWatch stays null there. Visibility changes
        /// refresh the chrome.
        /// </summary>
        void InitializePinnedPaste()
        {
            SourceInitialized += (s, e) => { if (!preview) foregroundWatch = Native.WatchForeground(TrackExternalTarget); };
            IsVisibleChanged += (s, e) => UpdatePinnedPasteChrome();
        }
        /// <summary>
        /// The hook can call this off the UI thread, so the call is queued back onto the dispatcher
        /// unless shutdown has started. The global number target is observed before any guard.
        /// During a send, the window only feeds change detection and does not replace lastTarget.
        /// While an unpinned panel is visible, the remembered target is not replaced.
        /// </summary>
        void TrackExternalTarget(IntPtr window)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke((Action)(() => TrackExternalTarget(window)));
                return;
            }
            ObserveGlobalNumberTarget(window);
            if (!ready || locked || exiting || quitting || !ValidExternal(window)) return;
            if (sending)
            {
                ObservePinnedDeliveryTarget(window, Native.Pid(window));
                return;
            }
            if (IsVisible && !Topmost) return;
            // The process id is stored with the handle so later checks can reject the handle once
            // it belongs to another process.
            lastTarget = window; lastTargetPid = Native.Pid(window);
            UpdatePinnedPasteChrome(); UpdateQuickHints();
        }
        void ObservePinnedDeliveryTarget(IntPtr window, uint pid)
        {
            // The flag is only ever set here and never cleared, so a target that switches away and
            // back still counts as changed until the caller resets it. A probe checks exactly
            // this. A matching handle with a different process id also counts as a change.
            if (pinnedDelivery && (window != deliveryTarget || pid != deliveryTargetPid))
                pinnedTargetChanged = true;
        }
        /// <summary>
        /// Matching ignores case, so "Code" maps to "VS Code". Null or blank names give "未确认", and
        /// unknown names are returned unchanged.
        /// </summary>
        static string PasteAppName(string process)
        {
            switch ((process ?? "").ToLowerInvariant())
            {
                case "wps": case "wpp": case "et": return "WPS";
                case "code": return "VS Code";
                case "notepad": return "记事本";
                case "chrome": return "Chrome";
            }
            return string.IsNullOrWhiteSpace(process) ? "未确认" : process;
        }
        /// <summary>
        /// Repeating needs a stored snapshot whose sources are still present in the history, and no
        /// lock, exit or running send.
        /// </summary>
        bool CanRepeatPaste
        {
            get
            {
                return lastSubmittedPaste != null && !locked && !exiting && !sending &&
                    lastSubmittedPaste.HasSources(history.Items);
            }
        }
        void UpdatePinnedPasteChrome()
        {
            // Returns early until the named controls exist, since the handlers above can fire
            // before then.
            if (PasteTargetHint == null) return;
            // The target counts as ready only while the handle is valid and still belongs to the
            // recorded process.
            bool targetReady = ValidExternal(lastTarget) && Native.Pid(lastTarget) == lastTargetPid;
            var app = targetReady ? PasteAppName(Native.ProcessName(lastTarget)) : "未确认";
            PasteTargetHint.Text = "目标：" + app;
            PasteTargetHint.ToolTip = targetReady ? "粘贴到 " + app + " · 发送开始后固定目标" : "先切到目标输入框，再返回面板";
            if (Topmost)
                WindowPinButton.ToolTip = "取消窗口置顶 · 已置顶\n" + PasteTargetHint.Text + "\n" + PasteTargetHint.ToolTip;
            else
                WindowPinButton.ClearValue(ToolTipProperty);
            // Pinned mode swaps the keyboard hint for the target hint. The repeat button appears
            // only when pinned and a snapshot exists, and it is enabled only when repeating is
            // allowed and the target is ready.
            PasteTargetHint.Visibility = Topmost ? Visibility.Visible : Visibility.Collapsed;
            StatusKeyboardHint.Visibility = Topmost ? Visibility.Collapsed : Visibility.Visible;
            RepeatPasteButton.Visibility = Topmost && lastSubmittedPaste != null ? Visibility.Visible : Visibility.Collapsed;
            RepeatPasteButton.IsEnabled = CanRepeatPaste && targetReady;
            Button repeatButton;
            // The sidebar copy of the repeat command, when present, follows the same enabled
            // state.
            if (sidebarButtons.TryGetValue("repeatpaste", out repeatButton))
                repeatButton.IsEnabled = RepeatPasteButton.IsEnabled;
            RepeatPasteButton.ToolTip = lastSubmittedPaste == null ? "发送后可手动重贴" :
                "向当前目标重贴上次已发送内容：" + Truncate(lastSubmittedPaste.Title, 36) + " · 不推进队列";
            UpdateStatusVisibility();
        }
        void RememberSubmittedPaste(Clip item, bool plain, string edited)
        {
            // The probe requires this snapshot to be a separate object, so later
            // edits to the history record do not change what gets repasted.
            lastSubmittedPaste = item.BackupSnapshot();
            // An edited draft always counts as plain output, whatever the caller passed.
            lastSubmittedPlain = plain || edited != null;
            if (edited != null)
            {
                // The draft replaces the text, and the rich formats, files and image are dropped,
                // so a repaste sends exactly the plain text that went out.
                lastSubmittedPaste.Text = edited;
                lastSubmittedPaste.Html = lastSubmittedPaste.Rtf = null;
                lastSubmittedPaste.Files = null; lastSubmittedPaste.Png = null;
            }
        }
        void ClearSubmittedPaste()
        {
            lastSubmittedPaste = null; UpdatePinnedPasteChrome();
        }
        /// <summary>
        /// Re-issues a native window-position call for this panel, but only while it is pinned,
        /// visible, has a handle, and is neither locked nor exiting.
        /// </summary>
        void KeepPinnedPanelVisible()
        {
            if (Topmost && IsVisible && handle != IntPtr.Zero && !locked && !exiting)
                Native.SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, 19u);
        }
        async Task<bool> RepeatSubmittedPaste()
        {
            if (!CanRepeatPaste)
            {
                SetStatus("没有可重贴的已发送内容，请重新选择条目", false);
                return false;
            }
            // On success, Send snapshots this object again through RememberSubmittedPaste, so the
            // repeat remains available afterwards.
            var snapshot = lastSubmittedPaste;
            var plain = lastSubmittedPlain;
            // A repaste goes to the last recorded target and process and does not advance the
            // queue, which the probe checks.
            return await Send(snapshot, plain, lastTarget, lastTargetPid, true, null, null);
        }
        async void RepeatPaste_Click(object sender, RoutedEventArgs e) { await RepeatSubmittedPaste(); }
        async void Paste_Click(object sender, RoutedEventArgs e)
        {
            // Like Plain_Click: the draft while one is edited in the preview, otherwise the selected record.
            if (InlineTextEditing) await PasteFavoriteContent(CurrentTextEditor);
            else await PasteCurrentSelection();
        }
        /// <summary>
        /// Pastes the single selected record into the remembered target. A text selection in the
        /// reading view goes out instead, always as exact plain text.
        /// </summary>
        async Task<bool> PasteCurrentSelection(bool plain = false)
        {
            // Refuses while locked, exiting or sending, and whenever RequireSingleOutput rejects
            // the current selection.
            if (locked || exiting || sending || !RequireSingleOutput()) return false;
            var item = selected; var part = PreviewSelectionOutput();
            // A reading-view text selection wins and is always plain. Otherwise the plain argument
            // applies, or DefaultPlain(item) decides when it is false.
            return await Send(part ?? item, part != null || plain || DefaultPlain(item), lastTarget, lastTargetPid, true);
        }
        /// <summary>
        /// Sends one entry into an external window: brings the window forward, writes the clipboard,
        /// waits for it to settle and injects Ctrl+V, stopping as soon as the window, its process or
        /// the clipboard changes. restore shows the panel again after a failure, and failed also
        /// receives the failure text. Preview runs never touch the clipboard or other windows.
        /// </summary>
        async Task<bool> Send(Clip item, bool plain, IntPtr target, uint pid, bool restore = false, string edited = null, Action<string> failed = null)
        {
            if (item == null || locked || exiting || sending) return false;
            // In preview it returns false with a status, before anything touches the clipboard or
            // another window.
            if (preview) { SetStatus("演示模式不发送粘贴 · 未访问系统剪贴板", false); return false; }
            var attempt = new PasteAttempt { window = this, onFailure = failed, restore = restore, item = item, target = target, targetPid = pid };
            // Both precondition failures go through attempt.Fail before any delivery state is set,
            // so nothing needs undoing.
            if (!item.HasSources(history.Items)) return attempt.Fail("来源记录已清理，本次内容未输出");
            // The target must still be valid and owned by the same process recorded when it was
            // captured.
            if (!ValidExternal(target) || Native.Pid(target) != pid) return attempt.Fail("先点击目标输入框，再返回面板粘贴");
            // inputHeld holds the modifier query itself rather than its result, so it can be
            // evaluated again later.
            var focus = new PasteFocus { attempt = attempt, inputHeld = Native.ModifiersDown };
            var result = DeliveryResult.PasteFailed; Exception error = null;
            // sending blocks reentry and makes TrackExternalTarget report to
            // ObservePinnedDeliveryTarget. Resetting pinnedTargetChanged keeps a change seen
            // during an earlier send from stopping this one.
            sending = true; deliveryTarget = target; deliveryTargetPid = pid; pinnedDelivery = Topmost; pinnedTargetChanged = false;
            SuspendPickerForPaste(); UpdateQueue();
            try
            {
                // An edited draft forces plain output, matching what RememberSubmittedPaste stores
                // on success.
                focus.data = ClipboardCodec.Output(item, plain || edited != null, edited);
                // PasteDelivery receives the steps as callbacks: target validity, modifier state,
                // a 30 ms wait, clipboard write, paste injection, clipboard availability, an
                // unchanged-clipboard check, a 10 ms wait and focusing the target.
                result = await PasteDelivery.Execute(attempt.TargetStillValid, focus.inputHeld, () => Task.Delay(30), focus.WriteClipboard, Native.SendPaste,
                    attempt.ClipboardAvailable, focus.ClipboardUnchanged, () => Task.Delay(10), focus.FocusTarget);
            }
            catch (Exception ex) { error = ex; }
            finally { sending = pinnedDelivery = false; }
            if (!exiting) UpdateQueue();
            // A thrown exception takes precedence over whatever result was recorded.
            if (error != null) return attempt.Fail(ClipboardFailure.Current(error));
            // The modifier-held case must stay above the plain TargetChanged case, or it would
            // never be chosen. PasteFailed and any other result fall through to the last message.
            if (result != DeliveryResult.Pasted) return attempt.Fail(result switch
            {
                DeliveryResult.TargetChanged when Native.ModifiersDown() => "组合键尚未松开，本次未发送，请松开后重试。",
                DeliveryResult.TargetChanged => "目标窗口已变化，已停止发送",
                DeliveryResult.TargetChangedAfterCopy => "目标窗口已变化，未发送粘贴；内容已在剪贴板，可手动粘贴",
                DeliveryResult.ClipboardBusyAfterCopy => "剪贴板持续被占用，未发送粘贴；内容已在剪贴板，可稍后手动粘贴",
                DeliveryResult.ClipboardReplaced => "剪贴板已被其他程序改写，已停止发送，未粘贴",
                _ => "粘贴输入被系统阻止，队列未前进；请检查目标窗口权限"
            });
            // Only a confirmed paste stores the repeat snapshot and reuse record. The chrome
            // update comes last, so the repeat button sees the new snapshot.
            RememberSubmittedPaste(item, plain, edited);
            RecordReuse(item, false);
            ShowOutputReminder(false, focus.data);
            SetStatus("已发送粘贴 · 请在目标应用确认结果", true);
            UpdatePinnedPasteChrome();
            return true;
        }
        /// <summary>
        /// Each check throws on failure, so the run stops at the first failed check. The catch
        /// writes the results gathered so far plus the failure, then shuts the application down
        /// with exit code 1. Success writes every result to the checks file and returns true.
        /// </summary>
        async Task<bool> RunPinnedPasteChecks()
        {
            var checks = new List<string>();
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            try
            {
                ClearFavoriteContentDrafts(); history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear();
                var item = new Clip { Text = "置顶点贴验收\r\n  保留原始内容", Html = "<b>原格式</b>",
                    Temporary = true, Source = "合成验收" };
                history.Items.Add(item);
                Refresh(); HistoryList.SelectedItem = item;
                // Starts from the unpinned state so the first check sees the ordinary status
                // layout.
                Topmost = false; SetStatus("记录中 · 本地加密保存", false); UpdatePinnedPasteChrome();
                check(PasteTargetHint.Visibility == Visibility.Collapsed &&
                    StatusKeyboardHint.Visibility == Visibility.Visible && StatusBar.Visibility == Visibility.Collapsed,
                    "普通模式保留原来的简洁状态栏");
                // Pins through the real click handler; the short delay lets layout and tooltips
                // settle before they are read.
                WindowPin_Click(null, null); UpdateLayout();
                await Task.Delay(100);
                check(Topmost && StatusBar.Visibility == Visibility.Collapsed &&
                    WindowPinButton.ToolTip.ToString().Contains("目标：") && !StatusKeyboardHint.IsVisible,
                    "置顶时普通信息收起，目标改由置顶按钮提示显示");
                check(PasteAppName("wps") == "WPS" && PasteAppName("Code") == "VS Code" &&
                    PasteAppName("notepad") == "记事本" && PasteAppName("chrome") == "Chrome",
                    "常用目标应用使用简短可读名称");
                check(RepeatPasteButton.Visibility == Visibility.Collapsed && !CanRepeatPaste,
                    "未发送过内容时不显示无效重贴按钮");
                // The encoded bytes taken before any pin or snapshot work are compared at the end
                // to prove the record was not changed.
                var original = Codec.Encode(item);
                RememberSubmittedPaste(item, false, null); UpdatePinnedPasteChrome();
                check(CanRepeatPaste && !ReferenceEquals(lastSubmittedPaste, item) &&
                    lastSubmittedPaste.Text == item.Text && lastSubmittedPaste.Html == item.Html,
                    "手动重贴保存已发送内容与格式的独立快照");
                // In this run no external target has been confirmed, so the repeat entry is
                // visible but disabled.
                check(RepeatPasteButton.IsVisible && !RepeatPasteButton.IsEnabled,
                    "目标尚未确认时重贴入口保持禁用");
                var appMenu = new ContextMenu(); PopulateAppMenu(appMenu);
                check(appMenu.Items.OfType<MenuItem>().Any(x => x.Header.ToString().Contains("重贴上次已发送内容")),
                    "普通模式也可从应用菜单手动重贴");
                item.Text = "后来的修改";
                check(lastSubmittedPaste.Text != "后来的修改", "原记录后续修改不改写已发送文本快照");
                item.Text = "置顶点贴验收\r\n  保留原始内容";
                RememberSubmittedPaste(item, false, "只发送这段");
                check(lastSubmittedPlain && lastSubmittedPaste.Text == "只发送这段" &&
                    lastSubmittedPaste.Html == null && lastSubmittedPaste.Files == null,
                    "本次编辑输出的重贴快照保持精确纯文本");
                // Queue position is read right after adding the item, showing that storing a
                // snapshot does not advance the queue.
                queue.Add(item); var queuedPosition = queue.Position;
                check(queue.Position == queuedPosition && queue.Items.Count == 1, "保存重贴快照不会自动重发或推进队列");

                // ObservePinnedDeliveryTarget only compares numbers, so plain handle and id values
                // drive each case: same pair, different pair, switching back, same handle with a
                // new id, and an unpinned send.
                deliveryTarget = new IntPtr(101); deliveryTargetPid = 11; pinnedDelivery = true; pinnedTargetChanged = false;
                ObservePinnedDeliveryTarget(deliveryTarget, 11); check(!pinnedTargetChanged, "同一冻结窗口与进程不触发错误中断");
                ObservePinnedDeliveryTarget(new IntPtr(202), 22); check(pinnedTargetChanged, "发送途中观察到不同外部目标即标记停止");
                ObservePinnedDeliveryTarget(new IntPtr(101), 11); check(pinnedTargetChanged, "目标切走后再切回来也不能继续原发送");
                pinnedTargetChanged = false; ObservePinnedDeliveryTarget(deliveryTarget, 99); check(pinnedTargetChanged, "窗口句柄相同但进程改变仍停止发送");
                pinnedDelivery = false; pinnedTargetChanged = false;
                ObservePinnedDeliveryTarget(new IntPtr(303), 33); check(!pinnedTargetChanged, "非置顶发送仍使用原有窗口校验");

                // At 420×580 with an 80-character target name, the hint must stay within 120.5
                // pixels and the repeat button must end inside the window (1 pixel tolerance).
                Width = 420; Height = 580;
                PasteTargetHint.Text = "目标：" + new string('W', 80);
                UpdateLayout(); await Task.Delay(100);
                var hintRight = PasteTargetHint.TranslatePoint(new Point(), this);
                var repeatRight = RepeatPasteButton.TranslatePoint(new Point(), this);
                check(PasteTargetHint.ActualWidth <= 120.5 && hintRight.X >= 0 &&
                    repeatRight.X + RepeatPasteButton.ActualWidth <= ActualWidth + 1,
                    "小窗口中的目标与重贴入口不越界");
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "pinned.png"));
                // Emptying the history removes the snapshot's sources, so HasSources fails and
                // repeating is disabled.
                history.Items.Clear(); UpdatePinnedPasteChrome();
                check(!CanRepeatPaste && !RepeatPasteButton.IsEnabled, "来源清理后禁止重贴旧输出");
                ClearSubmittedPaste();
                check(lastSubmittedPaste == null && RepeatPasteButton.Visibility == Visibility.Collapsed,
                    "清理会话时移除重贴快照");
                // The record is added back before re-encoding, so the comparison covers the same
                // record that was snapshotted.
                history.Items.Add(item);
                check(Codec.Encode(item).SequenceEqual(original), "置顶与重贴设置不改写原记录内容和元数据");
                queue.Clear(); Topmost = false; UpdatePinnedPasteChrome();
                checks.Add("Scope: WPF layout, replay snapshot and delivery invalidation state; real pinned visibility, foreground tracking, interrupts and received content require native acceptance.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception failure)
            {
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"),
                    checks.Concat(new[] { "FAIL " + failure }));
                // Sets quitting before closing, then ends the application with exit code 1 so the
                // failure is visible to whatever launched the run.
                quitting = true; Close(); Application.Current.Shutdown(1); return false;
            }
        }
        /// <summary>
        /// Recurses into submenu items first, then gives each item without an icon a stroked glyph.
        /// The stroke is bound to the item's Foreground, so the icon follows its text color. The
        /// 24-unit canvas is scaled down to 16 pixels. Items whose label matches no keyword keep no
        /// icon.
        /// </summary>
        void MenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            if (item == null) return;
            foreach (var child in item.Items.OfType<MenuItem>()) MenuItem_Loaded(child, e);
            if (item.Icon != null) return;
            var label = Convert.ToString(item.Header);
            var data = MenuGlyph(label);
            if (data == null) return;
            var path = new Shapes.Path { Data = data, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round};
            path.SetBinding(Shapes.Path.StrokeProperty, new Binding("Foreground") { Source = item });
            var box = new Canvas { Width = 24, Height = 24 }; box.Children.Add(path);
            item.Icon = new Viewbox { Width = 16, Height = 16, Child = box,
                SnapsToDevicePixels = false, IsHitTestVisible = false };
            // "下移" reuses the Collapse glyph that "上移" gets, turned 180 degrees about its center.
            if (label == "下移")
            {
                ((Viewbox)item.Icon).RenderTransformOrigin = new Point(.5, .5);
                ((Viewbox)item.Icon).RenderTransform = new RotateTransform(180);
            }
        }
        /// <summary>
        /// The first matching rule wins, so order matters. "纯文本粘贴" gets Plain before the generic
        /// paste rule, and "复制色值" gets Photo before the generic copy rule. A label containing both
        /// "删除" and "队列" gets Delete. "便签" with "置顶" falls through to Pin. Unmatched labels return
        /// null.
        /// </summary>
        Media.Geometry MenuGlyph(string label)
        {
            if (label.Contains("删除") || label.Contains("移除") || label.Contains("清空")) return DesignIcons.Delete;
            // && binds tighter than ||, so this matches "代码片段", or labels containing both "代码" and
            // "折行".
            if (label.Contains("代码片段") || label.Contains("代码") && label.Contains("折行")) return DesignIcons.Code;
            if (label.Contains("纯文本粘贴") || label.Contains("粘贴路径")) return DesignIcons.Plain;
            if (label.Contains("粘贴")) return DesignIcons.Paste;
            if (label.Contains("复制色值") || label.StartsWith("HEX") || label.StartsWith("RGB") || label.StartsWith("HSL")) return DesignIcons.Photo;
            if (label.Contains("复制")) return DesignIcons.Copy;
            if (label == "上移" || label == "下移") return DesignIcons.Collapse;
            if (label.Contains("停止")) return DesignIcons.Pause;
            if (label.Contains("队列")) return label.Contains("加入") ? DesignIcons.AddQueue : DesignIcons.Queue;
            if (label.Contains("收藏分组") || label.Contains("文件夹") || label.Contains("文件引用")) return DesignIcons.Folder;
            if (label.Contains("收藏")) return DesignIcons.Favorite;
            if (label.Contains("双栏")) return (Media.Geometry)FindResource("PreviewColumnsGlyph");
            if (label.Contains("便签") && !label.Contains("置顶")) return (Media.Geometry)FindResource("ReadingNoteGlyph");
            if (label.Contains("置顶") || label.Contains("固定")) return DesignIcons.Pin;
            if (label.Contains("识别")) return DesignIcons.Ocr;
            if (label.Contains("撤销") || label.Contains("重做")) return DesignIcons.History;
            if (label.Contains("全选")) return DesignIcons.Check;
            if (label.Contains("剪切")) return DesignIcons.Edit;
            if (label.Contains("编辑") || label.Contains("备注")) return DesignIcons.Edit;
            if (label.Contains("大图") || label.Contains("展开") || label.Contains("收起")) return DesignIcons.Expand;
            if (label.Contains("图片") || label.Contains("参考图") || label.Contains("裁剪")) return DesignIcons.Photo;
            if (label.Contains("浏览器") || label.Contains("链接")) return DesignIcons.Link;
            if (label.Contains("来源")) return DesignIcons.App;
            if (label.Contains("合并") || label.Contains("比较") || label.Contains("模板")) return DesignIcons.Process;
            if (label.Contains("管理") || label.Contains("设置")) return DesignIcons.Settings;
            if (label.Contains("详情") || label.Contains("关于")) return DesignIcons.Info;
            if (label.Contains("拖出")) return DesignIcons.File;
            if (label.Contains("暂停")) return DesignIcons.Pause;
            if (label.Contains("恢复")) return DesignIcons.Play;
            if (label.Contains("忽略")) return DesignIcons.IgnoreClipboard;
            if (label.Contains("临时")) return DesignIcons.Temporary;
            if (label.Contains("退出")) return DesignIcons.Close;
            return null;
        }
    }
}
