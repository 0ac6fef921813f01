/*
 * Shows a small always-on-top notice after a copy, a sent paste or a capture from another
 * application, and also decides how keys and clicks in the history panel turn into a paste, a copy
 * or search typing. ShowOutputReminder, ShowCapturedReminder and PreviewOutputReminder each check
 * their own switches, then pass a title, summary, size text and optional thumbnail to
 * ShowReminder. ShowReminder builds the pop-up window on first use, fills it, places it on the
 * chosen screen and restarts a timer that hides it again. A PickerInputMode value, shared by the
 * focus, composition and key handlers, decides whether bare digits paste a row or are typed as
 * text. RunOutputReminderChecks drives all of this against the live preferences and writes a
 * PASS/FAIL log.
 */
using Markdig;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Encoding = System.Text.Encoding;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;

namespace BelvoFen {
    public partial class MainWindow : Window {
        /// <summary>
        /// Self-check run: each check appends PASS or FAIL to the log, and a failed check throws
        /// its own name, so the catch below ends the run at the first failure and skips the rest.
        /// It changes the live preferences and the locked and exiting flags, and saves preferences
        /// through the vault several times. The finally block clears the flags and writes the log
        /// even after a failure.
        /// </summary>
        async Task<bool> RunOutputReminderChecks() {
            List<string> checks = new List<string>();
            Action<bool, string> check = delegate (bool ok, string name) {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            try {
                // An empty JSON object stands for an old settings file with none of the reminder
                // fields, so every value read from legacy is the type's default.
                var legacy = Codec.Decode<Preferences>(Encoding.UTF8.GetBytes("{}"));
                check(!new Preferences().CopySuccessReminder && !new Preferences().PasteSentReminder
                    && !legacy.CopySuccessReminder && !legacy.PasteSentReminder, "新设置及旧配置默认关闭两种提醒");
                preferences.PasteSentReminder = preferences.CopySuccessReminder = false;
                // With both switches off, neither kind of show may even create the window, which
                // the null check after it proves.
                ShowOutputReminder(true);
                ShowOutputReminder(false);
                check(outputReminder == null, "关闭时不创建浮层");
                preferences.CopySuccessReminder = true;
                ShowOutputReminder(false);
                check(outputReminder == null, "只开复制提醒不会显示粘贴提示");
                // The foreground window is read before the show so the check after it can prove
                // that showing the pop-up did not take activation.
                var foreground = Native.GetForegroundWindow();
                ShowOutputReminder(true);
                check(outputReminder != null && outputReminder.IsVisible && outputReminderText.Text == "复制成功", "复制提醒准确显示");
                check(Native.GetForegroundWindow() == foreground && !outputReminder.ShowActivated && !outputReminder.ShowInTaskbar,
                    "显示浮层不改变前台窗口且不占任务栏");
                // Index -20 is GWL_EXSTYLE; all three extended-style bits must be present on the
                // real native window, not just the WPF properties.
                int extended = ReminderGetWindowLong(new WindowInteropHelper(outputReminder).Handle, -20);
                const int want = 0x20 | 0x80 | 0x08000000;
                check((extended & want) == want, "原生窗口启用不激活、工具窗口及鼠标穿透样式");
                // Timing trace, assuming the one-second interval the later check names: show at 0
                // ms, re-show at 650 ms (restarting the timer), still visible at 1300 ms because
                // only 650 ms have passed since the restart, and hidden by 1950 ms.
                var first = outputReminder;
                await Task.Delay(650);
                preferences.PasteSentReminder = true;
                ShowOutputReminder(false);
                check(first == outputReminder && outputReminderText.Text == "已发送粘贴", "连续操作复用同一个窗口并更新文案");
                await Task.Delay(650);
                check(outputReminder.IsVisible, "新操作重置倒计时，旧计时不会提前关闭");
                await Task.Delay(650);
                check(!outputReminder.IsVisible, "约一秒后自动隐藏");
                preferences.CopySuccessReminder = false;
                ShowOutputReminder(true);
                check(!outputReminder.IsVisible, "只开粘贴提醒不会显示复制提示");
                ShowOutputReminder(false);
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "toast.png"));
                CloseOutputReminder();
                // In this mode CopyOutput is expected to refuse and return false, and a refused
                // copy must not create the pop-up.
                check(!CopyOutput(history.Items.First())
                    && outputReminder == null, "预览拒绝复制不会误报成功");
                locked = true;
                ShowOutputReminder(false);
                check(outputReminder == null, "锁定时不显示提醒");
                locked = false;
                exiting = true;
                ShowOutputReminder(false);
                check(outputReminder == null, "退出时不显示提醒");
                exiting = false;
                // At this point copy is off and paste is on, so the reload proves the two switches
                // are stored separately.
                check(await vault.SavePreferences(preferences), "提醒配置加密保存成功");
                var reloaded = vault.LoadPreferences();
                check(!reloaded.CopySuccessReminder && reloaded.PasteSentReminder, "两种开关独立保存并重新读取");
                check(!legacy.ReminderSummary && ReminderOptions.Position(legacy) == "底部居中"
                    && ReminderOptions.Screen(legacy) == "当前操作所在屏幕" && ReminderOptions.Seconds(legacy) == 1,
                    "旧设置默认不显示摘要、底部居中、操作屏幕和一秒");
                // The output is built from a clip whose text differs from the edited output text,
                // so the summary check shows which of the two the summary reads.
                var actual = ClipboardCodec.Output(new Clip { Text = "原始内容" }, true, "实际编辑输出");
                check(ReminderOptions.Summary(actual) == "实际编辑输出", "摘要来自实际编辑输出而非原始条目");
                var files = new DataObject();
                var names = new StringCollection { @"C:\example\报告.pdf", @"C:\example\图片.png" };
                files.SetFileDropList(names);
                check(ReminderOptions.Summary(files) == "报告.pdf · 共 2 项", "文件摘要显示名称和数量且不暴露完整路径");
                var image = new DataObject();
                // A 2 × 3 Bgra32 image has a stride of 2 × 4 = 8 bytes and needs 8 × 3 = 24 bytes
                // of pixel data.
                image.SetImage(BitmapSource.Create(2, 3, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, new byte[24], 2 * 4));
                check(ReminderOptions.Summary(image) == "图片 · 2 × 3", "图片摘要显示实际像素尺寸");
                var longText = new DataObject();
                longText.SetText(new string('字', 1000));
                // 1000 characters in must give a summary of exactly 161 characters.
                check(ReminderOptions.Summary(longText).Length == 161, "长摘要有界截断");
                preferences.ReminderSummary = false;
                ShowOutputReminder(false, actual);
                check(outputReminderSummary.Text == "" && outputReminderSummary.Visibility == Visibility.Collapsed, "摘要关闭时不保留输出文字");
                var text = new DataObject(); text.SetText("A中😀");
                // Byte trace: 'A' is 1 byte, '中' is 3 and the emoji is 4 in UTF-8, so 8 B from 3
                // text elements.
                check(ReminderOptions.TextSize(text) == "3 字 · 8 B · UTF-8", "UTF-8字节数准确计算英文中文及emoji");
                // 1000 three-byte characters are 3000 B, and 3000 / 1024 ≈ 2.93 KB, so the size is
                // taken from the full text, not the 161-character summary.
                check(ReminderOptions.TextSize(longText) == "1000 字 · 2.93 KB · UTF-8", "字节数统计完整内容而非截断摘要");
                // 1024 × 1024 one-byte characters are exactly 1 MB, and the null data argument
                // makes TextSize read the clip instead.
                check(ReminderOptions.TextSize(null, new Clip { Text = new string('a', 1024 * 1024) }) == "1048576 字 · 1 MB · UTF-8", "收录快照支持MB大小显示");
                ShowOutputReminder(false, text);
                check(outputReminderSize.Text == "3 字 · 8 B · UTF-8" && outputReminderSummary.Text == "", "关闭摘要仍可显示大小且不泄露正文");
                // Count trace: 中, space, A, full-width comma and B make 5; bytes are 3 + 1 + 1 + 3
                // + 1 (\r) + 1 (\n) + 1 + 1 (\n) = 12.
                check(ReminderOptions.TextSize(null, new Clip { Text = "中 A，\r\nB\n" }) == "5 字 · 12 B · UTF-8", "字数计入空格和标点排除换行，字节保留换行");
                // The accented letter is a base letter plus a combining mark (1 + 2 bytes) and the
                // emoji is 4 bytes, giving 7 B from 2 text elements.
                check(ReminderOptions.TextSize(null, new Clip { Text = "é😀" }) == "2 字 · 7 B · UTF-8", "组合重音与单个emoji各计一个文字元素");
                check(ReminderOptions.TextSize(null, new Clip { Text = "" }) == "0 字 · 0 B · UTF-8", "空文字计数为零");
                ShowOutputReminder(false, image);
                check(outputReminderSize.Visibility == Visibility.Collapsed && ReminderOptions.TextSize(files) == "", "图片和文件不显示文字字节数且不残留");
                // Both success switches are turned off here to prove the preview needs neither of
                // them.
                preferences.ReminderSummary = true; preferences.ReminderSeconds = 3;
                preferences.PasteSentReminder = preferences.CopySuccessReminder = false;
                PreviewOutputReminder();
                check(outputReminder.IsVisible && outputReminderSummary.Text.Contains("示例内容") && outputReminderTimer.Interval.TotalSeconds == 3,
                    "预览使用示例并尊重摘要和三秒时长，无需开启提醒");
                await Task.Delay(1250);
                check(outputReminder.IsVisible, "三秒提醒不会在一秒时消失");
                CloseOutputReminder();
                // Every position and screen choice is shown for real, and the native window
                // rectangle must fit inside the working area of some connected screen.
                foreach (var position in ReminderOptions.Positions)
                foreach (var screen in ReminderOptions.Screens) {
                    preferences.ReminderPosition = position; preferences.ReminderScreen = screen;
                    PreviewOutputReminder();
                    ReminderRect bounds;
                    ReminderGetWindowRect(new WindowInteropHelper(outputReminder).Handle, out bounds);
                    check(Screen.AllScreens.Any(x => x.WorkingArea.Contains(new Rectangle(bounds.Left , bounds.Top ,
                        bounds.Right - bounds.Left , bounds.Bottom - bounds.Top))), position + " / " + screen + "位于可用屏幕范围");
                }
                foreach (var position in ReminderOptions.Positions) {
                    // A working area left of and above the primary screen, with negative X and Y,
                    // must still contain a 360 × 100 placement for each position.
                    var value = ReminderOptions.Place(new Rectangle(-1920, -1080, 1920, 1040), 360, 100, position);
                    check(new Rectangle(-1920, -1080, 1920, 1040).Contains(new Rectangle(value.X, value.Y, 360, 100)), position + "正确处理负坐标屏幕");
                }
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "summary.png"));
                check(await vault.SavePreferences(preferences), "全部提醒选项加密保存");
                reloaded = vault.LoadPreferences();
                check(reloaded.ReminderSummary && reloaded.ReminderPosition == preferences.ReminderPosition
                    && reloaded.ReminderScreen == preferences.ReminderScreen && reloaded.ReminderSeconds == 3, "全部提醒选项重新加载一致");
                CloseOutputReminder();
                check(!legacy.CaptureSuccessReminder && !new Preferences().CaptureSuccessReminder, "其他软件复制提醒在新旧设置中均默认关闭");
                var captured = new Clip { Text = "外部应用合成采集", Source = "Synthetic" };
                // Here added is true and the item is real, but CaptureSuccessReminder is still
                // off, so nothing may show.
                ShowCapturedReminder(true, captured, IntPtr.Zero);
                check(outputReminder == null, "关闭外部提醒时成功采集也不显示");
                preferences.CaptureSuccessReminder = true;
                preferences.PasteSentReminder = preferences.CopySuccessReminder = false;
                // A failed save (added false) and a null item are both rejected before any window
                // is made.
                ShowCapturedReminder(false, captured, IntPtr.Zero);
                ShowCapturedReminder(true, null, IntPtr.Zero);
                check(outputReminder == null, "保存失败或过滤无记录时不提示成功");
                // The clip is really saved through the history first, so the later added = true
                // matches a stored record.
                check(await history.AddResult(captured), "合成外部记录完成真实加密保存");
                ShowCapturedReminder(true, captured, IntPtr.Zero);
                check(outputReminder.IsVisible && outputReminderText.Text == "已收录到剪贴板" && outputReminderSummary.Text == captured.Text,
                    "独立开关在内部输出提醒关闭时显示成功收录与快照摘要");
                CloseOutputReminder();
                preferences.ReminderSummary = false;
                ShowCapturedReminder(true, captured, IntPtr.Zero);
                check(outputReminderSummary.Text == "", "外部收录也尊重摘要关闭设置");
                CloseOutputReminder();
                locked = true;
                ShowCapturedReminder(true, captured, IntPtr.Zero);
                check(outputReminder == null, "锁定时不显示外部收录提醒");
                locked = false;
                check(await vault.SavePreferences(preferences) && vault.LoadPreferences().CaptureSuccessReminder, "外部收录开关真实加密持久化");
                CloseOutputReminder();
                check(!legacy.ReminderThumbnail && !new Preferences().ReminderThumbnail, "新旧设置缩略图默认关闭");
                var imageClip = new DataObject(); imageClip.SetImage(ReminderSampleImage());
                preferences.PasteSentReminder = true; preferences.CopySuccessReminder = true;
                ShowOutputReminder(true, imageClip);
                check(outputReminderImage.Source == null, "开关关闭时图片输出不显示缩略图");
                preferences.ReminderThumbnail = true; preferences.ReminderSummary = false;
                ShowOutputReminder(true, imageClip);
                var thumbnail = (BitmapSource)outputReminderImage.Source;
                // Trace with the 480 × 270 sample: scale = min(1, 288/480 = 0.6, 160/270 ≈ 0.593)
                // ≈ 0.593, giving about 284 × 160, and the 16:9 ratio equals 640/360.
                check(thumbnail != null && thumbnail.PixelWidth <= 288 && thumbnail.PixelHeight <= 160 &&
                    Math.Abs((double)thumbnail.PixelWidth / thumbnail.PixelHeight - 640.0 / 360.0) < 0.03,
                    "复制提醒按比例缩小且限制图片尺寸");
                check(outputReminderImage.Stretch == System.Windows.Media.Stretch.Uniform && outputReminderSummary.Text.Contains("480 × 270"),
                    "无裁剪拉伸并显示原始图片尺寸");
                ShowOutputReminder(false, imageClip);
                check(outputReminderImage.Source != null && outputReminderText.Text == "已发送粘贴", "粘贴提醒支持图片");
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ReminderSampleImage()));
                byte[] snapshot; using (var stream = new MemoryStream()) { encoder.Save(stream); snapshot = stream.ToArray(); }
                // A capture that carries only a PNG snapshot and empty text must still get a
                // thumbnail.
                ShowCapturedReminder(true, new Clip { Png = snapshot, Text = "" }, IntPtr.Zero);
                check(outputReminderImage.Source != null && outputReminderText.Text == "已收录到剪贴板",
                    "外部收录使用本次PNG快照缩略图");
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "thumbnail.png"));
                // A text output right after an image must clear both the Source and the Visibility
                // of the image row.
                ShowOutputReminder(true, actual);
                check(outputReminderImage.Source == null && outputReminderImage.Visibility == Visibility.Collapsed,
                    "图片切换文字后不残留上一张图片");
                PreviewOutputReminder();
                check(outputReminderImage.Source != null, "预览按钮使用合成图片");
                preferences.ReminderSeconds = 1;
                // With one second set, waiting 1250 ms lets the timer tick, and the tick both
                // hides the pop-up and drops the image.
                ShowOutputReminder(false, imageClip);
                await Task.Delay(1250);
                check(!outputReminder.IsVisible && outputReminderImage.Source == null, "计时结束隐藏并释放缩略图引用");
                check(await vault.SavePreferences(preferences) && vault.LoadPreferences().ReminderThumbnail, "缩略图设置加密保存和重载");
                CloseOutputReminder();
                preferences.ReminderThumbnail = true; preferences.ReminderSeconds = 3;
                PreviewOutputReminder();
                // Every theme family is tried in dark and light; the == tests compare brush
                // references, so after ApplyTheme the pop-up must hold the very objects
                // FindResource now returns.
                foreach (var family in ThemeCatalog.Families)
                foreach (var theme in new[] { "深色", "浅色" }) {
                    preferences.ThemeFamily = family.Key; preferences.Theme = theme; ApplyTheme();
                    check(outputReminderCard.Background == FindResource("SettingsPopover") &&
                        outputReminderText.Foreground == FindResource("SettingsText") &&
                        outputReminderSummary.Foreground == FindResource("SettingsSecondary") &&
                        outputReminderBadge.Background == FindResource("SettingsPrimaryFill") &&
                        outputReminderCheck.Stroke == FindResource("SettingsPrimaryInk"), family.Key + theme + "浮层所有颜色即时跟随主题");
                }
                preferences.ThemeFamily = "ink"; preferences.Theme = "浅色"; ApplyTheme();
                PreviewOutputReminder();
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "light.png"));
                preferences.ThemeFamily = "ember"; preferences.Theme = "深色"; ApplyTheme();
                PreviewOutputReminder();
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "themed.png"));
                preferences.ReminderThumbnail = false; preferences.ReminderSummary = true;
                ShowCapturedReminder(true, new Clip { Text = "以图一作为两把椅子的外形、比例、结构、材质和原色依据，以图二作为海边阅读场景。" }, IntPtr.Zero);
                CaptureUnifiedEditorWindow(outputReminder, Path.ChangeExtension(previewPath, "bytes.png"));
                // Records in the log what these checks cover and what they leave out.
                checks.Add("Scope: isolated WPF/native window-style checks; no external clipboard writes or target-app paste acceptance.");
                return true;
            } catch (Exception error) {
                // The exception text carries the failing check's name as its message.
                checks.Add("FAIL " + error);
                return false;
            } finally {
                // These are reset even after a failed check, so the window is not left refusing
                // every reminder or panel action.
                exiting = false;
                locked = false;
                CloseOutputReminder();
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            }
        }
        // The output reminder: one borderless pop-up, created on first use and reused until closed.
        Window outputReminder;
        /// <summary>
        /// Parts of the pop-up kept as fields so each show can change text, image and colours
        /// without rebuilding the window.
        /// </summary>
        Border outputReminderCard, outputReminderBadge;
        TextBlock outputReminderText, outputReminderSize, outputReminderSummary;
        System.Windows.Shapes.Path outputReminderCheck;
        System.Windows.Controls.Image outputReminderImage;
        /// <summary>
        /// The timer outlives the window: CloseOutputReminder only stops it, so its Tick handler is
        /// attached once.
        /// </summary>
        DispatcherTimer outputReminderTimer;
        /// <summary>
        /// The 32-bit W variants of the window-long calls are enough here because only
        /// extended-style bits are read and written.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int ReminderGetWindowLong(IntPtr window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int ReminderSetWindowLong(IntPtr window, int index, int value);
        /// <summary>
        /// Fills ReminderRect with the window's Left, Top, Right and Bottom edges in device pixels,
        /// as used for width and height below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")] static extern bool ReminderGetWindowRect(IntPtr window, out ReminderRect rect);
        /// <summary>Reports a copy (copy true) or a sent paste when its own switch is on; data is what was written, for summary, size and thumbnail.</summary>
        void ShowOutputReminder(bool copy, DataObject data = null) {
            // Returns before any window is built when locked, exiting, or the switch for this kind
            // of output is off.
            if (locked || exiting || !(copy ? preferences.CopySuccessReminder : preferences.PasteSentReminder)) return;
            // A thumbnail is made only when its switch is on and the output holds an image, so a
            // text or file output never decodes a picture.
            ShowReminder(copy ? "复制成功" : "已发送粘贴", ReminderOptions.Summary(data), ReminderOptions.TextSize(data),
                preferences.ReminderThumbnail && data != null && data.ContainsImage() ? ReminderThumbnail(data.GetImage()) : null, Native.GetForegroundWindow());
        }
        /// <summary>Reports a copy made in another application; only a record that was really saved (added) counts.</summary>
        void ShowCapturedReminder(bool added, Clip item, IntPtr window) {
            // Any failed or filtered capture, a lock, an exit or the capture switch being off ends
            // here with no pop-up.
            if (!added || item == null || locked || exiting || !preferences.CaptureSuccessReminder) return;
            BitmapSource thumbnail = null;
            // The thumbnail is decoded from this capture's own PNG snapshot at the reduced size.
            if (preferences.ReminderThumbnail && item.Png != null) try { thumbnail = PreviewCache.Decode(item.Png, 288, 160); } catch (Exception) { }
            // The summary comes from CapturedSummary, and TextSize is given the clip instead of
            // data, so size and summary describe the stored capture.
            ShowReminder("已收录到剪贴板", ReminderOptions.CapturedSummary(item), ReminderOptions.TextSize(null, item), thumbnail, window);
        }
        /// <summary>The settings preview: synthetic content, no clipboard access, and neither success switch needed.</summary>
        internal void PreviewOutputReminder() {
            // The preview is blocked only by lock and exit, not by the success switches.
            if (locked || exiting) return;
            var sample = new DataObject();
            // With thumbnails on, the sample is the synthetic picture, so the preview shows the
            // image layout; otherwise it shows a fixed sample text.
            if (preferences.ReminderThumbnail) sample.SetImage(ReminderSampleImage()); else sample.SetText("示例内容：复制或粘贴后，这里显示本次输出的摘要。");
            ShowReminder("复制成功", ReminderOptions.Summary(sample), ReminderOptions.TextSize(sample),
                preferences.ReminderThumbnail ? ReminderThumbnail(sample.GetImage()) : null, Native.GetForegroundWindow());
        }
        /// <summary>
        /// Shared display step: fills every row from the arguments, shows the window, measures it,
        /// places it and restarts the countdown. window only picks the screen when the screen
        /// setting is neither of the two named choices.
        /// </summary>
        void ShowReminder(string title, string summary, string size, BitmapSource thumbnail, IntPtr window) {
            // Built lazily, and again after CloseOutputReminder has set the field to null.
            if (outputReminder == null) CreateOutputReminder();
            outputReminderText.Text = title;
            // The summary is the output itself, so it needs its switch; with a thumbnail it only
            // names the image and its pixel size.
            bool showSummary = (preferences.ReminderSummary || thumbnail != null) && summary.Length > 0;
            // The text is emptied, not only collapsed, so no earlier output text stays in the
            // hidden row.
            outputReminderSummary.Text = showSummary ? summary : "";
            outputReminderSummary.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;
            outputReminderSize.Text = size;
            // An empty size string, as for images and files, collapses the row so no stale size
            // from a previous text output shows.
            outputReminderSize.Visibility = size.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            outputReminderImage.Source = thumbnail;
            outputReminderImage.Visibility = thumbnail != null ? Visibility.Visible : Visibility.Collapsed;
            // Every show restarts the countdown, so a run of operations keeps the pop-up until the last one has had its time.
            outputReminderTimer.Stop();
            // The interval is read on each show, so a changed duration takes effect at the next
            // output.
            outputReminderTimer.Interval = TimeSpan.FromSeconds(ReminderOptions.Seconds(preferences));
            // UpdateLayout after Show completes the SizeToContent measure, so GetWindowRect below
            // reads the final size.
            outputReminder.Show();
            outputReminder.UpdateLayout();
            var handle = new WindowInteropHelper(outputReminder).Handle;
            // The extended-style bits are ORed in again on every show; repeating the OR leaves
            // already-set bits unchanged.
            OutputReminderStyle(handle);
            ReminderRect bounds;
            ReminderGetWindowRect(handle, out bounds);
            string choice = ReminderOptions.Screen(preferences);
            // Primary screen and the screen under the mouse are named choices; anything else uses
            // the screen holding the window passed in.
            var screen = choice == "主屏幕" ? Screen.PrimaryScreen : choice == "鼠标所在屏幕" ? Screen.FromPoint(System.Windows.Forms.Cursor.Position) : Screen.FromHandle(window);
            // Width and height come from GetWindowRect in device pixels, matching the device-pixel
            // WorkingArea from Windows Forms, so Place works in one unit throughout.
            var place = ReminderOptions.Place(screen.WorkingArea, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, ReminderOptions.Position(preferences));
            // HWND_TOPMOST with SWP_NOSIZE | SWP_NOACTIVATE: moved in device pixels, never activated.
            Native.SetWindowPos(handle, new IntPtr(-1), place.X, place.Y, 0, 0, 0x0001 | 0x0010);
            // Started only after placement, so the shown time counts from the moment the pop-up is
            // in its final position.
            outputReminderTimer.Start();
        }
        /// <summary>Transparent to the mouse, a tool window (no taskbar or Alt+Tab entry) and never activated, so the paste target keeps focus.</summary>
        static void OutputReminderStyle(IntPtr handle) { ReminderSetWindowLong(handle, -20, ReminderGetWindowLong(handle, -20) | 0x20 | 0x80 | 0x08000000); }
        /// <summary>
        /// Builds the card: a round badge with a check mark docked left, and a column of title,
        /// size, summary and image; a new window starts hidden until ShowReminder calls Show.
        /// </summary>
        void CreateOutputReminder() {
            // Check-mark path drawn inside the 22 × 22 badge with rounded caps and joins.
            outputReminderCheck = new System.Windows.Shapes.Path { Data = Geometry.Parse("M6,11.5 L9.5,15 L16,8"), StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            outputReminderBadge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0), Child = outputReminderCheck };
            outputReminderText = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold };
            outputReminderSize = new TextBlock { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
            // At most two lines of 17 units.
            outputReminderSummary = new TextBlock { FontSize = 12, LineHeight = 17, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, MaxHeight = 34,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
            // The 288 × 160 maximum matches the thumbnail bound, and Uniform stretch keeps the
            // whole picture without cropping.
            outputReminderImage = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = 288, MaxHeight = 160,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var lines = new StackPanel();
            // Stack order is title, size, summary, image; collapsed rows take no space.
            foreach (UIElement line in new UIElement[] { outputReminderText, outputReminderSize, outputReminderSummary, outputReminderImage }) lines.Children.Add(line);
            var row = new DockPanel();
            // The badge docks left and the last child, the text column, fills the rest of the row.
            DockPanel.SetDock(outputReminderBadge, Dock.Left);
            row.Children.Add(outputReminderBadge); row.Children.Add(lines);
            // The 12-unit margin leaves room inside the transparent window for the drop shadow,
            // which would otherwise be clipped.
            outputReminderCard = new Border { Width = 360, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 16, 12),
                Margin = new Thickness(12), Child = row, Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.25 } };
            // AllowsTransparency requires WindowStyle.None; ShowActivated false, Focusable false
            // and IsHitTestVisible false keep it out of focus and input on the WPF side.
            outputReminder = new Window { Title = "输出提醒", Content = outputReminderCard, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent, ShowActivated = false, ShowInTaskbar = false, Topmost = true, Focusable = false,
                IsHitTestVisible = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, FontFamily = FontFamily };
            // EnsureHandle creates the native window before the first Show, so the styles are
            // already set the first time it appears.
            OutputReminderStyle(new WindowInteropHelper(outputReminder).EnsureHandle());
            if (outputReminderTimer == null) { outputReminderTimer = new DispatcherTimer(); outputReminderTimer.Tick += OutputReminderTimer_Tick; }
            // The window is created after any earlier theme pass, so it takes the current brushes
            // here.
            ApplyOutputReminderPalette();
        }
        void OutputReminderTimer_Tick(object sender, EventArgs e) {
            // Hidden rather than closed so the next output reuses the window; the thumbnail is
            // released so no image stays referenced.
            outputReminderTimer.Stop();
            // The tick can still arrive after the window is gone, so a missing window is ignored.
            if (outputReminder == null) return;
            outputReminder.Hide();
            outputReminderImage.Source = null; outputReminderImage.Visibility = Visibility.Collapsed;
        }
        /// <summary>Closes the pop-up at once, as on lock, exit or a change of its settings; the next output builds it anew.</summary>
        internal void CloseOutputReminder() {
            outputReminderTimer?.Stop();
            if (outputReminder == null) return;
            // The image reference is dropped before the close so the closed window keeps no
            // thumbnail alive.
            outputReminderImage.Source = null;
            outputReminder.Close();
            outputReminder = null;
        }
        /// <summary>The pop-up is a separate window outside this window's resources, so each theme pass hands it the current brushes.</summary>
        void ApplyOutputReminderPalette() {
            // Without a window there is nothing to paint; the next CreateOutputReminder applies
            // the palette itself.
            if (outputReminder == null) return;
            outputReminderCard.Background = (System.Windows.Media.Brush)FindResource("SettingsPopover");
            // The card border uses the divider brush, a resource the self-check does not compare.
            outputReminderCard.BorderBrush = (System.Windows.Media.Brush)FindResource("SettingsDivider");
            outputReminderText.Foreground = (System.Windows.Media.Brush)FindResource("SettingsText");
            // Size and summary share the secondary brush.
            outputReminderSummary.Foreground = outputReminderSize.Foreground = (System.Windows.Media.Brush)FindResource("SettingsSecondary");
            outputReminderBadge.Background = (System.Windows.Media.Brush)FindResource("SettingsPrimaryFill");
            outputReminderCheck.Stroke = (System.Windows.Media.Brush)FindResource("SettingsPrimaryInk");
        }
        /// <summary>Scaled down, never up, to fit 288 × 160 with its ratio kept.</summary>
        static BitmapSource ReminderThumbnail(BitmapSource image) {
            // Example: 640 × 360 gives min(0.45, 0.444) ≈ 0.444, so about 284 × 160; 200 × 100
            // gives a scale over 1, capped to 1, so the same image is returned unscaled.
            double scale = Math.Min(1, Math.Min(288.0 / image.PixelWidth, 160.0 / image.PixelHeight));
            return scale >= 1 ? image : new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }
        /// <summary>A synthetic 480 × 270 (16:9) picture for the preview and the checks.</summary>
        static BitmapSource ReminderSampleImage() {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) {
                // Gradient at 30 degrees across the full 480 × 270 area, then a circle and two
                // bars so scaling is visible.
                context.DrawRectangle(new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x7F, 0xB2), System.Windows.Media.Color.FromRgb(0x9E, 0xD0, 0xC8), 30), null, new Rect(0, 0, 480, 270));
                context.DrawEllipse(System.Windows.Media.Brushes.White, null, new Point(360, 80), 36, 36);
                context.DrawRectangle(System.Windows.Media.Brushes.WhiteSmoke, null, new Rect(48, 176, 240, 18));
                context.DrawRectangle(System.Windows.Media.Brushes.WhiteSmoke, null, new Rect(48, 206, 160, 18));
            }
            // At 96 DPI one unit is one pixel, so the bitmap is exactly 480 × 270 pixels; Freeze
            // makes it immutable for reuse in several image sources.
            var bitmap = new RenderTargetBitmap(480, 270, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual); bitmap.Freeze();
            return bitmap;
        }
        void Panel_Deactivated(object sender, EventArgs e) {
            // Deferred at Background priority so activation and the foreground window have settled
            // before HideInactivePanel reads them.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(HideInactivePanel));
        }
        void HideInactivePanel() {
            // && binds tighter than ||, so in preview mode the hide runs only when the mode
            // contains the auto-hide token; any busy, locked, modal or not-ready state also keeps
            // the panel.
            if (preview && !previewMode.Contains("autohidevalidation") || !ready || !IsVisible || IsActive || locked || exiting
                || sending || !IsEnabled || ActiveModal != null) return;
            IntPtr foreground = Native.GetForegroundWindow();
            // When focus moved to another window of this same process, such as a dialog, the panel
            // stays; a zero foreground or handle is also left alone.
            if (foreground == IntPtr.Zero || handle == IntPtr.Zero || Native.Pid(foreground) == Native.Pid(handle)) return;
            // A topmost (pinned) panel is never auto-hidden.
            if (Topmost) return;
            // The picker session ends before the hide.
            EndPickerSession(); Hide();
        }
        /// <summary>
        /// Number paste needs the DirectNumberPaste setting, and in preview mode also the
        /// number-paste token in the mode string.
        /// </summary>
        bool SessionPicker { get { return (!preview || previewMode.Contains("numberpaste")) && preferences.DirectNumberPaste; } }
        /// <summary>
        /// Only Browsing lets bare digits paste; every other mode treats them as text.
        /// </summary>
        bool PickerBrowsing { get { return SessionPicker && pickerInputMode == PickerInputMode.Browsing; } }
        // Idle outside a panel session; Browsing lets bare 1-9 paste, Search and Editing give the
        // keys back to text input.
        enum PickerInputMode { Idle, Browsing, Search, Editing }
        /// <summary>
        /// Starts as Idle, the enum's first value.
        /// </summary>
        PickerInputMode pickerInputMode;
        // Set while an input method composes in the search box or list, so composed digits are text.
        bool listTextComposing;
        /// <summary>
        /// Wires the focus, composition and mouse events that move pickerInputMode between Search
        /// and Browsing and end a session when the panel goes away.
        /// </summary>
        void InitializePickerInput() {
            // Hiding or closing the panel always resets the mode, so a later show never starts in
            // a stale Browsing state.
            IsVisibleChanged += (s, e) => { if (!(bool)e.NewValue) EndPickerSession(); };
            Closed += (s, e) => EndPickerSession();
            SearchBox.PreviewMouseDown += (s, e) => { if (SessionPicker) SetPickerSearch(); };
            // Leaving the search box cancels any pending number paste and refreshes the digit
            // hints.
            SearchBox.LostKeyboardFocus += (s, e) => { CancelDirectNumberPaste(); UpdateQuickHints(); };
            SearchBox.GotKeyboardFocus += (s, e) => UpdateQuickHints();
            // Composition start and update mark the input as composing and switch to Search, so
            // digits typed through an input method are text and not a paste.
            var composition = new TextCompositionEventHandler((s, e) => { if (SessionPicker) { SetPickerSearch(); listTextComposing = true; } });
            TextCompositionManager.AddPreviewTextInputStartHandler(SearchBox, composition);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(SearchBox, composition);
            // A finished text input clears the composing flag again.
            SearchBox.PreviewTextInput += (s, e) => { if (SessionPicker) { SetPickerSearch(); listTextComposing = false; } };
            // A left click on empty list area returns focus to panel input; walking up the tree, a
            // click that starts on a button or text box inside a row leaves focus alone.
            HistoryList.PreviewMouseUp += (s, e) => {
                if (e.ChangedButton != MouseButton.Left || !SessionPicker || locked || exiting || ActiveModal != null) return;
                DependencyObject origin = e.OriginalSource as DependencyObject;
                while (origin != null && origin != HistoryList) {
                    if (origin is System.Windows.Controls.Primitives.ButtonBase || origin is System.Windows.Controls.Primitives.TextBoxBase) return;
                    origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
                }
                // Only a walk that reached the list itself counts; an origin that leaves the tree
                // (null) does nothing.
                if (origin == HistoryList) FocusPanelInput();
            };
        }
        void EndPickerSession() {
            pickerInputMode = PickerInputMode.Idle; CancelDirectNumberPaste(); listTextComposing = false;
        }
        /// <summary>
        /// A pinned panel stays open after a paste, so only pending input is cleared; an unpinned
        /// one ends its session.
        /// </summary>
        void SuspendPickerForPaste() { if (Topmost) { CancelDirectNumberPaste(); listTextComposing = false; } else EndPickerSession(); }
        /// <summary>
        /// Starts a Browsing session when number paste is on and nothing is busy; returns false
        /// without changing state otherwise.
        /// </summary>
        bool BeginPickerBrowsing() {
            if (!SessionPicker || !ready || locked || exiting || sending || ActiveModal != null) return false;
            CancelDirectNumberPaste(); listTextComposing = false;
            // An empty search box means digits paste (Browsing); existing search text means typing
            // continues (Search).
            pickerInputMode = SearchBox.Text.Length == 0 ? PickerInputMode.Browsing : PickerInputMode.Search;
            if (HistoryList.SelectedIndex < 0)
                HistoryList.SelectedItem = HistoryList.Items.Cast<Clip>().FirstOrDefault(FavoriteRowExpanded);
            SearchBox.Focus();
            // The viewport is read only while visible, since the list has no realised rows to
            // measure when hidden.
            if (IsVisible) CommitPickerViewport();
            return true;
        }
        /// <summary>
        /// Takes the rows visible now as the digit targets, stores the same array as observed and
        /// keyed viewport, and stops any pending viewport update, so hints match the screen.
        /// </summary>
        void CommitPickerViewport() {
            HistoryList.UpdateLayout();
            Clip[] current = VisibleQuickItems();
            viewportTimer.Stop(); observedViewport = viewportKeys = current; viewportPending = false; UpdateQuickHints();
        }
        void SetPickerSearch() { pickerInputMode = PickerInputMode.Search; CancelDirectNumberPaste(); UpdateQuickHints(); }
        void EnterPickerEditing() {
            if (!SessionPicker) return;
            // Ending the session first cancels pending paste and composition before Editing is
            // set.
            EndPickerSession(); pickerInputMode = PickerInputMode.Editing;
        }
        void RestorePickerAfterEditor() { if (SessionPicker && IsVisible && !locked && !exiting && ActiveModal == null) FocusPanelInput(); }
        /// <summary>
        /// Runs when a dialog closes; the restore waits for the dispatcher so the closing window is
        /// no longer the active modal.
        /// </summary>
        void ExitPickerEditing() {
            // Only Editing falls back to Idle; a Search or Browsing mode set meanwhile is kept.
            if (pickerInputMode == PickerInputMode.Editing) pickerInputMode = PickerInputMode.Idle;
            Dispatcher.BeginInvoke(new Action(RestorePickerAfterEditor));
        }
        void FocusSearchInput() { if (SessionPicker) SetPickerSearch(); SearchBox.Focus(); SearchBox.SelectAll(); }
        void PreparePickerKey(KeyEventArgs e) {
            // Acts only in Browsing, with focus in the search box and no composition in progress.
            if (!PickerBrowsing || !SearchBox.IsKeyboardFocusWithin || listTextComposing) return;
            var key = NumericPasteKey(e); var modifiers = Keyboard.Modifiers;
            // Bare 1-9, on the main row or numpad, stay in Browsing so they can paste a row.
            if ((key >= Key.D1 && key <= Key.D9 || key >= Key.NumPad1 && key <= Key.NumPad9) && modifiers == ModifierKeys.None) return;
            bool printable = modifiers == ModifierKeys.None || modifiers == ModifierKeys.Shift;
            // Letters, 0, OEM punctuation, Backspace and Delete, unmodified or with Shift, switch
            // to Search so the key is typed; other keys such as arrows leave Browsing as it is.
            if ((key >= Key.A && key <= Key.Z || key == Key.D0 || key == Key.NumPad0 || key >= Key.OemSemicolon && key <= Key.OemBackslash
                || key == Key.Back || key == Key.Delete) && printable) SetPickerSearch();
        }
        /// <summary>
        /// Walks up from the focused element to decide whether it should keep its own keys. The
        /// search box counts only when keepSelection is true; a read-only TextBox or RichTextBox
        /// counts when keepSelection is set and it has a selection; DataGrid and PasswordBox always
        /// count.
        /// </summary>
        bool NativeEditableFocus(IInputElement element, bool keepSelection) {
            DependencyObject current = element as DependencyObject;
            while (current != null) {
                if (current == SearchBox) return keepSelection;
                if (current is TextBox box) return !box.IsReadOnly || keepSelection && box.SelectionLength > 0;
                if (current is RichTextBox rich) return !rich.IsReadOnly || keepSelection && !rich.Selection.IsEmpty;
                if (current is System.Windows.Controls.DataGrid || current is System.Windows.Controls.PasswordBox) return true;
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }
        /// <summary>
        /// Called with keepSelection false, so focus in the search box still allows a browse paste,
        /// while editors, editable boxes, buttons and combo boxes block it.
        /// </summary>
        bool BrowsePasteFocus() {
            if (InlineTextEditing || CurrentTextEditor?.IsKeyboardFocusWithin == true
                || NativeEditableFocus(Keyboard.FocusedElement, false)) return false;
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase || Keyboard.FocusedElement is System.Windows.Controls.ComboBox) return false;
            return SearchBox.IsKeyboardFocusWithin || HistoryList.IsKeyboardFocusWithin || DetailPanel.IsKeyboardFocusWithin;
        }
        /// <summary>
        /// Ctrl+C copies the selected record only when focus is in the list or detail panel and no
        /// field holds its own text; with keepSelection true, a selection in a read-only box or any
        /// focus in the search box keeps the normal text copy.
        /// </summary>
        bool TryBrowseCopy(Key key, ModifierKeys modifiers) {
            if (key != Key.C || modifiers != ModifierKeys.Control || !ready || locked || exiting || sending || ActiveModal != null) return false;
            if (InlineTextEditing || CurrentTextEditor?.IsKeyboardFocusWithin == true || NativeEditableFocus(Keyboard.FocusedElement, true)) return false;
            if (!HistoryList.IsKeyboardFocusWithin && !DetailPanel.IsKeyboardFocusWithin) return false;
            Copy_Click(null, null); return true;
        }
        void InitializePasteInteraction() {
            HistoryList.MouseLeftButtonUp += (s, e) => {
                // Single-click paste needs one plain left click and no drag, modal, lock, exit or
                // send in progress.
                if (e.Handled || !preferences.SingleClickPaste || e.ClickCount != 1
                    || Keyboard.Modifiers != ModifierKeys.None || locked || exiting || sending || dragInProgress || ActiveModal != null) return;
                Clip clip = ClickedRow(e.OriginalSource as DependencyObject);
                // The click must land on the one selected row, and an expanded row is not pasted
                // by a click.
                if (clip == null || clip != selected || HistoryList.SelectedItems.Count != 1 || expandedClip == clip) return;
                // Marked handled so later handlers do not act on the same click.
                e.Handled = true; Paste_Click(s, null);
            };
        }
        /// <summary>
        /// The record of the history row under a click, or null when the click is outside a row or on
        /// a control inside it.
        /// </summary>
        Clip ClickedRow(DependencyObject origin) {
            // The walk stops at the first ListBoxItem; buttons, text boxes, scroll bars and thumbs
            // return null before that, so clicks on controls inside a row never count as row
            // clicks.
            System.Windows.Controls.ListBoxItem item = null;
            while (origin != null && origin != HistoryList) {
                if (origin is System.Windows.Controls.Primitives.ButtonBase || origin is System.Windows.Controls.Primitives.TextBoxBase
                    || origin is System.Windows.Controls.Primitives.ScrollBar || origin is System.Windows.Controls.Primitives.Thumb) return null;
                item = origin as System.Windows.Controls.ListBoxItem;
                if (item != null) break;
                origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
            }
            // A row whose DataContext is not a Clip also gives null.
            return item?.DataContext as Clip;
        }
        void Item_DoubleClick(object sender, MouseButtonEventArgs e) {
            // With single-click paste the first click has already sent the row, so a double click
            // would paste it twice.
            if (e.Handled || e.ChangedButton != MouseButton.Left || preferences.SingleClickPaste || locked || exiting || sending || ActiveModal != null) return;
            Clip clip = ClickedRow(e.OriginalSource as DependencyObject);
            // The same single-selection and not-expanded rules as single-click paste apply here.
            if (clip == null || clip != selected || HistoryList.SelectedItems.Count != 1 || expandedClip == clip) return;
            e.Handled = true; Paste_Click(sender, null);
        }
    }
}
