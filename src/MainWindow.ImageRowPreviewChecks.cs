/*
 * Seeds the history with sample image clips and one text clip, then runs a scripted series of UI
 * checks against them. Each check adds a PASS or FAIL line, and the results are written to a text
 * file next to previewPath. The checks read the first image clip in history, so
 * SeedImagePreviewPolish has to run before RunImagePreviewPolishChecks. Reference-image windows
 * are tracked in referenceWindows, with each window mapped to its source clip.
 * ReferenceImage_Click adds entries, PruneReferences closes windows whose clips have left history,
 * and ActiveModal ignores these windows when it looks for a modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        private void SeedImagePreviewPolish()
        {
            // Clears history, queue and the preview cache first, so the later cache-limit and
            // queue-order checks see only what this method adds.
            history.Items.Clear();
            queue.Clear();
            PreviewCache.Clear();
            // Outside "sidebartoggle" modes the scene is always "设计师". Inside them the prefix
            // decides: for example "developer-sidebartoggle" gives "程序员", and an unmatched prefix
            // gives "日常办公".
            scene = previewMode.Contains("sidebartoggle")
                ? (previewMode.StartsWith("developer") ? "程序员"
                    : previewMode.StartsWith("designer") ? "设计师" : "日常办公")
                : "设计师";
            ScenePicker.SelectedItem = scene;
            preferences.ShowTools = true;
            ApplyQuickPanel();
            Height = 780;
            // Narrow modes replace the 780 height set just above with a 476 × 600 window.
            if (previewMode.Contains("narrow"))
            {
                Width = 476;
                Height = 600;
            }

            // Fixture PNGs are read from a folder beside the executable. A missing portrait or
            // landscape file is skipped, so the seeded history can hold two, three or four clips.
            var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview-fixtures");
            var longDocument = LongDocumentFixture();
            // Added before every other clip, so the checks that pick the first clip with a Png get
            // this rendered long document. Its label matches the 1440 × 5760 pixels that
            // LongDocumentFixture produces.
            history.Items.Add(new Clip
            {
                Kind = "图片",
                Png = longDocument,
                Text = "1440 × 5760",
                Source = "长文档示例",
                Created = DateTime.UtcNow.AddMinutes(-2)
            });
            foreach (var fixture in new[] { "portrait", "landscape" })
            {
                var path = Path.Combine(directory, fixture + ".png");
                if (!File.Exists(path)) continue;
                var bytes = File.ReadAllBytes(path);
                // The label is built from the decoded size, with each dimension truncated to an
                // int.
                var size = ImageExportTools.Dimensions(bytes);
                history.Items.Add(new Clip
                {
                    Kind = "图片",
                    Png = bytes,
                    Text = ((int)size.Width) + " × " + ((int)size.Height),
                    Source = fixture == "portrait" ? "竖屏截图示例" : "设置中心示例",
                    Created = DateTime.UtcNow.AddMinutes(fixture == "portrait" ? -4 : -6)
                });
            }
            // This clip has no Png, so every Png != null filter in the checks skips it.
            history.Items.Add(new Clip
            {
                Text = "设计交付清单 · 主视觉、图标与导出素材",
                Source = "文字示例",
                Created = DateTime.UtcNow.AddMinutes(-8)
            });
        }

        /// <summary>
        /// Builds a 720 × 2880 DIP card-style document off screen and renders it to PNG bytes. At
        /// 192 DPI each DIP becomes 2 pixels, so the output is 1440 × 5760, a 4:1 ratio that the
        /// large-preview check relies on.
        /// </summary>
        private static byte[] LongDocumentFixture()
        {
            var documentHost = new StackPanel
            {
                Width = 720,
                Height = 2880,
                Background = new SolidColorBrush(Color.FromRgb(244, 247, 250))
            };
            var header = new StackPanel { Margin = new Thickness(36, 30, 36, 20) };
            header.Children.Add(new TextBlock
            {
                Text = "项目交付清单",
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 32,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(34, 45, 61))
            });
            header.Children.Add(new TextBlock
            {
                Text = "视觉设计 / 本周交付",
                FontSize = 20,
                Foreground = Brushes.SlateGray,
                Margin = new Thickness(0, 12, 0, 0)
            });
            documentHost.Children.Add(header);

            foreach (var heading in new[]
            {
                "01  主视觉与色彩规范",
                "02  图标与界面组件",
                "03  多端尺寸与适配",
                "04  导出素材与命名",
                "05  交付前检查",
                "06  项目说明与归档"
            })
            {
                var row = new StackPanel { Margin = new Thickness(24) };
                row.Children.Add(new TextBlock
                {
                    Text = heading,
                    FontFamily = new FontFamily("Microsoft YaHei UI"),
                    FontSize = 25,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.DarkSlateGray
                });
                foreach (var note in new[] { "确认使用场景与内容层级", "核对尺寸、颜色与留白", "检查命名和最终输出文件" })
                {
                    row.Children.Add(new TextBlock
                    {
                        Text = note,
                        FontFamily = new FontFamily("Microsoft YaHei UI"),
                        FontSize = 22,
                        Foreground = Brushes.SlateGray,
                        Margin = new Thickness(0, 20, 0, 0)
                    });
                }
                documentHost.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(220, 227, 235)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(32, 0, 32, 22),
                    Child = row
                });
            }

            // The panel is in no window, so it is measured and arranged by hand here. Without that
            // it would have no laid-out size for RenderTargetBitmap to draw.
            documentHost.Measure(new Size(720, 2880));
            documentHost.Arrange(new Rect(0, 0, 720, 2880));
            documentHost.UpdateLayout();
            // 720 × 192/96 = 1440 wide and 2880 × 192/96 = 5760 tall, which keeps the render size
            // equal to the panel's DIP size times 2.
            var bitmap = new RenderTargetBitmap(1440, 5760, 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(documentHost);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private async Task RunImagePreviewPolishChecks()
        {
            var checks = new List<string>();
            // A failed check only records a line and never stops the run, so every later check
            // still executes.
            Action<bool, string> check = (ok, name) => checks.Add((ok ? "PASS " : "FAIL ") + name);

            var landscape = ListImageLayout.ForSize(1200, 800);
            var portrait = ListImageLayout.ForSize(720, 1280);
            var longImage = ListImageLayout.ForSize(720, 2880);
            // Expected regions per shape: landscape 1200 × 800 is left whole, portrait 720 × 1280
            // keeps a 720 × 612 top region, and a 720 × 2880 long image keeps 720 × 360, which is
            // 2:1.
            check(!landscape.Cropped && landscape.Region == new Int32Rect(0, 0, 1200, 800),
                "Landscape preview keeps the whole original image");
            check(portrait.Cropped && portrait.Region == new Int32Rect(0, 0, 720, 612)
                  && portrait.Label.Contains("竖图"),
                "Portrait preview widens a clearly labelled top region");
            check(longImage.Cropped && longImage.Region == new Int32Rect(0, 0, 720, 360)
                  && longImage.Label.Contains("长图"),
                "Long screenshot previews a bounded 2:1 top region");
            // Edge sizes: a 1 × 10000 image must still yield a region of height 1, and a 32 × 32
            // image must not be cropped.
            var tiny = ListImageLayout.ForSize(1, 10000);
            check(tiny.Region.Height == 1 && !ListImageLayout.ForSize(32, 32).Cropped,
                "Very narrow and tiny image regions stay valid");

            var image = history.Items.First(x => x.Png != null);
            // The bytes are copied before the preview is decoded, so the comparison below catches
            // any in-place change ListPreviewImage makes to the clip's Png.
            var originalBytes = (byte[])image.Png.Clone();
            var decoded = image.ListPreviewImage;
            // For the 1440-wide long document, a 2:1 top region is 1440 × 720, and the expected
            // decoded preview is 960 × 480, which keeps that 2:1 ratio.
            check(decoded.PixelWidth == 960 && decoded.PixelHeight == 480,
                "Decoder crops and downsamples the high-DPI original before caching");
            check(image.Png.AsSpan().SequenceEqual(originalBytes),
                "List preview preserves the original PNG bytes");

            HistoryList.SelectedItem = image;
            HistoryList.ScrollIntoView(image);
            HistoryList.UpdateLayout();
            // The pause gives the list time to create the row container and settle layout before
            // ContainerFromItem and the size reads below.
            await Task.Delay(450);
            var item = (ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromItem(image);
            var visualElements = VisualElements(item).ToArray();
            var visualImage = (Image)visualElements.Single(x => x.Name == "GalleryImage");
            // The height limit is 136 for the comfortable density and 104 otherwise, and the check
            // allows 1 unit of rounding.
            var comfortableDensity = NormalizeDensity(preferences.Density) == "舒适";
            var maximumHeight = comfortableDensity ? 136.0 : 104.0;
            check(visualImage.IsVisible && visualImage.ActualWidth >= 180 && visualImage.ActualHeight <= maximumHeight + 1,
                "Long-image preview stays wide and inside the density height limit");
            check(item.ActualHeight < (comfortableDensity ? 230 : 190),
                "Image row reduces the old density-specific selected block height");
            check(((TextBlock)visualElements.Single(x => x.Name == "RowMeta")).Text.Contains("顶部预览")
                  && image.ListImageHint.Contains("空格"),
                "Cropped previews are visibly labelled and explain full-image access");
            // "Row" is looked up inside the item's control template. Brushes are compared as
            // strings, so only equal colors count, not the same instance.
            var selectedRow = (Border)item.Template.FindName("Row", item);
            check(selectedRow.Background.ToString() == FindResource("HistoryRowSelected").ToString()
                  && selectedRow.BorderBrush.ToString() == FindResource("HistoryRowSelectedBorder").ToString(),
                "Selected history row combines a subtle surface with its continuous boundary");

            // Height and image position are recorded before focus, so the checks after Focus can
            // require exact equality.
            var beforeHeight = item.ActualHeight;
            var imageCoordinates = visualImage.TranslatePoint(new System.Windows.Point(), item);
            item.Focus();
            HistoryList.UpdateLayout();
            check(item.ActualHeight == beforeHeight && visualImage.TranslatePoint(new System.Windows.Point(), item) == imageCoordinates,
                "Keyboard focus and action reveal do not move the image");

            // Called with null arguments, so it acts on the current selection, the long document.
            // Its full image must keep the 5760/1440 = 4 ratio within 0.02.
            LargePreview_Click(null, null);
            HistoryList.UpdateLayout();
            var large = DetailImage.Source as BitmapSource;
            check(large != null && Math.Abs((double)large.PixelHeight / large.PixelWidth - 4) < 0.02,
                "Large preview still contains the full tall original");
            ClosePreview_Click(null, null);

            // The queue-order preference is saved here and restored after the queue is cleared, so
            // this check leaves settings and queue as it found them.
            var oldOrder = preferences.QueueClickOrder;
            // Takes the first two image clips in history order: the long document and, when its
            // fixture exists, the portrait sample.
            var selectedImages = history.Items.Where(x => x.Png != null).Take(2).ToArray();
            HistoryList.SelectedItems.Clear();
            foreach (var selectedImage in selectedImages) HistoryList.SelectedItems.Add(selectedImage);
            preferences.QueueClickOrder = true;
            UpdateQuickHints();
            QueueAdd_Click(null, null);
            HistoryList.UpdateLayout();
            visualElements = VisualElements(item).ToArray();
            check(visualElements.Single(x => x.Name == "ImageQueueOrderHint").IsVisible
                  && !visualElements.Single(x => x.Name == "QueueOrderBadge").IsVisible,
                "Image multi-selection places queue order in the header rather than over the preview");
            check(queue.Items.Select(x => x.Id).SequenceEqual(selectedImages.Select(x => x.Id)),
                "Image layout preserves selected queue order");
            queue.Clear();
            UpdateQueue();
            preferences.QueueClickOrder = oldOrder;

            HistoryList.SelectedItems.Clear();
            HistoryList.SelectedItem = image;
            HistoryList.ScrollIntoView(image);
            HistoryList.UpdateLayout();
            await Task.Delay(450);
            // After reselection and reflow there must be no pending viewport update, and the
            // numeric targets must equal the visible quick items in order.
            check(!viewportPending && viewportKeys.SequenceEqual(VisibleQuickItems()),
                "Numeric targets match the complete visible rows after reflow");
            check(PreviewCache.Bytes <= PreviewCache.Limit,
                "Decoded image previews stay inside the existing cache limit");
            // In "portraitselected" modes the run ends with the second history item selected. That
            // is the portrait sample when its file exists, otherwise the next seeded clip.
            if (previewMode.Contains("portraitselected") && history.Items.Count > 1)
            {
                HistoryList.SelectedItems.Clear();
                HistoryList.SelectedItem = history.Items[1];
                HistoryList.UpdateLayout();
                await Task.Delay(450);
            }

            // Results go to previewPath with its extension replaced by "txt", one PASS or FAIL
            // line per check.
            File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks);
        }

        /// <summary>
        /// Returns the last visible owned window that is not a reference window, or null when there
        /// is none, so open reference images never count as the active modal.
        /// </summary>
        private Window ActiveModal
        {
            get
            {
                return OwnedWindows.Cast<Window>()
                    .LastOrDefault(w => w.IsVisible && !referenceWindows.ContainsKey(w));
            }
        }

        private void PruneReferences()
        {
            // Iterates over a snapshot because closing a window runs its Closed handler, which
            // removes the entry from referenceWindows during the loop.
            foreach (var pair in referenceWindows.ToArray())
                if (!pair.Value.HasSources(history.Items)) pair.Key.Close();
        }

        private void ReferenceImage_Click(object sender, RoutedEventArgs e)
        {
            var item = selected;
            // Does nothing for a missing selection, a non-image clip, or when the window is locked
            // or exiting.
            if (item?.Png == null || locked || exiting) return;
            // At most three reference windows can be open at once. A fourth request only shows a
            // status message.
            if (referenceWindows.Count >= 3)
            {
                SetStatus("最多同时显示 3 张参考图，请先关闭一张。", false);
                return;
            }

            BitmapSource source;
            try
            {
                // If decoding throws for any reason, the same status message is shown and no
                // window is created.
                source = ImageEdits.Decode(item.Png);
            }
            catch
            {
                SetStatus("图片无法打开或超过编辑尺寸限制。", false);
                return;
            }

            var dialog = new ReferenceImageWindow(this, source);
            // The window is mapped to its source clip so PruneReferences can close it once that
            // clip leaves history. The Closed handler removes the entry however the window gets
            // closed.
            referenceWindows.Add(dialog, item);
            dialog.Closed += (closedSender, closedArgs) => referenceWindows.Remove(dialog);
            RenderFeatureDialog(dialog, null, null);
            dialog.Show();
        }
    }
}
