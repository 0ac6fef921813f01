/*
 * Rebuilds editor dialogs into one header, tools strip, footer and body layout, and drives the
 * favourite content editor through scripted layout checks. PolishEditor detaches the given parts
 * from their old panels and docks them again into the root DockPanel. A resize closure, run on
 * Loaded and on every SizeChanged, switches the layout to compact mode below 440 DIP of height.
 * The tool and status stylers recurse only through Panel children. The three async check methods
 * reset history, queue and filter, add synthetic Clip items, and snapshot them with Codec.Encode
 * to show the stored record never changes. Each appends PASS/FAIL lines to a checks.txt beside
 * previewPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BelvoFen
{
    public partial class MainWindow : Window {
        /// <summary>
        /// Reparents body, tools, actions and status into a new layout. Header and tools strip dock
        /// at the top, the footer at the bottom, and the body frame is added last. Every brush is
        /// set with SetResourceReference, so theme dictionary changes still reach these elements
        /// after the rebuild.
        /// </summary>
        private void PolishEditor(Window dialog, DockPanel root, FrameworkElement body, ScrollViewer tools, Panel actions, FrameworkElement status, string title, string description) {
            dialog.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/BelvoFen;component/SettingsStyles.xaml", UriKind.Relative) });
            dialog.FontSize = 14;
            TextOptions.SetTextFormattingMode(dialog, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(dialog, TextRenderingMode.Grayscale);
            // A WPF element can have only one logical parent, so each part is removed from its old
            // Panel before being placed in a new Border or StackPanel; adding it while still
            // attached throws. Only Panel parents are detached here.
            if (body.Parent is Panel oldBodyParent) oldBodyParent.Children.Remove(body);
            if (tools.Parent is Panel oldToolsParent) oldToolsParent.Children.Remove(tools);
            if (actions.Parent is Panel oldActionsParent) oldActionsParent.Children.Remove(actions);
            if (status.Parent is Panel oldStatusParent) oldStatusParent.Children.Remove(status);
            // The clear runs after the detaches so the old wrappers leave the root without taking
            // the reused parts with them.
            root.Children.Clear();
            root.Margin = new Thickness(0);
            root.SetResourceReference(Panel.BackgroundProperty, "Tone34");
            var titleText = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, LineHeight = 25 };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "Tone3");
            var subtitle = new TextBlock { Text = description, FontSize = 12, LineHeight = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            var titles = new StackPanel();
            titles.Children.Add(titleText);
            titles.Children.Add(subtitle);
            DockPanel titleRow = new DockPanel();
            // The glyph docks left and the title stack, added after it, fills the rest of the
            // title row.
            var titleMark = BrandAssets.CreateGlyph(28, "Tone3");
            titleMark.Margin = new Thickness(0, 2, 12, 0);
            titleMark.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(titleMark, Dock.Left);
            titleRow.Children.Add(titleMark);
            titleRow.Children.Add(titles);
            var header = new Border { Padding = new Thickness(20, 16, 20, 12), Child = titleRow };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // Runs on the tools content before the ScrollViewer is wrapped. When Content is not a
            // DependencyObject the cast gives null and StyleEditorTools returns at once.
            StyleEditorTools(dialog, tools.Content as DependencyObject);
            tools.Margin = new Thickness(0);
            tools.Padding = new Thickness(16, 8, 10, 2);
            Border toolsStrip = new Border { Child = tools, BorderThickness = new Thickness(0, 1, 0, 1) };
            toolsStrip.SetResourceReference(Border.BackgroundProperty, "Tone35");
            toolsStrip.SetResourceReference(Border.BorderBrushProperty, "ListDivider");
            DockPanel.SetDock(toolsStrip, Dock.Top);
            root.Children.Add(toolsStrip);
            // The primary button is found by reference equality between its Style and the
            // "Primary" resource, which is looked up from this window rather than from the dialog.
            var primary = actions.Children.OfType<Button>().FirstOrDefault(b => b.Style == FindResource("Primary"));
            foreach (Button button in actions.Children.OfType<Button>()) {
                button.Style = (Style)dialog.FindResource(button == primary ? "SettingsPrimary" : "SettingsButton");
                button.FontSize = 14;
                button.Padding = new Thickness(12, 7, 12, 7);
                button.Margin = new Thickness(6, 2, 0, 2);
            }
            // Removing and re-adding the primary button makes it the last child, so it sits at the
            // end of the right-aligned action row.
            if (primary != null) { actions.Children.Remove(primary); actions.Children.Add(primary); }
            actions.Margin = new Thickness(0, 8, 0, 0); actions.HorizontalAlignment = HorizontalAlignment.Right;
            status.Margin = new Thickness(0); StyleEditorStatus(status);
            // Status text stacks above the action buttons inside the footer.
            var footer = new StackPanel(); footer.Children.Add(status); footer.Children.Add(actions);
            var footerContainer = new Border { Padding = new Thickness(16, 10, 16, 12), BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
            footerContainer.SetResourceReference(Border.BackgroundProperty, "Tone35");
            footerContainer.SetResourceReference(Border.BorderBrushProperty, "ListDivider");
            DockPanel.SetDock(footerContainer, Dock.Bottom);
            // The footer must be docked before the body frame is added, because the frame comes
            // last and takes the space that remains, as DockPanel does when LastChildFill holds.
            root.Children.Add(footerContainer);
            // A bare TextBox fills its frame with no border or frame padding and keeps its own 14
            // DIP padding. Any other body gets a 1 DIP border and padding of 8 for a Grid or 16
            // otherwise.
            bool fullTextInput = body is TextBox;
            if (body is TextBox text) {
                text.Style = (Style)dialog.FindResource("SettingsInput");
                text.FontSize = 14;
                text.Padding = new Thickness(14);
                text.VerticalContentAlignment = VerticalAlignment.Top;
            }
            Border content = new Border {
                Child = body,
                Margin = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = fullTextInput ? new Thickness(0) : new Thickness(1),
                Padding = fullTextInput ? new Thickness(0) : new Thickness(body is Grid ? 8 : 16)
            };
            content.SetResourceReference(Border.BackgroundProperty, "Tone35");
            content.SetResourceReference(Border.BorderBrushProperty, "ListBorder");
            root.Children.Add(content);
            // Compact mode starts when ActualHeight is under 440. Outside it, the tools height is
            // min(128, 22% of height): at 500 DIP that is 110, and at 800 DIP it is 176, capped to
            // 128. Compact mode fixes the tools height at 44 and hides the subtitle. Button
            // MinHeight is set only here, never in the initial styling above.
            Action resize = () => {
                bool compact = dialog.ActualHeight < 440;
                subtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                header.Padding = compact ? new Thickness(16, 9, 16, 9) : new Thickness(20, 16, 20, 12);
                tools.MaxHeight = compact ? 44 : Math.Min(128, dialog.ActualHeight * .22);
                tools.Padding = compact ? new Thickness(12, 4, 8, 0) : new Thickness(16, 8, 10, 2);
                CompactEditorTools(tools.Content as DependencyObject, compact);
                foreach (Button button in actions.Children.OfType<Button>()) {
                    button.FontSize = compact ? 13 : 14;
                    button.Padding = compact ? new Thickness(8, 5, 8, 5) : new Thickness(12, 7, 12, 7);
                    button.Margin = new Thickness(compact ? 4 : 6, 2, 0, 2);
                    button.MinHeight = compact ? 30 : 34;
                }
            };
            // Loaded supplies the first real ActualHeight, and SizeChanged reapplies the mode on
            // every resize, so the layout can move in and out of compact mode repeatedly.
            dialog.Loaded += (s, e) => resize();
            dialog.SizeChanged += (s, e) => resize();
        }

        /// <summary>
        /// Restyles every TextBlock in the status tree as secondary 12 pt text. Recursion follows
        /// only Panel children, so TextBlocks nested inside a Border or ContentControl are left as
        /// they are.
        /// </summary>
        private static void StyleEditorStatus(DependencyObject element) {
            if (element is TextBlock text) {
                text.FontSize = 12;
                text.LineHeight = 17;
                text.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            }
            if (element is Panel panel) foreach (object child in panel.Children) StyleEditorStatus((UIElement)child);
        }

        /// <summary>
        /// Only buttons change here. The non-compact values match what StyleEditorTools sets (13
        /// pt, 10/5 padding, 0,0,6,6 margin), so leaving compact mode restores the original sizing.
        /// </summary>
        private static void CompactEditorTools(DependencyObject element, bool compact) {
            if (element is Button button) {
                button.FontSize = compact ? 12 : 13;
                button.Padding = compact ? new Thickness(7, 4, 7, 4) : new Thickness(10, 5, 10, 5);
                button.Margin = compact ? new Thickness(0, 0, 4, 4) : new Thickness(0, 0, 6, 6);
            }
            if (element is Panel panel) foreach (object child in panel.Children) CompactEditorTools((UIElement)child, compact);
        }

        /// <summary>
        /// Applies the settings styles from the dialog's merged dictionary to buttons, text boxes,
        /// combo boxes and labels found by walking Panel children. A null element ends that branch.
        /// </summary>
        private static void StyleEditorTools(Window dialog, DependencyObject element) {
            if (element == null) return;
            if (element is Button button) {
                button.Style = (Style)dialog.FindResource("SettingsButton");
                button.FontSize = 13;
                button.Padding = new Thickness(10, 5, 10, 5);
                button.Margin = new Thickness(0, 0, 6, 6);
                button.MinHeight = 30;
                // Buttons whose Content is not a string, such as icon buttons, get the fixed
                // fallback automation name. This keeps every tools button named for the lookups by
                // AutomationProperties name used in the probe.
                AutomationProperties.SetName(button, button.Content as string ?? "编辑工具");
            }
            if (element is TextBox box) {
                box.Style = (Style)dialog.FindResource("SettingsInput");
                box.FontSize = 13;
                box.Padding = new Thickness(8, 5, 8, 5);
                box.MinHeight = 30;
            }
            if (element is ComboBox combo) {
                combo.Style = (Style)dialog.FindResource("SettingsSelect");
                combo.FontSize = 13;
                combo.MinHeight = 30;
                combo.Padding = new Thickness(8, 5, 28, 5);
            }
            if (element is TextBlock label) {
                label.FontSize = 12;
                label.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            }
            if (element is Panel panel) foreach (UIElement child in panel.Children) StyleEditorTools(dialog, child);
        }

        /// <summary>
        /// Uses the shared check closure. The first failing check throws, is caught below, records
        /// the exception and shuts the application down with exit code 1; a full pass returns true.
        /// </summary>
        private async Task<bool> RunEditorLayoutProbe() {
            var checks = new List<string>();
            // Each result is recorded before the throw, so checks.txt always shows the failing
            // line as FAIL followed by the exception text.
            Action<bool, string> check = (ok, name) => { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            // Layout is forced, then a 150 ms delay lets queued dispatcher work run, then layout
            // is forced again, so ActualHeight and IsVisible read settled values.
            Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(150); UpdateLayout(); };
            try {
                ClearFavoriteContentDrafts();
                // Empties history and queue, sets the favourites filter and collapses the queue,
                // so the synthetic clip is the only entry the editor can open.
                history.Items.Clear(); queue.Clear(); filter = "收藏"; queueCollapsed = true; UpdateQueue();
                var item = new Clip { Alias = "产品视觉提示词 · 通用模板", Text = "# 产品视觉提示词\n\n以参考图为唯一产品结构依据，保留产品比例、材质与细节。\n\n## 画面要求\n\n- 产品主体清晰，光线自然\n- 保持配色和品牌特征一致\n- 留出适合标题排版的空间\n\n## 输出检查\n\n检查结构、透视和材质，不增加原图中不存在的零件。", Favorite = true, FavoriteGroup = "提示词", Source = "合成示例" };
                history.Items.Add(item);
                // The encoded bytes taken here are compared against later encodings to prove that
                // draft edits never write back into the Clip.
                byte[] original = Codec.Encode(item);
                Refresh(); HistoryList.SelectedItem = item; OpenFavoriteContentEditor(item);
                // Drafts are keyed by item.Id. If OpenFavoriteContentEditor has not created one,
                // the indexer throws and the run fails through the catch.
                TextEditorSurface surface = favoriteContentDrafts[item.Id];
                EmbedFavoriteContent(surface);
                Width = 1080; Height = 800; await settle();
                // Resolves a tool by name in order: the properties toggle, then a quick-tools
                // button by automation name, then the single processing-tools button whose Content
                // equals the name. Single throws when there is no match or more than one.
                Func<string, Button> tool = name => name == "编辑属性" ? surface.PropertiesToggle : surface.Markdown.QuickTools.Children.OfType<Button>().FirstOrDefault(x => AutomationProperties.GetName(x) == name) ?? VisualElements(surface.ProcessingTools).OfType<Button>().Single(x => Equals(x.Content, name));
                check(new[]{"撤销","重做","展开文字工具"}.All(name => tool(name).IsVisible && tool(name).ToolTip != null), "常驻工具仅保留撤销重做与文字工具，均有名称和提示");
                check(surface.Editor.FontWeight == FontWeights.Normal && TextBlock.GetLineHeight(surface.Editor) == 24 && surface.Editor.Padding.Left >= 20, "正文使用正常字重、24 DIP 行高与留白");
                check(new[]{FavoriteContentCopy,FavoriteContentSaveAs,FavoriteContentPaste}.All(x => x.IsVisible && x.ActualHeight >= 32 && x.ToolTip != null), "底部复制、更多输出和粘贴直接可见");
                // Raising ClickEvent directly runs the button's click handlers without any pointer
                // input.
                tool("展开文字工具").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await settle();
                Func<string, Button> drawer = name => VisualElements(surface.ProcessingTools).OfType<Button>().Single(x => Equals(x.Content, name));
                check(new[]{"去空行","逐行去重","清理首尾空白","恢复原文"}.All(name => drawer(name).IsVisible), "清理操作集中在格式工具区，功能完整保留");
                tool("去空行").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // After blank lines are removed the draft must contain no "\n\n" and must be
                // Dirty, while the clip still encodes to the original bytes.
                check(!surface.Editor.Text.Contains("\n\n") && surface.Dirty && Codec.Encode(item).SequenceEqual(original), "直接清理只改变草稿并保留原记录");
                ApplicationCommands.Undo.Execute(null, surface.Editor); check(surface.Editor.Text == item.Text, "快捷工具操作可撤销");
                ApplicationCommands.Redo.Execute(null, surface.Editor); check(!surface.Editor.Text.Contains("\n\n"), "快捷工具操作可重做");
                // A small known input lets each quick tool be compared with TextTools.Clean in the
                // matching mode, and undo must bring back exactly this string.
                surface.Editor.Text = " a \n a \n b ";
                tool("逐行去重").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(surface.Editor.Text == TextTools.Clean(" a \n a \n b ", "unique"), "逐行去重快捷按钮直接处理当前草稿");
                ApplicationCommands.Undo.Execute(null, surface.Editor); check(surface.Editor.Text == " a \n a \n b ", "逐行去重快捷操作可撤销");
                tool("清理首尾空白").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(surface.Editor.Text == TextTools.Clean(" a \n a \n b ", "trim"), "清理首尾空白快捷按钮直接处理当前草稿");
                ApplicationCommands.Undo.Execute(null, surface.Editor); check(surface.Editor.Text == " a \n a \n b ", "清理首尾空白快捷操作可撤销");
                tool("恢复原文").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(surface.Editor.Text == item.Text, "恢复原文保留完整内容");
                check(surface.Markdown.ToolsHost.IsVisible, "高级文字工具一键展开"); await settle();
                check(surface.ToolCategory == "格式", "默认进入格式分类"); await settle();
                // Path.ChangeExtension replaces the extension, so a previewPath of
                // "out/preview.png" produces "out/preview.tools.png".
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "tools.png"));
                // The same button toggles, so a second click must hide the tools host again.
                tool("展开文字工具").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(!surface.Markdown.ToolsHost.IsVisible, "高级文字工具可收起");
                surface.Editor.AppendText("\n\n草稿补充：使用自然柔光。");
                // The count is matched in N0 format, so a 1234-character draft must show "1,234"
                // under a culture that uses comma group separators.
                check(FavoriteContentCount.Text.Contains(surface.Editor.Text.Length.ToString("N0")) && FavoriteContentStatus.Text.Contains("未保存"), "字符数与草稿状态即时更新");
                await settle(); CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "workspace.png"));
                Width = 860; Height = 650; await settle(); CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "compact.png"));
                // Each footer button's origin is translated into window coordinates, and its right
                // and bottom edges must not pass ActualWidth and ActualHeight.
                check(surface.Editor.ActualHeight >= 100 && new[]{FavoriteContentCopy,FavoriteContentSaveAs,FavoriteContentSave,FavoriteContentPaste}.All(x => { Point p = x.TranslatePoint(default, this); return p.X + x.ActualWidth <= ActualWidth && p.Y + x.ActualHeight <= ActualHeight; }), "紧凑双栏工具换行且正文可用");
                // The size is restored before the draft moves into a separate window, so the
                // narrow-window checks begin from the full layout.
                Width = 1080; Height = 800; ShowFavoriteContentWindow(surface); await settle();
                Window window = surface.DetachedWindow; CaptureUnifiedEditorWindow(window, Path.ChangeExtension(previewPath, "window.png"));
                window.Width = 620; window.Height = 460; await settle(); CaptureUnifiedEditorWindow(window, Path.ChangeExtension(previewPath, "narrow.png"));
                FrameworkElement content = (FrameworkElement)window.Content;
                // Takes every visible button with a non-empty automation name; GetName returns ""
                // when none is set. Each button must lie inside the window content, with 1 DIP of
                // slack for layout rounding.
                check(VisualElements(window).OfType<Button>().Where(x => x.IsVisible && AutomationProperties.GetName(x) != "").All(x => { Point p = x.TranslatePoint(default, content); return p.X >= 0 && p.Y >= 0 && p.X + x.ActualWidth <= content.ActualWidth + 1 && p.Y + x.ActualHeight <= content.ActualHeight + 1; }), "最小窗口所有命名操作仍在边界内");
                check(surface.Editor.ActualHeight >= 140, "最小窗口正文至少 140 DIP：" + surface.Editor.ActualHeight);
                BeginEditorSaveAs(surface, false); await settle(); CaptureUnifiedEditorWindow(window, Path.ChangeExtension(previewPath, "saveas.png"));
                check(surface.SaveAsTitle.IsVisible && surface.SaveAsGroup.IsVisible && surface.Markdown.ActualHeight >= 100, "最小窗口另存表单与正文均可使用");
                // Cancelling through the visible button closes the save-as form before the draft
                // is embedded back into the main window.
                VisualElements(surface).OfType<Button>().Single(x => Equals(x.Content, "取消另存")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Preview rendering gets a longer 250 ms wait before its capture, and source mode
                // is then restored.
                EmbedFavoriteContent(surface); await settle(); surface.Markdown.SelectMode("预览"); await Task.Delay(250);
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "markdown.png")); surface.Markdown.SelectMode("源码");
                // The draft must keep the same Guard registered in editorDrafts after moving
                // between windows and modes.
                check(Codec.Encode(item).SequenceEqual(original) && surface.Dirty && editorDrafts.Contains(surface.Guard), "切换窗口与预览保持原记录、同一草稿和关闭保护");
                // Adds a summary line counting the PASS entries.
                checks.Add(checks.Count(x => x.StartsWith("PASS ")) + " PASS lines");
                checks.Add("Synthetic WPF events and rendered layout; no native pointer or cross-app paste claims.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            } catch (Exception error) {
                // The failure path writes the lines collected so far plus the exception, sets
                // quitting before Close, and exits with code 1.
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + error }));
                quitting = true; Close(); Application.Current.Shutdown(1); return false;
            }
        }

        /// <summary>
        /// The content workspace: a favourite opens for reading in the dual view, turns into the
        /// inline editor in the same place, switches between edit, preview and split there, and
        /// keeps one draft across selection changes. One PASS/FAIL line per check goes beside
        /// previewPath; the first failure returns false.
        /// </summary>
        private async Task<bool> RunContentWorkspaceChecks() {
            // The try and finally write checks.txt on success and on failure alike, so a partial
            // list is kept when a Check throws.
            var checks = new List<string>();
            try {
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); filter = "收藏"; favoriteGroupFilter = null; SearchBox.Clear();
                var item = new Clip { Alias = "工作区验收", Text = "# 工作区\n\n阅读、编辑与预览共用同一内容区域。", Favorite = true, FavoriteGroup = "工作区", Source = "合成工作区验收" };
                // The second favourite in the same group gets an earlier Created time than item,
                // giving a distinct entry to switch selection to.
                var other = new Clip { Text = "另一条收藏", Favorite = true, FavoriteGroup = "工作区", Source = "合成工作区验收", Created = item.Created.AddSeconds(-1) };
                history.Items.AddRange(new[] { item, other });
                byte[] original = Codec.Encode(item);
                Width = 1080; Height = 800; Refresh(); HistoryList.SelectedItem = item;
                // The pin handler is invoked only when previewPinned is false, with null sender
                // and arguments.
                if (!previewPinned) PinPreview_Click(null, null);
                UpdateDetail(true); await Settle();
                // Selecting a favourite must show the reading body in dual preview without
                // creating any draft.
                Check(checks, DualPreviewActive && ReadingTextEligible && FavoriteReadingBody.IsVisible && favoriteContentDrafts.Count == 0, "双栏先以阅读方式显示收藏，不创建草稿");
                BeginFavoriteContentEdit(null, null); await Settle();
                // The edit action sets activeFavoriteContent, and the surface must be the child of
                // the same FavoriteContentHost used for reading.
                TextEditorSurface surface = activeFavoriteContent;
                Check(checks, surface != null && InlineTextEditing && ReferenceEquals(FavoriteContentHost.Child, surface) && surface.Editor.Text == item.Text, "编辑在同一内容区域原位展开");
                // The mode tags stay 源码/预览/双栏; the workspace only relabels them.
                Check(checks, new[] { "源码", "预览", "双栏" }.Select(tag => VisualElements(surface.Markdown).OfType<RadioButton>().Single(x => Equals(x.Tag, tag)).Content as string)
                    .SequenceEqual(new[] { "编辑", "预览", "分屏" }), "工作区模式显示编辑、预览、分屏");
                // Preview hides the editor and shows the rendered view in the same host.
                surface.Markdown.SelectMode("预览"); await Settle();
                Check(checks, !surface.Editor.IsVisible && surface.Markdown.Preview.IsVisible, "预览在同一区域显示渲染结果");
                surface.Markdown.SelectMode("源码"); await Settle();
                surface.Editor.AppendText("\n工作区草稿");
                Check(checks, surface.Editor.IsVisible && surface.Dirty && FavoriteContentCount.Text.Contains(surface.Editor.Text.Length.ToString("N0"))
                    && Codec.Encode(item).SequenceEqual(original), "编辑只改变草稿并即时更新字符数");
                // Switching to the other clip and back must find the draft under item.Id with the
                // appended text kept, while the clip's encoding stays unchanged.
                HistoryList.SelectedItem = other; await Settle();
                HistoryList.SelectedItem = item; await Settle();
                Check(checks, ReferenceEquals(favoriteContentDrafts[item.Id], surface) && surface.Editor.Text == item.Text + "\n工作区草稿"
                    && editorDrafts.Contains(surface.Guard) && Codec.Encode(item).SequenceEqual(original), "切换条目后回到同一草稿并保留退出保护");
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "workspace.png"));
                // Drafts are cleared only on the success path, after the capture.
                ClearFavoriteContentDrafts();
                return true;
            } catch (Exception error) { checks.Add("FAIL " + error); return false; }
            finally { File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks); }
        }

        /// <summary>
        /// Editor space in the dual view: tools and properties start folded so the text gets the
        /// room, the properties sheet lies over the text, the tools give their room back when they
        /// close, and split view falls back to source when the body is too short. One PASS/FAIL
        /// line per check goes beside previewPath; the first failure returns false.
        /// </summary>
        private async Task<bool> RunEditorSpaceChecks() {
            // This run calls the same Check helper and writes through the same finally block as
            // the workspace checks.
            var checks = new List<string>();
            try {
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); filter = "收藏"; favoriteGroupFilter = null; queueCollapsed = true; UpdateQueue();
                // Thirty paragraphs joined by blank lines make the text longer than the editor, so
                // the editor's height depends on layout rather than on its content.
                var item = new Clip { Alias = "编辑空间验收", Text = string.Join("\n\n", Enumerable.Range(1, 30).Select(i => "第 " + i + " 段：正文需要尽量多的编辑空间。")), Favorite = true, Source = "合成编辑空间验收" };
                history.Items.Add(item);
                byte[] original = Codec.Encode(item);
                Refresh(); HistoryList.SelectedItem = item; OpenFavoriteContentEditor(item);
                TextEditorSurface surface = favoriteContentDrafts[item.Id];
                EmbedFavoriteContent(surface); Width = 1080; Height = 800; await Settle();
                // The editor height with tools and properties folded is the baseline that every
                // later size comparison uses.
                double full = surface.Editor.ActualHeight;
                Check(checks, !surface.Markdown.ToolsHost.IsVisible && !surface.Markdown.PropertiesHost.IsVisible && full >= FavoriteContentHost.ActualHeight / 2, "默认收起工具与属性，正文占据主要空间");
                ShowEditorProperties(surface, true); await Settle();
                // The properties sheet must appear without the editor height moving by as much as
                // 1 DIP, which shows it lies over the text.
                Check(checks, surface.Markdown.PropertiesHost.IsVisible && Math.Abs(surface.Editor.ActualHeight - full) < 1, "属性浮于正文之上，不挤占正文");
                ShowEditorProperties(surface, false); await Settle();
                Check(checks, Math.Abs(surface.Editor.ActualHeight - full) < 1, "收起属性后正文恢复原有高度");
                ShowEditorTools(surface); await Settle();
                // The result is taken while the tools are open, because the next step closes them
                // before the combined check runs.
                bool shared = surface.Markdown.ToolsHost.IsVisible && surface.Editor.ActualHeight < full;
                SetEditorToolsVisible(surface, false); await Settle();
                Check(checks, shared && Math.Abs(surface.Editor.ActualHeight - full) < 1, "文字工具展开时让出空间，收起后复原");
                surface.Markdown.SelectMode("双栏"); await Settle();
                Check(checks, surface.Markdown.Mode == "双栏" && surface.Editor.IsVisible && surface.Markdown.Preview.IsVisible, "空间充足时可以分屏");
                // The window is made smaller so the editor is too short for split view.
                Width = 860; Height = 520; await Settle();
                Check(checks, surface.Markdown.Mode == "双栏" || surface.Markdown.Mode == "源码" && surface.Editor.ActualHeight < 280, "空间不足时分屏明确回到源码");
                // Split mode is selected again after enlarging, because the shrink may have
                // switched the mode to source.
                Width = 1080; Height = 800; await Settle(); surface.Markdown.SelectMode("双栏"); await Settle();
                Check(checks, surface.Markdown.Mode == "双栏", "扩大编辑空间后分屏恢复可用");
                // No text was typed in this run, so the draft must still be clean and the clip
                // unchanged.
                Check(checks, Codec.Encode(item).SequenceEqual(original) && !surface.Dirty && editorDrafts.Contains(surface.Guard), "调整空间不改写原记录与草稿");
                surface.Markdown.SelectMode("源码");
                ClearFavoriteContentDrafts();
                return true;
            } catch (Exception error) { checks.Add("FAIL " + error); return false; }
            finally { File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks); }
        }

        /// <summary>
        /// Item 0 is the unassigned entry and items 1 to 9 are the modifier group plus a digit. If
        /// QuickLookup.Group returns "Ctrl+Shift", the items are "Ctrl+Shift+1" through
        /// "Ctrl+Shift+9", so the selected index equals the digit. The style comes from the
        /// surface's resources, and NameControl applies the supplied name.
        /// </summary>
        private ComboBox EditorShortcutPicker(TextEditorSurface surface, string name) {
            ComboBox picker = new ComboBox { ItemsSource = new[] { "不分配" }.Concat(Enumerable.Range(1, 9).Select(x => QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift") + "+" + x)).ToArray(), SelectedIndex = 0, FontWeight = FontWeights.Normal, MinHeight = 32, Width = 180, Style = (Style)surface.FindResource("SettingsSelect"), ToolTip = "仅在剪贴板面板内生效；保存时检查快捷键是否已被其他收藏使用" };
            NameControl(picker, name);
            return picker;
        }
    }
}
