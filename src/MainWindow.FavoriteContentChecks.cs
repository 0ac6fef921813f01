/*
 * Runs a scripted self-check of the favorite text editor in the main window, and also holds the
 * favorites list's selection tools, drop cue and drag acceptance rule. The check fills history
 * with synthetic clips and drives selection, reading modes, editing, saving, pinning and the
 * unsaved-draft prompt through the window's own handlers, recording a PASS line per step. The
 * first failed step throws, so the outer catch writes the log and shuts the application down. The
 * code shares window state throughout: filter, history, queue, favoriteContentDrafts,
 * activeFavoriteContent and the private preview flag, which is flipped around vault saves and
 * restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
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
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using forms = System.Windows.Forms;
using wpfCursors = System.Windows.Input.Cursors;

namespace BelvoFen;
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when every step passes. On the first failure it writes the partial log
    /// (when previewPath is set), closes the window, shuts down with exit code 1 and returns false.
    /// </summary>
    async Task<bool> RunFavoriteContentProbe()
    {
        // Collects "PASS name" lines in order; when previewPath is set they become the checks file
        // written at the end or in the catch.
        var checks = new List<string>();
        // Records the result and throws on failure, so later steps never run against a broken
        // state; the exception is caught by the outer catch.
        Action<bool, string> check = (ok, name) =>
        {
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            if (!ok) throw new InvalidOperationException(name);
        };
        // Lays out, waits 120 ms so queued dispatcher work can run, then lays out again, so
        // visibility and ActualWidth reads reflect the last change.
        Func<Task> settle = async () =>
        {
            UpdateLayout();
            await Task.Delay(120);
            UpdateLayout();
        };
        // Captured once so every finally block and the outer finally can put the private flag
        // back, even when a check throws mid-save.
        var wasPreview = preview;
        // Writes the private field by reflection; the null-conditional makes this a no-op if no
        // such field exists. Steps that must reach the vault on disk clear it only around the save
        // call.
        Action<bool> setPreview = value => typeof(MainWindow)
            .GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(this, value);
        try
        {
            // Resets history, queue and drafts so later counts start from zero, e.g. the Markdown
            // step expects favoriteContentDrafts.Count == 0.
            history.Items.Clear();
            queue.Clear();
            ClearFavoriteContentDrafts();
            // Carries slot, use count, Html and Rtf so the post-save check can prove metadata is
            // kept while stale rich formats are dropped.
            var a = new Clip
            {
                Text = "# 灵感 A\n\n保留原文和格式。",
                Alias = "灵感 A",
                Favorite = true,
                FavoriteGroup = "验收",
                FavoriteSlot = 2,
                UseCount = 3,
                Html = "<p>旧 A</p>",
                Rtf = "旧 A RTF",
                Source = "合成收藏",
                Created = DateTime.UtcNow.AddMinutes(-3)
            };
            var b = new Clip
            {
                Text = "灵感 B\n\n第二条正文。",
                Alias = "灵感 B",
                Favorite = true,
                FavoriteGroup = "验收",
                Source = "合成收藏",
                Created = DateTime.UtcNow.AddMinutes(-2)
            };
            var snippet = new Clip
            {
                Text = "var answer = 42;",
                Alias = "代码片段",
                Favorite = true,
                FavoriteGroup = "代码",
                IsCodeSnippet = true,
                SnippetLanguage = "C#",
                Source = "合成收藏",
                Created = DateTime.UtcNow.AddMinutes(-1)
            };
            // The image and file clips exist only for the final checks that non-text favorites get
            // neither tools nor editor host.
            var image = new Clip
            {
                Text = "合成图片",
                Alias = "图片",
                Favorite = true,
                FavoriteGroup = "验收",
                Png = ImageWorkflowChecks.QrFixture(),
                Kind = "图片",
                Source = "合成收藏"
            };
            var file = new Clip
            {
                Text = @"C:\synthetic\notes.txt",
                Alias = "文件",
                Favorite = true,
                FavoriteGroup = "验收",
                Files = [@"C:\synthetic\notes.txt"],
                Kind = "文件",
                Source = "合成收藏"
            };
            history.Items.AddRange([a, b, snippet, image, file]);
            // "收藏" is the favorites view; the group filter is cleared so every synthetic favorite
            // is listed.
            filter = "收藏";
            favoriteGroupFilter = null;
            previewOpen = true;
            // The pin handler is called only when the preview is not already pinned.
            if (!previewPinned) PinPreview_Click(null, null);
            Refresh();
            await settle();
            HistoryList.SelectedItem = a;
            UpdateFavoriteContent();
            await settle();
            // Selecting a favorite alone shows the tool row but not the editor host; editing
            // starts only from the edit button.
            check(FavoriteContentTools.Visibility == Visibility.Visible && FavoriteContentHost.Visibility == Visibility.Collapsed,
                "Favorite content is read-only until the edit entry is used");
            check(FavoriteContentEdit.IsVisible, "Favorite content edit entry is visible");
            ReadingMarkdownButton.IsChecked = true;
            await settle();
            // The Markdown reading view must not create a draft, hence the zero draft count.
            check(ReadingMarkdownHost.Visibility == Visibility.Visible && readingMarkdownPreview != null &&
                FavoriteReadingBody.Visibility == Visibility.Collapsed && favoriteContentDrafts.Count == 0,
                "Markdown reading stays read-only without creating an editor draft");
            ReadingOriginalButton.IsChecked = true;
            await settle();
            check(ReadingMarkdownHost.Visibility == Visibility.Collapsed &&
                FavoriteReadingBody.Visibility == Visibility.Visible,
                "Original-content radio restores the existing reading view");
            // Raising Click runs the edit handler, after which activeFavoriteContent is read
            // straight away as the new surface.
            FavoriteContentEdit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var surface = activeFavoriteContent;
            check(surface != null && !surface.Editor.IsReadOnly && surface.Guard != null &&
                FavoriteReadingBody.Visibility == Visibility.Collapsed,
                "Editing creates a guarded draft surface");
            var originalText = a.Text;
            var originalAlias = a.Alias;
            surface.Title.Text = "灵感 A 已改名";
            surface.Editor.Text = "# 灵感 A 已修改\n\n草稿正文";
            // Edits live on the surface until saved; the history record keeps its text and alias.
            check(a.Text == originalText && a.Alias == originalAlias, "Draft changes do not mutate the original history record before save");

            // Selecting B and then A again must bring back A's surface with its edited text, since
            // drafts are kept per clip.
            HistoryList.SelectedItem = b;
            UpdateFavoriteContent();
            await settle();
            HistoryList.SelectedItem = a;
            UpdateFavoriteContent();
            await settle();
            check(activeFavoriteContent != null && activeFavoriteContent.Editor.Text == "# 灵感 A 已修改\n\n草稿正文",
                "Switching B and returning preserves the A draft");
            // "全部" is the ordinary history view: the reading actions show, the save button is
            // hidden, and A's surface stays dirty.
            filter = "全部";
            Refresh();
            await settle();
            check(FavoriteContentTools.Visibility == Visibility.Visible && ReadingTextEligible && !InlineTextEditing &&
                FavoriteContentSave.Visibility == Visibility.Collapsed && surface.Dirty,
                "Ordinary history uses reading actions while retaining the favorite draft");
            filter = "收藏";
            Refresh();
            HistoryList.SelectedItem = a;
            UpdateFavoriteContent();
            await settle();
            // Hiding and showing the window must not drop the active draft.
            Hide();
            Show();
            UpdateFavoriteContent();
            await settle();
            check(activeFavoriteContent != null && activeFavoriteContent.Editor.Text.Contains("草稿正文"), "Hide and show preserve the active favorite draft");
            // BeginChange/EndChange make the select-all replacement one undo unit, so a single
            // Undo after three mode switches must restore markdownText exactly.
            surface.Markdown.SelectMode("预览");
            var markdownText = surface.Editor.Text;
            surface.Editor.BeginChange();
            surface.Editor.SelectAll();
            surface.Editor.SelectedText = "undo probe";
            surface.Editor.EndChange();
            surface.Markdown.SelectMode("双栏");
            surface.Markdown.SelectMode("源码");
            surface.Editor.Undo();
            check(surface.Editor.Text == markdownText, "Markdown mode changes preserve source text and undo history");

            surface.Editor.Text = "";
            // An empty body is refused; the save returns false and the draft stays dirty.
            check(!await SaveFavoriteContent(surface) && surface.Dirty, "Empty favorite content cannot be saved and the draft remains");
            surface.Title.Text = "灵感 A 已改名";
            surface.Editor.Text = markdownText;
            // The queue snapshot is taken before saving, to prove the saved edit does not rewrite
            // existing queue entries.
            queue.Add(a);
            var queueText = queue.Items.Cast<Clip>().First().Text;
            var queueAlias = queue.Items.Cast<Clip>().First().Alias;
            try
            {
                setPreview(false);
                check(await SaveFavoriteContent(surface), "Favorite content save succeeds through the real encrypted vault");
            }
            finally
            {
                setPreview(wasPreview);
            }
            // The record is looked up again by Id rather than reusing a; Single also fails the run
            // if the id is missing or duplicated.
            var saved = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
            check(saved.Id == a.Id && saved.Created == a.Created && saved.Favorite &&
                saved.FavoriteGroup == "验收" && saved.FavoriteSlot == 2 && saved.UseCount == 3 &&
                saved.Html == null && saved.Rtf == null,
                "Save preserves identity, favorite metadata and clears stale rich formats");
            check(queue.Items.Cast<Clip>().First().Text == queueText && queue.Items.Cast<Clip>().First().Alias == queueAlias,
                "Existing queue entries retain their old body and title snapshot");
            // Reloads from the vault and reads its private root by reflection to confirm
            // "<Id>.clip" exists on disk.
            var loaded = vault.Load(preferences, out _).Single(x => x.Id == saved.Id);
            check(loaded.Alias == saved.Alias && loaded.Text == saved.Text &&
                File.Exists(Path.Combine((string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vault), saved.Id + ".clip")),
                "Saved favorite name and body survive encrypted reload");
            var vaultRoot = (string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vault);
            var clipPath = Path.Combine(vaultRoot, saved.Id + ".clip");
            // The current encrypted bytes are kept to prove a failed save leaves the file
            // untouched.
            var originalBytes = File.ReadAllBytes(clipPath);
            surface.Editor.Text = "磁盘冲突草稿";
            // A directory at "<Id>.clip.tmp" blocks the temp file the save writes, forcing a
            // failure; the finally removes it so the next retry can succeed.
            var blockedTemp = clipPath + ".tmp";
            Directory.CreateDirectory(blockedTemp);
            try
            {
                setPreview(false);
                check(!await SaveFavoriteContent(surface) && surface.Dirty && surface.Error,
                    "Atomic temp-path conflict reports save failure and retains the draft");
                check(originalBytes.SequenceEqual(File.ReadAllBytes(clipPath)),
                    "Failed save leaves the existing encrypted clip unchanged");
            }
            finally
            {
                setPreview(wasPreview);
                if (Directory.Exists(blockedTemp)) Directory.Delete(blockedTemp);
            }
            try
            {
                setPreview(false);
                check(await SaveFavoriteContent(surface), "Removing the atomic conflict allows a retry to save");
            }
            finally
            {
                setPreview(wasPreview);
            }
            // Changing the history record behind the editor makes the surface's baseline stale;
            // the save must refuse and keep the editor text.
            surface.Editor.Text = "外部冲突草稿";
            var external = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
            external.Text = "外部更新";
            check(!await SaveFavoriteContent(surface) && surface.Editor.Text == "外部冲突草稿",
                "Stale editor cannot overwrite an external update");
            // Resets the record to the surface baseline so the later saves are not treated as
            // conflicts again.
            external.Text = surface.BaselineText;
            surface.Editor.Text = "输出但不保存";
            // With a changed body the output is a new clip carrying the editor text, while the
            // saved record stays as it was; the Undo afterwards removes that text.
            var output = FavoriteContentOutput(saved);
            check(!ReferenceEquals(output, saved) && output.Text == "输出但不保存" && saved.Text != output.Text,
                "Favorite output uses current source without auto-saving");
            surface.Editor.Undo();

            HistoryList.SelectedItem = b;
            UpdateFavoriteContent();
            // Called directly with null sender and args; only the handler's effect on
            // activeFavoriteContent is used.
            BeginFavoriteContentEdit(null, null);
            var renameSurface = activeFavoriteContent;
            // Rich formats set just before the rename let the next checks show that a title-only
            // change keeps them, both in output and on save.
            b.Html = "<strong>原始格式</strong>";
            b.Rtf = "原始 RTF";
            var originalKind = b.Kind;
            renameSurface.Title.Text = "灵感 B 新名称";
            // Body unchanged, so output is the same instance, rich formats included.
            var unchangedOutput = FavoriteContentOutput(b);
            check(ReferenceEquals(unchangedOutput, b) && unchangedOutput.Html == "<strong>原始格式</strong>",
                "Unchanged favorite source keeps its original rich formats during output");
            try
            {
                setPreview(false);
                check(await SaveFavoriteContent(renameSurface), "Name-only favorite edit saves successfully");
            }
            finally
            {
                setPreview(wasPreview);
            }
            var savedNameOnly = history.Items.Cast<Clip>().Single(x => x.Id == b.Id);
            check(savedNameOnly.Html == "<strong>原始格式</strong>" && savedNameOnly.Rtf == "原始 RTF" && savedNameOnly.Kind == originalKind,
                "Name-only save preserves original rich formats and kind");
            // With an empty editor, output must yield no record; a null result and an
            // ArgumentException are both accepted.
            renameSurface.Editor.Text = "";
            Clip? none = null;
            try { none = FavoriteContentOutput(savedNameOnly); }
            catch (ArgumentException) { }
            check(none is null, "Empty favorite editor content does not produce an output record");

            // Drops B's surface so the next selection of A gets its own active surface.
            ForgetFavoriteContent(renameSurface);
            saved = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
            HistoryList.SelectedItem = saved;
            UpdateFavoriteContent();
            surface = activeFavoriteContent;
            surface.Editor.Text = "按钮保存路径";
            // Goes through the real save button; settle lets the click's work finish before
            // history is read.
            FavoriteContentSave.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await settle();
            check(history.Items.Cast<Clip>().Single(x => x.Id == saved.Id).Text == "按钮保存路径", "Save button commits the current favorite editor");

            saved = history.Items.Cast<Clip>().Single(x => x.Id == saved.Id);
            // A temporary favorite must stay in memory after a save: still flagged Temporary, and
            // no "<Id>.clip" file in the vault root.
            var temporary = new Clip
            {
                Text = "临时收藏正文",
                Alias = "临时收藏",
                Favorite = true,
                FavoriteGroup = "验收",
                Temporary = true,
                Source = "合成收藏"
            };
            history.Items.Add(temporary);
            Refresh();
            HistoryList.SelectedItem = temporary;
            UpdateFavoriteContent();
            BeginFavoriteContentEdit(null, null);
            var temporarySurface = activeFavoriteContent;
            temporarySurface.Editor.Text = "临时收藏已编辑";
            try
            {
                setPreview(false);
                check(await SaveFavoriteContent(temporarySurface) &&
                    history.Items.Cast<Clip>().Single(x => x.Id == temporary.Id).Temporary &&
                    !File.Exists(Path.Combine(vaultRoot, temporary.Id + ".clip")),
                    "Temporary favorite remains memory-only after a real save attempt");
            }
            finally
            {
                setPreview(wasPreview);
            }

            HistoryList.SelectedItem = snippet;
            UpdateFavoriteContent();
            BeginFavoriteContentEdit(null, null);
            var codeSurface = activeFavoriteContent;
            codeSurface.Editor.Text = "var answer = 43;";
            var codeLanguage = snippet.SnippetLanguage;
            var codeGroup = snippet.FavoriteGroup;
            // The snippet save must keep SnippetLanguage and FavoriteGroup as they were before the
            // save.
            check(await SaveFavoriteContent(codeSurface) &&
                history.Items.Cast<Clip>().Single(x => x.Id == snippet.Id).SnippetLanguage == codeLanguage &&
                history.Items.Cast<Clip>().Single(x => x.Id == snippet.Id).FavoriteGroup == codeGroup,
                "Code snippet save preserves language and group metadata");

            // The surface is dirty in both title and body before pinning; the check expects the
            // body in the same-id note and the title reloaded from the vault.
            codeSurface.Title.Text = "已固定的代码";
            codeSurface.Editor.Text = "var answer = 44;";
            try
            {
                setPreview(false);
                await PinFavoriteContent();
            }
            finally
            {
                setPreview(wasPreview);
            }
            await settle();
            check(textNotes.ContainsKey(snippet.Id) && textNotes[snippet.Id].Plain.Text == "var answer = 44;" &&
                vault.Load(preferences, out _).Single(x => x.Id == snippet.Id).Alias == "已固定的代码",
                "Pin favorite persists the dirty draft before opening the same-id note");
            // Closes the note so the failed-pin step can check that no note with that id opens.
            CloseTextNotes();

            saved = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
            HistoryList.SelectedItem = saved;
            UpdateFavoriteContent();
            BeginFavoriteContentEdit(null, null);
            surface = activeFavoriteContent;
            surface.Editor.Text = "固定失败草稿";
            // Blocks the temp path again so the save inside pinning fails; the draft must remain
            // dirty and no note may open.
            blockedTemp = Path.Combine(vaultRoot, saved.Id + ".clip.tmp");
            Directory.CreateDirectory(blockedTemp);
            try
            {
                setPreview(false);
                CloseTextNotes();
                await PinFavoriteContent();
                check(!textNotes.ContainsKey(saved.Id) && surface.Dirty,
                    "Failed pin keeps the draft and does not open a note");
            }
            finally
            {
                setPreview(wasPreview);
                if (Directory.Exists(blockedTemp)) Directory.Delete(blockedTemp);
            }
            // Puts the saved body back so the prompt steps begin from a known text.
            surface.Editor.Text = saved.Text;

            // Queues, at Loaded priority, a click on the named button in the visible owned window
            // titled "未保存的编辑内容", then awaits the prompt. The click is queued before the prompt
            // opens and runs while it waits. The result is false for "继续编辑" and true for save or
            // discard.
            Func<string, Task<bool>> drivePrompt = async content =>
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    VisualElements(OwnedWindows.Cast<Window>().Single(x => x.IsVisible && x.Title == "未保存的编辑内容"))
                        .OfType<Button>().Single(x => Equals(x.Content, content)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
                return await ConfirmEditorDraft(surface.Guard);
            };
            surface.Editor.Text = "继续编辑草稿";
            check(!await drivePrompt("继续编辑") && surface.Dirty, "Continue editing cancels close and keeps the favorite draft");
            surface.Editor.Text = "退出保护草稿";
            // The same queued "继续编辑" click answers the prompt raised by the exit preflight, which
            // must then return false and leave the draft dirty.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                VisualElements(OwnedWindows.Cast<Window>().Single(x => x.IsVisible && x.Title == "未保存的编辑内容"))
                    .OfType<Button>().Single(x => Equals(x.Content, "继续编辑")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
            check(!await PrepareEditorDraftsForExit() && surface.Dirty, "Exit preflight protects a favorite draft without closing it");
            try
            {
                setPreview(false);
                surface.Editor.Text = "保存后关闭草稿";
                check(await drivePrompt("保存后关闭") && !surface.Dirty, "Save-after-close prompt persists and clears the draft");
            }
            finally
            {
                setPreview(wasPreview);
            }
            surface.Editor.Text = "放弃草稿";
            // The stored body before discarding; after "放弃更改" it must be unchanged.
            var beforeDiscard = history.Items.Cast<Clip>().Single(x => x.Id == a.Id).Text;
            check(await drivePrompt("放弃更改") && history.Items.Cast<Clip>().Single(x => x.Id == a.Id).Text == beforeDiscard,
                "Discard prompt leaves the saved favorite body unchanged");
            ForgetFavoriteContent(surface);

            saved = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
            HistoryList.SelectedItem = saved;
            UpdateFavoriteContent();
            BeginFavoriteContentEdit(null, null);
            surface = activeFavoriteContent;
            await settle();
            // The insertion at the end of the text forms one undo unit; closing and re-pinning the
            // preview must keep both the text and CanUndo.
            surface.Editor.BeginChange();
            surface.Editor.CaretIndex = surface.Editor.Text.Length;
            surface.Editor.SelectedText = " · 收起恢复";
            surface.Editor.EndChange();
            check(surface.Editor.CanUndo, "A text insertion creates an undo unit before preview changes");
            var undoBeforeCollapse = surface.Editor.Text;
            ClosePreview_Click(null, null);
            PinPreview_Click(null, null);
            await settle();
            UpdateFavoriteContent();
            check(activeFavoriteContent != null && activeFavoriteContent.Editor.Text == undoBeforeCollapse &&
                activeFavoriteContent.Editor.CanUndo,
                "Closing and reopening the preview retains the draft and its undo stack");

            HistoryList.SelectedItem = image;
            UpdateFavoriteContent();
            check(FavoriteContentTools.Visibility == Visibility.Collapsed && FavoriteContentHost.Visibility == Visibility.Collapsed,
                "Image favorites remain outside the text editor");
            HistoryList.SelectedItem = file;
            UpdateFavoriteContent();
            check(FavoriteContentTools.Visibility == Visibility.Collapsed && FavoriteContentHost.Visibility == Visibility.Collapsed,
                "File favorites remain outside the text editor");

            // Taken before cleanup because clearing empties the dictionary; each surface must end
            // disposed and emptied, with its guard gone from editorDrafts.
            var allSurfaces = favoriteContentDrafts.Values.ToArray();
            ClearFavoriteContentDrafts();
            check(favoriteContentDrafts.Count == 0 && FavoriteContentHost.Child == null && FavoriteContentTools.Visibility == Visibility.Collapsed &&
                allSurfaces.All(x => x.Disposed && x.Editor.Text.Length == 0 && x.Title.Text.Length == 0 &&
                    (x.Guard == null || !editorDrafts.Contains(x.Guard))),
                "Draft cleanup removes guards and clears retained editor content");

            // The preview mode only shapes the final screenshot: "small" narrows the window,
            // "markdown" loads sample content in two-pane mode.
            if (previewMode.Contains("small"))
            {
                Width = 760;
                await settle();
            }
            if (previewMode.Contains("markdown"))
            {
                saved = history.Items.Cast<Clip>().Single(x => x.Id == a.Id);
                HistoryList.SelectedItem = saved;
                UpdateFavoriteContent();
                BeginFavoriteContentEdit(null, null);
                activeFavoriteContent.Title.Text = "项目灵感";
                activeFavoriteContent.Editor.Text =
                    "# 项目灵感" + "\n" + "\n" +
                    "把零散的想法整理成可以复用的收藏。" + "\n" + "\n" +
                    "## 下一步" + "\n" + "\n" +
                    "- 修改名称与正文" + "\n" +
                    "- 保留草稿，随时切换" + "\n" +
                    "- 保存后固定为便签" + "\n" + "\n" +
                    "> Ctrl+S 保存 · Ctrl+Enter 粘贴源码" + "\n" + "\n" +
                    "**Markdown 预览**会随正文更新。";
                activeFavoriteContent.Markdown.SelectMode("双栏");
                await settle();
            }
            if (!string.IsNullOrWhiteSpace(previewPath))
            {
                // The PASS count is computed before the scope line is added, so that line is not
                // counted.
                checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines; Scope excluded from the count.");
                checks.Add("Scope: synthetic WPF favorite editor probe; no clipboard listener, hotkey, system copy, or private history access.");
                // ChangeExtension replaces the last extension, e.g. "shot.png" becomes
                // "shot.checks.txt".
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                UpdateLayout();
                var root = (FrameworkElement)Content;
                // Rounds size up to whole pixels and uses at least 1, e.g. 759.4 × 0 becomes 760 ×
                // 1, so an unlaid-out root still gives a valid 96-DPI bitmap.
                var rendered = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(root.ActualWidth)), Math.Max(1, (int)Math.Ceiling(root.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
                rendered.Render(root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rendered));
                using var stream = File.Create(previewPath);
                encoder.Save(stream);
            }
            return true;
        }
        catch (Exception exception)
        {
            // On failure the log ends with the exception text in place of the PASS count.
            if (!string.IsNullOrWhiteSpace(previewPath))
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(["FAIL " + exception, "Scope: synthetic WPF favorite editor probe."]));
            // Sets quitting before Close, then ends the application with exit code 1.
            quitting = true;
            Close();
            Application.Current.Shutdown(1);
            return false;
        }
        finally
        {
            // Restores the preview flag on every path, including a return from the catch.
            setPreview(wasPreview);
        }
    }

    /// <summary>
    /// The batch-group button appears only in the favorites view with more than one item selected,
    /// and is disabled while a group or snippet write is pending; the drag hint tooltip shows only
    /// in that view.
    /// </summary>
    void UpdateFavoriteSelectionTools()
    {
        FavoriteBatchGroupButton.Visibility = filter == "收藏" && HistoryList.SelectedItems.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        FavoriteBatchGroupButton.IsEnabled = !groupWritePending && !snippetWriting;
        HistoryList.ToolTip = filter == "收藏"
            ? "拖动条目调整顺序，拖到分组标题移入组末；Ctrl / Shift 多选后可批量拖动或调整分组。向其他软件复制请使用“拖出内容”。"
            : null;
    }
    // The one insertion line or header outline shown while a favourite or group drag is over the list.
    FavoriteDropCue favoriteDropCue;
    /// <summary>
    /// Does nothing when no cue is shown; otherwise removes it from its element's adorner layer, if
    /// that layer still exists, and forgets it.
    /// </summary>
    void ClearFavoriteDropCue()
    {
        if (favoriteDropCue == null)
        {
            return;
        }
        AdornerLayer.GetAdornerLayer(favoriteDropCue.AdornedElement)?.Remove(favoriteDropCue);
        favoriteDropCue = null;
    }
    /// <summary>
    /// Clears any previous cue first, so at most one is shown. If the target element has no adorner
    /// layer, no cue is drawn and the field stays null.
    /// </summary>
    void ShowFavoriteDropCue(FavoriteDropTarget target)
    {
        ClearFavoriteDropCue();
        var layer = AdornerLayer.GetAdornerLayer(target.Element);
        if (layer == null)
        {
            return;
        }
        favoriteDropCue = new FavoriteDropCue(target.Element, target.Header, target.After, (Brush)FindResource("ListFocus"));
        layer.Add(favoriteDropCue);
    }
    /// <summary>
    /// A drop is accepted only in the favorites view with no lock, exit, send, group write or
    /// snippet write in progress. The data must carry FavoriteDragFormat with a string equal to the
    /// current drag token, which turns away data from other sources or from another drag. Every
    /// dragged id must still be a favorite in history; if one was removed or unfavorited, the whole
    /// drop is refused.
    /// </summary>
    internal bool CanDropFavorites(IDataObject data)
    {
        return filter == "收藏" && !locked && !exiting && !sending && !groupWritePending && !snippetWriting &&
            favoriteDragToken != null && favoriteDraggingIds != null &&
            data.GetDataPresent(FavoriteDragFormat, false) && data.GetData(FavoriteDragFormat, false) as string == favoriteDragToken &&
            favoriteDraggingIds.All(id => history.Items.Any(x => x.Id == id && x.Favorite));
    }
}
