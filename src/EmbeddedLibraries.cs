/*
 * Resolves a fixed set of bundled libraries from resources embedded in this assembly, and reads
 * the embedded third-party notices text.
 */
using System;
using System.IO;
using System.Reflection;

namespace BelvoFen {
    internal static class EmbeddedLibraries {
        static bool initialized;
        internal static void Initialize() {
            // The flag makes repeated calls attach the resolver only once. Each extra handler
            // would repeat the same load for every failed resolution.
            if (initialized) return;
            initialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e) {
                var name = new AssemblyName(e.Name).Name;
                // Names outside the list return null, so the runtime's normal failure path applies
                // to any other missing assembly.
                if (name != "zxing" && name != "Markdig" && name != "System.Memory" && name != "System.Buffers" && name != "System.Runtime.CompilerServices.Unsafe" && name != "System.Numerics.Vectors") return null;
                using (var stream = typeof(EmbeddedLibraries).Assembly.GetManifestResourceStream("BelvoFen.Dependencies." + name + ".dll")) {
                    if (stream == null) return null;
                    // The resource is copied into a byte array because Assembly.Load takes raw
                    // image bytes, not a stream.
                    using (var memory = new MemoryStream()) { stream.CopyTo(memory); return Assembly.Load(memory.ToArray()); }
                }
            };
        }
        internal static string Notices() {
            using (var stream = typeof(EmbeddedLibraries).Assembly.GetManifestResourceStream("BelvoFen.ThirdPartyNotices"))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
}
