/*
 * Switches the clip history between its ordinary list and a masonry card layout for the 图片
 * category, and keeps the reading position when the layout is toggled. ApplyImageView swaps the
 * list's panel and row template from the stored per-scene preference, while MoveImageCard steers
 * selection by the slot rectangles of the realized ImageMasonryPanel. RunImagePerformanceChecks
 * fills the history with 1000 generated image clips and measures cold layout, scrolling, cache
 * limits and warm rebinding. It writes a report beside previewPath and, on any failed check,
 * closes the window and shuts the application down with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;

namespace BelvoFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the selected clip when its row overlaps the viewport, otherwise the first
        /// realized row that does, or null when no scroll viewer or viewport is found. A row counts
        /// as visible if any part overlaps: top -40 and height 100 in viewport coordinates give
        /// bottom 60 &gt; 0, so it passes.
        /// </summary>
        Clip VisibleImageAnchor()
        {
            var scroll = FindScroll(HistoryList);
            var viewport = scroll == null ? null : FindViewport(scroll);
            if (viewport == null) return null;
            Func<Clip, bool> visible = item =>
            {
                var row = HistoryRow(item);
                if (row == null || !row.IsVisible) return false;
                var bounds = row.TransformToAncestor(viewport).TransformBounds(new Rect(new Point(), row.RenderSize));
                return bounds.Bottom > 0 && bounds.Top < viewport.ActualHeight;
            };
            return selected != null && visible(selected)
                ? selected
                : RealizedHistoryRows().Select(x => (Clip)x.DataContext).FirstOrDefault(visible);
        }

        private async void ImageView_Click(object sender, RoutedEventArgs e)
        {
            if (filter != "图片" || locked || exiting || sending) return;
            var anchor = VisibleImageAnchor();
            // The anchor's distance from the list top is taken before the layout changes, so the
            // same screen position can be restored afterwards.
            double top = anchor == null ? 0 : HistoryRow(anchor).TranslatePoint(new Point(), HistoryList).Y;
            ImageView.SetCards(preferences, scene, !ImageView.Cards(preferences, scene));
            Refresh();
            // Kept so the deferred step can tell whether a later refresh replaced the items and,
            // if so, do nothing.
            object source = HistoryList.ItemsSource;
            // ContextIdle lets the new panel finish layout before the row is measured again.
            if (anchor != null) Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                if (source != HistoryList.ItemsSource || !HistoryList.Items.Contains(anchor)) return;
                ScrollHistoryIntoView(anchor);
                HistoryList.UpdateLayout();
                var row = HistoryRow(anchor);
                var scroll = FindScroll(HistoryList);
                // Shifts the offset by the row's new position minus its old one: if the row was at
                // 120 and sits at 40 after being scrolled into view, the offset drops by 80. The
                // result is clamped at 0.
                if (row != null && scroll != null) scroll.ScrollToVerticalOffset(Math.Max(0,
                    scroll.VerticalOffset + row.TranslatePoint(new Point(), HistoryList).Y - top));
                InvalidateViewportKeys();
            }));
            // In preview mode nothing is saved; a failed save only sets a status message and
            // leaves the new layout in place.
            if (!preview && !await vault.SavePreferences(preferences))
                SetStatus("图片布局已切换，但保存失败，下次打开可能恢复原布局。", false);
        }
        // Whether the list shows image cards; the markup's list panel and row template are kept so
        // that leaving cards restores exactly them.
        bool imageCardsActive;
        /// <summary>
        /// The card panel template is built once on first use and then reused.
        /// </summary>
        ItemsPanelTemplate listItemsPanel, imageCardsPanel;
        DataTemplate listItemTemplate;

        /// <summary>
        /// Cards are offered only in the 图片 category and shown when the current scene prefers them;
        /// every other category keeps the ordinary list and hides the layout button.
        /// </summary>
        void ApplyImageView()
        {
            imageCardsActive = filter == "图片" && ImageView.Cards(preferences, scene);
            ImageViewButton.Visibility = filter == "图片" ? Visibility.Visible : Visibility.Collapsed;
            // A null template marks the first call, so the markup's panel and template are
            // captured before either is overwritten.
            if (listItemTemplate == null) { listItemsPanel = HistoryList.ItemsPanel; listItemTemplate = HistoryList.ItemTemplate; }
            HistoryList.ItemsPanel = imageCardsActive ? imageCardsPanel ??= new ItemsPanelTemplate(new FrameworkElementFactory(typeof(ImageMasonryPanel))) : listItemsPanel;
            HistoryList.ItemTemplate = imageCardsActive ? (DataTemplate)FindResource("ImageCardTemplate") : listItemTemplate;
        }

        /// <summary>
        /// Arrow keys follow the card geometry, not the item order: left and right go to the nearest
        /// card of the neighbouring column, up and down to the next card of the same column, Home
        /// and End to the first and last card.
        /// </summary>
        void MoveImageCard(System.Windows.Input.Key key)
        {
            // Returns without action when cards are inactive, since the panel is then null, or
            // when no slots exist. Slots are indexed like the items, so the selected index
            // addresses the current card directly.
            var panel = imageCardsActive ? VisualElements(HistoryList).OfType<ImageMasonryPanel>().FirstOrDefault() : null;
            bool vertical = key == System.Windows.Input.Key.Up || key == System.Windows.Input.Key.Down;
            bool forward = key == System.Windows.Input.Key.Down || key == System.Windows.Input.Key.Right;
            if (panel == null || panel.Slots.Length == 0) return;
            Rect[] slots = panel.Slots;
            int current = HistoryList.SelectedIndex;
            // Home gives 0 and End gives the last slot, and a selection out of range falls back to
            // 0; -1 means the target is found from geometry below.
            int next = key == System.Windows.Input.Key.Home ? 0 : key == System.Windows.Input.Key.End ? slots.Length - 1 : current < 0 || current >= slots.Length ? 0 : -1;
            if (next < 0)
            {
                Rect from = slots[current];
                double middle = from.Top + from.Height / 2;
                // Columns share one Left value, so half a pixel separates "same column" from the
                // neighbouring ones.
                next = vertical
                    ? Enumerable.Range(0, slots.Length).Where(i => Math.Abs(slots[i].Left - from.Left) < .5 && (forward ? slots[i].Top > from.Top : slots[i].Top < from.Top))
                        .OrderBy(i => Math.Abs(slots[i].Top - from.Top)).DefaultIfEmpty(current).First()
                    : Enumerable.Range(0, slots.Length).Where(i => forward ? slots[i].Left > from.Left + .5 : slots[i].Left < from.Left - .5)
                        .OrderBy(i => Math.Abs(slots[i].Left - from.Left)).ThenBy(i => Math.Abs(slots[i].Top + slots[i].Height / 2 - middle)).DefaultIfEmpty(current).First();
            }
            // Focus is read before the selection and scroll position change.
            bool focused = HistoryList.IsKeyboardFocusWithin;
            HistoryList.SelectedIndex = next;
            var item = (Clip)HistoryList.Items[next];
            ScrollHistoryIntoView(item);
            // Focus follows only when it was already in the list, so browsing from the search box
            // keeps typing there.
            if (focused) HistoryRow(item)?.Focus();
        }

        /// <summary>
        /// Renders a solid rectangle with a centred white ellipse at 96 DPI and returns it as PNG
        /// bytes. The horizontal radius is w/4 and the vertical radius is min(w, h)/4.
        /// </summary>
        static byte[] MasonryFixture(int w, int h, System.Windows.Media.Color color)
        {
            var draw = new DrawingVisual();
            using (var c = draw.RenderOpen()) {
                c.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, w, h));
                c.DrawEllipse(Brushes.White, null, new Point(w / 2.0, h / 2.0), w / 4.0, Math.Min(w, h) / 4.0);
            }
            var render = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            render.Render(draw);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(render));
            using (var stream = new MemoryStream()) { encoder.Save(stream); return stream.ToArray(); }
        }

        async Task<bool> RunImagePerformanceChecks()
        {
            var report = new List<string>();
            // Each result is recorded first; a failure then throws, so the catch block writes the
            // report up to that point.
            Action<bool, string> check = (ok, name) =>
            {
                report.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            Func<Task> readyImages = async () =>
            {
                // Polls up to 200 times at 20 ms each until every visible image bound to a clip
                // holds a bitmap wider than one pixel.
                for (int t = 0; t < 200; t++) {
                    await Task.Delay(20); UpdateLayout();
                    var images = VisualElements(HistoryList).OfType<System.Windows.Controls.Image>()
                        .Where(x => x.IsVisible && AsyncCardPreview.GetItem(x) != null).ToArray();
                    if (images.Length > 0 && images.All(x => x.Source is BitmapSource b && b.PixelWidth > 1)) return;
                }
                throw new InvalidOperationException("Visible image decode timeout");
            };
            try {
                // Detaches the hover handler so pointer movement during the run does not act on
                // rows.
                HistoryList.PreviewMouseMove -= HistoryHover_Move;
                history.Items.Clear(); queue.Clear(); SearchBox.Clear(); filter = "图片"; previewOpen = previewPinned = false;
                Width = 700; Height = 760;
                var samples = new[] { MasonryFixture(1600, 900, System.Windows.Media.Colors.SteelBlue),
                    MasonryFixture(900, 1600, System.Windows.Media.Colors.SeaGreen), MasonryFixture(600, 3000, System.Windows.Media.Colors.IndianRed) };
                // 1000 clips cycle through the three fixtures, each Created one second earlier
                // than the previous one.
                for (int i = 0; i < 1000; i++)
                    history.Items.Add(new Clip { Kind = "图片", Png = samples[i % 3], Text = "图片 " + i,
                        Created = DateTime.UtcNow.AddSeconds(-i) });
                // Cards are forced on and the preview cache is emptied so the first measurement
                // starts cold.
                ImageView.SetCards(preferences, scene, true); PreviewCache.Clear();
                var time = Stopwatch.StartNew(); Refresh(); UpdateLayout();
                report.Add("coldLayoutMs=" + time.ElapsedMilliseconds);
                await readyImages();
                report.Add("coldVisibleReadyMs=" + time.ElapsedMilliseconds);
                var panel = VisualElements(HistoryList).OfType<ImageMasonryPanel>().Single();
                int builds = panel.LayoutBuildCount;
                var samplesMs = new List<double>();
                int peakRows = 0; long peakCache = 0;
                // Two passes of 80 steps of 225 px, covering offsets 0 to 17775. Each step times
                // layout and tracks peak realized rows and cache bytes.
                for (int cycle = 0; cycle < 2; cycle++)
                    for (int i = 0; i < 80; i++) {
                        time.Restart(); panel.SetVerticalOffset(i * 225); HistoryList.UpdateLayout();
                        samplesMs.Add(time.Elapsed.TotalMilliseconds); await Task.Delay(15);
                        peakRows = Math.Max(peakRows, VisualElements(HistoryList).OfType<ListBoxItem>().Count());
                        peakCache = Math.Max(peakCache, PreviewCache.Bytes);
                    }
                await readyImages();
                // An unchanged build count shows that scrolling reused the computed slots.
                check(panel.LayoutBuildCount == builds, "连续滚动没有重建全部图片布局");
                check(peakRows < 60, "连续滚动保持容器虚拟化");
                check(peakCache <= PreviewCache.Limit && PreviewCache.Count <= 256, "图片缓存保持24MiB及256项上限");
                samplesMs.Sort();
                // With 160 samples, the median is index 80 and the 95th percentile is index 152 of
                // the sorted list.
                report.Add("scrollLayoutMedianMs=" + samplesMs[samplesMs.Count / 2].ToString("F2", CultureInfo.InvariantCulture));
                report.Add("scrollLayoutP95Ms=" + samplesMs[(int)(samplesMs.Count * 0.95)].ToString("F2", CultureInfo.InvariantCulture));
                report.Add("peakRealizedRows=" + peakRows);
                report.Add("peakCacheBytes=" + peakCache);
                panel.SetVerticalOffset(0); UpdateLayout(); await readyImages();
                var visible = VisualElements(HistoryList).OfType<System.Windows.Controls.Image>()
                    .Where(x => x.IsVisible && AsyncCardPreview.GetItem(x) != null).ToArray();
                time.Restart();
                // Clearing and restoring each image's item re-runs its binding; right after layout
                // every source must already be set from cache.
                foreach (var image in visible) { var item = AsyncCardPreview.GetItem(image); AsyncCardPreview.SetItem(image, null); AsyncCardPreview.SetItem(image, item); }
                UpdateLayout(); check(visible.All(x => x.Source is BitmapSource), "已缓存的可见图片同步命中无需等待解码");
                report.Add("warmVisibleRebindMs=" + time.Elapsed.TotalMilliseconds.ToString("F2", CultureInfo.InvariantCulture));
                // After the window is hidden and the cache emptied, it waits 300 ms and checks
                // that nothing refilled the cache.
                Hide(); PreviewCache.Clear(); await Task.Delay(300);
                check(PreviewCache.Bytes == 0 && PreviewCache.Count == 0, "隐藏并清空缓存后后台任务不会重新填充");
                Show(); await readyImages();
                // Contains compares the byte arrays by reference, so every clip must still hold
                // one of the three fixture instances.
                check(history.Items.Count == 1000 && history.Items.All(x => samples.Contains(x.Png)), "回收与重载保留全部原图");
                report.Add("Scope: synthetic WPF layout and async decoding; 1000 IDs share three PNG fixtures. Excludes native scroll/input latency and process-wide memory. Cache accounting is decoded bitmap bytes, not total memory.");
                // ChangeExtension with "checks.txt" turns a path such as a.png into a.checks.txt.
                System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), report);
                return true;
            } catch (Exception error) {
                // The report so far plus the exception text is saved before quitting is set and
                // the application exits with code 1.
                System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), report.Concat(new[] { "FAIL " + error }));
                quitting = true; Close(); System.Windows.Application.Current.Shutdown(1); return false;
            }
        }
    }
}
