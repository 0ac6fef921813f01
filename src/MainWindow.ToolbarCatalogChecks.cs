/*
 * Runs two jobs for the main window. The first maps the active theme family's palette onto the
 * window's named brush resources. The second is a scripted self-check of the sidebar toolbar and
 * its tool catalogue. The check script seeds a history of synthetic clips and drives buttons with
 * routed Click events rather than native input. It asserts enabled states, status text and
 * unchanged clip bytes, and rewrites a ".checks.txt" file beside previewPath after each step. The
 * script shares window state with the rest of the class (preferences, history, sidebarButtons, the
 * sending, locked, exiting and groupWritePending flags), and its finally block resets those flags
 * and closes any catalogue, draft or note windows it opened.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using TextDataFormat = System.Windows.TextDataFormat;

namespace BelvoFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each palette role is fanned out to several brush keys through ThemeBrushes, so one role
    /// colours many areas; for example p.Control feeds the search surface, the hover states, Tone20
    /// to Tone29 and the settings controls.
    /// </summary>
    private void ApplyThemeFamilyPalette(bool dark)
    {
        // The "native" family keeps whatever brushes are already in place, so nothing below runs
        // for it.
        if (ThemeCatalog.Normalize(preferences.ThemeFamily) == "native") return;
        // The palette depends on both the family and the dark flag, so switching between light and
        // dark re-derives every brush below from the other variant.
        var p = ThemeCatalog.Palette(preferences.ThemeFamily, dark);
        ThemeBrushes(p.Background, "ContentSurface", "Tone34");
        ThemeBrushes(p.Top, "ChromeSurface", "Tone35");
        ThemeBrushes(p.Card, "Tone36", "ListRow", "HistoryRowSurface",
            "CodeSurface");
        ThemeBrushes(p.Control, "SearchSurface", "MenuHover", "ListHover",
            "HistoryRowHover", "RailAccent");
        ThemeBrushes(p.Selected, "ListSelected", "HistorySelected",
            "HistoryRowSelected", "TabSelected");
        ThemeBrushes(p.Text, "Tone0", "Tone3", "Tone4", "HistoryTextPrimary");
        ThemeBrushes(p.Accent, "Tone1", "Tone2");
        // The secondary text colour is the widest fan-out, covering Tone5 to Tone15 plus the muted
        // history, list and rail inks.
        ThemeBrushes(p.Secondary, "Tone5", "Tone6", "Tone7", "Tone8", "Tone9",
            "Tone10", "Tone11", "Tone12", "Tone13", "Tone14", "Tone15",
            "HistoryTextSecondary", "HistoryTextTime", "HistoryTextShortcut",
            "ListSecondary", "ListIconInk", "RailInk");
        ThemeBrushes(p.Border, "ChromeFrame", "SearchOutline", "ListDivider",
            "ListBorder", "HistoryRowBorder", "RailOutline", "Tone16",
            "Tone17", "Tone18", "Tone19");
        ThemeBrushes(p.Control, "Tone20", "Tone21", "Tone22", "Tone23", "Tone24",
            "Tone25", "Tone26", "Tone27", "Tone28", "Tone29");
        ThemeBrushes(p.Card, "Tone30", "Tone31", "Tone32", "Tone33");
        ThemeBrushes(p.Focus, "ListSelectedBorder", "HistoryRowSelectedBorder",
            "ListFocus", "ButtonFocus", "ControlActive");
        ThemeBrushes(p.Action, "ActionSurface");
        ThemeBrushes(p.Ink, "ActionInk");
        // The settings surfaces reuse the same palette roles as the main window, so the settings
        // window follows the chosen family without a separate palette.
        ThemeBrushes(p.Top, "SettingsWindow", "SettingsPopover");
        ThemeBrushes(p.Background, "SettingsLayer");
        ThemeBrushes(p.Card, "SettingsCard", "SettingsInputFocus");
        ThemeBrushes(p.Control, "SettingsControl", "SettingsButtonFill",
            "SettingsInputFill", "SettingsNavHover");
        ThemeBrushes(p.Selected, "SettingsControlHover", "SettingsButtonHover",
            "SettingsNavSelected", "SettingsAccentSoft");
        ThemeBrushes(p.Text, "SettingsText", "SettingsThumb");
        ThemeBrushes(p.Secondary, "SettingsSecondary", "SettingsTertiary");
        ThemeBrushes(p.Border, "SettingsDivider", "SettingsTrack");
        ThemeBrushes(p.Accent, "SettingsAccent");
        ThemeBrushes(p.Action, "SettingsPrimaryFill");
        ThemeBrushes(p.Ink, "SettingsAccentInk", "SettingsPrimaryInk");
    }

    /// <summary>
    /// Returns true only if every check passes in order. The first failed check throws, which jumps
    /// to the catch; the catch writes the steps so far plus the exception text and returns false.
    /// </summary>
    private async Task<bool> RunToolbarCatalogChecks()
    {
        var steps = new List<string>();
        // Each check appends a PASS or FAIL line and rewrites the whole file at once, so the file
        // shows how far the run got even if a later step hangs or the process dies.
        Action<bool, string> check = (bool ok, string name) =>
        {
            steps.Add((ok ? "PASS " : "FAIL ") + name);
            File.WriteAllLines(Path.ChangeExtension(previewPath, ".checks.txt"), steps);
            if (!ok) throw new InvalidOperationException(name);
        };
        // Layout is forced before and after a 100 ms pause, so that queued dispatcher work (for
        // example refreshes triggered by a click) has run before the next assertion reads the UI.
        Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(100); UpdateLayout(); };
        // Raises the routed Click event straight on the sidebar button; the dictionary indexer
        // throws if the key has no button, which then counts as a failure.
        Action<string> click = key => sidebarButtons[key].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Replaces the list selection, then recomputes the detail pane and every tool's enabled
        // state; the enablement assertions depend on this refresh.
        Action<Clip[]> select = items => { HistoryList.SelectedItems.Clear(); foreach (var item in items) HistoryList.SelectedItems.Add(item); UpdateSceneDetail(); UpdateSidebarTools(); };
        // The 24 tool keys under test; they are reused below for the name and tooltip checks, the
        // empty-selection check and the all-disabled busy-mode checks.
        var added = new[] { "originalpaste", "originalcopy", "repeatpaste", "largepreview", "textnote", "template", "empty", "unique", "trim", "transpose", "opencontent", "locate", "copypath", "editimage", "resizeimage", "qrcode", "imagecompare", "colorhex", "colorrgb", "colorhsl", "favoritegroup", "favoriteidentity", "managegroups", "savesnippet" };
        try
        {
            ClearFavoriteContentDrafts();
            CloseTextNotes();
            // Starts from an empty history and queue with the default filter, so the enablement
            // results depend only on the clips added below.
            history.Items.Clear(); queue.Clear(); filter = "全部"; queueCollapsed = true; UpdateQueue();
            preferences.ShowTools = false;
            preferences.AdvancedTools = true;
            preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色";
            ApplyTheme();
            ApplyQuickPanel();
            Width = 800; Height = 720;
            var text = new Clip { Text = "普通文字", Source = "合成工具验收", Favorite = true };
            var rich = new Clip { Text = "原格式", Html = "<b>原格式</b>", Rtf = "{\\rtf1 original}", Source = "合成工具验收" };
            var url = new Clip { Text = "https://example.invalid/tools", Source = "合成工具验收" };
            // A real file is written at this path so that the path clip counts as an existing
            // local file; the second entry in the multi-file clip is never created.
            var path = new Clip { Text = Path.Combine(Path.GetDirectoryName(previewPath)!, "fixture.txt"), Source = "合成工具验收" };
            File.WriteAllText(path.Text, "synthetic");
            var files = new Clip { Files = new[] { path.Text, path.Text + ".other" }, Text = "2 files", Source = "合成工具验收" };
            var image = new Clip { Text = "二维码合成图", Png = ImageWorkflowChecks.QrFixture(), Source = "合成工具验收", Kind = "图片" };
            // ToArray gives image2 its own byte array with identical content, so the two images
            // are equal in bytes but are separate clip objects.
            var image2 = new Clip { Text = "二维码合成图2", Png = image.Png.ToArray(), Source = "合成工具验收", Kind = "图片" };
            var color = new Clip { Text = "#3a7fb2", Source = "合成工具验收" };
            var template = new Clip { Text = "你好 {{姓名}}", Favorite = true, Source = "合成工具验收" };
            history.Items.AddRange([text, rich, url, path, files, image, image2, color, template]);
            Refresh();
            select([text]);
            await settle();
            // Kept as the baseline layout: later checks compare against it, and it is saved back
            // at the end.
            var initial = CurrentSidebarActions();
            // A fresh layout must equal the defaults minus "pause", which shows that no new tool
            // is added automatically.
            check(initial.SequenceEqual(SidebarLayout.Defaults.Where(x => x != "pause")), "升级不自动添加新工具或改变原布局");
            check(SidebarLayout.Tools.Length == 52 && SidebarLayout.Tools.Select(x => x.Key).Distinct().Count() == 52 && added.All(sidebarButtons.ContainsKey), "新增24项，合集共51项且键唯一，暂停仍固定在条数旁");
            check(added.All(key => sidebarButtons[key].ToolTip != null && !string.IsNullOrWhiteSpace(AutomationProperties.GetName(sidebarButtons[key]))), "新增图标均有名称和用途提示");
            select([]);
            check(added.Where(x => x != "managegroups").All(x => !sidebarButtons[x].IsEnabled) && sidebarButtons["managegroups"].IsEnabled, "空选仅允许全局分组管理，不执行条目操作");
            select([text]);
            check(new[] { "empty", "unique", "trim", "textnote", "favoritegroup", "favoriteidentity", "savesnippet" }.All(x => sidebarButtons[x].IsEnabled)
                && !sidebarButtons["opencontent"].IsEnabled && !sidebarButtons["originalpaste"].IsEnabled, "普通文字开放清理和管理，禁用打开与原格式工具");
            select([rich]);
            check(sidebarButtons["originalpaste"].IsEnabled && sidebarButtons["originalcopy"].IsEnabled,
                "富文本保留原格式复制和粘贴入口");
            // The clip's encoded bytes are captured first, so the later comparison proves that the
            // copy and paste actions left the source record unchanged.
            var richBytes = Codec.Encode(rich);
            click("originalcopy");
            check(StatusText.Text.Contains("演示模式"), "原格式复制复用现有预览保护，不写系统剪贴板");
            click("originalpaste");
            await settle();
            check(StatusText.Text.Contains("演示模式") && Codec.Encode(rich).SequenceEqual(richBytes),
                "原格式粘贴复用发送保护，源富文本不变");
            select([url]);
            check(sidebarButtons["opencontent"].IsEnabled && !sidebarButtons["locate"].IsEnabled && !sidebarButtons["copypath"].IsEnabled, "网址仅开放默认浏览器打开，不误启用本地路径操作");
            click("opencontent");
            check(StatusText.Text.Contains("未启动外部软件"), "打开工具进入既有网址验证路径");
            select([path]);
            check(new[] { "opencontent", "locate", "copypath" }.All(x => sidebarButtons[x].IsEnabled), "完整本地路径开放打开、定位与复制");
            click("locate");
            check(StatusText.Text.Contains("未打开资源管理器"), "定位工具复用资源管理器请求保护");
            click("copypath");
            check(StatusText.Text.Contains("演示模式"), "复制路径复用现有输出保护");
            select([files]);
            check(sidebarButtons["copypath"].IsEnabled && sidebarButtons["originalpaste"].IsEnabled && !sidebarButtons["opencontent"].IsEnabled && !sidebarButtons["trim"].IsEnabled,
                "多文件引用允许复制路径和原格式输出，不当作单一路径或文字");
            select([image]);
            check(new[] { "largepreview", "editimage", "resizeimage", "qrcode" }.All(x => sidebarButtons[x].IsEnabled) && !sidebarButtons["textnote"].IsEnabled && !sidebarButtons["imagecompare"].IsEnabled, "单图启用图片工具，禁用文字便签与两图比较");
            select([image, image2]);
            check(sidebarButtons["imagecompare"].IsEnabled && !sidebarButtons["editimage"].IsEnabled && sidebarButtons["favoritegroup"].IsEnabled, "两图开放对照和批量分组，禁用单图编辑");
            select([image, text]);
            check(!sidebarButtons["imagecompare"].IsEnabled && !sidebarButtons["empty"].IsEnabled && sidebarButtons["favoritegroup"].IsEnabled, "混合多选仅提供兼容的批量管理");
            // No explicit refresh is needed here because the select call on the next line runs
            // UpdateSidebarTools.
            preferences.AdvancedTools = false;
            select([image]);
            check(new[] { "editimage", "resizeimage", "qrcode" }.All(x => !sidebarButtons[x].IsEnabled) && sidebarButtons["largepreview"].IsEnabled, "高级图片工具遵守原设置，普通放大预览仍可用");
            select([template]);
            check(!sidebarButtons["template"].IsEnabled && !sidebarButtons["transpose"].IsEnabled, "模板与转置遵守高级工具设置");
            // The selection is not changed after this flag flip, so the tools must be refreshed by
            // hand before the template check.
            preferences.AdvancedTools = true;
            UpdateSidebarTools();
            check(sidebarButtons["template"].IsEnabled, "有占位符的文字可填写模板");
            select([color]);
            check(new[] { "colorhex", "colorrgb", "colorhsl" }.All(x => sidebarButtons[x].IsEnabled), "合法颜色开放三种色值复制");
            var colorBytes = Codec.Encode(color);
            foreach (var key in new[] { "colorhex", "colorrgb", "colorhsl" })
            {
                click(key);
                check(StatusText.Text.Contains("演示模式") && Codec.Encode(color).SequenceEqual(colorBytes), key + "复用副本输出保护，原颜色不变");
            }
            select([text]);
            groupWritePending = true;
            UpdateSidebarTools();
            check(new[] { "favoritegroup", "favoriteidentity", "textnote", "savesnippet" }.All(x => !sidebarButtons[x].IsEnabled), "组织信息保存期间禁用可能冲突的管理入口");
            groupWritePending = false;
            // Each pass sets exactly one busy flag and clears the other two, so every busy state
            // is checked on its own.
            foreach (var mode in new[] { "sending", "locked", "exiting" })
            {
                sending = mode == "sending";
                locked = mode == "locked";
                exiting = mode == "exiting";
                UpdateSidebarTools();
                check(added.All(x => !sidebarButtons[x].IsEnabled), mode + "期间所有新增工具禁用");
            }
            {
                sending = locked = exiting = false;
                UpdateSidebarTools();
                ClearSubmittedPaste();
                check(!sidebarButtons["repeatpaste"].IsEnabled, "没有已发送内容时重贴不可用");
                RememberSubmittedPaste(text, false, null);
                // Clearing the remembered target window and process id should disable repeat-paste
                // even though a submitted paste is still stored.
                lastTarget = IntPtr.Zero; lastTargetPid = 0;
                UpdatePinnedPasteChrome();
                check(!sidebarButtons["repeatpaste"].IsEnabled, "目标失效立即禁用工具栏重贴");
            }
            CustomizeSidebar_Click(null, null);
            await settle();
            var catalog = sidebarCatalog!;
            // Catalogue buttons are found by their automation name, formed as an action word plus
            // the tool's display name (for example "添加 " followed by the name).
            Func<string, Button?> find = name => PrivacyProbeElements(catalog).OfType<Button>().FirstOrDefault(x => AutomationProperties.GetName(x) == name);
            var search = PrivacyProbeElements(catalog).OfType<TextBox>().First(x => AutomationProperties.GetName(x) == "搜索侧栏功能");
            check(added.All(key => find("添加 " + SidebarLayout.Tools.First(x => x.Key == key).Name) != null), "24项均出现在功能合集并提供添加按钮");
            CapturePrivacyCatalog(catalog, Path.ChangeExtension(previewPath, ".catalog.png"));
            // The first search matches a tool name; the second, at the search below, matches only
            // purpose text, so both indexed fields are exercised.
            search.Text = "二维码";
            await settle();
            check(find("添加 识别二维码") != null && find("添加 去空行") == null, "名称搜索定位二维码工具");
            CapturePrivacyCatalog(catalog, Path.ChangeExtension(previewPath, ".search.png"));
            search.Text = "原记录保留";
            await settle();
            check(find("添加 去空行") != null && find("添加 打开链接或路径") == null, "用途搜索可找到保留原记录的文字工具");
            search.Clear();
            // The three tools are added one at a time with a settle after each, so the expected
            // order is exactly the order of clicks.
            foreach (var key in new[] { "editimage", "opencontent", "favoritegroup" }) { find("添加 " + SidebarLayout.Tools.First(x => x.Key == key).Name)!.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle(); }
            check(CurrentSidebarActions().SequenceEqual(initial.Concat(["editimage", "opencontent", "favoritegroup"])), "目录添加三个新工具保留已有顺序并立即显示");
            // Moving favoritegroup up swaps it with opencontent, which gives editimage,
            // favoritegroup, opencontent after the baseline tools.
            find("上移 调整收藏分组")!.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
            check(CurrentSidebarActions().Skip(initial.Length).SequenceEqual(["editimage", "favoritegroup", "opencontent"]), "新增工具可通过实际目录按钮排序");
            find("移除 裁剪、遮盖与标注")!.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
            check(!CurrentSidebarActions().Contains("editimage") && sidebarButtons["editimage"].Parent == null, "移除新工具同时从实际工具栏卸下");
            catalog.Close();
            // The layout is taken after the catalogue is closed, so it includes the removal of
            // editimage; the reload must reproduce this exact order.
            var order = CurrentSidebarActions();
            check(await vault.SavePreferences(preferences), "工具布局写入隔离加密设置");
            var reloaded = vault.LoadPreferences();
            check(SidebarLayout.Normalize(reloaded.SidebarActions).SequenceEqual(order), "重新加载加密设置保留新增工具和顺序");
            // Each row holds a tool key, its input and the expected output; for example "unique"
            // turns "a\r\na\r\nb" into "a\r\nb", and "transpose" swaps the rows and columns of a
            // 2x2 tab grid.
            foreach (var cmd in new[] { new[] { "empty", "a\r\n\r\nb", "a\r\nb" }, new[] { "unique", "a\r\na\r\nb", "a\r\nb" }, new[] { "trim", " a \r\n b ", "a\r\nb" }, new[] { "transpose", "a\tb\r\nc\td", "a\tc\r\nb\td" } })
            {
                ClearFavoriteContentDrafts();
                var item = new Clip { Text = cmd[1], Favorite = true, Source = "合成文字工具验收" };
                history.Items.Add(item); Refresh(); select([item]);
                var original = Codec.Encode(item);
                click(cmd[0]); await settle();
                // Drafts are keyed by clip Id; if the tool did not open a draft, the lookup throws
                // and the run fails.
                var editor = favoriteContentDrafts[item.Id];
                check(editor.Editor.Text == cmd[2] && editor.Dirty && editor.Editor.CanUndo && editor.Guard.Dirty(), cmd[0] + "进入统一编辑草稿并应用处理");
                editor.Editor.Undo(); check(editor.Editor.Text == cmd[1] && editor.Editor.CanRedo, cmd[0] + "撤销恢复原文");
                // Redo must bring back the processed text while the stored clip still encodes to
                // its original bytes, so the tools edit only the draft.
                editor.Editor.Redo(); check(editor.Editor.Text == cmd[2] && Codec.Encode(item).SequenceEqual(original), cmd[0] + "重做恢复处理结果且源记录字节不变");
            }
            ClearFavoriteContentDrafts();
            select([text]);
            click("favoritegroup");
            await settle();
            // The same draft object must survive the next two tool clicks; the text appended here
            // proves that unsaved edits carry over.
            var sharedDraft = favoriteContentDrafts[text.Id];
            sharedDraft.Editor.AppendText(" 草稿");
            click("favoriteidentity");
            await settle();
            check(ReferenceEquals(sharedDraft, favoriteContentDrafts[text.Id]) && sharedDraft.Editor.Text.EndsWith(" 草稿") && sharedDraft.Dirty,
                "分组和收藏名称入口与正文共用原有未保存草稿");
            click("savesnippet");
            await settle();
            check(ReferenceEquals(sharedDraft, favoriteContentDrafts[text.Id]) && sharedDraft.SaveAsKind.SelectedIndex == 1 && sharedDraft.Editor.Text.EndsWith(" 草稿"),
                "另存代码片段复用同一草稿并选择片段模式");
            ClearFavoriteContentDrafts();
            select([text]); click("textnote"); await settle();
            check(textNotes.ContainsKey(text.Id) && textNotes[text.Id].Window.IsVisible, "固定文字便签打开既有便签窗");
            CloseTextNotes();
            // Polls every 60 ms for a visible window, other than this one, with the expected
            // title, and closes it when found. After 60 ticks (about 3.6 s) it gives up and closes
            // any visible owned windows, so a missing dialog fails the check instead of hanging
            // the run.
            Func<string, string, Task> modal = async (key, title) =>
            {
                var opened = false; var attempts = 0;
                var observer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
                observer.Tick += (_, _) =>
                {
                    var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => !ReferenceEquals(x, this) && x.IsVisible && x.Title == title);
                    if (window != null) { opened = true; observer.Stop(); window.Close(); return; }
                    if (++attempts > 60) { observer.Stop(); foreach (var w in OwnedWindows.Cast<Window>().Where(w => w.IsVisible).ToArray()) w.Close(); }
                };
                // The timer starts before the click, so its ticks can still run while a dialog
                // opened by the click is being shown.
                observer.Start();
                try { click(key); await settle(); check(opened, key + "打开既有窗口并可关闭"); }
                finally { observer.Stop(); }
            };
            select([template]); await modal("template", "填写模板");
            ClearFavoriteContentDrafts();
            select([image]);
            // A copy of the PNG is taken before any image tool opens, so the check after the image
            // tools can prove that the original bytes were not modified.
            var png = image.Png!.ToArray();
            await modal("editimage", "图片处理 · 本地");
            await modal("resizeimage", "按尺寸导出图片");
            await modal("qrcode", "二维码识别 · 离线");
            select([image, image2]); await modal("imagecompare", "两图对照 · 本地预览");
            check(image.Png!.SequenceEqual(png), "图片工具打开和关闭后保持原始PNG字节");
            select([image]); click("largepreview"); await settle();
            check(largePreview && ImageTools.IsVisible, "放大预览保留现有缩放工具");
            ClosePreview_Click(null, null);
            select([]); click("managegroups"); await settle();
            check(groupManager != null && groupManager.IsVisible, "无选择时分组管理入口可直接打开");
            groupManager.Close();
            // Saving every tool makes the toolbar overflow, which is the condition the
            // compact-layout checks need.
            await SaveSidebarActions(SidebarLayout.Tools.Select(x => x.Key));
            Width = 420; Height = 480; ApplyQuickPanel();
            await settle();
            // The compact bar height must stay at 36 even with every tool added, so the extra
            // tools have to go into the overflow menu rather than a second row.
            check(CompactMoreButton.IsVisible && CompactSettingsButton.IsVisible && CompactCustomizeButton.IsVisible
                && CompactToolBar.ActualHeight == 36, "51项全部添加时窄底栏通过溢出菜单保留设置与定制入口");
            CapturePrivacyProbe(Path.ChangeExtension(previewPath, ".compact.png"));
            SidebarToggleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
            check(SidebarScroller.ScrollableHeight > 0 && SettingsMenuButton.IsVisible && CustomizeSidebarButton.IsVisible, "长侧栏滚动且固定设置与定制入口保持可达");
            CapturePrivacyProbe(Path.ChangeExtension(previewPath, ".sidebar.png"));
            // Restores the baseline layout so that the run does not leave every tool pinned.
            await SaveSidebarActions(initial);
            // The count covers only the PASS lines, since a failure would have thrown before this
            // point.
            steps.Add(steps.Count + " toolbar catalogue checks passed.");
            steps.Add("Scope: synthetic WPF routed events and isolated encrypted settings; no native mouse or external clipboard/paste.");
            File.WriteAllLines(Path.ChangeExtension(previewPath, ".checks.txt"), steps);
            return true;
        }
        catch (Exception ex) { File.WriteAllLines(Path.ChangeExtension(previewPath, ".checks.txt"), steps.Concat([ex.ToString()])); return false; }
        finally
        {
            // Runs on both success and failure, so a check that throws mid-way (for example inside
            // the busy-mode loop) still leaves the window usable and unblocked.
            sending = locked = exiting = false;
            groupWritePending = false;
            sidebarCatalog?.Close(); ClearFavoriteContentDrafts(); CloseTextNotes();
        }
    }
}
