/*
 * Builds the accent-colour section of the settings window and runs a scripted self-check against
 * it. BuildAccentOptions creates a follow-theme radio, one swatch radio per preset and a "+"
 * button. It registers each radio in accentChoices and reset so that RefreshAccentChoices can
 * resynchronise them from the preferences. The "+" button opens a popup AccentColorPicker whose
 * apply callback saves through Commit. The check routine drives these controls, waits on the
 * shared saving flag, and writes a pass/fail log and a picker screenshot next to previewPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Markup;
using Image = System.Drawing.Image;
using MediaBrush = System.Windows.Media.Brush;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace BelvoFen;

public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private sealed partial class SettingsCenter
        {
            internal readonly Window Window;
            /// <summary>
            /// Replaced on every OpenAccentPicker call; the popup's Closed handler keeps its own
            /// reference to the picker it was created with.
            /// </summary>
            private AccentColorPicker? accentPicker;
            private Popup? accentPopup;
            private TextBlock? accentValue;
            private Button? accentCustom;
            private AutoStart? autoStart;
            private readonly MainWindow app;
            private StackPanel? pageHeader;
            private Grid? pageFooter;
            /// <summary>
            /// saving is read by the check routine's flush loop and by OpenAccentPicker, which
            /// refuses to open while a save is in flight or after closed is set.
            /// </summary>
            private bool updating, saving, closed;
            private Entry? highlighted;
            private DispatcherOperation? pendingSearchRefresh, pendingScrollRestore;
            private bool searchComposing, settingsShowingSearch;
            private int settingsSearchRuns, queuedSaves;
            private Button? retrySave;
            private Action<Preferences>? failedChange;
            private Action? failedApplied;
            private Action? activeActionRetry, failedActionRetry;
            private string? modePreviewFamily;
            private UniformGrid? themeGrid;
            private TextBox? themeQuery;
            private TextBlock? themeCount;
            private TextBlock? themeEmpty;
            private TextBlock? themeSelection;

            private void RunAccentOptionsChecks()
            {
                var checks = new List<string>();
                // Rewrites the whole log after every result, so a partial log survives if a later
                // step throws; the first failed check aborts the run by throwing.
                Action<bool, string> check = (ok, name) =>
                {
                    checks.Add((ok ? "PASS " : "FAIL ") + name);
                    File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
                    if (!ok) throw new InvalidOperationException(name);
                };
                // Pumps a nested dispatcher frame on a 40 ms timer so async commits and layout can
                // finish. It stops after at least 5 ticks (about 200 ms) once saving is false, or
                // after 150 ticks (about 6 s) regardless.
                Action flush = () =>
                {
                    Window.UpdateLayout();
                    var frame = new DispatcherFrame();
                    var ticks = 0;
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
                    timer.Tick += (_, _) => { ticks++; if ((!saving && ticks >= 5) || ticks > 150) { timer.Stop(); frame.Continue = false; } };
                    timer.Start();
                    try { Dispatcher.PushFrame(frame); }
                    finally { timer.Stop(); }
                    Window.UpdateLayout();
                };
                var wasPreview = app.preview;
                // The private preview field is toggled by reflection; its original value is put
                // back in the finally block even when a check throws.
                var previewField = typeof(MainWindow).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic)!;
                try
                {
                    Navigate("界面", "外观");
                    app.preferences.AccentColor = null; app.ApplyTheme(); flush();
                    // Nine entries means the follow-theme radio under the empty key plus one radio
                    // per preset, and the follow radio must be selected when no accent is stored.
                    check(accentChoices.Count == 9 && accentChoices[""].IsChecked == true, "强调色提供随主题和八个预设色");
                    var surfaceColor = ((SolidColorBrush)app.Resources["ContentSurface"]).Color;
                    var family = app.preferences.ThemeFamily;
                    accentChoices["#F59E0B"].IsChecked = true; flush();
                    // The surface colour is captured before picking a preset, so this check proves
                    // that the accent changes without touching the theme background.
                    check(app.preferences.AccentColor == "#F59E0B" && app.preferences.ThemeFamily == family && ((SolidColorBrush)app.Resources["ContentSurface"]).Color == surfaceColor, "预设强调色保存并保持原主题底色");
                    themeChoices["浅色"].IsChecked = true; flush();
                    themeChoices["深色"].IsChecked = true; flush();
                    check(app.preferences.AccentColor == "#F59E0B" && accentChoices["#F59E0B"].IsChecked == true, "浅深切换保留自定义强调色");
                    themeVariants["aurora:深色"].IsChecked = true; flush();
                    check(app.preferences.AccentColor == "#F59E0B", "切换五套风格时保留独立强调色");
                    accentCustom.BringIntoView();
                    OpenAccentPicker(); flush();
                    // The picker's colour square must have a real layout height, which only holds
                    // after the flush has let the popup render.
                    check(accentPopup.IsOpen && accentPicker.Square.ActualHeight >= 150, "加号打开带饱和度明度和色相的取色器");
                    accentPicker.Hex.Text = "#GGGGGG"; check(!accentPicker.Apply.IsEnabled && app.preferences.AccentColor == "#F59E0B", "非法HEX禁用应用并保留当前强调色");
                    // Lowercase input is accepted and normalised to uppercase by AccentColors.Hex.
                    accentPicker.Hex.Text = "#12abcd"; check(accentPicker.Apply.IsEnabled && AccentColors.Hex(accentPicker.Value) == "#12ABCD", "有效HEX更新取色预览");
                    accentPicker.Cancel.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); flush(); check(!accentPopup.IsOpen && app.preferences.AccentColor == "#F59E0B", "取消取色不修改当前强调色");
                    OpenAccentPicker(); flush(); accentPicker.Hue.Value = 120; accentPicker.SetSelection(1, 1);
                    // Hue 120 with the selection at (1, 1) is expected to give pure green in HSV
                    // terms, so the hex box must read #00FF00.
                    check(accentPicker.Hex.Text == "#00FF00", "色相与饱和度明度可生成一致HEX");
                    accentPicker.Hex.Text = "#12ABCD"; accentPicker.Apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); flush();
                    check(!accentPopup.IsOpen && app.preferences.AccentColor == "#12ABCD" && accentValue.Text.Contains("#12ABCD"), "应用自定义HEX后保存并关闭取色器");
                    check(app.vault.SavePreferences(app.preferences).GetAwaiter().GetResult(), "强调色偏好写入隔离加密存储");
                    // The vault's private root directory is read by reflection to locate the
                    // settings file on disk.
                    var root = (string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.vault)!;
                    OpenAccentPicker(); flush(); accentPicker.Hex.Text = "#FF8800";
                    // Holding settings.dat open with FileShare.Read blocks writers, so the apply
                    // inside this block must fail. The checks assert that the in-memory accent,
                    // the open popup and the typed hex all stay unchanged.
                    using (new FileStream(Path.Combine(root, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        previewField.SetValue(app, false);
                        accentPicker.Apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); flush();
                        check(!saving && app.preferences.AccentColor == "#12ABCD" && accentPopup.IsOpen && accentPicker.Hex.Text == "#FF8800", "保存失败保留原强调色及取色输入，允许重试");
                        check(app.vault.LoadPreferences().AccentColor == "#12ABCD", "保存失败不污染磁盘设置");
                    }
                    // Once the stream is disposed, the lock is gone and the same apply click is
                    // retried, now expecting both memory and disk to hold the new colour.
                    accentPicker.Apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); flush();
                    check(app.preferences.AccentColor == "#FF8800" && app.vault.LoadPreferences().AccentColor == "#FF8800", "解除写锁后重试保存成功");
                    previewField.SetValue(app, wasPreview);
                    accentChoices[""].IsChecked = true; flush();
                    check(app.preferences.AccentColor == null && accentChoices[""].IsChecked == true, "随主题按钮清除覆盖并恢复主题默认色");
                    accentChoices["#F59E0B"].IsChecked = true; flush();
                    themeChoices[app.previewMode.Contains("light") ? "浅色" : "深色"].IsChecked = true; flush();
                    // Window size follows the preview mode, 820×540 for small and 1000×720
                    // otherwise, so the screenshot matches the requested layout.
                    Window.Width = app.previewMode.Contains("small") ? 820 : 1000;
                    Window.Height = app.previewMode.Contains("small") ? 540 : 720;
                    Navigate("界面", "外观"); accentCustom.BringIntoView(); flush(); OpenAccentPicker(); flush(); accentPicker.Hex.Text = "#F59E0B"; flush();
                    var picker = accentPicker;
                    // Pixel dimensions are rounded up from the actual size at 96 DPI, so a
                    // fractional width such as 300.4 yields a 301-pixel bitmap rather than
                    // clipping.
                    var bitmap = new RenderTargetBitmap((int)Math.Ceiling(picker.ActualWidth), (int)Math.Ceiling(picker.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(picker);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (var output = File.Create(Path.ChangeExtension(app.previewPath, "picker.png"))) encoder.Save(output);
                    accentPopup.IsOpen = false;
                    checks.Add(checks.Count + " accent option checks passed."); checks.Add("Scope: synthetic WPF controls and popup, isolated settings, save failure and retry; no native mouse.");
                    File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
                }
                catch (Exception error)
                {
                    // On failure the log gets the exception text appended before rethrowing, so
                    // the reason is recorded beside the passed checks.
                    File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks.Concat(new[] { error.ToString() }));
                    throw;
                }
                finally
                {
                    previewField.SetValue(app, wasPreview);
                    if (accentPopup != null) accentPopup.IsOpen = false;
                }
            }

            /// <summary>
            /// Each radio gets a reset entry that recomputes IsChecked from preferences, and a
            /// Checked handler that calls ApplyAccent with its hex, or null for follow-theme. All
            /// radios share one group name, so checking one unchecks the rest.
            /// </summary>
            private FrameworkElement BuildAccentOptions()
            {
                var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
                panel.Children.Add(Text("强调色", 14, false));
                var hint = Text("用于选中边框、按钮和开关；主题底色保持原样。", 12, true);
                hint.Margin = new Thickness(0, 3, 0, 8);
                panel.Children.Add(hint);
                var swatches = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(swatches);
                var follow = new RadioButton { Content = "随主题", GroupName = "SettingsAccentChoices", Style = (Style)Window.FindResource("SettingsTab"), FontSize = 12, MinHeight = 34, Height = 34, Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 0, 8, 4), ToolTip = "恢复当前主题的默认强调色" };
                AutomationProperties.SetName(follow, "强调色：随主题");
                accentChoices.Add("", follow); swatches.Children.Add(follow);
                // The follow radio's reset runs at once; preset radios are synchronised later by
                // the RefreshAccentChoices call at the end of this method.
                reset[follow] = () => follow.IsChecked = preferences.AccentColor == null;
                reset[follow]();
                follow.Checked += (_, _) => ApplyAccent(null);
                foreach (var hex in AccentPresets)
                {
                    var color = AccentColors.Parse(hex);
                    var button = new RadioButton
                    {
                        GroupName = "SettingsAccentChoices",
                        Background = new SolidColorBrush(color),
                        Foreground = new SolidColorBrush(AccentColors.Ink(color)),
                        Style = (Style)Window.FindResource("SettingsAccentSwatch"),
                        ToolTip = "强调色 " + hex
                    };
                    AutomationProperties.SetName(button, "强调色：" + hex);
                    swatches.Children.Add(button);
                    accentChoices.Add(hex, button);
                    // The comparison is exact string equality against the stored value, so a
                    // preset is only shown as selected when the stored hex matches the preset
                    // spelling.
                    reset[button] = () => button.IsChecked = preferences.AccentColor == hex;
                    button.Checked += (_, _) => ApplyAccent(hex);
                }
                accentCustom = new Button
                {
                    Content = "+", Width = 34, Height = 34, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 4),
                    Style = (Style)Window.FindResource("SettingsButton"), ToolTip = "自定义强调色 · 取色或输入HEX"
                };
                AutomationProperties.SetName(accentCustom, "自定义强调色");
                swatches.Children.Add(accentCustom);
                accentCustom.Click += (_, _) => OpenAccentPicker();
                accentValue = Text("随主题", 12, true);
                accentValue.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(accentValue);
                RefreshAccentChoices();
                // Disposes the auto-start helper when the settings window closes; the
                // null-conditional covers windows where AutoStartSwitch was never built.
                Window.Closed += (_, _) => { autoStart?.Dispose(); };
                return panel;
            }

            /// <summary>
            /// Returns early if BuildAccentOptions has not run yet. Otherwise it raises updating
            /// for the duration and restores the previous value, not false, so a nested call keeps
            /// an outer true.
            /// </summary>
            private void RefreshAccentChoices()
            {
                if (accentValue == null) return;
                var wasUpdating = updating; updating = true;
                try
                {
                    foreach (var radio in accentChoices.Values) reset[radio]();
                    var value = AccentColors.Normalize(app.preferences.AccentColor);
                    accentValue.Text = value == null ? "随当前主题自动配色" : "当前强调色：" + value + " · 换主题时保留";
                    // A value counts as custom when it is set but is not one of the presets. For
                    // example, #12ABCD paints the "+" button in that colour with contrasting ink,
                    // while a preset or null falls back to the theme's button resources.
                    var custom = value != null && !AccentPresets.Contains(value);
                    accentCustom!.Background = custom ? new SolidColorBrush(AccentColors.Parse(value!)) : Ink("SettingsButtonFill");
                    accentCustom.Foreground = custom ? new SolidColorBrush(AccentColors.Ink(AccentColors.Parse(value!))) : Ink("SettingsText");
                }
                finally { updating = wasUpdating; }
            }

            /// <summary>
            /// The guards skip opening while saving, after the window is closed, or when the app is
            /// locked or exiting. A second call while the popup is open only refocuses the hex box.
            /// </summary>
            private void OpenAccentPicker()
            {
                if (saving || closed || app.locked || app.exiting) return;
                if (accentPopup?.IsOpen == true) { accentPicker!.Hex.Focus(); return; }
                // With no valid stored accent, the picker starts from the theme's current
                // SettingsAccent colour.
                if (!AccentColors.TryParse(app.preferences.AccentColor, out var initial)) initial = ((SolidColorBrush)Ink("SettingsAccent")).Color;
                Action close = () => { accentPopup!.IsOpen = false; accentCustom!.Focus(); };
                accentPicker = new AccentColorPicker(Window, initial, async hex =>
                {
                    // StaysOpen is forced on while the commit is awaited, so a click elsewhere
                    // cannot light-dismiss the popup mid-save; the finally block restores light
                    // dismiss whether the commit succeeds, fails or throws.
                    accentPopup!.StaysOpen = true;
                    try { return await Commit(p => p.AccentColor = hex, ApplyDisplay); }
                    finally { accentPopup.StaysOpen = false; }
                }, close);
                accentPopup = new Popup
                {
                    Child = accentPicker, PlacementTarget = accentCustom, Placement = PlacementMode.Bottom,
                    HorizontalOffset = accentCustom!.ActualWidth - accentPicker.Width, VerticalOffset = 6,
                    AllowsTransparency = true, StaysOpen = false, PopupAnimation = PopupAnimation.Fade
                };
                var picker = accentPicker;
                // Captures this picker instance, so pointer release targets the picker that
                // belonged to this popup even after accentPicker is replaced by a later open.
                accentPopup.Closed += (_, _) => picker.ReleasePointer();
                // Focuses and selects the hex text on load, so typing immediately replaces the
                // current value.
                accentPicker.Loaded += (_, _) => { accentPicker.Hex.Focus(); accentPicker.Hex.SelectAll(); };
                accentPopup.IsOpen = true;
            }

            private CheckBox AutoStartSwitch()
            {
                // AutoStart is built from the app's preview flag and disposed when the settings
                // window closes.
                autoStart = new AutoStart(app.preview);
                Window.Closed += (_, _) => autoStart.Dispose();
                var box = new CheckBox { Style = (Style)Window.FindResource("SettingsSwitch"), VerticalAlignment = VerticalAlignment.Center };
                // A read failure disables the switch and reports it in the status line instead of
                // throwing.
                Action read = () =>
                {
                    try { box.IsChecked = autoStart.Enabled; }
                    catch { box.IsEnabled = false; status.Text = "无法读取系统自启设置。"; }
                };
                // Storing read under reset lets a settings-wide reset re-read the real system
                // state for this switch.
                read(); reset[box] = read;
                box.Click += (_, _) =>
                {
                    // The assembly's location is passed as the path to register.
                    try { autoStart.Set(box.IsChecked == true, typeof(Program).Assembly.Location); status.Text = box.IsChecked == true ? "已开启，下次登录 Windows 时后台启动。" : "已关闭开机自启。"; }
                    catch (Exception e) { status.Text = "自启设置未保存：" + e.Message; }
                    // Re-reading after every click, including a failed one, makes the switch show
                    // the actual system state rather than the user's click.
                    read();
                };
                return box;
            }

            /// <summary>
            /// Starts a theme commit and a density commit without awaiting them, then navigates
            /// away and back while they run. Even indexes pick one pair of values and odd indexes
            /// the other, so consecutive steps alternate.
            /// </summary>
            internal async Task LongRunSettingsStep(int index)
            {
                Navigate("界面", "外观");
                var commits = new[]
                {
                    Commit(p => p.Theme = index % 2 == 0 ? "深色" : "浅色", ApplyDisplay),
                    Commit(p => p.Density = index % 2 == 0 ? "舒适" : "紧凑", ApplyDensitySetting)
                };
                Navigate("历史", "搜索与排序");
                Navigate("界面", "外观");
                var results = await Task.WhenAll(commits);
                // Any commit that reports false raises IOException.
                if (!results.All(x => x)) throw new System.IO.IOException("Settings commit failed");
                // After both commits succeed, the saving flag must be clear, no failed change may
                // be pending, and the status text must mention saving; otherwise the state is
                // rejected.
                if (saving || failedChange != null || !status.Text.Contains("保存")) throw new InvalidOperationException("Invalid saved state");
            }
        }
    }
