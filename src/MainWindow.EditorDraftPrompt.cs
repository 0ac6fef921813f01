/*
 * Covers four jobs: asking about unsaved editor drafts, walking all drafts on exit, dragging
 * history clips out to other programs, and two self-check routines that drive the window with
 * synthetic data. ConfirmEditorDraft shows one modal prompt for one guard, and
 * PrepareEditorDraftsForExit calls it for each registered guard. Dragging starts in
 * HistoryDrag_Down, which records a candidate row and press point. HistoryDrag_Move starts the
 * drag once the pointer passes the system drag distance, and DragContent then builds the data with
 * DragData and runs DoDragDrop. Each check routine writes PASS/FAIL lines to a file beside
 * previewPath and, on the first failure, closes the window and shuts down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Specialized;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Markdig;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when the caller may go on (draft clean, saved or discarded) and false when
        /// the draft must stay open. The prompt runs through ShowDialog, so the returned task is
        /// already complete, and the async save handler runs inside the dialog's modal loop.
        /// </summary>
        private Task<bool> ConfirmEditorDraft(EditorDraftGuard guard)
        {
            // While the window is locked, exiting or quitting, no prompt is shown and the draft
            // counts as released.
            if (locked || exiting || quitting) return Task.FromResult(true);
            // Checking stops a second prompt for a guard whose prompt is already open. A busy
            // guard answers false, so the caller does not close over work still running.
            if (guard.Checking || guard.Busy()) return Task.FromResult(false);
            if (!guard.Dirty()) return Task.FromResult(true);
            // Cleared in the finally around ShowDialog, so an exception from the dialog cannot
            // leave the guard refusing every later prompt.
            guard.Checking = true;
            bool accepted = false;
            // Reveal lets the guard bring its editor into view before the dialog covers it.
            if (guard.Reveal != null) guard.Reveal();
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "有编辑内容尚未保存", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            // The message comes from the Describe callback first, then the static Description,
            // then the built-in default when both are null.
            panel.Children.Add(ManagementLabel((guard.Describe != null ? guard.Describe() : null) ?? guard.Description ?? "保存后关闭，或继续编辑。放弃更改不会修改原始记录。"));
            var status = ManagementLabel("");
            status.Margin = new Thickness(0, 8, 0, 10);
            panel.Children.Add(status);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(actions);
            // The keep-editing button is both cancel and default, so Esc and Enter both close the
            // prompt with accepted still false.
            var keep = new Button { Content = "继续编辑", IsCancel = true, IsDefault = true };
            var discard = new Button { Content = "放弃更改" };
            var save = new Button { Content = "保存后关闭" };
            foreach (var button in new[] { keep, discard, save })
            {
                NameControl(button, button.Content.ToString());
                actions.Children.Add(button);
            }
            // promptRetain and prompt are captured by the retain handler. prompt is assigned
            // before the dialog is shown, so no click can reach the null value.
            bool promptRetain = false;
            Window prompt = null;
            if (guard.Keep != null)
            {
                var retain = new Button { Content = "保留草稿", ToolTip = "关闭编辑视图，草稿仅在本次会话内保留" };
                NameControl(retain, "保留草稿");
                // Index 1 puts the retain button directly after the keep-editing button and before
                // discard and save.
                actions.Children.Insert(1, retain);
                retain.Click += delegate { promptRetain = true; prompt.Close(); };
            }
            prompt = ManagementDialog("未保存的编辑内容", 560, 260, panel, 440, 260);
            prompt.Owner = guard.Window;
            bool writing = false;
            // While a save is awaited, any close (title bar, Esc, another button) is cancelled
            // unless the window is locked or exiting, so the dialog cannot disappear mid-save.
            prompt.Closing += delegate(object sender, CancelEventArgs e)
            {
                if (writing && !locked && !exiting) e.Cancel = true;
            };
            keep.Click += delegate { prompt.Close(); };
            discard.Click += delegate { accepted = true; prompt.Close(); };
            // Reentry is blocked by writing, and the whole button row is disabled during the
            // await. A false result keeps the dialog open with a notice. ArgumentException and
            // InvalidOperationException messages are shown as they are, and other errors get a
            // generic retry message.
            save.Click += async delegate
            {
                if (writing) return;
                writing = true;
                actions.IsEnabled = false;
                try
                {
                    // writing must be cleared before Close, otherwise the Closing handler above
                    // would cancel this close.
                    if (await guard.Save()) { accepted = true; writing = false; prompt.Close(); }
                    else status.Text = "尚未保存，编辑内容仍保留。";
                }
                catch (Exception saveError)
                {
                    status.Text = saveError is ArgumentException || saveError is InvalidOperationException
                        ? saveError.Message : "保存失败，编辑内容保留，请重试。";
                }
                finally { writing = false; actions.IsEnabled = true; }
            };
            // Focus starts on keep editing, so a stray Enter or Space leaves the draft untouched.
            prompt.Loaded += delegate { keep.Focus(); };
            try { prompt.ShowDialog(); } finally { guard.Checking = false; }
            // accepted stays false when the draft is retained, so the caller treats it like keep
            // editing. Keep runs later through the dispatcher, after Checking is cleared and this
            // method has returned, and the guard's Keep is re-checked for null at that time.
            if (promptRetain) Dispatcher.BeginInvoke(new Action(delegate { if (guard.Keep != null) guard.Keep(); }));
            return Task.FromResult(accepted);
        }

        /// <summary>
        /// Walks every open draft, newest first, and stops at the first one the user declines; true
        /// only if all were saved or discarded. A reentrant call while a pass is running returns
        /// false.
        /// </summary>
        // Set while the exit pass walks the drafts, so Quit and a second pass stay out.
        private bool draftExitChecking;
        private async Task<bool> PrepareEditorDraftsForExit()
        {
            if (draftExitChecking) return false;
            draftExitChecking = true;
            try
            {
                // ToArray takes a snapshot, so a guard that saving or discarding removes from
                // editorDrafts during the awaited prompt does not disturb the enumeration.
                foreach (var guard in editorDrafts.ToArray().AsEnumerable().Reverse())
                    if (!await ConfirmEditorDraft(guard)) return false;
                return true;
            }
            finally { draftExitChecking = false; }
        }

        /// <summary>
        /// A scripted run that proves a favourite's content draft survives category switches,
        /// reselection, scene changes, closing the preview, undo/redo across them, and an exit
        /// attempt answered with keep editing. check logs each result and throws on the first
        /// failure, which ends the run in the catch.
        /// </summary>
        private async Task<bool> RunDraftTransitionChecks()
        {
            var checks = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name)
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // settle runs layout, waits 180 ms so dispatcher-queued work can finish, then runs
            // layout again.
            Func<Task> settle = async delegate
            {
                UpdateLayout(); await Task.Delay(180); UpdateLayout();
            };
            try
            {
                // Starts from empty drafts, history, queue and search, so only the two synthetic
                // clips are present.
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); SearchBox.Clear();
                var item = new Clip { Text = "原文", Alias = "草稿切换", Favorite = true };
                var other = new Clip { Text = "另一条", Favorite = true };
                history.Items.AddRange(new[] { item, other });
                // Encoded bytes of the record before editing, compared later to prove the editor
                // never writes into the record.
                byte[] original = Codec.Encode(item);
                SelectAutoCategory("收藏");
                HistoryList.SelectedItem = item;
                OpenFavoriteContentEditor(item);
                var draft = favoriteContentDrafts[item.Id];
                EmbedFavoriteContent(draft);
                await settle();
                draft.Editor.AppendText("未保存");
                var guard = draft.Guard;
                string body = draft.Editor.Text;
                // Preserved means the same draft object under the item's id, the same guard still
                // registered for exit protection, still dirty, exact text kept, and record bytes
                // unchanged.
                Func<bool> preserved = delegate
                {
                    return favoriteContentDrafts.ContainsKey(item.Id)
                        && ReferenceEquals(favoriteContentDrafts[item.Id], draft)
                        && ReferenceEquals(draft.Guard, guard)
                        && editorDrafts.Contains(guard)
                        && draft.Dirty && draft.Editor.Text == body
                        && Codec.Encode(item).AsSpan().SequenceEqual(original);
                };
                foreach (string category in new[] { "图片", "全部", "收藏" })
                {
                    SelectAutoCategory(category);
                    await settle();
                    check(preserved(), "分类切换保留同一草稿和原文：" + category);
                }
                // Selecting another row and coming back must reopen and re-embed the very same
                // draft object, not a fresh one.
                HistoryList.SelectedItem = other;
                await settle();
                HistoryList.SelectedItem = item;
                OpenFavoriteContentEditor(item);
                EmbedFavoriteContent(draft);
                await settle();
                check(preserved(), "切换条目后恢复同一草稿");
                foreach (string name in new[] { "设计师", "程序员", "日常办公" })
                {
                    ScenePicker.SelectedItem = name;
                    await settle();
                    // The scene field must follow the picker, and the draft must survive each
                    // scene change.
                    check(scene == name && preserved(), "模式切换保留草稿：" + name);
                }
                ClosePreview_Click(null, null); await settle();
                check(!previewOpen && preserved(), "关闭预览仍保留草稿和退出保护");
                OpenFavoriteContentEditor(item);
                EmbedFavoriteContent(draft);
                await settle();
                check(preserved(), "重新编辑恢复关闭前草稿");
                // Undo must change the text, which shows the editor's undo stack lasted through
                // all the switches. Redo must then give back the exact body.
                draft.Editor.Undo();
                check(draft.Editor.Text != body, "跨分类模式预览切换后仍可撤销");
                draft.Editor.Redo();
                check(preserved(), "跨切换重做恢复草稿");
                // Queued at ContextIdle before QuitCore is awaited, so the click on the
                // keep-editing button can run once the prompt is open and its modal loop goes
                // idle.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate { ClickDraftPrompt("继续编辑"); }));
                await QuitCore();
                await settle();
                // After choosing keep editing, no exit flag may remain set and the draft must be
                // intact.
                check(!exiting && !quitting && !draftExitChecking && preserved(), "实际退出入口选择继续编辑阻止退出并保留草稿");
                ClearFavoriteContentDrafts();
                // ChangeExtension swaps only the last extension, so a previewPath such as shot.png
                // gives shot.checks.txt.
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception error)
            {
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + error }));
                // quitting is set before Close, so ConfirmEditorDraft answers true without showing
                // a prompt that would block the shutdown.
                quitting = true;
                Close();
                Application.Current.Shutdown(1);
                return false;
            }
        }

        /// <summary>
        /// Content elements such as a Run are not Visuals and have no visual parent, so the walk
        /// falls back to the logical tree for them.
        /// </summary>
        private DependencyObject DragVisualParent(DependencyObject value)
        {
            return value is Visual ? VisualTreeHelper.GetParent(value) : LogicalTreeHelper.GetParent(value);
        }

        // The row pressed and where, until the pointer has moved far enough to start a drag.
        private Clip dragCandidate;
        private Point historyDragOrigin;
        // A press on a row already in a favourites multiselection waits for release, so the
        // selection survives a drag of the whole block.
        private bool favoriteDeferredClick;
        // True while DoDragDrop runs, so hover, paste and a second drag keep out of its modal loop.
        private bool dragInProgress;
        /// <summary>
        /// Holds the temporary PNG files made for dragged images. It is cleaned with false before
        /// each drag and with true after one when locked or exiting.
        /// </summary>
        private readonly DragTempFiles dragTempFiles;

        /// <summary>
        /// Resets all drag state on every press, so a candidate from an earlier press never carries
        /// over.
        /// </summary>
        private void HistoryDrag_Down(object sender, MouseButtonEventArgs e)
        {
            dragCandidate = null;
            favoriteDeferredClick = false;
            favoriteHeaderCandidate = null;
            // Presses with modifier keys are left to normal list selection, and no drag starts
            // while locked, exiting or sending.
            if (Keyboard.Modifiers != ModifierKeys.None || locked || exiting || sending) return;
            DependencyObject origin = e.OriginalSource as DependencyObject;
            // Walks up from the hit element to its row. Presses on buttons, text boxes, scroll
            // bars or thumbs stay with those controls.
            while (origin != null && !(origin is ListBoxItem))
            {
                if (origin is ButtonBase || origin is TextBoxBase || origin is ScrollBar || origin is Thumb) return;
                origin = DragVisualParent(origin);
            }
            var row = origin as ListBoxItem;
            if (row == null) return;
            dragCandidate = row.DataContext as Clip;
            historyDragOrigin = e.GetPosition(HistoryList);
            // In favourites, pressing a row already in a multiselection is marked handled so the
            // ListBox does not collapse the selection, and favoriteDeferredClick marks the click
            // as deferred.
            if (filter == "收藏" && row.IsSelected && HistoryList.SelectedItems.Count > 1)
            {
                favoriteDeferredClick = true; e.Handled = true;
            }
        }

        private void HistoryDrag_Move(object sender, MouseEventArgs e)
        {
            // A favourite group drag gets the move first. When it takes the move, no row drag
            // starts.
            if (TryDragFavoriteGroup(e)) return;
            if (dragCandidate == null || e.LeftButton != MouseButtonState.Pressed || dragInProgress) return;
            Point current = e.GetPosition(HistoryList);
            // The drag starts only once either axis reaches its system drag distance. Smaller
            // jitter leaves the press as a click.
            if (Math.Abs(current.X - historyDragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - historyDragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The candidate is cleared before dragging, so one press starts at most one drag.
            var item = dragCandidate; dragCandidate = null;
            if (filter == "收藏")
            {
                // Dragged clips keep list display order, not selection order. The drag happens
                // only if every selected clip is still a favourite present in history.
                var chosen = HistoryList.Items.Cast<Clip>().Where(v => HistoryList.SelectedItems.Contains(v)).ToArray();
                if (chosen.All(v => v.Favorite && history.Items.Contains(v))) DragFavorites(chosen);
            }
            else if (HistoryList.SelectedItems.Count == 1) DragContent(HistoryList, item);
            e.Handled = true;
        }

        /// <summary>
        /// Clipboard formats come from ClipboardCodec.Output. An image clip also gets a temporary
        /// PNG path as a file drop list, for targets that accept only files.
        /// </summary>
        internal static DataObject DragData(Clip item, bool plain, DragTempFiles temp)
        {
            DataObject data = ClipboardCodec.Output(item, plain);
            if (item.Png != null) { var paths = new StringCollection(); paths.Add(temp.Image(item.Png)); data.SetFileDropList(paths); }
            return data;
        }

        private void DragContent(DependencyObject source, Clip item)
        {
            // No drag starts when the item has no sources in history, or while locked, exiting,
            // sending or already dragging.
            if (item == null || locked || exiting || sending || dragInProgress || !item.HasSources(history.Items)) return;
            if (preview) { SetStatus("演示模式不向外部软件拖出内容。", false); return; }
            try
            {
                // Old temporary files are cleaned with false before new ones are made.
                dragTempFiles.Clean(false);
                DataObject data = DragData(item, SceneTools.PlainDefault(scene, item), dragTempFiles);
                // DoDragDrop blocks in its own loop until drop or cancel. The flag spans that loop
                // and is cleared in finally, even on failure.
                dragInProgress = true;
                DragDropEffects effect = DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
                // None means the drop was cancelled or refused. Any other effect is reported as a
                // copy handed to the target.
                SetStatus(effect == DragDropEffects.None ? "已取消拖出，历史与队列保持不变。" : "已交给目标软件 · 拖出按复制处理，原文件保留。", false);
            }
            catch { SetStatus("拖出失败：源文件不可用或目标软件不支持该格式。", false); }
            finally
            {
                dragInProgress = false; dragCandidate = null;
                // If the window locked or began exiting during the drag, temporary files are
                // cleaned right away with true.
                if (locked || exiting) dragTempFiles.Clean(true);
            }
        }

        /// <summary>
        /// Gives a second drag entry through a dialog handle. It needs exactly one selected clip,
        /// captured when the dialog opens.
        /// </summary>
        private void StartDrag_Click(object sender, RoutedEventArgs e)
        {
            Clip item = selected; if (item == null || HistoryList.SelectedItems.Count != 1 || locked || exiting) return;
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = "按住下面的区域，拖入目标软件。", FontSize = 16, Margin = new Thickness(0, 0, 0, 14) });
            var handle = new Border { Padding = new Thickness(18), Background = (Brush)FindResource("MenuHover"), CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = item.ListTitle, TextWrapping = TextWrapping.Wrap, MaxHeight = 60 } };
            panel.Children.Add(handle);
            panel.Children.Add(new TextBlock { Text = "只提供复制，不移动源文件；图片会生成普通 PNG 临时文件，10 分钟后回收，锁屏或退出时清理。接收效果以目标软件为准。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 16) });
            var close = new Button { Content = "关闭", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(close);
            var dialog = Dialog("拖出内容", 480, 300, panel, 420, 320);
            close.Click += delegate { dialog.Close(); };
            // origin and down belong to this dialog only. down is cleared when a drag starts, so
            // one press gives one drag.
            Point origin = new Point(); bool down = false;
            handle.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs a) { origin = a.GetPosition(handle); down = true; };
            handle.MouseMove += delegate(object s, MouseEventArgs a)
            {
                if (!down || a.LeftButton != MouseButtonState.Pressed) return;
                Point p = a.GetPosition(handle);
                if (Math.Abs(p.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(p.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                down = false; DragContent(handle, item);
            };
            RenderFeatureDialog(dialog, null, null); dialog.ShowDialog();
        }

        /// <summary>
        /// For each screen, places a narrow window near the right edge of the working area, toggles
        /// the dual preview, and checks these points: the window stays on that screen, grows only
        /// leftward, and collapses back to its earlier bounds. Search, selection, history and queue
        /// order, scroll position and an unsaved draft must also survive.
        /// </summary>
        private async Task<bool> RunDualPositionChecks()
        {
            var checks = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name)
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            Func<Task> settle = async delegate
            {
                UpdateLayout();
                await Task.Delay(220);
                UpdateLayout();
            };
            // GetWindowRect gives the native window rectangle in device pixels, the same units as
            // the working area.
            Func<Rect> bounds = delegate
            {
                Native.WindowRect native;
                if (!Native.GetWindowRect(handle, out native)) throw new InvalidOperationException("Window bounds unavailable");
                return new Rect(native.Left, native.Top, native.Right - native.Left, native.Bottom - native.Top);
            };
            // Left, top and width must match within 2 px. Height is not compared.
            Func<Rect, Rect, bool> same = delegate(Rect a, Rect b)
            {
                return Math.Abs(a.Left - b.Left) <= 2 && Math.Abs(a.Top - b.Top) <= 2.0 &&
                    Math.Abs(a.Width - b.Width) <= 2.0;
            };
            Action click = delegate
            {
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            try
            {
                preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色";
                ApplyTheme();
                preferences.ShowTools = false;
                ApplyQuickPanel();
                Topmost = false;
                queue.Clear(); history.Items.Clear(); ClearFavoriteContentDrafts();
                filter = "收藏"; favoriteGroupFilter = null; preferences.FavoritePreviewWidth = 1000;
                // Creates 32 synthetic favourites, each created one minute earlier than the one
                // before, so their order is fixed. Index 16 lies mid-list, so scroll position
                // matters.
                for (int i = 0; i < 32; i++)
                    history.Items.Add(new Clip { Text = "定位验收 " + i + " · 保留原记录、搜索和滚动位置",
                        Favorite = true, FavoriteGroup = "合成分组", Source = "合成定位",
                        Created = DateTime.UtcNow.AddMinutes(-i) });
                SearchBox.Text = "定位"; Refresh();
                Clip item = history.Items[16];
                HistoryList.SelectedItem = item;
                queue.Add(history.Items[0]);
                UpdateQueue();
                byte[] original = Codec.Encode(item);
                string[] ids = history.Items.Select(v => v.Id).ToArray();
                string[] queued = queue.Items.Select(v => v.QueueKey).ToArray();
                foreach (var display in System.Windows.Forms.Screen.AllScreens)
                {
                    var area = display.WorkingArea;
                    Rect work = new Rect(area.Left, area.Top, area.Width, area.Height);
                    // The DPI scale turns the 500-unit width into pixels, e.g. 750 at scale 1.5.
                    // Height is capped at 650 or the working height in units minus 30; with a 1040
                    // px area at 1.25 that is min(650, 802) = 650.
                    var transform = source.CompositionTarget.TransformToDevice;
                    Width = 500; Height = Math.Min(650, area.Height / transform.M22 - 30);
                    // The window is placed 12 px in from the working area's right and top edges.
                    Native.SetWindowPos(handle, IntPtr.Zero, area.Right - (int)Math.Round(500 * transform.M11) - 12,
                        area.Top + 12, (int)Math.Round(500 * transform.M11), (int)Math.Round(Height * transform.M22), 0x14);
                    await settle();
                    ScrollHistoryIntoView(item); await settle();
                    Rect compact = bounds();
                    // Records the selected row's offset inside the list, so expanding can be
                    // checked against it for a scroll jump.
                    double rowTop = HistoryRow(item).TranslatePoint(new Point(0, 0), HistoryList).Y;
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "compact.png"));
                    click(); await settle();
                    Rect expanded = bounds();
                    check(DualPreviewActive && work.Contains(expanded), "靠右展开完整保留在原显示器工作区 · " + display.DeviceName);
                    // At the right edge, expanding may only grow leftward: top unchanged within 2
                    // px and the left edge not moved right.
                    check(Math.Abs(expanded.Top - compact.Top) <= 2 && expanded.Left <= compact.Left + 2,
                        "靠右时只向左补足空间，不跳动到其他位置");
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "expanded.png"));
                    check(HistoryList.SelectedItem == item && SearchBox.Text == "定位" &&
                        ids.SequenceEqual(history.Items.Select(v => v.Id)) &&
                        queued.SequenceEqual(queue.Items.Select(v => v.QueueKey)),
                        "展开保留搜索、选中条目、历史与队列顺序");
                    check(Math.Abs(HistoryRow(item).TranslatePoint(new Point(0, 0), HistoryList).Y - rowTop) <= 2,
                        "展开保留选中条目的可视滚动位置");
                    // Starts an unsaved draft edit, so collapsing can be checked to keep it and
                    // its exit guard.
                    BeginFavoriteContentEdit(null, null);
                    var draft = activeFavoriteContent;
                    draft.Editor.Text = "定位验收 未保存草稿";
                    click(); await settle();
                    check(!DualPreviewActive && same(bounds(), compact), "收起恢复展开前的位置和宽度");
                    checks.Add("Bounds: " + display.DeviceName + " scale=" + source.CompositionTarget.TransformToDevice.M11 +
                        " compact=" + compact + " expanded=" + expanded + " restored=" + bounds());
                    check(draft.Dirty && favoriteContentDrafts.ContainsKey(item.Id) && editorDrafts.Contains(draft.Guard),
                        "收起保留未保存草稿及退出保护");
                    bool stable = true;
                    // Three expand/collapse cycles. stable is combined with &=, so any single bad
                    // cycle fails the one check below.
                    for (int repeat = 0; repeat < 3; repeat++)
                    {
                        click(); await settle();
                        stable &= work.Contains(bounds()) && ReferenceEquals(activeFavoriteContent, draft) &&
                            draft.Editor.Text == "定位验收 未保存草稿";
                        click(); await settle();
                        stable &= same(bounds(), compact);
                    }
                    check(stable, "反复展开收起不累积位置漂移，恢复同一草稿");
                    click(); await settle();
                    // Switching to the normal list while expanded uses that list's own width,
                    // which must still fit on the same screen.
                    filter = "全部"; Refresh(); await settle();
                    check(work.Contains(bounds()) && DualPreviewActive, "普通与收藏独立宽度切换仍限制在原屏幕");
                    filter = "收藏"; Refresh(); HistoryList.SelectedItem = item; await settle();
                    click(); await settle();
                    check(same(bounds(), compact), "切换独立宽度后仍恢复最初的窄窗位置");
                    Rect rightCompact = bounds();
                    // Moves the narrow window to the left edge, keeping its top.
                    Native.SetWindowPos(handle, IntPtr.Zero, area.Left + 12, (int)rightCompact.Top, 0, 0, 0x15);
                    await settle();
                    Rect leftCompact = bounds();
                    click(); await settle();
                    // At the left edge, the list's left edge must stay put unless the space to its
                    // right is narrower than the expanded width.
                    check(work.Contains(bounds()) && (work.Right - leftCompact.Left < bounds().Width ||
                        Math.Abs(bounds().Left - leftCompact.Left) <= 2),
                        "右侧空间足够时列表左缘保持原位");
                    LargePreview_Click(null, null); await settle();
                    check(largePreview && same(bounds(), leftCompact), "切换放大预览也恢复窄窗原位");
                    ClosePreview_Click(null, null);
                    await settle();
                    // Each screen's draft is dropped, so the next screen starts with no draft.
                    ForgetFavoriteContent(draft);
                    UpdateSceneDetail();
                }
                // After all screens, the record bytes and queue keys must be unchanged by the
                // window moves.
                check(Codec.Encode(item).AsSpan().SequenceEqual(original) &&
                    queued.SequenceEqual(queue.Items.Select(v => v.QueueKey)), "窗口定位不改写原记录与队列内容");
                checks.Add("Actual displays: " + System.Windows.Forms.Screen.AllScreens.Length +
                    "; native window rectangles and routed button/menu events; synthetic data only.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception error)
            {
                // The failure is logged, drafts are cleared, and the process exits with code 1.
                checks.Add("FAIL " + error);
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                ClearFavoriteContentDrafts();
                quitting = true; Close(); Application.Current.Shutdown(1);
                return false;
            }
        }
    }
}
