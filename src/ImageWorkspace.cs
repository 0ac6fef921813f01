/*
 * Lays out list items in a virtualized masonry grid that is also its own vertical scroll provider,
 * and adds a floating window for one image plus self-checks for image edits, OCR layout helpers,
 * QR decoding and bundled licence notices. MeasureOverride rebuilds the cached slot rectangles
 * only when the items or the width change. It then removes and creates containers for a band
 * around the viewport. ArrangeOverride places the realized containers shifted up by the scroll
 * offset. The line, page, wheel and bring-into-view calls all go through SetVerticalOffset, which
 * clamps the offset and requests a new measure. Item changes mark the layout dirty so the next
 * measure rebuilds it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using ZXing;

namespace BelvoFen
{
    // VirtualizingPanel reuses visible containers, so scroll jumps do not
    // recreate every measured column from zero. The virtual extent is computed
    // from cached item ratios and restored to the anchored item when the width changes.
    public sealed class ImageMasonryPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// Incremented once per full slot rebuild, so a caller can tell whether a measure pass
        /// reused the cached layout.
        /// </summary>
        internal int LayoutBuildCount { get; private set; }
        internal int Columns => columns;
        internal Rect[] Slots => slots;
        /// <summary>
        /// Snapshot of the items at the last rebuild, used to confirm that an anchor index still
        /// refers to the same object.
        /// </summary>
        private object[] layoutItems = new object[0];
        /// <summary>
        /// One rectangle per item, in unscrolled panel coordinates and index-aligned with the
        /// owner's Items.
        /// </summary>
        private Rect[] slots = new Rect[0];
        /// <summary>
        /// Running maximum of slot bottoms, so it never decreases; for bottoms 300, 200, 500 it
        /// holds 300, 300, 500, which allows a binary search for the first item that can reach the
        /// visible band.
        /// </summary>
        private double[] maximumBottoms = new double[0];
        private int columns = 1;
        /// <summary>
        /// Set by OnItemsChanged and cleared after a rebuild, so a change that keeps the item count
        /// still forces new slots.
        /// </summary>
        private bool layoutDirty = true;
        private double width;
        private double height;
        private double extent;
        /// <summary>
        /// Vertical scroll position, kept within 0 to extent minus viewport height.
        /// </summary>
        private double offset;

        protected override Size MeasureOverride(Size available)
        {
            var owner = ItemsControl.GetItemsOwner(this);
            if (owner == null) return new Size();
            int anchor = -1;
            double anchorPosition = 0;
            // An unbounded width falls back to the owner's actual width; the floor of 1 keeps the
            // column count and column width positive.
            double newWidth = double.IsInfinity(available.Width) ? Math.Max(1, owner.ActualWidth) : Math.Max(1, available.Width);
            // An anchor is captured only when the width really changes and an old layout exists,
            // because only then do slot positions move under the viewport.
            if (Math.Abs(newWidth - width) > 0.5 && slots.Length > 0)
            {
                // Prefer the live selection as the width anchor so keyboard
                // navigation remains stable across viewport or column changes.
                int selected = (owner as ListBox)?.SelectedIndex ?? -1;
                // Uses the selected item if its old slot intersects the viewport, otherwise the
                // lowest-indexed slot that does.
                anchor = selected >= 0 && selected < slots.Length && slots[selected].Bottom > offset && slots[selected].Top < offset + height
                    ? selected
                    : Array.FindIndex(slots, r => r.Bottom > offset && r.Top < offset + height);
                // anchorPosition is the anchor's distance below the viewport top, e.g. slot top
                // 1200 at offset 1000 gives 200; the anchor is dropped if the item at that index
                // is no longer the same object.
                if (anchor >= 0 && anchor < owner.Items.Count && layoutItems[anchor] == owner.Items[anchor]) anchorPosition = slots[anchor].Top - offset; else anchor = -1;
            }
            // Layout data is invalidated by model identity and width, not by
            // height or translation. Vertical scrolling only flips visibility.
            bool buildLayout = layoutDirty || slots.Length != owner.Items.Count || Math.Abs(newWidth - width) > 0.5;
            width = newWidth;
            height = double.IsInfinity(available.Height) ? Math.Max(1, owner.ActualHeight) : Math.Max(1, available.Height);
            if (buildLayout)
            {
                // One column per 220 units, at least one: width 700 gives 3 columns of (700 - 8) /
                // 3 ≈ 230.7 units each.
                columns = Math.Max(1, (int)(width / 220));
                double column = Math.Max(1, width - 8.0) / columns;
                var heights = new double[columns];
                slots = new Rect[owner.Items.Count];
                maximumBottoms = new double[slots.Length];
                for (int i = 0; i < slots.Length; i++)
                {
                    // Each item goes to the currently shortest column, the leftmost one on ties;
                    // because that minimum never decreases, slot tops are non-decreasing in index
                    // order.
                    int shortest = Array.IndexOf(heights, heights.Min());
                    // Picture height is the column's inner width times ImageView.Ratio, clamped to
                    // 80–260; with a 230.7 column and a factor of 0.5 it is 102.3, and the card
                    // adds 88 for its text.
                    double item = Math.Max(80, Math.Min(260, (column - 26) * ImageView.Ratio(owner.Items[i] as Clip)));
                    slots[i] = new Rect(4 + shortest * column, 4 + heights[shortest], column, item + 88);
                    heights[shortest] += item + 88;
                    // Keeps the running maximum so the lower-bound search further down stays
                    // valid.
                    maximumBottoms[i] = Math.Max(i == 0 ? 0 : maximumBottoms[i - 1], slots[i].Bottom);
                }
                layoutItems = owner.Items.Cast<object>().ToArray();
                // Restores the anchor to the same viewport distance, e.g. a new top of 900 minus
                // 200 gives an offset of 700, before the clamp below.
                if (anchor >= 0) offset = slots[anchor].Top - anchorPosition;
                // Tallest column plus an 8-unit bottom margin.
                extent = slots.Length == 0 ? 0 : heights.Max() + 8;
                layoutDirty = false;
                LayoutBuildCount++;
            }
            // Keep the viewport anchored when column width changes, then clamp
            // after the new virtual height has been computed.
            offset = Math.Max(0, Math.Min(offset, Math.Max(0, extent - height)));
            // Tells the ScrollViewer that the extent or offset may have changed so its scrollbar
            // updates.
            ScrollOwner?.InvalidateScrollInfo();
            _ = InternalChildren; // force the native panel child collection to initialize.
            var generator = ItemContainerGenerator;
            // The realized band reaches one viewport above and one below: offset 1000 and height
            // 600 give 400 to 2200.
            double visibleTop = Math.Max(0, offset - height), visibleBottom = offset + height * 2;
            // Preserve containers inside the viewport and prefetch band; discard
            // only templates whose cached slot is outside that deliberate band.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                var position = new GeneratorPosition(i, 0);
                int itemIndex = generator.IndexFromGeneratorPosition(position);
                if (itemIndex < 0 || itemIndex >= slots.Length || slots[itemIndex].Bottom < visibleTop || slots[itemIndex].Top > visibleBottom)
                {
                    // The generator entry is removed before the visual child so both collections
                    // stay aligned by position.
                    generator.Remove(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
            // Lower-bound search for the first index whose running maximum bottom reaches
            // visibleTop; every earlier item lies entirely above the band.
            int first = 0, last = slots.Length;
            while (first < last)
            {
                int middle = first + (last - first) / 2;
                if (maximumBottoms[middle] < visibleTop) first = middle + 1; else last = middle;
            }
            for (int item = first; item < slots.Length; item++)
            {
                var slot = slots[item];
                // Tops are non-decreasing, so once one starts below the band no later item can
                // intersect it.
                if (slot.Top > visibleBottom) break;
                // Items in shorter columns can still end above the band and are skipped rather
                // than ending the loop.
                if (slot.Bottom < visibleTop) continue;
                var position = generator.GeneratorPositionFromIndex(item);
                // A non-zero Offset means the item is not realized and sits after the child at
                // Index, so it is inserted at Index + 1; otherwise it is already at Index.
                int index = position.Offset == 0 ? position.Index : position.Index + 1;
                // The start is allowed on a realized item, so an existing container is returned
                // with isNew false and is only re-measured.
                using (generator.StartAt(position, GeneratorDirection.Forward, true))
                {
                    bool isNew;
                    var child = (UIElement)generator.GenerateNext(out isNew);
                    if (isNew)
                    {
                        if (index >= InternalChildren.Count) AddInternalChild(child);
                        else InsertInternalChild(index, child);
                        // Prepared after insertion so the container is already in the panel's
                        // child list when its template is applied.
                        generator.PrepareItemContainer(child);
                    }
                    child.Measure(slot.Size);
                }
            }
            // Reports the viewport size; the scrollable height is exposed through ExtentHeight
            // instead.
            return new Size(width, height);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                // Children without a valid slot, for example during an item change before the next
                // measure, are left unarranged.
                int itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                if (itemIndex < 0 || itemIndex >= slots.Length) continue;
                // Converts to viewport coordinates: a slot top of 1200 at offset 1000 is arranged
                // at 200.
                var slot = slots[itemIndex]; slot.Y -= offset;
                InternalChildren[i].Arrange(slot);
            }
            return finalSize;
        }
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            switch (args.Action)
            {
                // Remove and Replace report the containers at Position, Move at OldPosition.
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (args.ItemUICount > 0) RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    if (args.ItemUICount > 0) RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
            }
            // Every action, including Add and Reset, forces a full slot rebuild on the next
            // measure.
            layoutDirty = true; InvalidateMeasure();
        }
        /// <summary>
        /// Scrolls the least distance needed: a slot above the viewport is aligned to the top edge,
        /// and a slot below it to the bottom edge.
        /// </summary>
        protected override void BringIndexIntoView(int index) { if (index < 0 || index >= slots.Length) return; var slot = slots[index]; if (slot.Top < offset) SetVerticalOffset(slot.Top); else if (slot.Bottom > offset + height) SetVerticalOffset(slot.Bottom - height); }
        /// <summary>
        /// Climbs the visual tree to the panel's direct child, maps it to an item index and scrolls
        /// it into view; the rectangle is returned unchanged.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            DependencyObject child = visual;
            while (child != null && VisualTreeHelper.GetParent(child) != this) child = VisualTreeHelper.GetParent(child);
            int index = InternalChildren.IndexOf(child as UIElement);
            if (index >= 0) BringIndexIntoView(ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(index, 0)));
            return rectangle;
        }
        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public ScrollViewer ScrollOwner { get; set; }
        /// <summary>
        /// Extent width equals viewport width, so there is never horizontal scrolling, and the
        /// horizontal methods below do nothing.
        /// </summary>
        public double ExtentWidth => width;
        public double ExtentHeight => extent;
        public double ViewportWidth => width;
        public double ViewportHeight => height;
        public double HorizontalOffset => 0;
        public double VerticalOffset => offset;
        /// <summary>
        /// Changes under 0.1 units are ignored so repeated identical requests do not trigger
        /// another measure.
        /// </summary>
        public void SetVerticalOffset(double value)
        {
            value = Math.Max(0, Math.Min(value, Math.Max(0, extent - height)));
            if (Math.Abs(value - offset) < .1) return;
            offset = value; InvalidateMeasure(); ScrollOwner?.InvalidateScrollInfo();
        }
        public void SetHorizontalOffset(double value) { }
        /// <summary>
        /// A line is 40 units, a page is one viewport height and a wheel notch is 120 units.
        /// </summary>
        public void LineUp() => SetVerticalOffset(offset - 40);
        public void LineDown() => SetVerticalOffset(offset + 40);
        public void PageUp() => SetVerticalOffset(offset - height);
        public void PageDown() => SetVerticalOffset(offset + height);
        public void MouseWheelUp() => SetVerticalOffset(offset - 120);
        public void MouseWheelDown() => SetVerticalOffset(offset + 120);
        public void LineLeft() { }
        public void LineRight() { }
        public void PageLeft() { }
        public void PageRight() { }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
    }
    /// <summary>
    /// Floating reference image: a borderless, topmost window owned by the main window that shows
    /// one decoded image at up to 520 units on its longer side. It is dragged by the image and
    /// closed by double-click or Escape; the record itself is never touched.
    /// </summary>
    internal sealed class ReferenceImageWindow : Window
    {
        internal ReferenceImageWindow(Window owner, BitmapSource source)
        {
            Owner = owner;
            Title = "悬浮参考图";
            // Transparency needs the borderless style; the theme pass keeps this background clear.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            UseLayoutRounding = true;
            // Scaled down, never up, so the longer side fits 520 units and the ratio is kept.
            double scale = Math.Min(1, 520 / Math.Max(1, Math.Max(source.Width, source.Height)));
            // The 2 units make room for the 1-unit border on each side: a 1040×520 source scales
            // by 0.5 to 520×260 and gives a 522×262 window, and 80 is the minimum for each side.
            Width = Math.Max(80, source.Width * scale) + 2;
            Height = Math.Max(80, source.Height * scale) + 2;
            var image = new Image { Source = source, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            Content = new Border { Child = image, BorderThickness = new Thickness(1), BorderBrush = owner.TryFindResource("ListDivider") as Brush ?? Brushes.Gray, ToolTip = "拖动移动 · 双击或 Esc 关闭" };
            System.Windows.Automation.AutomationProperties.SetName(this, Title);
            // A second click closes; DragMove runs only while the left button is still held, as it
            // requires.
            MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) Close(); else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        }
    }
    /// <summary>
    /// Self-checks for the image workflow; each one reports a pass flag and a label through the
    /// supplied callback.
    /// </summary>
    internal static class ImageWorkflowChecks
    {
        /// <summary>
        /// Renders a 240×240 QR code with a 2-module margin into PNG bytes, so decoding can be
        /// checked without a camera or file.
        /// </summary>
        internal static byte[] QrFixture()
        {
            var writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240, Margin = 2 } };
            using (var bitmap = writer.Write("https://example.invalid/local-only"))
            using (var output = new MemoryStream()) { bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png); return output.ToArray(); }
        }
        internal static void Run(Action<bool, string> check)
        {
            // Fitting 400×200 into 200×200 scales by 0.5 to 200×100, centred with a 50-unit band
            // above.
            check(OcrTextLayout.Fit(new Size(400, 200), new Size(200, 200)) == new Rect(0, 50, 200, 100), "OCR fit includes letterbox offset");
            // x -5 clamps to 0 and the right edge stays 15; y 2.2 floors to 2 and the bottom 10.4
            // rounds up to 11, giving a height of 9.
            check(OcrTextLayout.Crop(new Rect(-5, 2.2, 20, 8.2), 40, 20) == new Int32Rect(0, 2, 15, 9), "Crop clamps and covers fractional edge pixels");
            bool emptyRejected = false; try { OcrTextLayout.Crop(Rect.Empty, 40, 20); } catch (ArgumentException) { emptyRejected = true; }
            check(emptyRejected, "Empty selection cannot export or redact");
            check(OcrTextLayout.MergeParagraphs("这是\n一段文字。\n下一段") == "这是一段文字。" + Environment.NewLine + "下一段", "OCR joins Chinese wraps and retains sentence boundary");
            check(OcrTextLayout.MergeParagraphs("hello\nworld\n\n1. item") == "hello world" + Environment.NewLine + Environment.NewLine + "1. item", "OCR joins Latin wraps and preserves blank paragraphs and lists");
            // 40×20 opaque white Bgra32 pixels; the stride is 40 × 4 = 160 bytes.
            var pixels = Enumerable.Repeat((byte)0xff, 4 * 40 * 20).ToArray();
            var source = BitmapSource.Create(40, 20, 96, 96, PixelFormats.Bgra32, null, pixels, 160);
            source.Freeze();
            var cropped = ImageEdits.Crop(source, new Rect(3, 4, 10, 8));
            check(cropped.PixelWidth == 10 && cropped.PixelHeight == 8, "Image crop dimensions equal selection");
            var rotated = ImageEdits.Rotate(source);
            check(rotated.PixelWidth == 20 && rotated.PixelHeight == 40, "Rotate swaps width and height");
            var redacted = ImageEdits.Draw(source, new Rect(5, 5, 10, 8), "mask", null, null, null);
            var output = new byte[pixels.Length];
            redacted.CopyPixels(output, 160, 0);
            // Bgra32 stores blue, green, red, alpha, so opaque black is 0, 0, 0, 255.
            check(Enumerable.Range(5, 8).All(y => Enumerable.Range(5, 10).All(x => output[(y * 40 + x) * 4] == 0 && output[(y * 40 + x) * 4 + 1] == 0 && output[(y * 40 + x) * 4 + 2] == 0 && output[(y * 40 + x) * 4 + 3] == 255)), "Solid redaction replaces every selected pixel with opaque black");
            var original = new byte[pixels.Length]; source.CopyPixels(original, 160, 0);
            check(original.SequenceEqual(pixels), "Editing never mutates original bitmap");
            check(output[0] == 255 && output[3] == 255, "Redaction preserves pixels outside selection");
            var highDpiPixels = Enumerable.Repeat((byte)0xff, 4 * 200 * 100).ToArray();
            var highDpi = BitmapSource.Create(200, 100, 192, 192, PixelFormats.Bgra32, null, highDpiPixels, 800);
            highDpi.Freeze();
            var highMask = ImageEdits.Draw(highDpi, new Rect(21.2, 19.8, 40.3, 22.1), "mask", null, null, null);
            var highOutput = new byte[highDpiPixels.Length];
            highMask.CopyPixels(highOutput, 800, 0);
            // At 192 DPI the rectangle is still read in pixels: 21.2 floors to 21 and 61.5 rounds
            // up to 62, 19.8 floors to 19 and 41.9 rounds up to 42.
            check(Enumerable.Range(0, 100).All(y => Enumerable.Range(0, 200).All(x => { int i = (y * 200 + x) * 4; bool exact = x >= 21 && x < 62 && y >= 19 && y < 42; return highOutput[i] == (exact ? 0 : 255) && highOutput[i + 1] == (exact ? 0 : 255) && highOutput[i + 2] == (exact ? 0 : 255) && highOutput[i + 3] == 255; })), "High-DPI redaction covers exactly outward-rounded source pixels with no outside changes");
            // Covers all four drag directions, so the arrowhead must follow the end point rather
            // than a fixed corner.
            foreach (var points in new[] { new[] { new Point(20, 20), new Point(170, 80) }, new[] { new Point(170, 80), new Point(20, 20) }, new[] { new Point(20, 80), new Point(170, 20) }, new[] { new Point(170, 20), new Point(20, 80) } })
            {
                var arrow = ImageEdits.Draw(highDpi, new Rect(points[0], points[1]), "arrow", null, points[0], points[1]);
                var arrowPixels = new byte[highDpiPixels.Length];
                arrow.CopyPixels(arrowPixels, 800, 0);
                // Counts pixels whose green byte is under 230 in a 37×37 window around a point,
                // clipped to the image; the arrowhead end must have more than 10 extra.
                Func<Point, int> nonWhite = p => Enumerable.Range(Math.Max(0, (int)p.Y - 18), Math.Min(100, (int)p.Y + 19) - Math.Max(0, (int)p.Y - 18)).Sum(y => Enumerable.Range(Math.Max(0, (int)p.X - 18), Math.Min(200, (int)p.X + 19) - Math.Max(0, (int)p.X - 18)).Count(x => arrowPixels[(y * 200 + x) * 4 + 1] < 230));
                check(nonWhite(points[1]) > nonWhite(points[0]) + 10, "Arrowhead follows the dragged endpoint " + points[0] + " to " + points[1]);
            }
            bool invalidText = false; try { ImageEdits.Draw(highDpi, new Rect(10, 10, 10, 10), "text", "Text", null, null); } catch (ArgumentException) { invalidText = true; }
            check(invalidText, "Tiny text region is rejected instead of committing invisible annotation");
            var decoded = ImageEdits.Decode(ImageEdits.Encode(redacted));
            check(decoded.PixelWidth == 40 && decoded.PixelHeight == 20, "Edited PNG roundtrip retains dimensions");
            var clip = new Clip { Png = ImageEdits.Encode(source), Source = "Synthetic" };
            var result = ImageEdits.Output(clip, redacted);
            check(result.Temporary && result.HasSources(new[] { clip }) && !result.HasSources(new Clip[0]), "Image output tracks original source and remains temporary");
            check(QrTools.Decode(QrFixture()) == "https://example.invalid/local-only", "Offline QR roundtrip decodes without visiting content");
            // The all-white source must yield null rather than a guessed value.
            check(QrTools.Decode(clip.Png) == null, "Blank image produces no invented QR result");
            check(EmbeddedLibraries.Notices().Contains("Apache License"), "Single-file distribution includes third-party licence");
        }
    }
}
