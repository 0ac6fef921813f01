/*
 * Decodes, edits and re-encodes PNG images for clipboard items, and validates and resizes image
 * dimensions. Images are size-checked from their header before a full decode, edited as frozen WPF
 * bitmaps (crop, rotate, or a drawn mask, rectangle, arrow or text label), and re-encoded to PNG
 * under an 8 MiB cap. Output wraps the result in a new clip built from the original.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
	internal static class ImageEdits
	{
		internal static BitmapSource Decode(byte[] png)
		{
			// Only the header is read here, so images over the size limits fail before their
			// pixels are decoded.
			var size = ImageExportTools.Dimensions(png); ImageExportTools.ValidateSize((int)size.Width, (int)size.Height);
			// OnLoad reads all data before the stream is disposed, and Freeze lets the bitmap be
			// used from other threads.
			using (var stream = new MemoryStream(png)) { var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); frame.Freeze(); return frame; }
		}
		internal static byte[] Encode(BitmapSource source) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source)); using (var memory = new MemoryStream()) { encoder.Save(memory); if (memory.Length > 8 * 1024 * 1024) throw new ArgumentException("处理结果超过单条 8 MiB 限制，请缩小图片。"); return memory.ToArray(); } }
		internal static BitmapSource Crop(BitmapSource source, Rect selection) { var crop = new CroppedBitmap(source, OcrTextLayout.Crop(selection, source.PixelWidth, source.PixelHeight)); crop.Freeze(); return crop; }
		/// <summary>
		/// A positive WPF angle turns clockwise, so this rotates a quarter turn to the right and
		/// swaps width and height.
		/// </summary>
		internal static BitmapSource Rotate(BitmapSource source) { var rotated = new TransformedBitmap(source, new RotateTransform(90)); rotated.Freeze(); return rotated; }
		internal static BitmapSource Draw(BitmapSource source, Rect region, string mode, string label = null, Point? arrowStart = null, Point? arrowEnd = null)
		{
			var c = OcrTextLayout.Crop(region, source.PixelWidth, source.PixelHeight); Rect r = new Rect(c.X, c.Y, c.Width, c.Height); var visual = new DrawingVisual();
			using (var dc = visual.RenderOpen()) {
				// The image is drawn at its pixel size and rendered at 96 DPI below, so one
				// drawing unit equals one pixel whatever DPI the source carries; pen width scales
				// with the shorter side, e.g. 1920×1080 gives 5.4.
				dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight)); var pen = new Pen(Brushes.OrangeRed, Math.Max(2, Math.Min(source.PixelWidth, source.PixelHeight) / 200d));
				// Each shape uses r, the pixel rectangle from OcrTextLayout.Crop, and an unknown
				// mode draws nothing over the copy.
				if (mode == "mask") dc.DrawRectangle(Brushes.Black, null, r);
				else if (mode == "rectangle") dc.DrawRectangle(null, pen, r);
				else if (mode == "arrow") { var start = arrowStart ?? r.BottomLeft; var end = arrowEnd ?? r.TopRight; var axis = start - end; if (axis.Length < 1d) throw new ArgumentException("请拖动确定箭头方向。"); dc.DrawLine(pen, start, end); axis.Normalize(); var normal = new Vector(-axis.Y, axis.X); double len = Math.Min(24, Math.Min(r.Width, r.Height) / 2d); dc.DrawLine(pen, end, end + axis * len + normal * len * .5); dc.DrawLine(pen, end, end + axis * len - normal * len * .5); }
				else if (mode == "text") { if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("请填写标注文字。"); if (r.Width < 16 || r.Height < 18) throw new ArgumentException("文字选区太小，请框选至少 16 × 18 像素。"); dc.PushClip(new System.Windows.Media.RectangleGeometry(r)); var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), Math.Max(12, Math.Min(48, r.Height * .7)), Brushes.OrangeRed, 1) { MaxTextWidth = r.Width, MaxTextHeight = r.Height }; dc.DrawText(text, r.TopLeft); dc.Pop(); }
			}
			var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32); target.Render(visual); target.Freeze(); return target;
		}
		internal static Clip Output(Clip original, BitmapSource image) { var edited = Clip.TextOutput(original, "图片 · " + image.PixelWidth + " × " + image.PixelHeight); edited.Png = Encode(image); edited.Kind = "图片"; return edited; }
	}
	internal static class ImageExportTools
	{
		/// <summary>
		/// Each side must be 1–8192 and the area at most 16,000,000, so 4000×4000 passes but
		/// 8192×8192 fails.
		/// </summary>
		internal static void ValidateSize(int width, int height) { if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 16000000) throw new ArgumentException("宽高需为1–8192像素，总像素不超过1600万。"); }
		/// <summary>
		/// Scales other by value/axis to keep the aspect ratio, e.g. width 1600→800 on a 1600×900
		/// image gives 450; the result is at least 1 and capped before the int cast.
		/// </summary>
		internal static int LinkedSize(int value, int axis, int other) { if (value < 1 || axis < 1 || other < 1) throw new ArgumentException("图片尺寸无效。"); return (int)Math.Min(int.MaxValue, Math.Max(1, Math.Round((double)value * other / axis, MidpointRounding.AwayFromZero))); }
		internal static Size Dimensions(byte[] png) { using (var stream = new MemoryStream(png)) { var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default).Frames[0]; return new Size(frame.PixelWidth, frame.PixelHeight); } }
		internal static byte[] ResizePng(byte[] png, int width, int height)
		{
			// An unchanged size returns the same array untouched.
			ValidateSize(width, height); var size = Dimensions(png); if (size.Width == width && size.Height == height) return png;
			// Scale factors use the decoded bitmap's own pixel size, so the output reaches
			// width×height whatever size PreviewCache.Decode returns.
			var source = PreviewCache.Decode(png, width, height); var resized = new TransformedBitmap(source, new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight)); resized.Freeze();
			var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(resized)); using (var memory = new MemoryStream()) { encoder.Save(memory); return memory.ToArray(); }
		}
	}
}
