/*
 * Two self-test probes drive the live window with synthetic clips and write PASS/FAIL lines to a
 * log beside previewPath. The file also holds the save path for edited favorites and small helpers
 * for management dialogs. RunDualPreviewEntryProbe clears history and queue, adds two favorites,
 * then raises button and menu clicks in a fixed sequence. Each step relies on state left by the
 * one before it: an open draft, large preview, or a toggled sidebar. RunEcoUpgradeProbe logs every
 * check without stopping. SaveEditedText validates input, works out which records to reclaim,
 * persists through vault, then changes history while groupWritePending blocks overlapping saves.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.RightsManagement;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true once every check passes. Any exception, whether from a failed check or from
        /// the window code itself, is logged and shuts the application down with exit code 1.
        /// </summary>
        private async Task<bool> RunDualPreviewEntryProbe()
        {
            // Synthetic visible-flow verification only. No clipboard source is read or modified.
            List<string> checks = new List<string>();
            // A failure throws immediately, so later checks never run against a state an earlier
            // step failed to reach.
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Awaiting the delay on the UI thread lets queued dispatcher work run between the two
            // layout passes. That includes bindings and handlers posted by the previous action.
            Func<Task> settle = async () =>
            {
                UpdateLayout();
                await Task.Delay(100);
                UpdateLayout();
            };
            try
            {
                // Baseline: empty lists, no drafts, favorites filter, tools hidden and a 500x700
                // window, so the width change on opening dual view can be measured exactly.
                history.Items.Clear();
                queue.Clear();
                ClearFavoriteContentDrafts();
                filter = "收藏";
                favoriteGroupFilter = null;
                preferences.ShowTools = false;
                ApplyQuickPanel();
                Width = 500;
                Height = 700;
                Refresh();
                await settle();

                // With nothing to show, the header button must still be visible but disabled.
                check(HeaderDualPreviewButton.IsVisible && !HeaderDualPreviewButton.IsEnabled, "Empty list keeps a visible but disabled dual-view entry");
                var first = new Clip
                {
                    Text = "# 项目灵感\n\n收集想法，继续创作。",
                    Alias = "项目灵感",
                    Favorite = true,
                    FavoriteGroup = "常用收藏",
                    Source = "合成快捷入口验收"
                };
                var second = new Clip
                {
                    Text = "第二条收藏",
                    Favorite = true,
                    FavoriteGroup = "常用收藏",
                    Source = "合成快捷入口验收"
                };
                // Refresh must run before selecting, so HistoryList contains the new clips when
                // SelectedItem is set.
                history.Items.AddRange(new[] { first, second });
                Refresh();
                HistoryList.SelectedItem = first;
                await settle();

                check(
                    HeaderDualPreviewButton.IsEnabled &&
                    AutomationProperties.GetName(HeaderDualPreviewButton) == "打开双栏",
                    "Selecting content enables the one-click header entry");
                var menu = new ContextMenu();
                PopulateItemMenu(menu);
                // Single throws on zero or several matches, so this line also asserts exactly one
                // top-level entry with that header.
                var menuEntry = menu.Items.OfType<MenuItem>().Single(x => Equals(x.Header, "打开双栏"));
                // The count covers every header from AllMenuItems that contains the substring.
                // Exactly one may match, and the pin-style alternative must be absent.
                check(
                    !AllMenuItems(menu.Items).Any(x => Equals(x.Header, "固定为双栏")) &&
                    AllMenuItems(menu.Items).Count(x => Convert.ToString(x.Header).Contains("双栏")) == 1,
                    "Dual view is a single first-level menu action");
                // Glyphs are compared by reference against the shared resource and the pin icon,
                // not by appearance.
                check(
                    ReferenceEquals(MenuGlyph("打开双栏"), FindResource("PreviewColumnsGlyph")) &&
                    !ReferenceEquals(MenuGlyph("打开双栏"), DesignIcons.Pin),
                    "Menu uses the shared list-and-content icon rather than a pin");
                // The pre-open width is kept so closing can be checked against it. Opening must
                // reach 1000 against the 500 set above, within 1 px.
                var compact = Width;
                menuEntry.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await settle();
                check(
                    DualPreviewActive && DetailPanel.IsVisible && Math.Abs(Width - 1000) < 1,
                    "One menu click opens the favorite dual view with its own width");
                check(
                    AutomationProperties.GetItemStatus(HeaderDualPreviewButton) == "active" &&
                    AutomationProperties.GetName(HeaderDualPreviewButton) == "关闭双栏",
                    "Header action displays the current active state and close action");
                check(ClosePreviewButton.Visibility == Visibility.Collapsed, "Ordinary dual view hides its redundant close action");

                // Starts editing the selected favorite with null sender and args. The resulting
                // draft becomes activeFavoriteContent, and changing its text marks it Dirty.
                BeginFavoriteContentEdit(null, null);
                var draft = activeFavoriteContent;
                draft.Editor.Text = "未保存的收藏正文";
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(
                    !DualPreviewActive && Math.Abs(Width - compact) < 1,
                    "Header click closes dual view and restores compact width");
                // Drafts are keyed by clip Id, so the draft for the first clip must survive
                // closing dual view.
                check(favoriteContentDrafts.ContainsKey(first.Id) && draft.Dirty,
                    "Closing via the new shortcut retains the current draft");
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                // Reference equality proves the same draft object is reused, not rebuilt from the
                // saved text.
                check(
                    DualPreviewActive && ReferenceEquals(activeFavoriteContent, draft) &&
                    draft.Editor.Text == "未保存的收藏正文",
                    "Reopening via header restores the same unsaved editor");

                // Large preview opens on top of the dual-view edit; the draft must stay dirty and
                // attached.
                LargePreview_Click(null, null);
                await settle();
                check(largePreview && ClosePreviewButton.IsVisible && ReferenceEquals(activeFavoriteContent, draft) && draft.Dirty,
                    "Large preview exposes close while retaining the same unsaved draft");
                // A screenshot is taken only when a preview path exists; the file name swaps its
                // extension for "large.png".
                if (!string.IsNullOrWhiteSpace(previewPath))
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "large.png"));
                ClosePreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                // The draft's Guard must still be in editorDrafts, so unsaved work keeps its
                // protection after the preview closes.
                check(
                    !previewOpen && !largePreview && ClosePreviewButton.Visibility == Visibility.Collapsed &&
                    favoriteContentDrafts.ContainsKey(first.Id) && draft.Dirty && editorDrafts.Contains(draft.Guard),
                    "Closing large preview retains the draft and its exit protection");
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(
                    DualPreviewActive && ClosePreviewButton.Visibility == Visibility.Collapsed &&
                    ReferenceEquals(activeFavoriteContent, draft) && draft.Editor.Text == "未保存的收藏正文",
                    "Returning from large preview restores dual editing without a close icon");

                // Two toggles return ShowTools to false; dual view must stay active after each.
                SidebarToggleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(preferences.ShowTools && DualPreviewActive, "Existing sidebar toggle remains independent from dual view");
                SidebarToggleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(!preferences.ShowTools && DualPreviewActive, "Hiding sidebar keeps dual view open");

                // Bounds are mapped into FilterBar coordinates. The 0.5 px slack absorbs layout
                // rounding when checking that count, pause and dual-view button do not overlap.
                var buttonRect = HeaderDualPreviewButton.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(HeaderDualPreviewButton.RenderSize));
                var countRect = CountText.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(CountText.RenderSize));
                var pauseRect = PauseCaptureButton.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(PauseCaptureButton.RenderSize));
                check(
                    countRect.Right <= pauseRect.Left + 0.5 && pauseRect.Right <= buttonRect.Left + 0.5 &&
                    HeaderDualPreviewButton.ActualHeight == 28,
                    "Count, pause and dual view appear left to right in the filter row");
                // Drops the draft so the remaining steps run without an unsaved editor, then
                // refreshes the detail area.
                ForgetFavoriteContent(draft);
                UpdateSceneDetail();

                // Starts from large preview with no draft; one header click must switch straight
                // to dual view, not just close the preview.
                LargePreview_Click(null, null);
                await settle();
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(DualPreviewActive && !largePreview,
                    "Header entry switches from large preview directly to dual view");
                // Repopulates the same menu while dual view is active, so the top level should now
                // offer the close action.
                PopulateItemMenu(menu);
                check(menu.Items.OfType<MenuItem>().Any(x => Equals(x.Header, "关闭双栏")),
                    "First-level menu also exposes the current close action");

                // Adding the second clip makes a multi-selection, and that menu must contain no
                // dual-view entry at all.
                HistoryList.SelectedItems.Add(second);
                PopulateItemMenu(menu);
                check(!AllMenuItems(menu.Items).Any(x => Convert.ToString(x.Header).Contains("双栏")),
                    "Batch menu retains its existing single-item action rules");
                // Resetting SelectedItem returns to a single selection before the header click.
                // The width is then forced to 420 to test the narrowest layout.
                HistoryList.SelectedItem = first;
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Width = 420;
                await settle();
                var searchRect = SearchField.TransformToAncestor(HeaderBar)
                    .TransformBounds(new Rect(SearchField.RenderSize));
                var windowPinRect = WindowPinButton.TransformToAncestor(HeaderBar)
                    .TransformBounds(new Rect(WindowPinButton.RenderSize));
                var toolsRect = SidebarToggleButton.TransformToAncestor(HeaderBar)
                    .TransformBounds(new Rect(SidebarToggleButton.RenderSize));
                // At 420 px the search box must keep at least 80 px. Search, window pin and tools
                // must stay in order and inside HeaderBar, again with 0.5 px slack.
                check(
                    SearchBox.ActualWidth >= 80 && searchRect.Right <= windowPinRect.Left + 0.5 &&
                    windowPinRect.Right <= toolsRect.Left + 0.5 && toolsRect.Right <= HeaderBar.ActualWidth + 0.5,
                    "Minimum-width search and original header actions remain usable");
                // Filter-row bounds are measured again at the narrow width, since the earlier
                // rects came from the 500 px layout.
                buttonRect = HeaderDualPreviewButton.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(HeaderDualPreviewButton.RenderSize));
                pauseRect = PauseCaptureButton.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(PauseCaptureButton.RenderSize));
                var filterPanelRect = FilterPanel.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(FilterPanel.RenderSize));
                countRect = CountText.TransformToAncestor(FilterBar)
                    .TransformBounds(new Rect(CountText.RenderSize));
                check(
                    filterPanelRect.Right <= countRect.Left + 0.5 &&
                    countRect.Right <= pauseRect.Left + 0.5 && pauseRect.Right <= buttonRect.Left + 0.5 &&
                    buttonRect.Right <= FilterBar.ActualWidth + 0.5,
                    "Minimum-width tabs, count and both shortcuts fit without overlap");

                // Pause is clicked twice so the recording state ends where it started. Only the
                // first click's effect is checked.
                bool wasPaused = paused;
                PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check(paused != wasPaused, "Pause at the counter toggles the existing recording state");
                PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // After the sidebar toggles above, the pause button must still be parented by
                // CountActions and absent from SidebarTools.
                check(ReferenceEquals(PauseCaptureButton.Parent, CountActions) && !SidebarTools.Children.Contains(PauseCaptureButton),
                    "Pause has one fixed counter-row location after sidebar changes");
                // None of the layout actions may alter clip text, the two history entries or the
                // empty queue.
                check(
                    first.Text == "# 项目灵感\n\n收集想法，继续创作。" &&
                    history.Items.Count == 2 && queue.Items.Count == 0,
                    "Layout shortcuts preserve source data and the queue");
                // Unless previewMode contains "narrow", one more header click and settle run
                // before the log is written.
                if (!previewMode.Contains("narrow"))
                {
                    HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await settle();
                }

                // The summary counts only PASS lines; a failure never reaches here because check
                // throws.
                checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " dual-entry checks passed.");
                checks.Add("Scope: synthetic WPF button/menu events and layout, no clipboard input/output.");
                // The log path swaps previewPath's extension, for example "out.png" becomes
                // "out.checks.txt".
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception ex)
            {
                // The exception's full text, including the message that names the failed check,
                // ends the log.
                checks.Add("FAIL " + ex);
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                // quitting is set before Close, then Shutdown(1) gives a nonzero exit code to
                // whatever launched the probe.
                quitting = true;
                Close();
                Application.Current.Shutdown(1);
                return false;
            }
        }
        /// <summary>
        /// Unlike the first probe, a failed check here is only recorded, so every check runs and
        /// the log lists all results.
        /// </summary>
        private async Task RunEcoUpgradeProbe()
        {
            List<string> checks = new List<string>();
            Action<bool, string> check = (ok, name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
            // The sample has a fixture source icon, is temporary and a favorite, and holds
            // favorite slot 8, which is checked near the end.
            Clip sample = new Clip
            {
                Text = "ECO 原始输出 · 换行和原格式保持", Source = "合成来源", Temporary = true,
                SourceIconPng = EcoUpgradeChecks.IconFixture(), Favorite = true, FavoriteSlot = 8
            };
            Clip second = new Clip { Text = "ECO 第二条", Source = "合成来源", Temporary = true };
            // Both clips are inserted at the top of history so they lead the list without clearing
            // existing items.
            history.Items.Insert(0, sample);
            history.Items.Insert(1, second);
            preferences.ShowTools = true;
            ApplyQuickPanel();
            Refresh();
            HistoryList.SelectedItem = sample;
            HistoryList.ScrollIntoView(sample);
            HistoryList.UpdateLayout();
            // The wait lets the item container and its template be generated before the lookup
            // below.
            await Task.Delay(400);
            FrameworkElement container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(sample);
            // The descendant snapshot is taken once and reused for the copy button, so it reflects
            // the template as first generated.
            FrameworkElement[] descendants = VisualElements(container).ToArray();
            check(sample.HasSourceIcon && descendants.Single(x => x.Name == "SourceFallback").Visibility == Visibility.Collapsed,
                "Captured icon replaces fallback without changing source metadata");
            check(sample.Source == "合成来源" && sample.Text.StartsWith("ECO 原始输出"),
                "Icon presentation does not rewrite original content or source");
            // Copied is cleared first so that a false CopyOutput result, with Copied still unset,
            // shows that no success feedback appeared.
            sample.ClearCopied();
            check(!CopyOutput(sample) && !sample.Copied, "Preview or failed output cannot display copy success");
            container.Focus();
            HistoryList.UpdateLayout();
            // Row height and copy-button origin are recorded before ShowCopied so the feedback can
            // be shown not to move either.
            var height = container.ActualHeight;
            FrameworkElement copyButton = descendants.Single(x => x.Name == "RowCopy");
            Point copyOrigin = copyButton.TranslatePoint(new Point(), container);
            sample.ShowCopied();
            HistoryList.UpdateLayout();
            check(sample.Copied && ReferenceEquals(sample.CopyIcon, DesignIcons.Check) && sample.CopyLabel == "已复制",
                "Confirmed success uses in-place checkmark and explicit accessible label");
            check(container.ActualHeight == height && copyButton.TranslatePoint(new Point(), container) == copyOrigin,
                "Copy feedback leaves row height and action target stable");
            // After 1250 ms the copied state must have reset on its own, restoring the copy icon.
            await Task.Delay(1250);
            check(!sample.Copied && ReferenceEquals(sample.CopyIcon, DesignIcons.Copy), "Success feedback resets automatically");
            SetStatus("已复制 · 本地保护已应用", false);
            // A success status must leave StatusBar collapsed.
            check(StatusBar.Visibility == Visibility.Collapsed, "Successful copy does not introduce a footer layout jump");
            // Delete runs once as a favorite and once as pinned; in both cases the clip must
            // remain, since deletion needs confirmation.
            await RunRowAction(sample, "delete");
            check(history.Items.Contains(sample), "Single favorite record cannot bypass removal confirmation");
            sample.Favorite = false;
            sample.Pinned = true;
            await RunRowAction(sample, "delete");
            check(history.Items.Contains(sample), "Single pinned record cannot bypass removal confirmation");
            // Flags are restored to favorite-only, so later checks see the original favorite
            // state.
            sample.Pinned = false;
            sample.Favorite = true;
            TextBlock noteStatus = new TextBlock();
            string original = sample.Text;
            // The note is saved without touching Text. The second, password-like note must be
            // refused while the earlier note stays.
            check(await SaveNote(sample, "主视觉交付 隐藏检索词", noteStatus, false), "Notes can be saved independently of favorite aliases");
            check(sample.Text == original && sample.Note.Contains("隐藏检索词") && sample.HasNote,
                "Note save preserves raw output and exposes annotation");
            check(!await SaveNote(sample, "password=synthetic-sensitive-note", noteStatus, false) && sample.Note.Contains("隐藏检索词"),
                "Sensitive note is rejected and prior note retained");
            // Searching for a word found only in the note must leave exactly one row, selected,
            // with viewport target 1 settled on it.
            SearchBox.Text = "隐藏检索词";
            HistoryList.UpdateLayout();
            await Task.Delay(500);
            check(HistoryList.Items.Count == 1 && ReferenceEquals(selected, sample) &&
                  !viewportPending && ReferenceEquals(ViewportTargets(1, false).Single(), sample),
                "Note search settles to the same visible numeric target");
            container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(sample);
            check(VisualElements(container).Single(x => x.Name == "NoteInline").Visibility == Visibility.Visible,
                "Matching note is visible without hovering over original content");
            SearchBox.Clear();
            HistoryList.SelectedItem = sample;
            HistoryList.ScrollIntoView(sample);
            // Row height and GalleryHeight are measured in compact density, then compared after
            // switching to comfortable density.
            preferences.Density = "紧凑";
            ApplyQuickPanel();
            HistoryList.UpdateLayout();
            await Task.Delay(450);
            container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(sample);
            double compact = container.ActualHeight;
            double compactImage = (double)Resources["GalleryHeight"];
            preferences.Density = "舒适";
            ApplyQuickPanel();
            HistoryList.UpdateLayout();
            await Task.Delay(450);
            container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(sample);
            check(container.ActualHeight > compact && (double)Resources["GalleryHeight"] >= compactImage,
                "Comfortable density adds real space and increases designer gallery limit");
            check(!viewportPending && viewportKeys.SequenceEqual(VisibleQuickItems()),
                "Density switch recommits only visible numeric targets");
            // Density is then set to whichever mode previewMode names, defaulting to compact.
            preferences.Density = previewMode.Contains("comfortable") ? "舒适" : "紧凑";
            ApplyQuickPanel();
            HistoryList.UpdateLayout();
            await Task.Delay(450);
            // Second is selected before sample. With QueueClickOrder on, the queue must follow
            // that click order and carry sample's note.
            HistoryList.SelectedItems.Clear();
            HistoryList.SelectedItems.Add(second);
            HistoryList.SelectedItems.Add(sample);
            preferences.QueueClickOrder = true;
            UpdateQuickHints();
            queue.Clear();
            QueueAdd_Click(null, null);
            check(queue.Items.Select(x => x.Id).SequenceEqual(new[] { second.Id, sample.Id })
                && queue.Items.Last().Note == sample.Note,
                "New metadata and density preserve selected queue order and annotation");
            // After clearing, the queue rail must stay visible but disabled.
            queue.Clear();
            UpdateQueue();
            check(QueueSidebar.Visibility == Visibility.Visible && !QueueSidebar.IsEnabled,
                "Configured empty queue keeps a disabled rail entry");
            // Slot 8 must still resolve to the sample through the fixed-key path, whatever the
            // layout or filter.
            check(sample.FavoriteSlot == 8 && ReferenceEquals(ViewportTargets(8, true).Single(), sample),
                "Fixed favorite key remains independent of layout and note filtering");
            // The final selection, focus and status text form the window state left after the
            // probe, then the log is written.
            HistoryList.SelectedItem = sample;
            HistoryList.ScrollIntoView(sample);
            HistoryList.UpdateLayout();
            await Task.Delay(450);
            container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(sample);
            container.Focus();
            SetStatus("记录中 · 本地加密保存", false);
            // Here the extension becomes plain "txt", for example "out.png" becomes "out.txt".
            File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks);
        }
        /// <summary>
        /// Returns the new favorite, or null if the window locked or began exiting during the
        /// write. Throws with a user-facing message on any rejected input.
        /// </summary>
        internal async Task<Clip> SaveEditedText(Clip[] sources, string value, string title, string group, string note = null, int? slot = null, string snippetLanguage = null, string[] tags = null)
        {
            // Any pending write, lock or exit blocks the call. groupWritePending, set further
            // down, also stops two overlapping calls.
            if (locked || exiting || groupWritePending || snippetWriting || workflowSaving)
                throw new InvalidOperationException("当前正在保存，请稍后重试。");
            // Every source must still resolve against history; sources removed since they were
            // chosen reject the whole save.
            if (sources == null || sources.Length == 0 || sources.Any(x => !x.HasSources(history.Items)))
                throw new ArgumentException("来源记录已清理，请重新选择后保存。");
            // The title is trimmed before length checks; null becomes empty and is rejected as
            // length 0. Control characters such as newlines are refused.
            title = (title ?? "").Trim();
            group = NormalizeFavoriteGroup(group);
            if (title.Length == 0 || title.Length > 80 || title.Any(char.IsControl))
                throw new ArgumentException("名称需为 1–80 个字符，不能包含换行。");
            if (Privacy.Sensitive(title, preferences) || Privacy.Sensitive(group, preferences))
                throw new ArgumentException("名称或分组符合隐私排除规则，未保存。");
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("内容不能为空。");
            // One source keeps its Source label; several get the merged label. The result is
            // temporary if the window or any source is.
            Clip result = new Clip
            {
                Text = value, Alias = title, Favorite = true, FavoriteGroup = group,
                Source = sources.Length == 1 ? sources[0].Source : "合并文字",
                Temporary = temporary || sources.Any(x => x.Temporary)
            };
            // When a snippet language is given, a snippet built from the same values replaces the
            // plain clip and takes over its Source.
            if (snippetLanguage != null)
            {
                var snippet = SnippetCatalog.Draft(null, null, title, group,
                    snippetLanguage, value, result.Temporary);
                snippet.Source = result.Source;
                result = snippet;
            }
            // Metadata is applied before the privacy check, so note and tags are screened along
            // with the text.
            ApplyEditorMetadata(result, note, slot, tags);
            if (!Privacy.Safe(result, preferences) || sources.Any(x => Privacy.Excluded(x.Source, preferences.ExcludedApps)))
                throw new ArgumentException("内容符合隐私排除规则，未保存。编辑内容保留。");
            if (result.Bytes > History.MaxItemBytes)
                throw new ArgumentException("编辑结果超过单条容量限制，请缩短后保存。");

            // Reclaim candidates are records that are not important and not among the sources'
            // origin ids, oldest first.
            string[] sourceIds = sources.SelectMany(x => x.OriginIds).ToArray();
            var reclaim = history.Items.Where(x => !OperationOptions.Important(x) && !sourceIds.Contains(x.Id))
                .OrderBy(x => x.Created).ToList();
            // This simulates adding the result and dropping the oldest candidates until both
            // limits hold. With MaxItems 100 and 100 records, count starts at 101, and one removal
            // reaches 100 if bytes also fit.
            int count = history.Items.Count + 1;
            long bytes = history.Items.Sum(x => x.Bytes) + result.Bytes;
            int removed = 0;
            while ((count > preferences.MaxItems || bytes > preferences.MaxMegabytes * 1048576L) && removed < reclaim.Count)
            {
                count--;
                bytes -= reclaim[removed++].Bytes;
            }
            // If candidates run out before both limits hold, the save is refused before anything
            // is written or removed.
            if (count > preferences.MaxItems || bytes > preferences.MaxMegabytes * 1048576L)
                throw new ArgumentException("重要内容已占满容量，请先整理。来源记录和编辑内容保留。");
            // The flag is raised only after validation, and the finally block clears it even when
            // saving throws.
            groupWritePending = true;
            try
            {
                // In preview mode nothing goes to the vault, but history is still updated.
                if (!preview && !await vault.SaveResult(result))
                    throw new InvalidOperationException("保存失败，编辑内容保留。请检查磁盘和目录权限后重试。");
                // Lock or exit may begin while awaiting the vault; history is then left untouched.
                if (locked || exiting) return null;
                history.Items.Add(result);
                // Exactly the records counted in the simulation are removed, after the result is
                // added.
                foreach (var old in reclaim.Take(removed)) history.Remove(old);
                RemoveStaleQueue();
                Refresh();
                RefreshSnippetManager();
                return result;
            }
            finally { groupWritePending = false; }
        }
        /// <summary>
        /// Creates a dialog and installs type-keyed styles, so every Button, TextBox and ComboBox
        /// inside uses the settings look. Buttons also get a 6 px left margin.
        /// </summary>
        private Window ManagementDialog(string title, double width, double height, UIElement content,
            double minWidth = 440, double minHeight = 320)
        {
            var window = Dialog(title, width, height, content, minWidth, minHeight);
            PolishSnippetWindow(window);
            var style = new Style(typeof(Button), (Style)window.FindResource("SettingsButton"));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 0, 0)));
            window.Resources[typeof(Button)] = style;
            window.Resources[typeof(TextBox)] = window.FindResource("SettingsInput");
            window.Resources[typeof(ComboBox)] = window.FindResource("SettingsSelect");
            return window;
        }
        /// <summary>
        /// Wrapping caption placed above a management field with a 6 px gap below.
        /// </summary>
        private static TextBlock ManagementLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
        }
        /// <summary>
        /// Sets the accessible name read by automation clients.
        /// </summary>
        private static void NameControl(DependencyObject control, string name)
        {
            AutomationProperties.SetName(control, name);
        }
        /// <summary>
        /// Sets AllowClose on the first draft guard bound to this window; nothing happens if the
        /// window has no guard.
        /// </summary>
        private void AcceptEditorOutput(Window window)
        {
            var guard = editorDrafts.FirstOrDefault(x => x.Window == window);
            if (guard != null) guard.AllowClose = true;
        }
    }
}
