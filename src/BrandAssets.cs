/*
 * Loads the embedded logo and glyph-mask images and builds the app's branded visuals from them.
 * These are light and dark caption bitmaps, resource-coloured glyph elements and a 32-pixel tray
 * icon. The images are frozen, so they can be shared across threads.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace BelvoFen
{
    internal static class BrandAssets
    {
        internal static readonly BitmapSource WindowIcon = LoadImage("BelvoFen.Branding.Logo");
        internal static readonly BitmapSource GlyphMask = LoadImage("BelvoFen.Branding.GlyphMask");
        /// <summary>
        /// Static fields start in the order they are written, so these must stay below GlyphMask,
        /// which PaintCaption reads.
        /// </summary>
        static readonly BitmapSource lightCaption = PaintCaption(false);
        static readonly BitmapSource darkCaption = PaintCaption(true);

        static BitmapSource LoadImage(string key)
        {
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream(key))
            {
                if (stream == null) throw new InvalidDataException("应用图标资源缺失。");
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        static BitmapSource PaintCaption(bool dark)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // The mask cuts the solid fill into the glyph's shape, so the caption icon takes
                // the fill colour.
                context.PushOpacityMask(new ImageBrush(GlyphMask));
                Color fill = dark ? Color.FromRgb(230, 230, 230) : Color.FromRgb(38, 38, 38);
                context.DrawRectangle(new SolidColorBrush(fill), null, new Rect(0, 0, 96, 96));
                context.Pop();
            }
            // Renders at 96 by 96 pixels and 96 DPI, so one pixel equals one device-independent
            // unit.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(96, 96, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        internal static BitmapSource CaptionIcon(bool dark)
        {
            return dark ? darkCaption : lightCaption;
        }

        internal static FrameworkElement CreateGlyph(double size, string colorResource)
        {
            Rectangle glyph = new Rectangle
            {
                Width = size,
                Height = size,
                OpacityMask = new ImageBrush(GlyphMask),
                IsHitTestVisible = false,
                Tag = "BrandLogo"
            };
            // A resource reference, not a fixed brush, so the fill follows later changes to that
            // resource, such as a theme switch.
            glyph.SetResourceReference(Shape.FillProperty, colorResource);
            return glyph;
        }

        internal static System.Drawing.Icon CreateTrayIcon()
        {
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("BelvoFen.Branding.ApplicationIcon"))
            {
                if (stream == null) throw new InvalidDataException("托盘图标资源缺失。");
                // Returns a clone, so the icon handed out is not the one disposed here.
                using (System.Drawing.Icon icon = new System.Drawing.Icon(stream, 32, 32))
                    return (System.Drawing.Icon)icon.Clone();
            }
        }
    }
}
