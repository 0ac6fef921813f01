/*
 * Drives a scripted self-check of the unified content editor inside the running window. It seeds
 * synthetic favorite, history and code-snippet records and opens them through the context menu,
 * output processing, pinned notes and embedded or detached views. After each step it asserts the
 * resulting draft, save and UI state. Every step must pass in order, because each assertion builds
 * on the surface, records and vault state the previous steps left behind. PASS lines are written
 * to a checks file beside the preview path; the first FAIL ends the run and shuts the application
 * down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when every check passes. On the first failing check it returns false
        /// after closing the window and requesting application shutdown.
        /// </summary>
        private async Task<bool> RunUnifiedActionsProbe()
        {
            // Accumulates one "PASS name" or "FAIL name" line per assertion; the list becomes the
            // report file in both the success and failure paths.
            var checks = new List<string>();
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                // Throwing on the first failure stops the sequence there, so later steps never run
                // against a state an earlier step failed to produce; the catch block records the
                // exception after the collected lines.
                if (!ok) throw new InvalidOperationException(name);
            };
            // Layout is forced before and after a 120 ms pause so that visibility,
            // ActualWidth/ActualHeight and window state read by later checks reflect the last
            // change.
            Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(120); UpdateLayout(); };
            // The caller's preview setting is captured once and restored after every persisting
            // call and again in the outer finally.
            bool wasPreview = preview;
            // Writes the private preview field through reflection. Each save, pin or snippet call
            // below is bracketed by setPreview(false) and setPreview(wasPreview).
            Action<bool> setPreview = value =>
                typeof(MainWindow).GetField("preview", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, value);
            try
            {
                // Resets drafts, notes, history and queue so the assertions that count drafts or
                // find records by alias see only the records this run creates.
                ClearFavoriteContentDrafts();
                CloseTextNotes();
                history.Items.Clear();
                queue.Clear();
                filter = "收藏";
                queueCollapsed = true;
                UpdateQueue();
                var item = new Clip
                {
                    Text = "# 原正文\n\n  第一行  \n\n第一行",
                    Alias = "收藏原名称",
                    Favorite = true,
                    FavoriteGroup = "常用",
                    Html = "<p>原富文本</p>",
                    Rtf = "原格式",
                    Source = "合成来源",
                };
                history.Items.Add(item);
                // Serialized bytes of the untouched favorite; later checks compare fresh encodings
                // against this to prove editing, processing, queueing, pasting and save-as leave
                // the source record byte-for-byte unchanged.
                var original = Codec.Encode(item);
                setPreview(false);
                await vault.SaveResult(item);
                setPreview(wasPreview);
                Refresh();
                HistoryList.SelectedItem = item;
                ClosePreview_Click(null, null);

                var menu = new ContextMenu();
                PopulateItemMenu(menu);
                var entries = menu.Items.OfType<MenuItem>().ToArray();
                // The menu must offer exactly one unified edit entry and must not offer the
                // separate output-only edit entry.
                check(entries.Count(x => Equals(x.Header, "编辑内容…")) == 1
                      && !entries.Any(x => Equals(x.Header, "仅编辑本次输出…")), "右键仅有统一编辑入口");
                entries.Single(x => Equals(x.Header, "编辑内容…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await settle();
                // Opening from the menu is expected to register the draft under the item's Id; the
                // indexer throws if it did not, which fails the run through the catch.
                var surface = favoriteContentDrafts[item.Id];
                var edit = surface.Editor;
                var editWindow = surface.DetachedWindow;
                check(editWindow != null && editWindow.Title == "编辑内容" && editorDrafts.Count == 1,
                      "单栏打开独立统一编辑器及一份关闭保护");
                var buttons = VisualElements(editWindow).OfType<Button>().Where(x => x.IsVisible).ToArray();
                // A label counts as present if it is either a visible button's content or its
                // automation name.
                Func<string, bool> hasAction = label =>
                    buttons.Any(x => Equals(x.Content, label) || Equals(AutomationProperties.GetName(x), label));
                check(new[] { "粘贴", "保存修改", "另存为 ▾", "完成编辑" }.All(hasAction)
                      && hasAction("复制当前草稿") && hasAction("加入队列") && hasAction("固定便签"), "独立窗口底部统一操作完整");
                edit.AppendText("\n临时修改");
                check(surface.Status == "草稿未保存 · 原内容未变"
                      && Codec.Encode(item).SequenceEqual(original), "编辑只改草稿，原正文及富文本不变");
                // Opening the same item for output processing must hand back the existing favorite
                // surface rather than create an output draft, so both entry points share one
                // editor, undo stack and close guard.
                var outputSurface = OpenOutputContent(new[] { item }, false, "empty");
                check(outputSurface == surface && outputContentDrafts.Count == 0
                      && ReferenceEquals(outputSurface.Editor, edit) && editorDrafts.Count == 1,
                      "文字处理复用收藏同一草稿、编辑控件与关闭保护");
                var processed = edit.Text;
                edit.Undo();
                // The processing step changed the text; undo must bring back a version that still
                // contains a blank line, proving the processing went through the editor's undo
                // history.
                check(edit.Text.Contains("\n\n"), "处理可撤销且不创建第二份草稿");
                edit.Redo();
                check(edit.Text == processed, "处理可重做");
                check(QueueOutputContent(surface) && queue.Items.Last().Text == processed
                      && Codec.Encode(item).SequenceEqual(original), "直接队列操作输出当前草稿而不修改原记录");
                // Paste is expected to fail here, since no external paste is available; the
                // failure must leave the draft dirty and unchanged and raise the error flag.
                check(!await PasteFavoriteContent(surface, false) && surface.Dirty && edit.Text == processed && surface.Error,
                      "粘贴失败保留草稿和原记录");

                // Save a new favorite copy without changing the source, then move through the unified toggle into the pin.
                BeginEditorSaveAs(surface, false);
                // Opening the save-as form pre-fills its title from the current title field.
                check(surface.SaveAsPanel.IsVisible && surface.SaveAsDirty && surface.SaveAsTitle.Text == surface.Title.Text, "另存展开编辑器内名称与分组表单");
                surface.SaveAsTitle.Text = "收藏副本"; surface.SaveAsGroup.Text = "新分组";
                setPreview(false);
                check(await SaveEditorCopy(surface), "另存确认成功");
                setPreview(wasPreview);
                var copy = history.Items.Single(x => x.Alias == "收藏副本");
                check(copy.Id != item.Id && copy.Text == processed && copy.FavoriteGroup == "新分组"
                      && Codec.Encode(item).SequenceEqual(original), "另存新建副本，源完整序列化数据不变");
                // The source draft must stay dirty against the original baseline after save-as;
                // only the new copy is saved.
                check(surface.Dirty && surface.BaselineText == item.Text && !surface.SaveAsDirty,
                      "另存不把源草稿误标成已保存");
                BeginEditorSaveAs(surface, false);
                surface.SaveAsTitle.Text = "另存并固定";
                setPreview(false);
                // With the save-as form open, pinning is expected to go through the copy: the note
                // is keyed by the saved output's Id, not the source Id.
                await PinFavoriteDraft(surface);
                setPreview(wasPreview);
                check(textNotes.ContainsKey(surface.SavedOutput.Id) && surface.SavedOutput.Id != item.Id
                      && Codec.Encode(item).SequenceEqual(original), "另存表单内固定便签使用副本，不覆盖源");
                CloseTextNotes();
                int reloadSkipped;
                // Reloading from the vault, rather than trusting memory, confirms the copy was
                // persisted with the processed text.
                check(vault.Load(preferences, out reloadSkipped)
                      .Any(x => x.Id == copy.Id && x.Text == processed), "另存结果经加密重载一致");

                setPreview(false);
                check(await SaveFavoriteContent(surface), "显式保存修改更新源收藏");
                setPreview(wasPreview);
                // The item is re-read from history by Id so later checks use whatever instance the
                // save left in the list.
                item = history.Items.Single(x => x.Id == item.Id);
                check(item.Text == processed && surface.Status == "已保存到收藏" && !surface.Dirty, "保存状态说明实际目标");

                edit.AppendText("\n固定便签内容");
                setPreview(false);
                await PinFavoriteDraft(surface);
                setPreview(wasPreview);
                check(textNotes.ContainsKey(item.Id) && textNotes[item.Id].Plain.Text == edit.Text, "固定便签保存并使用当前草稿");
                // Clicking the note's edit button must route back to the same draft and editor
                // control rather than open a new one.
                VisualElements(textNotes[item.Id].Window).OfType<Button>().Single(
                    x => AutomationProperties.GetName(x) == "编辑文字便签")
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check(ReferenceEquals(favoriteContentDrafts[item.Id], surface) && ReferenceEquals(surface.Editor, edit), "便签编辑回到同一草稿");
                CloseTextNotes();

                EmbedFavoriteContent(surface);
                await settle();
                // In the two-pane layout the same surface is hosted, and the tool row is expected
                // in grid row 2 with save-as, queue and pin visible.
                check(ReferenceEquals(FavoriteContentHost.Child, surface) && Grid.GetRow(FavoriteContentTools) == 2
                      && FavoriteContentSaveAs.IsVisible && FavoriteContentQueue.IsVisible
                      && FavoriteContentPin.IsVisible, "双栏使用同一草稿且常用操作位于底部");

                edit.AppendText("\n保留草稿");
                ShowFavoriteContentWindow(surface);
                editWindow = surface.DetachedWindow;
                // Queued before Close at ContextIdle priority so it runs after the unsaved-changes
                // prompt appears; it clicks that prompt's keep-draft button. Single throws if
                // there is not exactly one visible window with that title or one such button.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
                    VisualElements(Application.Current.Windows.Cast<Window>()
                        .Single(x => x.IsVisible && x.Title == "未保存的编辑内容")).OfType<Button>()
                        .Single(x => Equals(x.Content, "保留草稿"))
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
                editWindow.Close();
                // Waits up to 40 × 50 ms, two seconds in all, for the surface to drop its detached
                // window reference before asserting.
                for (var attempt = 0; attempt < 40 && surface.DetachedWindow != null; attempt++) await Task.Delay(50);
                await settle();
                // The failure message embeds each sub-condition so a failing run shows which of
                // the five flags was wrong.
                check(!editWindow.IsVisible && surface.DetachedWindow == null && !surface.Disposed && surface.Dirty
                      && editorDrafts.Contains(surface.Guard),
                      "保留草稿关闭视图，正文和退出保护仍在 [visible=" + editWindow.IsVisible
                      + ", detached=" + (surface.DetachedWindow != null) + ", disposed=" + surface.Disposed
                      + ", dirty=" + surface.Dirty + ", guarded=" + editorDrafts.Contains(surface.Guard) + "]");
                // Reopening from the record must return the retained surface with the kept text
                // still at its end.
                OpenFavoriteContentEditor(history.Items.Single(x => x.Id == item.Id));
                check(ReferenceEquals(favoriteContentDrafts[item.Id], surface) && edit.Text.EndsWith("保留草稿"),
                      "再次进入恢复保留的草稿");

                // A failed explicit save-as must keep both the source record and the dirty draft.
                BeginEditorSaveAs(surface, false);
                // An empty save-as name must be rejected while keeping the form open and the draft
                // dirty.
                surface.SaveAsTitle.Text = "";
                check(!await SaveEditorCopy(surface) && surface.SaveAsDirty && surface.Error,
                      "另存空名称失败保留表单及草稿");
                surface.SaveAsTitle.Text = "失败重试副本";
                // Swaps the vault's private root for a path that names an ordinary file, so writes
                // below it cannot succeed; the save is expected to fail without inserting a
                // record.
                var rootField = typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic);
                var vaultRoot = (string)rootField.GetValue(vault);
                var blocked = Path.Combine(vaultRoot, "blocked-actions");
                File.WriteAllText(blocked, "block");
                var before = history.Items.Count;
                try
                {
                    rootField.SetValue(vault, blocked);
                    setPreview(false);
                    check(!await SaveEditorCopy(surface) && history.Items.Count == before && surface.Dirty,
                          "另存落盘失败不插入记录，草稿保持");
                }
                finally
                {
                    // Restores the real root, the preview flag and removes the blocking file even
                    // if the check inside throws.
                    rootField.SetValue(vault, vaultRoot);
                    setPreview(wasPreview);
                    File.Delete(blocked);
                }
                setPreview(false);
                check(await SaveEditorCopy(surface), "另存失败后可重试");
                setPreview(wasPreview);

                // Unfavorited history source exercises the non-favorite target and the later
                // conversion to a favorite while the same draft stays open.
                ClearFavoriteContentDrafts();
                var source = new Clip { Text = "历史原文", Source = "合成历史" };
                history.Items.Add(source);
                var sourceBytes = Codec.Encode(source);
                filter = "全部";
                Refresh();
                HistoryList.SelectedItem = source;
                surface = OpenOutputContent(new[] { source }, false, null);
                // History records must not offer overwriting the source: either the save button is
                // collapsed or the editor is in its own window.
                check(FavoriteContentSave.Visibility == Visibility.Collapsed
                      || surface.DetachedWindow != null, "历史编辑不提供覆盖原记录");
                surface.Editor.Text = "历史输出草稿";
                BeginEditorSaveAs(surface, false);
                surface.SaveAsTitle.Text = "历史另存";
                setPreview(false);
                check(await SaveEditorCopy(surface), "历史可在编辑器中另存");
                setPreview(wasPreview);
                check(Codec.Encode(source).SequenceEqual(sourceBytes) && !surface.Dirty
                      && surface.SavedOutput.Alias == "历史另存",
                      "历史另存保留原记录并确认当前草稿已保存为副本");
                ShowFavoriteContentWindow(surface);
                // Marking the record favorite while its draft is open and reopening it must
                // upgrade the same surface in place, showing the save button at once.
                source.Favorite = true;
                OpenFavoriteContentEditor(source);
                check(VisualElements(surface.DetachedWindow).OfType<Button>().Any(x =>
                          x.IsVisible && (Equals(x.Content, "保存修改")
                                          || Equals(AutomationProperties.GetName(x), "保存当前收藏修改"))),
                      "历史转收藏后独立窗口立即显示保存修改");
                check(ReferenceEquals(favoriteContentDrafts[source.Id], surface) && outputContentDrafts.Count == 0
                      && surface.Editor.Text == "历史输出草稿",
                      "编辑期间收藏历史后仍复用唯一草稿");
                surface.Group.Text = "升级分组";
                setPreview(false);
                check(await SaveFavoriteContent(surface), "历史转收藏草稿可显式保存");
                setPreview(wasPreview);
                check(history.Items.Single(x => x.Id == source.Id).FavoriteGroup == "升级分组",
                      "历史转收藏后的分组与正文同事务保存");

                ClearFavoriteContentDrafts();
                setPreview(false);
                // Creates a code snippet directly; its language and group are then changed in the
                // draft only.
                var snippet = await SaveCodeSnippet(null, null, "片段原名", "片段组", "C#", "var x = 1;\n");
                setPreview(wasPreview);
                Refresh();
                HistoryList.SelectedItem = snippet;
                OpenFavoriteContentEditor(snippet);
                surface = favoriteContentDrafts[snippet.Id];
                surface.SnippetLanguage.SelectedItem = "Markdown";
                surface.Group.Text = "片段新组";
                surface.Editor.Text = "# 代码说明\n\n正文";
                // Captured after the draft edits, so it reflects the stored snippet and proves the
                // save-as below does not alter it.
                var snippetBytes = Codec.Encode(snippet);
                var outputDraft = OpenOutputContent(new[] { snippet }, false, null);
                check(ReferenceEquals(outputDraft, surface)
                      && (surface.SnippetLanguage.SelectedItem as string) == "Markdown"
                      && surface.Group.Text == "片段新组",
                      "代码片段所有入口保留同一语言、分组和正文草稿");
                BeginEditorSaveAs(surface, false);
                surface.SaveAsTitle.Text = "片段收藏副本";
                setPreview(false);
                check(await SaveEditorCopy(surface), "代码片段草稿可另存普通收藏");
                setPreview(wasPreview);
                check(Codec.Encode(snippet).SequenceEqual(snippetBytes) && surface.Dirty,
                      "片段另存不改原代码或语言分组");
                setPreview(false);
                check(await SaveFavoriteContent(surface), "片段显式保存原记录");
                setPreview(wasPreview);
                snippet = history.Items.Single(x => x.Id == snippet.Id);
                check(snippet.SnippetLanguage == "Markdown" && snippet.FavoriteGroup == "片段新组"
                      && surface.Status == "已保存到代码片段", "片段保存语言分组并明确状态");
                surface.Editor.AppendText("\n锁定前草稿");
                BeginEditorSaveAs(surface, false);
                // With locked set, clearing drafts is expected to wipe the editor text, the
                // save-as fields and the close-guard registrations; the flag is reset immediately
                // after.
                locked = true;
                ClearFavoriteContentDrafts();
                locked = false;
                check(surface.Editor.Text == "" && surface.SaveAsTitle.Text == ""
                      && surface.SaveAsGroup.Text == "" && editorDrafts.Count == 0,
                      "锁定清理正文与另存表单及草稿保护引用");

                filter = "收藏";
                Refresh();
                HistoryList.SelectedItem = snippet;
                OpenFavoriteContentEditor(snippet);
                surface = favoriteContentDrafts[snippet.Id];
                EmbedFavoriteContent(surface);
                surface.Markdown.SelectMode("双栏");
                await settle();
                ShowFavoriteContentWindow(surface);
                await settle();
                CaptureUnifiedEditorWindow(surface.DetachedWindow,
                                           Path.ChangeExtension(previewPath, "window.png"));
                // Shrinks the detached window and requires every visible named button to lie
                // inside the content bounds, allowing 1 px for rounding.
                surface.DetachedWindow.Width = 620; surface.DetachedWindow.Height = 460;
                await settle();
                var editorContent = (FrameworkElement)surface.DetachedWindow.Content;
                check(VisualElements(surface.DetachedWindow).OfType<Button>().Where(x => x.IsVisible
                        && AutomationProperties.GetName(x) != "").All(x =>
                      { var p = x.TranslatePoint(new Point(), editorContent);
                        return p.X >= 0 && p.Y >= 0 && p.X + x.ActualWidth <= editorContent.ActualWidth + 1
                               && p.Y + x.ActualHeight <= editorContent.ActualHeight + 1; }),
                      "最小窗口统一操作完整可见");
                CaptureUnifiedEditorWindow(surface.DetachedWindow,
                                           Path.ChangeExtension(previewPath, "narrow.png"));
                BeginEditorSaveAs(surface, false);
                await settle();
                // Even at the small size the save-as fields must be visible and the Markdown area
                // at least 100 units tall.
                check(surface.SaveAsTitle.IsVisible && surface.SaveAsGroup.IsVisible
                      && surface.SaveAsPanel.ActualHeight > 0 && surface.Markdown.ActualHeight >= 100,
                      "最小窗口另存表单和正文仍可用");
                CaptureUnifiedEditorWindow(surface.DetachedWindow,
                                           Path.ChangeExtension(previewPath, "saveas.png"));
                // Cancels the save-as form so the surface is left embedded without a pending copy
                // form.
                VisualElements(surface).OfType<Button>().Single(x => Equals(x.Content, "取消另存"))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

                EmbedFavoriteContent(surface);
                await settle();
                // Resumes if paused, then appends a PASS count and a scope line before writing the
                // report.
                if (paused) Pause_Click(null, null);
                checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines");
                checks.Add("Scope: synthetic WPF events and isolated vault; no real history, clipboard listener, native mouse or external paste.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception ex)
            {
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex }));
                // quitting is set before Close, and exit code 1 marks the failed run.
                quitting = true; Close(); Application.Current.Shutdown(1); return false;
            }
            finally
            {
                // Runs on success and failure alike, so the preview field always ends at the value
                // it had on entry.
                setPreview(wasPreview);
            }
        }
    }
}
