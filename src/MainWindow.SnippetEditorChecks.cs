/*
 * Runs a scripted self-check of the unified code snippet editor against synthetic clips and an
 * isolated vault, driving real WPF windows, buttons, menus and dialogs the same way a user would.
 * Every step records a PASS or FAIL line, and the first failure throws, so later steps can rely on
 * all earlier state. Saves are made with the private preview field cleared and then restored;
 * pastes made while it is restored are expected to fail. When previewPath is set, the run also
 * writes screenshots and a checks.txt report beside that path. On any failure the report gets a
 * FAIL line and the application shuts down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace BelvoFen
{
    public partial class MainWindow
    {
        // 代码片段统一编辑器的自检：只使用合成数据，覆盖新建、编辑、保存、冲突、关闭保护和锁屏清理。
        async Task<bool> RunSnippetContentProbe()
        {
            // Holds the report lines in order. check appends "PASS name" or "FAIL name", and on
            // failure throws with the same name, so the catch below records the exception and no
            // further step runs.
            List<string> checks = new List<string>();
            Action<bool, string> check = (ok, name) => {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Lays out, yields 120 ms so dispatcher work queued by the previous step can run, then
            // lays out again, so the ActualWidth/ActualHeight and host children checked next are
            // current.
            Func<Task> settle = async () => {
                UpdateLayout();
                await Task.Delay(120);
                UpdateLayout();
            };
            // Finds a button by its automation name. Single throws when none or several match, and
            // that ends the run through the catch like a failed check.
            Func<Window, string, Button> button = (w, name) =>
                VisualElements(w).OfType<Button>().Single(x => AutomationProperties.GetName(x) == name);
            // Captured before anything changes, so every setPreview(wasPreview) and the outer
            // finally put back the caller's value.
            bool wasPreview = preview;
            // Writes the private instance field named "preview" through reflection. The field is
            // looked up by that name on every call.
            Action<bool> setPreview = value =>
                typeof(MainWindow).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, value);
            try {
                // The inner try turns any failure into a report and shutdown. The outer finally
                // restores preview on every path, including the early return false.
                try {
                    // Resets drafts, notes, the snippet manager, history, queue and filters, so
                    // the counts checked later (one draft, one guard) start from zero.
                    ClearFavoriteContentDrafts();
                    CloseTextNotes();
                    snippetManager?.Close();
                    history.Items.Clear();
                    queue.Clear();
                    filter = "全部";
                    scene = "程序员";
                    snippetProjectFilter = null;
                    // The source clip mixes CRLF and LF line endings and carries HTML, RTF and
                    // metadata, so an exact byte comparison can show whether any of it was
                    // altered.
                    Clip source = new Clip {
                        Text = "// 中文与换行\r\nvar answer = 42;\n", Alias = "来源代码", Html = "<pre>原始格式</pre>", Rtf = "原始 RTF", Source = "合成代码",
                        Created = DateTime.UtcNow.AddMinutes(-3)
                    };
                    history.Items.Add(source);
                    // Snapshot of the encoded source, compared again after the first save and at
                    // the very end to prove that creating and editing snippets never touched it.
                    byte[] sourceBytes = Codec.Encode(source);

                    setPreview(false);
                    // Creates an existing snippet with preview off, then gives it slot, pin, use
                    // count and note and saves again. The later edit checks verify that these
                    // fields survive a content save.
                    Clip original = await SaveCodeSnippet(null, null, "已存片段", "项目甲", "C#", "var original = 1;\r\n", null, null, null);
                    original.FavoriteSlot = 4;
                    original.Pinned = true;
                    original.UseCount = 7;
                    original.Note = "保留备注";
                    await vault.SaveResult(original);
                    setPreview(wasPreview);
                    Refresh();

                    // 从历史新建片段
                    HistoryList.SelectedItem = source;
                    ClosePreview_Click(null, null);
                    // Opens a new-snippet draft seeded from the history clip. The draft must start
                    // dirty, so closing it without saving triggers the guard.
                    TextEditorSurface surface = OpenNewSnippetContent(source);
                    await settle();
                    Window window = surface.DetachedWindow;
                    TextBox editor = surface.Editor;
                    EditorDraftGuard guard = surface.Guard;
                    check(surface.IsSnippet && surface.IsNewSnippet && window != null && window.Title == "新建代码片段", "从历史创建进入统一片段编辑器");
                    check(editor.Text == source.Text && surface.SnippetSourceId == source.Id && surface.Dirty, "来源正文完整保留，未保存创建受草稿保护");
                    check(surface.SnippetLanguage.Items.Cast<string>().SequenceEqual(SnippetCatalog.Languages) && surface.SnippetLanguage.SelectedItem as string == "自动识别", "语言选择保留完整列表及自动识别");
                    check(surface.Group.FontSize == 13 && surface.Title.FontSize == 20 && surface.SnippetLanguage.FontSize == 13 && editor.FontSize == 14 && TextBlock.GetLineHeight(editor) == 21 && editor.TextWrapping == TextWrapping.NoWrap, "片段保留原字段字号、等宽代码、行高和横向滚动");
                    // Opening the same source a second time must return the existing draft: the
                    // window, the single newSnippetContentDrafts entry and the single guard all
                    // stay the same.
                    OpenNewSnippetContent(source);
                    check(newSnippetContentDrafts.Count == 1 && surface.DetachedWindow == window && editorDrafts.Count == 1, "同一来源再次创建复用同一窗口和关闭保护");

                    ComboBox groupPicker = VisualElements(window).OfType<ComboBox>().Single(x => AutomationProperties.GetName(x) == "选择已有片段项目");
                    // Picking an existing project copies it into the group text box and clears the
                    // picker, so further typing is not tied to the list.
                    groupPicker.SelectedItem = "项目甲";
                    check(surface.Group.Text == "项目甲" && groupPicker.SelectedItem == null, "已有分组选择填入文本框，支持继续输入");
                    surface.Title.Text = "";
                    // With an empty title, the save must return false and leave the draft dirty,
                    // with a status about the title.
                    check(!await SaveSnippetContent(surface) && surface.Dirty && surface.Status.Contains("标题需为"), "空标题拒绝保存，保留来源与草稿");

                    // 语言切换与撤销
                    surface.Title.Text = "统一片段";
                    surface.SnippetLanguage.SelectedItem = "Markdown";
                    // BeginChange/EndChange make the append a single undo unit, so the one Undo
                    // after the language switch restores exactly source.Text.
                    surface.Editor.BeginChange();
                    surface.Editor.AppendText("// 可撤销修改");
                    surface.Editor.EndChange();
                    surface.Markdown.SelectMode("双栏");
                    string code = editor.Text;
                    // Switching from Markdown in two-pane mode to C# must keep the text and undo
                    // stack and drop back to source mode with the preview collapsed.
                    surface.SnippetLanguage.SelectedItem = "C#";
                    check(editor.Text == code && editor.CanUndo && surface.Markdown.Mode == "源码" && surface.Markdown.Preview.Visibility == Visibility.Collapsed, "切换非 Markdown 语言保留正文和撤销，回到源码");
                    editor.Undo();
                    check(editor.Text == source.Text, "语言切换后仍可撤销正文修改");
                    editor.Redo();
                    check(editor.Text == code, "语言切换后仍可重做正文修改");

                    // 双栏内嵌与本次输出切换
                    EmbedFavoriteContent(surface);
                    await settle();
                    check(InlineNewSnippetContent == surface && ReferenceEquals(FavoriteContentHost.Child, surface) && ReferenceEquals(surface.SnippetFields.Parent, surface.MetadataExtraSection), "尚未保存的新片段也可在双栏内编辑完整字段");
                    // Clicks the inline paste button while preview is restored. Paste fails with a
                    // demo-mode status, and the draft must keep its text, dirty flag and error
                    // flag.
                    FavoriteContentPaste.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await settle();
                    check(surface.Error && surface.Dirty && surface.Status.Contains("演示模式") && editor.Text == code, "内嵌新片段粘贴入口使用当前草稿并保留失败状态");
                    // Showing output content for the same source takes over the host without
                    // discarding the snippet draft. Forgetting it and revealing the snippet must
                    // bring back the same code and language.
                    TextEditorSurface outputSurface = OpenOutputContent(new[] { source }, false, null);
                    check(InlineOutputContent == outputSurface && InlineNewSnippetContent == null && ReferenceEquals(FavoriteContentHost.Child, outputSurface) && editor.Text == code, "同一来源切换到本次输出时保留片段草稿并显示正确编辑模式");
                    ForgetFavoriteContent(outputSurface);
                    RevealNewSnippetContent(surface);
                    check(InlineNewSnippetContent == surface && editor.Text == code && surface.SnippetLanguage.SelectedItem as string == "C#", "切回新片段恢复原代码和语言草稿");

                    // 保存新片段
                    ShowFavoriteContentWindow(surface);
                    window = surface.DetachedWindow;
                    surface.SnippetLanguage.SelectedItem = "TypeScript";
                    // Kept because the surface Id changes to the saved clip's Id after the first
                    // save; the old key must then be gone from newSnippetContentDrafts.
                    string oldKey = surface.Id;
                    setPreview(false);
                    button(window, "保存代码片段").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // The click starts an asynchronous save, so the loop polls Saving for at most
                    // 200 × 25 ms = 5 s before the result is checked.
                    for (int i = 0; i < 200 && surface.Saving; i++) await Task.Delay(25);
                    setPreview(wasPreview);
                    check(!surface.Saving && !surface.IsNewSnippet && !surface.Dirty && window.IsVisible && window.Title == "编辑代码片段", "保存新片段后留在同一编辑窗口并转为编辑已有片段");
                    Clip saved = history.Items.Single(x => x.Id == surface.Id);
                    check(saved.Id != source.Id && saved.SnippetLanguage == "TypeScript" && saved.FavoriteGroup == "项目甲" && saved.Text == code && saved.Alias == "统一片段", "新建保存名称、语言、分组和完整代码");
                    // After saving, the draft is re-keyed by the new clip Id in
                    // favoriteContentDrafts while keeping the same editor, guard and single
                    // editorDrafts entry.
                    check(!newSnippetContentDrafts.ContainsKey(oldKey) && favoriteContentDrafts[saved.Id] == surface && surface.Guard == guard && surface.Editor == editor && editorDrafts.Count == 1, "保存后按片段 ID 复用输入框、草稿和保护器");
                    check(Codec.Encode(source).SequenceEqual(sourceBytes), "创建片段不改变来源的正文、格式或元数据");
                    // Reloads from the vault on disk, so language, group and code are checked
                    // after an encode/decode round trip rather than only in memory.
                    check(vault.Load(preferences, out int _).Any(x => x.Id == saved.Id && x.SnippetLanguage == "TypeScript" && x.FavoriteGroup == "项目甲" && x.Text == code), "加密重载保留片段语言、分组和代码");

                    // 各入口复用同一草稿
                    surface.Group.Text = "待保存分组";
                    surface.SnippetLanguage.SelectedItem = "Markdown";
                    editor.Text = "# 共用片段草稿\n\n正文未保存。";
                    surface.Markdown.SelectMode("双栏");
                    HistoryList.SelectedItem = saved;
                    ContextMenu menu = new ContextMenu();
                    PopulateItemMenu(menu);
                    // Raises Click on the item whose header is "编辑内容…" in the menu built for the
                    // selected clip.
                    menu.Items.OfType<MenuItem>().Single(x => Equals(x.Header, "编辑内容…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    check(favoriteContentDrafts[saved.Id] == surface && surface.DetachedWindow == window && editor.Text.Contains("未保存"), "收藏或主列表右键编辑复用已有片段的未保存草稿");
                    TextNoteSurface note = ShowTextNote(saved);
                    await settle();
                    button(note.Window, "编辑文字便签").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    check(surface.DetachedWindow == window && surface.Group.Text == "待保存分组" && surface.SnippetLanguage.SelectedItem as string == "Markdown", "便签编辑复用同一片段的正文、语言和分组草稿");
                    note.Window.Close();
                    OpenSnippetManager(null, null);
                    await settle();
                    Window manager = snippetManager;
                    VisualElements(manager).OfType<ListBox>().Single(x => AutomationProperties.GetName(x) == "代码片段列表").SelectedItem = saved;
                    button(manager, "编辑代码片段").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    check(favoriteContentDrafts[saved.Id] == surface && surface.DetachedWindow == window && surface.Guard == guard, "片段库编辑复用同一窗口和草稿保护");
                    manager.Close();

                    // 容器切换保留撤销与元数据
                    editor.BeginChange();
                    editor.AppendText("\n撤销记录");
                    editor.EndChange();
                    string before = editor.Text;
                    EmbedFavoriteContent(surface);
                    await settle();
                    // Diagnostic GEOMETRY line; it does not start with "PASS " and so is left out
                    // of the final count.
                    checks.Add("GEOMETRY embedded=" + (activeFavoriteContent == surface)
                        + " host=" + ReferenceEquals(FavoriteContentHost.Child, surface)
                        + " metadata=" + ReferenceEquals(surface.SnippetFields.Parent, surface.MetadataExtraSection)
                        + " body=" + editor.ActualWidth + "x" + editor.ActualHeight
                        + " mode=" + surface.Markdown.Mode
                        + " undo=" + editor.CanUndo
                        + " draft=" + (editor.Text == before));
                    // Either two-pane mode is kept, or, when the editor is shorter than 280,
                    // source mode is accepted as the small-space fallback.
                    check(activeFavoriteContent == surface && ReferenceEquals(FavoriteContentHost.Child, surface) && ReferenceEquals(surface.SnippetFields.Parent, surface.MetadataExtraSection) && editor.Text == before && (surface.Markdown.Mode == "双栏" || surface.Markdown.Mode == "源码" && editor.ActualHeight < 280) && editor.CanUndo, "片段容器切换保留元数据和撤销，小空间明确回到源码");
                    // Enlarging the main window to 1320 × 900 gives enough room that asking for
                    // two-pane mode must now succeed.
                    Width = 1320;
                    Height = 900;
                    await settle();
                    surface.Markdown.SelectMode("双栏");
                    await settle();
                    check(surface.Markdown.Mode == "双栏", "扩大编辑空间后片段 Markdown 双栏可用");
                    editor.Undo();
                    check(!editor.Text.Contains("撤销记录"), "容器切换后代码撤销有效");
                    editor.Redo();
                    check(editor.Text == before, "容器切换后代码重做有效");

                    // 粘贴输出与固定便签
                    Clip current = history.Items.Single(x => x.Id == saved.Id);
                    // Builds the paste output from the live editor text without saving: the output
                    // matches the editor, the stored clip still differs, and the output lists the
                    // clip Id as its origin.
                    Clip pasteOutput = FavoriteContentOutput(current);
                    check(pasteOutput.Text == editor.Text && current.Text != editor.Text && pasteOutput.OriginIds.Contains(saved.Id), "粘贴输出采用当前源码且不自动保存");
                    ShowFavoriteContentWindow(surface);
                    window = surface.DetachedWindow;
                    // A failed paste must leave the window open, the draft dirty and the stored
                    // text at its pre-save version.
                    check(!await PasteFavoriteContent(surface, true) && window.IsVisible && surface.Dirty && current.Text != editor.Text, "粘贴失败保留片段窗口、草稿及保存前版本");
                    setPreview(false);
                    // Pinning saves the draft first and then opens a note keyed by the same Id, so
                    // the note text, language and group match the editor and the draft is clean.
                    await PinFavoriteDraft(surface);
                    setPreview(wasPreview);
                    saved = history.Items.Single(x => x.Id == saved.Id);
                    check(textNotes.ContainsKey(saved.Id) && textNotes[saved.Id].Plain.Text == editor.Text && saved.SnippetLanguage == "Markdown" && saved.FavoriteGroup == "待保存分组" && !surface.Dirty, "固定便签先保存当前代码、分组和语言，再打开同 ID 便签");
                    CloseTextNotes();
                    window.Close();

                    // 修改已有片段
                    HistoryList.SelectedItem = original;
                    OpenFavoriteContentEditor(original);
                    surface = favoriteContentDrafts[original.Id];
                    editor = surface.Editor;
                    editor.Text = "var changed = 2;\r\n";
                    DateTime created = original.Created;
                    // A change from elsewhere to the group, while the group field was not edited
                    // locally, is copied into the field on Refresh; the code draft stays.
                    original.FavoriteGroup = "移动分组";
                    Refresh();
                    check(surface.Group.Text == "移动分组" && editor.Text == "var changed = 2;\r\n" && surface.Dirty, "其他分组操作更新未手动修改的分组字段，保留代码草稿");
                    setPreview(false);
                    check(await SaveSnippetContent(surface), "同步分组后的代码草稿仍可保存");
                    setPreview(wasPreview);
                    original = history.Items.Single(x => x.Id == original.Id);
                    check(original.FavoriteSlot == 4 && original.Pinned && original.UseCount == 7 && original.Note == "保留备注" && original.FavoriteGroup == "移动分组", "修改片段保留标识、固定键位、置顶、使用次数和备注");
                    // Created must survive exactly; the message shows both values in round-trip
                    // "O" format so any difference is visible in the report.
                    check(original.Created == created, "创建时间精确保留: " + original.Created.ToString("O") + " / " + created.ToString("O"));

                    // 元数据冲突
                    surface.Group.Text = "本地分组";
                    surface.SnippetLanguage.SelectedItem = "TypeScript";
                    original.FavoriteGroup = "外部分组";
                    original.SnippetLanguage = "Python";
                    Refresh();
                    check(surface.Group.Text == "本地分组" && surface.SnippetLanguage.SelectedItem as string == "TypeScript", "外部元数据变化不覆盖本地语言和分组草稿");
                    check(!await SaveSnippetContent(surface) && surface.Error && surface.Dirty, "元数据同时修改时拒绝覆盖并保留草稿");
                    original.FavoriteGroup = surface.BaselineGroup;
                    original.SnippetLanguage = surface.BaselineLanguage;
                    setPreview(false);
                    check(await SaveSnippetContent(surface), "消除外部冲突后可保存当前元数据");
                    setPreview(wasPreview);
                    original = history.Items.Single(x => x.Id == original.Id);

                    // 磁盘写入失败
                    string vaultRoot = (string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vault);
                    string path = Path.Combine(vaultRoot, original.Id + ".clip");
                    byte[] fileBytes = File.ReadAllBytes(path);
                    byte[] recordBytes = Codec.Encode(original);
                    editor.Text = "保存失败仍保留的代码";
                    // A directory is placed at path + ".tmp", and the save made while it exists
                    // must fail without changing the file bytes or the in-memory clip. The finally
                    // removes it even on failure, so the retry below can succeed.
                    Directory.CreateDirectory(path + ".tmp");
                    try {
                        setPreview(false);
                        check(!await SaveSnippetContent(surface) && surface.Error && surface.Dirty && editor.Text == "保存失败仍保留的代码", "磁盘写入失败保留片段草稿与错误状态");
                        check(fileBytes.SequenceEqual(File.ReadAllBytes(path)) && recordBytes.SequenceEqual(Codec.Encode(original)), "保存失败不改写旧文件或内存片段");
                    } finally {
                        setPreview(wasPreview);
                        Directory.Delete(path + ".tmp");
                    }
                    setPreview(false);
                    check(await SaveSnippetContent(surface), "去除写入故障后可以重试保存");
                    setPreview(wasPreview);

                    // 正文冲突
                    original = history.Items.Single(x => x.Id == original.Id);
                    original.Text = "无本地修改时的外部更新";
                    setPreview(false);
                    check(await SaveSnippetContent(surface) && surface.Editor.Text == "无本地修改时的外部更新" && history.Items.Single(x => x.Id == original.Id).Text == "无本地修改时的外部更新", "无本地修改时保存读取最新正文，不写回过期内容");
                    setPreview(wasPreview);
                    original = history.Items.Single(x => x.Id == original.Id);
                    // Both sides now change the text, so the save must be refused with the local
                    // draft kept. Both are then reset to the baseline to clear the conflict.
                    editor.Text = "尚未保存的冲突草稿";
                    original.Text = "其他位置更新的正文";
                    check(!await SaveSnippetContent(surface) && editor.Text == "尚未保存的冲突草稿", "正文在其他位置变化时不覆盖来源新版本");
                    original.Text = surface.BaselineText;
                    editor.Text = surface.BaselineText;

                    // 未收藏片段
                    original.Favorite = false;
                    Refresh();
                    OpenFavoriteContentEditor(original);
                    check(activeFavoriteContent == surface && ReferenceEquals(FavoriteContentHost.Child, surface), "未标收藏的代码片段仍可在统一双栏中编辑");
                    surface.Title.Text = "未收藏片段已改名";
                    setPreview(false);
                    check(await SaveSnippetContent(surface) && !history.Items.Single(x => x.Id == original.Id).Favorite, "保存未收藏片段不擅自改变收藏状态");
                    setPreview(wasPreview);

                    // 无来源片段
                    ClearFavoriteContentDrafts();
                    ClosePreview_Click(null, null);
                    OpenSnippetEditor(null, null, null);
                    surface = newSnippetContentDrafts.Values.Single();
                    window = surface.DetachedWindow;
                    surface.Title.Text = "无来源片段";
                    editor = surface.Editor;
                    editor.Text = "SELECT 1;";
                    surface.SnippetLanguage.SelectedItem = "SQL";
                    int count = history.Items.Count;
                    // Pasting before the first save must fail with a "save first" status and must
                    // not add a clip to history.
                    check(!await PasteFavoriteContent(surface, true) && surface.Status.Contains("请先保存") && history.Items.Count == count && surface.Dirty, "空白新建片段先保存再粘贴，失败不自动建档");
                    setPreview(false);
                    check(await SaveSnippetContent(surface), "无来源片段可以从统一编辑器保存");
                    setPreview(wasPreview);
                    // After saving, paste passes the source check and fails only for the preview
                    // reason, so the status no longer asks to save first.
                    check(!await PasteFavoriteContent(surface, true) && !surface.Status.Contains("请先保存") && window.IsVisible, "保存后粘贴通过来源核验，演示失败仍保留窗口");
                    window.Close();

                    // 临时来源
                    Clip temporary = new Clip { Text = "const temporary = 1;", Alias = "临时来源", Temporary = true, Source = "合成代码" };
                    history.Items.Add(temporary);
                    Refresh();
                    HistoryList.SelectedItem = temporary;
                    surface = OpenNewSnippetContent(temporary);
                    surface.Title.Text = "临时片段";
                    surface.Group.Text = "临时分组";
                    surface.SnippetLanguage.SelectedItem = "JavaScript";
                    setPreview(false);
                    check(await SaveSnippetContent(surface), "临时来源支持完整片段字段保存");
                    setPreview(wasPreview);
                    check(history.Items.Single(x => x.Id == surface.Id).Temporary && !File.Exists(Path.Combine(vaultRoot, surface.Id + ".clip")), "临时片段保持内存属性，不写入磁盘");
                    surface.DetachedWindow.Close();

                    // 关闭保护
                    OpenSnippetEditor(null, null, null);
                    surface = newSnippetContentDrafts.Values.Single();
                    window = surface.DetachedWindow;
                    surface.SnippetLanguage.SelectedItem = "Python";
                    int promptCount = 0;
                    // Answers the unsaved-changes prompt by clicking the button whose content
                    // equals label. The prompt must be the only visible window with that title.
                    Action<string> choose = label => {
                        Window prompt = Application.Current.Windows.Cast<Window>().Single(x => x.IsVisible && x.Title == "未保存的编辑内容");
                        promptCount++;
                        VisualElements(prompt).OfType<Button>().Single(x => Equals(x.Content, label)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    };
                    // Queued at ContextIdle before Close, so it runs while Close waits on the
                    // prompt; the check right after Close relies on the prompt having been
                    // answered by then.
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => choose("继续编辑")));
                    window.Close();
                    // Changing only the language already makes the draft dirty enough to prompt.
                    // "Continue editing" must leave the window open with the guard no longer
                    // checking.
                    check(promptCount == 1 && window.IsVisible && surface.Dirty && !surface.Guard.Checking, "仅修改语言也触发关闭保护，继续编辑保留草稿");
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => choose("放弃更改")));
                    window.Close();
                    await settle();
                    // Discarding disposes the surface and hides the window; promptCount shows that
                    // exactly one more prompt appeared.
                    check(promptCount == 2 && surface.Disposed && !window.IsVisible, "放弃更改关闭统一片段编辑器且不建档");
                    OpenSnippetEditor(null, null, null);
                    surface = newSnippetContentDrafts.Values.Single();
                    window = surface.DetachedWindow;
                    surface.Title.Text = "关闭时保存的片段";
                    surface.Group.Text = "关闭验收";
                    surface.SnippetLanguage.SelectedItem = "Python";
                    surface.Editor.Text = "print('saved')";
                    setPreview(false);
                    // Save-then-close with preview off must store title, language and group before
                    // the window closes.
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => choose("保存后关闭")));
                    window.Close();
                    await settle();
                    setPreview(wasPreview);
                    check(promptCount == 3 && surface.Disposed && history.Items.Any(x => x.IsCodeSnippet && x.Alias == "关闭时保存的片段" && x.SnippetLanguage == "Python" && x.FavoriteGroup == "关闭验收"), "关闭保护可保存全部片段字段后关闭");

                    // 锁屏清理
                    HistoryList.SelectedItem = source;
                    OpenSnippetEditor(null, null, source);
                    surface = newSnippetContentDrafts.Values.Single();
                    window = surface.DetachedWindow;
                    // locked is set only around the clear, so ClearFavoriteContentDrafts runs in
                    // its lock-screen form. The next check requires all fields to be emptied, the
                    // source link dropped and all three draft maps empty.
                    locked = true;
                    ClearFavoriteContentDrafts();
                    locked = false;
                    check(!window.IsVisible && surface.Editor.Text.Length == 0 && surface.Title.Text.Length == 0 && surface.Group.Text.Length == 0 && surface.SnippetSourceId == null && newSnippetContentDrafts.Count == 0 && favoriteContentDrafts.Count == 0 && editorDrafts.Count == 0, "锁屏清理所有片段草稿、字段和保护器");
                    check(Codec.Encode(source).SequenceEqual(sourceBytes), "全部编辑、保存、冲突和关闭操作均保留最初来源数据");

                    // 截图场景
                    history.Items.Clear();
                    queue.Clear();
                    queueCollapsed = true;
                    UpdateQueue();
                    if (paused) Pause_Click(null, null);
                    Clip sample = await SaveCodeSnippet(null, null, "常用 Markdown 片段", "常用片段", "Markdown", "# 统一代码片段编辑\n\n语言、分组与代码在同一个编辑器中管理。\n\n- 收藏、便签和片段库共用草稿\n- 保存后保留语言与分组\n- 粘贴源码，固定前保存\n\n> Ctrl+S 保存 · Ctrl+Enter 粘贴源码", null, null, null);
                    filter = "收藏";
                    Refresh();
                    HistoryList.SelectedItem = sample;
                    OpenFavoriteContentEditor(sample);
                    surface = favoriteContentDrafts[sample.Id];
                    surface.Markdown.SelectMode("双栏");
                    await settle();
                    // Screenshots and the layout check at the smallest window size run only when
                    // previewPath is set; otherwise the run ends here successfully without a
                    // report file.
                    if (!string.IsNullOrWhiteSpace(previewPath)) {
                        ShowFavoriteContentWindow(surface);
                        await settle();
                        CaptureUnifiedEditorWindow(surface.DetachedWindow, Path.ChangeExtension(previewPath, "window.png"));
                        surface.DetachedWindow.Width = 620;
                        surface.DetachedWindow.Height = 460;
                        await settle();
                        FrameworkElement content = (FrameworkElement)surface.DetachedWindow.Content;
                        // Each visible TextBox, ComboBox and Button must lie inside the window
                        // content within 0.5 px. For example, a button at y = 420 and 50 high in
                        // 440-high content reaches 470 > 440.5 and fails the check.
                        check(VisualElements(surface.DetachedWindow).OfType<Control>()
                            .Where(x => x.IsVisible && (x is TextBox || x is ComboBox || x is Button))
                            .All(x => {
                                Point origin = x.TranslatePoint(new Point(), content);
                                return origin.X >= -0.5 && origin.Y >= -0.5 && origin.X + x.ActualWidth <= content.ActualWidth + 0.5 && origin.Y + x.ActualHeight <= content.ActualHeight + 0.5;
                            }), "最小窗口中语言、分组、代码与主要操作完整可见");
                        CaptureUnifiedEditorWindow(surface.DetachedWindow, Path.ChangeExtension(previewPath, "narrow.png"));
                        EmbedFavoriteContent(surface);
                        await settle();
                        // The count is taken before the scope line is added, so only lines that
                        // start with "PASS " are counted.
                        checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines; Scope excluded from count.");
                        checks.Add("Scope: synthetic WPF snippet editor and isolated encrypted vault; no real history, clipboard listener, global hotkeys or external paste.");
                        // ChangeExtension replaces the preview file's extension, for example
                        // "shot.png" becomes "shot.checks.txt", with the screenshots beside it.
                        File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                    }
                    return true;
                } catch (Exception error) {
                    // Writes the lines gathered so far plus a FAIL line holding the full
                    // exception, then sets quitting before Close and exits with code 1.
                    if (!string.IsNullOrWhiteSpace(previewPath))
                        File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + error }));
                    quitting = true;
                    Close();
                    Application.Current.Shutdown(1);
                    return false;
                }
            } finally {
                setPreview(wasPreview);
            }
        }
    }
}
