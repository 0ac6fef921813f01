/*
 * Normalizes reminder preferences, builds the short text a reminder shows for clipboard content,
 * and places the reminder inside a screen area. Unknown positions or screens fall back to the
 * first listed value. Summaries prefer files over images over text, and every summary text is
 * shortened the same way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms=System.Windows.Forms;
using System.Drawing;

namespace BelvoFen
{
    /// <summary>Reminder preferences helpers.</summary>
    internal static class ReminderOptions
    {
        internal static readonly string[] Positions={"底部居中","顶部居中","右下角","右上角"};
        internal static readonly string[] Screens={"当前操作所在屏幕","鼠标所在屏幕","主屏幕"};
        internal static string Position(Preferences p)
        {
            return Positions.Contains(p.ReminderPosition)?p.ReminderPosition:Positions[0];
        }
        internal static string Screen(Preferences p)
        {
            return Screens.Contains(p.ReminderScreen)?p.ReminderScreen:Screens[0];
        }
        internal static int Seconds(Preferences p)
        {
            // Out-of-range values reset to 1 rather than being clamped, so both 0 and 5 give 1.
            return p.ReminderSeconds<1 || p.ReminderSeconds>3?1:p.ReminderSeconds;
        }
        internal static string Summary(System.Windows.DataObject data)
        {
            if(data==null)return "";
            // Files are tested before image and text because one data object can carry several
            // formats at once.
            if(data.ContainsFileDropList()){var files=data.GetFileDropList();return files.Count==0?"文件":Short(Path.GetFileName(files[0])+" · 共 "+files.Count+" 项");}
            if(data.ContainsImage()){var image=data.GetImage();return "图片 · "+image.PixelWidth+" × "+image.PixelHeight;}
            return data.ContainsText()?Short(data.GetText()):"";
        }
        internal static string CapturedSummary(Clip item)
        {
            if(item.Files!=null)return item.Files.Length==0?"文件":Short(Path.GetFileName(item.Files[0])+" · 共 "+item.Files.Length+" 项");
            if(item.Png!=null){var size=ImageExportTools.Dimensions(item.Png);return "图片 · "+size.Width+" × "+size.Height;}
            return Short(item.Text);
        }
        private static string Short(string value)
        {
            var text=value??"";
            // The text is cut at 160 characters before whitespace runs collapse to single spaces,
            // so the ellipsis marks a cut in the raw text.
            bool cut=text.Length>160;
            if(cut)text=text.Substring(0,160);
            return Regex.Replace(text,@"\s+"," ").Trim()+(cut?"…":"");
        }
        internal static string TextSize(System.Windows.DataObject data, Clip captured=null)
        {
            string text;
            // A captured clip takes precedence over data, and file or image content yields no text
            // size.
            if(captured!=null){if(captured.Files!=null || captured.Png!=null)return "";text=captured.Text;}
            else{if(data==null || data.ContainsFileDropList() || data.ContainsImage() || !data.ContainsText())return "";text=data.GetText();}
            if(text==null)return "";
            int bytes=Encoding.UTF8.GetByteCount(text);
            // Example: 1536 bytes gives "1.5 KB"; the invariant culture keeps the dot as the
            // decimal separator.
            string size=bytes<1024?bytes+" B":bytes<1048576?(bytes/1024.0).ToString("0.##",CultureInfo.InvariantCulture)+" KB":(bytes/1048576.0).ToString("0.##",CultureInfo.InvariantCulture)+" MB";
            // Counts text elements, so a combining sequence counts once, and skips elements that
            // begin with a line break; "a\r\nb" counts 2.
            int count=0;var e=StringInfo.GetTextElementEnumerator(text);while(e.MoveNext()){char c=text[e.ElementIndex];if(c!='\r'&&c!='\n'&&c!='\u0085'&&c!='\u2028'&&c!='\u2029')count++;}
            return count+" 字 · "+size+" · UTF-8";
        }
        internal static System.Drawing.Point Place(System.Drawing.Rectangle area,int width,int height,string position)
        {
            // Example: in area 0,0,1920,1080, a 400 by 60 reminder at "右下角" lands at x 1496, y
            // 996. The final clamp pins a reminder larger than the area to its left or top edge.
            int x=position=="右下角" || position=="右上角"?area.Right-width-24:area.Left+(area.Width-width)/2;
            int y=position=="顶部居中" || position=="右上角"?area.Top+24:area.Bottom-height-24;
            return new System.Drawing.Point(Math.Max(area.Left,Math.Min(x,area.Right-width)),Math.Max(area.Top,Math.Min(y,area.Bottom-height)));
        }
    }
    /// <summary>Native RECT of a reminder window in device pixels (C# structs are sequential, as GetWindowRect expects).</summary>
    internal struct ReminderRect{public int Left,Top,Right,Bottom;}
}
