/*
 * Runs the main window's startup when it loads and picks one of several mutually exclusive paths
 * from the previewMode string. Preview modes fill the history with synthetic clips, run checks
 * chosen by substrings of that string, and may render the window to a PNG at previewPath and shut
 * down; these paths never load the vault or listen to the clipboard. The normal path loads saved
 * history on a worker thread, then registers the clipboard listener, tray, session-switch handler
 * and maintenance timer. State shared with the rest of the class (history, queue, the filter
 * fields, ready, paused, exiting and quitting) is set here in a fixed order, and the exit flags
 * are checked again after the load await.
 */
using Markdig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace BelvoFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Because this handler is async void, each await hands control back to the dispatcher, so
    /// other window events can run in between, and an exception from it is raised on the dispatcher
    /// rather than returned to a caller.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If an exit has already started before Loaded fires, nothing is seeded, loaded or
        // registered.
        if (exiting) return;
        // This mode uses three fixed clips instead of saved history and sets up no clipboard
        // listener or tray; it starts the maintenance timer and then hides the window.
        if (previewMode == "input-session-validation")
        {
            // The three clips get creation times of now, one minute ago and two minutes ago, so
            // their times are distinct and descending.
            history.Items.Add(new Clip { Text = "SESSION-PASTE-ONE", Source = "合成验收", Created = DateTime.UtcNow });
            history.Items.Add(new Clip { Text = "中文输入验证 · 第二条", Source = "合成验收", Created = DateTime.UtcNow.AddMinutes(-1) });
            history.Items.Add(new Clip { Text = "search Alpha 灵感2026", Source = "合成验收", Created = DateTime.UtcNow.AddMinutes(-2) });
            ready = true; Refresh(); maintenance.Start();
            // Hide is queued with BeginInvoke, so it runs after this handler returns instead of in
            // the middle of the load pass.
            Dispatcher.BeginInvoke(new Action(Hide));
            return;
        }
        // Every route through this preview block returns before the vault load further down, so
        // these modes never read or change stored history.
        if (preview)
        {
            // A screenshot mode must not inherit the user's real clipboard. Empty review samples
            // only its explicit empty-state branch without mutating the protected user history.
            if (previewMode != "empty") SeedPreview();
            // Modes are tested with Contains, so one mode string can switch on several features;
            // for example "listpolish-compact" seeds the list-polish data and also resizes the
            // window to 560 by 580.
            if (previewMode.Contains("listpolish") || previewMode.Contains("polishfixture"))
            {
                SeedListPolish();
            }
            if (previewMode.Contains("imagepreviewpolish") || previewMode.Contains("sidebartoggle")) SeedImagePreviewPolish();
            if (previewMode.Contains("compact")) { Width = 560; Height = 580; }
            // With Take(3), when fewer than three clips exist only the ones present are marked;
            // all of them go into the same favorite group and the filter switches to favorites.
            if (previewMode.Contains("favorites"))
            {
                filter = "收藏";
                foreach (var clip in history.Items.Take(3)) { clip.Favorite = true; clip.FavoriteGroup = "常用片段"; }
            }
            ready = true; Refresh();
            if (previewMode.Contains("search")) SearchBox.Text = "灵感";
            // The mixed-image probe wins over the stress probe, and the stress probe is also
            // skipped when favoritegroups appears in the mode.
            if (previewMode.Contains("mixedimages")) RunMixedImageProbe();
            else if (previewMode.Contains("stress") && !previewMode.Contains("favoritegroups")) RunPerformanceProbe();
            HistoryList.SelectedIndex = 0;
            if (previewMode.StartsWith("share")) PrepareSharePage();
            // Each awaited check returns a bool, and false ends the handler at once, skipping
            // later checks, the status text and the screenshot; a mode that names several checks
            // runs them in the order written here.
            if (previewMode.Contains("favoritegroups") && !await RunFavoriteListProbe()) return;
            if (previewMode.Contains("favoritecontent") && !await RunFavoriteContentProbe()) return;
            if (previewMode.Contains("unifiedfavorite") && !await RunUnifiedFavoriteEditorProbe()) return;
            if (previewMode.Contains("outputunified") && !await RunOutputContentProbe()) return;
            if (previewMode.Contains("readingpolish") && !await RunReadingPreviewProbe()) return;
            if (previewMode.Contains("notepolish") && !await RunTextNotePresentationProbe()) return;
            if (previewMode.Contains("imageactions") && !await RunImagePreviewActionsProbe()) return;
            if (previewMode.Contains("contentworkspace") && !await RunContentWorkspaceChecks()) return;
            if (previewMode.Contains("tagorganization") && !await RunTagManagementProbe()) return;
            if (previewMode.Contains("metadatashared") && !await RunEditorMetadataProbe()) return;
            if (previewMode.Contains("toolcategories") && !await RunToolCategoryProbe()) return;
            if (previewMode.Contains("layoutpolish") && !await RunEditorLayoutProbe()) return;
            if (previewMode.Contains("editorspace") && !await RunEditorSpaceChecks()) return;
            if (previewMode.Contains("pasteinteraction") && !await RunPasteInteractionChecks()) return;
            if (previewMode.Contains("numberpaste") && !await RunNumberPasteChecks()) return;
            if (previewMode.Contains("globalnumbers") && !await RunGlobalNumberChecks()) return;
            if (previewMode.Contains("previewselection") && !await RunPreviewSelectionChecks()) return;
            if (previewMode.Contains("pinnedpaste") && !await RunPinnedPasteChecks()) return;
            if (previewMode.Contains("sceneimages") && !await RunSceneImageChecks()) return;
            if (previewMode.Contains("imageperformance") && !await RunImagePerformanceChecks()) return;
            if (previewMode.Contains("drafttransitions") && !await RunDraftTransitionChecks()) return;
            // Both settings modes share one check, so it runs once even when both substrings
            // appear.
            if (previewMode.Contains("settings-persistence") || previewMode.Contains("settings-responsiveness"))
            {
                if (!await RunSettingsPersistenceChecks()) return;
            }
            // Unlike the checks above, which only return on false, these checks also end the
            // process with exit code 1, so a runner can read failure from the exit code; quitting
            // is set first, as on every shutdown path in this method.
            if (previewMode.Contains("densereadingchecks") && !await RunDenseReadingChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("readingrefreshchecks") && !await RunReadingRefreshChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("longpreview") && !await RunLongPreviewChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("previewswitch") && !await RunPreviewSwitchChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("ordinaryrefresh") && !await RunOrdinaryRefreshChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("refreshspeed") && !await RunRefreshSpeedChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("longsoak") && !await RunLongRunningStabilityChecks())
            { quitting = true; Application.Current.Shutdown(1); return; }
            if (previewMode.Contains("responsiveness-soak") && !await RunResponsivenessSoak())
            { quitting = true; Application.Current.Shutdown(1); return; }
            // These checks return to the plain early-return style on failure, with no shutdown
            // from this method.
            if (previewMode.Contains("qualityui") && !await RunQualityUiChecks()) return;
            if (previewMode.Contains("recoveryquality") && !await RunRecoveryQualityChecks()) return;
            if (previewMode.Contains("searchbatch") && !await RunSearchBatchChecks()) return;
            if (previewMode.Contains("imagemasonry") && !await RunImageMasonryChecks()) return;
            if (previewMode.Contains("capturelatest") && !await RunCaptureLatestChecks()) return;
            if (previewMode.Contains("searchfooter") && !await RunSearchFooterChecks()) return;
            if (previewMode.Contains("outputreminder") && !await RunOutputReminderChecks()) return;
            if (previewMode.Contains("statusfeedback") && !await RunStatusFeedbackChecks()) return;
            if (previewMode.Contains("unifiedactions") && !await RunUnifiedActionsProbe()) return;
            if (previewMode.Contains("snippetunified") && !await RunSnippetContentProbe()) return;
            if (previewMode.Contains("favoritemanage") && !await RunFavoriteManagementProbe()) return;
            if (previewMode.Contains("grouporder") && !await RunFavoriteGroupOrderProbe()) return;
            if (previewMode.Contains("group-order") && !await RunGroupOrderAcceptanceChecks()) return;
            if (previewMode.Contains("dualentry") && !await RunDualPreviewEntryProbe()) return;
            if (previewMode.Contains("dualposition") && !await RunDualPositionChecks()) return;
            if (previewMode.Contains("hoverfollow") && !await RunHoverSelectionChecks()) return;
            if (previewMode.Contains("categoryhover") && !await RunCategoryHoverChecks()) return;
            if (previewMode.Contains("themefamily-state") && !await RunThemeFamilyStateChecks()) return;
            if (previewMode.Contains("accentstate") && !await RunAccentStateChecks()) return;
            // These probes run only when an output path was given; their results are awaited but
            // not checked, so the handler always goes on.
            if (previewMode.Contains("operation-flow") && !string.IsNullOrWhiteSpace(previewPath)) await RunOperationProbe();
            if (previewMode.Contains("sidebartoggle") && !string.IsNullOrWhiteSpace(previewPath)) await RunSidebarToggleChecks();
            if (previewMode.Contains("imagepreviewpolish") && !string.IsNullOrWhiteSpace(previewPath)) await RunImagePreviewPolishChecks();
            if (previewMode.Contains("listpolish") && !string.IsNullOrWhiteSpace(previewPath)) await RunListPolishProbe();
            // These probes are awaited without checking a result and do not depend on previewPath.
            if (previewMode.Contains("simplified")) await RunSimplifiedProbe();
            if (previewMode.Contains("rowtools")) await RunRowToolsProbe();
            if (previewMode.Contains("opencontent")) await RunOpenContentProbe();
            if (previewMode.Contains("autocategories")) await RunAutoCategoryProbe();
            if (previewMode.Contains("popuppolish")) await RunPopupAppearanceProbe();
            if (previewMode.Contains("motionpolish")) await RunMotionProbe();
            if (previewMode.Contains("snippetmanager")) await RunSnippetProbe();
            if (previewMode.Contains("developermode")) await RunDeveloperModeProbe();
            if (previewMode.Contains("privacycontrols")) await RunPrivacyControlsProbe();
            if (previewMode.Contains("toolbarcatalog") && !await RunToolbarCatalogChecks()) return;
            if (previewMode.Contains("ecoupgrade")) await RunEcoUpgradeProbe();
            if (previewMode.Contains("workflow")) await RunWorkflowProbe();
            // Each feature mode opens a single dialog or action and returns right away, so no
            // status text is set and no screenshot is taken. The argument 3 is passed as it
            // stands.
            if (previewMode.Contains("featureremoval")) { ConfirmRowRemoval(3); return; }
            if (previewMode.Contains("featuresettingshub")) { Settings_Click(null, null); return; }
            if (previewMode.Contains("featurebackup")) { BackupSettings(); return; }
            if (previewMode.Contains("featurenote")) { Note_Click(null, null); return; }
            if (previewMode.Contains("featuredrag")) { StartDrag_Click(null, null); return; }
            if (previewMode.Contains("featureworkflowsettings")) { WorkflowSettings(); return; }
            if (previewMode.Contains("featurefavorite")) { FavoriteIdentity_Click(null, null); return; }
            // The live geometry probe is started without awaiting it, and the handler returns
            // without taking a screenshot.
            if (previewMode.Contains("livegeometry") && !string.IsNullOrWhiteSpace(previewPath)) { StartLiveGeometryProbe(); return; }
            if (previewMode.Contains("featureskips"))
            {
                // Two skip kinds are added before the list is shown, so the skip view has entries
                // to display.
                captureSkips.Add(CaptureSkip.ShortNumber); captureSkips.Add(CaptureSkip.Protected);
                ShowCaptureSkips(); return;
            }
            if (previewMode.Contains("featureimageedit"))
            {
                // First throws InvalidOperationException when no clip has a Png, so this mode and
                // the other image modes that use First need seeded data that includes an image.
                HistoryList.SelectedItem = history.Items.First(x => x.Png != null);
                EditImage_Click(null, null); return;
            }
            if (previewMode.Contains("featureqr"))
            {
                // The QR fixture is inserted at index 0 and the list refreshed before it is
                // selected and the QR action runs.
                var q = new Clip { Kind = "图片", Png = ImageWorkflowChecks.QrFixture(), Source = "二维码合成验收" };
                history.Items.Insert(0, q); Refresh(); HistoryList.SelectedItem = q; QrImage_Click(null, null); return;
            }
            if (previewMode.Contains("featurereference"))
            {
                HistoryList.SelectedItem = history.Items.First(x => x.Png != null);
                ReferenceImage_Click(null, null); return;
            }
            if (previewMode.Contains("featureformats")) { ShowFormatDetails(); return; }
            if (previewMode.Contains("featureshortcuts")) { ShowShortcutSettings(); return; }
            if (previewMode.Contains("tableperf") && !string.IsNullOrWhiteSpace(previewPath)) await RunTablePerformanceProbe();
            if (previewMode.Contains("resizeexport") && !string.IsNullOrWhiteSpace(previewPath))
            {
                HistoryList.SelectedItem = history.Items.First(item => item.Png != null);
                // The export action runs synchronously, then the window closes and the application
                // shuts down with no screenshot.
                ResizeImage_Click(null, null); quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("organizationfixture"))
            {
                // The queue is cleared, then a derived text output from the first clip and that
                // clip itself are added, giving exactly two items before the view switches to the
                // queue filter. First throws if the history is empty, as it is in the "empty"
                // mode.
                var t = history.Items.First(); queue.Clear();
                queue.Add(BelvoFen.Clip.TextOutput(t, "合成处理结果 · 仅在内存队列中保留"));
                queue.Add(t); filter = "队列"; Refresh(); HistoryList.SelectedIndex = 0;
            }
            if (previewMode.Contains("returnprobe") && !string.IsNullOrWhiteSpace(previewPath)) await RunSearchReturnProbe();
            if (previewMode.Contains("sceneposition") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // A probe failure is written to a .txt file beside previewPath, replacing any
                // earlier contents, and shutdown then proceeds either way.
                try { await RunScenePositionProbe(); }
                catch (Exception error) { File.WriteAllText(System.IO.Path.ChangeExtension(previewPath, "txt"), error.ToString()); }
                quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            // The second visible row is added to the existing selection, so two rows end up
            // selected.
            if (previewMode.Contains("multi") && HistoryList.Items.Count > 1) HistoryList.SelectedItems.Add(HistoryList.Items[1]);
            if (previewMode.Contains("lazycheck")) RunImagePreviewProbe();
            if (previewMode.Contains("groupsave") && !string.IsNullOrWhiteSpace(previewPath))
            {
                HistoryList.SelectedItems.Clear();
                foreach (var clip in history.Items.Take(2)) HistoryList.SelectedItems.Add(clip);
                // The handler waits on groupProbeCompletion before shutting down, not on
                // FavoriteGroup_Click returning.
                FavoriteGroup_Click(null, null); await groupProbeCompletion;
                quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("groupdialog") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // Each clip is snapshotted as Id, Favorite and FavoriteGroup joined by colons; a
                // clip whose Id renders as 7 with no favorite and a null group gives "7:False:".
                // SequenceEqual compares the snapshots in order, so any changed flag, group or
                // position counts as a difference.
                var before = history.Items.Select(x => x.Id + ":" + x.Favorite + ":" + x.FavoriteGroup).ToArray();
                var queueCount = queue.Items.Count;
                FavoriteGroup_Click(null, null);
                var after = history.Items.Select(x => x.Id + ":" + x.Favorite + ":" + x.FavoriteGroup).ToArray();
                // AppendAllLines adds to the text file beside previewPath instead of replacing it,
                // so results from earlier runs stay.
                File.AppendAllLines(System.IO.Path.ChangeExtension(previewPath, "txt"), new[]
                {
                    "cancelPreservesHistory=" + before.SequenceEqual(after),
                    "cancelPreservesQueue=" + (queueCount == queue.Items.Count),
                    "Scope: synthetic WPF group dialog layout and cancel events; not native typing or save persistence.",
                });
                quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            // The three OCR modes share one route: select the first image, start OCR and wait on
            // ocrProbeCompletion before shutting down.
            if ((previewMode.Contains("ocrreview") || previewMode.Contains("ocrguard") || previewMode.Contains("ocrcancel"))
                && !string.IsNullOrWhiteSpace(previewPath))
            {
                HistoryList.SelectedItem = history.Items.First(x => x.Png != null);
                Ocr_Click(null, null); await ocrProbeCompletion;
                quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("actionsearch") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // The type test skips the selection when no image clip exists, so this route does
                // not throw the way the First calls elsewhere do.
                if (previewMode.Contains("resizequery"))
                {
                    SearchBox.Clear();
                    if (history.Items.FirstOrDefault(item => item.Png != null) is { } resizeSample)
                    {
                        HistoryList.SelectedItem = resizeSample;
                    }
                }
                ActionSearch_Click(null, null); quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("textdiff") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // Two versions of one snippet are compared; the identical variant turns the
                // baseline's line endings into CRLF, so the two texts differ only in line endings.
                var baseline = new Clip { Text = "function greet(name) {\n  return 'Hello ' + name;\n}\n\n// 保留原始记录", Source = "版本 A" };
                var current = new Clip { Text = "function greet(name) {\n  if (!name) return '';\n  return `你好 ${name}`;\n}\n\n// 保留原始记录", Source = "版本 B" };
                if (previewMode.Contains("identical")) current.Text = baseline.Text.Replace("\n", "\r\n");
                history.Items.Insert(0, baseline); history.Items.Insert(1, current); Refresh();
                HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(baseline); HistoryList.SelectedItems.Add(current);
                CompareText_Click(null, null); quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("compare") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // QueueCopy duplicates the first image clip, and the copy gets a different source
                // and goes in at index 1, so both rows are selected next to each other for
                // comparison.
                var baseline = history.Items.First(x => x.Png != null);
                var copy = baseline.QueueCopy(); copy.Source = "对照副本";
                history.Items.Insert(1, copy); Refresh();
                HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(baseline); HistoryList.SelectedItems.Add(copy);
                CompareImages_Click(null, null); quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            if (previewMode.Contains("editor") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // The preset list is replaced, not appended to, so the editor shows exactly one
                // preset with three steps.
                preferences.ActionPresets = new List<TextActionPreset>
                {
                    new() { Name = "整理日常文字", Steps = new[] { "去空行", "清理首尾空白", "逐行去重" } }
                };
                if (previewMode.Contains("table"))
                {
                    var table = new Clip { Text = "姓名\t项目\t备注\n小林\t界面设计\t\"含\t制表符\"", Source = "表格验收" };
                    history.Items.Insert(0, table); Refresh(); HistoryList.SelectedItem = table;
                }
                if (previewMode.Contains("mergeroute"))
                {
                    HistoryList.SelectedItems.Clear();
                    // Only clips with neither a Png nor Files count as text, and the first two of
                    // them are selected; if fewer exist, fewer are selected.
                    foreach (var textClip in history.Items.Where(item => item.Png == null && item.Files == null).Take(2))
                    {
                        HistoryList.SelectedItems.Add(textClip);
                    }
                }
                if (previewMode.Contains("templateprogress"))
                {
                    // The template names the same placeholder twice, once with spaces inside the
                    // braces, and inserts it at the top of the list.
                    var template = new Clip { Text = "您好，{{姓名}}！\n项目：{{项目}}\n再次称呼：{{ 姓名 }}", Source = "合成模板验收" };
                    history.Items.Insert(0, template); Refresh(); HistoryList.SelectedItem = template;
                }
                // Table mode passes "transpose" as the second argument; every other editor mode
                // passes null. The handler then waits on outputPreviewTask before shutting down.
                EditSelection(false, previewMode.Contains("table") ? "transpose" : null);
                await outputPreviewTask; quitting = true; Close(); Application.Current.Shutdown(); return;
            }
            // The display mode is picked by suffix with EndsWith, not Contains, so only a mode
            // string ending in overlay, inline or pinned opens that view.
            if (previewMode.EndsWith("overlay")) LargePreview_Click(null, null);
            if (previewMode.EndsWith("inline")) Preview_Click(null, null);
            if (previewMode.EndsWith("pinned")) PinPreview_Click(null, null);
            if (previewMode.Contains("queue"))
            {
                // Two history clips are added only when the queue is empty, so a queue filled
                // earlier, as by the organization fixture, is kept.
                if (queue.Items.Count == 0) foreach (var clip in history.Items.Take(2)) queue.Add(clip);
                queueCollapsed = false;
                // The loop advances until Current is null, so it depends on Advance eventually
                // leaving no current item.
                if (previewMode.Contains("complete")) while (queue.Current != null) queue.Advance();
                if (previewMode.Contains("paused")) queue.Pause("粘贴输入被系统阻止，队列未前进；请检查目标窗口权限");
                UpdateQueue();
            }
            if (previewMode.Contains("queueview")) { filter = "队列"; Refresh(); }
            if (previewMode.Contains("sourcefilter"))
            {
                // The nomatch variant filters by an application name chosen so that no source
                // matches it, which leaves the list empty.
                sourceFilter = previewMode.Contains("nomatch") ? "NoMatchingApplication" : "Notion";
                Refresh();
            }
            if (previewMode.Contains("resetfilters") && !string.IsNullOrWhiteSpace(previewPath))
            {
                // Every filter is set to a value that matches nothing, along with a search query,
                // so the combined empty state and its reset button appear.
                filter = "收藏"; favoriteGroupFilter = "不存在的合成分组"; sourceFilter = "NoMatchingApplication";
                timeFilter = "今天"; SearchBox.Text = "灵感"; Refresh();
                var historyBefore = history.Items.Count; var queueBefore = queue.Items.Count;
                // Recovery counts as visible only if the reset button is shown, its content is
                // exactly "清除筛选" and the list has no rows.
                var recoveryVisible = EmptyAllTypes.Visibility == Visibility.Visible &&
                    (string)EmptyAllTypes.Content == "清除筛选" && HistoryList.Items.Count == 0;
                EmptyAllTypes_Click(null, null);
                // After the reset, the type filter must be "全部" and the group, source and time
                // filters null, while the query text and the history and queue counts stay
                // unchanged.
                var cleared = filter == "全部" && favoriteGroupFilter == null && sourceFilter == null && timeFilter == null;
                var queryPreserved = SearchBox.Text == "灵感" && history.Items.Count == historyBefore && queue.Items.Count == queueBefore;
                // The visible row count must equal the number of clips SearchTools.Matches accepts
                // for "灵感", so the query is applied again once the filters are gone.
                var matches = HistoryList.Items.Count == history.Items.Count(item => SearchTools.Matches(item, "灵感"));
                File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "txt"), new[] {
                    "combinedEmptyRecoveryVisible=" + recoveryVisible,
                    "allFilterScopesReset=" + cleared,
                    "queryHistoryQueuePreserved=" + queryPreserved,
                    "matchingResultsRestored=" + matches,
                    "Scope: synthetic WPF handler/layout probe; not native mouse acceptance."
                });
                // The results file is written before the throw, so a failed run still leaves its
                // four flags on disk.
                if (!(recoveryVisible && cleared && queryPreserved && matches)) throw new InvalidOperationException("Filter recovery probe failed.");
            }
            // This status text is set for every preview that gets this far.
            SetStatus("记录中 · 本地加密保存 · 7 天自动清理");
            if (!string.IsNullOrWhiteSpace(previewPath))
            {
                // The 350 ms delay lets queued dispatcher work run, and UpdateLayout forces a
                // layout pass, before the actual sizes are read for the capture.
                await Task.Delay(350); UpdateLayout();
                FrameworkElement renderRoot = (FrameworkElement)Content;
                if (previewMode.Contains("tooltip"))
                {
                    var tooltip = new ToolTip
                    {
                        Content = "搜索内容、路径或来源；空格分隔多个关键词，双引号匹配完整短语。清空搜索后恢复原来的选择和阅读位置。",
                        Style = (Style)FindResource(typeof(ToolTip))
                    };
                    // The tooltip is laid out outside the window's visual tree, so the window's
                    // resources are copied in for its style and bindings to resolve; it is
                    // measured at a width of 360 with unlimited height.
                    foreach (var key in Resources.Keys) tooltip.Resources[key] = Resources[key];
                    tooltip.Measure(new Size(360, double.PositiveInfinity));
                    tooltip.Arrange(new Rect(tooltip.DesiredSize));
                    tooltip.UpdateLayout();
                    renderRoot = tooltip;
                }
                if (previewMode.Contains("organizationmenu"))
                {
                    var menu = new ContextMenu { Style = (Style)FindResource(typeof(ContextMenu)) };
                    foreach (var key in Resources.Keys) menu.Resources[key] = Resources[key];
                    // The context menu is filled by the same PopulateItemMenu used elsewhere, laid
                    // out within 420 by 1200, and each item's header and enabled state are written
                    // to the text file.
                    PopulateItemMenu(menu);
                    menu.Measure(new Size(420, 1200)); menu.Arrange(new Rect(menu.DesiredSize)); menu.UpdateLayout();
                    renderRoot = menu;
                    File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "txt"), menu.Items.OfType<MenuItem>()
                        .Select(entry => entry.Header + " enabled=" + entry.IsEnabled));
                }
                // Pixel size scales the layout size by previewDpi over 96; for example, 800 units
                // wide at 144 dpi gives 800 × 144 / 96 = 1200 pixels, and Ceiling rounds a
                // fractional pixel up.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(renderRoot.ActualWidth * previewDpi / 96), (int)Math.Ceiling(renderRoot.ActualHeight * previewDpi / 96), previewDpi, previewDpi, PixelFormats.Pbgra32);
                bitmap.Render(renderRoot);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var output = File.Create(previewPath); encoder.Save(output);
                quitting = true; Close(); Application.Current.Shutdown();
            }
            return;
        }
        // This mode shows one image read from previewPath as a temporary clip under the designer
        // scene, with a tray and session handler but no vault load and no clipboard listener.
        if (previewMode == "image-export-validation")
        {
            var bytes = File.ReadAllBytes(previewPath);
            var size = ImageExportTools.Dimensions(bytes);
            // ValidateSize is called with the decoded width and height cast to int before the clip
            // is added.
            ImageExportTools.ValidateSize((int)size.Width, (int)size.Height);
            history.Items.Add(new Clip { Kind = "图片", Png = bytes, Text = $"{size.Width} × {size.Height}", Source = "合成导出验收", Temporary = true });
            scene = "设计师"; ScenePicker.SelectedItem = scene; ApplyScene();
            ready = true; Refresh(); HistoryList.SelectedIndex = 0;
            SystemEvents.SessionSwitch += SessionChanged; BuildTray();
            SetStatus("仅合成图片 · 不监听剪贴板 · 临时验收目录");
            return;
        }
        int skipped = 0;
        // The vault loads on a thread-pool thread; skipped is assigned by the out parameter inside
        // the lambda and is read only after the await below.
        var loading = Task.Run(() => vault.Load(preferences, out skipped));
        // The running load is stored in the field so that code outside this method can reach it.
        this.loading = loading;
        // Lifecycle testing calls Quit while the load is still running, which exercises the exit
        // checks after the await.
        if (previewMode == "lifecycle-test") Quit();
        // Only InvalidDataException is handled here: a warning is shown and the application ends
        // with exit code 1; any other exception from the load passes through.
        List<Clip> loaded; try { loaded = await loading; }
        catch (InvalidDataException error)
        {
            MessageBox.Show(this, error.Message, "历史未载入", MessageBoxButton.OK, MessageBoxImage.Warning);
            quitting = exiting = true; Close(); Application.Current.Shutdown(1); return;
        }
        // If an exit began while loading, the handler waits for that attempt to finish and then
        // returns if either exit flag is set, so loaded clips are never added to a closing window.
        if (exiting) await exitAttempt;
        if (exiting || quitting) return;
        // Loaded clips are appended after any already in the list, and ready is set only after
        // that.
        history.Items.AddRange(loaded); ready = true;
        if (previewMode == "lifecycle-test")
        {
            Refresh(); SetStatus("生命周期验收 · 记录保持暂停 · 未启用剪贴板监听"); return;
        }
        // Autostart checking builds the tray and starts maintenance but never registers the
        // clipboard listener.
        if (previewMode == "autostart-check")
        {
            BuildTray();
            maintenance.Start(); Refresh();
            await CheckBackgroundStartup();
            return;
        }
        // The listener is registered for this window's handle; if that fails, recording is paused
        // and the pause button shows the resume label.
        listener = Native.AddClipboardFormatListener(handle);
        if (!listener)
        {
            paused = true; PauseButton.Content = "恢复记录";
            SetStatus("无法监听剪贴板，记录已暂停。请重新启动。");
        }
        else SetStatus(paused ? "记录保持暂停，请检查保存状态后再恢复记录。"
            : skipped > 0 ? "部分历史未载入（损坏或容量限制），原文件保留。"
            : "记录中 · 本地加密保存 · 7 天自动清理");
        BuildTray();
        SystemEvents.SessionSwitch += SessionChanged;
        maintenance.Start(); Refresh();
        // Input focus is moved to the panel only on an interactive start, not a background start.
        if (!backgroundStartup) FocusPanelInput();
        RestoreSourceIcons();
        // The shortcut warning replaces the status only while recording is active, and the global
        // number warning is set last, so it is the status that remains when both apply.
        if (listener && !paused && shortcutRegistrationWarning != null) SetStatus(shortcutRegistrationWarning);
        if (globalNumberWarning != null) SetStatus(globalNumberWarning);
    }
}
