/*
 * Provides two unrelated pieces: local text recognition of image bytes through the Windows OCR
 * engine, and a WPF Markdown editing surface. LocalOcr.RecognizeDetailed decodes the bytes, scales
 * them down to the engine's size limit and flattens transparency onto white. It then runs the
 * engine and returns the text as newline-joined lines, with each word's character offset and its
 * bounds mapped back to the original pixel size. Recognize keeps only the text, and Test checks
 * both against rendered images and writes a PASS/FAIL report. MarkdownEditorSurface lays out a
 * scrollable toolbar, an auxiliary row and a body holding editor, splitter and preview, which
 * SelectMode and ArrangeMode rearrange through the shared mode, enabled and bodyLayout fields.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BelvoFen
{
    #region Local OCR

    static class LocalOcr
    {
        /// <summary>
        /// Runs five checks and writes them to the report path: opaque-image text, word offsets and
        /// bounds, transparent-image text, rejection of a pre-canceled token, and rejection of
        /// corrupt bytes. Returns 0 only if all five pass. Any unexpected exception replaces the
        /// report with "FAIL " plus the exception and returns 1.
        /// </summary>
        internal static int Test(string report)
        {
            try
            {
                byte[] png;
                // Draws the phrase in black on an opaque white 900x180 bitmap and encodes it to
                // PNG in memory, so the input goes through the same decoder path as real images.
                using (var image = new System.Drawing.Bitmap(900, 180))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(image))
                    using (var font = new System.Drawing.Font("Microsoft YaHei UI", 40))
                    {
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        graphics.Clear(System.Drawing.Color.White);
                        graphics.DrawString("本地文字识别 2026", font, System.Drawing.Brushes.Black, 20, 40);
                    }
                    using (var stream = new System.IO.MemoryStream())
                    {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        png = stream.ToArray();
                    }
                }
                // Task.Run moves the async recognizer onto the thread pool and GetResult blocks
                // for it, so its awaits never have to resume on the caller's context.
                var detailed = System.Threading.Tasks.Task.Run(
                    () => RecognizeDetailed(png, System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                var text = detailed.Text;
                // Needs at least one word. Every word's Start and Text must slice exactly out of
                // the combined text, and its bounds must be non-empty and lie inside the 900x180
                // original, which verifies the rescaling done in RecognizeDetailed.
                var wordsMatchText = detailed.Words.Count > 0 && System.Linq.Enumerable.All(detailed.Words, w =>
                    w.Start >= 0 && w.Start + w.Text.Length <= text.Length &&
                    text.Substring(w.Start, w.Text.Length) == w.Text &&
                    w.Bounds.Width > 0 && w.Bounds.Height > 0 &&
                    new System.Windows.Rect(0, 0, 900, 180).Contains(w.Bounds));
                // Spaces are stripped before matching the Chinese phrase, so spacing between
                // recognized characters does not affect the result; the digits are matched as-is.
                var result = text.Replace(" ", "").Contains("本地文字识别") && text.Contains("2026");
                byte[] transparentPng;
                // Second rendering clears to transparent, so the glyphs sit on alpha-0 pixels;
                // recognition of this image depends on the alpha flattening in RecognizeDetailed.
                using (var image = new System.Drawing.Bitmap(900, 180))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(image))
                    using (var font = new System.Drawing.Font("Microsoft YaHei UI", 40))
                    {
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        graphics.Clear(System.Drawing.Color.Transparent);
                        graphics.DrawString("本地文字识别 2026", font, System.Drawing.Brushes.Black, 20, 40);
                    }
                    using (var stream = new System.IO.MemoryStream())
                    {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        transparentPng = stream.ToArray();
                    }
                }
                var transparentText = System.Threading.Tasks.Task.Run(
                    () => Recognize(transparentPng, System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                var transparentImageResult = transparentText.Replace(" ", "").Contains("本地文字识别") &&
                    transparentText.Contains("2026");
                var cancellationRejected = false;
                // The token is canceled before the call. RecognizeDetailed's first
                // ThrowIfCancellationRequested throws, and GetResult rethrows the
                // OperationCanceledException without wrapping it.
                using (var cancellation = new System.Threading.CancellationTokenSource())
                {
                    cancellation.Cancel();
                    try
                    {
                        System.Threading.Tasks.Task.Run(() =>
                            Recognize(png, cancellation.Token)).GetAwaiter().GetResult();
                    }
                    catch (System.OperationCanceledException)
                    {
                        cancellationRejected = true;
                    }
                }
                var invalidRejected = false;
                // Three bytes cannot be decoded. Only an exception with exactly this HResult
                // counts as a pass; any other exception reaches the outer catch and fails the
                // whole test.
                try
                {
                    System.Threading.Tasks.Task.Run(() =>
                        Recognize(new byte[] { 1, 2, 3 }, System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                }
                catch (System.Exception invalid) when (invalid.HResult == unchecked((int)0x88982F50))
                {
                    invalidRejected = true;
                }
                // WriteAllText replaces any earlier report, and the two later results are then
                // appended after a newline.
                System.IO.File.WriteAllText(report, (result ? "PASS " : "FAIL ") +
                    "Local OCR synthetic image: " + text + System.Environment.NewLine +
                    (cancellationRejected ? "PASS " : "FAIL ") + "Pre-canceled OCR produces no result" +
                    System.Environment.NewLine +
                    (invalidRejected ? "PASS " : "FAIL ") + "Corrupt image rejected");
                System.IO.File.AppendAllText(report,
                    System.Environment.NewLine + (transparentImageResult ? "PASS " : "FAIL ") +
                    "Transparent PNG recognition: " + transparentText + System.Environment.NewLine +
                    (wordsMatchText ? "PASS " : "FAIL ") +
                    "Word offsets and original-image bounds match recognized text");
                return result && cancellationRejected && invalidRejected && transparentImageResult && wordsMatchText ? 0 : 1;
            }
            catch (System.Exception exception)
            {
                System.IO.File.WriteAllText(report, "FAIL " + exception);
                return 1;
            }
        }

        /// <summary>
        /// Convenience overload that discards word positions and returns only the combined line
        /// text.
        /// </summary>
        internal static async System.Threading.Tasks.Task<string> Recognize(
            byte[] png, System.Threading.CancellationToken cancellation)
        {
            var document = await RecognizeDetailed(png, cancellation);
            return document.Text;
        }

        /// <summary>
        /// Throws ArgumentException for null or empty input and InvalidOperationException when no
        /// OCR language is available. Decoder errors and OperationCanceledException propagate to
        /// the caller.
        /// </summary>
        internal static async System.Threading.Tasks.Task<OcrDocument> RecognizeDetailed(
            byte[] png, System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (png == null || png.Length == 0) throw new System.ArgumentException("请选择图片。");
            // Returns null when none of the user profile languages has an installed recognizer,
            // hence the explicit check.
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
            {
                throw new System.InvalidOperationException(
                    "当前 Windows 没有可用的 OCR 识别语言，请在系统语言设置中安装所需语言后重试。");
            }
            // The bytes are written through a DataWriter into an in-memory WinRT stream. The
            // stream is then rewound with Seek(0) so the decoder reads from the first byte.
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(png);
                    await writer.StoreAsync().AsTask(cancellation);
                    await writer.FlushAsync().AsTask(cancellation);
                }
                stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask(cancellation);
                // Scale is capped at 1, so images are only ever shrunk. For example, with a limit
                // of M and a 2M x M image, the scale is 0.5 and the bitmap becomes M x M/2.
                var scale = System.Math.Min(1, (double)Windows.Media.Ocr.OcrEngine.MaxImageDimension /
                    System.Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                var resized = new Windows.Graphics.Imaging.BitmapTransform
                {
                    ScaledWidth = System.Math.Max(1u, (uint)(decoder.PixelWidth * scale)),
                    ScaledHeight = System.Math.Max(1u, (uint)(decoder.PixelHeight * scale))
                };
                using (var bitmap = await decoder.GetSoftwareBitmapAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                    resized,
                    Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage).AsTask(cancellation))
                {
                    // checked makes an oversized width*height*4 throw OverflowException instead of
                    // wrapping to a wrong buffer size.
                    var pixels = new byte[checked(bitmap.PixelWidth * bitmap.PixelHeight * 4)];
                    try
                    {
                        bitmap.CopyToBuffer(pixels.AsBuffer());
                        // Composites premultiplied pixels over white: each colour channel gains
                        // 255 minus alpha. Transparent (0,0,0,0) becomes (255,255,255,255), opaque
                        // black stays black, and half-alpha black (0,0,0,128) becomes grey 127.
                        // Min clamps any sum above 255.
                        for (var i = 0; i < pixels.Length; i += 4)
                        {
                            // i is a byte index, so a multiple of 65536 means cancellation is
                            // polled every 16384 pixels.
                            if ((i & 0xffff) == 0) cancellation.ThrowIfCancellationRequested();
                            var lift = 255 - pixels[i + 3];
                            pixels[i] = (byte)System.Math.Min(255, pixels[i] + lift);
                            pixels[i + 1] = (byte)System.Math.Min(255, pixels[i + 1] + lift);
                            pixels[i + 2] = (byte)System.Math.Min(255, pixels[i + 2] + lift);
                            pixels[i + 3] = 255;
                        }
                        bitmap.CopyFromBuffer(pixels.AsBuffer());
                    }
                    finally
                    {
                        // Zeroes the copied pixel array in finally, so the data is cleared whether
                        // the loop completes, is canceled or throws.
                        System.Array.Clear(pixels, 0, pixels.Length);
                    }
                    var result = await engine.RecognizeAsync(bitmap).AsTask(cancellation);
                    // Checked again after recognition, so a cancellation that arrives during
                    // RecognizeAsync still yields no result.
                    cancellation.ThrowIfCancellationRequested();
                    var document = new OcrDocument();
                    var text = new System.Text.StringBuilder();
                    // Ratios map engine coordinates from the scaled bitmap back to the original
                    // image. A 2M-wide image scaled to M gives a ratio of 2, so a word at X=10 is
                    // reported at X=20.
                    var horizontal = (double)decoder.PixelWidth / bitmap.PixelWidth;
                    var vertical = (double)decoder.PixelHeight / bitmap.PixelHeight;
                    foreach (var line in result.Lines)
                    {
                        // Lines are joined with Environment.NewLine, and lineStart records where
                        // each line begins so word offsets index into the full text.
                        if (text.Length > 0) text.Append(System.Environment.NewLine);
                        var lineStart = text.Length;
                        var search = 0;
                        text.Append(line.Text);
                        foreach (var word in line.Words)
                        {
                            // Searching from the end of the previous match makes repeated words
                            // map to successive occurrences. A word not found in the line text is
                            // skipped, but the line text itself is still included.
                            var start = line.Text.IndexOf(word.Text, search, System.StringComparison.Ordinal);
                            if (start < 0) continue;
                            var rect = word.BoundingRect;
                            document.Words.Add(new OcrWordPosition
                            {
                                Text = word.Text,
                                Start = lineStart + start,
                                Bounds = new System.Windows.Rect(rect.X * horizontal, rect.Y * vertical,
                                    rect.Width * horizontal, rect.Height * vertical)
                            });
                            search = start + word.Text.Length;
                        }
                    }
                    document.Text = text.ToString();
                    return document;
                }
            }
        }
    }

    #endregion

    #region Markdown editor surface

    /// <summary>
    /// Three-row grid: row 0 holds the toolbar host, row 1 overlays ToolsHost and PropertiesHost in
    /// one cell, and row 2 holds the bordered body with editor, splitter and preview.
    /// </summary>
    sealed class MarkdownEditorSurface : System.Windows.Controls.Grid, System.IDisposable
    {
        internal readonly System.Windows.Controls.TextBox Editor;
        private readonly System.Windows.Controls.Button noteButton;
        /// <summary>
        /// True while the note action is running; it blocks re-entrant clicks and keeps the note
        /// button disabled.
        /// </summary>
        private bool pinning;
        private readonly System.Windows.Controls.Button previousTools;
        private readonly System.Windows.Controls.Button nextTools;
        internal System.Windows.Controls.Border BodyFrame;
        internal readonly MarkdownPreviewPane Preview = new MarkdownPreviewPane();
        private readonly System.Windows.Controls.Grid body = new System.Windows.Controls.Grid();
        private readonly System.Windows.Controls.GridSplitter splitter = new System.Windows.Controls.GridSplitter();
        private readonly System.Windows.Controls.RadioButton[] buttons;
        private readonly System.Windows.Controls.StackPanel modes = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        private readonly System.Windows.Controls.WrapPanel toolbar = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        internal readonly System.Windows.Controls.Grid toolbarHost = new System.Windows.Controls.Grid();
        private readonly System.Windows.Controls.Border toolSpacer = new System.Windows.Controls.Border();
        internal readonly System.Windows.Controls.ScrollViewer ToolbarScroll =
            new System.Windows.Controls.ScrollViewer
            {
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Focusable = false
            };
        internal readonly System.Windows.Controls.WrapPanel QuickTools = new System.Windows.Controls.WrapPanel();
        internal readonly System.Windows.Controls.Border ToolsHost = new System.Windows.Controls.Border { Visibility = System.Windows.Visibility.Collapsed };
        internal readonly System.Windows.Controls.Border PropertiesHost = new System.Windows.Controls.Border();
        /// <summary>
        /// Holds one of the radio button Tag values "源码", "预览" or "双栏"; SelectMode and ArrangeMode
        /// compare against these exact strings.
        /// </summary>
        private string mode = "源码";
        internal string Mode { get { return mode; } }
        /// <summary>
        /// When false, SelectMode accepts only "源码".
        /// </summary>
        private bool enabled = true;
        /// <summary>
        /// Last layout code applied by ArrangeMode (0 to 3). Starting at -1 forces the first call
        /// to build the layout.
        /// </summary>
        private int bodyLayout = -1;

        /// <summary>
        /// Changes only the visible Content of the first and third buttons. Their Tags stay the
        /// same, so SelectMode still matches them, and the automation names are rewritten from the
        /// new content.
        /// </summary>
        internal void UseWorkspaceLabels()
        {
            buttons[0].Content = "编辑";
            buttons[2].Content = "分屏";
            foreach (var button in buttons)
            {
                System.Windows.Automation.AutomationProperties.SetName(button, button.Content.ToString());
            }
        }

        internal MarkdownEditorSurface(System.Windows.Controls.TextBox editor, System.Windows.FrameworkElement window,
            System.Action<string> openLink, System.Windows.Style toolStyle)
        {
            Editor = editor;
            RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            toolbarHost.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            toolbarHost.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            toolbarHost.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            ToolbarScroll.Content = toolbar;
            System.Windows.Controls.Grid.SetColumn(ToolbarScroll, 1);
            toolbarHost.Children.Add(ToolbarScroll);
            // Builds a scroll arrow, with the back arrow's icon rotated 180 degrees around
            // (12,12). A click scrolls by 80% of the viewport, at least 120: a 300-wide viewport
            // moves 240, a 100-wide one moves 120.
            System.Func<bool, System.Windows.Controls.Button> createExpander = (back) =>
            {
                var geometry = DesignIcons.Expand.Clone();
                if (back) geometry.Transform = new System.Windows.Media.RotateTransform(180, 12, 12);
                geometry.Freeze();
                var arrow = new System.Windows.Controls.Button
                {
                    Content = geometry,
                    Style = toolStyle,
                    Width = 20,
                    MinWidth = 20,
                    Height = 32,
                    Padding = new System.Windows.Thickness(0),
                    Margin = new System.Windows.Thickness(0, 0, 0, 8),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Visibility = System.Windows.Visibility.Collapsed,
                    ToolTip = back ? "向左查看编辑工具" : "向右查看编辑工具"
                };
                System.Windows.Automation.AutomationProperties.SetName(arrow, arrow.ToolTip.ToString());
                arrow.Click += (s, e) => ToolbarScroll.ScrollToHorizontalOffset(ToolbarScroll.HorizontalOffset +
                    (back ? -1 : 1) * System.Math.Max(120, ToolbarScroll.ViewportWidth * 0.8));
                return arrow;
            };
            previousTools = createExpander(true);
            nextTools = createExpander(false);
            toolbarHost.Children.Add(previousTools);
            System.Windows.Controls.Grid.SetColumn(nextTools, 2);
            toolbarHost.Children.Add(nextTools);
            Children.Add(toolbarHost);
            // Arrow visibility and the spacer width are recomputed whenever the scroll offset or
            // the host size changes.
            ToolbarScroll.ScrollChanged += (s, e) => UpdateToolbarOverflow();
            toolbarHost.SizeChanged += (s, e) => UpdateToolbarOverflow();
            // Turns vertical wheel movement into horizontal scrolling only when the toolbar
            // overflows. Otherwise the event is left unhandled, and a positive Delta (wheel up)
            // scrolls left.
            ToolbarScroll.PreviewMouseWheel += (s, e) =>
            {
                if (ToolbarScroll.ScrollableWidth <= 0) return;
                ToolbarScroll.ScrollToHorizontalOffset(ToolbarScroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            };
            // Both hosts share row 1 and so overlap in the same cell; ToolsHost starts collapsed.
            System.Windows.Controls.Grid.SetRow(ToolsHost, 1);
            Children.Add(ToolsHost);
            System.Windows.Controls.Grid.SetRow(PropertiesHost, 1);
            Children.Add(PropertiesHost);
            var bodyFrame = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(8),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(1),
                Child = body
            };
            BodyFrame = bodyFrame;
            bodyFrame.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "ListDivider");
            bodyFrame.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Tone35");
            System.Windows.Controls.Grid.SetRow(bodyFrame, 2);
            Children.Add(bodyFrame);
            noteButton = new System.Windows.Controls.Button
            {
                Width = 34,
                MinWidth = 34,
                Height = 30,
                Padding = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            noteButton.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "ReadingNoteGlyph");
            noteButton.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "EditorIconButton");
            toolbar.Children.Add(modes);
            toolbar.Children.Add(toolSpacer);
            toolbar.Children.Add(QuickTools);
            toolbar.Children.Add(noteButton);
            // A fresh GUID-based group name keeps the radio buttons of each surface independent of
            // other surfaces.
            var group = "Markdown-" + System.Guid.NewGuid().ToString("N");
            // ToArray runs the lambda once per label, which also adds each radio to the modes
            // panel in order.
            buttons = new[] { "源码", "预览", "双栏" }.Select(label =>
            {
                var radio = new System.Windows.Controls.RadioButton
                {
                    Content = label,
                    Tag = label,
                    GroupName = group,
                    Style = (System.Windows.Style)window.FindResource("SettingsTab"),
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.Normal,
                    MinHeight = 32,
                    Padding = new System.Windows.Thickness(10, 4, 10, 4),
                    Margin = new System.Windows.Thickness(0, 0, 4, 4)
                };
                System.Windows.Automation.AutomationProperties.SetName(radio, "Markdown" + label);
                // Checking a radio calls SelectMode. SelectMode only sets IsChecked when it
                // differs, so the Checked event does not loop.
                radio.Checked += (s, e) => SelectMode(label);
                modes.Children.Add(radio);
                return radio;
            }).ToArray();
            body.Children.Add(editor);
            body.Children.Add(splitter);
            body.Children.Add(Preview);
            Preview.OpenLink = openLink;
            splitter.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "ListBorder");
            splitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            splitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            // Keeps the preview and note button in step with the text; Dispose detaches this
            // handler.
            editor.TextChanged += SourceChanged;
            SizeChanged += (s, e) =>
            {
                LimitAuxiliarySpace();
                ArrangeMode();
            };
            toolbar.SizeChanged += (s, e) =>
            {
                LimitAuxiliarySpace();
                UpdateToolbarOverflow();
            };
            body.SizeChanged += (s, e) => ArrangeMode();
            // Raises Checked before the control is loaded, so SelectMode("源码") runs ArrangeMode,
            // which sets layout 0 and skips focusing because IsLoaded is false.
            buttons[0].IsChecked = true;
        }

        private void SourceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Preview.UpdateSource(Editor.Text);
            RefreshNoteAction();
        }

        /// <summary>
        /// Shows the note button and toolbar. Each click runs the action with pinning set,
        /// disabling the button until the task finishes or throws.
        /// </summary>
        internal void SetNoteAction(System.Func<System.Threading.Tasks.Task> action, string description)
        {
            System.Windows.Automation.AutomationProperties.SetName(noteButton, "固定当前编辑内容为文字便签");
            noteButton.Visibility = toolbar.Visibility = toolbarHost.Visibility =
                System.Windows.Visibility.Visible;
            noteButton.ToolTip = description;
            RefreshNoteAction();
            noteButton.Click += async (s, e) =>
            {
                if (pinning) return;
                pinning = true;
                RefreshNoteAction();
                // finally clears pinning and re-enables the button even if the action throws; the
                // exception still propagates from the async handler.
                try { await action(); }
                finally { pinning = false; RefreshNoteAction(); }
            };
        }

        /// <summary>
        /// Enabled only when no action is running and the editor holds non-whitespace text.
        /// </summary>
        private void RefreshNoteAction()
        {
            noteButton.IsEnabled = !pinning && !string.IsNullOrWhiteSpace(Editor.Text);
        }

        /// <summary>
        /// The toolbar stays visible when preview is disabled if quick tools or the note button are
        /// present. enabled is set first, so the following SelectMode("源码") is accepted.
        /// </summary>
        internal void EnablePreview(bool value)
        {
            enabled = value;
            modes.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            toolbarHost.Visibility = toolbar.Visibility = (value || QuickTools.Children.Count > 0 ||
                noteButton.Visibility == System.Windows.Visibility.Visible)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (!value) SelectMode("源码");
        }

        /// <summary>
        /// Ignored after Dispose, and for non-source modes while preview is disabled. If
        /// ArrangeMode refuses "双栏" it calls SelectMode("源码") recursively; the outer call then
        /// continues using the already-updated mode field.
        /// </summary>
        internal void SelectMode(string value)
        {
            if (disposed || (!enabled && value != "源码")) return;
            mode = value;
            ArrangeMode();
            foreach (var button in buttons)
            {
                var selected = button.Tag as string == mode;
                if (button.IsChecked != selected) button.IsChecked = selected;
            }
            // The preview is refreshed with the current text and active only in modes other than
            // "源码".
            Preview.UpdateSource(Editor.Text);
            Preview.SetActive(mode != "源码");
            // Focus moves back to the editor only after the control is loaded.
            if (mode == "源码" && IsLoaded) Editor.Focus();
        }

        /// <summary>
        /// Split view is allowed before load or while the body height is unknown. Otherwise the
        /// body needs at least 140 height when the surface is at least 620 wide (side by side), or
        /// 280 when stacked: width 500 with body height 200 disallows it.
        /// </summary>
        private void ArrangeMode()
        {
            var split = !IsLoaded || body.ActualHeight <= 0 || body.ActualHeight >= (ActualWidth >= 620 ? 140 : 280);
            buttons[2].IsEnabled = split;
            buttons[2].ToolTip = split ? "同时查看源码和预览" : "编辑空间不足，请放大窗口或收起工具后使用双栏";
            if (mode == "双栏" && !split)
            {
                SelectMode("源码");
                return;
            }
            // Layout codes: 0 source only, 1 preview only, 2 side by side, 3 stacked. An unchanged
            // code skips the rebuild, so in split mode crossing the 620 width switches between 2
            // and 3.
            var layout = mode == "源码" ? 0 : mode == "预览" ? 1 :
                ActualWidth >= 620 ? 2 : 3;
            if (layout == bodyLayout) return;
            bodyLayout = layout;
            // Definitions are cleared and all three elements are reset to cell 0. Single-pane
            // modes therefore use one cell, with the unused elements collapsed.
            body.ColumnDefinitions.Clear();
            body.RowDefinitions.Clear();
            Editor.Visibility = mode == "预览" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            Preview.Visibility = mode == "源码" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            splitter.Visibility = mode == "双栏" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            foreach (System.Windows.UIElement element in new System.Windows.UIElement[] { Editor, Preview, splitter })
            {
                System.Windows.Controls.Grid.SetColumn(element, 0);
                System.Windows.Controls.Grid.SetRow(element, 0);
            }
            if (mode != "双栏")
            {
                return;
            }
            if (ActualWidth >= 620)
            {
                // Three columns of star, 5 and star. The editor stays in column 0, the splitter
                // resizes columns from column 1, and the preview sits in column 2.
                body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(5)
                });
                body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                System.Windows.Controls.Grid.SetColumn(splitter, 1);
                System.Windows.Controls.Grid.SetColumn(Preview, 2);
                splitter.ResizeDirection = System.Windows.Controls.GridResizeDirection.Columns;
                splitter.Width = 5;
                splitter.Height = double.NaN;
            }
            else
            {
                // Stacked equivalent: two star rows around a 5-high splitter row, with the preview
                // in row 2.
                body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(5) });
                body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                System.Windows.Controls.Grid.SetRow(splitter, 1);
                System.Windows.Controls.Grid.SetRow(Preview, 2);
                splitter.ResizeDirection = System.Windows.Controls.GridResizeDirection.Rows;
                splitter.Width = double.NaN;
                splitter.Height = 5;
            }
        }

        /// <summary>
        /// The spacer sits between the modes and the quick tools, taking the leftover width to push
        /// the tools and note button to the right end. Host 800 with modes 200, tools 300 and note
        /// 42 gives a spacer of 258.
        /// </summary>
        private void UpdateToolbarOverflow()
        {
            var spacer = System.Math.Max(0, toolbarHost.ActualWidth - modes.DesiredSize.Width -
                QuickTools.DesiredSize.Width - noteButton.DesiredSize.Width);
            // A NaN width compares false against 0.5, so it is tested explicitly to ensure the
            // first assignment happens.
            if (System.Math.Abs(toolSpacer.Width - spacer) > 0.5 || double.IsNaN(toolSpacer.Width))
                toolSpacer.Width = spacer;
            var available = toolbarHost.ActualWidth;
            // Overflow means the toolbar's desired width exceeds the host by more than one unit.
            // Each arrow is enabled only when it can still scroll, within 0.5 tolerance.
            var overflow = toolbar.Visibility == System.Windows.Visibility.Visible &&
                toolbar.DesiredSize.Width > available + 1;
            previousTools.Visibility = nextTools.Visibility = overflow ? System.Windows.Visibility.Visible :
                System.Windows.Visibility.Collapsed;
            previousTools.IsEnabled = ToolbarScroll.HorizontalOffset > 0.5;
            nextTools.IsEnabled = ToolbarScroll.HorizontalOffset < ToolbarScroll.ScrollableWidth - 0.5;
            // When everything fits, a leftover offset is reset so no tools stay scrolled out of
            // view.
            if (!overflow && ToolbarScroll.HorizontalOffset > 0)
                ToolbarScroll.ScrollToHorizontalOffset(0);
        }

        /// <summary>
        /// Caps the auxiliary row at (height - toolbar - 168) clamped to 86..128. Height 500 with a
        /// 40-high toolbar gives 128, height 300 gives 92, and height 250 gives 86. PropertiesHost
        /// is only limited while it is still a child of this surface.
        /// </summary>
        private void LimitAuxiliarySpace()
        {
            if (ActualHeight <= 0) return;
            var limit = System.Math.Max(86, System.Math.Min(128,
                ActualHeight - toolbar.ActualHeight - 168));
            if (System.Math.Abs(ToolsHost.MaxHeight - limit) > 0.5) ToolsHost.MaxHeight = limit;
            if (PropertiesHost.Parent == this && System.Math.Abs(PropertiesHost.MaxHeight - limit) > 0.5)
                PropertiesHost.MaxHeight = limit;
        }

        /// <summary>
        /// Set by Dispose and checked by SelectMode so mode changes stop after disposal.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Repeat calls return early. The first call detaches the text handler and disposes the
        /// preview pane.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Editor.TextChanged -= SourceChanged;
            Preview.Dispose();
        }
    }

    #endregion
}
