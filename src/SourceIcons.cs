/*
 * Produces small PNG icons for the executable behind a clipboard source, found either from a
 * process id or from a bare process name. Both paths end in ReadFile, which only touches local
 * .exe files. ReadFile extracts the associated icon, scales it to 32 by 32 and validates the
 * bytes. Results are cached per path, and the cache lock also guards a generation counter that
 * Clear advances so that reads started earlier are discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace BelvoFen
{
    internal static class SourceIcons
    {
        static int generation;
        internal static int Revision { get { lock (cache) return generation; } }
        internal static void Clear() { lock (cache) { cache.Clear(); generation++; } }
        internal static bool Valid(byte[] data)
        {
            if (data == null || data.Length < 24 || data.Length > 64 * 1024) return false;
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (var i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            Func<int, uint> read = o => ((uint)data[o] << 24) | ((uint)data[o + 1] << 16) | ((uint)data[o + 2] << 8) | data[o + 3];
            // The big-endian values at offsets 16 and 20 are the PNG header's width and height,
            // and both must lie in 1 to 128.
            return read(16) > 0 && read(16) <= 128 && read(20) > 0 && read(20) <= 128;
        }
        internal static byte[] Read(IntPtr owner, uint pid)
        {
            if (pid == 0 || Native.Pid(owner) != pid) return null;
            var result = ReadFile(Native.ProcessImagePath(pid));
            // Rechecked after the read, so an icon is returned only if owner maps to pid both
            // before and after the slow file access.
            return Native.Pid(owner) == pid ? result : null;
        }
        internal static bool LocalExecutable(string path)
        {
            try
            {
                // A root length of 3 requires a drive root such as "C:\". UNC, drive-relative and
                // non-.exe paths fail before the drive is queried.
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
                    Path.GetPathRoot(path).Length != 3 || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)) return false;
                var type = new DriveInfo(Path.GetPathRoot(path)).DriveType;
                // Network, unknown and no-root-directory drive types are refused, and any
                // exception yields false.
                return type == DriveType.Fixed || type == DriveType.Removable || type == DriveType.CDRom || type == DriveType.Ram;
            }
            catch { return false; }
        }
        internal static byte[] ReadForSource(string source)
        {
            // Invalid file-name characters include path separators, so only a bare name is
            // accepted.
            if (string.IsNullOrWhiteSpace(source) || source.Length > 260 || source.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var name = source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? source.Substring(0, source.Length - 4) : source;
            if (string.IsNullOrWhiteSpace(name)) return null;
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var candidate in Process.GetProcessesByName(name))
                using (candidate)
                {
                    var path = Native.ProcessImagePath((uint)candidate.Id);
                    if (LocalExecutable(path) && string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase)) paths.Add(path);
                }
                // Running copies from more than one local path make the choice ambiguous, so no
                // icon is returned; no match also yields null.
                return paths.Count == 1 ? ReadFile(paths.Single()) : null;
            }
            catch { return null; }
        }
        static byte[] ReadFile(string path)
        {
            if (!LocalExecutable(path)) return null;
            // This generation snapshot is taken before extraction and compared under the lock
            // before the result is cached.
            var start = Revision;
            try
            {
                lock (cache) if (cache.TryGetValue(path, out var cached)) return cached;
                using (var icon = Icon.ExtractAssociatedIcon(path))
                {
                    if (icon == null) return null;
                    using (var source = icon.ToBitmap())
                    using (var resized = new Bitmap(source, 32, 32))
                    using (var memory = new MemoryStream())
                    {
                        resized.Save(memory, ImageFormat.Png);
                        var data = memory.ToArray();
                        if (!Valid(data)) return null;
                        lock (cache)
                        {
                            if (start != generation) return null;
                            // When the cache is full it is cleared entirely rather than evicting
                            // one entry, so it never holds more than 128 paths.
                            if (cache.Count >= 128) cache.Clear();
                            cache[path] = data;
                        }
                        return data;
                    }
                }
            }
            catch { return null; }
        }
        static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }
}
