/*
 * Runs a scripted end-to-end check of the output content editor inside the live main window. It
 * seeds synthetic history clips and drives the editor through the window's own handlers: editing,
 * embedding and detaching, saving, pinning, queuing, pasting, merging, text operations, the close
 * prompt and lock-time clearing. Every assertion goes through the `check` lambda, which records a
 * PASS or FAIL line and throws on the first failure, so the run stops at the first broken
 * expectation. The steps share the window's fields, including history, queue, the draft
 * dictionaries and preferences. They also change the private `preview` flag and the vault's
 * private root through reflection. The collected lines are written next to `previewPath` when it
 * is set, and any exception shuts the application down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when every check passes. Any failure lands in the catch block, which
        /// logs, shuts the app down and returns false.
        /// </summary>
        async Task<bool> RunOutputContentProbe()
        {
            // One line per assertion, in execution order. These lines become checks.txt at the end
            // of a successful run or after a failure.
            var checks = new List<string>();
            // The result is recorded before throwing, so the failing assertion's name is already
            // in the list when the catch block writes it out.
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Awaiting the delay yields the UI thread so queued dispatcher work can run. Layout is
            // forced before and after so size and visibility checks see current values.
            Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(120); UpdateLayout(); };
            // Remembered so each temporary change to `preview` can be undone, including in the
            // outer finally block.
            bool wasPreview = preview;
            // `preview` is a private instance field, so it is set through reflection. Save and pin
            // steps run with it false and restore it right afterwards.
            Action<bool> setPreview = value => typeof(MainWindow).GetField("preview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, value);
            // Looks inside the detached window when the surface has one, otherwise inside the
            // surface itself. `Single` throws if zero or several buttons match, which also aborts
            // the run.
            Func<TextEditorSurface, string, Button> button = (surface, name) =>
                VisualElements((DependencyObject)surface.DetachedWindow ?? surface).OfType<Button>()
                    .Single(x => Equals(x.Content, name));
            try
            {
                // Clears drafts, notes, history and queue so every later count and `Single` lookup
                // starts from a known empty state.
                ClearFavoriteContentDrafts();
                CloseTextNotes();
                history.Items.Clear();
                queue.Clear();
                preferences.AdvancedTools = true;
                Width = 1320;
                Height = 900;
                preferences.ActionPresets = new List<TextActionPreset>
                {
                    new TextActionPreset { Name = "合成整理", Steps = new[] { "去空行", "清理首尾空白", "逐行去重" } }
                };
                // Html and Rtf are set so the byte snapshot below also covers rich formats, not
                // just text.
                var first = new Clip { Text = " alpha \n\n beta \n alpha ", Alias = "来源 A", Source = "合成验收", Html = "<b>A</b>", Rtf = "A RTF", Created = DateTime.UtcNow };
                var second = new Clip { Text = "# 来源 B\n\n第二段正文", Alias = "来源 B", Source = "合成验收", Created = DateTime.UtcNow.AddMinutes(-1) };
                var file = new Clip { Text = @"C:\synthetic\notes.txt", Files = new[] { @"C:\synthetic\notes.txt" }, Kind = "文件", Source = "合成验收", Created = DateTime.UtcNow.AddMinutes(-2) };
                history.Items.AddRange(new[] { first, second, file });
                // Serialized bytes of each source, keyed by Id. Later checks compare these byte
                // for byte to show that no edit, save, merge or tool alters a source clip.
                var originals = new[] { first, second, file }.ToDictionary(x => x.Id, Codec.Encode<Clip>);
                filter = "全部";
                Refresh();
                HistoryList.SelectedItem = first;
                ClosePreview_Click(null, null);
                Edit_Click(null, null);
                await settle();
                // Exactly one output draft must exist after Edit; `Single` throws otherwise.
                var surface = outputContentDrafts.Values.Single();
                var editor = surface.Editor;
                var window = surface.DetachedWindow;
                check(surface.IsOutput && window != null && window.IsVisible && window.Title == "编辑内容", "普通历史编辑进入统一输出窗口");
                check(surface.Title.IsVisible && surface.Group.IsVisible && surface.Title.Text == first.Alias, "名称和分组直接在编辑器内显示");
                check(OwnedWindows.Cast<Window>().Count(x => x.IsVisible) == 1, "编辑器没有额外另存弹窗");
                // Entering the same source again must reuse the surface, the window and the single
                // editor-draft guard rather than create new ones.
                EditSelection(false, null);
                check(outputContentDrafts.Count == 1 && surface == outputContentDrafts.Values.Single() && surface.DetachedWindow == window && editorDrafts.Count == 1, "重复进入同一来源复用窗口、草稿与关闭保护");
                // Sets the text, switches to two-pane mode, appends and undoes. Afterwards
                // `before` is "输出草稿" and a redo step is still available for the container-switch
                // check.
                editor.Text = "输出草稿";
                surface.Markdown.SelectMode("双栏");
                editor.AppendText(" · 撤销测试");
                editor.Undo();
                var before = editor.Text;
                // Moves the surface from its detached window into the main window host. Text, redo
                // availability and the Markdown mode must all survive the move.
                EmbedFavoriteContent(surface);
                await settle();
                check(InlineOutputContent == surface && FavoriteContentHost.Child == surface && surface.DetachedWindow == null && editor.Text == before && editor.CanRedo && surface.Markdown.Mode == "双栏", "宽窗口内输出草稿、Markdown 和撤销记录可进入双栏");
                editor.Redo();
                check(editor.Text.Contains("撤销测试"), "容器切换后重做仍有效");
                // Undone again so the text equals `before` for the comparisons that follow.
                editor.Undo();
                HistoryList.SelectedItem = second;
                // Selecting another source hides the inline editor. The draft must remain in
                // `outputContentDrafts` and stay dirty.
                UpdateFavoriteContent();
                check(InlineOutputContent == null && outputContentDrafts.ContainsKey(surface.Id) && surface.Dirty, "切换来源隐藏编辑但保留草稿");
                HistoryList.SelectedItem = first;
                EditSelection(false, null);
                check(InlineOutputContent == surface && surface.Editor.Text == before, "返回原来源恢复同一草稿");

                // Saved so the save check can require exactly one new history record.
                int countBefore = history.Items.Count;
                surface.Title.Text = "输出结果收藏";
                surface.Group.Text = "验收分组";
                setPreview(false);
                check(await SaveOutputContent(surface), "编辑器内另存通过真实加密库写入");
                setPreview(wasPreview);
                Clip saved = surface.SavedOutput;
                check(saved != null && saved.Id != first.Id && saved.Favorite && saved.Alias == "输出结果收藏" && saved.FavoriteGroup == "验收分组" && saved.Text == before && history.Items.Count == countBefore + 1, "另存新建收藏并保存当前名称、分组与正文");
                // All three sources, including the one being edited, must still serialize to their
                // original bytes.
                check(originals.All(x => Codec.Encode(history.Items.Single(y => y.Id == x.Key)).SequenceEqual(x.Value)), "另存保留来源正文、富文本、名称和时间的全部序列化数据");
                // Reloads from the vault, not the in-memory list, to confirm the new favorite was
                // actually persisted with its name and text.
                check(vault.Load(preferences, out int _).Any(x => x.Id == saved.Id && x.Text == before && x.Alias == saved.Alias), "新收藏经加密重载仍保留名称与正文");
                // Saving an unchanged version again must succeed without adding a second record.
                check(await SaveOutputContent(surface) && history.Items.Count == countBefore + 1, "重复保存同一版本不会重复建档");
                editor.Text = "保存失败仍保留的草稿";
                // The vault root is private, so it is read and later swapped through reflection.
                var rootField = typeof(Vault).GetField("root", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var vaultRoot = (string)rootField.GetValue(vault);
                string blocked = Path.Combine(vaultRoot, "blocked-output-root");
                // A plain file is created and used as the new root, so any write beneath it fails
                // because its parent is a file, not a directory.
                File.WriteAllText(blocked, "blocker");
                // Bytes of the existing saved favorite, kept to prove the failed save leaves it
                // untouched.
                var savedBytes = File.ReadAllBytes(Path.Combine(vaultRoot, saved.Id + ".clip"));
                countBefore = history.Items.Count;
                try
                {
                    rootField.SetValue(vault, blocked);
                    setPreview(false);
                    check(!(await SaveOutputContent(surface)) && surface.Error && surface.Dirty, "保存失败保留输出草稿并显示错误");
                }
                finally
                {
                    rootField.SetValue(vault, vaultRoot);
                    setPreview(wasPreview);
                    File.Delete(blocked);
                }
                check(history.Items.Count == countBefore && savedBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(vaultRoot, saved.Id + ".clip"))), "另存失败不插入记录、不改写旧收藏");
                surface.Title.Text = "";
                // An empty name must be rejected while the draft stays dirty.
                check(!(await SaveOutputContent(surface)) && surface.Dirty, "空名称拒绝保存并保留草稿");
                surface.Title.Text = "重新另存";
                editor.Text = "固定前的草稿";
                setPreview(false);
                // Pinning must first save the current draft as a new favorite, then open a note
                // for that favorite.
                await PinOutputContent(surface);
                setPreview(wasPreview);
                saved = surface.SavedOutput;
                check(textNotes.ContainsKey(saved.Id) && textNotes[saved.Id].Plain.Text == editor.Text && saved.Id != first.Id, "固定输出先另存当前草稿，再打开新收藏便签");
                int noteCount = textNotes.Count;
                // Pinning the already saved version must reuse its note, so the note count stays
                // the same.
                await PinOutputContent(surface);
                check(textNotes.Count == noteCount, "重复固定已保存版本复用同一便签");
                CloseTextNotes();
                editor.Text = "加入队列的当前草稿";
                // The queued clip must carry the current draft text and list the first source
                // among its origin ids.
                check(QueueOutputContent(surface) && queue.Items.Last().Text == editor.Text && queue.Items.Last().OriginIds.Contains(first.Id), "加入队列使用当前草稿及原始来源标识");
                Clip queued = queue.Items.Last();
                // Editing after queuing must not change the queued clip's text.
                editor.Text = "入队后的新修改";
                check(queued.Text == "加入队列的当前草稿", "队列保留加入时的正文快照");
                ShowFavoriteContentWindow(surface);
                window = surface.DetachedWindow;
                // In this run paste is expected to return false; the window, the newer text and
                // the dirty flag must all remain.
                check(!(await PasteOutputContent(surface)) && surface.DetachedWindow == window && window.IsVisible && editor.Text == "入队后的新修改" && surface.Dirty, "演示粘贴失败保留窗口与未保存正文");
                ClearFavoriteContentDrafts();
                HistoryList.SelectedItem = saved;
                byte[] savedOriginal = Codec.Encode(saved);
                var managementMenu = new ContextMenu();
                // Builds the same context menu used for a list item and raises Click on its edit
                // entry, exercising the menu path rather than calling Edit directly.
                PopulateItemMenu(managementMenu);
                managementMenu.Items.OfType<MenuItem>().Single(x => Equals(x.Header, "编辑内容…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await settle();
                // The indexer throws if no draft was opened for the saved favorite's id.
                var managed = favoriteContentDrafts[saved.Id];
                check(managed != null && managed.Editor.IsVisible, "收藏编辑入口复用同一草稿编辑器");
                managed.Editor.Text = "收藏的临时输出";
                // Save-as with an empty group must create a separate copy and leave every byte of
                // the original favorite unchanged.
                BeginEditorSaveAs(managed, false);
                managed.SaveAsTitle.Text = "收藏的输出副本";
                managed.SaveAsGroup.Text = "";
                check(await SaveEditorCopy(managed) && history.Items.Any(x => x.Alias == "收藏的输出副本" && x.Id != saved.Id) && Codec.Encode(saved).SequenceEqual(savedOriginal), "编辑器内另存副本保留原收藏全部数据");
                ClearFavoriteContentDrafts();
                filter = "全部";
                Refresh();
                HistoryList.SelectedItem = file;
                EditSelection(false, null);
                surface = outputContentDrafts.Values.Single();
                check(surface.Original == string.Join(Environment.NewLine, file.Files) && Codec.Encode(file).SequenceEqual(originals[file.Id]), "文件引用在统一编辑器中仅处理路径文字");
                ClearFavoriteContentDrafts();
                HistoryList.SelectedItem = first;
                // Opens a draft, then removes its source from history. Both queuing and saving
                // must refuse, and the draft text must survive.
                surface = OpenOutputContent(new[] { first }, false, null);
                surface.Editor.Text = "来源清理后的草稿";
                history.Items.Remove(first);
                check(!QueueOutputContent(surface) && !(await SaveOutputContent(surface)) && surface.Editor.Text == "来源清理后的草稿" && surface.Dirty, "来源被清理时拒绝输出和另存，同时保留草稿");
                // Restored so the later steps can use `first` again.
                history.Items.Add(first);
                ClearFavoriteContentDrafts();
                filter = "全部";
                Refresh();
                HistoryList.SelectedItems.Clear();
                // Selected in reverse order. The sources must still come out as first then second,
                // matching list order, giving `first.Text + NewLine + second.Text`.
                HistoryList.SelectedItems.Add(second);
                HistoryList.SelectedItems.Add(first);
                EditSelection(false, null);
                surface = outputContentDrafts.Values.Single();
                editor = surface.Editor;
                await settle();
                check(surface.Sources.Select(x => x.Id).SequenceEqual(new[] { first.Id, second.Id }) && editor.Text == first.Text + Environment.NewLine + second.Text, "逆序多选仍按列表顺序合并原文");
                // Both controls are located by automation name; `Single` fails if the name is
                // missing or repeated.
                var delimiter = VisualElements(surface).OfType<ComboBox>().Single(x => AutomationProperties.GetName(x) == "合并分隔符");
                var customDelimiter = VisualElements(surface).OfType<TextBox>().Single(x => AutomationProperties.GetName(x) == "自定义合并分隔符");
                editor.Text = "手写合并草稿";
                // Changing the delimiter alone must not rewrite a hand-edited draft. Only the
                // status reports that the preview has not changed.
                delimiter.SelectedIndex = 2;
                customDelimiter.Text = " | ";
                check(editor.Text == "手写合并草稿" && surface.Status.Contains("预览尚未改变"), "更换分隔符保留已有草稿");
                button(surface, "按原文重新合并").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // For example " alpha \n\n beta \n alpha " + " | " + "# 来源 B\n\n第二段正文". The merge
                // uses the source snapshot and the custom delimiter.
                string merged = first.Text + " | " + second.Text;
                check(editor.Text == merged && surface.Status.Contains("尚未输出"), "显式合并使用来源快照及自定义分隔符");
                // The merge must be a single undo step, so one Undo restores the hand-written
                // draft and one Redo restores the merge.
                editor.Undo();
                check(editor.Text == "手写合并草稿", "撤销合并恢复手写草稿");
                editor.Redo();
                check(editor.Text == merged, "重做合并恢复结果");
                // The same multi-selection must map back to the same merge draft.
                EditSelection(false, null);
                check(outputContentDrafts.Count == 1 && surface == outputContentDrafts.Values.Single(), "同一多选组合复用合并草稿");
                editor.Text = " a \n\n a ";
                button(surface, "应用到预览").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // The expected value comes from `PresetTools.Apply` itself, so this checks that
                // the editor calls the preset, not the preset's algorithm.
                check(editor.Text == PresetTools.Apply(" a \n\n a ", preferences.ActionPresets[0]), "原文字预设在统一编辑器内应用");
                editor.Undo();
                check(editor.Text == " a \n\n a ", "预设应用可以撤销");
                // Each pair is an operation name and an input. The expected output is computed by
                // `DeveloperTools.Apply`, so only the wiring into the draft is asserted.
                foreach (string[] operation in new[]
                {
                    new[] { "json", "{\"b\":2,\"a\":1}" }, new[] { "jsoncompact", "{ \"a\" : 1 }" },
                    new[] { "base64encode", "你好" }, new[] { "base64decode", "5L2g5aW9" },
                    new[] { "forward", @"D:\src\App.cs" }, new[] { "backward", "D:/src/App.cs" },
                    new[] { "urlencode", "a b+中" }, new[] { "urldecode", "a%20b%2B%E4%B8%AD" }
                })
                {
                    editor.Text = operation[1];
                    surface.ApplyOutputOperation(operation[0]);
                    string expected = DeveloperTools.Apply(operation[1], operation[0]);
                    check(editor.Text == expected, "文字处理接入当前草稿: " + operation[0]);
                    // The undo round trip is asserted only when the operation changed the text.
                    // Redo puts the processed text back before the next iteration overwrites it.
                    if (expected != operation[1])
                    {
                        editor.Undo();
                        check(editor.Text == operation[1], "文字处理保留撤销: " + operation[0]);
                        editor.Redo();
                    }
                }
                // Input that cannot be base64-decoded must leave the text as it is, set the error
                // flag and say in the status that the draft is kept.
                editor.Text = "%%";
                surface.ApplyOutputOperation("base64decode");
                check(editor.Text == "%%" && surface.Status.Contains("草稿保留") && surface.Error, "非法处理输入不替换正文并说明草稿保留");
                // "restore" must bring back `Original`, the merged snapshot taken when the draft
                // opened, not the last hand edit.
                surface.ApplyOutputOperation("restore");
                check(editor.Text == surface.Original, "恢复原文使用打开时的合并来源快照");
                check(originals.All(x => Codec.Encode(history.Items.Single(y => y.Id == x.Key)).SequenceEqual(x.Value)), "合并、预设与全部文字处理均不修改来源数据");

                // Tab-separated rows with a repeated row and padded cells, so the table-specific
                // cleanup buttons are expected to appear.
                var table = new Clip { Text = "姓名\t编号\n 小林 \t00123\n 小林 \t00123", Source = "合成表格" };
                history.Items.Add(table);
                Refresh();
                HistoryList.SelectedItem = table;
                var tableSurface = OpenOutputContent(new[] { table }, false, null);
                await settle();
                // The tools are expanded first; the visibility check on the next assertion needs
                // them shown.
                tableSurface.Markdown.QuickTools.Children.OfType<Button>().Single(x => AutomationProperties.GetName(x) == "展开文字工具").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await settle();
                check(new[] { "整行去重", "单元格去空白" }.All(name => VisualElements(tableSurface.ProcessingTools).OfType<Button>().Any(x => Equals(x.Content, name) && x.IsVisible)), "表格保留专用清理名称及语义");
                tableSurface.ApplyOutputOperation("transpose");
                check(tableSurface.Editor.Text == TableTools.Transpose(table.Text), "表格转置仍保留编号和原始单元格内容");

                // A temporary source. Its saved result must also be temporary, and no .clip file
                // may appear in the vault root.
                var transient = new Clip { Text = "临时来源", Temporary = true, Source = "合成临时记录" };
                history.Items.Add(transient);
                Refresh();
                HistoryList.SelectedItem = transient;
                var transientSurface = OpenOutputContent(new[] { transient }, false, null);
                transientSurface.Editor.Text = "临时结果";
                setPreview(false);
                check(await SaveOutputContent(transientSurface), "临时输出可另存为内存收藏");
                setPreview(wasPreview);
                check(transientSurface.SavedOutput.Temporary && !File.Exists(Path.Combine(vaultRoot, transientSurface.SavedOutput.Id + ".clip")), "临时来源的另存结果不写入磁盘");

                ClearFavoriteContentDrafts();
                CloseTextNotes();
                HistoryList.SelectedItem = first;
                ClosePreview_Click(null, null);
                surface = OpenOutputContent(new[] { first }, false, null);
                surface.Editor.Text = "关闭保护正文";
                window = surface.DetachedWindow;
                int promptCount = 0;
                // Finds the only visible prompt with the unsaved-changes title, counts it and
                // clicks the button with the given label.
                Action<string> choose = label =>
                {
                    var prompt = System.Windows.Application.Current.Windows.Cast<Window>().Single(x => x.IsVisible && x.Title == "未保存的编辑内容");
                    promptCount++;
                    VisualElements(prompt).OfType<Button>().Single(x => Equals(x.Content, label)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                };
                // The click is queued at ContextIdle before Close. It runs while the prompt is up
                // and Close is still waiting on it, and the count confirms the prompt appeared
                // exactly once.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => choose("继续编辑")));
                window.Close();
                // "继续编辑" must cancel the close, keep the window and draft, and leave the guard no
                // longer checking.
                check(promptCount == 1 && window.IsVisible && surface.Dirty && !surface.Guard.Checking, "输出窗口关闭可继续编辑当前草稿");
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => choose("放弃更改")));
                window.Close();
                await settle();
                check(promptCount == 2 && surface.Disposed && !window.IsVisible, "输出窗口放弃更改关闭且不改来源");

                surface = OpenOutputContent(new[] { first }, false, null);
                surface.Editor.Text = "关闭时另存正文";
                surface.Title.Text = "关闭时另存";
                window = surface.DetachedWindow;
                setPreview(false);
                // "保存后关闭" must save from the title and text fields and then dispose the surface,
                // adding a record separate from `first`.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => choose("保存后关闭")));
                window.Close();
                await settle();
                setPreview(wasPreview);
                check(promptCount == 3 && surface.Disposed && history.Items.Any(x => x.Text == "关闭时另存正文" && x.Alias == "关闭时另存" && x.Id != first.Id), "关闭保护可直接从编辑器字段另存后关闭");

                surface = OpenOutputContent(new[] { first }, false, null);
                surface.Editor.Text = "锁定前正文";
                window = surface.DetachedWindow;
                // With `locked` set, clearing must wipe the text, the title, the sources and the
                // original snapshot, and empty both draft dictionaries.
                locked = true;
                ClearFavoriteContentDrafts();
                locked = false;
                check(!window.IsVisible && surface.Editor.Text.Length == 0 && surface.Title.Text.Length == 0 && surface.Sources == null && surface.Original == null && outputContentDrafts.Count == 0 && editorDrafts.Count == 0, "锁屏清理全部输出草稿及来源快照");

                // Builds a fixed scene with two sources, a collapsed queue and an unpaused state
                // for the screenshots below.
                history.Items.Clear();
                history.Items.AddRange(new[] { first, second });
                queue.Clear();
                queueCollapsed = true;
                UpdateQueue();
                if (paused) Pause_Click(null, null);
                filter = "全部";
                Refresh();
                HistoryList.SelectedItems.Clear();
                HistoryList.SelectedItems.Add(second);
                HistoryList.SelectedItems.Add(first);
                HistoryList.ScrollIntoView(first);
                surface = OpenOutputContent(new[] { first, second }, false, null);
                surface.Title.Text = "整理后的灵感";
                surface.Group.Text = "常用文字";
                surface.Editor.Text = "# 整理后的灵感\n\n原记录保留，当前草稿可直接另存为收藏。\n\n- 文字处理与合并可撤销\n- 名称和分组直接填写\n- 保存、粘贴与固定便签保持独立\n\n> Ctrl+S 另存 · Ctrl+Enter 粘贴源码";
                EmbedFavoriteContent(surface);
                surface.Markdown.SelectMode("双栏");
                await settle();
                // Screenshots and the checks file are produced only when a preview path is set.
                if (!string.IsNullOrWhiteSpace(previewPath))
                {
                    ShowFavoriteContentWindow(surface);
                    await settle();
                    CaptureUnifiedEditorWindow(surface.DetachedWindow, Path.ChangeExtension(previewPath, "window.png"));
                    // Shrinks the detached window, then requires every visible named button to lie
                    // inside the content bounds with 1 px tolerance. For example, in a 600-wide
                    // content a button at X 580 with width 30 ends at 610, exceeds 601 and fails.
                    surface.DetachedWindow.Width = 620;
                    surface.DetachedWindow.Height = 460;
                    await settle();
                    var compactContent = (FrameworkElement)surface.DetachedWindow.Content;
                    check(VisualElements(surface.DetachedWindow).OfType<Button>().Where(x => x.IsVisible && AutomationProperties.GetName(x) != "")
                        .All(x => { var p = x.TranslatePoint(new Point(), compactContent); return p.X >= 0 && p.Y >= 0 && p.X + x.ActualWidth <= compactContent.ActualWidth + 1 && p.Y + x.ActualHeight <= compactContent.ActualHeight + 1; }), "最小窗口的主要操作按钮完整显示");
                    CaptureUnifiedEditorWindow(surface.DetachedWindow, Path.ChangeExtension(previewPath, "narrow.png"));
                    EmbedFavoriteContent(surface);
                    await settle();
                    // Back in the main window, the two-pane editor must keep at least 100 px of
                    // height while the queue stays collapsed.
                    check(surface.Markdown.ActualHeight >= 100 && FavoriteContentHost.ActualHeight > surface.Markdown.ActualHeight && queueCollapsed, "双栏编辑收起队列后保留可用正文空间");
                    // Counts only PASS lines; the Scope line is appended afterwards and is not
                    // included.
                    checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines; Scope excluded from count.");
                    checks.Add("Scope: synthetic WPF output editor and isolated encrypted vault; no real history, clipboard listener, native input or system copy/paste.");
                    File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Writes the lines gathered so far plus the exception, so a failed run still
                // leaves a log.
                if (!string.IsNullOrWhiteSpace(previewPath))
                    File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex }));
                // Sets `quitting`, closes the window and ends the application with exit code 1.
                quitting = true; Close(); System.Windows.Application.Current.Shutdown(1); return false;
            }
            finally { setPreview(wasPreview); }
        }
    }
}
