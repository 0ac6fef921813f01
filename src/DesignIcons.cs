using System.Windows.Media;

namespace BelvoFen
{
    /// <summary>
    /// Shared line icons in a 24 x 24 box. Callers stroke them (round caps, no fill), so every
    /// shape is an outline. The instances are frozen and shared: checks compare them by reference,
    /// and a caller that needs a transformed copy clones it first.
    /// </summary>
    internal static class DesignIcons
    {
        static Geometry Make(string data) { var geometry = Geometry.Parse(data); geometry.Freeze(); return geometry; }
        internal static readonly Geometry AddQueue = Make("M4,6 H16 M4,12 H10 M4,18 H10 M17,12 V20 M13,16 H21");
        internal static readonly Geometry App = Make("M3,5 H21 V19 H3 Z M3,9 H21 M6,7 H6.01");
        internal static readonly Geometry Check = Make("M5,12.5 L10,17.5 L19,7");
        internal static readonly Geometry Close = Make("M6,6 L18,18 M18,6 L6,18");
        internal static readonly Geometry Code = Make("M8,7 L3,12 L8,17 M16,7 L21,12 L16,17 M14,5 L10,19");
        // Points up; "下移" rotates it 180 degrees.
        internal static readonly Geometry Collapse = Make("M6,15 L12,9 L18,15");
        internal static readonly Geometry Copy = Make("M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9");
        internal static readonly Geometry Delete = Make("M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16");
        internal static readonly Geometry Edit = Make("M4,20 V16 L15,5 L19,9 L8,20 Z M13,7 L17,11 M13,20 H20");
        // Points right and is symmetric about (12,12), so a 180 degree turn there gives the left arrow.
        internal static readonly Geometry Expand = Make("M9,6 L15,12 L9,18");
        internal static readonly Geometry Favorite = Make("M12,3.3 L14.5,9.4 L21,9.9 L16,14.1 L17.6,20.5 L12,17 L6.4,20.5 L8,14.1 L3,9.9 L9.5,9.4 Z");
        internal static readonly Geometry File = Make("M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19");
        internal static readonly Geometry Folder = Make("M3,6 H9.5 L11.5,8 H21 V19 H3 Z");
        internal static readonly Geometry History = Make("M3,12 A9,9 0 1 0 5.6,5.6 L3,8.2 M3,3.5 V8.2 H7.7 M12,7.5 V12 L15.5,14");
        internal static readonly Geometry IgnoreClipboard = Make("M9,5 H6 V21 H18 V5 H15 M9,3 H15 V7 H9 Z M4,4 L20,20");
        internal static readonly Geometry Info = Make("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M12,11 V16.5 M12,7.5 V7.51");
        internal static readonly Geometry Keyboard = Make("M3,6 H21 V18 H3 Z M6.5,10 H6.51 M10,10 H10.01 M14,10 H14.01 M17.5,10 H17.51 M8,14 H16");
        internal static readonly Geometry Link = Make("M10,8 H7 A4,4 0 0 0 7,16 H10 M14,8 H17 A4,4 0 0 1 17,16 H14 M8,12 H16");
        internal static readonly Geometry Ocr = Make("M4,8 V4 H8 M16,4 H20 V8 M20,16 V20 H16 M8,20 H4 V16 M8,10 H16 M8,14 H13");
        internal static readonly Geometry Paste = Make("M9,5 H6 V21 H18 V5 H15 M9,3 H15 V7 H9 Z");
        internal static readonly Geometry Pause = Make("M8,5 V19 M16,5 V19");
        internal static readonly Geometry Photo = Make("M3,5 H21 V19 H3 Z M3,17 L9,11 L14,16 M13,15 L16,12 L21,17 M17.5,8.5 A1.5,1.5 0 1 1 14.5,8.5 A1.5,1.5 0 1 1 17.5,8.5 Z");
        internal static readonly Geometry Pin = Make("M9,3 H15 M10,3 V9 L7,13 H17 L14,9 V3 M12,13 V21");
        // Clipboard holding bare lines: paste without formatting.
        internal static readonly Geometry Plain = Make("M9,5 H6 V21 H18 V5 H15 M9,3 H15 V7 H9 Z M9,12 H15 M9,16 H13");
        internal static readonly Geometry Play = Make("M7,4 L19,12 L7,20 Z");
        internal static readonly Geometry Process = Make("M4,4 H10 V10 H4 Z M14,14 H20 V20 H14 Z M10,7 H17 V14 M15,12 L17,14 L19,12");
        internal static readonly Geometry Queue = Make("M9,6 H20 M9,12 H20 M9,18 H20 M4.5,6 H4.51 M4.5,12 H4.51 M4.5,18 H4.51");
        internal static readonly Geometry Search = Make("M17,10.5 A6.5,6.5 0 1 1 4,10.5 A6.5,6.5 0 1 1 17,10.5 Z M15.2,15.2 L20,20");
        internal static readonly Geometry Settings = Make("M10.3,5.2 L10.7,2.6 L13.3,2.6 L13.7,5.2 L15.6,6 L17.7,4.4 L19.6,6.3 L18,8.4 L18.8,10.3 L21.4,10.7 L21.4,13.3 L18.8,13.7 L18,15.6 L19.6,17.7 L17.7,19.6 L15.6,18 L13.7,18.8 L13.3,21.4 L10.7,21.4 L10.3,18.8 L8.4,18 L6.3,19.6 L4.4,17.7 L6,15.6 L5.2,13.7 L2.6,13.3 L2.6,10.7 L5.2,10.3 L6,8.4 L4.4,6.3 L6.3,4.4 L8.4,6 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 Z");
        internal static readonly Geometry Temporary = Make("M6,3 H18 M6,21 H18 M7,3 V6 L12,12 L7,18 V21 M17,3 V6 L12,12 L17,18 V21");
        internal static readonly Geometry Text = Make("M4,6 H20 M4,12 H20 M4,18 H14");
    }
}
