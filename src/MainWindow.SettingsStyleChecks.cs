/*
 * Runs a self-check of the settings window's appearance page. It switches to the native theme
 * family and drives the follow-system, light and dark mode cards. It then asserts selection state,
 * styles, contrast ratios, layout at three window sizes, draft preservation, search, encrypted
 * save and reload, and recovery from a failed save. Every assertion goes through one helper, and
 * the first failure throws. History items are snapshotted at the start and compared near the end.
 * Finally the window returns to the theme and size named by previewMode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BelvoFen;

public partial class MainWindow
{
    private sealed partial class SettingsCenter
    {
        /// <summary>
        /// The steps run in sequence on the UI thread. Later checks depend on the state earlier
        /// steps leave behind, such as the theme chosen last or the page navigated to.
        /// </summary>
        private void RunSettingsStyleChecks()
        {
            var checks = new List<string>();
            // The report file is rewritten after every check, so it always holds all results so
            // far. A failing check is recorded before it throws, so the file names the check that
            // stopped the run.
            Action<bool, string> expect = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Setting IsChecked goes through the same handlers as a click, so the choice is
            // applied and auto-saved as if the user picked it.
            Action<string> choose = theme =>
            {
                themeChoices[theme].IsChecked = true;
            };
            // Computes sRGB relative luminance in the range 0 to 1. For example, channel 255 gives
            // v = 1 and a contribution of 1, so white is 1.0; channel 0 gives 0, so black is 0.0.
            Func<Color, double> lum = color =>
            {
                Func<byte, double> channel = value =>
                {
                    double v = value / 255.0;
                    return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4);
                };
                return .2126 * channel(color.R) + .7152 * channel(color.G) + .0722 * channel(color.B);
            };
            // The contrast ratio is order-independent because the lighter colour always goes on
            // top. White against black gives (1 + .05) / (0 + .05) = 21, and identical colours
            // give 1. The casts assume the resources are solid brushes.
            Func<string, string, double> ratio = (a, b) =>
            {
                double x = lum(((SolidColorBrush)Ink(a)).Color), y = lum(((SolidColorBrush)Ink(b)).Color);
                return (Math.Max(x, y) + .05) / (Math.Min(x, y) + .05);
            };
            try
            {
                // The native family is forced first, so the variant keys built later from
                // "native:" match the active theme.
                app.preferences.ThemeFamily = "native";
                app.ApplyTheme();
                Navigate("界面", "外观");
                Window.UpdateLayout();
                var cards = themeGrid;
                // The keys must appear in exactly this order, not just as the same set.
                expect(themeChoices.Keys.SequenceEqual(new[] { "跟随系统", "浅色", "深色" }) && themeVariants.Count == 10, "上方三张模式预览卡片与下方十张主题卡片同时保留");
                expect(modePreviews["跟随系统"].Children.Count == 2 && modePreviews["浅色"].Children.Count == 1 && modePreviews["深色"].Children.Count == 1, "跟随系统同时展示浅深缩略图，单色模式各显示一张");
                expect(entries.Single(x => x.Title == "主题").FullWidth && content.Children.OfType<Border>().Count() == 2, "主题预览独立成卡片，与布局设置拉开层次");
                expect(themeChoices.Values.All(x => x.Focusable && x.FocusVisualStyle != null && AutomationProperties.GetName(x).StartsWith("主题：") && x.ToolTip != null), "卡片保留键盘焦点、辅助名称和用途提示");
                // Encoded snapshot of every history item, compared byte for byte in the check at
                // 130.
                var originals = app.history.Items.Select(Codec.Encode).ToArray();

                foreach (string theme in new[] { "浅色", "深色", "跟随系统" })
                {
                    choose(theme);
                    Window.UpdateLayout();
                    expect(app.preferences.Theme == theme && themeChoices[theme].IsChecked == true && themeChoices.Values.Count(x => x.IsChecked == true) == 1, theme + "选择沿用自动保存并保持唯一选中");
                    expect(themeChoices.Values.All(x => x.Style == Window.FindResource("SettingsMode")) && search.Style == (Style)Window.FindResource("SettingsInput"), theme + "切换不丢失设置专用卡片和输入样式");
                    expect(ratio("SettingsText", "SettingsCard") >= 4.5 && ratio("SettingsSecondary", "SettingsCard") >= 4.5, theme + "正文和说明文字对比度达到4.5:1");
                    expect(pageFooter.Children.OfType<Button>().Single().Background == Ink("SettingsPrimaryFill") && ratio("SettingsPrimaryInk", "SettingsPrimaryFill") >= 4.5, theme + "强调按钮的文字对比度达到4.5:1");
                    expect(new[] { "SettingsWindow", "SettingsLayer", "SettingsCard", "SettingsControl", "SettingsText", "SettingsSecondary", "SettingsDivider", "SettingsNavSelected" }.All(key => { var color = ((SolidColorBrush)Ink(key)).Color; return color.R == color.G && color.G == color.B; }), theme + "背景、卡片、文字和导航选中底色保持EcoPaste中性色");
                    expect(ratio("SettingsAccent", "SettingsCard") >= 3 && ratio("SettingsAccentInk", "SettingsAccent") >= 3, theme + "蓝色状态与勾选标识对比度达到3:1");
                    var card = themeChoices[theme]; card.ApplyTemplate();
                    expect(((Border)card.Template.FindName("Selected", card)).Visibility == Visibility.Visible, theme + "上方模式卡片保留选中勾选标识");
                    // For the follow-system mode, isDarkTheme decides which native variant should
                    // carry the check mark.
                    var variant = themeVariants["native:" + (app.isDarkTheme ? "深色" : "浅色")];
                    variant.ApplyTemplate(); var current = (Border)variant.Template.FindName("Selected", variant);
                    expect(current != null && current.Visibility == Visibility.Visible, theme + "选中卡片有勾选标识");
                }
                ((ISelectionItemProvider)new RadioButtonAutomationPeer(themeChoices["深色"]).GetPattern(PatternInterface.SelectionItem)).Select();
                expect(app.preferences.Theme == "深色" && themeChoices["深色"].IsChecked == true, "键盘与辅助技术的单选语义同样应用并保存主题");
                choose("深色");
                expect(((SolidColorBrush)Ink("SettingsWindow")).Color != ((SolidColorBrush)Ink("SettingsLayer")).Color && ((SolidColorBrush)Ink("SettingsCard")).Color != ((SolidColorBrush)Ink("SettingsControl")).Color, "导航、内容面板、分组卡片与控件具有独立层次");
                var nativeNav = nav["界面"]; nativeNav.ApplyTemplate(); var nativeMark = (Border)nativeNav.Template.FindName("Mark", nativeNav);
                expect(nativeMark != null && nativeMark.Background == Ink("SettingsAccent"), "当前导航保留强调色定位标记");
                // At each size, rectangles are measured relative to the theme grid after a forced
                // layout pass.
                foreach (var size in new[] { new Size(820, 540), new Size(1000, 720), new Size(1280, 900) })
                {
                    Window.Width = size.Width; Window.Height = size.Height; Window.UpdateLayout();
                    var rects = themeVariants.Values.Select(x => x.TransformToAncestor(cards).TransformBounds(new Rect(x.RenderSize))).ToArray();
                    // Cards are grouped into rows by their rounded Top. Within each row,
                    // neighbours sorted by Left must not overlap by more than half a pixel, and
                    // every card must lie inside the grid's width.
                    expect(rects.All(x => x.Left >= -.5 && x.Right <= cards.ActualWidth + .5) && rects.GroupBy(x => Math.Round(x.Top)).All(row => row.OrderBy(x => x.Left).Zip(row.OrderBy(x => x.Left).Skip(1), (a, b) => a.Right <= b.Left + .5).All(x => x)), size.Width + "宽度下十张主题卡片完整显示且互不重叠");
                    expect(rects.Max(x => x.Width) - rects.Min(x => x.Width) <= 1 && rects.All(x => x.Height >= 82), size.Width + "宽度下卡片等宽且缩略预览保持有效高度");
                    var modeWidths = themeChoices.Values.Select(x => x.ActualWidth).ToArray();
                    expect(modeWidths.Max() - modeWidths.Min() <= 1 && themeChoices.Values.All(x => x.ActualHeight >= 110), size.Width + "宽度下三张模式卡片等宽且完整显示");
                }
                Navigate("采集", "应用过滤");
                var excluded = ((StackPanel)entries.Single(x => x.Title == "排除应用").Control).Children.OfType<TextBox>().Single();
                // Adds an unsaved edit to the excluded-apps box. The saved preference must keep
                // the old value while the draft survives navigation and a theme switch.
                string value = excluded.Text; excluded.Text = value + ";SyntheticStyleDraft.exe";
                Navigate("界面", "外观"); choose("浅色");
                Navigate("采集", "应用过滤");
                expect(excluded.Text == value + ";SyntheticStyleDraft.exe" && app.preferences.ExcludedApps == value && drafts.Any(x => x()), "主题切换保留未保存输入及草稿确认状态");
                // The original text is put back so the unsaved edit does not leak into the save at
                // 105.
                excluded.Text = value; search.Text = "主题";
                expect(Matches().Any(x => x.Title == "主题"), "搜索仍可找到主题设置");
                Pick(Matches().Single(x => x.Title == "主题"));
                expect(ReferenceEquals(cards, themeGrid) && cards.IsVisible && themeChoices["浅色"].IsChecked == true, "搜索结果回到真实主题卡片并保持当前选择");
                // Blocks on the asynchronous save so the reload below reads what was just written.
                bool persisted = app.vault.SavePreferences(app.preferences).GetAwaiter().GetResult();
                var reloaded = app.vault.LoadPreferences();
                expect(persisted && reloaded.Theme == "浅色", "主题选择可写入隔离加密设置并重新加载");
                // Reflection reaches the private preview flag and the vault's root folder. The
                // flag is restored in the finally block even if a check throws.
                bool originalPreview = app.preview; FieldInfo previewField = typeof(MainWindow).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic)!;
                string data = (string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.vault)!;
                try
                {
                    // Hold the settings file open so the save fails and the previous choice must be restored.
                    using (new FileStream(Path.Combine(data, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The file is held open with FileShare.Read, which denies the write access
                        // a save needs, so the save is expected to fail. "浅色" is the saved choice
                        // that the save failure check below expects to be restored.
                        previewField.SetValue(app, false); themeChoices["深色"].IsChecked = true; choose("深色");
                        // When a save is still running, a nested dispatcher frame lets it finish.
                        // The frame is polled every 30 ms for at most 160 ticks, about 4.8
                        // seconds, before giving up.
                        if (saving)
                        {
                            var frame = new DispatcherFrame(); int ticks = 0;
                            var observer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                            observer.Tick += (_, _) => { if (saving && ++ticks <= 160) return; observer.Stop(); frame.Continue = false; };
                            observer.Start(); try { Dispatcher.PushFrame(frame); } finally { observer.Stop(); }
                        }
                        // The previous saved choice was 浅色, so a failed save must roll the cards
                        // and preferences back to it and show a failure status.
                        expect(!saving && app.preferences.Theme == "浅色" && themeChoices["浅色"].IsChecked == true && themeChoices["深色"].IsChecked == false && status.Text.Contains("保存失败"), "主题保存失败时恢复原选中卡片和原配置");
                    }
                }
                finally { previewField.SetValue(app, originalPreview); }
                expect(app.history.Items.Count == originals.Length && app.history.Items.Select(Codec.Encode).Zip(originals, (a, b) => a.SequenceEqual(b)).All(x => x), "设置样式和主题切换不改写历史记录");
                // Restores the theme and window size that previewMode asks for. Any mode without
                // "light" falls back to dark, and any without "small" uses 1000 by 720.
                choose(app.previewMode.Contains("light") ? "浅色" : "深色");
                Window.Width = app.previewMode.Contains("small") ? 820 : 1000; Window.Height = app.previewMode.Contains("small") ? 540 : 720;
                Navigate("界面", "外观"); Window.UpdateLayout(); status.Text = "开关与选项自动保存；输入内容请点保存"; status.Foreground = Ink("SettingsSecondary");
                // Pumps the dispatcher for 240 ms so the theme transition can finish before the
                // card colour is sampled.
                var settled = new DispatcherFrame(); var settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
                settleTimer.Tick += (_, _) => { settleTimer.Stop(); settled.Continue = false; }; settleTimer.Start();
                try { Dispatcher.PushFrame(settled); } finally { settleTimer.Stop(); }
                var activeVariant = themeVariants["native:" + (app.isDarkTheme ? "深色" : "浅色")];
                activeVariant.ApplyTemplate();
                var activeSurface = (Border)activeVariant.Template.FindName("Surface", activeVariant);
                // Compares colours rather than brush instances, since the selected card's surface
                // only needs to match the current accent-soft colour.
                expect(((SolidColorBrush)activeSurface.Background).Color == ((SolidColorBrush)Ink("SettingsAccentSoft")).Color, "主题切换动效结束后选中卡片使用当前主题颜色");
                // checks.Count is taken before the summary lines are added, so it counts only the
                // check lines.
                checks.Add(checks.Count + " settings style checks passed."); checks.Add("Scope: synthetic WPF controls, theme changes, layout and isolated encrypted settings; no native mouse.");
                File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
            }
            catch (Exception e) { File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks.Concat(new[] { e.ToString() })); throw; }
        }
    }
}
