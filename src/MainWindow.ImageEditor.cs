/*
 * Opens modal dialogs for the selected clip images and drives the zoom controls of the detail
 * image preview. The editor applies crop, mask, annotation and rotation to a preview bitmap with a
 * bounded undo/redo history. It outputs the result by copy, paste, queue or PNG save. A second
 * dialog exports a resized PNG with an optional linked aspect ratio, and a third shows two
 * selected images side by side. The three dialogs check locked and exiting before acting, and the
 * editor and resize export check again before output, because the session can change while modal
 * UI is open. The zoom controls share three fields, and CommitImageZoomInput compares the typed
 * text with the text the editor opened with to decide whether anything changed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Every edit runs an ImageEdits call on surface.Source and passes the result to commit.
        /// Output takes whatever surface.Source holds at that moment. The editor's state lives in
        /// locals captured by the handlers, and the Closed handler releases it.
        /// </summary>
        void EditImage_Click(object sender, RoutedEventArgs e)
        {
            // The clip is captured once, so later handlers use this item even if the list
            // selection changes while the dialog is open.
            var item = selected;
            if (item?.Png == null || locked || exiting) return;
            BitmapSource original;
            // The decoded bitmap is kept as the original for the restore button. If decoding
            // fails, the status names the editor's size limits and no dialog opens.
            try { original = ImageEdits.Decode(item.Png); }
            catch { SetStatus("图片无法打开；编辑支持最高 8192 边长、1600 万像素。", false); return; }
            var surface = new ImageSelectionSurface {
                Source = original, SelectRegion = true, MinHeight = 64, Focusable = true, EnableZoom = true, ClipToBounds = true,
                Cursor = Cursors.Cross };
            // Clicking the canvas takes focus away from the label TextBox, which lets the dialog's
            // Ctrl+Z and Ctrl+Y handler act on the image.
            surface.PreviewMouseLeftButtonDown += delegate { surface.Focus(); };
            // Status and tools dock at the top and buttons at the bottom, and the surface is added
            // last so it fills the rest. Tools and surface are moved into other containers further
            // down.
            var panel = new DockPanel { Margin = new Thickness(16) };
            var status = new TextBlock {
                Text = "在图上拖动选择区域，再裁剪、遮盖或标注。原图保留；编辑结果只在本次窗口中处理。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(status, Dock.Top);
            panel.Children.Add(status);
            var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(tools, Dock.Top);
            panel.Children.Add(tools);
            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(surface);
            // Each list holds whole bitmap snapshots, and its last element is the top.
            var undo = new List<BitmapSource>();
            var redo = new List<BitmapSource>();
            var undoButton = new Button { Content = "撤销", IsEnabled = false, ToolTip = "撤销图片处理 · Ctrl+Z" };
            var redoButton = new Button { Content = "重做", IsEnabled = false, ToolTip = "重做图片处理 · Ctrl+Y" };
            var regionButtons = new Dictionary<string, Button>();
            // The real body is assigned further down. The show lambda and the tool handlers
            // capture this variable rather than its value, so they call the later body.
            Action refreshTools = () => { };
            // Drops the oldest snapshot from the longer list, or from redo when the two lists are
            // equal in length. It stops at six snapshots in total and 64 MiB at 4 bytes per pixel,
            // and it always keeps at least one. Example: a 2000 × 2000 snapshot counts 16,000,000
            // bytes, so five of them (80,000,000) exceed 67,108,864 and one is dropped, while four
            // (64,000,000) fit.
            Action trimHistory = () => {
                while (undo.Count + redo.Count > 1 && (undo.Count + redo.Count > 6 ||
                    undo.Concat(redo).Sum(x => (long)x.PixelWidth * x.PixelHeight * 4) > 64L << 20))
                    if (undo.Count > redo.Count) undo.RemoveAt(0); else redo.RemoveAt(0); };
            // Replacing the image clears the selection. The view is refitted only when the pixel
            // size changed, as after a crop or a rotation of a non-square image. Otherwise the
            // image is redrawn and the zoom and pan stay as they were.
            Action<BitmapSource> show = result => {
                bool resize = surface.Source.PixelWidth != result.PixelWidth || surface.Source.PixelHeight != result.PixelHeight;
                surface.Source = result; surface.Selection = Rect.Empty;
                if (resize) surface.FitImage(); else surface.InvalidateVisual();
                refreshTools(); };
            // The current image goes onto undo before the new one is shown. Redo is cleared
            // because a new edit starts a new branch.
            Action<BitmapSource> commit = result => {
                undo.Add(surface.Source); redo.Clear(); trimHistory(); show(result);
                status.Text = "已更新预览 · " + result.PixelWidth + " × " + result.PixelHeight + " · 原图保留，尚未输出。";
            };
            // The text tool takes this text and stays disabled while it is blank.
            var label = new TextBox { Width = 140, Margin = new Thickness(4), Padding = new Thickness(6), ToolTip = "文字标注内容" };
            AutomationProperties.SetName(label, "图片标注文字");
            tools.Children.Add(new TextBlock { Text = "标注", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) });
            tools.Children.Add(label);
            // Each pair is the button caption and the mode key. Every mode except rotate and crop
            // is passed as-is to ImageEdits.Draw.
            foreach (var tool in new[] { new[] { "裁剪选区", "crop" }, new[] { "实色遮盖", "mask" }, new[] { "箭头", "arrow" },
                new[] { "矩形", "rectangle" }, new[] { "文字", "text" }, new[] { "旋转 90°", "rotate" } })
            {
                var mode = tool[1];
                var button = new Button { Content = tool[0], ToolTip = mode == "rotate" ? "顺时针旋转 90°" : "先在图片上拖动框选区域" };
                tools.Children.Add(button);
                // Rotate needs no selection, so it is left out of the buttons that refreshTools
                // enables by selection.
                if (mode != "rotate") regionButtons[mode] = button;
                ToolTipService.SetShowOnDisabled(button, true);
                button.Click += delegate {
                    if (locked || exiting) return;
                    try {
                        if (mode == "rotate") commit(ImageEdits.Rotate(surface.Source));
                        else if (mode == "crop") commit(ImageEdits.Crop(surface.Source, surface.Selection));
                        else { bool active = (surface.SelectionEnd - surface.SelectionStart).Length >= 1
                            && surface.Selection.Contains(surface.SelectionStart) && surface.Selection.Contains(surface.SelectionEnd);
                            commit(ImageEdits.Draw(surface.Source, surface.Selection, mode, label.Text,
                                active ? surface.SelectionStart : (Point?)null, active ? surface.SelectionEnd : (Point?)null)); }
                    } catch (Exception exception) {
                        // If the ImageEdits call throws, commit never runs, so the preview and
                        // history stay unchanged. An ArgumentException message is shown as it is,
                        // and any other failure gets a generic message.
                        status.Text = exception is ArgumentException ? exception.Message : "图片处理失败，当前预览与原图保留。";
                    }; };
            }
            tools.Children.Add(undoButton);
            tools.Children.Add(redoButton);
            // Region tools need a selection of at least 1 × 1. The text tool also needs a
            // non-blank label. Undo and redo follow their list counts.
            refreshTools = () => {
                bool region = !surface.Selection.IsEmpty && surface.Selection.Width >= 1 && surface.Selection.Height >= 1;
                foreach (var entry in regionButtons)
                    entry.Value.IsEnabled = region && !(entry.Key == "text" && string.IsNullOrWhiteSpace(label.Text));
                undoButton.IsEnabled = undo.Count > 0; redoButton.IsEnabled = redo.Count > 0; };
            surface.SelectionChanged += delegate {
                refreshTools();
                if (surface.Selection.IsEmpty || surface.Selection.Width < 1 || surface.Selection.Height < 1)
                    status.Text = "拖动框选至少 1 × 1 像素，再选择上方工具。";
                else {
                    // The status reports the integer pixel rectangle that OcrTextLayout.Crop
                    // returns for the selection and the current image size.
                    var r = OcrTextLayout.Crop(surface.Selection, surface.Source.PixelWidth, surface.Source.PixelHeight);
                    status.Text = "选区 " + r.X + ", " + r.Y + " · " + r.Width + " × " + r.Height + " 像素 · 可撤销，尚未输出。";
                }
            };
            // Typing in the label can enable or disable the text tool, so the buttons are
            // re-evaluated on each change.
            label.TextChanged += delegate { refreshTools(); };
            refreshTools();
            // The shown image moves onto redo and the top of undo becomes current. Trimming runs
            // before show, so a long redo list can lose its oldest entry here.
            undoButton.Click += delegate { if (undo.Count == 0) return; redo.Add(surface.Source); var previous = undo[undo.Count - 1];
                undo.RemoveAt(undo.Count - 1); trimHistory(); show(previous); status.Text = "已撤销上一步 · 原图保留，尚未输出。"; };
            // This mirrors undo: the shown image moves onto undo and the top of redo is shown.
            redoButton.Click += delegate { if (redo.Count == 0) return; undo.Add(surface.Source); var next = redo[redo.Count - 1];
                redo.RemoveAt(redo.Count - 1); trimHistory(); show(next); status.Text = "已重做上一步 · 原图保留，尚未输出。"; };
            var restore = new Button { Content = "恢复原图" };
            tools.Children.Add(restore);
            // Going back to the original is committed like any edit, so it can itself be undone.
            restore.Click += delegate { commit(original); };
            var dialog = Dialog("图片处理 · 本地", 940, 680, panel, 600, 440);
            // The shortcuts are ignored while a TextBox has focus, which leaves Ctrl+Z to the
            // label's own text undo.
            dialog.PreviewKeyDown += delegate (object source, KeyEventArgs eventArgs) {
                // The modifiers must be exactly Control, so Ctrl+Shift+Z does not match.
                if (Keyboard.FocusedElement is TextBox || Keyboard.Modifiers != ModifierKeys.Control) return;
                Button button = eventArgs.Key == Key.Z ? undoButton : eventArgs.Key == Key.Y ? redoButton : null;
                if (button == null) return;
                // Raising the Click event reuses the button handlers. The key is marked handled
                // even when the button is disabled.
                if (button.IsEnabled) button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                eventArgs.Handled = true;
            };
            // Output is refused once the session is locked or closing, or when the clip's sources
            // are no longer present in history.Items. The thrown message is what the status then
            // shows.
            Func<Clip> output = () => { if (locked || exiting || !item.HasSources(history.Items)) throw new InvalidOperationException("原图已清理或会话已锁定，未输出。");
                return ImageEdits.Output(item, surface.Source); };
            // Builds the output first and runs the action only on success. ArgumentException and
            // InvalidOperationException messages are shown as they are, and other failures get a
            // generic text.
            Action<Action<Clip>> attempt = action => { try { action(output()); } catch (Exception exception) {
                status.Text = exception is ArgumentException || exception is InvalidOperationException ? exception.Message : "输出失败，原图和当前预览保留。"; } };
            var copy = new Button { Content = "复制结果" };
            buttons.Children.Add(copy);
            // After copying, the main window's status text is mirrored into the dialog.
            copy.Click += delegate { attempt(result => { CopyOutput(result); status.Text = StatusText.Text; }); };
            var paste = new Button { Content = "粘贴结果", Style = (Style)FindResource("Primary") };
            buttons.Children.Add(paste);
            // Paste does not use attempt, so the message of any exception is shown. The dialog
            // closes before the result is sent to the last target window and process.
            paste.Click += async delegate {
                Clip result; try { result = output(); } catch (Exception exception) { status.Text = exception.Message; return; }
                dialog.Close(); await Send(result, false, lastTarget, lastTargetPid, true);
            };
            var queued = new Button { Content = "加入队列" };
            buttons.Children.Add(queued);
            // A false return from queue.Add leaves the queue unchanged and reports it as full. On
            // success the queue panel is expanded.
            queued.Click += delegate { attempt(result => { if (queue.Add(result)) { queueCollapsed = false; UpdateQueue(); status.Text = "编辑结果已加入内存队列，原图保留。"; }
                else status.Text = "队列已满，未加入。"; }); };
            var save = new Button { Content = "另存 PNG…" };
            buttons.Children.Add(save);
            save.Click += delegate {
                // Preview mode returns before any output is built or a save dialog appears.
                if (preview) { status.Text = "演示模式不导出文件。"; return; }
                attempt(result => { var box = new SaveFileDialog { Title = "导出普通 PNG · 文件不加密",
                    Filter = "PNG 图片 (*.png)|*.png", DefaultExt = ".png", AddExtension = true, OverwritePrompt = true, FileName = "剪贴板处理结果" };
                    // The save dialog is modal, so the lock, exit and source checks are repeated
                    // after it closes.
                    if (box.ShowDialog(dialog).GetValueOrDefault() && !locked && !exiting && result.HasSources(history.Items))
                    { SceneTools.SavePng(box.FileName, result.Png); status.Text = "已导出普通 PNG，文件不加密。"; } }); };
            var close = new Button { Content = "关闭", IsCancel = true };
            buttons.Children.Add(close);
            close.Click += delegate { dialog.Close(); };
            // An element can have only one logical parent, so tools must leave the panel before
            // the ScrollViewer can take it as Content.
            panel.Children.Remove(tools);
            var toolScroll = new ScrollViewer { Content = tools, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            status.Text = "拖动框选区域后，选择上方工具；处理结果可撤销，原图保留。";
            AutomationProperties.SetName(surface, "图片编辑画布");
            // Row 0 sizes to the view toolbar and row 1 gives the surface the remaining height.
            var canvas = new Grid(); canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            canvas.RowDefinitions.Add(new RowDefinition());
            var viewTools = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            canvas.Children.Add(viewTools);
            // The surface is moved out of the panel for the same single-parent reason as tools.
            panel.Children.Remove(surface); Grid.SetRow(surface, 1); canvas.Children.Add(surface);
            var zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 48,
                TextAlignment = TextAlignment.Center, FontSize = 12 };
            zoomText.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            var viewButtons = new List<Button>();
            // Every button made here is recorded in viewButtons so it can be styled once the
            // dialog's resources exist.
            Action<string, Action> addViewButton = (title, run) => {
                var button = new Button { Content = title }; button.Click += delegate { run(); };
                viewTools.Children.Add(button); viewButtons.Add(button); AutomationProperties.SetName(button, title); };
            addViewButton("适应", () => surface.FitImage());
            // These zoom buttons keep the surface's centre point fixed.
            addViewButton("100%", () => surface.ZoomAt(1, new Point(surface.ActualWidth / 2, surface.ActualHeight / 2)));
            // One step divides or multiplies by 1.15. Example: 100% becomes about 87% out and 115%
            // in.
            addViewButton("缩小", () => surface.ZoomAt(surface.ZoomFactor / 1.15, new Point(surface.ActualWidth / 2, surface.ActualHeight / 2)));
            viewTools.Children.Add(zoomText);
            addViewButton("放大", () => surface.ZoomAt(surface.ZoomFactor * 1.15, new Point(surface.ActualWidth / 2, surface.ActualHeight / 2)));
            // The variable starts as null because the lambda must refer to the button it belongs
            // to. It is assigned from viewButtons.Last() before the dialog can be shown.
            Button panButton = null;
            // Toggling also switches the cursor. The caption names the mode a click will switch
            // to.
            addViewButton("平移", () => { surface.PanMode = !surface.PanMode; surface.Cursor = surface.PanMode ? Cursors.SizeAll : Cursors.Cross;
                panButton.Content = surface.PanMode ? "框选" : "平移";
                status.Text = surface.PanMode ? "平移模式：拖动图片，点击“框选”返回。" : "框选模式：拖动选择原图区域，再应用上方工具。"; });
            panButton = viewButtons.Last();
            AutomationProperties.SetName(panButton, "切换平移与框选");
            var hint = new TextBlock { Text = "滚轮缩放 · Shift+拖动平移", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary"); viewTools.Children.Add(hint);
            // Example: a ZoomFactor of 0.456 shows "46%".
            surface.ViewChanged += delegate { zoomText.Text = Math.Round(surface.ZoomFactor * 100) + "%"; };
            PolishEditor(dialog, panel, canvas, toolScroll, buttons, status, "编辑图片", original.PixelWidth + " × " + original.PixelHeight + " · 本地处理 · 原图保留");
            // The style is looked up through the dialog, so this runs after PolishEditor.
            foreach (var button in viewButtons) { button.Style = (Style)dialog.FindResource("SettingsButton"); button.FontSize = 12;
                button.MinHeight = 28; button.Padding = new Thickness(8, 4, 8, 4); button.Margin = new Thickness(0, 0, 4, 0); }
            // Closing drops the bitmaps held by the surface, the history and the original, and
            // clears the label.
            dialog.Closed += delegate { surface.Clear(); undo.Clear(); redo.Clear(); original = null; label.Clear(); };
            RenderFeatureDialog(dialog); dialog.ShowDialog();
        }
        /// <summary>
        /// Exports one image as a plain PNG copy at a chosen pixel size; the record is not changed.
        /// With the ratio linked, typing one side fills the other from the original proportions.
        /// </summary>
        void ResizeImage_Click(object sender, RoutedEventArgs e)
        {
            var item = selected;
            // The export runs only when exactly one list item is selected.
            if (item?.Png == null || HistoryList.SelectedItems.Count != 1 || locked || exiting) return;
            int sourceWidth, sourceHeight;
            // Only the pixel size is read here. If it cannot be read, the dialog never opens.
            try { var size = ImageExportTools.Dimensions(item.Png); sourceWidth = (int)size.Width; sourceHeight = (int)size.Height; }
            catch { SetStatus("图片无法读取，原图保留。", false); return; }
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(ManagementLabel("原图 " + sourceWidth + " × " + sourceHeight + " 像素。导出为普通 PNG 副本，文件不加密；原图与记录保持不变。"));
            // MaxLength only limits typing to five digits. The real size range is enforced by
            // ResizePng, and its ArgumentException message is shown.
            var width = new TextBox { Text = sourceWidth.ToString(), MaxLength = 5 };
            var height = new TextBox { Text = sourceHeight.ToString(), MaxLength = 5 };
            NameControl(width, "导出宽度（像素）"); NameControl(height, "导出高度（像素）");
            panel.Children.Add(ManagementLabel("宽度（像素）")); panel.Children.Add(width);
            panel.Children.Add(ManagementLabel("高度（像素）")); panel.Children.Add(height);
            var link = new CheckBox { Content = "锁定宽高比例", IsChecked = true, Margin = new Thickness(0, 10, 0, 0), Style = (Style)FindResource("ThemedCheckBox") };
            panel.Children.Add(link);
            var status = ManagementLabel("宽高需为 1–8192 像素，总像素不超过 1600 万。");
            status.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(status);
            var export = new Button { Content = "导出 PNG…", IsDefault = true }; var close = new Button { Content = "关闭", IsCancel = true };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(export); buttons.Children.Add(close); panel.Children.Add(buttons);
            var dialog = ManagementDialog("按尺寸导出图片", 460, 420, panel, 420, 360);
            // The flag keeps the side filled in here from filling the first one back.
            bool linking = false;
            // Nothing happens while another field is being filled, when the ratio is unlinked, or
            // when the text is not an integer of at least 1. The other field gets
            // ImageExportTools.LinkedSize(value, this side's source size, the other side's source
            // size).
            Action<TextBox, TextBox, int, int> follow = (changed, other, axis, otherAxis) => {
                if (linking || link.IsChecked != true || !int.TryParse(changed.Text.Trim(), out int value) || value < 1) return;
                linking = true; other.Text = ImageExportTools.LinkedSize(value, axis, otherAxis).ToString(); linking = false; };
            width.TextChanged += delegate { follow(width, height, sourceWidth, sourceHeight); };
            // Height passes the source sizes in swapped order, so the same helper fills in the
            // width.
            height.TextChanged += delegate { follow(height, width, sourceHeight, sourceWidth); };
            // Checking the box again recomputes the height from the current width.
            link.Click += delegate { follow(width, height, sourceWidth, sourceHeight); };
            close.Click += delegate { dialog.Close(); };
            export.Click += delegate {
                // The clip itself must still be in history.Items.
                if (locked || exiting || !history.Items.Contains(item)) { status.Text = "原图已清理或会话已锁定，未导出。"; return; }
                if (!int.TryParse(width.Text.Trim(), out int w) || !int.TryParse(height.Text.Trim(), out int h)) { status.Text = "请输入整数像素尺寸。"; return; }
                byte[] png;
                // Resizing runs before the save dialog, so invalid sizes are reported without one
                // opening. In preview mode the sizes are still validated before the export is
                // refused.
                try { png = ImageExportTools.ResizePng(item.Png, w, h); }
                catch (Exception exception) { status.Text = exception is ArgumentException ? exception.Message : "图片无法缩放，原图保留。"; return; }
                if (preview) { status.Text = "演示模式不导出文件。"; return; }
                var box = new SaveFileDialog { Title = "导出普通 PNG · 文件不加密", Filter = "PNG 图片 (*.png)|*.png", DefaultExt = ".png", AddExtension = true,
                    OverwritePrompt = true, FileName = "剪贴板图片-" + w + "x" + h, CheckPathExists = true };
                // The save dialog is modal, so the session state is checked again after it closes.
                if (box.ShowDialog(dialog) != true || locked || exiting) return;
                // Only the listed file errors turn into the permission and space message, and any
                // other exception is not caught here.
                try { SceneTools.SavePng(box.FileName, png); status.Text = "已导出 " + w + " × " + h + " PNG，文件不加密；原图保留。"; }
                catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException
                    or System.Security.SecurityException or ArgumentException or NotSupportedException)
                { status.Text = "图片未能保存，请检查目标目录权限与可用空间。"; }
            };
            // In this preview mode the dialog captures itself to previewPath 200 ms after loading
            // and then closes.
            if (preview && previewMode.Contains("resizeexport") && !string.IsNullOrWhiteSpace(previewPath))
                dialog.Loaded += async delegate { await System.Threading.Tasks.Task.Delay(200); CapturePrivacyCatalog(dialog, previewPath); dialog.Close(); };
            dialog.ShowDialog();
        }
        /// <summary>
        /// Shows two selected images side by side, left and right in list order; read-only.
        /// </summary>
        void CompareImages_Click(object sender, RoutedEventArgs e)
        {
            if (locked || exiting) return;
            // The pair keeps list order, not the order of selection, so the upper item is always
            // on the left.
            var pair = HistoryList.Items.Cast<Clip>().Where(x => HistoryList.SelectedItems.Contains(x)).ToArray();
            // Exactly two selected items are required, and both must hold an image.
            if (pair.Length != 2 || pair.Any(x => x.Png == null)) { SetStatus("请选择两张图片进行对照", false); return; }
            BitmapSource[] images;
            // If either image fails to decode, no dialog opens.
            try { images = pair.Select(x => ImageEdits.Decode(x.Png)).ToArray(); }
            catch { SetStatus("图片无法打开；对照支持最高 8192 边长、1600 万像素。", false); return; }
            var sides = new Grid();
            sides.ColumnDefinitions.Add(new ColumnDefinition());
            // A 12-pixel gutter column sits between the sides, which the loop places in columns 0
            // and 2.
            sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            sides.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 2; i++)
            {
                var side = new DockPanel();
                // The caption shows the side, the clip source, the local creation time as
                // month-day hour:minute and the pixel size.
                var caption = ManagementLabel((i == 0 ? "左：" : "右：") + pair[i].Source + " · " + pair[i].Created.ToLocalTime().ToString("MM-dd HH:mm")
                    + " · " + images[i].PixelWidth + " × " + images[i].PixelHeight);
                DockPanel.SetDock(caption, Dock.Top); side.Children.Add(caption);
                var image = new Image { Source = images[i], Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                AutomationProperties.SetName(image, i == 0 ? "左侧图片" : "右侧图片");
                var frame = new Border { Child = image, BorderThickness = new Thickness(1), Padding = new Thickness(4) };
                frame.SetResourceReference(Border.BorderBrushProperty, "ListDivider");
                side.Children.Add(frame);
                Grid.SetColumn(side, i * 2); sides.Children.Add(side);
            }
            var panel = new DockPanel { Margin = new Thickness(16) };
            var close = new Button { Content = "关闭", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(close, Dock.Bottom); panel.Children.Add(close);
            panel.Children.Add(sides);
            var dialog = Dialog("两图对照 · 本地预览", 980, 640, panel, 600, 420);
            close.Click += delegate { dialog.Close(); };
            dialog.Closed += delegate { sides.Children.Clear(); images = null; };
            if (preview && previewMode.Contains("compare") && !string.IsNullOrWhiteSpace(previewPath))
                dialog.Loaded += async delegate { await System.Threading.Tasks.Task.Delay(200); CapturePrivacyCatalog(dialog, previewPath); dialog.Close(); };
            dialog.ShowDialog();
        }
        // The open preset menu, and the typed zoom editor with the text it opened with.
        System.Windows.Controls.ContextMenu imageZoomPresetMenu;
        /// <summary>
        /// While true, ImageZoomInput is visible in place of the edit button. ImageZoomEdit_Click
        /// sets it and CloseImageZoomEditor clears it.
        /// </summary>
        bool editingImageZoom;
        /// <summary>
        /// The opening text is rounded to two decimals. Example: a zoom of 0.456789 opens as
        /// "45.68%", and leaving it untouched closes the editor without snapping the zoom to
        /// 0.4568.
        /// </summary>
        string originalZoomInput;
        void CloseImageZoomPresets()
        {
            // Closing fires the menu's Closed handler, which clears the field.
            if (imageZoomPresetMenu != null) imageZoomPresetMenu.IsOpen = false;
        }
        void ImageZoomPresets_Click(object sender, RoutedEventArgs e)
        {
            // A second click on the button closes the open menu.
            if (imageZoomPresetMenu != null && imageZoomPresetMenu.IsOpen) { CloseImageZoomPresets(); return; }
            if (!(ImagePreviewReady && DetailImage.Source is BitmapSource bitmap)) return;
            // Pending typed text is committed first, and invalid text is discarded.
            if (editingImageZoom) CommitImageZoomInput(false, true);
            EndImagePreviewPan();
            // A NaN zoom means the image is fitted, so the zoom is derived from the displayed
            // width. Example: a 1600-pixel-wide bitmap shown 800 wide gives 0.5, and 50% is
            // checked.
            double current = double.IsNaN(imagePreviewZoom) ? DetailImage.Width / bitmap.PixelWidth : imagePreviewZoom;
            var menu = new System.Windows.Controls.ContextMenu {
                Style = (Style)FindResource(typeof(System.Windows.Controls.ContextMenu)), PlacementTarget = ImageZoomPresetsButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom, MinWidth = 112, Padding = new Thickness(4) };
            // A ContextMenu shows in its own popup outside the window's element tree, so the
            // window's resources are copied in for style lookups.
            foreach (object key in Resources.Keys) menu.Resources[key] = Resources[key];
            // The menu's right edge lines up with the button's right edge, and the menu opens 4
            // pixels above it.
            menu.CustomPopupPlacementCallback = (size, target, offset) => new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point(target.Width - size.Width, -size.Height - 4), System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical) };
            foreach (int preset in new[] { 25, 50, 100, 200 })
            {
                var value = preset / 100.0;
                var item = new MenuItem { Header = preset + "%", FontSize = 12, MinHeight = 28, Padding = new Thickness(8, 4, 8, 4),
                    IsCheckable = true, IsChecked = Math.Abs(current - value) < .000001 };
                // The zoom is applied only if the same bitmap is still shown when the item is
                // clicked.
                item.Click += (s, args) => { CloseImageZoomPresets(); if (ImagePreviewReady && DetailImage.Source == bitmap) ZoomImagePreview(value, ImagePreviewCenter); };
                menu.Items.Add(item);
            }
            // The field is cleared only while this menu is still the current one, so a closing
            // older menu leaves a newer menu's state alone.
            menu.Closed += (s, args) => { if (imageZoomPresetMenu == menu) { imageZoomPresetMenu = null;
                AutomationProperties.SetItemStatus(ImageZoomPresetsButton, ""); } };
            imageZoomPresetMenu = menu;
            AutomationProperties.SetItemStatus(ImageZoomPresetsButton, "active");
            menu.IsOpen = true;
        }
        /// <summary>
        /// Each click acts as one mouse-wheel notch of 120 toward the centre of the preview.
        /// </summary>
        void ImageZoomOut_Click(object sender, RoutedEventArgs e) { if (editingImageZoom) CommitImageZoomInput(false, true); WheelImagePreview(-120, ImagePreviewCenter); }
        void ImageZoomIn_Click(object sender, RoutedEventArgs e) { if (editingImageZoom) CommitImageZoomInput(false, true); WheelImagePreview(120, ImagePreviewCenter); }
        void ImageZoomEdit_Click(object sender, RoutedEventArgs e)
        {
            if (!(ImagePreviewReady && DetailImage.Source is BitmapSource bitmap)) return;
            CloseImageZoomPresets();
            // Example: a zoom of 1.25 opens as "125%", formatted with the current culture.
            EndImagePreviewPan(); editingImageZoom = true; originalZoomInput = ((double.IsNaN(imagePreviewZoom) ? DetailImage.Width / bitmap.PixelWidth : imagePreviewZoom) * 100).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "%";
            ImageZoomInput.Text = originalZoomInput; ImageZoomInput.ToolTip = ZoomInputHint;
            ImageZoomEditButton.Visibility = Visibility.Collapsed; ImageZoomInput.Visibility = Visibility.Visible;
            // Selecting all lets the first keystroke replace the opening text.
            ImageZoomInput.Focus(); ImageZoomInput.SelectAll();
        }
        void CloseImageZoomEditor(bool focus)
        {
            // Closing the editor also drops any invalid marker left by an earlier rejected entry.
            editingImageZoom = false; ImageZoomInput.Visibility = Visibility.Collapsed; ImageZoomEditButton.Visibility = Visibility.Visible;
            AutomationProperties.SetItemStatus(ImageZoomInput, ""); AutomationProperties.SetHelpText(ImageZoomInput, ZoomInputHint); ImageZoomInput.ToolTip = ZoomInputHint;
            if (focus && ImageZoomEditButton.IsVisible) ImageZoomEditButton.Focus();
        }
        /// <summary>
        /// Trims the text and strips one trailing ASCII or full-width percent sign. It then parses
        /// with the current culture, falling back to the invariant culture. The result is a
        /// percent, not a factor, and must be finite and above 0. Example: "125%" gives 125. "0"
        /// and "-5" fail, and "1,250" fails in both cultures because thousands separators are not
        /// allowed.
        /// </summary>
        internal static bool TryImageZoomPercent(string text, out double value)
        {
            var number = (text ?? "").Trim();
            if (number.EndsWith("%", StringComparison.Ordinal) || number.EndsWith("％", StringComparison.Ordinal)) number = number.Substring(0, number.Length - 1).Trim();
            return (double.TryParse(number, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.CurrentCulture, out value) || double.TryParse(number,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out value)) && !double.IsNaN(value) &&
                !double.IsInfinity(value) && value > 0;
        }
        /// <summary>
        /// Returns true when the editor closed unchanged or the zoom was applied. On invalid text,
        /// cancelInvalid closes the editor and discards the text; otherwise the editor stays open
        /// and is marked invalid.
        /// </summary>
        bool CommitImageZoomInput(bool focus, bool cancelInvalid)
        {
            if (!editingImageZoom) return false;
            if (ImageZoomInput.Text == originalZoomInput) { CloseImageZoomEditor(focus); return true; }
            if (!TryImageZoomPercent(ImageZoomInput.Text, out double percent))
            {
                if (cancelInvalid) CloseImageZoomEditor(focus);
                else { AutomationProperties.SetItemStatus(ImageZoomInput, "invalid"); AutomationProperties.SetHelpText(ImageZoomInput, "请输入大于 0 的百分比，例如 125 或 125%。");
                    ImageZoomInput.ToolTip = "请输入大于 0 的百分比，例如 125 或 125%。"; }
                return false;
            }
            // The editor closes without taking focus so that the zoom is applied before focus
            // moves to the edit button.
            CloseImageZoomEditor(false);
            // Example: "150" becomes a zoom factor of 1.5 around the preview centre.
            ZoomImagePreview(percent / 100, ImagePreviewCenter);
            if (focus && ImageZoomEditButton.IsVisible) ImageZoomEditButton.Focus();
            return true;
        }
        bool HandleImageZoomInputKey(KeyEventArgs e)
        {
            // Returns true for any key while the input has focus, but marks only Enter and Escape
            // as handled.
            if (!editingImageZoom || !ImageZoomInput.IsKeyboardFocusWithin) return false;
            if (e.Key == Key.Return) { CommitImageZoomInput(true, false); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseImageZoomEditor(true); e.Handled = true; }
            return true;
        }
        void ImageZoomInput_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!editingImageZoom) return;
            // Walks up from the newly focused element, using visual parents for Visuals and
            // logical parents otherwise. Focus moving into the input's own context menu keeps the
            // editor open.
            for (DependencyObject item = e.NewFocus as DependencyObject; item != null;
                item = item is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item))
            {
                if (item is System.Windows.Controls.ContextMenu menu && menu.PlacementTarget == ImageZoomInput) return;
            }
            // Any other loss of focus commits the text, and invalid text is discarded.
            CommitImageZoomInput(false, true);
        }
        void ImageZoomInput_Changed(object sender, TextChangedEventArgs e)
        {
            if (!editingImageZoom) return;
            // Typing clears the invalid marker set by a rejected Enter.
            AutomationProperties.SetItemStatus(ImageZoomInput, ""); AutomationProperties.SetHelpText(ImageZoomInput, ZoomInputHint);
            ImageZoomInput.ToolTip = ZoomInputHint;
        }
        const string ZoomInputHint = "输入百分比，如 125 或 125% · Enter 应用 · Esc 取消";
    }
}
