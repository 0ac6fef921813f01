/*
 * Starts the clipboard application and also hosts its command-line test modes. Main first sends
 * test and probe switches to their own entry points, and it relaunches the process when it runs
 * elevated. It then takes a per-user named mutex so only one instance per mode runs, and starts
 * the WPF application with either a temporary root or the per-user vault folder. The supporting
 * types are used by the window and by the self-tests below: a bounded least-recently-used cache of
 * decoded bitmaps, a QR decoder, shortcut lookup, selection-order tracking and a one-shot
 * clipboard ignore flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BelvoFen {
    /// <summary>
    /// Process-wide cache of decoded preview bitmaps, keyed by clip id plus a view suffix. All
    /// state is guarded by locking the entries dictionary. The recent list runs from least to most
    /// recently used.
    /// </summary>
    internal static class PreviewCache {
        /// <summary>
        /// Byte budget of 24 MiB (25,165,824), compared against width × height × 4 for each image.
        /// </summary>
        internal const long Limit = 24L * 1024 * 1024;
        private sealed class Entry {
            internal string Key;
            internal BitmapSource Image;
            internal long Bytes;
        }
        /// <summary>
        /// Maps each key to its node in the recent list, so lookup, move-to-end and removal never
        /// scan the list.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.LinkedListNode<Entry>> entries =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.LinkedListNode<Entry>>();
        private static readonly System.Collections.Generic.LinkedList<Entry> recent = new System.Collections.Generic.LinkedList<Entry>();
        /// <summary>
        /// generation rises on every Clear or Remove. Get compares it to decide whether a bitmap
        /// created outside the lock may still be stored.
        /// </summary>
        private static long bytes, generation;
        internal static long Bytes { get { lock (entries) return bytes; } }
        internal static int Count { get { lock (entries) return entries.Count; } }
        internal static void Clear() {
            lock (entries) { entries.Clear(); recent.Clear(); bytes = 0; generation++; }
        }
        /// <summary>
        /// Drops every cached view of one clip. The suffix list must match the key suffixes callers
        /// pass to Get, or those entries stay until they are evicted.
        /// </summary>
        internal static void Remove(string id) {
            lock (entries) {
                generation++;
                foreach (var suffix in new[] { ":small", ":gallery", ":source", ":list", ":card" }) {
                    System.Collections.Generic.LinkedListNode<Entry> old;
                    if (!entries.TryGetValue(id + suffix, out old)) continue;
                    entries.Remove(id + suffix); recent.Remove(old); bytes -= old.Value.Bytes;
                }
            }
        }
        /// <summary>
        /// A hit moves the node to the end of the recent list, so it becomes the last candidate for
        /// eviction. A miss returns null.
        /// </summary>
        internal static BitmapSource Find(string key) {
            lock (entries) {
                System.Collections.Generic.LinkedListNode<Entry> old;
                if (!entries.TryGetValue(key, out old)) return null;
                recent.Remove(old); recent.AddLast(old); return old.Value.Image;
            }
        }
        /// <summary>
        /// Builds the image outside the lock so a slow decode does not block other callers. The
        /// cache is then checked again, because another thread may have stored the same key in the
        /// meantime.
        /// </summary>
        internal static BitmapSource Get(string key, System.Func<BitmapSource> create) {
            long startGeneration;
            // Find takes the same lock again, which Monitor allows on the same thread.
            lock (entries) { var found = Find(key); if (found != null) return found; startGeneration = generation; }
            var image = create(); long cost = (long)image.PixelWidth * image.PixelHeight * 4;
            lock (entries) {
                // If Clear or Remove ran while create was working, the image may belong to removed
                // data, so it is returned without being cached. An image larger than the whole
                // budget is never cached either.
                if (startGeneration != generation || cost > Limit) return image;
                var found = Find(key); if (found != null) return found;
                // Evicts from the least recently used end until the new image fits and fewer than
                // 256 entries remain. For example, three 1920×1080 images cost 8,294,400 bytes
                // each, 24,883,200 in total, so adding a fourth evicts the oldest.
                while (recent.Count > 0 && (bytes + cost > Limit || entries.Count >= 256)) {
                    var old = recent.First; bytes -= old.Value.Bytes;
                    entries.Remove(old.Value.Key); recent.RemoveFirst();
                }
                var value = new Entry { Key = key, Image = image, Bytes = cost };
                entries.Add(key, recent.AddLast(value)); bytes += cost;
                return image;
            }
        }
        /// <summary>
        /// Scales a PNG down to fit inside maxWidth × maxHeight while keeping its aspect ratio. It
        /// never scales up.
        /// </summary>
        internal static BitmapSource Decode(byte[] png, int maxWidth, int maxHeight) {
            using (var stream = new MemoryStream(png)) {
                // This first decode only reads the frame size, which is needed to choose the
                // target size.
                var source = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
                // Example: a 4000×3000 image with a 400×400 box gives min(0.1, 0.133) = 0.1, which
                // yields 400×300. The Max(1) below keeps very thin images at least one pixel wide
                // or tall.
                double scale = Math.Min(1, Math.Min((double)maxWidth / source.PixelWidth, (double)maxHeight / source.PixelHeight));
                int width = Math.Max(1, (int)(source.PixelWidth * scale)), height = Math.Max(1, (int)(source.PixelHeight * scale));
                // The probe decoder moved the stream, so it is rewound before the real decode
                // reads it.
                stream.Position = 0;
                var decoded = new System.Windows.Media.Imaging.BitmapImage();
                decoded.BeginInit();
                // OnLoad reads all pixels during EndInit, so the bitmap stays valid after the
                // using block disposes the stream. Freeze then lets other threads use it.
                decoded.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                decoded.DecodePixelWidth = width; decoded.DecodePixelHeight = height; decoded.StreamSource = stream;
                decoded.EndInit(); decoded.Freeze(); return decoded;
            }
        }
    }
    internal static class Program {
        /// <summary>
        /// The current user's SID. It scopes the mutex, the window title and the wake message to
        /// one user.
        /// </summary>
        internal static string Identity { get { return WindowsIdentity.GetCurrent().User.Value; } }
        internal static string WindowTitle { get { return "灵感剪贴板 · Syberio · " + Identity; } }
        /// <summary>
        /// Another instance of the same user posts this registered message to bring the running
        /// window forward.
        /// </summary>
        internal static uint WakeMessage = Native.RegisterWindowMessage("BelvoFen.Show." + Identity);
        [STAThread]
        private static int Main(string[] args) {
            EmbeddedLibraries.Initialize();
            // Test and probe switches return before elevation handling and before the mutex, so
            // they run alongside a normal instance.
            if (args.Length == 3 && args[0] == "--settings-reload-check") return MainWindow.ReloadSettingsForCheck(args[1], args[2]);
            if (args.Length == 2 && args[0] == "--native-acceptance") return MainWindow.NativeAcceptance(args[1]);
            if (args.Length == 3 && args[0] == "--workflow-store-test") return QuickWorkflowChecks.Persistence(args[1], args[2]);
            if (args.Length > 1 && args[0] == "--storage-test") return StorageProbe.Run(args[1]);
            if (args.Length > 1 && args[0] == "--ocr-test") return LocalOcr.Test(args[1]);
            if (args.Length != 0 && args[0] == "--self-test") return SelfTest.Run(args.Length > 1 ? args[1] : "self-test.txt");
            bool isolatedPreview = args.Length != 0 && args[0] == "--preview-isolated";
            bool preview = isolatedPreview || (args.Length != 0 && args[0] == "--preview");
            bool lifecycleValidation = args.Length != 0 && args[0] == "--lifecycle-test";
            bool imageValidation = args.Length != 0 && args[0] == "--image-export-validation";
            bool autostartCheck = args.Length == 2 && args[0] == "--autostart-check";
            bool validation = autostartCheck || lifecycleValidation || imageValidation || (args.Length != 0 && args[0] == "--validation");
            bool autostart;
            int run;
            bool owner, isolatedRender;
            try {
                // An elevated normal start checks the vault folder, starts a new process through
                // Relaunch with the original arguments, and exits. Preview modes skip this step.
                if (!preview && StartupPrivileges.Elevated) {
                    StartupPrivileges.RequireCompatibility(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "BelvoFen", "vault"));
                    StartupPrivileges.Relaunch(args); return 0;
                }
                // The shell-start marker is removed here so the fixed-position argument checks
                // below see the same layout as a direct start.
                args = args.Where(delegate(string arg) { return arg != "--shell-user-start"; }).ToArray();
                if (args.Length == 2 && args[0] == "--startup-permission-check") {
                    File.WriteAllText(args[1], "Elevated=" + StartupPrivileges.Elevated + "\nUser=" + Identity);
                    return 0;
                }
                autostart = autostartCheck || args.Contains("--autostart");
                run = 0;
                isolatedRender = preview && args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]);
                // Each mode gets its own mutex name, so preview and validation runs do not block
                // the normal instance. Isolated render and isolated preview add a new GUID, so any
                // number of them can run at once.
                using (Mutex mutex = new Mutex(true, @"Local\BelvoFen." + Identity + (isolatedRender || isolatedPreview ? ".Render." + Guid.NewGuid().ToString("N") : preview ? ".Preview" : validation ? ".Validation" : ""), out owner)) {
                    if (!owner) {
                        // A second autostart exits quietly. Any other second launch wakes the
                        // existing window of the same mode, found by its title plus the mode
                        // suffix.
                        if (autostart) return 0;
                        IntPtr existing = Native.FindWindow(null, WindowTitle + (preview ? " · 演示" : validation ? " · 验证" : ""));
                        if (existing != IntPtr.Zero) {
                            // Lets the running process take the foreground, which it needs when it
                            // handles the wake message.
                            Native.AllowSetForegroundWindow(Native.Pid(existing));
                            Native.PostMessage(existing, BelvoFen.Program.WakeMessage, IntPtr.Zero, IntPtr.Zero);
                        }
                        return 0;
                    }
                    try {
                        Application app = new Application();
                        // Explicit shutdown keeps the application alive while the window is hidden
                        // in the tray, including an autostart that never shows a window.
                        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        // Preview and validation work in a new temporary folder so they never
                        // touch the real vault. This folder is deleted after the run.
                        string root = preview || validation
                            ? Path.Combine(Path.GetTempPath(), "SyberioPreview-" + Guid.NewGuid().ToString("N"))
                            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "BelvoFen", "vault");
                        double dpi = 96;
                        if (preview && args.Length > 3) double.TryParse(args[3], out dpi);
                        // Writes the chosen root path to the file named in the third argument so
                        // the validating process can find it.
                        if (validation && args.Length > 2) File.WriteAllText(args[2], root);
                        // The fourth argument tells the window which mode it runs in. Validation
                        // flags take priority, and otherwise the third command-line argument is
                        // passed through.
                        MainWindow window = new MainWindow(root, preview, args.Length > 1 ? args[1] : null, autostartCheck ? "autostart-check" : lifecycleValidation ? "lifecycle-test" : imageValidation ? "image-export-validation" : validation ? "validation" : args.Length > 2 ? args[2] : "", dpi);
                        if (isolatedPreview) window.Title += " · 独立验收";
                        // Unhandled UI exceptions are marked handled and the window is paused, so
                        // the process keeps running instead of terminating.
                        app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) { e.Handled = true; window.PauseAfterError(); };
                        System.Diagnostics.Process validator = null;
                        int validatorPid;
                        // In validation modes other than the lifecycle test, the second argument
                        // is read as the id of a watching process. When that process exits,
                        // ExitValidation is queued on the UI thread.
                        if (validation && !lifecycleValidation && args.Length > 1 && int.TryParse(args[1], out validatorPid)) {
                            validator = System.Diagnostics.Process.GetProcessById(validatorPid);
                            validator.EnableRaisingEvents = true;
                            validator.Exited += delegate(object sender, EventArgs e) { window.Dispatcher.BeginInvoke((Action)window.ExitValidation); };
                        }
                        if (!preview && !validation) {
                            // Only the normal mode updates the autostart entry to this
                            // executable's current path. Any failure there is ignored so that
                            // startup continues.
                            try { using (BelvoFen.AutoStart current = new BelvoFen.AutoStart(false)) current.RefreshPath(typeof(Program).Assembly.Location); } catch { }
                        }
                        if (autostart) {
                            app.MainWindow = window;
                            window.StartInTray();
                            run = app.Run();
                        } else {
                            run = app.Run(window);
                        }
                        if (validator != null) validator.Dispose();
                        // An empty drag-output folder is removed on its own first. The remaining
                        // contents are then removed as the existing comment describes.
                        if (preview || validation) {
                            string temporaryImages = Path.Combine(root, "drag-output");
                            if (Directory.Exists(temporaryImages) && !Directory.EnumerateFileSystemEntries(temporaryImages).Any()) Directory.Delete(temporaryImages);
                            // Top-level files are deleted first; the recursive delete then removes
                            // any subfolders, including a non-empty drag-output.
                            foreach (string file in Directory.GetFiles(root)) File.Delete(file);
                            Directory.Delete(root, true);
                        }
                    } finally {
                        // Released in finally so a later instance can take the mutex even after an
                        // exception. This process created the mutex as owner, because a non-owner
                        // returned earlier.
                        mutex.ReleaseMutex();
                    }
                }
            } catch (Exception e) {
                // In the permission probe, any startup exception is written to the requested file
                // instead of a dialog, and the exit code is 1.
                int checkIndex = Array.IndexOf(args, "--startup-permission-check");
                if (checkIndex >= 0 && checkIndex + 1 < args.Length) { File.WriteAllText(args[checkIndex + 1], "ERROR=" + e); return 1; }
                // InvalidOperationException and InvalidDataException messages are shown as they
                // are. Any other exception gets a generic failure message.
                if (e is InvalidOperationException || e is InvalidDataException) {
                    MessageBox.Show(e.Message, "灵感剪贴板", MessageBoxButton.OK, MessageBoxImage.Warning);
                } else {
                    MessageBox.Show("启动失败。请检查本地目录权限和 .NET Framework 4.7.2 或更新版本。原有数据保持不变。", "灵感剪贴板", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return 1;
            }
            return run;
        }
    }
    internal static class QrTools {
        /// <summary>
        /// Checks the image size before handing it to GDI+. It then looks only for QR codes, trying
        /// rotations and a slower, more thorough search, and returns null when no code is found.
        /// </summary>
        internal static string Decode(byte[] png) {
            var size = ImageExportTools.Dimensions(png);
            ImageExportTools.ValidateSize((int)size.Width, (int)size.Height);
            using (var stream = new MemoryStream(png)) using (var image = new System.Drawing.Bitmap(stream)) {
                var reader = new ZXing.BarcodeReader { AutoRotate = true };
                reader.Options.TryHarder = true;
                reader.Options.PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE };
                return reader.Decode(image)?.Text;
            }
        }
    }
    internal static class QuickLookup {
        /// <summary>
        /// The only modifier groups accepted from settings. Any other value is replaced by the
        /// caller's fallback through Group.
        /// </summary>
        internal static readonly string[] Groups = new[] { "Ctrl", "Alt", "Ctrl+Shift", "Alt+Shift", "Ctrl+Alt" };
        internal static string Group(string value, string fallback) {
            return Groups.Contains(value) ? value : fallback;
        }
        /// <summary>
        /// Uses substring tests, so "Ctrl+Alt" gives Control | Alt and "Alt+Shift" gives Alt |
        /// Shift.
        /// </summary>
        internal static System.Windows.Input.ModifierKeys Modifiers(string group) {
            return (group.Contains("Ctrl") ? System.Windows.Input.ModifierKeys.Control : 0) |
                (group.Contains("Alt") ? System.Windows.Input.ModifierKeys.Alt : 0) |
                (group.Contains("Shift") ? System.Windows.Input.ModifierKeys.Shift : 0);
        }
        /// <summary>
        /// Digits outside 1 to 9 return an empty array. In favorite mode, the whole history is
        /// searched for the fixed slot, so filtering and sorting do not matter, and every match is
        /// returned so duplicates are visible. Otherwise the number picks a position in the visible
        /// list: 3 skips two items and takes one, or returns nothing if fewer than three are
        /// visible.
        /// </summary>
        internal static Clip[] Targets(System.Collections.Generic.IEnumerable<Clip> visible, System.Collections.Generic.IEnumerable<Clip> history, int number, bool favorite) {
            if (number < 1 || number > 9) return new Clip[0];
            return favorite ? history.Where(delegate(Clip x) { return x.Favorite && x.FavoriteSlot == number; }).ToArray()
                : visible.Skip(number - 1).Take(1).ToArray();
        }
    }
    /// <summary>
    /// Records the order in which clips were selected, by ViewKey, so a queued paste can follow
    /// click order instead of list order.
    /// </summary>
    internal sealed class SelectionOrder {
        private readonly System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Keys of deselected clips are dropped, and newly selected clips are appended at the end.
        /// An item that is deselected and selected again therefore moves to the end.
        /// </summary>
        internal void Sync(System.Collections.Generic.IEnumerable<Clip> selected) {
            var current = selected.ToArray();
            keys.RemoveAll(delegate(string k) { return !current.Any(delegate(Clip x) { return x.ViewKey == k; }); });
            foreach (var item in current) if (!keys.Contains(item.ViewKey)) keys.Add(item.ViewKey);
        }
        /// <summary>
        /// Keeps only selected items, in visible order. When clicked is true, they are sorted by
        /// selection index instead. OrderBy is stable, so the constant key used when clicked is
        /// false keeps list order.
        /// </summary>
        internal Clip[] Ordered(System.Collections.Generic.IEnumerable<Clip> visible, System.Collections.Generic.IEnumerable<Clip> selected, bool clicked) {
            var chosen = selected.ToArray(); Sync(chosen);
            // Example: after Sync([peek]) and then Sync([peek, search]), the keys are [peek,
            // search]. The visible list [search, copy, peek] with clicked true then returns [peek,
            // search].
            return visible.Where(delegate(Clip x) { return chosen.Contains(x); }).OrderBy(delegate(Clip x) { return clicked ? keys.IndexOf(x.ViewKey) : 0; }).ToArray();
        }
        internal void Clear() { keys.Clear(); }
    }
    /// <summary>
    /// One-shot flag that skips the next clipboard change made by another program.
    /// </summary>
    internal sealed class IgnoreOnce {
        internal bool Armed;
        private uint baseline;
        /// <summary>
        /// The baseline is the clipboard sequence number at arming time, so a change already on the
        /// clipboard is not counted.
        /// </summary>
        internal void Arm(uint sequence) { baseline = sequence; Armed = true; }
        internal void Clear() { Armed = false; }
        /// <summary>
        /// Returns true only once, for a sequence number different from the baseline that did not
        /// come from this app. Example: Arm(22), then Consume(22) is false, Consume(23, own) is
        /// false, Consume(24) is true and disarms, and Consume(25) is false.
        /// </summary>
        internal bool Consume(uint sequence, bool own) {
            if (!Armed || sequence == baseline || own) return false;
            Armed = false; return true;
        }
    }
    internal static class QuickWorkflowChecks {
        /// <summary>
        /// Persistence check that is meant to run in separate processes, one per mode. "write" and
        /// "retry" store a fixed-id clip and its preferences. "fail" checks that a save blocked by
        /// an open file leaves the stored bytes unchanged. Any other mode reloads the data and
        /// compares every field, and "readretry" also expects the retry alias. The result is
        /// written to &lt;mode&gt;.txt, with 0 for pass and 1 for fail.
        /// </summary>
        internal static int Persistence(string root, string mode) {
            Directory.CreateDirectory(root);
            string result = Path.Combine(root, mode + ".txt");
            try {
                var vault = new BelvoFen.Vault(root);
                const string id = "11111111111111111111111111111111";
                if (mode == "write" || mode == "retry") {
                    var clip = new BelvoFen.Clip {
                        Id = id, Source = "Synthetic", Text = "original rich text",
                        Html = "<b>original rich text</b>", Alias = mode == "retry" ? "Updated alias" : "Stable alias", Favorite = true, FavoriteSlot = 3, FavoriteGroup = "Work",
                        Pinned = true, OcrSearchText = "approved image words", UseCount = 7, Note = "persistent note",
                        SourceIconPng = BelvoFen.EcoUpgradeChecks.IconFixture()
                    };
                    if (!vault.SaveResult(clip).GetAwaiter().GetResult()) throw new Exception("write failed");
                    if (!vault.SavePreferences(new BelvoFen.Preferences { QueueClickOrder = true, QuickPanel = true, ShowTools = true, AdvancedTools = true, FuzzyFallback = true, PopupPlacement = "记住位置", ResultModifiers = "Alt+Shift", FavoriteModifiers = "Ctrl+Alt", Density = "舒适" }).GetAwaiter().GetResult()) throw new Exception("settings failed");
                } else if (mode == "fail") {
                    // Single requires the root to hold exactly the one record saved in an earlier
                    // write run.
                    var clip = vault.Load(new BelvoFen.Preferences(), out _).Single();
                    // An encode and decode round trip gives an independent copy, so the loaded
                    // clip keeps its alias. The final check relies on this.
                    var mutation = BelvoFen.Codec.Decode<BelvoFen.Clip>(BelvoFen.Codec.Encode(clip)); mutation.Alias = "must not persist";
                    string file = Path.Combine(root, id + ".clip"); byte[] before = File.ReadAllBytes(file);
                    // Opening the file with FileShare.Read keeps it locked for writing while the
                    // save is attempted. A save that succeeds here counts as a failure.
                    using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        if (vault.SaveResult(mutation).GetAwaiter().GetResult()) throw new Exception("failure injection unexpectedly succeeded");
                    }
                    if (!before.SequenceEqual(File.ReadAllBytes(file)) || clip.Alias == mutation.Alias) throw new Exception("original changed");
                } else {
                    var clip = System.Linq.Enumerable.Single(vault.Load(new BelvoFen.Preferences(), out _));
                    var preferences = vault.LoadPreferences();
                    if (clip.Note != "persistent note" || !BelvoFen.SourceIcons.Valid(clip.SourceIconPng) || preferences.Density != "舒适" || clip.FavoriteGroup != "Work" || !clip.Pinned
                        || !preferences.ShowTools || !preferences.AdvancedTools ||
                        clip.FavoriteSlot != 3 || clip.OcrSearchText != "approved image words" || clip.Html != "<b>original rich text</b>" || clip.UseCount != 7 || !preferences.QueueClickOrder || !preferences.QuickPanel || !preferences.FuzzyFallback ||
                        preferences.PopupPlacement != "记住位置" || preferences.ResultModifiers != "Alt+Shift" || preferences.FavoriteModifiers != "Ctrl+Alt")
                        throw new Exception("persisted state mismatch");
                    if (mode == "readretry" && clip.Alias != "Updated alias") throw new Exception("retry not persisted");
                }
                File.WriteAllText(result, "PASS " + mode + " in separate process; isolated encrypted records only");
                return 0;
            } catch (Exception e) {
                File.WriteAllText(result, "FAIL " + mode + " " + e.GetType().Name);
                return 1;
            }
        }
        /// <summary>
        /// In-process checks. check receives the condition and a description. The shared selection
        /// and clip objects carry state from one check to the next, so their order matters.
        /// </summary>
        internal static void Run(Action<bool, string> check, string root) {
            check(QuickLookup.Modifiers("Ctrl+Shift") == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)
                && QuickLookup.Group("bad", "Ctrl") == "Ctrl",
                "Shortcut modifier groups parse with safe legacy fallback");
            var legacySettings = BelvoFen.Codec.Decode<BelvoFen.Preferences>(System.Text.Encoding.UTF8.GetBytes("{\"QuickPanel\":true,\"Scene\":\"程序员\"}"));
            check(!legacySettings.ShowTools && !legacySettings.AdvancedTools && legacySettings.Scene == "程序员",
                "Legacy settings default to unified restrained UI without losing scene");
            var uiSettings = BelvoFen.Codec.Decode<BelvoFen.Preferences>(BelvoFen.Codec.Encode(new BelvoFen.Preferences { ShowTools = true, AdvancedTools = true, Days = 7, ExcludedApps = "Keepass" }));
            check(uiSettings.ShowTools && uiSettings.AdvancedTools && uiSettings.Days == 7 && uiSettings.ExcludedApps == "Keepass",
                "UI preferences round trip without changing privacy configuration");
            var searchClip = new BelvoFen.Clip { Text = "alpha", Alias = "公司地址", Favorite = true, FavoriteSlot = 2,
                OcrSearchText = "确认保留的识别文字", UseCount = 4 };
            var copyAfterOpen = new BelvoFen.Clip { Text = "beta" };
            var peekTarget = new BelvoFen.Clip { Text = "gamma" };
            var selection = new BelvoFen.SelectionOrder();
            selection.Sync(new[] { peekTarget });
            selection.Sync(new[] { peekTarget, searchClip });
            check(selection.Ordered(new[] { searchClip, copyAfterOpen, peekTarget }, new[] { searchClip, peekTarget }, true).SequenceEqual(new[] { peekTarget, searchClip }),
                "Selection chronology survives reordered selected collection");
            check(selection.Ordered(new[] { searchClip, copyAfterOpen, peekTarget }, new[] { searchClip, peekTarget }, false).SequenceEqual(new[] { searchClip, peekTarget }),
                "List order is explicit and stable");
            // Sync([search]) drops peek, and the next Sync appends it again, so the keys become
            // [search, peek].
            selection.Sync(new[] { searchClip });
            selection.Sync(new[] { searchClip, peekTarget });
            check(selection.Ordered(new[] { searchClip, peekTarget }, new[] { searchClip, peekTarget }, true).SequenceEqual(new[] { searchClip, peekTarget }),
                "Reselection appends item to selection order");
            var queued = searchClip.QueueCopy();
            var repeatedQueued = searchClip.QueueCopy();
            // Two queue copies of one clip must have different ViewKeys. Otherwise the selection
            // order could not tell them apart.
            selection.Clear(); selection.Sync(new[] { repeatedQueued, queued });
            check(selection.Ordered(new[] { queued, repeatedQueued }, new[] { queued, repeatedQueued }, true)[0] == repeatedQueued,
                "Repeated queued source uses distinct view keys");
            check(QuickLookup.Targets(new[] { copyAfterOpen, peekTarget }, new[] { searchClip, copyAfterOpen, peekTarget }, 1, false).Single() == copyAfterOpen,
                "Numeric shortcut maps current visible results");
            check(QuickLookup.Targets(new[] { peekTarget }, new[] { copyAfterOpen, peekTarget, searchClip }, 2, true).Single() == searchClip,
                "Fixed favorite shortcut survives sort and filtering");
            check(QuickLookup.Targets(new[] { searchClip }, new[] { searchClip }, 9, false).Length == 0,
                "Missing numeric slot does not fall back to selection");
            // Gives a second clip slot 2 to create a duplicate. Favorite is reset afterwards so
            // later checks see one favorite again.
            copyAfterOpen.Favorite = true; copyAfterOpen.FavoriteSlot = 2;
            check(QuickLookup.Targets(new[] { searchClip }, new[] { searchClip, copyAfterOpen }, 2, true).Length == 2,
                "Duplicate favorite shortcuts are detectable and never silently choose");
            copyAfterOpen.Favorite = false;
            var once = new BelvoFen.IgnoreOnce();
            once.Arm(22);
            check(!once.Consume(22, false) && once.Armed, "Ignore next does not consume current clipboard");
            check(!once.Consume(23, true) && once.Armed, "Own clipboard output does not consume ignore next");
            check(once.Consume(24, false) && !once.Armed && !once.Consume(25, false), "Exactly one external update consumes ignore flag");
            once.Arm(26); once.Clear(); check(!once.Consume(27, false), "Cancel or lock clears one-shot ignore");
            check(BelvoFen.SearchTools.Matches(searchClip, "公司地址") && BelvoFen.SearchTools.Matches(searchClip, "识别文字"), "Alias and OCR index are searchable");
            check(searchClip.Text == "alpha", "Search metadata does not alter output content");
            // "alphx" is one substitution from "alpha" and matches. "alhpa" swaps two letters and
            // does not match.
            check(!BelvoFen.SearchTools.Approximate(searchClip, "alhpa") && BelvoFen.SearchTools.Approximate(searchClip, "alphx"), "Fuzzy fallback is bounded to one insertion deletion or substitution");
            check(!BelvoFen.SearchTools.Approximate(searchClip, "a"), "Very short searches do not produce broad fuzzy results");
            var roundTrip = BelvoFen.Codec.Decode<BelvoFen.Clip>(BelvoFen.Codec.Encode(searchClip));
            check(roundTrip.Alias == searchClip.Alias && roundTrip.FavoriteSlot == 2 && roundTrip.OcrSearchText == searchClip.OcrSearchText && roundTrip.UseCount == 4,
                "Workflow metadata serializes with records");
            check(new BelvoFen.Clip { Text = searchClip.Text }.Fingerprint() == searchClip.Fingerprint(), "Metadata does not change content deduplication");
            var workflowVault = new BelvoFen.Vault(Path.Combine(root, "workflow"));
            check(workflowVault.SaveResult(searchClip).GetAwaiter().GetResult(), "Workflow record encrypted save succeeds");
            var restored = new BelvoFen.Vault(Path.Combine(root, "workflow")).Load(new BelvoFen.Preferences(), out _).Single();
            check(restored.Alias == searchClip.Alias && restored.FavoriteSlot == 2 && restored.OcrSearchText == searchClip.OcrSearchText,
                "Fresh vault restores encrypted metadata");
            // Reads the raw record bytes to check that the alias text does not appear in plain
            // form.
            check(!System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "workflow", searchClip.Id + ".clip"))).Contains(searchClip.Alias),
                "Stored metadata is not plaintext");
            // Removes the record and then the folder. The non-recursive delete expects the folder
            // to contain nothing else.
            File.Delete(Path.Combine(root, "workflow", searchClip.Id + ".clip")); Directory.Delete(Path.Combine(root, "workflow"));
        }
    }
}
