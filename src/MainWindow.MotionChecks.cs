/*
 * Runs scripted self-checks on the main window and reports them through files placed next to
 * previewPath or in a given folder. The motion probe seeds synthetic history rows and then drives
 * hover, selection, theme swaps, reduced motion, a detached surface, the filter panel and the
 * sidebar. It samples opacities, offsets and brush colors at fixed delays, and can optionally
 * capture timed frames. The native acceptance entry hosts a window whose F7 key mirrors the
 * clipboard to files, and whose timer answers flag files dropped into the folder. The number-paste
 * checks drive numeric paste through browsing, search, pinning and mode changes, and stop at the
 * first failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>
    /// Every check result is kept in order. A failure does not stop the probe, so later checks
    /// still run and the sampled values are written into some of the messages.
    /// </summary>
    private async Task RunMotionProbe()
    {
        List<string> checks = new();
        void check(bool ok, string name)
        {
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            // The whole list is rewritten on every check, so a hang or crash part way through
            // still leaves every result recorded so far.
            File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks);
        }
        try
        {
            // fixture.png must sit in the same folder as previewPath, and both image clips share
            // its bytes; a missing file lands in the catch block.
            byte[] image = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(previewPath), "fixture.png"));
            // History and queue are emptied so that the rows follow the seeded order: the probe
            // refers to rows 2 and 3 by index.
            history.Items.Clear();
            queue.Clear();
            scene = "设计师";
            ScenePicker.SelectedItem = scene;
            preferences.ShowTools = true;
            preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色";
            ApplyTheme();
            ApplyQuickPanel();
            Width = 500; Height = 768;
            // A fixed local timestamp converted to UTC makes the Created values the same on every
            // run. The later clips are 8, 30, 31, 32 and 33 minutes older than the first.
            DateTime now = new DateTime(2026, 10, 24, 16, 54, 0, DateTimeKind.Local).ToUniversalTime();
            foreach (Clip clip in new[] {
                new Clip { Text = "D:\\CodexWorkspace\\Project_04_软件开发\\Qu\\CommonActions\\灵感剪贴板\\codex-minibar-1.4.0", Source = "资源管理器", Created = now },
                new Clip { Text = "把灵感整理成清晰的设计。", Source = "Office", Created = now.AddMinutes(-8) },
                new Clip { Kind = "图片", Png = image, Text = "1095 × 863", Source = "PixPin", Created = now.AddMinutes(-30) },
                new Clip { Kind = "图片", Png = image, Text = "1095 × 863", Source = "PixPin", Created = now.AddMinutes(-31) },
                new Clip { Text = "const spacing = { small: 4, medium: 8, large: 12 };", Source = "Code", Created = now.AddMinutes(-32) },
                new Clip { Text = "设计稿已更新，请核对文字、颜色和导出尺寸。", Source = "Office", Created = now.AddMinutes(-33) } })
                history.Items.Add(clip);
            // This snapshot of encoded bytes is keyed by Id and compared at the end to prove that
            // no animation changed a record. ToDictionary throws if two clips share an Id.
            Dictionary<string, byte[]> original = history.Items.ToDictionary(x => x.Id, x => Codec.Encode(x));
            Refresh();
            HistoryList.SelectedIndex = 0;
            SearchBox.Focus();
            // The pause lets the list create item containers and finish its first layout before
            // row(...) looks up containers by index.
            await Task.Delay(260);
            UpdateLayout();
            // These helpers resolve the container again on each call instead of caching it. part
            // uses Single, so a missing or repeated element name throws. color and fill cast to
            // SolidColorBrush and throw for any other brush type.
            Func<int, ListBoxItem> row = index => (ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromIndex(index);
            Func<int, Border> surface = index => (Border)row(index).Template.FindName("Row", row(index));
            Func<int, string, FrameworkElement> part = (index, name) => VisualElements(row(index)).Single(x => x.Name == name);
            Func<string, Color> color = key => ((SolidColorBrush)FindResource(key)).Color;
            Func<Border, Color> fill = border => ((SolidColorBrush)border.Background).Color;
            // When motion is not allowed, each intermediate-state check reads "!animate || ...".
            // Those checks then pass trivially and only the settled values are tested.
            bool animate = Motion.Allowed(this);
            double height = row(2).ActualHeight;
            SolidColorBrush hoverBrush = (SolidColorBrush)FindResource("HistoryRowHover");
            Color shared = hoverBrush.Color;
            check(fill(surface(2)) == color("HistoryRowSurface"), "Idle row starts at its exact theme color");
            // The row must hold its own brush instance. Animating the shared palette resource
            // would recolor every row that uses it.
            check(!ReferenceEquals(surface(2).Background, FindResource("HistoryRowSurface")), "Animated surfaces use a private brush per control");
            ProbeHover(row(2), true);
            UpdateLayout();
            // Hit-testing is read at once after the hover, with no delay, so the actions must
            // accept clicks before their fade starts.
            check(part(2, "HoverTools").IsHitTestVisible, "Hover actions become interactive without waiting for the animation");
            // 50 ms falls inside the transition. The later 180 ms wait, 230 ms in total, is
            // expected to reach the end state.
            await Task.Delay(50);
            double actionAlpha = part(2, "HoverTools").Opacity;
            double actionOffset = ((TranslateTransform)part(2, "HoverTools").RenderTransform).X;
            check(!animate || actionAlpha > 0 && actionAlpha < 1, "Hover actions pass through a real intermediate opacity");
            check(!animate || actionOffset > 0 && actionOffset < 4, "Hover actions ease through the four-DIP offset");
            check(!animate || fill(surface(2)) != shared && fill(surface(2)) != color("HistoryRowSurface"),
                "Row fill passes through an intermediate color");
            await Task.Delay(180);
            check(part(2, "HoverTools").Opacity == 1 && Math.Abs(((TranslateTransform)part(2, "HoverTools").RenderTransform).X) < 0.01,
                "Hover actions settle at full opacity and zero offset");
            check(part(2, "HeaderSpecs").Opacity == 0 && fill(surface(2)) == shared,
                $"Time yields to actions and hover color settles exactly [time={part(2, "HeaderSpecs").Opacity}, fill={fill(surface(2))}, target={shared}]");
            // The shared hover brush must keep its color and have no clocks, which shows that only
            // the row's private copy was animated.
            check(hoverBrush.Color == shared && !hoverBrush.HasAnimatedProperties,
                "Shared palette brushes remain unchanged and unanimated");

            ProbeHover(row(2), false);
            check(!part(2, "HoverTools").IsHitTestVisible, "Fading-out actions immediately stop intercepting clicks");
            await Task.Delay(220);
            check(part(2, "HoverTools").Opacity == 0 && part(2, "HeaderSpecs").Opacity == 1,
                $"Pointer exit restores the time and hides actions [actions={part(2, "HoverTools").Opacity}, time={part(2, "HeaderSpecs").Opacity}]");
            HistoryList.SelectedIndex = 2;
            await Task.Delay(220);
            // The border brushes are compared by ToString rather than by reference because the row
            // may hold its own instance with the same color.
            check(fill(surface(2)) == color("HistoryRowSelected") &&
                surface(2).BorderBrush.ToString() == FindResource("HistoryRowSelectedBorder").ToString(),
                "Selected row settles to its selected surface and boundary");
            check(row(2).ActualHeight == height, "Hover and selection animation preserve row geometry");

            // Eight toggles, one every 20 ms: even i enters and odd i exits. The last one, i = 7,
            // is an exit, so the row must settle to its idle surface with hidden actions.
            for (int i = 0; i < 8; i++)
            {
                ProbeHover(row(3), i % 2 == 0);
                await Task.Delay(20);
            }
            await Task.Delay(220);
            check(fill(surface(3)) == color("HistoryRowSurface") && part(3, "HoverTools").Opacity == 0,
                $"Rapid reversals settle to the latest pointer state [actions={part(3, "HoverTools").Opacity}, fill={fill(surface(3))}]");
            check(!((SolidColorBrush)surface(3).Background).HasAnimatedProperties && !part(3, "HoverTools").HasAnimatedProperties,
                "Completed transitions release their animation clocks");

            // The theme flips to the opposite of the current one and is checked with no delay, so
            // the private brushes must follow the new resources at once. Restoring the theme then
            // gets 220 ms to settle.
            string originalTheme = preferences.Theme;
            preferences.Theme = isDarkTheme ? "浅色" : "深色";
            ApplyTheme();
            UpdateLayout();
            check(fill(surface(2)) == color("HistoryRowSelected") && fill(surface(3)) == color("HistoryRowSurface"),
                "A live theme change immediately updates private surface colors");
            preferences.Theme = originalTheme;
            ApplyTheme();
            await Task.Delay(220);
            UpdateLayout();

            // With motion disabled, a hover must reach its final opacity, offset and fill in the
            // same call, before layout alone could advance any animation.
            Motion.SetEnabled(this, false);
            ProbeHover(row(3), true);
            UpdateLayout();
            check(part(3, "HoverTools").Opacity == 1 &&
                ((TranslateTransform)part(3, "HoverTools").RenderTransform).X == 0 &&
                fill(surface(3)) == color("HistoryRowHover"), "Reduced-motion state changes snap immediately to their targets");
            check(!((SolidColorBrush)surface(3).Background).HasAnimatedProperties, "Reduced-motion state leaves no active color animation");
            ProbeHover(row(3), false);
            // Motion is turned back on and a hover is started. Turning it off again 30 ms later,
            // part way through, must jump straight to the hover target.
            Motion.SetEnabled(this, true);
            ProbeHover(row(3), true);
            await Task.Delay(30);
            Motion.SetEnabled(this, false);
            check(part(3, "HoverTools").Opacity == 1 && fill(surface(3)) == color("HistoryRowHover"),
                "Disabling motion mid-transition completes the current state immediately");
            // Exiting the hover and turning motion back on resets row 3, so that the later filter
            // and sidebar checks run with animation.
            ProbeHover(row(3), false);
            Motion.SetEnabled(this, true);

            // This assumes the window content is a Border whose Child is a Grid; any other shape
            // throws on the cast.
            Grid root = (Grid)((Border)Content).Child;
            // A 1×1 invisible border in the top-left corner serves as a standalone surface, so
            // load, unload and reuse can be driven without touching the list.
            Border transient = new()
            {
                Width = 1,
                Height = 1,
                Opacity = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Motion.SetSurface(transient, hoverBrush);
            root.Children.Add(transient);
            UpdateLayout();
            await Task.Delay(35);
            // Reflection reads Motion's private SurfaceStateProperty and the state object's
            // private "subscribed" flag. If either member is renamed, the lookup returns null and
            // the probe ends in the catch block.
            var surfaceProperty = (DependencyProperty)typeof(Motion)
                .GetField("SurfaceStateProperty", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null);
            object state = transient.GetValue(surfaceProperty);
            System.Reflection.FieldInfo subscribed = state.GetType().GetField("subscribed",
                BindingFlags.Instance | BindingFlags.NonPublic);
            check((bool)subscribed.GetValue(state), "Loaded surfaces subscribe to live palette updates");
            // Brushes.Transparent is frozen. The fade toward it must lower alpha while keeping the
            // hover RGB, rather than mixing toward transparent black.
            Motion.SetSurface(transient, Brushes.Transparent);
            await Task.Delay(50);
            Color transparentMid = fill(transient);
            check(!animate || transparentMid.A > 0 && transparentMid.A < 255 &&
                transparentMid.R == hoverBrush.Color.R && transparentMid.G == hoverBrush.Color.G &&
                transparentMid.B == hoverBrush.Color.B,
                "Transparent transitions preserve visible RGB without a pale flash");
            await Task.Delay(180);
            check(!(bool)subscribed.GetValue(state) && fill(transient) == Colors.Transparent,
                "Frozen system brushes are handled without subscribing or modifying them");
            Motion.SetSurface(transient, hoverBrush);
            await Task.Delay(180);
            // Removing the surface from the tree raises Unloaded. After 35 ms the palette listener
            // must be detached, and adding the surface back must subscribe again and show the
            // current hover color.
            root.Children.Remove(transient);
            await Task.Delay(35);
            check(!(bool)subscribed.GetValue(state), "Unloaded surfaces detach their palette listeners");
            root.Children.Add(transient);
            UpdateLayout();
            await Task.Delay(35);
            check((bool)subscribed.GetValue(state) && fill(transient) == hoverBrush.Color,
                "A reused surface reconnects and starts at the current palette");
            root.Children.Remove(transient);

            // Opening the filter is sampled at 50 ms for a partial fade and again after 180 more
            // ms for full opacity with the clock released.
            ToggleFilterPanel();
            UpdateLayout();
            await Task.Delay(50);
            check(!animate || InlineFilterHost.Opacity > 0 && InlineFilterHost.Opacity < 1,
                "Filter expansion has an intermediate fade-in state");
            await Task.Delay(180);
            check(InlineFilterHost.Opacity == 1 && !InlineFilterHost.HasAnimatedProperties,
                "Filter entry settles and releases its animation clock");
            // Passing true closes the filter without a fade, and opacity must already be back at 1
            // for the next opening.
            CloseInlineFilter(true);
            check(!InlineFilterOpen && InlineFilterHost.Opacity == 1,
                "Filter close is immediate and resets entry effects");

            // ShowTools is switched off and on again only to replay the sidebar entry fade. The
            // rail column must end at ExpandedSidebarWidth, with only opacity animated.
            preferences.ShowTools = false;
            ApplyQuickPanel();
            preferences.ShowTools = true;
            ApplyQuickPanel();
            await Task.Delay(50);
            check(!animate || ToolRail.Opacity > 0 && ToolRail.Opacity < 1,
                "Sidebar expansion fades in without animating list width");
            await Task.Delay(200);
            check(ToolRail.Opacity == 1 && RailColumn.Width.Value == ExpandedSidebarWidth,
                "Sidebar finishes at its unchanged compact width");
            // viewportPending must be cleared and viewportKeys must equal the current visible
            // quick items, in order, once all the transitions are done.
            check(!viewportPending && viewportKeys.SequenceEqual(VisibleQuickItems()),
                "Numeric targets match complete visible rows after animated interactions");
            check(history.Items.All(item => original[item.Id].SequenceEqual(Codec.Encode(item))),
                "Transitions preserve every original clipboard record byte");

            HistoryList.SelectedIndex = 0;
            SearchBox.Focus();
            await Task.Delay(220);
            // Frame recording runs only when previewMode contains "record". It writes numbered
            // PNGs into a folder named after previewPath, plus a JSON manifest.
            if (previewMode.Contains("record"))
            {
                string framesFolder = Path.ChangeExtension(previewPath, "frames");
                Directory.CreateDirectory(framesFolder);
                List<object> frames = new();
                int index = 0;
                // The task completes on the next CompositionTarget.Rendering. The handler removes
                // itself before completing, so it fires once, and next starts as null so that the
                // lambda can refer to itself.
                Func<Task> rendered = () =>
                {
                    TaskCompletionSource<bool> pending = new();
                    EventHandler next = null;
                    next = (_, _) =>
                    {
                        CompositionTarget.Rendering -= next;
                        pending.SetResult(true);
                    };
                    CompositionTarget.Rendering += next;
                    return pending.Task;
                };
                // Each phase runs its action, waits for one rendered frame and then captures count
                // frames on a 25 ms grid measured from the stopwatch. For example, i = 3 with 60
                // ms elapsed waits 15 ms, and a frame that is already late is captured at once.
                Func<string, Action, int, Task> phase = async (name, action, count) =>
                {
                    action(); UpdateLayout(); Stopwatch watch = Stopwatch.StartNew(); await rendered();
                    for (int i = 0; i < count; i++)
                    {
                        int due = (int)(i * 25.0 - watch.Elapsed.TotalMilliseconds);
                        if (due > 0) await Task.Delay(due);
                        UpdateLayout();
                        // index is shared by all phases, so the four-digit file names keep
                        // counting across phases instead of restarting at 0000.
                        string file = Path.Combine(framesFolder, (index++).ToString("D4") + ".png");
                        CapturePopupSurface((FrameworkElement)Content, file);
                        frames.Add(new { file, name, ms = watch.Elapsed.TotalMilliseconds });
                    }
                };
                // The phase counts 8+14+12+12+10+8+12+8+8+14+8 add up to 114, the total that the
                // final check expects.
                await phase("idle", () => { }, 8);
                await phase("hover-in", () => ProbeHover(row(2), true), 14);
                await phase("hover-out", () => ProbeHover(row(2), false), 12);
                await phase("selection", () => HistoryList.SelectedIndex = 2, 12);
                await phase("second-hover", () => ProbeHover(row(3), true), 10);
                await phase("second-exit", () => ProbeHover(row(3), false), 8);
                await phase("filter-open", () => ToggleFilterPanel(), 12);
                await phase("filter-close", () => CloseInlineFilter(true), 8);
                await phase("sidebar-close", () => { preferences.ShowTools = false; ApplyQuickPanel(); }, 8);
                await phase("sidebar-open", () => { preferences.ShowTools = true; ApplyQuickPanel(); }, 14);
                await phase("settled", () => { HistoryList.SelectedIndex = 0; SearchBox.Focus(); }, 8);
                // Each manifest entry holds the file path, the phase name and the milliseconds
                // since that phase's stopwatch started.
                File.WriteAllText(Path.ChangeExtension(previewPath, "frames.json"), new JavaScriptSerializer().Serialize(frames));
                check(frames.Count == 114, "Demo captures 114 actual WPF animation frames");
            }
        }
        catch (Exception failure)
        {
            // The full exception goes to error.txt, and a FAIL line is also added, so the results
            // file shows the run did not finish.
            File.WriteAllText(Path.ChangeExtension(previewPath, "error.txt"), failure.ToString());
            check(false, "Unhandled motion probe exception: " + failure.Message);
        }
    }

    /// <summary>
    /// Starting from panel, this follows Native.GetWindow with argument 3 until it returns a zero
    /// handle. Meeting target returns false; otherwise the result depends only on both handles
    /// being nonzero and panel being a live window.
    /// </summary>
    private static bool ProbeAboveTarget(nint panel, nint target)
    {
        for (nint current = Native.GetWindow(panel, 3); current != System.IntPtr.Zero; current = Native.GetWindow(current, 3))
            if (current == target) return false;
        return panel != System.IntPtr.Zero && Native.IsWindow(panel) && target != System.IntPtr.Zero;
    }

    /// <summary>
    /// The window is hosted in a new Application that only stops on an explicit Shutdown, so
    /// app.Run blocks until the stop file appears; the method then returns 0.
    /// </summary>
    internal static int NativeAcceptance(string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        // A fresh temp folder with a GUID-based name keeps the preferences of each run apart.
        string preferencesRoot = Path.Combine(Path.GetTempPath(), "SyberioNativeAcceptance-" + Guid.NewGuid().ToString("N"));
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        MainWindow window = new(preferencesRoot, false, null, "lifecycle-test", 96);
        // The window's usual Loaded handler is removed; the handler added below starts the timer
        // instead.
        window.Loaded -= window.OnLoaded;
        // The request/response files of the paste acceptance are served from the same folder.
        Environment.SetEnvironmentVariable("SYBERIO_ACCEPTANCE_DIR", folder); window.AttachAcceptance();
        window.Title = "粘贴稳定性验收 · 仅合成内容";
        window.ShowInTaskbar = true;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
        JavaScriptSerializer json = new();
        // last holds the most recently reported ready sequence. busy stops a second F7 from
        // starting while a background write is still running.
        int last = 0; bool busy = false;
        void OnKey(object _, KeyEventArgs args)
        {
            if (args.IsDown && args.Key == Key.F7 && !busy)
            {
                busy = true;
                // The clipboard text and its sequence number are read on the UI thread and in the
                // same handler, so the files written later describe a single clipboard state.
                string text = Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : null;
                string sequence = Native.GetClipboardSequenceNumber().ToString();
                Task.Run(() =>
                {
                    try
                    {
                        // Returning here still reaches the finally block, so busy is cleared even
                        // when the clipboard held no text.
                        if (text == null) return;
                        File.WriteAllText(Path.Combine(folder, "clipboard.txt"), text, System.Text.Encoding.UTF8);
                        // The raw file holds UTF-16 little-endian bytes with a terminating NUL
                        // character, alongside the UTF-8 text file.
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
                        File.WriteAllBytes(Path.Combine(folder, "clipboard.raw"), bytes);
                        File.WriteAllText(Path.Combine(folder, "clipboard.sequence"), sequence);
                    }
                    catch (Exception failure)
                    {
                        File.WriteAllText(Path.Combine(folder, "clipboard-error.txt"), failure.ToString());
                    }
                    finally { busy = false; }
                });
                args.Handled = true;
            }
        }
        // Passing true receives key events even after other handlers marked them handled. Key-up
        // events reach OnKey too, but IsDown filters them out.
        window.AddHandler(Keyboard.PreviewKeyDownEvent, (KeyEventHandler)OnKey, true);
        window.AddHandler(Keyboard.PreviewKeyUpEvent, (KeyEventHandler)OnKey, true);
        timer.Tick += (_, _) =>
        {
            try
            {
                // The flag name has the form "ready-<n>.flag" and Substring(6) removes "ready-",
                // so "ready-12.flag" gives 12. Only the first match is read, and each new number
                // is reported once.
                string[] readyFlags = Directory.GetFiles(folder, "ready-*.flag");
                if (readyFlags.Length > 0)
                {
                    int sequence = int.Parse(Path.GetFileNameWithoutExtension(readyFlags[0]).Substring(6));
                    if (sequence != last)
                    {
                        last = sequence;
                        File.WriteAllText(Path.Combine(folder, "window-status.json"),
                            json.Serialize(new { sequence, topmost = window.Topmost, visible = window.IsVisible }));
                    }
                }
                // The stop file is checked on every tick and ends the run. An exception from
                // parsing or IO is written to error.txt and polling goes on.
                if (File.Exists(Path.Combine(folder, "post-level-stop.txt")))
                {
                    timer.Stop();
                    app.Shutdown();
                }
            }
            catch (Exception failure) { File.WriteAllText(Path.Combine(folder, "error.txt"), failure.ToString()); }
        };
        // Each unhandled dispatcher exception is appended with the tick count. Handled stays
        // false, so the application still terminates as usual.
        app.DispatcherUnhandledException += (_, failure) =>
        {
            try { File.AppendAllText(Path.Combine(folder, "app-error.txt"), Environment.TickCount + " " + failure.Exception + "\r\n"); }
            catch { }
            failure.Handled = false;
        };
        // Once the window has loaded, polling starts and a foreground request is scheduled without
        // waiting for it.
        window.Loaded += (_, _) =>
        {
            timer.Start();
            _ = window.InterruptNativeAcceptance(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        };
        app.Run(window);
        return 0;
    }

    /// <summary>
    /// After a 100 ms delay, the given handle is asked to become the foreground window.
    /// </summary>
    private async Task InterruptNativeAcceptance(nint window)
    {
        await Task.Delay(100);
        Native.SetForegroundWindow(window);
    }

    /// <summary>
    /// Unlike the motion probe, check throws on the first FAIL. The catch block then writes the
    /// partial results and shuts the application down with exit code 1.
    /// </summary>
    private async Task<bool> RunNumberPasteChecks()
    {
        List<string> checks = new();
        void check(bool ok, string name) { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); }
        // The synthetic PreviewKeyDown arguments carry timestamp 0 and are passed straight to the
        // numeric handlers rather than raised through the input system.
        KeyEventArgs key(Key input) => new(Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(this), 0, input) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        try
        {
            ClearFavoriteContentDrafts();
            history.Items.Clear(); queue.Clear(); filter = "全部";
            SearchBox.Clear(); preferences.DirectNumberPaste = true;
            Topmost = true; ready = true;
            Clip first = new() { Text = "NUMBER_ONE", Temporary = true };
            // Being 1 and 2 seconds older places these clips after the first, which gives the
            // expected hints 1, 2 and 3.
            Clip second = new() { Text = "NUMBER_TWO", Temporary = true, Created = first.Created.AddSeconds(-1) };
            Clip third = new() { Text = "NUMBER_THREE", Temporary = true, Created = first.Created.AddSeconds(-2) };
            history.Items.AddRange(new[] { first, second, third });
            Dictionary<string, byte[]> originals = history.Items.ToDictionary(x => x.Id, Codec.Encode);
            Refresh(); HistoryList.SelectedItem = first;
            Activate(); FocusPanelInput();
            // Awaiting an empty operation at Input priority lets the pending activation and focus
            // work run before focus is checked.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input);
            SearchBox.Focus(); CommitPickerViewport();
            check(PickerBrowsing && SearchBox.IsKeyboardFocusWithin,
                "开启数字直贴后进入真实搜索框承载的浏览态");
            check(first.QuickHint == "1" && second.QuickHint == "2" && third.QuickHint == "3",
                "浏览态显示可直接使用的完整数字提示");

            // Pressing a digit fixes the item shown at that moment, and releasing the same digit
            // sends that item and clears directNumberItem.
            KeyEventArgs down = key(Key.D1);
            check(await HandleNumericPasteCore(down, ModifierKeys.None, true) &&
                ReferenceEquals(directNumberItem, first), "按下数字锁定当前可见条目快照");
            await ReleaseNumericPasteCore(key(Key.D1), ModifierKeys.None, true);
            check(directNumberItem == null && StatusText.Text.Contains("NUMBER_ONE"),
                "松开同一数字只输出锁定条目一次");
            SuspendPickerForPaste();
            check(PickerBrowsing && directNumberItem == null,
                "置顶粘贴清理待发送键但保留数字浏览态");
            down = key(Key.D2);
            await HandleNumericPasteCore(down, ModifierKeys.None, true);
            await ReleaseNumericPasteCore(key(Key.D2), ModifierKeys.None, true);
            check(StatusText.Text.Contains("NUMBER_TWO"),
                "上次粘贴后第二次数字仍能选择正确条目");
            // A second release of the same digit with nothing locked must leave directNumberItem
            // null.
            await ReleaseNumericPasteCore(key(Key.D2), ModifierKeys.None, true);
            check(directNumberItem == null, "重复松键不会产生新的待发送项");

            down = key(Key.D1);
            await HandleNumericPasteCore(down, ModifierKeys.None, true);
            // Invalidating the viewport keys between press and release stands for a list change,
            // so the release must discard the locked item and report that the list changed.
            InvalidateViewportKeys();
            await ReleaseNumericPasteCore(key(Key.D1), ModifierKeys.None, true);
            check(StatusText.Text.Contains("列表已变化") && directNumberItem == null,
                "按下后列表变化会停止旧快照输出");
            CommitPickerViewport();

            SetPickerSearch();
            check(!PickerBrowsing && first.QuickHint == "Ctrl+1",
                "显式搜索时提示切换为实际可用的组合键");
            down = key(Key.D3);
            // While searching, a bare digit must return false and stay unhandled so that it
            // reaches the text box; only Ctrl plus a digit picks a result.
            check(!await HandleNumericPasteCore(down, ModifierKeys.None, false) && !down.Handled,
                "搜索中的裸数字留给输入框，不会误粘贴");
            // The query "NUMBER" matches all three clips, so Ctrl+3 picks the third and the query
            // must stay unchanged.
            SearchBox.Text = "NUMBER"; Refresh(); CommitPickerViewport();
            await HandleNumericPasteCore(key(Key.D3), ModifierKeys.Control, false);
            check(StatusText.Text.Contains("NUMBER_THREE") && SearchBox.Text == "NUMBER",
                "搜索中 Ctrl+数字保留查询并选择当前结果");
            SearchClear_Click(null, null); CommitPickerViewport();
            check(PickerBrowsing && first.QuickHint == "1",
                "清空搜索后恢复数字浏览和提示");

            // Unpinning and pinning again must each leave keyboard focus inside the search box,
            // with browsing still active.
            WindowPin_Click(null, null);
            check(!Topmost && PickerBrowsing && SearchBox.IsKeyboardFocusWithin,
                "取消置顶后数字焦点不会留在置顶按钮");
            WindowPin_Click(null, null);
            check(Topmost && PickerBrowsing && SearchBox.IsKeyboardFocusWithin,
                "重新置顶后数字焦点回到浏览输入区");

            // Without topmost, suspending for paste ends the session; focusing the panel again
            // resumes browsing, and editing mode leaves it.
            Topmost = false; SuspendPickerForPaste();
            check(pickerInputMode == PickerInputMode.Idle,
                "普通模式结束本次数字浏览会话");
            FocusPanelInput(); CommitPickerViewport();
            check(PickerBrowsing, "重新打开时恢复数字浏览");
            EnterPickerEditing();
            check(!PickerBrowsing, "编辑模式退出裸数字直贴");
            FocusPanelInput(); CommitPickerViewport();

            // With direct paste off, the hints show the full key combination and bare digits are
            // no longer taken.
            preferences.DirectNumberPaste = false; ApplyDirectNumberPaste();
            check(first.QuickHint == "Ctrl+1", "关闭数字直贴后显示完整组合键而非误导性数字");
            down = key(Key.D1);
            check(!await HandleNumericPasteCore(down, ModifierKeys.None, false),
                "关闭直贴后不会截获普通数字");
            // Each record must encode to its original bytes and the queue must stay empty after
            // all the mode switches.
            check(originals.All(x => Codec.Encode(history.Items.Single(y => y.Id == x.Key)).SequenceEqual(x.Value)) && queue.Items.Count == 0,
                "数字模式切换不改原文、元数据或队列");

            CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "numberpaste.png"));
            // A scope note is added to the results before they are saved next to the screenshot.
            checks.Add("Scope: WPF numeric key routing, snapshot and mode lifecycle; actual OS deactivation, re-entry and receiver bytes are checked in native acceptance.");
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            return true;
        }
        catch (Exception failure)
        {
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + failure }));
            quitting = true; Close(); Application.Current.Shutdown(1); return false;
        }
    }
}
