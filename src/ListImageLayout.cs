/*
 * Works out how image clips are previewed in the list and decodes just that part. ListImageLayout
 * reads width and height, straight from the PNG header when it can, and for tall images keeps only
 * a top strip whose height depends on the width. ImageView keeps the per-scene choice between card
 * and list view in Preferences and gives an aspect ratio from the PNG header.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
    internal struct ListImageLayout
    {
        internal int Width, Height;
        internal System.Windows.Int32Rect Region;
        internal string Label;
        /// <summary>
        /// True when ForSize shortened the preview to a top strip.
        /// </summary>
        internal bool Cropped { get { return Region.Height < Height; } }
        internal static ListImageLayout FromBytes(byte[] png)
        {
            // Fast header read for PNG data; otherwise decode normally.
            if (png != null && png.Length >= 24 && png[0] == 0x89 && png[1] == 0x50 && png[2] == 0x4E && png[3] == 0x47)
            {
                // Bytes 16–23 of a PNG are the IHDR width and height, big-endian; a value with its
                // top bit set reads as negative and falls back to a full decode.
                int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                if (width > 0 && height > 0) return ForSize(width, height);
            }
            using (var stream = new MemoryStream(png))
            {
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                return ForSize(frame.PixelWidth, frame.PixelHeight);
            }
        }
        internal System.Windows.Media.Imaging.BitmapSource Decode(byte[] png)
        {
            using (var stream = new MemoryStream(png))
            {
                // Ask WIC for a scaled crop of the preview region.
                var image = new BitmapImage();
                // SourceRect limits decoding to the preview strip, and OnLoad lets the stream
                // close once EndInit returns.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.SourceRect = Region;
                // Setting only the width caps decoded width at 960 and keeps the aspect ratio.
                image.DecodePixelWidth = Math.Min(960, Width); image.StreamSource = stream; image.EndInit(); image.Freeze();
                return image;
            }
        }
        internal static ListImageLayout ForSize(int width, int height)
        {
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException();
            double ratio = (double)height / width;
            bool longImage = ratio > 2.4, tall = ratio > 1.25;
            // E.g. 1000×3000 (ratio 3) is long and previews 500 rows, 1000×1500 (ratio 1.5) is
            // tall and previews 850, and 1000×1000 shows all rows.
            int previewHeight = tall ? Math.Min(height, Math.Max(1, (int)Math.Round(width * (longImage ? .5 : .85)))) : height;
            return new ListImageLayout { Width = width, Height = height, Region = new System.Windows.Int32Rect(0, 0, width, previewHeight), Label = longImage ? "长图 · 顶部预览" : tall ? "竖图 · 顶部预览" : "图片" };
        }
    }
    public static class ImageView
    {
        /// <summary>
        /// On first use the per-scene map is seeded with the single older flag for the current
        /// scene; a scene not in the map reads as false.
        /// </summary>
        internal static bool Cards(Preferences p, string scene) { if (p.ImageCardViews == null) p.ImageCardViews = new System.Collections.Generic.Dictionary<string, bool> { { SceneTools.Normalize(p.Scene), p.ImageCardView } }; bool value; return p.ImageCardViews.TryGetValue(SceneTools.Normalize(scene), out value) && value; }
        /// <summary>
        /// Cards is called only so the map exists before writing.
        /// </summary>
        internal static void SetCards(Preferences p, string scene, bool cards) { Cards(p, scene); p.ImageCardViews[SceneTools.Normalize(scene)] = cards; }
        internal static double Ratio(Clip item) {
            byte[] png = item != null ? item.Png : null;
            if (png == null || png.Length < 24) return 1;
            // The uint cast keeps header values non-negative; the signature is not checked, so
            // missing, short or zero-sized data gives 1.
            double width = (uint)(png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
            double height = (uint)(png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
            return width > 0 && height > 0 ? height / width : 1;
        }
        public static readonly Geometry GridIcon = Geometry.Parse("M3 3H10V10H3Z M14 3H21V10H14Z M3 14H10V21H3Z M14 14H21V21H14Z");
    }
}
