/*
 * Runs a scripted end-to-end check of the favorite content editor against the live main window,
 * and builds a demo layout for screenshots. RunUnifiedFavoriteEditorProbe fills history with
 * synthetic clips and drives one shared draft through several paths: the item menu, text notes,
 * the detached window, embedding, close prompts, pinning, a failed paste and lock cleanup. It
 * records PASS/FAIL lines as it goes. The first failed check stops the run, writes the log next to
 * previewPath and shuts the application down. ClickDraftPrompt answers the unsaved-edit prompt,
 * and CaptureUnifiedEditorWindow saves a window as a PNG. Both the probe and PrepareSharePage
 * clear the current history and queue before seeding their own clips.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelvoFen {
    public partial class MainWindow : Window {
        /// <summary>
        /// Returns true after every check passes. On the first failing check, the catch block
        /// writes the partial log, closes the window, shuts down with exit code 1 and returns
        /// false. The finally block restores the preview field on both paths.
        /// </summary>
        async System.Threading.Tasks.Task<bool> RunUnifiedFavoriteEditorProbe() {
            var checks = new List<string>();
            // Each check appends a PASS or FAIL line and throws on failure. The steps after a
            // failed check never run, and the catch block receives the failed check's name as the
            // exception message.
            Action<bool, string> check = (ok, name) => {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Lays out, waits 100 ms so queued dispatcher work can run, then lays out again before
            // any sizes or visibility are read.
            Func<System.Threading.Tasks.Task> settle = async () => {
                UpdateLayout();
                await System.Threading.Tasks.Task.Delay(100);
                UpdateLayout();
            };
            // Snapshot of preview so the finally block can put it back after the probe changes it
            // for the save and paste steps.
            bool wasPreview = preview;
            Action<bool> setPreview = value => typeof(MainWindow).GetField("preview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, value);
            // Counts answered prompts. The close checks compare it with 1, 2 and 3 to show that
            // each window close raised exactly one unsaved-edit prompt.
            int promptCount = 0;
            Action<string> choosePrompt = label => { ClickDraftPrompt(label); promptCount++; };
            try {
                // Starts from an empty history, queue, draft set and note set so the count checks
                // (one draft, one guard) are not skewed by earlier state.
                history.Items.Clear();
                queue.Clear();
                ClearFavoriteContentDrafts();
                CloseTextNotes();
                var item = new Clip { Text = "# 统一编辑\n\n原始正文", Alias = "统一编辑", Favorite = true, FavoriteGroup = "验收", FavoriteSlot = 3, UseCount = 4, Source = "统一编辑验收", Created = DateTime.UtcNow };
                history.Items.Add(item);
                filter = "收藏";
                favoriteGroupFilter = null;
                previewOpen = true;
                previewPinned = false;
                // previewPinned is reset first so the pin handler starts from a known unpinned
                // state.
                PinPreview_Click(null, null);
                Refresh();
                HistoryList.SelectedItem = item;
                UpdateFavoriteContent();
                await settle();
                check(FavoriteContentEligible, "收藏条目可进入统一编辑器");

                var menu = new ContextMenu();
                PopulateItemMenu(menu);
                // The menu is built but never shown. The check needs one edit entry and no
                // separate entry for editing only this output.
                var editMenu = menu.Items.OfType<MenuItem>().FirstOrDefault(x => Equals(x.Header, "编辑内容…"));
                check(editMenu != null && !menu.Items.OfType<MenuItem>().Any(x => Equals(x.Header, "仅编辑本次输出…")), "右键菜单提供唯一编辑内容入口");
                editMenu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await settle();
                var first = FavoriteContentFor(item);
                check(first != null && favoriteContentDrafts.ContainsKey(item.Id), "A single draft surface is registered by item id");
                // Calling the edit handler after the menu already created the draft must reuse it.
                // The surface must equal the one from FavoriteContentFor, and both registries must
                // still hold one entry each.
                BeginFavoriteContentEdit(null, null);
                await settle();
                var surface = activeFavoriteContent;
                check(surface != null && surface == first, "The favorite entry enters the existing surface");
                check(favoriteContentDrafts.Count == 1 && editorDrafts.Count == 1, "重复进入只登记一份草稿和一个关闭保护器");
                // Entering edit while a search is active must leave SearchBox untouched. The
                // search is cleared afterwards so later Refresh calls see every clip.
                SearchBox.Text = "统一";
                Refresh();
                HistoryList.SelectedItem = item;
                BeginFavoriteContentEdit(null, null);
                check(SearchBox.Text == "统一", "编辑可见收藏保留搜索条件");
                SearchBox.Clear();
                await settle();

                var guard = surface.Guard;
                var editor = surface.Editor;
                var title = surface.Title;
                check(guard != null && editor != null && title != null, "The unified surface has one guarded draft and shared title/body controls");
                title.Text = "统一编辑改名";
                editor.Text = "# 统一编辑改名\n\n草稿正文";
                // Title and body edits go to the draft controls only; item.Text and item.Alias
                // keep their saved values until a save.
                check(item.Text == "# 统一编辑\n\n原始正文" && item.Alias == "统一编辑", "Editing does not mutate the saved source before save");
                surface.Markdown.SelectMode("双栏");
                var before = editor.Text;
                // BeginChange/EndChange wraps the append as one undo unit, so a single Undo
                // returns exactly to before, and CanUndo must still be true afterwards.
                editor.BeginChange();
                editor.AppendText("\n撤销单元");
                editor.EndChange();
                editor.Undo();
                check(editor.Text == before && editor.CanUndo, "Markdown mode and undo remain on the same draft surface");
                var note = ShowTextNote(item);
                check(note != null, "可以打开同 ID 文字便签");
                await settle();
                // The note's edit button is found by its content in the visual tree. Raising
                // ClickEvent runs its handler without real mouse input.
                var noteEdit = VisualElements(note.Window).OfType<Button>().FirstOrDefault(x => Equals(x.Content, "编辑"));
                check(noteEdit != null, "文字便签提供编辑按钮");
                noteEdit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(activeFavoriteContent == surface && editor == surface.Editor, "便签编辑按钮复用同一收藏草稿");

                // An already detached surface is embedded first, so ShowFavoriteContentWindow
                // below always starts from the embedded state.
                if (surface.DetachedWindow != null) {
                    EmbedFavoriteContent(surface);
                    await settle();
                }
                ShowFavoriteContentWindow(surface);
                await settle();
                var detachedWindow = surface.DetachedWindow;
                check(detachedWindow != null && detachedWindow.IsVisible, "独立编辑窗口打开并复用同一草稿");
                // The same guard object must survive the move, now pointing at the detached
                // window, with the Markdown mode and undo history carried over.
                check(surface.Guard == guard && surface.Guard.Window == detachedWindow && surface.Markdown.Mode == "双栏" && editor.CanUndo, "独立窗口沿用保护器、Markdown 模式和撤销记录");
                OpenFavoriteContentEditor(item);
                check(surface.DetachedWindow == detachedWindow && favoriteContentDrafts.Count == 1 && editorDrafts.Count == 1, "重复打开定位已有独立窗口");
                // Hiding rather than closing must leave ActiveModal null. Reopening must then show
                // the same window instance.
                detachedWindow.Hide();
                check(ActiveModal == null, "隐藏的编辑窗口不会阻塞面板快捷键");
                OpenFavoriteContentEditor(item);
                check(surface.DetachedWindow == detachedWindow && detachedWindow.IsVisible, "隐藏后再次进入复用同一窗口及草稿");
                // A second favorite, opened through its own note, must get a new draft, while the
                // first surface keeps its window and text.
                var other = new Clip { Text = "另一条收藏", Alias = "另一条", Favorite = true, FavoriteGroup = "验收", Source = "统一编辑验收" };
                history.Items.Add(other);
                Refresh();
                HistoryList.SelectedItem = other;
                UpdateFavoriteContent();
                check(!surface.Disposed && surface.DetachedWindow == detachedWindow && editor.Text == before, "列表切换保留独立窗口草稿");
                var otherNote = ShowTextNote(other);
                VisualElements(otherNote.Window).OfType<Button>().Single(x => Equals(x.Content, "编辑")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(activeFavoriteContent != null && activeFavoriteContent.Id == other.Id && !activeFavoriteContent.Disposed, "从另一条便签编辑能正确创建并显示新草稿");
                otherNote.Window.Close();
                HistoryList.SelectedItem = item;
                UpdateFavoriteContent();
                // Screenshots are written only when previewPath is set. ChangeExtension derives
                // sibling names, e.g. "out/shot.png" becomes "out/shot.window.png".
                if (!string.IsNullOrWhiteSpace(previewPath)) CaptureUnifiedEditorWindow(detachedWindow, System.IO.Path.ChangeExtension(previewPath, "window.png"));
                detachedWindow.Width = 620;
                detachedWindow.Height = 460;
                await settle();
                detachedWindow.UpdateLayout();
                var windowContent = (FrameworkElement)detachedWindow.Content;
                // Each visible button's position, translated into the content root, must be
                // non-negative, and its far edge must lie within the content size plus 1 pixel.
                // For example, a 24-wide button at X 597 in a 620-wide area ends at 621 and still
                // passes.
                check(VisualElements(detachedWindow).OfType<Button>().Where(x => x.IsVisible).All(x => {
                    var point = x.TranslatePoint(new Point(), windowContent);
                    return point.X >= 0 && point.Y >= 0 && point.X + x.ActualWidth <= windowContent.ActualWidth + 1 && point.Y + x.ActualHeight <= windowContent.ActualHeight + 1;
                }), "最小编辑窗口的可见按钮完整且不超出内容区");
                if (!string.IsNullOrWhiteSpace(previewPath)) CaptureUnifiedEditorWindow(detachedWindow, System.IO.Path.ChangeExtension(previewPath, "narrow.png"));
                detachedWindow.Width = 820;
                detachedWindow.Height = 640;
                await settle();
                EmbedFavoriteContent(surface);
                await settle();
                check(surface.DetachedWindow == null && activeFavoriteContent == surface && editor.Text == before, "返回双栏仍保留同一草稿正文");
                // After embedding, the guard points back to the main window. The mode may fall
                // back to source view only when the editor is under 280 high.
                check(surface.Guard.Window == this && (surface.Markdown.Mode == "双栏" || (surface.Markdown.Mode == "源码" && editor.ActualHeight < 280)) && editor.CanUndo, "返回双栏保留保护器与撤销，空间不足时使用源码视图");
                // Undo and then Redo across the detach/embed cycle show that the same editor and
                // undo stack were moved rather than recreated.
                editor.Undo();
                check(editor.Text != before, "切换后撤销仍能还原修改");
                editor.Redo();
                check(editor.Text == before, "切换后重做仍能恢复草稿");
                // Enlarging the main window gives room for the two-pane mode, which must then
                // hold.
                Width = 1320;
                Height = 900;
                await settle();
                surface.Markdown.SelectMode("双栏");
                await settle();
                check(surface.Markdown.Mode == "双栏", "放大后源码与 Markdown 双栏可用");
                ShowFavoriteContentWindow(surface);
                await settle();
                detachedWindow = surface.DetachedWindow;
                check(detachedWindow != null && detachedWindow.IsVisible, "再次打开独立编辑窗口");
                editor.Text = "关闭保护草稿";
                // The answer is queued at ContextIdle before Close, so the click runs from the
                // dispatcher while the prompt is up. ClickDraftPrompt throws if no prompt window
                // is visible.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() => choosePrompt("继续编辑")));
                detachedWindow.Close();
                await settle();
                // Choosing to continue editing must cancel the close. The same window stays
                // attached, the draft stays dirty and the guard is no longer checking.
                check(promptCount == 1 && !surface.Guard.Checking && surface.DetachedWindow == detachedWindow && surface.Dirty, "关闭时选择继续编辑会保留独立窗口草稿");
                // Drops the dirty surface before the discard scenario, which uses a fresh clip
                // whose saved text must survive.
                ClearFavoriteContentDrafts();
                await settle();

                var discardItem = new Clip { Text = "放弃源正文", Alias = "放弃源", Favorite = true, FavoriteGroup = "验收", FavoriteSlot = 3, UseCount = 4, Source = "统一编辑验收", Created = DateTime.UtcNow.AddMinutes(1) };
                history.Items.Add(discardItem);
                Refresh();
                HistoryList.SelectedItem = discardItem;
                UpdateFavoriteContent();
                OpenFavoriteContentEditor(discardItem);
                surface = activeFavoriteContent;
                editor = surface.Editor;
                editor.Text = "放弃草稿";
                ShowFavoriteContentWindow(surface);
                await settle();
                detachedWindow = surface.DetachedWindow;
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() => choosePrompt("放弃更改")));
                detachedWindow.Close();
                // The longer wait lets queued teardown run before the state is checked: surface
                // disposed, window gone, draft removed, and source text unchanged.
                await System.Threading.Tasks.Task.Delay(450);
                await settle();
                check(promptCount == 2 && surface.Disposed && !detachedWindow.IsVisible && surface.DetachedWindow == null && !favoriteContentDrafts.ContainsKey(discardItem.Id) && discardItem.Text == "放弃源正文", "关闭时选择放弃会清理共享草稿并保留原文");

                OpenFavoriteContentEditor(discardItem);
                surface = activeFavoriteContent;
                editor = surface.Editor;
                surface.Title.Text = "保存后的统一编辑";
                editor.Text = "# 保存后的统一编辑\n\n最终正文";
                ShowFavoriteContentWindow(surface);
                await settle();
                detachedWindow = surface.DetachedWindow;
                setPreview(false);
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() => choosePrompt("保存后关闭")));
                detachedWindow.Close();
                await settle();
                // The saved clip is read back from history by Id. Single throws if the save
                // dropped or duplicated it.
                var saved = history.Items.Single(x => x.Id == discardItem.Id);
                check(promptCount == 3 && surface.Disposed && saved.Id == discardItem.Id && saved.Text.Contains("最终正文") && saved.Alias == "保存后的统一编辑", "关闭提示选择保存后关闭会提交统一草稿");
                check(saved.FavoriteGroup == "验收" && saved.FavoriteSlot == 3 && saved.UseCount == 4, "保存保留收藏分组、快捷键和使用次数");
                OpenFavoriteContentEditor(saved);
                surface = activeFavoriteContent;
                surface.Editor.Text = "固定前的新草稿";
                // Pinning must save the dirty draft first. Afterwards the history clip and the
                // note with the same Id hold the new text, and the surface is no longer dirty.
                await PinFavoriteDraft(surface);
                await settle();
                saved = history.Items.Single(x => x.Id == discardItem.Id);
                check(textNotes.ContainsKey(saved.Id) && textNotes[saved.Id].Plain.Text == "固定前的新草稿" && saved.Text == "固定前的新草稿" && !surface.Dirty, "固定便签先保存草稿并打开同一收藏 ID");
                ShowFavoriteContentWindow(surface);
                editor = surface.Editor;
                editor.Text = "粘贴失败仍保留";
                // With preview set to true, PasteFavoriteContent(surface, false) is expected to
                // return false and set Error while keeping the text and the visible window.
                // preview is reset before the next check.
                setPreview(true);
                check(!await PasteFavoriteContent(surface, false) && editor.Text == "粘贴失败仍保留" && surface.DetachedWindow.IsVisible && surface.Error, "粘贴失败保留共享草稿及编辑窗口");
                setPreview(false);
                check(saved.Id == discardItem.Id && saved.Text == "固定前的新草稿" && saved.FavoriteGroup == "验收", "粘贴失败不会覆盖收藏来源");

                var lockWindow = surface.DetachedWindow;
                // locked is true only while the cleanup calls run. The check then needs both
                // registries empty, the window hidden, the surface disposed and its title and body
                // blank.
                locked = true;
                ClearFavoriteContentDrafts();
                CloseTextNotes();
                locked = false;
                check(favoriteContentDrafts.Count == 0 && editorDrafts.Count == 0 && !lockWindow.IsVisible && surface.Disposed && surface.Editor.Text.Length == 0 && surface.Title.Text.Length == 0, "锁屏清理会关闭独立编辑窗口并清空草稿及保护器");
                // After the preview pane closes, opening a favorite must go straight to a detached
                // window, with the preview left unpinned.
                ClosePreview_Click(null, null);
                OpenFavoriteContentEditor(saved);
                surface = favoriteContentDrafts[saved.Id];
                check(surface.DetachedWindow != null && surface.DetachedWindow.IsVisible && !previewPinned, "单栏下收藏编辑使用统一独立窗口");
                ClearFavoriteContentDrafts();
                // Plain history clips and copies made by QueueCopy must both be rejected by
                // CanEditFavoriteContent.
                check(!CanEditFavoriteContent(new Clip { Text = "普通历史" }) && !CanEditFavoriteContent(saved.QueueCopy()), "普通历史与队列快照不会误入原收藏编辑");

                var finalPreview = new Clip { Text = "# 最终预览\n\n## 统一编辑\n\nMarkdown 与草稿保护保持一致。", Alias = "最终预览", Favorite = true, FavoriteGroup = "验收", Source = "统一编辑验收", Created = DateTime.UtcNow };
                history.Items.Add(finalPreview);
                filter = "收藏";
                previewOpen = true;
                previewPinned = false;
                PinPreview_Click(null, null);
                Refresh();
                HistoryList.SelectedItem = finalPreview;
                UpdateFavoriteContent();
                OpenFavoriteContentEditor(finalPreview);
                activeFavoriteContent.Markdown.SelectMode("双栏");
                await settle();
                check(activeFavoriteContent != null && activeFavoriteContent.Editor.Text.Contains("最终预览"), "清理后仍可打开新的 Markdown 收藏编辑");
                // The summary counts PASS lines before the two scope lines are appended, so those
                // lines are not counted.
                if (!string.IsNullOrWhiteSpace(previewPath)) {
                    checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines; Scope excluded from the count.");
                    checks.Add("Scope: synthetic WPF editor bridge; no clipboard listener, native input, or real history access.");
                    System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks);
                }
                return true;
            } catch (Exception ex) {
                // On failure, the file gets the lines recorded so far plus the exception text;
                // quitting is set before Close.
                if (!string.IsNullOrWhiteSpace(previewPath)) System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex, "Scope: synthetic WPF editor bridge." }));
                quitting = true;
                Close();
                System.Windows.Application.Current.Shutdown(1);
                return false;
            } finally {
                setPreview(wasPreview);
            }
        }

        /// <summary>
        /// Finds the first visible application window with the unsaved-edits title and clicks the
        /// button whose Content equals label. Either lookup throws when nothing matches, which
        /// fails the probe through its catch block.
        /// </summary>
        void ClickDraftPrompt(string label) {
            var window = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.IsVisible && x.Title == "未保存的编辑内容") ?? throw new InvalidOperationException("未找到未保存编辑提示窗口");
            var button = VisualElements(window).OfType<Button>().FirstOrDefault(x => Equals(x.Content, label)) ?? throw new InvalidOperationException("未找到按钮: " + label);
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Renders at 96 DPI so the pixel size matches the window's actual size, rounded up and at
        /// least 1. For example, 620.4 wide gives 621 pixels, and a zero-size window still yields a
        /// valid bitmap.
        /// </summary>
        static void CaptureUnifiedEditorWindow(Window window, string path) {
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(window.ActualWidth)), Math.Max(1, (int)Math.Ceiling(window.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites any existing file at path.
            using (var stream = System.IO.File.Create(path)) {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Replaces the whole history with demo clips and sets up the sidebar, theme, filters and
        /// size from substrings of previewMode.
        /// </summary>
        void PrepareSharePage() {
            // The first image clip is taken before history is cleared so it can be re-added with a
            // demo alias and source.
            var image = history.Items.FirstOrDefault(x => x.Png != null);
            history.Items.Clear();
            queue.Clear();
            ClearFavoriteContentDrafts();
            preferences.ShowTools = true;
            preferences.SidebarActions = new List<string> { "copy", "paste", "addqueue", "textnote", "empty", "unique", "trim", "editimage" };
            preferences.QueueClickOrder = false;
            ApplyQuickPanel();
            preferences.ThemeFamily = "ink";
            // Dark theme when previewMode contains "dark", otherwise light.
            preferences.Theme = previewMode.Contains("dark") ? "深色" : "浅色";
            ApplyTheme();
            var prompt = new Clip { Alias = "产品视觉 · 提示词", Text = "请根据产品特点，整理一份商业视觉创作方案。\n\n包含：画面主题、主体摆放、背景材质、光线方向与配色建议。\n\n保留产品真实比例和结构，让画面清晰、自然。", Favorite = true, FavoriteGroup = "提示词", UseCount = 8, CopyCount = 4, Source = "演示内容" };
            var reply = new Clip { Alias = "项目进度 · 常用回复", Text = "你好，已收到本次修改意见。\n我会整理调整清单，并在完成后同步更新，请留意后续消息。", Favorite = true, FavoriteGroup = "工作话术", UseCount = 5, CopyCount = 2, Source = "演示内容" };
            var note = new Clip { Alias = "山野计划 · 项目备忘", Text = "山野计划 / 秋日视觉提案\n\n关键词：自然、留白、温暖。\n交付内容：主视觉、社交媒体封面、产品详情图。\n配色方向：米白、松石绿、暖金。", Favorite = true, FavoriteGroup = "项目资料", UseCount = 2, CopyCount = 1, Source = "演示内容" };
            var link = new Clip { Alias = "项目资料 · 参考链接", Text = "https://example.com/creative-notes", Source = "演示内容" };
            var quote = new Clip { Alias = "今天的灵感", Text = "把灵感留在手边，让创作自然发生。\n收集文字、图片与链接，留给下一次创作。", Source = "演示内容" };
            history.Items.AddRange(new[] { prompt, reply, note, link, quote });
            if (image != null) { image.Pinned = false; image.Alias = "配色灵感 · 秋日山野"; image.Source = "演示素材"; history.Items.Add(image); }
            filter = "全部";
            sourceFilter = timeFilter = tagFilter = favoriteGroupFilter = null;
            SearchBox.Clear();
            Width = 560;
            Height = 740;
            // Later flags override earlier ones: "frequent" replaces "saved" for the filter, and
            // "flow" sets the queue filter last. A mode containing both "saved" and "flow" ends on
            // the queue view with three queued clips.
            if (previewMode.Contains("saved")) filter = "收藏";
            if (previewMode.Contains("frequent")) filter = "历史";
            if (previewMode.Contains("find")) SearchBox.Text = "项目";
            if (previewMode.Contains("flow")) { queue.Add(prompt); queue.Add(reply); queue.Add(note); queueCollapsed = false; filter = "队列"; }
            Refresh();
            // Refresh rebuilds the list before the first row is selected and the list is scrolled
            // to the top.
            HistoryList.SelectedIndex = 0;
            UpdateQueue();
            HistoryList.UpdateLayout();
            FindScroll(HistoryList)?.ScrollToTop();
            // In sharesplit mode, the prompt clip's editor is opened and its draft embedded beside
            // the list, then the window is widened to 1120.
            if (previewMode.Contains("sharesplit")) {
                HistoryList.SelectedItem = prompt;
                OpenFavoriteContentEditor(prompt);
                EmbedFavoriteContent(favoriteContentDrafts[prompt.Id]);
                Width = 1120;
                Height = 740;
            }
        }
    }
}
