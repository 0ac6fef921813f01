/*
 * Runs the scene-dependent detail panel of the main window. Changing the scene re-applies the
 * quick panel, image view and queue, and UpdateSceneDetail then recomputes which preview cards,
 * buttons, tooltips and notes fit the current selection. Output handlers (copy, colour copy, image
 * save, process, more menu) check the selection count and the locked, exiting and preview flags
 * before acting. CopyOutput is the shared clipboard path that those handlers and colour copying
 * funnel into. RunSceneImageChecks is a self-test that rebuilds history with synthetic images,
 * drives scene switches through ScenePicker, and logs PASS/FAIL lines to a file beside
 * previewPath.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelvoFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when every check passes. The first failing check throws, which skips all
    /// later steps and lands in the catch block. That block writes the lines gathered so far plus
    /// the exception, so the log shows exactly where the run stopped. The test mutates live state:
    /// it clears history and the queue, resizes the window and rewrites preferences.
    /// </summary>
    private async Task<bool> RunSceneImageChecks()
    {
        var checks = new List<string>();
        // Records the result before throwing, so the failing check also appears in the written
        // log.
        var check = new Action<bool, string>((ok, name) =>
        {
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            if (!ok) throw new InvalidOperationException(name);
        });
        // Lays out, waits 400 ms and lays out again, so measurements such as ActualHeight reflect
        // the scene just selected rather than the previous one.
        var settle = new Func<Task>(async () =>
        {
            UpdateLayout();
            await Task.Delay(400);
            UpdateLayout();
        });
        try
        {
            HistoryList.PreviewMouseMove -= HistoryHover_Move;
            ClearFavoriteContentDrafts();
            history.Items.Clear();
            queue.Clear();
            filter = "图片";
            SearchBox.Clear();
            previewOpen = previewPinned = false;
            Width = 500;
            Height = 760;
            // An empty per-scene card-view map and compact density make the results independent of
            // whatever preferences were loaded.
            preferences.ImageCardViews = new Dictionary<string, bool>();
            preferences.Density = "紧凑";
            // All eight clips share one PNG array, which lets the final image check compare by
            // reference.
            var png = MasonryFixture(600, 320, Colors.SteelBlue);
            for (var index = 0; index < 8; index++)
                history.Items.Add(new Clip { Kind = "图片", Png = png, Text = "600 × 320", Source = "Synthetic", Created = DateTime.UtcNow.AddSeconds(-index) });
            Refresh();
            await settle();
            var first = history.Items[0];
            var sizes = new List<double>();
            // Measures the first row per scene. 设计师 must show GalleryImage at 180 high; the other
            // two must hide it and show a 40-high SmallThumb. That gives sizes [180, 40, 40],
            // which satisfies the comparison after the loop.
            foreach (var mode in new[] { "设计师", "日常办公", "程序员" })
            {
                ScenePicker.SelectedItem = mode;
                await settle();
                var row = HistoryRow(first);
                var largeImage = VisualElements(row).OfType<Image>().First(x => x.Name == "GalleryImage");
                var smallImage = VisualElements(row).OfType<Border>().First(x => x.Name == "SmallThumb");
                var size = mode == "设计师" ? largeImage.ActualHeight : smallImage.ActualHeight;
                sizes.Add(size);
                check(mode == "设计师"
                    ? largeImage.IsVisible && Math.Abs(size - 180) < 1
                    : !largeImage.IsVisible && smallImage.IsVisible && size == 40,
                    "列表图片尺寸符合模式: " + mode + " / " + size);
                // Path.ChangeExtension turns a previewPath like x.png into x.设计师.png, giving one
                // screenshot per scene.
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, mode + ".png"));
            }
            check(sizes[0] > sizes[1] && sizes[1] == sizes[2], "设计模式保持大图，日常和编程使用相同紧凑缩略图");

            // Enables card view in 设计师, then checks it does not leak into 程序员, returns with 设计师,
            // and stays off in 日常办公. Finally it turns cards on for 日常办公, so the saved preferences
            // must hold 设计师 and 日常办公 on and 程序员 off.
            ScenePicker.SelectedItem = "设计师";
            await settle();
            ImageView_Click(null, null);
            await settle();
            check(imageCardsActive, "设计模式可选择瀑布流");
            ScenePicker.SelectedItem = "程序员";
            await settle();
            check(!imageCardsActive, "设计模式的瀑布流不会影响编程模式");
            ScenePicker.SelectedItem = "设计师";
            await settle();
            check(imageCardsActive, "切回设计模式恢复瀑布流");
            ScenePicker.SelectedItem = "日常办公";
            await settle();
            check(!imageCardsActive, "日常模式仍保持独立列表偏好");
            ImageView_Click(null, null);
            await settle();
            await vault.SavePreferences(preferences);
            var reloaded = vault.LoadPreferences();
            check(ImageView.Cards(reloaded, "设计师") && ImageView.Cards(reloaded, "日常办公")
                && !ImageView.Cards(reloaded, "程序员"),
                "三种模式偏好加密保存且可重新加载");
            // A preferences object with only the global ImageCardView flag and Scene set; the
            // check expects the flag to count for that scene alone.
            var legacy = new Preferences { Scene = "设计师", ImageCardView = true };
            check(ImageView.Cards(legacy, "设计师") && !ImageView.Cards(legacy, "程序员") && !ImageView.Cards(legacy, "日常办公"),
                "旧版全局卡片选择只迁移到原使用模式");
            check(history.Items.All(x => x.Png == png), "模式切换保持原图不变");

            // Opens a favourite's content editor and types unsaved text, then switches scene. The
            // draft must stay dirty and the clip's own Text must keep its original value.
            var text = new Clip { Text = "草稿原文", Favorite = true };
            history.Items.Add(text);
            filter = "收藏";
            Refresh();
            HistoryList.SelectedItem = text;
            OpenFavoriteContentEditor(text);
            var editor = favoriteContentDrafts[text.Id];
            editor.Editor.AppendText("未保存");
            ScenePicker.SelectedItem = "程序员";
            await settle();
            check(editor.Guard.Dirty() && editor.Editor.Text.Contains("未保存") && text.Text == "草稿原文",
                "模式切换保留未保存草稿与原文");
            ClearFavoriteContentDrafts();
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            return true;
        }
        catch (Exception error)
        {
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + error }));
            return false;
        }
    }

    /// <summary>
    /// Ignored until the window is ready or when nothing is selected. The armed state is captured
    /// before Disarm so the status can tell the user the queue was stopped with progress kept.
    /// </summary>
    private async void Scene_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || ScenePicker.SelectedItem == null) return;
        var stopped = queue.Armed;
        queue.Disarm();
        // The scene value and every view it drives change inside one ChangePreviewAnchored call.
        ChangePreviewAnchored(() =>
        {
            scene = SceneTools.Normalize(ScenePicker.SelectedItem.ToString());
            ApplyQuickPanel();
            ApplyImageView();
            UpdateQueue();
        });
        preferences.Scene = scene;
        // Preferences are persisted only outside preview mode. In preview mode the success message
        // is shown without saving.
        if (!preview && !await vault.SavePreferences(preferences))
            SetStatus("场景已切换，但保存失败；下次启动可能恢复原场景", false);
        else
            SetStatus((stopped
                ? "场景已切换 · 队列已停止并保留进度，请重新开始以确认输出格式"
                : "已切换到" + SceneTools.DisplayName(scene) + " · 历史共用，隐私规则保持开启"), false);
    }

    /// <summary>
    /// Scene-sized resources: thumb 48/32/40, column 60/44/52 and summary height 80 for 程序员,
    /// otherwise 60. Any scene other than 设计师 or 程序员 gets the middle values. UpdateDetail(true)
    /// then refreshes the panel with them.
    /// </summary>
    private void ApplyScene()
    {
        HistoryList.Tag = scene;
        Resources["SceneThumb"] = scene == "设计师" ? 48.0 : scene == "程序员" ? 32.0 : 40.0;
        Resources["SceneColumn"] = new GridLength(scene == "设计师" ? 60 : scene == "程序员" ? 44 : 52);
        Resources["SceneSummaryHeight"] = scene == "程序员" ? 80.0 : 60.0;
        Resources["SummaryFont"] = new FontFamily("Segoe UI, Microsoft YaHei UI");
        DetailText.FontFamily = new FontFamily(scene == "程序员"
            ? "Cascadia Mono, Consolas"
            : "Microsoft YaHei UI, Segoe UI");
        UpdateDetail(true);
    }

    // The entry the image preview was last reset for, and the colour the colour card shows.
    private string? previewItemKey;
    private Color currentColor;

    /// <summary>
    /// Recomputes the whole detail panel from selected, scene, colorFormat, wrapCode and the
    /// selection count. Several properties are assigned more than once, and the later assignment
    /// wins, so the order of the blocks below decides the final text and state.
    /// </summary>
    private void UpdateSceneDetail()
    {
        // The panel controls may not exist yet during initialisation, so the method returns before
        // touching them.
        if (SceneToolsPanel == null) return;
        var item = selected;
        // Comparing ViewKey instead of the clip keeps the preview state across refreshes of the
        // same entry; a null selection also counts as a change.
        if (previewItemKey != item?.ViewKey)
        {
            previewItemKey = item?.ViewKey;
            ResetImagePreview();
        }
        var image = item?.Png != null;
        // Only non-image clips are tried as colours; a successful parse fills currentColor for the
        // swatch, the value text and CopyColor_Click.
        var color = item != null && !image && SceneTools.TryColor(item.Text, out currentColor);
        ColorCard.Visibility = color ? Visibility.Visible : Visibility.Collapsed;
        if (color)
        {
            DetailKind.Text = "颜色预览";
            ColorSwatch.Background = new SolidColorBrush(currentColor);
            ColorValue.Text = SceneTools.ColorValue(currentColor, colorFormat);
        }
        ImageTools.Visibility = image ? Visibility.Visible : Visibility.Collapsed;
        CodeTools.Visibility = !image && item != null && scene == "程序员"
            ? Visibility.Visible : Visibility.Collapsed;
        DetailText.Visibility = image || color ? Visibility.Collapsed : Visibility.Visible;
        ImageViewport.Visibility = image ? Visibility.Visible : Visibility.Collapsed;
        DetailImage.Visibility = DetailImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateImagePreviewView();

        // Monospace is used for 程序员 or for any text that contains a tab; wrapping and horizontal
        // scrolling follow SceneTools.KeepTextColumns.
        var preservesCodeLayout = SceneTools.KeepTextColumns(scene, item?.Text, wrapCode);
        var font = scene == "程序员" || (item?.Text ?? "").Contains("\t")
            ? "Cascadia Mono, Consolas, Microsoft YaHei UI"
            : "Microsoft YaHei UI, Segoe UI";
        if (DetailText.FontFamily.Source != font) DetailText.FontFamily = new FontFamily(font);
        DetailText.TextWrapping = preservesCodeLayout ? TextWrapping.NoWrap : TextWrapping.Wrap;
        DetailText.HorizontalScrollBarVisibility = preservesCodeLayout
            ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        CodeWrapButton.Content = wrapCode ? "关闭折行" : "自动折行";
        UpdateTableDetail(item);
        UpdateFilterChrome();
        UpdateDeveloperSearchChrome();
        // Picks the default action label. Colours paste the original text; file clips paste a path
        // or the files depending on DefaultPlain; other clips choose plain or normal paste.
        var defaultActionName = color
            ? "粘贴原文 ↵"
            : item?.Files != null
                ? (DefaultPlain(item, false) ? "粘贴路径 ↵" : "粘贴文件 ↵")
            : DefaultPlain(item, false)
                ? "纯文本粘贴 ↵"
                : "粘贴 ↵";
        PlainButton.ToolTip = item?.Files != null ? "粘贴文件路径 · Ctrl+Enter" : "纯文本粘贴 · Ctrl+Enter";
        AutomationProperties.SetName(PlainButton, item?.Files != null ? "粘贴文件路径" : "纯文本粘贴");
        // A clip whose opposite action is identical is complexity, not choice.
        // Images and previously plain-saved text therefore expose one action;
        // file references deliberately expose a second, safer text mode.
        PlainButton.Visibility = image || color || DefaultPlain(item, false)
            ? Visibility.Collapsed : Visibility.Visible;
        EditButton.Visibility = image ? Visibility.Collapsed : Visibility.Visible;
        // Paste and copy need exactly one selected clip. Editing needs at least one clip and no
        // images among the selection.
        var count = HistoryList.SelectedItems.Count;
        DefaultPasteButton.IsEnabled = CopyButton.IsEnabled = count == 1;
        PlainButton.IsEnabled = count == 1 && item is { Png: null };
        EditButton.Content = count > 1
            ? "合并 " + count + " 项"
            : scene == "日常办公" ? "编辑 / 合并" : "整理文字";
        EditButton.IsEnabled = count > 0 && HistoryList.SelectedItems.Cast<Clip>()
            .All(x => x.Png == null);
        // Note precedence: the general text note comes first, then image or colour replaces it,
        // then the file note and the openable-content note, and the table note last.
        if (!image && item != null)
        {
            DetailNote.Text = count > 1
                ? "已选 " + count + " 项 · 合并按列表顺序；入队按" + (preferences.QueueClickOrder ? "选择" : "列表") + "顺序"
                : scene == "程序员"
                ? "默认纯文本输出 · 仅本地预览，不执行代码"
                : "保留原始内容 · Ctrl + Enter 以纯文本粘贴";
        }
        if (image)
        {
            // Size shown in KB with one optional decimal, for example 2560 bytes becomes "2.5 KB".
            DetailNote.Text = "PNG · " + item!.Text + " · " + (item.Png!.Length / 1024.0).ToString("0.#") + " KB";
        }
        if (color)
        {
            DetailNote.Text = "转换后请点“复制色值”；下方按钮和队列保留原文";
        }
        DefaultPasteButton.ToolTip = defaultActionName + " · Enter";
        AutomationProperties.SetName(DefaultPasteButton,
            DefaultPlain(item, false) ? item?.Files != null ? "粘贴路径文字" : "纯文本粘贴"
            : item?.Files != null ? "粘贴文件引用" : "粘贴");
        AutomationProperties.SetName(CopyButton, DefaultPlain(item, true)
            ? "复制纯文本" : "仅复制");
        if (count > 1)
        {
            DefaultPasteButton.ToolTip = CopyButton.ToolTip =
                "已选 " + count + " 项，请先合并文字或加入队列";
        }
        else
        {
            CopyButton.ToolTip = (DefaultPlain(item, true)
                ? "复制纯文本 · 不发送粘贴 · Ctrl+Shift+C"
                : "仅复制 · Ctrl+Shift+C");
        }
        // Enabled for any single clip, for any number of text-only clips, or for exactly two
        // images when AdvancedTools is on. One image plus one text clip fails all three branches,
        // stays disabled, and gets the tooltip about queueing mixed content.
        ProcessButton.IsEnabled = count > 0 && (count == 1 || (preferences.AdvancedTools && count == 2
            && HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png != null))
            || HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png == null));
        ProcessButton.ToolTip = count == 2
            && HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png != null)
                ? "两图并排对照 · 原尺寸或适应窗口"
                : count == 0 ? "先选择要处理的内容"
                : count > 1 ? ProcessButton.IsEnabled ? "合并 " + count + " 项文字并预览"
                    : "混合内容请通过更多菜单加入队列，暂不支持合并图片"
                : image ? "识别图片文字（本地 OCR），校对后再输出"
                : "编辑、格式转换、动作预设与模板填写";
        PlainButton.Visibility = Visibility.Visible;
        EditButton.Visibility = Visibility.Collapsed;
        // Queueing is unavailable inside the queue view itself and while a send is in progress.
        AddQueueButton.IsEnabled = count > 0 && filter != "队列" && !sending;
        if (item?.Files != null)
            DetailNote.Text = "默认粘贴文件引用；“粘贴路径”输出文字，不备份源文件";
        if (item is { CanOpenContent: true } && count == 1)
            DetailNote.Text = "Enter 粘贴 · Ctrl+Enter " + (item.Files != null ? "粘贴路径" : "纯文本粘贴") + " · Ctrl+O 打开";
        // A table detail takes over the kind label and note and hides the code tools, whatever the
        // scene chose above.
        if (tableDetail != null)
        {
            DetailKind.Text = "表格预览";
            CodeTools.Visibility = Visibility.Collapsed;
            DetailNote.Text = "表格按单元格显示 · 工具栏复制和粘贴保留原文";
        }
        UpdateCodeDetail();
        UpdateFavoriteContent();
    }

    /// <summary>
    /// The image action strip needs the window ready and unlocked, the preview open and either
    /// pinned or large, and exactly one image selected with no inline text edit running. While
    /// sending it stays visible but disabled.
    /// </summary>
    private void UpdateImagePreviewActions()
    {
        if (ImagePreviewActions == null) return;
        var visible = ready && !locked && !exiting && previewOpen
            && (previewPinned || largePreview) && HistoryList.SelectedItems.Count == 1
            && selected?.Png != null && !InlineTextEditing;
        ImagePreviewActions.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ImagePreviewActions.IsEnabled = visible && !sending;
        ImagePreviewQueue.IsEnabled = visible && filter != "队列" && !sending;
        ImagePreviewQueue.ToolTip = filter == "队列" ? "当前已在队列中 · 可通过右键调整顺序" : "加入队列 · 原图快照 · Ctrl+Q";
    }

    /// <summary>
    /// Repeats the button's enabled test, so a call that arrives while the button is disabled does
    /// nothing. The dispatch order is: two images with AdvancedTools go to comparison, a single
    /// image goes to OCR, and everything else goes to EditSelection.
    /// </summary>
    private void Process_Click(object sender, RoutedEventArgs e)
    {
        if (!ProcessButton.IsEnabled || locked || exiting) return;
        // Dedicated comparison for the common, unambiguous image pair case.
        if (preferences.AdvancedTools && HistoryList.SelectedItems.Count == 2
            && HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png != null))
        {
            CompareImages_Click(sender, e);
            return;
        }
        if (HistoryList.SelectedItems.Count == 1 && selected?.Png != null)
        {
            Ocr_Click(sender, e);
            return;
        }
        EditSelection(false);
    }

    /// <summary>
    /// The clicked button's caption becomes the colour format, and the panel re-renders the value
    /// in that format.
    /// </summary>
    private void ColorFormat_Click(object sender, RoutedEventArgs e)
    {
        colorFormat = ((Button)sender).Content.ToString()!;
        UpdateSceneDetail();
    }

    /// <summary>
    /// Passing the converted value as edited text makes CopyOutput treat the output as plain text.
    /// </summary>
    private void CopyColor_Click(object sender, RoutedEventArgs e)
        => CopyOutput(selected, SceneTools.ColorValue(currentColor, colorFormat));

    /// <summary>
    /// Text copied natively out of the panel or its dialogs is marked private like every other
    /// output, and refused while the session is locked or the app is exiting.
    /// </summary>
    private void ProtectTextCopy(object sender, DataObjectCopyingEventArgs e) => ClipboardCodec.ProtectCopy(e, locked || exiting);

    /// <summary>
    /// Copies only after RequireSingleOutput confirms exactly one clip is selected.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSingleOutput()) CopyOutput(selected);
    }

    /// <summary>
    /// Copy and paste act on exactly one clip; a multi-selection is told to merge or queue first.
    /// </summary>
    private bool RequireSingleOutput()
    {
        var count = HistoryList.SelectedItems.Count;
        if (count == 1 && selected != null) return true;
        if (count > 1) SetStatus("已选 " + count + " 项，请先合并文字或加入队列", false);
        return false;
    }

    /// <summary>
    /// Returns false without writing when there is no clip, in preview mode, or while locked or
    /// exiting; only preview mode explains why. A clip whose sources are no longer in history is
    /// refused. Plain mode is forced by edited text, otherwise taken from plainOverride, otherwise
    /// from DefaultPlain(item, true). Any exception from encoding or writing becomes a status
    /// message and a false result.
    /// </summary>
    private bool CopyOutput(Clip? item, string? edited = null, bool? plainOverride = null)
    {
        if (item == null || preview || locked || exiting)
        {
            if (preview) SetStatus("演示模式不访问系统剪贴板", false);
            return false;
        }
        if (!item.HasSources(history.Items))
        {
            SetStatus("来源记录已清理，本次内容未输出", false);
            return false;
        }
        try
        {
            var data = ClipboardCodec.Output(item, edited != null || (plainOverride ?? DefaultPlain(item, true)), edited);
            ClipboardWriter.Write(data, handle);
            // The clipboard sequence number is read immediately after the write and stored in
            // ignoredSequence.
            ignoredSequence = Native.GetClipboardSequenceNumber();
            item.ShowCopied();
            ShowOutputReminder(true, data);
            RecordReuse(item, true);
            SetStatus("已复制 · 不发送粘贴，已标记禁用系统历史与云同步", false);
            if (OperationOptions.HideCopied(preferences, Topmost, ActiveModal != null)) Hide();
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("复制失败：" + ClipboardFailure.Current(ex), false);
            return false;
        }
    }

    /// <summary>
    /// Saves only a single selected image outside the locked, exiting and preview states.
    /// </summary>
    private void SaveImage_Click(object sender, RoutedEventArgs e)
    {
        var item = selected;
        if (item?.Png == null || HistoryList.SelectedItems.Count != 1 || locked || exiting) return;
        if (preview) { SetStatus("演示模式不导出文件", false); return; }
        var dialog = new SaveFileDialog
        {
            Title = "另存图片 · 导出为普通 PNG 文件",
            Filter = "PNG 图片 (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "剪贴板图片-" + item.Created.ToLocalTime().ToString("yyyyMMdd-HHmmss"),
            CheckPathExists = true
        };
        // The lock and exit flags are checked again because they can change while the modal dialog
        // is open.
        if (dialog.ShowDialog(this) != true || locked || exiting) return;
        try
        {
            SceneTools.SavePng(dialog.FileName, item.Png);
            SetStatus("图片已另存 · 原始 PNG 与透明通道保留，导出文件不加密", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            SetStatus("图片未能保存，请检查目标目录权限与可用空间", false);
        }
    }

    /// <summary>
    /// Closes an open zoom editor first, then zooms to 100 % around ImagePreviewCenter.
    /// </summary>
    private void ImageSize_Click(object sender, RoutedEventArgs e)
    {
        if (editingImageZoom) CloseImageZoomEditor(false);
        ZoomImagePreview(1.0, ImagePreviewCenter);
    }

    private void FitImage_Click(object sender, RoutedEventArgs e) => FitImagePreview();

    /// <summary>
    /// Toggles wrapping and stores it in preferences inside ChangePreviewAnchored, then persists
    /// the change as Scene_Changed does, skipping the save in preview mode.
    /// </summary>
    private async void CodeWrap_Click(object sender, RoutedEventArgs e)
    {
        if (locked || exiting) return;
        ChangePreviewAnchored(() => { wrapCode = !wrapCode; preferences.CodeWrap = wrapCode; });
        if (!preview && !await vault.SavePreferences(preferences))
            SetStatus("折行已调整，但保存失败；下次启动可能恢复原设置。", false);
        else SetStatus((wrapCode ? "代码自动折行已开启" : "代码自动折行已关闭")
            + (preview ? " · 仅本次演示有效" : " · 已记住偏好"), false);
    }

    /// <summary>
    /// The queue cannot be collapsed while it is armed.
    /// </summary>
    private void QueueToggle_Click(object sender, RoutedEventArgs e)
    {
        if (queue.Armed) { SetStatus("队列发送中，请先停止再收起", false); return; }
        queueCollapsed = !queueCollapsed;
        UpdateQueue();
    }

    /// <summary>
    /// During an inline edit the preview's more button shows the editor menu instead of the item
    /// menu.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        if (ReferenceEquals(button, PreviewMoreButton) && InlineTextEditing)
        {
            ShowEditorItemMenu(CurrentTextEditor, button);
            return;
        }
        // A row's button selects its own clip only when that clip is outside the current
        // selection, so a multi-selection that already contains it is kept for the menu.
        if (button.DataContext is Clip clip && !HistoryList.SelectedItems.Contains(clip))
            HistoryList.SelectedItem = clip;
        var menu = new ContextMenu();
        PopulateItemMenu(menu);
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the editor's item menu, the one its own window shows under "更多", at the given button.
    /// </summary>
    private void ShowEditorItemMenu(TextEditorSurface? surface, FrameworkElement target)
    {
        if (surface == null || surface.Disposed) return;
        ContextMenu menu = EditorSecondaryMenu(surface, surface.DetachedWindow ?? (FrameworkElement)surface.Editor);
        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }
}
