/*
 * Gives the detail panel's image preview wheel zoom, drag panning and a fit / 100% toggle, and
 * includes a scripted probe that drives the preview's action buttons. A NaN imagePreviewZoom means
 * fit mode; any other value is an explicit scale factor. UpdateImagePreviewView is the one place
 * that turns that zoom into the image's size, the percentage label, the button states and the
 * cursor. The zoom paths call UpdateImagePreviewView and then scroll so the point under the mouse
 * stays put. Panning records the start point and scroll offset on mouse down, holds mouse capture,
 * and converts each move into new scroll offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Microsoft.Win32;
using WindowsClipboard = System.Windows.Clipboard;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
// Where a drag started and the scroll offset at that moment; the flags track a live pan, a running
// view update and the 100% state.
Point imagePanStart, imagePanOffset;
bool imagePreviewPanning, updatingImagePreview, atOriginalSize;
/// <summary>
/// Every interaction entry point checks this first: nothing responds while locked, while exiting,
/// when the detail panel is hidden, or when the shown source is not a BitmapSource.
/// </summary>
bool ImagePreviewReady
{ get { return !locked && !exiting && DetailPanel.IsVisible && DetailImage.Source is BitmapSource; } }

/// <summary>
/// Attaches the viewport's mouse, visibility and size handlers. SizeChanged re-runs the view update
/// so fit mode follows the viewport. Losing capture or visibility clears the pan, so a drag cut
/// short never leaves imagePreviewPanning set.
/// </summary>
void InitializeImagePreviewInteraction()
{
    // A transparent brush, unlike a null background, is hit-testable, so clicks and wheel events
    // on empty areas around the image still reach the viewport.
    ImageViewport.Background = Brushes.Transparent;
    // Inside the viewport, lookups of the system control brush resolve to the ContentSurface
    // resource instead.
    ImageViewport.Resources[System.Windows.SystemColors.ControlBrushKey] = FindResource("ContentSurface");
    ImageViewport.ToolTip = "滚轮缩放 · 放大后按住左键拖动 · 双击切换适应 / 100%";
    System.Windows.Automation.AutomationProperties.SetName(ImageViewport, "图片预览：滚轮缩放，左键拖动，双击切换适应与原尺寸");
    ImageViewport.PreviewMouseWheel += ImagePreview_Wheel;
    ImageViewport.PreviewMouseLeftButtonDown += ImagePreview_Down;
    ImageViewport.PreviewMouseMove += ImagePreview_Move;
    ImageViewport.PreviewMouseLeftButtonUp += ImagePreview_Up;
    ImageViewport.LostMouseCapture += delegate(object s, MouseEventArgs e) { imagePreviewPanning = false; UpdateImagePreviewCursor(); };
    ImageViewport.IsVisibleChanged += delegate { if (!ImageViewport.IsVisible) { EndImagePreviewPan(); CloseImageZoomPresets(); } };
    ImageViewport.Unloaded += (s, e) => { EndImagePreviewPan(); CloseImageZoomPresets(); };
    ImageViewport.SizeChanged += delegate { UpdateImagePreviewView(); };
}
/// <summary>
/// Resets only the state: NaN zoom means fit, and the scroll position returns to the top-left. The
/// layout is not redrawn here, so FitImagePreview pairs this with UpdateImagePreviewView.
/// </summary>
void ResetImagePreview() { CloseImageZoomPresets(); if (editingImageZoom) CloseImageZoomEditor(false); EndImagePreviewPan(); imagePreviewZoom = double.NaN; atOriginalSize = false; ImageViewport.ScrollToHome(); }
void UpdateImagePreviewView()
{
    // Reentrancy guard: setting the image size and scrollbar visibility can raise SizeChanged on
    // the viewport, which calls back into this method.
    if (updatingImagePreview || !(DetailImage.Source is BitmapSource bitmap)) return;
    updatingImagePreview = true;
    try
    {
        bool fit = double.IsNaN(imagePreviewZoom);
        // atOriginalSize is derived here with a tolerance, so the 100% state follows the zoom after
        // rounding. The double-click toggle reads it.
        atOriginalSize = !fit && Math.Abs(imagePreviewZoom - 1) < 0.0001;
        // In fit mode the scrollbars are disabled, so the content is held to the viewport. With an
        // explicit zoom they are Auto, so a larger image overflows and becomes scrollable.
        ImageViewport.HorizontalScrollBarVisibility = ImageViewport.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        // Fit mode sizes the image from the viewport less 2 on each axis, clamped at zero.
        // Explicit mode multiplies the pixel size, so zoom 1.25 on a 1440×5760 bitmap gives
        // 1800×7200.
        var size = fit ? FitPreview(bitmap.PixelWidth, bitmap.PixelHeight, Math.Max(0, ImageViewport.ActualWidth - 2), Math.Max(0, ImageViewport.ActualHeight - 2))
                       : new Size(bitmap.PixelWidth * imagePreviewZoom, bitmap.PixelHeight * imagePreviewZoom);
        DetailImage.Stretch = System.Windows.Media.Stretch.Uniform; DetailImage.Width = size.Width; DetailImage.Height = size.Height;
        // The label comes from the width ratio, so it also reports the scale fit mode ended up at.
        // A 100-wide image of a 1440-pixel bitmap shows about 6.94%, printed as "7%".
        ImageZoomText.Text = (size.Width / bitmap.PixelWidth * 100).ToString("0") + "%";
        ImagePreviewZoomBounds(bitmap, out double minimum, out double maximum);
        double actualScale = size.Width / bitmap.PixelWidth;
        // The tiny epsilon lets the buttons turn off at the clamp bounds despite floating-point
        // rounding in the size arithmetic.
        ImageZoomOutButton.IsEnabled = actualScale > minimum + 0.0000001;
        ImageZoomInButton.IsEnabled = actualScale < maximum - 0.0000001;
        System.Windows.Automation.AutomationProperties.SetItemStatus(FitImageButton, fit ? "active" : "");
        System.Windows.Automation.AutomationProperties.SetItemStatus(ImageSizeButton, atOriginalSize ? "active" : "");
        UpdateImagePreviewCursor();
    }
    finally { updatingImagePreview = false; }
}
/// <summary>
/// Shows the move cursor when the image's set size exceeds the viewport (less the same 2) on either
/// axis, which is when dragging can scroll.
/// </summary>
void UpdateImagePreviewCursor() { ImageViewport.Cursor = DetailImage.Source != null && (DetailImage.Width > ImageViewport.ActualWidth - 2 || DetailImage.Height > ImageViewport.ActualHeight - 2) ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow; }
Point ImagePreviewCenter { get { return new Point(ImageViewport.ActualWidth / 2, ImageViewport.ActualHeight / 2); } }
void FitImagePreview() { ResetImagePreview(); UpdateImagePreviewView(); }
/// <summary>
/// Zoom range: the minimum is 2% unless fitting needs less, and the maximum is 8× unless fitting
/// needs more. Fit mode therefore always stays within range. For example, a fit scale of 0.01 gives
/// minimum 0.01 and maximum 8.
/// </summary>
void ImagePreviewZoomBounds(BitmapSource bitmap, out double minimum, out double maximum)
{
    Size fit = FitPreview(bitmap.PixelWidth, bitmap.PixelHeight, Math.Max(1, ImageViewport.ActualWidth - 2), Math.Max(1, ImageViewport.ActualHeight - 2));
    double fitScale = fit.Width / bitmap.PixelWidth;
    minimum = Math.Min(0.02, fitScale);
    maximum = Math.Max(8, fitScale);
}
/// <summary>
/// Zooms around an anchor point in viewport coordinates. It records where the anchor falls inside
/// the image as a 0–1 fraction per axis, applies the new zoom, and forces layout so ActualWidth and
/// the image position are current. It then shifts the scroll offsets so the same fraction of the
/// image sits under the anchor again.
/// </summary>
void ZoomImagePreview(double value, Point anchor)
{
    if (!ImagePreviewReady || !(DetailImage.Source is BitmapSource bitmap) || DetailImage.ActualWidth <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return;
    // A pan's stored start offset would be stale after the scale changes, so any drag ends here.
    EndImagePreviewPan();
    ImagePreviewZoomBounds(bitmap, out double minimum, out double maximum);
    double next = Math.Max(minimum, Math.Min(maximum, value));
    // Does nothing only when already at that explicit zoom. In fit mode the NaN never matches, so
    // zooming to the fit scale still switches to explicit mode.
    if (!double.IsNaN(imagePreviewZoom) && Math.Abs(imagePreviewZoom - next) < 0.0000001) return;
    Point current = DetailImage.TranslatePoint(new Point(), ImageViewport);
    // An anchor outside the image is clamped to the image's nearest edge.
    Point relative = new Point(Math.Max(0, Math.Min(1, (anchor.X - current.X) / DetailImage.ActualWidth)), Math.Max(0, Math.Min(1, (anchor.Y - current.Y) / DetailImage.ActualHeight)));
    imagePreviewZoom = next; UpdateImagePreviewView(); ImageViewport.UpdateLayout();
    current = DetailImage.TranslatePoint(new Point(), ImageViewport);
    // Example: with the anchor at relative 0.5 and a new width of 1800, the target point lies 900
    // past the image's left edge. The offset moves by current.X + 900 − anchor.X, which puts that
    // point under the anchor.
    ImageViewport.ScrollToHorizontalOffset(ImageViewport.HorizontalOffset + current.X + relative.X * DetailImage.ActualWidth - anchor.X);
    ImageViewport.ScrollToVerticalOffset(ImageViewport.VerticalOffset + current.Y + relative.Y * DetailImage.ActualHeight - anchor.Y);
    // The second layout pass applies the new offsets before the method returns.
    ImageViewport.UpdateLayout();
}
void WheelImagePreview(int delta, Point anchor)
{
    if (!ImagePreviewReady || !(DetailImage.Source is BitmapSource bitmap) || delta == 0) return;
    // In fit mode there is no stored zoom, so the current scale is read from the image's set
    // width.
    double current = double.IsNaN(imagePreviewZoom) ? DetailImage.Width / bitmap.PixelWidth : imagePreviewZoom;
    // Each 120-unit wheel notch multiplies the scale by 1.15. A delta of −240 gives 1/1.3225,
    // about 0.756 of the current scale.
    ZoomImagePreview(current * Math.Pow(1.15, delta / 120.0), anchor);
}
void ToggleImagePreviewSize(Point anchor)
{
    if (!ImagePreviewReady) return;
    // atOriginalSize is refreshed by UpdateImagePreviewView, so this toggles back to fit only
    // after a 100% view has been laid out.
    if (atOriginalSize) FitImagePreview();
    else ZoomImagePreview(1, anchor);
}
/// <summary>
/// Walks up from the click source to the viewport. It uses the visual parent for visuals and the
/// logical parent for anything else, such as content elements outside the visual tree. It reports
/// whether the click landed on one of the viewport's scrollbars.
/// </summary>
bool ImagePreviewScrollBar(System.Windows.DependencyObject target)
{
    while (target != null && target != ImageViewport)
    {
        if (target is System.Windows.Controls.Primitives.ScrollBar) return true;
        target = target is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(target) : LogicalTreeHelper.GetParent(target);
    }
    return false;
}
bool BeginImagePreviewPan(Point point)
{
    // Panning starts only when there is something to scroll on at least one axis.
    if (!ImagePreviewReady || (ImageViewport.ScrollableWidth <= 0 && ImageViewport.ScrollableHeight <= 0)) return false;
    imagePanStart = point; imagePanOffset = new Point(ImageViewport.HorizontalOffset, ImageViewport.VerticalOffset);
    // Whether the pan is live depends on getting mouse capture. If capture fails, the caller
    // leaves the click unhandled.
    imagePreviewPanning = ImageViewport.CaptureMouse();
    return imagePreviewPanning;
}
void MoveImagePreviewPan(Point point, bool pressed)
{
    if (!imagePreviewPanning) return;
    // A move that arrives with the button no longer pressed ends the pan, covering a release that
    // never produced an Up event here.
    if (!pressed || !ImagePreviewReady) { EndImagePreviewPan(); return; }
    // Offsets are taken from the drag start, not accumulated per move. Dragging right by 30 sets
    // the offset to the start value minus 30, so the content follows the pointer.
    var delta = point - imagePanStart;
    ImageViewport.ScrollToHorizontalOffset(imagePanOffset.X - delta.X);
    ImageViewport.ScrollToVerticalOffset(imagePanOffset.Y - delta.Y);
}
void EndImagePreviewPan()
{ imagePreviewPanning = false; if (ImageViewport.IsMouseCaptured) ImageViewport.ReleaseMouseCapture(); }
/// <summary>
/// Marking the wheel event handled stops the ScrollViewer from also scrolling on it.
/// </summary>
void ImagePreview_Wheel(object sender, MouseWheelEventArgs e) { if (!ImagePreviewReady) return; WheelImagePreview(e.Delta, e.GetPosition(ImageViewport)); e.Handled = true; }
void ImagePreview_Down(object sender, MouseButtonEventArgs e)
{
    // Clicks on the scrollbars pass through untouched so they keep their normal behaviour.
    if (!ImagePreviewReady || ImagePreviewScrollBar(e.OriginalSource as System.Windows.DependencyObject)) return;
    // An open zoom editor is committed through CommitImageZoomInput before the click acts.
    if (editingImageZoom) CommitImageZoomInput(false, true);
    // Both toggle paths end any pan that the first click of the double-click started.
    if (e.ClickCount == 2) { ToggleImagePreviewSize(e.GetPosition(ImageViewport)); e.Handled = true; return; }
    if (BeginImagePreviewPan(e.GetPosition(ImageViewport))) e.Handled = true;
}
/// <summary>
/// A move is handled only while a pan is live, so ordinary hovering reaches other handlers.
/// </summary>
void ImagePreview_Move(object sender, MouseEventArgs e) { if (!imagePreviewPanning) return; MoveImagePreviewPan(e.GetPosition(ImageViewport), e.LeftButton == MouseButtonState.Pressed); e.Handled = true; }
void ImagePreview_Up(object sender, MouseButtonEventArgs e) { if (!imagePreviewPanning) return; EndImagePreviewPan(); e.Handled = true; }

        /// <summary>
        /// Scripted acceptance run over the image action bar. Each check records PASS or FAIL and
        /// throws on failure, so the first failed check stops the run. The log is written to a
        /// checks.txt beside previewPath either way. On failure the application shuts down with
        /// exit code 1. The finally block clears sending and locked and closes any reference
        /// windows left open.
        /// </summary>
        async Task<bool> RunImagePreviewActionsProbe()
        {
            var checks = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name) { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            // Runs layout, waits 160 ms for queued dispatcher work, then runs layout again so the
            // checks read settled positions.
            Func<Task> settle = async delegate { UpdateLayout(); await Task.Delay(160); UpdateLayout(); };
            var buttons = new Button[] { ImagePreviewCopy, ImagePreviewQueue, ImagePreviewOcr, ImagePreviewReference, ImagePreviewSave, ImagePreviewPaste };
            // Each of the six buttons must be visible and lie within the action bar's bounds, with
            // 1 pixel of tolerance on the right and bottom.
            Func<bool> contained = delegate { return buttons.All(x => { Point point = x.TranslatePoint(new Point(), ImagePreviewActions); return x.IsVisible && point.X >= 0 && point.Y >= 0 && point.X + x.ActualWidth <= ImagePreviewActions.ActualWidth + 1 && point.Y + x.ActualHeight <= ImagePreviewActions.ActualHeight + 1; }); };
            // Screenshot names extend previewPath, so "x.png" with "wide" becomes "x.wide.png".
            // Nothing is captured without a path.
            Action<string> capture = delegate(string name) { if (!string.IsNullOrWhiteSpace(previewPath)) CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, name + ".png")); };
            try
            {
                // Clears history, queue, notes and drafts so the checks see only the three clips
                // added below.
                ClearFavoriteContentDrafts(); CloseTextNotes(); history.Items.Clear(); queue.Clear(); queueCollapsed = true; UpdateQueue();
                preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色"; preferences.ShowTools = false; ApplyTheme(); ApplyQuickPanel();
                var bytes = LongDocumentFixture();
                // A copy of the original bytes. Later checks compare item.Png against it to show
                // that no action rewrote the image.
                var original = (byte[])bytes.Clone();
                var item = new Clip { Text = "1440 × 5760", Png = bytes, Kind = "图片", Source = "合成图片操作验收" };
                var other = new Clip { Text = "二维码合成图", Png = ImageWorkflowChecks.QrFixture(), Kind = "图片", Source = "合成验收" };
                var text = new Clip { Text = "普通文字仍使用原阅读布局", Source = "合成验收" };
                history.Items.AddRange(new[] { item, other, text }); filter = "全部"; Refresh(); HistoryList.SelectedItem = item;
                previewOpen = true; if (!previewPinned) PinPreview_Click(null, null);
                Width = 1000; Height = 780; UpdateSceneDetail(); await settle();
                check(ImagePreviewActions.IsVisible && contained(), "单张图片双栏显示六个完整操作入口");
                check(buttons.All(delegate(Button x) { return !string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetName(x)) && x.ToolTip != null; }), "图标和文字按钮保留名称与悬停提示");
                check(ImageTools.IsVisible && SceneToolsPanel.TranslatePoint(new Point(), DetailPanel).Y < ImagePreviewActions.TranslatePoint(new Point(), DetailPanel).Y, "既有缩放栏保留在图片操作栏上方");
                check(ImagePreviewPaste.TranslatePoint(new Point(), ImagePreviewActions).X + ImagePreviewPaste.ActualWidth >= ImagePreviewActions.ActualWidth - 9, "粘贴主按钮固定在操作栏右侧");
                check(ImagePreviewSave.TranslatePoint(new Point(), ImagePreviewActions).X + ImagePreviewSave.ActualWidth <= ImagePreviewPaste.TranslatePoint(new Point(), ImagePreviewActions).X, "左侧操作与右侧粘贴不重叠");
                capture("wide");
                // Expects 100%, then a zoom below 1 after zooming out, then exactly 1 again after
                // zooming in.
                ImageSizeButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(atOriginalSize && Math.Abs(imagePreviewZoom - 1) < 0.001, "100%按钮仍切换到原始尺寸");
                ImageZoomOutButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(imagePreviewZoom > 0 && imagePreviewZoom < 1, "缩小按钮仍按原逻辑调整比例");
                ImageZoomInButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(Math.Abs(imagePreviewZoom - 1) < 0.001, "放大按钮仍恢复原比例");
                ImageZoomEditButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                ImageZoomInput.Text = "125%"; check(CommitImageZoomInput(true, false) && Math.Abs(imagePreviewZoom - 1.25) < 0.001, "百分比输入仍可应用缩放");
                ImageZoomPresetsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); check(imageZoomPresetMenu?.IsOpen == true, "常用缩放比例菜单仍可打开"); CloseImageZoomPresets();
                SidebarToggleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(ImagePreviewActions.IsVisible && Math.Abs(imagePreviewZoom - 1.25) < 0.001, "侧栏切换不隐藏操作栏或重置手动缩放");
                SidebarToggleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                FitImageButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(double.IsNaN(imagePreviewZoom) && !atOriginalSize && System.Windows.Automation.AutomationProperties.GetItemStatus(FitImageButton) == "active", "适应窗口保留完整原图并更新缩放状态");
                // Also asserts the shown bitmap's height is four times its width, so the preview
                // has not cropped it.
                check(item.Png.SequenceEqual(original) && DetailImage.Source is BitmapSource && ((BitmapSource)DetailImage.Source).PixelHeight / (double)((BitmapSource)DetailImage.Source).PixelWidth == 4, "缩放和布局不改写或裁切原始 PNG");
                ImagePreviewCopy.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(StatusText.Text.Contains("演示模式") && item.Png.SequenceEqual(original), "复制入口复用剪贴板保护，预览模式不读取或改写系统剪贴板");
                ImagePreviewPaste.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(StatusText.Text.Contains("演示模式") && item.Png.SequenceEqual(original), "粘贴入口失败时保留原图");
                ImagePreviewSave.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(StatusText.Text.Contains("不导出文件") && item.Png.SequenceEqual(original), "另存入口复用原始 PNG 导出逻辑，预览模式不写文件");
                ImagePreviewQueue.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(queue.Items.Count == 1 && queue.Items[0].Png.SequenceEqual(original) && item.Png.SequenceEqual(original), "入队使用完整原图快照并保留来源");
                filter = "队列"; Refresh(); HistoryList.SelectedIndex = 0; UpdateSceneDetail(); await settle();
                check(ImagePreviewActions.IsVisible && !ImagePreviewQueue.IsEnabled && ImagePreviewCopy.IsEnabled, "队列预览保留图片操作并禁用重复入队");
                filter = "全部"; Refresh(); HistoryList.SelectedItem = item; UpdateSceneDetail(); await settle();
                // While sending, the whole bar and each of its buttons must be disabled.
                sending = true; UpdateQueue(); check(ImagePreviewActions.IsVisible && !ImagePreviewActions.IsEnabled && buttons.All(delegate(Button x) { return !x.IsEnabled; }), "发送期间操作栏跟随原状态禁用");
                sending = false; UpdateQueue();
                ImagePreviewReference.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                check(referenceWindows.Count == 1 && referenceWindows.Values.Single().Id == item.Id && item.Png.SequenceEqual(original), "悬浮参考图入口打开同一原图");
                referenceWindows.Keys.Single().Close(); await settle(); check(referenceWindows.Count == 0, "关闭参考图沿用原有窗口清理");
                bool ocrOpened = false;
                // Queued at ContextIdle before the OCR click. It runs once the dispatcher idles
                // after the click, finds the OCR window by title, screenshots it and closes it.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate {
                    var ocrWindow = System.Windows.Application.Current.Windows.Cast<Window>().SingleOrDefault(x => x.IsVisible && x.Title == "本地图片文字识别");
                    ocrOpened = ocrWindow != null;
                    if (ocrWindow != null) { if (!string.IsNullOrWhiteSpace(previewPath)) CaptureUnifiedEditorWindow(ocrWindow, Path.ChangeExtension(previewPath, "ocr.png")); ocrWindow.Close(); }
                }));
                ImagePreviewOcr.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                // After settling, the OCR window must no longer be visible among the owned
                // windows.
                check(ocrOpened && !OwnedWindows.Cast<Window>().Any(x => x.IsVisible && x.Title == "本地图片文字识别") && item.Png.SequenceEqual(original), "识别文字入口打开既有本地 OCR 窗口，关闭后原图保留");
                // The 700×580 size must keep all six buttons inside a bar no taller than 52 and
                // leave at least 160 of preview height.
                Width = 700; Height = 580; await settle(); check(contained() && ImagePreviewActions.ActualHeight <= 52, "最小双栏六项操作保持可见且不挤成多行"); check(ImageViewport.ActualHeight >= 160, "紧凑双栏仍保留有效图片预览空间"); capture("compact");
                LargePreview_Click(null, null); await settle(); check(largePreview && contained() && ImageTools.IsVisible, "放大预览保留图片操作与缩放栏"); capture("large");
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await settle();
                HistoryList.SelectedItems.Add(other); UpdateSceneDetail(); await settle(); check(ImagePreviewActions.Visibility == Visibility.Collapsed, "多选图片时隐藏单图操作，保留原多选菜单");
                HistoryList.SelectedItem = text; UpdateSceneDetail(); await settle(); check(!ImagePreviewActions.IsVisible && ReadingViewTabs.IsVisible, "文字预览不显示图片操作栏");
                // Locking hides the bar, and it is unlocked straight away so later steps run
                // normally.
                HistoryList.SelectedItem = item; UpdateSceneDetail(); await settle(); locked = true; UpdateSidebarTools(); check(ImagePreviewActions.Visibility == Visibility.Collapsed, "锁定时隐藏图片操作入口"); locked = false; UpdateSidebarTools();
                ClosePreview_Click(null, null); await settle(); check(ImagePreviewActions.Visibility == Visibility.Collapsed, "关闭图片预览同时收起操作栏");
                HeaderDualPreviewButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Width = 1000; Height = 780; await settle();
                check(ImagePreviewActions.IsVisible && buttons.All(delegate(Button x) { return x.IsEnabled; }) && item.Png.SequenceEqual(original), "重开图片预览恢复操作，原图字节保持不变");
                SetStatus("记录中 · 本地加密保存", false); capture("final");
                // Appends the pass count and a scope note before the log is written.
                checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " image action checks passed.");
                checks.Add("Scope: synthetic WPF events, isolated PNGs and real OCR window open/cancel. No native mouse or external paste; preview-mode export/copy intentionally do not access files/clipboard.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            }
            catch (Exception ex)
            {
                // Saves the checks so far plus the exception, sets quitting, then closes the
                // window and ends the application with code 1.
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex }));
                quitting = true; Close(); System.Windows.Application.Current.Shutdown(1); return false;
            }
            finally { sending = false; locked = false; foreach (var window in referenceWindows.Keys.ToArray()) window.Close(); }
        }

    }
}
