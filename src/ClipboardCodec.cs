/*
 * Turns clipboard data into Clip records and back, and supports the viewer and the per-kind
 * actions. Read checks the privacy markers and then takes the first supported format: file drop,
 * PNG, bitmap, then Unicode text. It applies size, pixel and privacy limits before it returns a
 * Clip. Output rebuilds a data object from a Clip and stamps it with the same markers that Denied
 * rejects, so content put back on the clipboard is not read again. The rest of the code merges OCR
 * lines into paragraphs, maps between view and image pixels in a zoomable selection surface, and
 * chooses row actions and deletion rules from Preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using IoPath = System.IO.Path;
using Markdig;
using ZXing;
using ZXing.Common;

namespace BelvoFen {
    internal static class ClipboardCodec {
        /// <summary>
        /// Reads a privacy marker value as zero or non-zero. Streams and byte arrays shorter than 4
        /// bytes count as zero, and so does a 4-byte little-endian prefix equal to 0. Boxed ints
        /// and uints compare with 0. Any other type, null included, also counts as zero.
        /// </summary>
        static bool Zero(object value) {
            var stream = value as MemoryStream;
            if (stream != null) {
                byte[] bytes = stream.ToArray();
                return bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) == 0;
            }
            var raw = value as byte[];
            if (raw != null) return raw.Length < 4 || BitConverter.ToUInt32(raw, 0) == 0;
            if (value is int) return (int)value == 0;
            return !(value is uint) || (uint)value == 0;
        }

        /// <summary>
        /// The ignore format and the first deny format block reading whenever they are present. The
        /// other two formats block only when Zero reports their value as zero, so an explicit
        /// non-zero value still lets the content be read.
        /// </summary>
        internal static bool Denied(System.Windows.IDataObject data) {
            if (data.GetDataPresent("Clipboard Viewer Ignore", false) || data.GetDataPresent(DenyFormats[0], false)) return true;
            if (data.GetDataPresent(DenyFormats[1], false) && Zero(data.GetData(DenyFormats[1], false))) return true;
            if (data.GetDataPresent(DenyFormats[2], false) && Zero(data.GetData(DenyFormats[2], false))) return true;
            return false;
        }

        internal static Clip Read(System.Windows.IDataObject data, string source) { return Read(data, source, out _, null); }
        /// <summary>
        /// The generic reason is set before any return, so every early null return that does not
        /// set its own reason reports it. The first present format wins, so a file drop that also
        /// offers text is stored only as files.
        /// </summary>
        internal static Clip Read(System.Windows.IDataObject data, string source, out string reason, Preferences settings = null) {
            reason = "内容为空、过大或格式不支持";
            if (data == null) return null;
            if (Denied(data)) { reason = "来源应用标记为保密，未读取内容"; return null; }
            var clip = new Clip{ Source=source };
            if (data.GetDataPresent(System.Windows.DataFormats.FileDrop)) {
                clip.Files = data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                // A drop with no paths, or with more than 500 paths, is rejected outright rather
                // than cut down.
                if (clip.Files == null || clip.Files.Length == 0 || clip.Files.Length > 500) return null;
                clip.Kind = "文件"; clip.Text = string.Join(Environment.NewLine, clip.Files);
            } else if (data.GetDataPresent("PNG", false)) {
                object rawPng = data.GetData("PNG", false);
                var raw = rawPng as MemoryStream;
                byte[] png = rawPng as byte[];
                // A stream is checked against 8 MiB before ToArray copies it. A byte array goes
                // straight to ValidPngHeader, which applies the same length cap.
                if (raw != null) { if (raw.Length > 8388608) return null; png = raw.ToArray(); }
                if (!ValidPngHeader(png)) return null;
                var img = Image(png); clip.Png = png;
                clip.Kind = "图片"; clip.Text = img.PixelWidth + " × " + img.PixelHeight;
            } else if (data.GetDataPresent(System.Windows.DataFormats.Bitmap)) {
                var bmp = data.GetData(System.Windows.DataFormats.Bitmap) as System.Windows.Media.Imaging.BitmapSource;
                // The product is taken in long, so large dimensions cannot overflow int. The cap
                // is 25,165,824 pixels, the same limit that ValidPngHeader uses.
                if (bmp == null || (long)bmp.PixelWidth * bmp.PixelHeight > 25165824) return null;
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bmp));
                // The bitmap is re-encoded as PNG, and the encoded size is checked again because
                // the pixel cap does not bound the byte count.
                using (var stream = new MemoryStream()) { encoder.Save(stream); if (stream.Length > 8388608) return null; clip.Png = stream.ToArray(); }
                clip.Kind = "图片"; clip.Text = bmp.PixelWidth + " × " + bmp.PixelHeight;
            } else if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText)) {
                clip.Text = data.GetData(System.Windows.DataFormats.UnicodeText) as string;
                // Whitespace-only text is rejected, as is text longer than
                // Clip.MaximumTextCharacters. HTML and RTF are kept only next to accepted plain
                // text.
                if (string.IsNullOrWhiteSpace(clip.Text) || clip.Text.Length > Clip.MaximumTextCharacters) return null;
                clip.Html = data.GetDataPresent(System.Windows.DataFormats.Html, false) ? data.GetData(System.Windows.DataFormats.Html, false) as string : null;
                clip.Rtf = data.GetDataPresent(System.Windows.DataFormats.Rtf, false) ? data.GetData(System.Windows.DataFormats.Rtf, false) as string : null;
                Uri uri; if (Uri.TryCreate(clip.Text.Trim(), UriKind.Absolute, out uri) && (uri.Scheme=="http" || uri.Scheme=="https")) clip.Kind = "链接";
            } else return null;
            // This runs after the kind branches, so every kind faces the per-item byte limit from
            // History.
            if (clip.Bytes > History.MaxItemBytes) { reason="内容超过单条 8 MiB 限制"; return null; }
            if (!Privacy.Safe(clip, settings)) {
                // Matches 4 to 8 digits with optional surrounding whitespace. For example, "
                // 123456 " matches, while "123" and "123456789" do not, and the result picks which
                // rejection message the caller sees.
                bool shortNumeric = Regex.IsMatch(clip.Text ?? "", @"^\s*\d{4,8}\s*$");
                reason = shortNumeric ? "短数字可能是验证码；普通编号可加名称后重新复制，如：编号 1234" : "疑似密码、密钥或敏感号码；未保存原文";
                return null;
            }
            // Clearing the reason marks success, so callers can tell a stored clip from a refused
            // one by reason alone.
            reason=null;
            return clip;
        }
        /// <summary>
        /// OnLoad makes the decoder read the whole stream inside the using block, before the stream
        /// is disposed. Freeze makes the result read-only and usable from other threads.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapSource Image(byte[] bytes) { using(var stream=new MemoryStream(bytes)){ var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.StreamSource=stream; image.EndInit(); image.Freeze(); return image; } }

        /// <summary>
        /// Checks structure only, without decoding. The total length must be 33 to 8 MiB, and the
        /// first 16 bytes must equal fixed values.
        /// </summary>
        internal static bool ValidPngHeader(byte[] bytes) {
            if (bytes==null || bytes.Length<33 || bytes.Length>8388608) return false;
            byte[] signature=new byte[]{137,80,78,71,13,10,26,10};
            for(int i=0;i<signature.Length;i++) if(bytes[i]!=signature[i]) return false;
            if (bytes[8]!=0 || bytes[9]!=0 || bytes[10]!=0 || bytes[11]!=13 || bytes[12]!=73 || bytes[13]!=72 || bytes[14]!=68 || bytes[15]!=82) return false;
            // Width and height are big-endian 32-bit values at bytes 16–19 and 20–23, assembled in
            // long so a high first byte does not go negative.
            long width=((long)bytes[16]<<24)|((long)bytes[17]<<16)|((long)bytes[18]<<8)|bytes[19];
            long height=((long)bytes[20]<<24)|((long)bytes[21]<<16)|((long)bytes[22]<<8)|bytes[23];
            // For example, 4000 × 4000 is 16,000,000 pixels and passes, while 6000 × 5000 is
            // 30,000,000 and fails the 25,165,824 cap.
            return width>0 && height>0 && width<=24000000 && height<=24000000 && width*height<=25165824;
        }

        /// <summary>
        /// Builds the data object for pasting or copying a Clip back. Plain output writes only
        /// text. Otherwise exactly one representation is chosen: image, file list, or rich text.
        /// </summary>
        internal static System.Windows.DataObject Output(Clip item, bool plain, string edited=null) {
            var result=new System.Windows.DataObject();
            // Edited text takes priority over everything. Otherwise files become newline-joined
            // paths, so an image clip in plain mode falls back to its dimension text.
            if (plain || edited!=null) result.SetText(edited ?? (item.Files!=null ? string.Join(Environment.NewLine, item.Files) : item.Text));
            else if (item.Png!=null) { result.SetImage(Image(item.Png)); result.SetData("PNG", new MemoryStream(item.Png)); }
            else if (item.Files!=null) { foreach(string path in item.Files) if(!File.Exists(path) && !Directory.Exists(path)) throw new IOException("源文件已移动或删除，请重新复制。"); var files=new System.Collections.Specialized.StringCollection(); files.AddRange(item.Files); result.SetFileDropList(files); }
            else { result.SetText(item.Text); if(!string.IsNullOrEmpty(item.Html)) result.SetData(System.Windows.DataFormats.Html,item.Html); if(!string.IsNullOrEmpty(item.Rtf)) result.SetData(System.Windows.DataFormats.Rtf,item.Rtf); }
            // Every output is marked, so Denied refuses it if it returns to the clipboard and the
            // app does not capture its own paste.
            MarkPrivate(result); return result;
        }
        internal static readonly string[] DenyFormats = new[]{ "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard" };
        /// <summary>
        /// Sets the first format to a one-byte stream, which Denied rejects by presence alone. Sets
        /// the other two to four zero bytes, which Zero reads as 0.
        /// </summary>
        internal static void MarkPrivate(System.Windows.IDataObject data) {
            data.SetData(DenyFormats[0], new MemoryStream(new byte[]{1}));
            data.SetData(DenyFormats[1], new MemoryStream(new byte[4]));
            data.SetData(DenyFormats[2], new MemoryStream(new byte[4]));
        }
        /// <summary>
        /// A blocked copy is cancelled. If marking fails, the copy is also cancelled instead of
        /// letting unmarked data reach the clipboard.
        /// </summary>
        internal static void ProtectCopy(DataObjectCopyingEventArgs args, bool blocked) {
            if (blocked) { args.CancelCommand(); return; }
            try { MarkPrivate(args.DataObject); } catch { args.CancelCommand(); }
        }
    }


    internal sealed class NativeAcceptanceRequest { public int Sequence { get; set; } public string TargetTitle { get; set; } public string Mode { get; set; } public string Kind { get; set; } public bool GlobalNumber { get; set; } public string GlobalModifiers { get; set; } public string Action { get; set; } public string Focus { get; set; } public string Selection { get; set; } public bool Pinned { get; set; } public bool UseTrackedTarget { get; set; } public string InterruptTitle { get; set; } public bool SingleClick { get; set; } public bool DirectNumber { get; set; } public string[] Items { get; set; } public string Text { get; set; } public string Html { get; set; } public string Rtf { get; set; } public string Png { get; set; } public string[] Files { get; set; } public bool Stop { get; set; } }
    /// <summary>
    /// Start is a character offset into the owning document's Text. Bounds is in source-image
    /// pixels, the space that ImagePoint returns.
    /// </summary>
    internal sealed class OcrWordPosition { internal string Text; internal int Start; internal Rect Bounds; }
    /// <summary>
    /// Words is filled in place; only the list reference is readonly. Text starts empty, so callers
    /// can measure it without a null check.
    /// </summary>
    internal sealed class OcrDocument { internal string Text=""; internal readonly List<OcrWordPosition> Words=new List<OcrWordPosition>(); }
    internal static class OcrTextLayout {
        /// <summary>
        /// Joins wrapped OCR lines. Lines are trimmed, and a new paragraph starts when either line
        /// is blank, the previous line ends in sentence or clause punctuation, or the line starts
        /// with a bullet or list number.
        /// </summary>
        internal static string MergeParagraphs(string input) {
            string[] lines=(input??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n');
            var result=new StringBuilder(); string previous="";
            foreach(string raw in lines){
                string line=raw.Trim();
                if(result.Length>0){
                    // Each regex has a 100 ms timeout, so pathological input throws
                    // RegexMatchTimeoutException rather than hanging.
                    bool paragraph=line.Length==0 || previous.Length==0 || Regex.IsMatch(previous,@"[。！？.!?:：;；]$",RegexOptions.None,TimeSpan.FromMilliseconds(100)) ||
                        Regex.IsMatch(line,@"^(?:[-*•]|\d+[.)、])\s*",RegexOptions.None,TimeSpan.FromMilliseconds(100));
                    if(paragraph) result.Append(Environment.NewLine);
                    else if(previous.Length>0 && line.Length>0) { if(previous[previous.Length-1]<128 || line[0]<128) result.Append(' '); }
                }
                // Blank lines before any text leave the result empty, so leading blank lines are
                // dropped. Later blank lines survive, for example "a", "", "b" becomes a, two
                // newlines, b. When lines are joined, a space is added only if either side is
                // ASCII, so "hello"+"world" gives "hello world" and two CJK lines join with no
                // space.
                result.Append(line); previous=line;
            }
            return result.ToString();
        }
        /// <summary>
        /// Letterboxes the image at uniform scale, centred. For example, 200×100 in 100×100 gives
        /// scale 0.5, a 100×50 rectangle at (0,25). Any non-positive size yields Rect.Empty.
        /// </summary>
        internal static Rect Fit(Size image,Size viewport) {
            if(image.Width<=0 || image.Height<=0 || viewport.Width<=0 || viewport.Height<=0) return Rect.Empty;
            double scale=Math.Min(viewport.Width/image.Width,viewport.Height/image.Height);
            return new Rect((viewport.Width-image.Width*scale)/2,(viewport.Height-image.Height*scale)/2,image.Width*scale,image.Height*scale);
        }
        /// <summary>
        /// Clips the selection to the image, then widens it to whole pixels. For example,
        /// (1.5,2.2,3,3) floors the origin to (1,2) and ceils the far edges to 5 and 6, giving 4×4.
        /// </summary>
        internal static System.Windows.Int32Rect Crop(Rect selection,int width,int height) {
            selection.Intersect(new Rect(0,0,width,height));
            if(selection.IsEmpty || selection.Width<1 || selection.Height<1) throw new ArgumentException("请框选至少 1 × 1 像素的区域。");
            int x=(int)Math.Floor(selection.X),y=(int)Math.Floor(selection.Y);
            return new System.Windows.Int32Rect(x,y,Math.Min(width,(int)Math.Ceiling(selection.Right))-x,Math.Min(height,(int)Math.Ceiling(selection.Bottom))-y);
        }
    }
    /// <summary>
    /// Draws a bitmap in fit or zoomed view and lets the user pan, drag a pixel-space selection, or
    /// click OCR words.
    /// </summary>
    internal sealed class ImageSelectionSurface : FrameworkElement {
        /// <summary>
        /// Selection, SelectionStart and SelectionEnd are in source pixels. HighlightStart below 0
        /// turns word highlighting off.
        /// </summary>
        internal System.Windows.Media.Imaging.BitmapSource Source; internal OcrDocument Document; internal Rect Selection=Rect.Empty; internal bool SelectRegion; internal int HighlightStart=-1, HighlightLength; internal bool EnableZoom; internal bool PanMode; internal Point SelectionStart,SelectionEnd;
        /// <summary>
        /// A NaN zoom means fit mode. pan is a DIP offset from the centred position and is used
        /// only when zoom is a number.
        /// </summary>
        double zoom=double.NaN; Vector pan; Point start, panStart; Vector panBefore; bool dragging,panning;
        /// <summary>
        /// In fit mode the image rectangle depends on the control size, so listeners are told on
        /// every resize.
        /// </summary>
        internal ImageSelectionSurface() { SizeChanged += delegate { if(ViewChanged!=null)ViewChanged(); }; }
        /// <summary>
        /// Physical pixels per DIP on the horizontal axis, falling back to 1 while the control is
        /// not connected to a presentation source.
        /// </summary>
        double DeviceScale { get{ var source=PresentationSource.FromVisual(this); return source==null ? 1 : source.CompositionTarget.TransformToDevice.M11;} }
        /// <summary>
        /// Physical screen pixels per source pixel. For example, a 1000-pixel image shown 500 DIP
        /// wide at scale 1.5 gives 0.75.
        /// </summary>
        internal double ZoomFactor { get{ return Source!=null && !ImageRect.IsEmpty ? ImageRect.Width*DeviceScale/Source.PixelWidth : 1;} }
        internal event Action<OcrWordPosition> WordClicked; internal event Action SelectionChanged; internal event Action ViewChanged;
        /// <summary>
        /// In zoom mode the size is source pixels × zoom ÷ device scale, so zoom 1 shows one image
        /// pixel per physical pixel, centred and then shifted by pan.
        /// </summary>
        internal Rect ImageRect { get { if(Source==null) return Rect.Empty; if(double.IsNaN(zoom)) return OcrTextLayout.Fit(new Size(Source.PixelWidth,Source.PixelHeight),RenderSize); double width=Source.PixelWidth*zoom/DeviceScale,height=Source.PixelHeight*zoom/DeviceScale; return new Rect((ActualWidth-width)/2+pan.X,(ActualHeight-height)/2+pan.Y,width,height); } }
        internal void FitImage() { zoom=double.NaN; pan=new Vector(); InvalidateVisual(); if(ViewChanged!=null)ViewChanged(); }
        internal void ZoomAt(double value,Point anchor) {
            if(Source==null || dragging || panning || ImageRect.IsEmpty) return;
            // Keep the same image point under the pointer after every step.
            Rect oldView=ImageRect;
            double relativeX=(anchor.X-oldView.X)/oldView.Width, relativeY=(anchor.Y-oldView.Y)/oldView.Height;
            // Zoom is clamped to 0.05–8. Pan is reset first so ImageRect yields the centred
            // rectangle at the new zoom, and the new pan is measured from that.
            zoom=Math.Max(.05,Math.Min(8,value)); pan=new Vector();
            Rect now=ImageRect;
            pan=new Vector(anchor.X-now.X-relativeX*now.Width,anchor.Y-now.Y-relativeY*now.Height);
            InvalidateVisual(); if(ViewChanged!=null)ViewChanged();
        }
        /// <summary>
        /// Maps a control point to source pixels, clamped to the image edges, so drags beyond the
        /// image end on its border.
        /// </summary>
        Point ImagePoint(Point point) { Rect view=ImageRect; return new Point(Math.Max(0,Math.Min(Source.PixelWidth,(point.X-view.X)*Source.PixelWidth/view.Width)),Math.Max(0,Math.Min(Source.PixelHeight,(point.Y-view.Y)*Source.PixelHeight/view.Height))); }
        /// <summary>
        /// Inverse of ImagePoint, using one scale for both axes because the displayed image keeps
        /// its aspect ratio.
        /// </summary>
        Rect Display(Rect source) { Rect view=ImageRect; double scale=view.Width/Source.PixelWidth; return new Rect(view.X+source.X*scale,view.Y+source.Y*scale,source.Width*scale,source.Height*scale); }
        protected override void OnRender(DrawingContext drawing) {
            base.OnRender(drawing);
            // The transparent fill makes the whole surface hit-testable, so mouse input arrives
            // outside the image too.
            drawing.DrawRectangle(Brushes.Transparent,null,new Rect(RenderSize));
            if(Source==null || ImageRect.IsEmpty) return;
            drawing.DrawImage(Source,ImageRect);
            // A word is lit when its character range overlaps [HighlightStart,
            // HighlightStart+HighlightLength). For example, start 5 and length 3 lights a word
            // covering 4–5.
            if(Document!=null) foreach(OcrWordPosition word in Document.Words) if(HighlightStart>=0 && word.Start<HighlightStart+HighlightLength && word.Start+word.Text.Length>HighlightStart) drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(80,40,180,180)),new System.Windows.Media.Pen(Brushes.Teal,1),Display(word.Bounds));
            if(!Selection.IsEmpty) drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(35,40,180,180)),new System.Windows.Media.Pen(Brushes.Teal,2),Display(Selection));
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            if(Source==null || ImageRect.IsEmpty) return;
            // Panning needs zoom enabled and either pan mode or Shift. It is checked before the
            // bounds test, so a pan may start outside the image.
            if(EnableZoom && (PanMode || (Keyboard.Modifiers & ModifierKeys.Shift)!=0)) { BeginPan(e.GetPosition(this)); e.Handled=true; return; }
            // Selection and word clicks start only on the image itself.
            if(!ImageRect.Contains(e.GetPosition(this))) return;
            Point point=ImagePoint(e.GetPosition(this));
            if(SelectRegion) { start=SelectionStart=SelectionEnd=point; Selection=Rect.Empty; dragging=true; CaptureMouse(); if(SelectionChanged!=null)SelectionChanged(); }
            else if(Document!=null) { OcrWordPosition word=Document.Words.FirstOrDefault(w=>w.Bounds.Contains(point)); if(word!=null && WordClicked!=null) WordClicked(word); }
            e.Handled=true; InvalidateVisual();
        }
        /// <summary>
        /// In fit mode the current fit factor becomes an explicit zoom with zero pan, so the image
        /// does not jump when the pan begins.
        /// </summary>
        void BeginPan(Point point) { panStart=point; panBefore=pan; if(double.IsNaN(zoom)) { zoom=ZoomFactor; pan=new Vector(); panBefore=pan; } panning=true; CaptureMouse(); Cursor=Cursors.SizeAll; }
        protected override void OnMouseDown(MouseButtonEventArgs e) { base.OnMouseDown(e); if(EnableZoom && Source!=null && e.ChangedButton==MouseButton.Middle) { BeginPan(e.GetPosition(this)); e.Handled=true; } }
        /// <summary>
        /// Rect(Point,Point) normalises the corners, so dragging in any direction gives a
        /// positive-size selection.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if(panning) { pan=panBefore+(e.GetPosition(this)-panStart); InvalidateVisual(); return; } if(!dragging)return; SelectionEnd=ImagePoint(e.GetPosition(this)); Selection=new Rect(start,SelectionEnd); InvalidateVisual(); }
        /// <summary>
        /// dragging is cleared before ReleaseMouseCapture, so the lost-capture handler keeps the
        /// finished selection instead of discarding it.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); if(panning) { panning=false; ReleaseMouseCapture(); Cursor=PanMode?Cursors.SizeAll:Cursors.Cross; e.Handled=true; return; } if(!dragging)return; SelectionEnd=ImagePoint(e.GetPosition(this)); Selection=new Rect(start,SelectionEnd); dragging=false; ReleaseMouseCapture(); if(SelectionChanged!=null)SelectionChanged(); InvalidateVisual(); e.Handled=true; }
        protected override void OnMouseUp(MouseButtonEventArgs e) { base.OnMouseUp(e); if(panning && e.ChangedButton==MouseButton.Middle) { panning=false; ReleaseMouseCapture(); Cursor=PanMode?Cursors.SizeAll:Cursors.Cross; e.Handled=true; } }
        /// <summary>
        /// Each 120-unit wheel notch multiplies zoom by 1.15, so one notch back divides by 1.15,
        /// starting from the current effective factor.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e) { base.OnMouseWheel(e); if(!EnableZoom)return; ZoomAt(ZoomFactor*Math.Pow(1.15,e.Delta/120.0),e.GetPosition(this)); e.Handled=true; }
        /// <summary>
        /// Capture lost in the middle of a drag, for example by deactivation, discards the partial
        /// selection and notifies listeners.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); bool wasDragging=dragging; dragging=panning=false; if(EnableZoom) Cursor=PanMode?Cursors.SizeAll:Cursors.Cross; if(wasDragging) { Selection=Rect.Empty; if(SelectionChanged!=null)SelectionChanged(); InvalidateVisual(); } }
        /// <summary>
        /// Flags are cleared before releasing capture, so the lost-capture handler sees no drag and
        /// raises no SelectionChanged.
        /// </summary>
        internal void Clear() { dragging=panning=false; ReleaseMouseCapture(); Source=null; Document=null; Selection=Rect.Empty; pan=new Vector(); zoom=double.NaN; InvalidateVisual(); }
    }

    internal static class OperationOptions {
        internal static readonly string[] TextFormats = new[]{"跟随场景","保留原格式","纯文本"};
        internal static readonly string[] FileFormats = new[]{"文件引用","路径文字"};
        internal static readonly string[] MiddleActions = new[]{"禁用","仅复制","粘贴","纯文本粘贴","加入队列"};
        internal static readonly string[] ActionIds = new[]{"copy","plain","open","preview","ocr","reference","snippet","queue","favorite","pin","delete"};
        internal static readonly string[] ActionLabels = new[]{"复制","纯文本粘贴","打开","展开预览","识别文字","参考图","保存代码片段","加入队列","收藏","条目置顶","删除"};
        /// <summary>
        /// Unknown or null stored values fall back to the first choice, for example the
        /// follow-scene text format.
        /// </summary>
        internal static string Choice(string value,string[] choices) { return choices.Contains(value)?value:choices[0]; }
        /// <summary>
        /// Images are never plain. Files are plain only under the path-text file format. Text is
        /// plain either when set so or when follow-scene defers to SceneTools.PlainDefault.
        /// </summary>
        internal static bool Plain(Preferences p,string scene,Clip item,bool copy) { if(item==null || item.Png!=null)return false; if(item.Files!=null) return Choice(copy ? p.CopyFileFormat : p.PasteFileFormat,FileFormats)=="路径文字"; string setting=Choice(copy ? p.CopyTextFormat : p.PasteTextFormat,TextFormats); return setting=="纯文本" || (setting=="跟随场景" && SceneTools.PlainDefault(scene,item)); }
        /// <summary>
        /// Collapses the auto category into image, file, link or text, so the other categories
        /// share the text actions.
        /// </summary>
        internal static string Kind(Clip item) { if(item.Png!=null)return "图片"; string category=AutoCategories.Primary(item); return category=="文件" || category=="链接" ? category : "文字"; }
        /// <summary>
        /// Images drop plain, open and snippet, and files drop ocr, reference and snippet. Links
        /// drop ocr and reference, and every other kind drops those two plus open.
        /// </summary>
        internal static string[] Allowed(string kind) { return ActionIds.Where(x=>kind=="图片" ? x!="plain" && x!="open" && x!="snippet" : kind=="文件" ? x!="ocr" && x!="reference" && x!="snippet" : x!="ocr" && x!="reference" && (kind=="链接" || x!="open")).ToArray(); }
        internal const int Max=4;
        /// <summary>
        /// Scene defaults for rows nobody customised. Links keep their own fixed toolbar; files keep
        /// the copy-first one in every scene.
        /// </summary>
        internal static List<string> Defaults(string kind,string scene) { return new List<string>(kind=="链接" ? new[]{"open","copy","queue","favorite"} : kind=="文件" ? new[]{"copy","open","queue","delete"} : kind=="图片" ? (scene=="设计师" ? new[]{"copy","preview","reference","favorite"} : new[]{"copy","preview","ocr","favorite"}) : scene=="程序员" ? new[]{"copy","snippet","queue","favorite"} : new[]{"copy","plain","queue","favorite"}); }
        /// <summary>
        /// A stored list, even an empty one, wins over the scene defaults; links ignore the text list.
        /// Unknown, disallowed and repeated ids are dropped and at most Max remain, in stored order.
        /// </summary>
        internal static string[] RowActions(Preferences p,string scene,string kind) { var stored=kind=="链接" ? null : kind=="图片" ? p.ImageRowActions : kind=="文件" ? p.FileRowActions : p.TextRowActions; return (stored??Defaults(kind,scene)).Where(Allowed(kind).Contains).Distinct().Take(Max).ToArray(); }
        /// <summary>
        /// Links and any other kind write the text list, although RowActions ignores a stored list
        /// for links.
        /// </summary>
        internal static void SetActions(Preferences p,string kind,List<string> actions) { if(kind=="图片")p.ImageRowActions=actions; else if(kind=="文件")p.FileRowActions=actions; else p.TextRowActions=actions; }
        internal static bool Important(Clip item) { return item.Favorite || item.Pinned || item.IsCodeSnippet; }
        /// <summary>
        /// Applies only outside the queue and only under the unpin-first setting. It checks
        /// favourite and pinned but not code snippets.
        /// </summary>
        internal static bool DeletionBlocked(Preferences p,IEnumerable<Clip> items,bool queue) { return !queue && p.ImportantDeletion=="先取消收藏和置顶" && items.Any(x=>x.Favorite || x.Pinned); }
        /// <summary>
        /// Several items always need confirmation. A single item in the queue never does. Otherwise
        /// confirmation is needed for important items or when the setting asks for it, and an empty
        /// array follows the setting too.
        /// </summary>
        internal static bool ConfirmDeletion(Preferences p,Clip[] items,bool queue) { return items.Length<=1 ? (!queue && (items.Any(Important) || p.OrdinaryDeletion=="确认后删除")) : true; }
        internal static bool HideCopied(Preferences p,bool pinned,bool modal) { return p.HideAfterCopy && !pinned && !modal; }
        /// <summary>
        /// The cast makes the addition 64-bit, so the sum of two large counts cannot wrap.
        /// </summary>
        internal static long TotalUses(Clip item) { return (long)item.UseCount + item.CopyCount; }
    }
}
