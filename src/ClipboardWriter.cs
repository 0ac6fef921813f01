/*
 * Publishes clipboard content through the Win32 clipboard API. Pack turns an IDataObject into an
 * ordered list of named byte parts, with three flag parts first. It rejects unknown formats,
 * invalid strings, images or file lists, and empty content before anything is touched. Write
 * checks the owner window, packs, resolves format ids and allocates global memory for every part.
 * Only then does it open and empty the clipboard and hand each block over, emptying it again if a
 * later step fails. ClipboardWriterChecks exercises these rules through a caller-supplied check
 * callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace BelvoFen
{
    internal static class ClipboardWriter
    {
        private const int CannotOpen = unchecked((int)0x800401D0);

        /// <summary>
        /// One native clipboard entry: Format resolves Name to a format id, and Allocate copies
        /// Bytes unchanged into global memory, so Bytes must already carry any terminator.
        /// </summary>
        internal sealed class Part
        {
            internal string Name;
            internal byte[] Bytes;
            internal Part(string name, byte[] bytes) { Name = name; Bytes = bytes; }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr memory);

        internal static List<Part> Pack(IDataObject data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // GetFormats(false) lists only the formats stored in data, not conversions WPF could
            // offer, so any stored format outside this list fails the whole pack with
            // NotSupportedException.
            string[] known = ClipboardCodec.DenyFormats.Concat(new[] {
                DataFormats.UnicodeText, DataFormats.Html, DataFormats.Rtf,
                DataFormats.Bitmap, "PNG", DataFormats.FileDrop }).ToArray();
            if (data.GetFormats(false).Any(x => !known.Contains(x)))
            {
                throw new NotSupportedException("Unsupported clipboard format");
            }
            // The three DenyFormats parts always lead, holding bytes 1, 0 and 0, so Write sets
            // them before any content; the checks call them the deny, history and cloud flags.
            var parts = new List<Part> {
                new Part(ClipboardCodec.DenyFormats[0], new byte[] { 1 }),
                new Part(ClipboardCodec.DenyFormats[1], new byte[4]),
                new Part(ClipboardCodec.DenyFormats[2], new byte[4])
            };
            if (data.GetDataPresent(DataFormats.Html, false))
            {
                parts.Add(new Part(DataFormats.Html, StringBytes((string)data.GetData(DataFormats.Html, false), Encoding.UTF8)));
            }
            if (data.GetDataPresent(DataFormats.Rtf, false))
            {
                // RTF is encoded with Encoding.Default, not UTF-8, and the checks compare against
                // that same encoding.
                parts.Add(new Part(DataFormats.Rtf, StringBytes((string)data.GetData(DataFormats.Rtf, false), Encoding.Default)));
            }
            if (data.GetDataPresent("PNG", false))
            {
                var stream = data.GetData("PNG", false) as MemoryStream;
                // PNG data may arrive as a MemoryStream or a byte array; any other type leaves png
                // null. Either way ValidPngHeader decides before the part is added, so the
                // original encoded bytes are what gets published.
                var png = stream == null ? data.GetData("PNG", false) as byte[] : stream.ToArray();
                if (!ClipboardCodec.ValidPngHeader(png)) throw new InvalidDataException("Invalid PNG");
                parts.Add(new Part("PNG", png));
            }
            if (data.GetDataPresent(DataFormats.Bitmap, false))
            {
                var source = data.GetData(DataFormats.Bitmap, false) as BitmapSource;
                if (source == null) throw new InvalidDataException("Invalid bitmap");
                // Bitmaps are published as a DIBV5 part, which Format maps to a fixed id instead
                // of registering a name.
                parts.Add(new Part("DIBV5", Dib(source)));
            }
            if (data.GetDataPresent(DataFormats.FileDrop, false))
            {
                string[] paths = data.GetData(DataFormats.FileDrop, false) as string[];
                if (paths == null || paths.Length == 0 || paths.Any(x => string.IsNullOrEmpty(x) || x.IndexOf('\0') >= 0))
                {
                    throw new InvalidDataException("Invalid file list");
                }
                // The DROPFILES layout is a 20-byte header followed by the paths in UTF-16, each
                // ended by one terminator with a second closing the list; for example, paths a and
                // b give a\0b\0\0 from byte 20. Empty paths and embedded nulls are refused above
                // because they would end the list early.
                byte[] list = Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0");
                var bytes = new byte[20 + list.Length];
                // The first header field holds the list offset 20, and the field at 16 is set to 1
                // to mark the names as wide, which the DROPFILES check expects.
                Put(bytes, 0, 20);
                Put(bytes, 16, 1);
                Buffer.BlockCopy(list, 0, bytes, 20, list.Length);
                parts.Add(new Part(DataFormats.FileDrop, bytes));
            }
            if (data.GetDataPresent(DataFormats.UnicodeText, false))
            {
                parts.Add(new Part(DataFormats.UnicodeText, StringBytes((string)data.GetData(DataFormats.UnicodeText, false), Encoding.Unicode)));
            }
            // Three parts means only the flags were packed; refusing here keeps Write from
            // emptying the clipboard with nothing to put in its place.
            if (parts.Count == 3) throw new InvalidDataException("No clipboard content");
            return parts;
        }

        /// <summary>
        /// Appending the terminator before encoding makes it as wide as the encoding's characters,
        /// two bytes for Unicode. An embedded null is refused because readers would stop there and
        /// silently drop the rest.
        /// </summary>
        private static byte[] StringBytes(string value, Encoding encoding)
        {
            if (value == null || value.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid clipboard string");
            return encoding.GetBytes(value + "\0");
        }

        private static void Put(byte[] bytes, int offset, int value)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, 4);
        }

        internal static byte[] Dib(BitmapSource source)
        {
            int width = source.PixelWidth, height = source.PixelHeight;
            // Caps the bitmap at 24 Mi pixels; the long product here and the checked arithmetic
            // below keep the buffer size from overflowing.
            if (width <= 0 || height <= 0 || (long)width * height > 24 * 1024 * 1024)
            {
                throw new InvalidDataException("Invalid bitmap size");
            }
            // Converting to Bgra32 guarantees four bytes per pixel, matching the stride and the
            // masks written below.
            var converted = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = checked(width * 4);
            // For example, a 2 by 2 image has stride 8 and a result of 124 + 16 = 140 bytes, as
            // the checks assert.
            var bytes = new byte[checked(124 + stride * height)];
            // Negative height stores scanlines top-down. Masks are bytes 40..55.
            Put(bytes, 0, 124); Put(bytes, 4, width); Put(bytes, 8, -height);
            bytes[12] = 1; bytes[14] = 32; Put(bytes, 16, 3); Put(bytes, 20, stride * height);
            // DPI becomes pixels per metre: 96 dpi gives 96 * 100 / 2.54 = 3779.5..., which rounds
            // to 3780.
            Put(bytes, 24, (int)Math.Round(source.DpiX * 100.0 / 2.54));
            Put(bytes, 28, (int)Math.Round(source.DpiY * 100.0 / 2.54));
            Put(bytes, 40, 0x00FF0000); Put(bytes, 44, 0x0000FF00);
            Put(bytes, 48, 0x000000FF); Put(bytes, 52, unchecked((int)0xFF000000));
            Put(bytes, 56, unchecked((int)0x73524742)); Put(bytes, 108, 4);
            // Pixels are copied directly after the 124-byte header, top row first to match the
            // negative height.
            converted.CopyPixels(new Int32Rect(0, 0, width, height), bytes, stride, 124);
            return bytes;
        }

        /// <summary>
        /// Three names map to fixed ids and every other name is registered. Write resolves all ids
        /// before opening the clipboard, so a registration failure leaves the clipboard untouched.
        /// </summary>
        private static uint Format(string name)
        {
            if (name == DataFormats.UnicodeText) return 13;
            if (name == DataFormats.FileDrop) return 15;
            if (name == "DIBV5") return 17;
            uint format = RegisterClipboardFormat(name);
            if (format == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            return format;
        }

        /// <summary>
        /// Returns an unlocked block that the caller owns until SetClipboardData accepts it; if
        /// locking fails, the block is freed here so nothing leaks.
        /// </summary>
        private static IntPtr Allocate(byte[] bytes)
        {
            var memory = GlobalAlloc(0x0042, new UIntPtr((uint)bytes.Length));
            if (memory == IntPtr.Zero) throw new OutOfMemoryException();
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero) { GlobalFree(memory); throw new OutOfMemoryException(); }
            try { Marshal.Copy(bytes, 0, locked, bytes.Length); }
            finally { GlobalUnlock(memory); }
            return memory;
        }

        /// <summary>
        /// Probes availability by opening the clipboard and closing it at once; false means another
        /// window holds it, while a failed close throws.
        /// </summary>
        internal static bool Available(IntPtr owner)
        {
            if (!OpenClipboard(owner)) return false;
            if (!CloseClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            return true;
        }

        internal static void Write(DataObject data, IntPtr owner)
        {
            // The owner must be a nonzero window whose process id matches this process;
            // IntPtr.Zero is refused before packing, as the last check asserts.
            if (owner == IntPtr.Zero || Native.Pid(owner) != (uint)System.Diagnostics.Process.GetCurrentProcess().Id)
            {
                throw new InvalidOperationException("Invalid clipboard owner");
            }
            var parts = Pack(data);
            var formats = parts.Select(x => Format(x.Name)).ToArray();
            var memories = new IntPtr[parts.Count];
            bool clipboardOpen = false, cleared = false, committed = false;
            try
            {
                // All memory is allocated before OpenClipboard, so an out-of-memory failure cannot
                // leave the clipboard emptied or held open.
                for (int i = 0; i < parts.Count; i++) memories[i] = Allocate(parts[i].Bytes);
                clipboardOpen = OpenClipboard(owner);
                // Raising CannotOpen lets ClipboardFailure.Current report the process that has the
                // clipboard open.
                if (!clipboardOpen) throw new COMException("Clipboard unavailable", CannotOpen);
                cleared = EmptyClipboard();
                if (!cleared) throw new Win32Exception(Marshal.GetLastWin32Error());
                for (int i = 0; i < formats.Length; i++)
                {
                    // Formats are set in the order Pack produced, so the flag parts go in before
                    // the content.
                    if (SetClipboardData(formats[i], memories[i]) == IntPtr.Zero)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // Ownership transfers to Windows on success.
                    memories[i] = IntPtr.Zero;
                }
                committed = true;
            }
            finally
            {
                // If emptying succeeded but a later step failed, the clipboard is emptied again so
                // a partial set of formats never stays published.
                try { if (clipboardOpen && cleared && !committed) EmptyClipboard(); }
                finally
                {
                    // Ensure close even if fallback clearing throws, while preserving original error.
                    if (clipboardOpen && !CloseClipboard() && committed)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // Only handles that Windows never accepted are still nonzero here, so each
                    // block is freed once and accepted blocks are left alone.
                    foreach (var memory in memories) if (memory != IntPtr.Zero) GlobalFree(memory);
                }
            }
        }
    }

    /// <summary>
    /// Self-checks for packing and DIB layout. Each outcome goes to check with a description
    /// instead of throwing, and each rejected input is caught as the exact exception type it is
    /// expected to raise.
    /// </summary>
    internal static class ClipboardWriterChecks
    {
        internal static void Run(Action<bool, string> check)
        {
            string expectedText = "原文 😀\r\n  缩进\tTab";
            var textParts = ClipboardWriter.Pack(ClipboardCodec.Output(new Clip { Text = expectedText }, false, null));
            check(textParts.Take(3).Select(x => x.Name).SequenceEqual(ClipboardCodec.DenyFormats) &&
                textParts[0].Bytes.SequenceEqual(new byte[] { 1 }) &&
                textParts.Skip(1).Take(2).All(x => x.Bytes.Length == 4 && BitConverter.ToUInt32(x.Bytes, 0) == 0),
                "Native writer publishes deny/history/cloud flags before content");
            check(Encoding.Unicode.GetString(textParts.Single(x => x.Name == DataFormats.UnicodeText).Bytes) == expectedText + "\0",
                "Native Unicode packing preserves emoji CRLF tabs and indentation");

            var rich = new Clip { Text = "rich", Html = "<b>中文</b>", Rtf = "{\\rtf1\\ansi rich}" };
            textParts = ClipboardWriter.Pack(ClipboardCodec.Output(rich, false, null));
            check(textParts.Single(x => x.Name == DataFormats.Html).Bytes.SequenceEqual(Encoding.UTF8.GetBytes(rich.Html + "\0")) &&
                textParts.Single(x => x.Name == DataFormats.Rtf).Bytes.SequenceEqual(Encoding.Default.GetBytes(rich.Rtf + "\0")),
                "Native HTML and RTF use compatible encodings and terminators");
            // With plain output requested, the check expects four parts, the three flags plus
            // Unicode text, so no HTML or RTF part may survive.
            textParts = ClipboardWriter.Pack(ClipboardCodec.Output(rich, true, null));
            check(textParts.Count == 4 && textParts.Last().Name == DataFormats.UnicodeText, "Plain output cannot retain stale rich formats");

            var fileData = new DataObject();
            fileData.SetData(DataFormats.FileDrop, new[] { @"C:\原始 文件.txt", @"D:\two.txt" });
            var fileParts = ClipboardWriter.Pack(fileData);
            byte[] drop = fileParts.Last().Bytes;
            check(BitConverter.ToInt32(drop, 0) == 20 && BitConverter.ToInt32(drop, 16) == 1 &&
                Encoding.Unicode.GetString(drop, 20, drop.Length - 20) == @"C:\原始 文件.txt" + "\0" + @"D:\two.txt" + "\0\0",
                "Native DROPFILES uses wide names and double null termination");

            // Four BGRA pixels in two rows of eight bytes; the DIB must reproduce them byte for
            // byte after its header.
            byte[] pixels = { 1, 2, 3, 255, 4, 5, 6, 128, 7, 8, 9, 0, 10, 11, 12, 255 };
            var image = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, pixels, 8);
            byte[] dib = ClipboardWriter.Dib(image);
            check(dib.Length == 140 && BitConverter.ToInt32(dib, 0) == 124 && BitConverter.ToInt32(dib, 4) == 2 &&
                BitConverter.ToInt32(dib, 8) == -2 && BitConverter.ToInt16(dib, 12) == 1 && BitConverter.ToInt16(dib, 14) == 32,
                "Native DIBV5 declares top-down 32-bit pixels");
            check(dib.Skip(124).SequenceEqual(pixels) &&
                BitConverter.ToInt32(dib, 40) == 0x00FF0000 && BitConverter.ToInt32(dib, 52) == unchecked((int)0xFF000000),
                "Native DIBV5 keeps BGRA rows and alpha mask exact");

            // PNG is its own first-class clipboard part, preserving source encoding.
            byte[] png = ImageEdits.Encode(image);
            var pngData = new DataObject();
            pngData.SetData("PNG", new MemoryStream(png));
            var pngParts = ClipboardWriter.Pack(pngData);
            check(pngParts.Last().Bytes.SequenceEqual(png), "Native PNG packing preserves original encoded bytes");

            bool rejected = false;
            var unsupported = new DataObject();
            unsupported.SetData("UnrecognizedSyntheticFormat", new byte[] { 1 });
            try { ClipboardWriter.Pack(unsupported); }
            catch (NotSupportedException) { rejected = true; }
            check(rejected, "Unknown explicit formats fail before clipboard replacement");

            rejected = false;
            var nullData = new DataObject();
            nullData.SetText("before\0after");
            try { ClipboardWriter.Pack(nullData); }
            catch (InvalidDataException) { rejected = true; }
            check(rejected, "Embedded null cannot silently truncate native text");

            rejected = false;
            try { ClipboardWriter.Pack(new DataObject()); }
            catch (InvalidDataException) { rejected = true; }
            check(rejected, "Empty data cannot clear the clipboard");

            rejected = false;
            var badPng = new DataObject();
            badPng.SetData("PNG", new MemoryStream(new byte[] { 1, 2 }));
            try { ClipboardWriter.Pack(badPng); }
            catch (InvalidDataException) { rejected = true; }
            check(rejected, "Invalid image fails before clipboard replacement");

            rejected = false;
            // Uses IntPtr.Zero so the owner check throws before Pack or any clipboard call.
            try { ClipboardWriter.Write(ClipboardCodec.Output(new Clip { Text = "synthetic" }, false, null), IntPtr.Zero); }
            catch (InvalidOperationException) { rejected = true; }
            check(rejected, "Invalid native owner cannot open or replace the clipboard");
        }
    }
}
