/*
 * Runs a self-test of the appearance-settings theme gallery inside the live window. It drives
 * theme cards, mode buttons, filters and search, then checks preferences, resources, automation
 * peers, save-failure rollback, draft preservation and card layout at two window sizes. Each check
 * appends a PASS or FAIL line, rewrites a checks file beside the preview path, and throws on its
 * first failure. Helper lambdas pump the dispatcher so layout and pending saves can settle between
 * steps. The private preview flag is switched off through reflection around the save-failure steps
 * and restored in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BelvoFen;

public partial class MainWindow
{
    private sealed partial class SettingsCenter
    {
        /// <summary>
        /// Eight accent colours written as #RRGGBB hex strings.
        /// </summary>
        private static readonly string[] AccentPresets =
            ["#3B82F6", "#A855F7", "#EC4899", "#EF4444", "#F59E0B", "#22C55E", "#14B8A6", "#06B6D4"];

        /// <summary>
        /// One searchable setting: its texts for matching, the control it edits, the row that hosts
        /// it, and whether that row spans the full width.
        /// </summary>
        private sealed class Entry
        {
            internal string Category, Section, Title, Description, Keywords;
            internal FrameworkElement Control;
            internal Border Row;
            internal bool FullWidth;
            // The tab a setting sits on; the layout check walks pages by it.
            internal string Group => Section;
        }
        /// <summary>
        /// Steps must run in order, because each check relies on the theme, filter and page state
        /// that the earlier steps left behind.
        /// </summary>
        private void RunThemeGalleryChecks()
        {
            // Lines accumulate in check order and become the log that is written to disk.
            var checks = new List<string>();
            // The whole log is rewritten on every check, so a crash still leaves every result up
            // to that point; a failed check throws and ends the run.
            Action<bool, string> check = (ok, name) =>
            {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                // ChangeExtension swaps only the last extension, so a preview path such as
                // shot.png yields shot.checks.txt.
                File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Pushes a nested dispatcher frame for about 180 ms so that queued bindings, renders
            // and callbacks run before the next assertion, with a layout pass before and after.
            Action layout = () =>
            {
                Window.UpdateLayout();
                var frame = new System.Windows.Threading.DispatcherFrame();
                var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(180) };
                timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                // The finally block stops the timer even if the pushed frame throws.
                try { System.Windows.Threading.Dispatcher.PushFrame(frame); }
                finally { timer.Stop(); }
                Window.UpdateLayout();
            };
            // Waits for an in-flight save to finish; it returns at once when nothing is saving.
            Action finishSaving = () => {
                if (!saving) return;
                int ticks = 0;
                var frame = new System.Windows.Threading.DispatcherFrame();
                var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(30) };
                timer.Tick += (_, _) => {
                    // Each 30 ms tick keeps waiting while saving is true, up to 160 ticks (about
                    // 4.8 s); on tick 161, or once saving clears, the frame exits.
                    if (saving && ++ticks <= 160) return;
                    timer.Stop(); frame.Continue = false;
                };
                timer.Start();
                try { System.Windows.Threading.Dispatcher.PushFrame(frame); }
                finally { timer.Stop(); }
            };
            Action<string> choose = key =>
            {
                var radio = themeVariants[key];
                // Re-activating the checked card is a no-op in the native group;
                // explicit Follow-System turns need a real click.
                if (radio.IsChecked == true)
                    radio.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                else
                    radio.IsChecked = true;
                // The assertions that follow read preferences and status text, so any save started
                // by the selection has to settle first.
                finishSaving();
            };
            Func<int> visibleCards = () => themeVariants.Values.Count(x => x.Visibility == Visibility.Visible);
            // Saved so the finally block can put back whatever preview state the run started with.
            bool oldPreview = app.preview;
            var previewField = typeof(MainWindow).GetField("preview",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                // Baseline: the appearance page, the native family, an empty query and the All
                // filter, so all twelve cards start out visible.
                Navigate("界面", "外观"); app.preferences.ThemeFamily = "native";
                app.ApplyTheme(); themeQuery.Clear(); themeFilters["全部"].IsChecked = true;
                layout();
                check(themeVariants.Count == 12 && visibleCards() == 12 && themeChoices.Count == 3,
                    "十二张主题卡片与三种明暗模式可用");
                check(ThemeCatalog.Normalize(app.preferences.ThemeFamily) == "native", "旧配置和默认配置均显示原生");
                check(themeVariants.Values.All(x => AutomationProperties.GetName(x).StartsWith("配色主题：")
                   && x.Focusable && x.ToolTip != null), "所有卡片都有辅助名称、焦点和提示");
                // Encoded snapshot of every history item, compared byte for byte near the end to
                // show that theme work never rewrites history.
                var originalRecords = app.history.Items.Select(Codec.Encode<Clip>).ToArray();
                // Each family is tried once as light and once as dark, checking saved preferences,
                // the single checked card, the mode bar, the content surface and the mode
                // thumbnails.
                foreach (var family in ThemeCatalog.Families)
                    foreach (var choice in new[] { "浅色", "深色" })
                {
                    choose(family.Key + ":" + choice); layout();
                    bool dark = choice == "深色"; string label = family.Name + " · " + choice;
                    check(app.preferences.ThemeFamily == family.Key && app.preferences.Theme == choice
                      && themeVariants[family.Key + ":" + choice].IsChecked == true
                      && themeVariants.Values.Count(x => x.IsChecked == true) == 1,
                      label + "卡片同时保存风格与对应明暗");
                    check(themeChoices[choice].IsChecked == true && themeSelection.Text.Contains(label), label + "模式条与当前选择提示同步");
                    // The palette for the chosen brightness supplies the expected ContentSurface
                    // colour.
                    var pal = family.Palette(dark);
                    check(((SolidColorBrush)app.Resources["ContentSurface"]).Color == (Color)ColorConverter.ConvertFromString(pal.Background),
                      label + "主面板同步更新");
                    // The mini thumbnails above the mode buttons preview the
                    // currently highlighted style.
                    check(((SolidColorBrush)((Border)modePreviews["浅色"].Children[0]).Background).Color
                        == (Color)ColorConverter.ConvertFromString(family.Light.Background)
                      && ((SolidColorBrush)((Border)modePreviews["深色"].Children[0]).Background).Color
                        == (Color)ColorConverter.ConvertFromString(family.Dark.Background),
                      label + "上方模式缩略图同步当前主题风格");
                    // A peer exposing SelectionItem shows the card still behaves as a native radio
                    // button for assistive tools.
                    var peer = new System.Windows.Automation.Peers.RadioButtonAutomationPeer(themeVariants[family.Key + ":" + choice]);
                    check(peer.GetPattern(System.Windows.Automation.Peers.PatternInterface.SelectionItem) != null, label + "保留原生单选辅助功能");
                }
                // The dark filter alone must leave six cards, and every visible key must end in
                // the dark suffix.
                themeFilters["深色"].IsChecked = true; check(visibleCards() == 6 && themeVariants.Where(x => x.Value.Visibility == Visibility.Visible).All(x => x.Key.EndsWith("深色")), "深色筛选只显示六张深色卡片");
                // The query narrows the dark filter further, down to one card.
                themeQuery.Text = "黑金"; check(visibleCards() == 1 && themeVariants["gold:深色"].Visibility == Visibility.Visible, "黑金搜索与深色筛选组合");
                // With follow-system on, ApplyThemeForSystem(false) and (true) simulate the OS
                // switching to light and then dark; the family must stay gold while the checked
                // card flips.
                choose("gold:深色"); themeChoices["跟随系统"].IsChecked = true;
                app.ApplyThemeForSystem(false); check(app.preferences.ThemeFamily == "gold" && themeVariants["gold:浅色"].IsChecked == true, "黑金跟随系统切浅色仍保留风格");
                app.ApplyThemeForSystem(true); check(themeVariants["gold:深色"].IsChecked == true, "黑金跟随系统切深色恢复暖金配色");
                themeQuery.Text = "科技"; check(visibleCards() == 1 && themeVariants["aurora:深色"].Visibility == Visibility.Visible, "风格别名搜索可与明暗筛选组合");
                // Captured so the no-match search below can prove that filtering alone never
                // changes the applied theme.
                string stableFamily = app.preferences.ThemeFamily, stableTheme = app.preferences.Theme;
                themeQuery.Text = "不存在的配色"; check(visibleCards() == 0 && themeEmpty.Visibility == Visibility.Visible
                  && app.preferences.ThemeFamily == stableFamily && app.preferences.Theme == stableTheme,
                  "无匹配结果显示空态且筛选不更改已应用主题");
                themeQuery.Clear(); themeFilters["浅色"].IsChecked = true; check(visibleCards() == 6, "清除搜索并切换浅色筛选恢复六张卡片");
                themeFilters["全部"].IsChecked = true; check(visibleCards() == 12, "全部筛选恢复十二张卡片");
                // The same follow-system round trip with ember, which also confirms the stored
                // Theme stays the follow-system value.
                choose("ember:浅色"); themeChoices["跟随系统"].IsChecked = true; app.ApplyThemeForSystem(true);
                check(app.preferences.ThemeFamily == "ember" && app.preferences.Theme == "跟随系统"
                    && themeVariants["ember:深色"].IsChecked == true, "跟随系统深色保留余晖并更新当前卡片");
                app.ApplyThemeForSystem(false);
                check(app.preferences.ThemeFamily == "ember" && themeVariants["ember:浅色"].IsChecked == true,
                    "系统浅色变化保持同一风格");
                // Reselecting the active card must still choose a concrete mode;
                // otherwise the selection click is a no-op and neither mode wins.
                choose("ember:浅色");
                check(app.preferences.Theme == "浅色",
                    "点击已选中的跟随系统卡片仍可切为明确浅色");
                // UI Automation must select the durable mode, not only the card.
                ((ISelectionItemProvider)new System.Windows.Automation.Peers.RadioButtonAutomationPeer(themeVariants["aurora:深色"])
                    .GetPattern(System.Windows.Automation.Peers.PatternInterface.SelectionItem))
                    .Select();
                check(app.preferences.ThemeFamily == "aurora" && app.preferences.Theme == "深色", "辅助技术选择也能保存主题");
                themeQuery.Text = "青锋"; themeFilters["深色"].IsChecked = true; choose("sprint:深色");
                check(themeQuery.Text == "青锋" && themeFilter == "深色" && visibleCards() == 1, "应用主题后保留搜索与筛选");
                // Draft test: type into the excluded-apps box, leave the page, change theme, and
                // come back.
                Navigate("采集", "应用过滤");
                var excluded = ((StackPanel)entries.Single(x => x.Title == "排除应用").Control)
                    .Children.OfType<TextBox>().Single();
                string draft = excluded.Text; excluded.Text = draft + ";ThemeDraft.exe"; Navigate("界面", "外观"); choose("ink:深色");
                // The typed text must survive while the saved ExcludedApps stays unchanged, and at
                // least one draft probe must report pending input.
                Navigate("采集", "应用过滤"); check(excluded.Text == draft + ";ThemeDraft.exe" && app.preferences.ExcludedApps == draft
                  && drafts.Any(x => x()), "跨配色和页面导航保留未保存设置输入");
                // Puts the box back to its original text so later steps and saves see no leftover
                // draft.
                excluded.Text = draft;
                Navigate("界面", "外观"); themeQuery.Clear(); themeFilters["全部"].IsChecked = true;
                // The global settings search must reach the theme entry through an alias, and Pick
                // then opens it.
                search.Text = "运动绿"; check(Matches().Any(x => x.Title == "主题"), "设置全局搜索也包含主题别名");
                Pick(Matches().Single(x => x.Title == "主题"));
                // A native-theme baseline must be durably saved before we try to
                // write a non-native theme, so the save-failure path below can
                // prove it reverts the whole in-memory state.
                choose("native:浅色");
                // Blocks on the async save so the native baseline is on disk before the failing
                // write is attempted.
                bool baselineOk = app.vault.SavePreferences(app.preferences).GetAwaiter().GetResult();
                check(baselineOk, "基线主题写入隔离加密设置");
                // The vault's private root folder is read through reflection so the test can lock
                // and reload its settings file.
                string vaultRoot = (string)typeof(Vault).GetField("root",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app.vault)!;
                // Opening settings.dat with FileShare.Read lets later opens read it but not write
                // it, so saves fail until the using block ends.
                using (new FileStream(Path.Combine(vaultRoot, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    previewField!.SetValue(app, false);
                    choose("aurora:深色");
                    // A failed write must restore family, mode, checked card and mode button
                    // together, and report the failure in the status text.
                    check(!saving && app.preferences.ThemeFamily == "native"
                        && app.preferences.Theme == "浅色"
                        && themeVariants["native:浅色"].IsChecked == true
                        && themeChoices["浅色"].IsChecked == true
                        && status.Text.Contains("保存失败"),
                        "写入失败原风格、模式和选中状态一起恢复");
                    Preferences afterFailure = app.vault.LoadPreferences();
                    check(afterFailure.ThemeFamily == "native" && afterFailure.Theme == "浅色", "写入失败不污染已保存配置");
                }
                // With the lock released the same choice is retried, and a fresh Vault on the same
                // root proves the result was persisted.
                choose("aurora:深色");
                Preferences disk = new Vault(vaultRoot).LoadPreferences();
                check(disk.ThemeFamily == "aurora" && disk.Theme == "深色" && themeVariants["aurora:深色"].IsChecked == true,
                    "解除写锁后可重试且重新加载保留主题");
                // Restored here as well as in finally, so the layout checks run with the original
                // preview state.
                previewField!.SetValue(app, oldPreview);
                // Narrow and wide windows must keep every card inside the grid
                // without overlap.
                foreach (Size dims in new[] { new Size(1000, 720), new Size(820, 540) })
                {
                    // Wide size first, then narrow; layout() lets the grid reflow before the card
                    // bounds are measured.
                    Window.Width = dims.Width; Window.Height = dims.Height; layout();
                    // Each card's bounds are mapped into the grid's coordinates.
                    var cards = themeVariants.Values.Select(x => x.TransformToAncestor(themeGrid).TransformBounds(new Rect(x.RenderSize))).ToArray();
                    // Half a pixel of tolerance on each edge; a height of at least 82 confirms the
                    // cards were not squashed.
                    check(cards.All(x => x.Left >= -0.5 && x.Right <= themeGrid.ActualWidth + 0.5 && x.Height >= 82),
                      dims.Width + "宽度下卡片完整容纳且保持有效高度");
                    // Cards are grouped into rows by rounded Top and sorted by Left, and each
                    // neighbour must start after the previous one ends; for example, Right 200
                    // against Left 200.3 passes.
                    check(cards.GroupBy(x => Math.Round(x.Top)).All(row => row.OrderBy(x => x.Left)
                        .Zip(row.OrderBy(x => x.Left).Skip(1), (a, b) => a.Right <= b.Left + .5).All(x => x)),
                      dims.Width + "宽度下主题卡片不重叠");
                    // The hint below the grid must scroll into view.
                    themeSelection.BringIntoView(); Window.UpdateLayout();
                    // Coordinates relative to the scroll viewer; the hint must fit wholly between
                    // 0 and the viewport height.
                    var visiblePoint = themeSelection.TranslatePoint(new Point(), scroll);
                    check(visiblePoint.Y >= 0 && visiblePoint.Y + themeSelection.ActualHeight <= scroll.ViewportHeight,
                      dims.Width + "宽度下当前主题提示可滚动查看");
                }
                check(app.history.Items.Select((x, i) => Codec.Encode(x).SequenceEqual(originalRecords[i])).All(x => x),
                  "主题选择、失败重试和筛选均不改写历史内容");
                // Maps the preview mode text to a card, checking gold, warm, green, ink and native
                // in that order and otherwise using aurora; "light" selects the light variant. For
                // example, "warm-light-small" gives ember:浅色 at 820×540.
                choose((app.previewMode.Contains("gold") ? "gold" : app.previewMode.Contains("warm") ? "ember"
                    : app.previewMode.Contains("green") ? "sprint" : app.previewMode.Contains("ink") ? "ink" : app.previewMode.Contains("native") ? "native" : "aurora")
                    + ":" + (app.previewMode.Contains("light") ? "浅色" : "深色"));
                Window.Width = app.previewMode.Contains("small") ? 820 : 1000;
                Window.Height = app.previewMode.Contains("small") ? 540 : 720;
                // Leaves the gallery unfiltered with the default status text and colour, ready for
                // the preview capture.
                Navigate("界面", "外观"); themeQuery.Clear(); themeFilters["全部"].IsChecked = true; status.Text =
                    "开关与选项自动保存；输入内容请点保存"; status.Foreground = Ink("SettingsSecondary"); layout();
                // The count covers every PASS line recorded before this summary.
                checks.Add(checks.Count + " theme gallery checks passed.");
                checks.Add("Scope: synthetic WPF selection, filters, search, isolated preferences and save failure; no native mouse.");
                File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks);
            }
            catch (Exception x)
            {
                // The failing check's line is already in the list; the exception text is added and
                // the error rethrown so the caller still sees it.
                File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), checks.Concat([x.ToString()]));
                throw;
            }
            finally { previewField!.SetValue(app, oldPreview); }
        }
    }
}
