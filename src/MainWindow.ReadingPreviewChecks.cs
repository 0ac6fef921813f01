/*
 * Runs scripted checks on the reading preview and owns the code that puts long text into it. The
 * three probe methods seed synthetic history records, drive selection, buttons, editor drafts and
 * window sizes, and assert visible state after each layout pass. Each probe writes its PASS/FAIL
 * lines to a checks.txt file beside previewPath. UpdateReadingText decides whether a record's text
 * is shown at once or through one coalesced Background dispatcher operation. SetReadingText either
 * assigns the text to DetailText or swaps in a new registered TextBox. ClearReadingText aborts any
 * queued operation and drops the shown text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Reflection;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Diagnostics;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;

namespace BelvoFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when every assertion holds. Screenshots and the checks file are written
        /// only when previewPath is set. On the first failure it writes what it has, closes the
        /// window and shuts the application down with exit code 1.
        /// </summary>
        private async Task<bool> RunReadingPreviewProbe()
        {
            var checks = new List<string>();
            // Records a PASS or FAIL line, then throws on failure, so the first failing assertion
            // ends the run in the catch block with the lines gathered so far.
            Action<bool, string> check = delegate(bool ok, string name)
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Layout runs twice around a 120 ms wait so that dispatcher work queued by the
            // previous step has a chance to land before the next assertion reads the controls.
            Func<Task> settle = async delegate
            {
                UpdateLayout();
                await Task.Delay(120);
                UpdateLayout();
            };
            // The value of preview is captured here and written back in the finally block through
            // reflection on the private field named "preview"; if that lookup returns null,
            // nothing is restored.
            bool wasPreview = preview;
            Action<bool> setPreview = delegate(bool value)
            {
                var field = typeof(MainWindow).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) field.SetValue(this, value);
            };
            try
            {
                // Starting from empty history, queue and drafts lets later checks such as
                // favoriteContentDrafts.Count == 0 depend only on what this probe does.
                history.Items.Clear();
                queue.Clear();
                ClearFavoriteContentDrafts();
                // The title line plus 36 numbered paragraphs separated by blank lines; the first
                // non-empty line is the title expected later, when the alias is cleared.
                string longText = "第一行标题\n\n" + String.Join("\n\n", Enumerable.Range(1, 36).Select(delegate(int i)
                {
                    return "第 " + i + " 段：阅读预览只改变排版，不应修改历史记录中的正文或格式。";
                }).ToArray());
                Clip item = new Clip { Text = longText, Alias = "阅读验收标题", Favorite = true, FavoriteGroup = "阅读验收", Source = "合成阅读验收", Created = DateTime.UtcNow };
                // Byte snapshot of the encoded record; every later SequenceEqual against it shows
                // that no reading or editing step rewrote the stored clip.
                byte[] original = Codec.Encode(item);
                history.Items.Add(item);
                // The favourites filter with no group filter keeps the synthetic favourite in the
                // visible list before it is selected.
                filter = "收藏";
                favoriteGroupFilter = null;
                previewOpen = true;
                // PinPreview_Click is called only when the preview is not already pinned; it is
                // passed null sender and args.
                if (!previewPinned) PinPreview_Click(null, null);
                Refresh();
                await settle();
                HistoryList.SelectedItem = item;
                UpdateFavoriteContent();
                await settle();
                check(ReadingTextEligible && ReadingViewTabs.IsVisible && ReadingOriginalButton.IsVisible && ReadingMarkdownButton.IsVisible,
                    "阅读文本显示原文/Markdown切换入口");
                // N0 formats the length with the current culture's group separators, so the
                // metadata must hold the same grouped number.
                check(DetailKind.Text == item.Alias && DetailMetadata.Text.Contains(item.Text.Length.ToString("N0")), "阅读标题优先使用别名并显示字符数");
                check(DetailText.FontWeight == FontWeights.Normal &&
                    Math.Abs(TextBlock.GetLineHeight(DetailText) - 24d) < 0.1 &&
                    DetailText.Padding.Left >= 16d, "长正文使用阅读排版样式");
                check(FavoriteContentStatusLine.Visibility == Visibility.Collapsed &&
                    SceneToolsPanel.Visibility == Visibility.Collapsed &&
                    FavoriteContentTools.IsVisible &&
                    ReadingHint.IsVisible, "阅读态隐藏编辑状态与场景工具并保留紧凑底栏");

                // RenderNow is awaited after the toggle so the Markdown document exists before the
                // host, the body and the draft count are inspected.
                ReadingMarkdownButton.IsChecked = true;
                await settle();
                await readingMarkdownPreview.RenderNow();
                check(ReadingMarkdownHost.IsVisible && readingMarkdownPreview != null &&
                    FavoriteReadingBody.Visibility == Visibility.Collapsed && favoriteContentDrafts.Count == 0,
                    "Markdown预览独立承载且不创建编辑草稿");
                check(Codec.Encode(item).SequenceEqual(original), "切换Markdown预览不改变原记录字节");
                ReadingOriginalButton.IsChecked = true;
                await settle();
                check(ReadingMarkdownHost.Visibility == Visibility.Collapsed && FavoriteReadingBody.IsVisible,
                    "切回原文后内容区域恢复");
                // The record text is changed while the original view is shown, then Markdown is
                // opened; SourceText and the rendered document must reflect the new text. The text
                // is put back afterwards.
                item.Text = longText + "\n外部保存版本";
                Refresh();
                ReadingMarkdownButton.IsChecked = true;
                await settle();
                await readingMarkdownPreview.RenderNow();
                check(readingMarkdownPreview.SourceText == item.Text &&
                    new TextRange(readingMarkdownPreview.Document.ContentStart, readingMarkdownPreview.Document.ContentEnd).Text.Contains("外部保存版本"),
                    "原文状态下来源更新后，Markdown 会重新渲染当前记录");
                item.Text = longText;
                Refresh();
                ReadingOriginalButton.IsChecked = true;
                await settle();

                // The alias is saved, blanked so the title falls back to the first non-blank line,
                // and then restored for the later checks.
                string summary = DetailKind.Text;
                item.Alias = "";
                UpdateFavoriteContent();
                await settle();
                check(DetailKind.Text == "第一行标题", "无别名时阅读标题回退到首个非空行");
                item.Alias = summary;

                // The draft surface is looked up by the record's Id; the same key is used again
                // when the editor is reopened.
                OpenFavoriteContentEditor(item);
                TextEditorSurface surface = favoriteContentDrafts[item.Id];
                await settle();
                check(InlineTextEditing && !ReadingViewTabs.IsVisible && FavoriteContentStatusLine.IsVisible,
                    "进入编辑复用统一编辑器并恢复保存状态行");
                Point titlePoint = FavoriteContentCancel.TranslatePoint(new Point(), PreviewHeader);
                DetailKind.TranslatePoint(new Point(), PreviewHeader);
                check(FavoriteContentCancel.IsVisible &&
                    Equals(FavoriteContentCancel.Content, "返回预览") && !DetailKind.IsVisible && surface.Title.IsVisible,
                    "编辑仅显示内容标题并保留清晰返回入口");
                // At 780x620 the return button must lie fully inside the window width and the
                // editor title must keep at least 48 units of width.
                Width = 780;
                Height = 620;
                await settle();
                titlePoint = FavoriteContentCancel.TranslatePoint(new Point(), this);
                check(FavoriteContentCancel.IsVisible && titlePoint.X >= 0 &&
                    titlePoint.X + FavoriteContentCancel.ActualWidth <= ActualWidth &&
                    surface.Title.ActualWidth >= 48, "780x620编辑标题与返回入口不重叠且未被裁切");
                // ChangeExtension builds the capture name, so a previewPath of out.png yields
                // out.editing-narrow.png.
                if (!String.IsNullOrWhiteSpace(previewPath))
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "editing-narrow.png"));
                Width = 1080;
                Height = 800;
                await settle();
                if (!String.IsNullOrWhiteSpace(previewPath))
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "editing.png"));

                // Raising ButtonBase.ClickEvent runs the button's click handling without real
                // input. With no unsaved changes the surface must be disposed and the record bytes
                // must be unchanged.
                FavoriteContentCancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(!InlineTextEditing && ReadingViewTabs.IsVisible && !FavoriteContentCancel.IsVisible &&
                    surface.Disposed && Codec.Encode(item).SequenceEqual(original), "已保存内容通过头部按钮直接返回阅读且不改变原记录");

                // A second session on the same record; the appended text makes the surface dirty
                // while item.Text stays at beforeDraft.
                OpenFavoriteContentEditor(item);
                surface = favoriteContentDrafts[item.Id];
                await settle();
                string beforeDraft = item.Text;
                TextBox sharedEditor = surface.Editor;
                EditorDraftGuard guard = surface.Guard;
                surface.Editor.AppendText("\n草稿内容");
                string draft = surface.Editor.Text;
                check(item.Text == beforeDraft && surface.Dirty, "未保存草稿与阅读原记录隔离");
                // The prompt answer is queued at ContextIdle before the click is raised, so it
                // runs only after the click handler yields to the dispatcher. The check then
                // expects editing to continue with the same text and guard.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate { ClickDraftPrompt("继续编辑"); }));
                FavoriteContentCancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(InlineTextEditing && surface.Dirty && surface.Editor.Text == draft && editorDrafts.Contains(guard),
                    "返回确认选择继续编辑保留原草稿和保护");
                // Same pattern with the keep-draft answer. Reading mode returns, and the surface
                // stays alive and dirty.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate { ClickDraftPrompt("保留草稿"); }));
                FavoriteContentCancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(!InlineTextEditing && !FavoriteContentCancel.IsVisible && !surface.Disposed && surface.Dirty &&
                    Codec.Encode(item).SequenceEqual(original), "头部返回选择保留草稿后恢复阅读且原记录不变");
                // With a kept draft, Markdown must render beforeDraft, not the editor text, and
                // the guard must stay registered in editorDrafts.
                ReadingMarkdownButton.IsChecked = true;
                await settle();
                await readingMarkdownPreview.RenderNow();
                check(readingMarkdownPreview.SourceText == beforeDraft && surface.Editor.Text == draft && surface.Dirty && editorDrafts.Contains(guard),
                    "阅读 Markdown 只显示原记录，保留草稿和退出保护");
                // Queueing from reading mode appends the stored text as the last queue item; the
                // hidden draft must not leak out.
                FavoriteContentQueue.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(queue.Items.Last().Text == beforeDraft && surface.Editor.Text == draft && Codec.Encode(item).SequenceEqual(original),
                    "阅读态队列使用原记录，不输出隐藏草稿");
                // Copy and paste are raised back to back; the assertion only requires that the
                // draft and the record survive.
                FavoriteContentCopy.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                FavoriteContentPaste.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(surface.Editor.Text == draft && surface.Dirty && Codec.Encode(item).SequenceEqual(original),
                    "阅读态复制与粘贴失败保留原记录和草稿");
                // The pinned note must be keyed by the record Id and hold beforeDraft, while the
                // record itself is still not committed.
                FavoriteContentPin.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(textNotes.ContainsKey(item.Id) && textNotes[item.Id].Plain.Text == beforeDraft && surface.Dirty && item.Text == beforeDraft,
                    "阅读态便签读取原记录，不自动提交保留草稿");
                CloseTextNotes();
                // Re-entering edit must hand back the same surface, TextBox and guard objects.
                // That is why Undo returns the editor to beforeDraft and Redo restores the draft.
                FavoriteContentEdit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await settle();
                check(ReferenceEquals(activeFavoriteContent, surface) && ReferenceEquals(surface.Editor, sharedEditor) &&
                    ReferenceEquals(surface.Guard, guard) && surface.Editor.CanUndo,
                    "再次编辑复用同一草稿、编辑控件和撤销记录");
                surface.Editor.Undo();
                check(surface.Editor.Text == beforeDraft, "阅读与编辑切换仍可撤销原草稿修改");
                surface.Editor.Redo();
                check(surface.Editor.Text == draft, "阅读与编辑切换仍可重做");
                KeepEditorDraft(surface);
                UpdateFavoriteContent();
                await settle();
                ReadingOriginalButton.IsChecked = true;
                await settle();

                // At 860x650 only elements that are currently visible must sit inside the window,
                // with one unit of tolerance on the right and bottom edges.
                Width = 860;
                Height = 650;
                await settle();
                check(new FrameworkElement[] { ReadingViewTabs, FavoriteContentEdit, FavoriteContentCopy,
                    FavoriteContentQueue, FavoriteContentPin, FavoriteContentPaste }.Where(delegate(FrameworkElement x) { return x.IsVisible; }).All(delegate(FrameworkElement x)
                {
                    Point p = x.TranslatePoint(new Point(), this);
                    return p.X >= 0 && p.Y >= 0 && p.X + x.ActualWidth <= ActualWidth + 1 &&
                        p.Y + x.ActualHeight <= ActualHeight + 1;
                }), "860x650阅读入口与操作按钮不越界");
                check(FavoriteContentTools.ActualHeight <= 60, "阅读底栏保持紧凑单行操作");

                // At 780x620 every listed element is measured whether visible or not, including
                // both view toggles.
                Width = 780;
                Height = 620;
                await settle();
                check(new FrameworkElement[] { ReadingOriginalButton, ReadingMarkdownButton, FavoriteContentEdit, FavoriteContentCopy,
                    FavoriteContentQueue, FavoriteContentPin, FavoriteContentPaste }.All(delegate(FrameworkElement x)
                {
                    Point p = x.TranslatePoint(new Point(), this);
                    return p.X >= 0 && p.Y >= 0 && p.X + x.ActualWidth <= ActualWidth + 1 &&
                        p.Y + x.ActualHeight <= ActualHeight + 1;
                }), "紧凑双栏阅读按钮与视图切换保持可见");
                if (!String.IsNullOrWhiteSpace(previewPath))
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "compact.png"));
                Width = 1080;
                Height = 800;
                await settle();

                // Tab-separated text makes the table preview appear; tableDetail must exist while
                // the reading body stays visible.
                Clip tabular = new Clip { Text = "姓名\t编号\n小林\t00123", Favorite = true, Source = "阅读验收" };
                history.Items.Add(tabular);
                Refresh();
                HistoryList.SelectedItem = tabular;
                await settle();
                check(tableDetail != null && FavoriteReadingBody.IsVisible && tabular.Text.Contains("00123"),
                    "表格只读预览仍使用原始单元格内容");
                // An image record must turn off text reading: no view tabs, no Markdown host, and
                // the image viewport is shown.
                Clip image = new Clip { Text = "合成图片", Favorite = true, Png = ImageWorkflowChecks.QrFixture(), Kind = "图片", Source = "阅读验收" };
                history.Items.Add(image);
                Refresh();
                HistoryList.SelectedItem = image;
                UpdateFavoriteContent();
                await settle();
                check(!ReadingTextEligible && ReadingViewTabs.Visibility == Visibility.Collapsed &&
                    ReadingMarkdownHost.Visibility == Visibility.Collapsed && ImageViewport.IsVisible,
                    "图片预览保留原布局，不显示文字阅读切换");
                // A record with a Files entry must also be ineligible for reading and keep the
                // scene tools panel.
                Clip file = new Clip { Text = @"C:\synthetic\reading.txt", Favorite = true, Source = "阅读验收" };
                file.Files = new[] { @"C:\synthetic\reading.txt" };
                history.Items.Add(file);
                Refresh();
                HistoryList.SelectedItem = file;
                UpdateFavoriteContent();
                await settle();
                check(!ReadingTextEligible && !ReadingViewTabs.IsVisible && SceneToolsPanel.IsVisible,
                    "文件引用保留原操作区");
                HistoryList.SelectedItem = item;
                UpdateFavoriteContent();
                await settle();
                // Feedback and status are reset so the final captures show a neutral reading
                // state.
                readingFeedback = null;
                readingFeedbackError = false;
                UpdateReadingPresentation();
                SetStatus("记录中 · 本地加密保存", false);
                if (!String.IsNullOrWhiteSpace(previewPath))
                {
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "reading.png"));
                    ReadingMarkdownButton.IsChecked = true;
                    await settle();
                    await readingMarkdownPreview.RenderNow();
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "markdown.png"));
                    ReadingOriginalButton.IsChecked = true;
                    await settle();
                    // The theme is switched to the light value for one capture and then restored
                    // with a second ApplyTheme.
                    string theme = preferences.Theme;
                    preferences.Theme = "浅色";
                    ApplyTheme();
                    await settle();
                    CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "reading-light.png"));
                    preferences.Theme = theme;
                    ApplyTheme();
                    // The summary counts only lines starting with "PASS ", so the scope lines
                    // added after it are not counted.
                    checks.Add(checks.Count(delegate(string x) { return x.StartsWith("PASS "); }) + " PASS lines; Scope excluded from count.");
                    checks.Add("Scope: synthetic reading preview probe; no clipboard access.");
                    File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The collected lines plus the exception text are written before shutdown. The
                // finally block still restores preview after this.
                if (!String.IsNullOrWhiteSpace(previewPath))
                    File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex, "Scope: synthetic reading preview probe." }));
                quitting = true;
                Close();
                Application.Current.Shutdown(1);
                return false;
            }
            finally { setPreview(wasPreview); }
        }

        /// <summary>
        /// Exercises the deferred long-text refresh: selection state across quick switches,
        /// locking, Markdown source, drafts, character counting and title rules. Returns false on
        /// the first failure; the log is always written in finally.
        /// </summary>
        private async Task<bool> RunReadingRefreshChecks()
        {
            var log = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name)
            {
                log.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Awaiting an empty ApplicationIdle operation lets queued higher-priority work run
            // first, including a Background reading refresh, before layout is updated.
            Func<Task> settle = async delegate
            {
                await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.ApplicationIdle);
                UpdateLayout();
            };
            try
            {
                ClearFavoriteContentDrafts();
                history.Items.Clear();
                queue.Clear();
                filter = "全部";
                SearchBox.Clear();
                // The first record mixes an emoji (a surrogate pair), CRLF and HTML, so selection
                // lengths and the format preservation check at the end are exercised.
                Clip first = new Clip { Text = "需要保留的选中文字 😀\r\n" + LongPreviewSample(0, 40), Favorite = true, Temporary = true, Html = "<b>原格式保留</b>" };
                Clip second = new Clip { Text = LongPreviewSample(1, 40), Temporary = true };
                Clip third = new Clip { Text = LongPreviewSample(2, 120), Temporary = true };
                Clip shortItem = new Clip { Text = "短文内容", Temporary = true };
                history.Items.AddRange(new[] { first, second, third, shortItem });
                // One encoded snapshot per record, matched by index at the end of the run.
                byte[][] originals = history.Items.Select(Codec.Encode).ToArray();
                Refresh();
                HistoryList.SelectedItem = first;
                previewOpen = previewPinned = true;
                ApplyPreviewLayout();
                await settle();
                check(DetailText.Text == first.Text, "长文首次显示保留全文");
                // The length is counted in UTF-16 units, so the emoji contributes two to the
                // selection.
                DetailText.Select(0, "需要保留的选中文字 😀".Length);
                // Refreshing the same record must keep the selection and output exactly the
                // selected phrase.
                UpdateDetail(true);
                await settle();
                check(HasPreviewTextSelection && PreviewSelectionOutput().Text == "需要保留的选中文字 😀", "同条刷新保留选区及精确输出");
                HistoryList.SelectedItem = second;
                DetailText.Select(0, 8);
                check(HasPreviewTextSelection && PreviewSelectionOutput().Text == second.Text.Substring(0, 8), "首条已经显示时可立即选择正文");
                // If third needs the deferred path, DetailText still shows the earlier text. A
                // selection made then must not count as a selection of the newly selected record.
                HistoryList.SelectedItem = third;
                DetailText.Select(0, "需要保留的选中文字 😀".Length);
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null, "待刷新时旧正文不能成为新条目的粘贴选区");
                // Going back to an already displayed record takes the direct branch of
                // UpdateReadingText, which aborts the queued refresh.
                HistoryList.SelectedItem = third;
                HistoryList.SelectedItem = first;
                await settle();
                check(DetailText.Text == first.Text && !HasPreviewTextSelection, "快速切回已显示条目时取消旧刷新并清理选区");
                HistoryList.SelectedItem = second;
                HistoryList.SelectedItem = third;
                await settle();
                // After rapid switching, the full clipboard text of the final selection must equal
                // its record text.
                check(DetailText.Text == third.Text && (string)ClipboardCodec.Output(selected, true, null).GetData(DataFormats.UnicodeText) == third.Text,
                    "快速连切显示最终条目并保留完整粘贴正文");
                HistoryList.SelectedItem = second;
                HistoryList.SelectedItem = shortItem;
                await settle();
                // The queued refresh reads the selection when it runs, so the short record shown
                // directly is not overwritten by the earlier long one.
                check(DetailText.Text == shortItem.Text, "长文切短文不被迟到刷新覆盖");
                HistoryList.SelectedItem = second;
                HistoryList.SelectedItem = null;
                UpdateDetail(true);
                await settle();
                check(DetailText.Text == "" && PreviewSelectionOutput() == null, "清空选择不会恢复旧正文");
                HistoryList.SelectedItem = third;
                // While locked, ClearReadingText aborts the pending operation, and the settle that
                // follows must leave both fields null.
                locked = true;
                ClearReadingText();
                await settle();
                check(DetailText.Text == "" && displayedReadingText == null && pendingReadingText == null,
                    "锁定后取消待执行刷新并清除正文引用");
                locked = false;
                HistoryList.SelectedItem = first;
                await settle();
                DetailText.ScrollToEnd();
                await settle();
                check(DetailText.VerticalOffset > 0 && DetailText.Text.EndsWith("结束。"), "长文末尾仍可滚动访问");
                DetailText.SelectAll();
                check(PreviewSelectionOutput()?.Text == first.Text, "全选可输出跨段落完整原文");
                ClearPreviewTextSelection();
                ReadingMarkdownButton.IsChecked = true;
                await settle();
                await readingMarkdownPreview.RenderNow();
                // Polls at most 100 times at 20 ms, about two seconds, while the Markdown preview
                // reports that it is still rendering.
                for (int i = 0; i < 100 && readingMarkdownPreview.IsRendering; i++) await Task.Delay(20);
                check(readingMarkdownPreview.SourceText == first.Text, "长文 Markdown 使用完整源码");
                ReadingOriginalButton.IsChecked = true;
                await settle();
                check(DetailText.Text == first.Text, "返回原文保持完整正文");
                // The draft is edited, then the selection leaves and returns; the draft text,
                // guard and undo state must outlive the switches.
                OpenFavoriteContentEditor(first);
                TextEditorSurface draft = favoriteContentDrafts[first.Id];
                draft.Editor.AppendText("\n未保存的长文草稿");
                HistoryList.SelectedItem = third;
                HistoryList.SelectedItem = first;
                await settle();
                UpdateFavoriteContent();
                check(draft.Guard.Dirty() && draft.Editor.Text.EndsWith("未保存的长文草稿") &&
                    !first.Text.EndsWith("未保存的长文草稿"),
                    "连续切换保留长文草稿和原记录");
                // Output for a record with an open draft carries the editor text rather than the
                // stored text.
                check((string)ClipboardCodec.Output(FavoriteContentOutput(first), true, null).GetData(DataFormats.UnicodeText) == draft.Editor.Text,
                    "草稿粘贴仍输出完整编辑内容");
                check(draft.Editor.CanUndo, "编辑器撤销功能保留");
                ClearFavoriteContentDrafts();
                check(history.Items.Select(delegate(Clip x, int i) { return Codec.Encode(x).SequenceEqual(originals[i]); }).All(delegate(bool x) { return x; }),
                    "所有预览操作未改写原记录与格式");
                // Samples cover empty text, CRLF, combining emoji sequences and 24000 characters;
                // counts must match StringInfo text elements.
                foreach (string sample in new[] { "", "中文 😀 é\r\n末尾", "👨‍👩‍👧‍👦 👍🏽", new string('字', 24000) })
                    check(ReadingCharacterCount(sample) == new StringInfo(sample).LengthInTextElements, "字符统计兼容原有 Unicode 规则 length=" + sample.Length);
                foreach (string sample in new[] { "", " \r\n \t标题\t内容\r\n第二行", new string('字', 180) + "  \n另一行", "\u0001\u0002", "  标题  " })
                {
                    string expected = new string((sample.Split(new[] { '\r', '\n' }).FirstOrDefault(delegate(string x) { return !String.IsNullOrWhiteSpace(x); }) ?? "").Trim()
                        .Take(120).Select(delegate(char c) { return c == '\t' ? ' ' : c; }).Where(delegate(char c) { return !Char.IsControl(c); }).ToArray());
                    check(ReadingTitle(new Clip { Text = sample }) == (expected.Length == 0 ? "内容预览" : expected), "标题与原规则一致 length=" + sample.Length);
                }
                return true;
            }
            catch (Exception ex) { log.Add("FAIL " + ex); return false; }
            finally { locked = false; File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), log); }
        }

        /// <summary>
        /// Dense reading: a long text with no line break goes into a fresh reading box, which must
        /// keep the reading look, wrap without a horizontal scroll and stay selectable to its end.
        /// One PASS/FAIL line per check goes beside previewPath; the first failure returns false.
        /// </summary>
        private async Task<bool> RunDenseReadingChecks()
        {
            var checks = new List<string>();
            try
            {
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear();
                // Forty sentence groups joined without a separator, far past the 4096 characters
                // that send single-line text to a fresh box.
                Clip dense = new Clip { Text = LongPreviewSample(0, 0), Source = "合成密集阅读", Temporary = true };
                // The short record is created one second before the dense one, so the two have
                // distinct timestamps.
                Clip brief = new Clip { Text = "短文内容", Source = "合成密集阅读", Temporary = true, Created = dense.Created.AddSeconds(-1) };
                history.Items.AddRange(new[] { dense, brief });
                byte[] original = Codec.Encode(dense);
                // The short record is selected first so that DetailText is the ordinary box; it is
                // kept to compare styles after the swap.
                Refresh(); HistoryList.SelectedItem = brief; previewOpen = previewPinned = true; ApplyPreviewLayout();
                await Settle();
                TextBox shortBox = DetailText;
                HistoryList.SelectedItem = dense;
                await Settle();
                // FindName must return the replacement, because SetReadingText re-registers the
                // name on the new TextBox.
                Check(checks, DetailText.Text == dense.Text && ReferenceEquals(FindName("DetailText"), DetailText), "无换行长文完整显示，正文框名称保持可用");
                Check(checks, DetailText.Padding == shortBox.Padding && TextBlock.GetLineHeight(DetailText).Equals(TextBlock.GetLineHeight(shortBox))
                    && DetailText.FontSize == shortBox.FontSize, "密集正文沿用阅读排版");
                Check(checks, DetailText.TextWrapping == TextWrapping.Wrap && DetailText.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled
                    && DetailText.ExtentWidth <= DetailText.ViewportWidth + 1, "密集正文自动折行，没有横向滚动");
                Check(checks, DetailMetadata.Text.Contains(ReadingCharacterCount(dense.Text).ToString("N0") + " 字符"), "字符数按文字计数");
                DetailText.ScrollToEnd();
                await Settle();
                Check(checks, DetailText.VerticalOffset > 0, "密集正文末尾可以滚动到达");
                // The phrase sits in the last sentence group, so an exact selection output shows
                // that the text end is reachable and selectable.
                SelectPreviewPhrase(DetailText, "第 0 条 / 第 39 段：");
                Check(checks, PreviewSelectionOutput()?.Text == "第 0 条 / 第 39 段：", "密集正文选区精确输出");
                HistoryList.SelectedItem = brief;
                await Settle();
                Check(checks, DetailText.Text == brief.Text && !HasPreviewTextSelection, "切到短文不残留密集正文或选区");
                Check(checks, Codec.Encode(dense).SequenceEqual(original), "阅读不改写原记录");
                return true;
            }
            catch (Exception ex) { checks.Add("FAIL " + ex); return false; }
            finally { File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks); }
        }

        // The text DetailText was last given, and the deferred refresh for long text.
        private string displayedReadingText;
        private DispatcherOperation pendingReadingText;

        /// <summary>
        /// Aborting before clearing keeps a queued refresh from writing the selected text back
        /// after DetailText has been emptied.
        /// </summary>
        private void ClearReadingText()
        {
            if (pendingReadingText != null) pendingReadingText.Abort();
            pendingReadingText = null;
            displayedReadingText = null;
            DetailText.Clear();
        }

        /// <summary>
        /// Identical text returns early. Text under 4096 chars, text containing CR or LF, or text
        /// the scene tools keep in columns is assigned in place. Anything else gets a fresh
        /// TextBox.
        /// </summary>
        private void SetReadingText(string text)
        {
            if (DetailText.Text == text) return;
            if (text.Length < 4096 || text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0 || SceneTools.KeepTextColumns(scene, text, wrapCode))
            {
                DetailText.Text = text;
                DetailText.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                return;
            }
            // The parent is cast to Border; the replacement is put in as that Border's single
            // child.
            Border border = (Border)DetailText.Parent;
            // The copied properties carry the reading look. The vertical scrollbar is forced
            // visible on the new box, while the in-place branch sets it to Auto.
            TextBox next = new TextBox
            {
                Name = "DetailText",
                IsReadOnly = true,
                TextWrapping = DetailText.TextWrapping,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                HorizontalScrollBarVisibility = DetailText.HorizontalScrollBarVisibility,
                BorderThickness = DetailText.BorderThickness,
                Padding = DetailText.Padding,
                FontWeight = DetailText.FontWeight,
                FontSize = DetailText.FontSize,
                FontFamily = DetailText.FontFamily,
                Background = DetailText.Background,
                AcceptsReturn = DetailText.AcceptsReturn,
                Visibility = DetailText.Visibility,
                Text = text
            };
            // Line height is an attached TextBlock property, so it is copied separately from the
            // initializer.
            TextBlock.SetLineHeight(next, TextBlock.GetLineHeight(DetailText));
            // Keyboard focus is read before the swap and moved to the new box afterwards, so a
            // focused reader keeps focus.
            bool focused = DetailText.IsKeyboardFocusWithin;
            // The name is re-registered so that FindName("DetailText") and the DetailText field
            // both point to the new box.
            UnregisterName("DetailText");
            RegisterName("DetailText", next);
            DetailText = next;
            border.Child = next;
            if (focused) next.Focus();
        }

        /// <summary>
        /// Text under 4096 chars, or text already shown, is applied at once and any queued refresh
        /// is dropped. Longer text queues at most one Background operation, which re-reads the
        /// selection when it runs.
        /// </summary>
        private void UpdateReadingText()
        {
            // No selection or an image record shows empty text; null Text is also shown as empty.
            string next = selected == null || selected.Png != null ? "" : selected.Text ?? "";
            if (next.Length < 4096 || DetailText.Text == next)
            {
                if (pendingReadingText != null) pendingReadingText.Abort();
                pendingReadingText = null;
                displayedReadingText = next;
                SetReadingText(next);
                return;
            }
            // While an operation is queued, further long selections return here without touching
            // DetailText. For example, selecting second and then third leaves second's text on
            // screen until the operation runs and shows third.
            if (pendingReadingText != null) return;
            // Background priority runs ahead of idle-priority work, so the refresh lands before a
            // later ApplicationIdle wait completes.
            pendingReadingText = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                // The target is computed at run time, so the latest selection wins. Lock, exit or
                // an image blanks it, and the finally clears the pending marker even if the swap
                // throws.
                displayedReadingText = !locked && !exiting && selected != null && selected.Png == null ? selected.Text ?? "" : "";
                try { SetReadingText(displayedReadingText); }
                finally { pendingReadingText = null; }
            }));
            // The newly selected text is also shown immediately; the queued operation later
            // applies whatever is selected by then.
            displayedReadingText = next;
            SetReadingText(next);
        }
    }
}
