using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        // True while a preset change is encrypted and saved; the manager stays closed meanwhile.
        private bool presetWritePending;
        private void ShowActionPresets(Window owner, TextBox editor)
        {
            if (presetWritePending) { SetStatus("预设正在保存，请稍后再打开。", false); return; }
            var saved = (preferences.ActionPresets ?? new List<TextActionPreset>()).Where(x => x != null).ToList();
            DockPanel panel = new DockPanel { Margin = new Thickness(20) };
            var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
            TextBlock status = new TextBlock { Text = "按顺序处理本次文字；应用后返回预览，可用 Ctrl+Z 撤销。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
            footer.Children.Add(status);
            WrapPanel buttons = new WrapPanel(); footer.Children.Add(buttons);
            var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
            header.Children.Add(new TextBlock { Text = "已保存的预设", Margin = new Thickness(0, 0, 0, 6) });
            ComboBox picker = new ComboBox { ItemsSource = saved, Margin = new Thickness(0, 0, 0, 10), ToolTip = "选择已有预设" }; header.Children.Add(picker);
            header.Children.Add(new TextBlock { Text = "预设名称", Margin = new Thickness(0, 0, 0, 6) });
            TextBox name = new TextBox { MaxLength = 32, Margin = new Thickness(0, 0, 0, 10), ToolTip = "预设名称" }; header.Children.Add(name);
            System.Windows.Automation.AutomationProperties.SetName(name, "预设名称");
            header.Children.Add(new TextBlock { Text = "处理步骤 · 按列表顺序执行", Margin = new Thickness(0, 0, 0, 6) });
            WrapPanel controls = new WrapPanel(); header.Children.Add(controls);
            ComboBox stepPicker = new ComboBox { ItemsSource = PresetTools.Steps, SelectedIndex = 0, Width = 160 }; controls.Children.Add(stepPicker);
            ObservableCollection<string> steps = new ObservableCollection<string>();
            ListBox list = new ListBox { ItemsSource = steps, Margin = new Thickness(0, 12, 0, 0), MinHeight = 70 }; list.SetResourceReference(Control.BackgroundProperty, "Tone36"); list.SetResourceReference(Control.ForegroundProperty, "Tone3"); list.SetResourceReference(Control.BorderBrushProperty, "Tone22"); panel.Children.Add(list);
            Button add = new Button { Content = "添加步骤" }; controls.Children.Add(add);
            add.Click += (a, b) => { if (steps.Count >= 12) { status.Text = "最多12个步骤。"; return; } steps.Add((string)stepPicker.SelectedItem); list.SelectedIndex = steps.Count - 1; };
            Dictionary<string, Button> stepActions = new Dictionary<string, Button>();
            foreach (string label in new[] { "上移", "下移", "移除" })
            {
                Button button = new Button { Content = label }; controls.Children.Add(button); stepActions[label] = button;
                button.Click += (a, b) =>
                {
                    int index = list.SelectedIndex; if (index < 0) return;
                    if (label == "移除") { steps.RemoveAt(index); list.SelectedIndex = Math.Min(index, steps.Count - 1); return; }
                    int next = index + (label == "上移" ? -1 : 1);
                    if (next >= 0 && next < steps.Count) { steps.Move(index, next); list.SelectedIndex = next; }
                };
            }
            picker.SelectionChanged += (a, b) =>
            {
                TextActionPreset preset = picker.SelectedItem as TextActionPreset;
                if (preset == null) return;
                name.Text = preset.Name; steps.Clear();
                foreach (string step in preset.Steps ?? new string[0]) steps.Add(step);
            };
            Window dialog = Dialog("本地动作预设", 620, 550, panel, 420, 320);
            dialog.Owner = owner;
            Func<Task<bool>> persist = async () =>
            {
                presetWritePending = true; header.IsEnabled = false; list.IsEnabled = false; buttons.IsEnabled = false; status.Text = "正在加密保存预设…";
                try { return preview || await vault.SavePreferences(preferences); } finally { presetWritePending = false; header.IsEnabled = true; list.IsEnabled = true; buttons.IsEnabled = true; }
            };
            Func<TextActionPreset> draft = () => new TextActionPreset { Name = name.Text.Trim(), Steps = steps.ToArray() };
            Button apply = new Button { Content = "应用到预览", Style = (Style)FindResource("Primary") };
            buttons.Children.Add(apply);
            apply.Click += (a, b) =>
            {
                try
                {
                    string result = PresetTools.Apply(editor.Text, draft());
                    if (result == editor.Text) { status.Text = "内容无需改变，未新增撤销步骤。可调整步骤或关闭返回预览。"; return; }
                    editor.BeginChange(); editor.SelectAll();
                    editor.SelectedText = result; editor.Select(0, 0); editor.EndChange(); dialog.Close(); editor.Focus();
                }
                catch (PresetStepException failure) { status.Text = failure.Message; list.SelectedIndex = failure.StepIndex; list.ScrollIntoView(list.SelectedItem); }
                catch (ArgumentException) { status.Text = "步骤不适用于当前内容或格式无效，原文未改变。"; }
                catch (InvalidOperationException) { status.Text = "内容格式无效或嵌套过深，原文未改变。"; }
            };
            Button persistButton = new Button { Content = "保存预设" };
            buttons.Children.Add(persistButton);
            persistButton.Click += async (a, b) =>
            {
                if (presetWritePending) return;
                TextActionPreset preset = draft();
                if (preset.Name.Length == 0 || preset.Name.Any(char.IsControl) || preset.Steps.Length == 0 || preset.Steps.Length > 12 || preset.Steps.Any(x => !PresetTools.Steps.Contains(x))) { status.Text = "请输入名称并添加1–12个有效步骤。"; return; }
                List<TextActionPreset> next = saved.Where(x => x.Name != preset.Name).ToList(); if (next.Count >= 24) { status.Text = "最多保存24个预设。"; return; } next.Add(preset);
                List<TextActionPreset> old = preferences.ActionPresets; preferences.ActionPresets = next;
                if (!await persist()) { preferences.ActionPresets = old; status.Text = "保存失败，原预设保留。"; return; }
                saved = next; picker.ItemsSource = saved; picker.SelectedItem = preset; status.Text = preview ? "演示预设仅保存在内存。" : "预设已加密保存；同名预设已更新。";
            };
            Button create = new Button { Content = "新建" }; buttons.Children.Add(create);
            create.Click += (a, b) => { picker.SelectedItem = null; name.Clear(); steps.Clear(); name.Focus(); status.Text = "输入名称并按顺序添加处理步骤。"; };
            Button remove = new Button { Content = "删除预设" }; buttons.Children.Add(remove);
            remove.Click += async (a, b) =>
            {
                if (presetWritePending) return;
                TextActionPreset preset = picker.SelectedItem as TextActionPreset;
                if (preset == null) { status.Text = "请先选择已保存的预设。"; return; }
                if (!ConfirmPresetDelete(dialog, preset.Name)) return;
                List<TextActionPreset> old = preferences.ActionPresets; List<TextActionPreset> next = saved.Where(x => x != preset).ToList();
                preferences.ActionPresets = next;
                if (!await persist()) { preferences.ActionPresets = old; status.Text = "删除未保存，请重试。"; return; }
                saved = next; picker.ItemsSource = saved; name.Clear(); steps.Clear(); status.Text = "预设已删除。";
            };
            Button close = new Button { Content = "关闭", IsCancel = true }; buttons.Children.Add(close);
            close.Click += (a, b) => dialog.Close();
            Action refreshActions = () =>
            {
                int index = list.SelectedIndex; bool hasSelected = index >= 0 && index < steps.Count;
                stepActions["上移"].IsEnabled = hasSelected && index > 0; stepActions["下移"].IsEnabled = hasSelected && index < steps.Count - 1; stepActions["移除"].IsEnabled = hasSelected;
                add.IsEnabled = steps.Count < 12; apply.IsEnabled = steps.Count > 0; persistButton.IsEnabled = steps.Count > 0 && !string.IsNullOrWhiteSpace(name.Text) && !name.Text.Any(char.IsControl); remove.IsEnabled = picker.SelectedItem is TextActionPreset;
            };
            steps.CollectionChanged += (a, b) => refreshActions();
            list.SelectionChanged += (a, b) => refreshActions();
            name.TextChanged += (a, b) => refreshActions();
            picker.SelectionChanged += (a, b) => refreshActions();
            refreshActions();
            status.Text = saved.Count == 0 ? "还没有预设。填写名称，选择处理方式并点击“添加步骤”，再保存或应用。" : status.Text;
            dialog.Loaded += (a, b) => { if (saved.Count > 0) picker.SelectedIndex = 0; else name.Focus(); };
            if (preview && previewMode.Contains("presetstates") && !string.IsNullOrWhiteSpace(previewPath)) dialog.Loaded += async (a, b) =>
            {
                await Task.Delay(150); List<string> checks = new List<string>();
                Action<bool, string> expect = (ok, label) => { if (!ok) throw new InvalidOperationException(label); checks.Add("PASS " + label); };
                Action<Button> invoke = button => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                invoke(create); expect(!apply.IsEnabled && !persistButton.IsEnabled && !remove.IsEnabled && !stepActions["上移"].IsEnabled && !stepActions["下移"].IsEnabled && !stepActions["移除"].IsEnabled, "Empty draft disables unavailable actions");
                stepPicker.SelectedIndex = 0; invoke(add); expect(apply.IsEnabled && !persistButton.IsEnabled && stepActions["移除"].IsEnabled && !stepActions["上移"].IsEnabled && !stepActions["下移"].IsEnabled, "Single step has no move direction");
                name.Text = "合成验收预设"; expect(persistButton.IsEnabled, "Named draft can save"); name.Text = "  "; expect(!persistButton.IsEnabled, "Whitespace name cannot save"); name.Text = "合成验收预设";
                stepPicker.SelectedIndex = 3; invoke(add); expect(stepActions["上移"].IsEnabled && !stepActions["下移"].IsEnabled, "Last step moves upward only");
                invoke(stepActions["上移"]); expect(steps[0] == "JSON 格式化" && list.SelectedIndex == 0 && !stepActions["上移"].IsEnabled && stepActions["下移"].IsEnabled, "Move retains selection and updates boundaries");
                invoke(stepActions["移除"]); expect(steps.Count == 1 && list.SelectedIndex == 0, "Remove selects neighboring step");
                while (steps.Count < 12) invoke(add); expect(!add.IsEnabled, "Twelve-step limit disables add");
                invoke(create); stepPicker.SelectedIndex = 0; invoke(add); stepPicker.SelectedIndex = 3; invoke(add); editor.Text = "synthetic invalid JSON";
                string originalFailurePreview = editor.Text; invoke(apply); expect(editor.Text == originalFailurePreview && dialog.IsVisible && list.SelectedIndex == 1 && status.Text.Contains("第2步"), "Failure preserves preview and selects failing step");
                invoke(create); stepPicker.SelectedIndex = 0; invoke(add);
                editor.IsUndoEnabled = false;
                editor.Text = "previous draft";
                editor.IsUndoEnabled = true;
                editor.BeginChange();
                editor.SelectAll();
                editor.SelectedText = "unchanged preview";
                editor.EndChange();
                editor.Select(2, 3);
                if (!editor.CanUndo) throw new InvalidOperationException("Could not prepare prior undo fixture");
                invoke(apply);
                expect(dialog.IsVisible && editor.Text == "unchanged preview" && editor.SelectionStart == 2 && editor.SelectionLength == 3 && status.Text.Contains("内容无需改变"), "No-op preset keeps dialog feedback preview and selection unchanged");
                editor.Undo();
                expect(editor.Text == "previous draft" && !editor.CanUndo, "No-op preset does not insert an invisible undo step");
                editor.Redo();
                expect(editor.Text == "unchanged preview", "Redo still restores the preceding actual edit");
                dialog.UpdateLayout(); RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth), (int)Math.Ceiling(dialog.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(dialog);
                PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (FileStream stream = File.Create(previewPath)) encoder.Save(stream); File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks.Concat(new[] { "Scope: synthetic WPF event/layout probe; not native mouse or persistence acceptance." })); dialog.Close();
            };
            dialog.ShowDialog();
        }

        internal static bool SameActionSelection(string[] before, string[] after) => before.SequenceEqual(after, StringComparer.Ordinal);


        internal static string ActionSearchText(string header)
        {
            header = header ?? "";
            if (header.Contains("按尺寸导出")) return header + " 图片缩放 调整大小 分辨率 resize scale export image PNG";
            if (header.Contains("图片另存为") || header.Contains("另存图片")) return header + " 保存图片 导出 save export image PNG";
            if (header.Contains("编辑文字")) return header + " 处理文字 edit text";
            if (header.Contains("识别图片文字")) return header + " OCR";
            return header;
        }

        internal static string ActionNoMatchHint(bool singleImage, string query)
        {
            if (!singleImage && new[] { "缩放", "resize", "调整大小", "分辨率", "导出", "export", "保存图片" }.Any(word => (query ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                return "图片导出需要先选择一张图片。按 Esc 返回，选择图片后再搜索。";
            return "当前选中内容没有匹配操作。清空关键词查看可用操作。";
        }

        private string[] ActionSelection() => HistoryList.Items.Cast<Clip>().Where(x => HistoryList.SelectedItems.Contains(x)).Select(x => x.ViewKey).ToArray();

        private void ActionSearch_Click(object sender, RoutedEventArgs e)
        {
            if (locked || exiting) return;
            string[] openingSelection = ActionSelection();
            var menu = new ContextMenu();
            PopulateItemMenu(menu);
            var entries = MenuLeaves(menu.Items).Where(x => x.IsEnabled)
                .Select(x => new SearchAction
                {
                    Header = x.Header.ToString(),
                    Run = () => x.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent))
                }).ToList();
            if (HistoryList.SelectedItems.Count > 0 && HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png == null))
            {
                foreach (var operation in new[] { new[] { "JSON 格式化并预览", "json" }, new[] { "URL 参数编码并预览", "urlencode" }, new[] { "URL 解码并预览", "urldecode" }, new[] { "表格行列转置并预览", "transpose" }, new[] { "去空行并预览", "empty" }, new[] { "逐行去重并预览", "unique" }, new[] { "清理首尾空白并预览", "trim" } })
                    if (operation[1] != "transpose" || preferences.AdvancedTools) entries.Add(new SearchAction { Header = operation[0], Run = () => EditSelection(false, operation[1]) });
            }
            var panel = new DockPanel { Margin = new Thickness(16) };
            TextBox search = new TextBox { Margin = new Thickness(0, 0, 0, 12), ToolTip = "输入操作名，如队列、比较、识别、收藏" };
            System.Windows.Automation.AutomationProperties.SetName(search, "搜索当前可用操作");
            DockPanel.SetDock(search, Dock.Top); panel.Children.Add(search);
            TextBlock hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "↑↓ 选择 · Enter 执行 · Esc 返回", Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(hint, Dock.Bottom); panel.Children.Add(hint);
            ListBox actionList = new ListBox { DisplayMemberPath = "Header", ItemsSource = entries, SelectedIndex = entries.Count > 0 ? 0 : -1, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            actionList.SetResourceReference(Control.BackgroundProperty, "Tone34"); actionList.SetResourceReference(Control.ForegroundProperty, "Tone3");
            panel.Children.Add(actionList);
            actionList.ItemContainerStyle = (Style)FindResource("ToolListItem");
            Window dialog = Dialog("动作搜索 · 当前选中内容", 480, 460, panel, 420, 320);
            Action chosen = null, execute = () => { chosen = (actionList.SelectedItem as SearchAction)?.Run; if (chosen != null) dialog.Close(); };
            search.TextChanged += (a, b) =>
            {
                string[] terms = SearchTools.Terms(search.Text, false);
                actionList.ItemsSource = entries.Where(x => terms.All(term => ActionSearchText(x.Header).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
                actionList.SelectedIndex = actionList.Items.Count > 0 ? 0 : -1;
                hint.Text = actionList.Items.Count == 0 ? ActionNoMatchHint(HistoryList.SelectedItems.Count == 1 && selected != null && selected.Png != null, search.Text) : "↑↓ 选择 · Enter 执行 · Esc 返回";
            };
            dialog.PreviewKeyDown += (a, b) =>
            {
                if (b.Key == Key.Escape) { dialog.Close(); b.Handled = true; }
                else if (b.Key == Key.Return) { execute(); b.Handled = true; }
                else if (b.Key == Key.Down || b.Key == Key.Up)
                {
                    if (actionList.Items.Count > 0)
                    {
                        actionList.SelectedIndex = Math.Max(0, Math.Min(actionList.Items.Count - 1, actionList.SelectedIndex + (b.Key == Key.Down ? 1 : -1)));
                        actionList.ScrollIntoView(actionList.SelectedItem);
                    }
                    b.Handled = true;
                }
            };
            actionList.MouseDoubleClick += (a, b) => { if (b.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(actionList, d) is ListBoxItem) execute(); };
            dialog.Loaded += (a, b) => search.Focus();
            if (preview && previewMode.Contains("actionsearch") && !string.IsNullOrWhiteSpace(previewPath))
                dialog.Loaded += async (a, b) =>
                {
                    search.Text = previewMode.Contains("resizequery") ? "缩放" : previewMode.Contains("nomatch") ? "不存在的动作" : previewMode.Contains("filtered") || previewMode.Contains("route") ? "URL" : "";
                    await Task.Delay(350);
                    dialog.UpdateLayout();
                    if (previewMode.Contains("route")) { execute(); return; }
                    RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth), (int)Math.Ceiling(dialog.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(dialog); PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream stream = File.Create(previewPath)) encoder.Save(stream);
                    File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), actionList.Items.Cast<SearchAction>().Select(x => x.Header));
                    dialog.Close();
                    if (previewMode.Contains("resizequery")) File.WriteAllText(Path.ChangeExtension(previewPath, "query.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { query = search.Text, hint = hint.Text, count = actionList.Items.Count }));
                };
            dialog.ShowDialog();
            if (chosen != null && !locked && !exiting)
            {
                if (!SameActionSelection(openingSelection, ActionSelection())) { SetStatus("选中内容已变化，本次操作已取消。请重新选择后打开动作搜索。", false); return; }
                chosen();
            }
        }

        private bool MoreCategoryActive() => FilterConditionCount() > 0;
    }
}
