/*
 * Refreshes the history list after new clipboard captures and runs hover-to-switch on the category
 * tabs, plus a self-check routine for that behaviour and the global hotkey setup. An automatic
 * refresh that arrives while the user is scrolled down keeps the same row under the eye. Otherwise
 * it jumps back to the top with the newest items first. Hovering works as a pipeline:
 * PreviewMouseMove on FilterPanel finds the tab, ScheduleCategoryHover arms categoryHoverTimer,
 * and the timer's Tick hands off to CommitCategoryHover, which re-validates everything before
 * calling SelectAutoCategory. The three categoryHover fields are the only state shared between
 * these steps, and many window events clear them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace BelvoFen {
    public partial class MainWindow : Window {
        // Set when the list should open on the newest items; it then outranks SortByUse.
        bool preferLatestOrder;

        /// <summary>
        /// userInitiated false means an automatic refresh after a capture. In that case the view
        /// may be anchored: window visible and list scrolled more than one pixel down.
        /// </summary>
        void RefreshCapturedHistory(bool userInitiated = true) {
            CancelCapturedRefresh();
            // The "收藏" and "队列" filters are not time-ordered history, so the newest-first ordering
            // and scroll handling below only apply to the other filters.
            bool historyView = filter != "收藏" && filter != "队列";
            bool anchored = !userInitiated && IsVisible && FindScroll(HistoryList)?.VerticalOffset > 1;
            // An anchored refresh leaves preferLatestOrder untouched, so the user's current
            // ordering is not swapped under them while they read.
            if (historyView && !anchored) preferLatestOrder = true;
            // The anchor is the first visible quick item, falling back to a visible image row. If
            // neither exists, anchor is null and the deferred restore below does nothing.
            Clip anchor = anchored ? VisibleQuickItems().FirstOrDefault() ?? VisibleImageAnchor() : null;
            // The anchor row's Y offset inside the list is recorded before Refresh so the same
            // offset can be reproduced afterwards.
            double anchorY = anchor == null ? 0 : HistoryRow(anchor).TranslatePoint(new Point(), HistoryList).Y;
            Refresh();
            if (!historyView) return;
            if (anchored) {
                SetStatus("已记录新内容 · 保留当前浏览位置", true);
                // Capturing ItemsSource lets the deferred callback detect that a later refresh
                // replaced the list, in which case restoring this stale position is skipped.
                var generation = HistoryList.ItemsSource;
                // ContextIdle runs the restore after the refreshed rows have been generated and
                // laid out.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
                    if (anchor == null || !ReferenceEquals(generation, HistoryList.ItemsSource) || !HistoryList.Items.Contains(anchor)) return;
                    ScrollHistoryIntoView(anchor); HistoryList.UpdateLayout();
                    var item = HistoryRow(anchor); var scroll = FindScroll(HistoryList);
                    // The offset shifts by how far the anchor row moved. For example, the anchor
                    // was at Y 40, now sits at Y 160 after three 40-pixel rows were inserted above
                    // it, and the offset was 300: new offset 300 + 160 − 40 = 420. Math.Max keeps
                    // the offset from going negative.
                    if (item != null && scroll != null) scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + item.TranslatePoint(new Point(), HistoryList).Y - anchorY));
                    InvalidateViewportKeys();
                }));
                return;
            }
            var initial = HistoryList.ItemsSource;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
                // Bails out if another refresh replaced the items or the filter moved to "收藏"/"队列"
                // before the callback ran.
                if (!ReferenceEquals(initial, HistoryList.ItemsSource) || filter == "收藏" || filter == "队列") return;
                HistoryList.UpdateLayout(); FindScroll(HistoryList)?.ScrollToTop();
                InvalidateViewportKeys();
            }));
        }

        // The tab armed for a hover switch, its category, and the last pointer position in screen
        // pixels, so a pointer that has not moved never re-arms a switch.
        Button categoryHoverTarget;
        string categoryHoverValue;
        Point categoryHoverScreenPosition;
        /// <summary>
        /// Only the pending switch is dropped; the recorded pointer position stays so an unmoved
        /// pointer still cannot re-arm.
        /// </summary>
        void CancelCategoryHover() { categoryHoverTimer.Stop(); categoryHoverTarget = null; categoryHoverValue = null; }
        /// <summary>
        /// Also records the live cursor position as the new baseline. ScheduleCategoryHover ignores
        /// unchanged positions, so after a key press, activation or visibility change a pointer
        /// resting on a tab does not trigger a switch until it actually moves.
        /// </summary>
        void ResetCategoryHover() {
            CancelCategoryHover();
            var p = WinForms.Cursor.Position;
            categoryHoverScreenPosition = new Point(p.X, p.Y);
        }
        void InitializeCategoryHover() {
            ResetCategoryHover();
            FilterPanel.PreviewMouseMove += CategoryHover_Move;
            FilterPanel.MouseLeave += (s, e) => ResetCategoryHover();
            FilterPanel.PreviewMouseDown += (s, e) => CancelCategoryHover();
            // Each tab cancels only when the pointer leaves the tab that is currently armed;
            // leaving other tabs is harmless. Only buttons present in FilterPanel at this call get
            // the handler.
            foreach (var button in FilterPanel.Children.OfType<Button>()) button.MouseLeave += (s, e) => { if (s == categoryHoverTarget) CancelCategoryHover(); };
            PreviewKeyDown += (s, e) => ResetCategoryHover();
            Activated += (s, e) => ResetCategoryHover();
            IsVisibleChanged += (s, e) => ResetCategoryHover();
            Closed += (s, e) => CancelCategoryHover();
            categoryHoverTimer.Tick += CategoryHover_Tick;
        }
        /// <summary>
        /// Gate for both arming and committing a hover switch. It is false while any input, drag,
        /// send, edit, selection, modal, menu or drop-down is in progress, and while more than one
        /// history item is selected, so an automatic switch never disturbs work in progress.
        /// </summary>
        bool CanHoverCategory(ModifierKeys modifiers, bool buttonsDown) => ready && IsVisible && IsEnabled && !locked && !exiting && !sending && !globalNumberBusy && directNumberItem == null && !listTextComposing && !groupWritePending && !snippetWriting &&
            !buttonsDown && modifiers == ModifierKeys.None && !dragInProgress && HistoryList.SelectedItems.Count <= 1 && ActiveModal == null && HistoryList.ContextMenu?.IsOpen != true && !InlineFilterOpen && !ScenePicker.IsDropDownOpen && !(CurrentTextEditor is TextEditorSurface editor && (editor.Dirty || editor.Saving)) && !HasPreviewTextSelection && !InlineTextEditing;
        void Filter_Click(object sender, RoutedEventArgs e) {
            var button = (Button)sender;
            // Tag takes precedence; Content is the fallback category value when a tab has no Tag.
            SelectAutoCategory((string)(button.Tag ?? button.Content));
        }
        void CategoryHover_Move(object sender, MouseEventArgs e) {
            if (e.Handled) return;
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && source != FilterPanel && !(source is Button button && ReferenceEquals(button.Parent, FilterPanel))) source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            // Uses the screen cursor position rather than a position relative to an element, so it
            // compares against the baseline that ResetCategoryHover recorded the same way.
            var screen = WinForms.Cursor.Position;
            ScheduleCategoryHover(source as Button, new Point(screen.X, screen.Y), Keyboard.Modifiers, e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed);
        }
        bool ScheduleCategoryHover(Button button, Point screenPoint, ModifierKeys modifiers, bool buttonsDown) {
            // The baseline is updated even when nothing else happens, so every movement is
            // measured from the latest sample.
            bool changed = screenPoint != categoryHoverScreenPosition;
            categoryHoverScreenPosition = screenPoint;
            // An unchanged position returns without touching the timer, so a pending switch keeps
            // counting down.
            if (!changed) return false;
            string value = (button?.Tag ?? button?.Content) as string;
            // A tab whose value equals the current filter, or one that is hidden, disabled or
            // detached, cancels rather than arms.
            if (button == null || !ReferenceEquals(button.Parent, FilterPanel) || !button.IsVisible || !button.IsEnabled || value == null || value == filter || !CanHoverCategory(modifiers, buttonsDown)) { CancelCategoryHover(); return false; }
            // Moving within the already-armed tab does not restart the timer, so the delay counts
            // from entering the tab, not from the last move.
            if (ReferenceEquals(button, categoryHoverTarget) && value == categoryHoverValue) return true;
            CancelCategoryHover(); categoryHoverTarget = button; categoryHoverValue = value; categoryHoverTimer.Start(); return true;
        }
        void CategoryHover_Tick(object sender, EventArgs e) => CommitCategoryHover(Keyboard.Modifiers, Native.MouseButtonsDown(), categoryHoverTarget?.IsMouseOver ?? false);
        bool CommitCategoryHover(ModifierKeys modifiers, bool buttonsDown, bool pointerOver) {
            // State is consumed before validation, so each tick commits at most once and a
            // rejected commit leaves nothing armed.
            var button = categoryHoverTarget; var value = categoryHoverValue; CancelCategoryHover();
            // Re-checks at expiry, including that the tab's current Tag/Content still matches the
            // captured value. A tab relabelled meanwhile is not switched to.
            if (button == null || !pointerOver || !button.IsVisible || !button.IsEnabled || !ReferenceEquals(button.Parent, FilterPanel) || (button.Tag ?? button.Content) as string != value || value == filter || !CanHoverCategory(modifiers, buttonsDown)) return false;
            SelectAutoCategory(value); return true;
        }
        /// <summary>
        /// Drives the hover logic with synthetic pointer positions and the real DispatcherTimer.
        /// Each result becomes a PASS/FAIL line written to checks.txt beside previewPath. A failure
        /// shuts the application down with exit code 1.
        /// </summary>
        async Task<bool> RunCategoryHoverChecks() {
            var checks = new List<string>();
            // Throws on the first failure, so later steps never run against a broken state; the
            // catch records the exception.
            Action<bool, string> check = (ok, name) => { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(240); UpdateLayout(); };
            Button pointerOver = null;
            // Substitutes the real tick so pointerOver comes from the simulated hover target
            // instead of IsMouseOver.
            EventHandler tick = (s, e) => CommitCategoryHover(ModifierKeys.None, false, ReferenceEquals(pointerOver, categoryHoverTarget));
            categoryHoverTimer.Tick -= CategoryHover_Tick; categoryHoverTimer.Tick += tick;
            var tabs = FilterPanel.Children.OfType<Button>().ToArray();
            // Single throws if no visible tab, or more than one, carries that Tag.
            Func<string, Button> tab = value => tabs.Single(x => x.IsVisible && Equals(x.Tag, value));
            int step = 0;
            Func<Button, bool> hover = button => {
                pointerOver = button;
                foreach (var other in tabs) ProbeHover(other, ReferenceEquals(other, button));
                step++;
                // step makes every simulated position distinct, e.g. (3, 6) then (4, 8), so the
                // position-change gate always passes.
                return ScheduleCategoryHover(button, new Point(step, step * 2), ModifierKeys.None, false);
            };
            Action leave = () => {
                pointerOver = null;
                foreach (var other in tabs) ProbeHover(other, false);
                // Raising MouseLeave on FilterPanel runs ResetCategoryHover, just as a real
                // pointer exit does.
                FilterPanel.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseLeaveEvent });
            };
            try {
                preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色"; ApplyTheme();
                preferences.ShowTools = false;
                preferences.FuzzyFallback = false;
                ApplyQuickPanel(); Topmost = false;
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); SearchBox.Clear();
                var first = new Clip { Text = "alpha 普通文字", Favorite = true, Temporary = true, Source = "合成分类" };
                var second = new Clip { Text = "alpha 第二条", Temporary = true, Source = "合成分类", Created = first.Created.AddMinutes(-1) };
                var image = new Clip { Text = "alpha 图片", Png = ImageWorkflowChecks.QrFixture(), Temporary = true, Source = "合成分类" };
                var url = new Clip { Text = "https://example.test/alpha", Temporary = true, Source = "合成分类" };
                var file = new Clip { Text = @"C:\synthetic\alpha.txt", Files = new[] { @"C:\synthetic\alpha.txt" }, Temporary = true, Source = "合成分类" };
                var code = new Clip { Text = "#176229", Temporary = true, Source = "合成分类" };
                var records = new[] { first, second, image, url, file, code };
                history.Items.AddRange(records);
                // Encoded snapshots of each record, compared at the end to prove hovering never
                // rewrote a record.
                var bytes = records.ToDictionary(x => x.Id, Codec.Encode);
                SelectAutoCategory("全部"); SearchBox.Text = "alpha"; queue.Add(second); UpdateQueue();
                SetStatus("记录中 · 本地加密保存", false); SearchBox.Focus(); await settle();
                var focus = Keyboard.FocusedElement;
                check(hover(tab("图片")) && filter == "全部", "进入分类标签先等待，不立即跳转");
                // No switch after 90 ms, but one by 245 ms: the checks expect the dwell delay to
                // fall between those marks.
                await Task.Delay(90); check(filter == "全部", "快速经过时保留当前分类");
                await Task.Delay(155); check(filter == "图片" && HistoryList.Items.Count == 1 && ReferenceEquals(selected, image), "停留约 200 毫秒后自动显示该分类内容");
                check(viewportPending && ViewportTargets(1, false).Length == 0, "切换时旧数字粘贴位置立即失效");
                await settle(); check(SearchBox.Text == "alpha" && ReferenceEquals(Keyboard.FocusedElement, focus), "悬停分类保留搜索关键词和输入焦点");
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "image.png"));
                check(hover(tab("链接")), "可以继续悬停其他分类");
                await Task.Delay(60); leave(); await settle();
                check(filter == "图片" && categoryHoverTarget == null, "移出分类区域取消等待中的切换");
                hover(tab("文字"));
                await Task.Delay(60); hover(tab("链接"));
                await Task.Delay(60); hover(tab("文件"));
                await settle(); check(filter == "文件" && HistoryList.Items.Cast<Clip>().SequenceEqual(new[] { file }), "连续掠过多个分类只切换到最后停留的标签");
                // Reusing the recorded baseline simulates a pointer that has not moved after a
                // click changed the category.
                var hold = categoryHoverScreenPosition; SelectAutoCategory("全部"); check(!ScheduleCategoryHover(tab("文件"), hold, ModifierKeys.None, false) && filter == "全部", "点击或键盘改变范围后，静止鼠标不抢回旧分类");
                hover(tab("图片"));
                // Moving the baseline far from the real cursor proves the routed PreviewMouseMove
                // below replaces it with the live position.
                CancelCategoryHover(); var cursor = WinForms.Cursor.Position; var moved = new Point(cursor.X + 1000, cursor.Y + 1000); categoryHoverScreenPosition = moved;
                tab("图片").RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.PreviewMouseMoveEvent }); check(categoryHoverScreenPosition != moved, "分类标签的 WPF 鼠标路由更新指针基准");
                hover(tab("图片"));
                tab("文字").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(filter == "文字" && categoryHoverTarget == null, "原来的点击操作仍立即切换并取消悬停计时");
                await settle(); check(filter == "文字", "旧悬停计时不会覆盖后来的点击");
                HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(first); HistoryList.SelectedItems.Add(second);
                check(!hover(tab("图片")) && filter == "文字" && HistoryList.SelectedItems.Count == 2, "已有多选时不自动切分类或破坏选择集合");
                HistoryList.SelectedItems.Clear(); HistoryList.SelectedItem = first;
                // ++step runs before step * 2, so each point is (n, 2n) with the incremented n.
                check(!ScheduleCategoryHover(tab("图片"), new Point(++step, step * 2), ModifierKeys.Control, false) && !ScheduleCategoryHover(tab("图片"), new Point(++step, step * 2), ModifierKeys.Shift, false) && !ScheduleCategoryHover(tab("图片"), new Point(++step, step * 2), ModifierKeys.None, true), "按住组合键或鼠标按钮时不自动切换");
                dragInProgress = true; var dragging = !hover(tab("图片")); dragInProgress = false;
                sending = true; dragging &= !hover(tab("图片")); sending = false; check(dragging && filter == "文字", "拖拽或发送过程中保留当前分类");
                hover(tab("图片"));
                // The F8 PreviewKeyDown reaches the window handler that runs ResetCategoryHover.
                RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, Key.F8) { RoutedEvent = Keyboard.PreviewKeyDownEvent }); await settle();
                check(filter == "文字" && categoryHoverTarget == null, "键盘输入取消正在等待的分类切换");
                hover(tab("图片"));
                ProbeHover(tab("图片"), false); check(!CommitCategoryHover(ModifierKeys.None, false, false) && filter == "文字", "到期时重新核对鼠标仍在标签内");
                if (!previewPinned) PinPreview_Click(null, null);
                UpdateDetail(true); await settle(); SelectPreviewPhrase(CurrentPreviewBody(), "alpha 普通文字");
                check(HasPreviewTextSelection && !hover(tab("图片")) && filter == "文字", "正文有选区时不自动切走粘贴目标");
                ClearPreviewTextSelection(); BeginFavoriteContentEdit(null, null);
                var editor = activeFavoriteContent; editor.Editor.Text = "分类切换未保存草稿";
                check(!hover(tab("图片")) && editor.Dirty && editorDrafts.Contains(editor.Guard), "编辑草稿时不自动切换，保留退出保护");
                ForgetFavoriteContent(editor); UpdateSceneDetail(); ClosePreview_Click(null, null);
                SelectAutoCategory("全部"); await settle();
                var oldScene = scene;
                // SceneCategory is only hovered when visible; renaming it through ScenePicker must
                // stop a hover armed on its old label.
                if (SceneCategory.IsVisible) {
                    hover(SceneCategory);
                    ScenePicker.SelectedItem = scene == "程序员" ? "设计师" : "程序员"; await settle();
                    check(filter == "全部" && categoryHoverTarget == null, "场景分类名称变化后不会执行过期的悬停目标");
                    ScenePicker.SelectedItem = oldScene; await settle();
                } else check(!hover(SceneCategory) && categoryHoverTarget == null, "隐藏的重复分类不会响应悬停");
                hover(tab("图片"));
                Hide(); await settle(); Show(); await settle(); check(filter == "全部" && categoryHoverTarget == null, "隐藏和重新打开窗口不残留待切换分类");
                // At each width the favourites tab's right edge must stay left of the count text's
                // left edge, within half a pixel.
                foreach (var width in new double[] { 500, 420 }) {
                    Width = width; await settle();
                    hover(tab("收藏"));
                    await settle(); var favorite = tab("收藏"); var favoriteBounds = favorite.TransformToAncestor(FilterBar).TransformBounds(new Rect(favorite.RenderSize));
                    check(filter == "收藏" && favorite.IsVisible && favoriteBounds.Right <= CountText.TransformToAncestor(FilterBar).Transform(new Point()).X + .5, "窄窗口悬停入口和计数保持分离 · " + width);
                    SelectAutoCategory("全部"); await settle();
                }
                // Hovering must leave records byte-identical and the queue unchanged, holding only
                // the second record at position 0.
                check(records.All(x => bytes[x.Id].SequenceEqual(Codec.Encode(x))) && queue.Items.Count == 1 && queue.Items[0].Id == second.Id && queue.Position == 0, "悬停分类不改写原记录、不重排队列或触发粘贴");
                leave(); checks.Add("Scope: synthetic WPF mouse routing, hover-state snapshots and real DispatcherTimer callbacks; no native pointer injection or clipboard I/O.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks); return true;
            } catch (Exception ex) {
                CancelCategoryHover(); ClearFavoriteContentDrafts(); checks.Add("FAIL " + ex); File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks); quitting = true; Close(); Application.Current.Shutdown(1); return false;
            } finally {
                // Always restores the real tick handler, including after a failure.
                categoryHoverTimer.Tick -= tick; categoryHoverTimer.Tick += CategoryHover_Tick;
            }
        }

        // Whether hotkey ids 1 (open panel) and 2 (queue next) were registered by this process.
        bool showShortcutRegistered, queueShortcutRegistered;
        /// <summary>
        /// Unset preferences fall back to Ctrl+Alt+V for the panel and Ctrl+Alt+N for the queue.
        /// </summary>
        void RegisterConfiguredShortcuts() {
            activeShowShortcut = ShortcutSpec.Effective(preferences.ShowShortcut, "Ctrl+Alt+V");
            activeQueueShortcut = ShortcutSpec.Effective(preferences.QueueShortcut, "Ctrl+Alt+N");
            uint mod, key;
            ShortcutSpec.TryParse(activeShowShortcut, out mod, out key);
            // MOD_NOREPEAT is added to the parsed modifiers before the hotkey is registered. Ids 1 and 2
            // tell the show hotkey and the queue hotkey apart.
            bool showRegistered = showShortcutRegistered = Native.RegisterHotKey(handle, 1, mod | Native.MOD_NOREPEAT, key);
            ShortcutSpec.TryParse(activeQueueShortcut, out mod, out key);
            bool queueRegistered = queueShortcutRegistered = Native.RegisterHotKey(handle, 2, mod | Native.MOD_NOREPEAT, key);
            SearchShortcut.Text = activeShowShortcut; UpdateSearchShortcutVisibility();
            QueueHotkeyHint.Text = activeQueueShortcut + " 发送下一条 · 不自动换栏或提交";
            QueueStartButton.ToolTip = "先在目标输入框按 " + activeShowShortcut + " 唤出面板，再绑定；绑定不会立即发送";
            // The warning names only the shortcuts that failed to register and is null when both
            // succeeded.
            shortcutRegistrationWarning = showRegistered && queueRegistered ? null :
                "快捷键被占用：" + (showRegistered ? "" : activeShowShortcut + " ") + (queueRegistered ? "" : activeQueueShortcut) + "；请从设置 → 快捷键配置修改，仍可通过 Quicker 打开。";
            // Posted through the dispatcher so the status is set after the current work completes
            // rather than inside it.
            if (shortcutRegistrationWarning != null) Dispatcher.BeginInvoke(new Action(() => SetStatus(shortcutRegistrationWarning, false)));
        }
    }
}
