/*
 * Opens two modal dialogs from the main window. One lists the placeholder fields found in an
 * editor's text, shows a live count of filled and blank inputs, and on apply writes the filled
 * text back into the editor as one undoable edit. The other compares two selected history text
 * entries line by line in a read-only list, with an option to show only changed lines. Both can
 * render themselves to a PNG once loaded when preview mode requests it, and the template dialog
 * can then press its own apply or cancel button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelvoFen;

public partial class MainWindow : Window
{
    void FillTemplate(Window owner, TextBox editor, Action<string,bool> status)
    {
        string[] fields;
        // A malformed template is reported through the status callback as an error and no dialog
        // opens.
        try { fields = TemplateTools.Fields(editor.Text); }
        catch (ArgumentException ex) { status(ex.Message, true); return; }
        // Returning here also keeps later First() and the progress count from running on an empty
        // field set.
        if (fields.Length == 0) { status("请先在正文中加入 {{姓名}}、{{项目}} 等占位符，再填写模板。", false); return; }
        var panel = new DockPanel { Margin = new Thickness(20) };
        var hint = new TextBlock { Text = "同名字段只填一次。留空会替换为空文字；取消不会修改正文。填写内容不单独保存。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);
        var progress = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) };
        progress.SetResourceReference(TextBlock.ForegroundProperty, "Tone8");
        DockPanel.SetDock(progress, Dock.Top);
        panel.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,12,0,0) };
        DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
        // Inputs are keyed by field name, so Add throws if Fields ever yields the same name twice;
        // each name gets exactly one box.
        var inputs = new Dictionary<string, TextBox>();
        var stack = new StackPanel();
        foreach (var field in fields)
        {
            stack.Children.Add(new TextBlock { Text = field, Margin = new Thickness(0,8,0,4) });
            var input = new TextBox { MinHeight = 32, Padding = new Thickness(8,4,8,4) };
            AutomationProperties.SetName(input, field);
            inputs.Add(field, input); stack.Children.Add(input);
        }
        panel.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Height grows by 66 per field from a base of 220 and is capped at 600, e.g. 3 fields give
        // 418 while 6 fields would give 616 and are clamped.
        var dialog = Dialog("填写模板", 480, Math.Min(600, 220 + fields.Length * 66), panel, 420, 320);
        dialog.Owner = owner;
        Action updateProgress = () =>
        {
            // A field counts as filled only when its text is non-empty, so whitespace counts as
            // filled.
            var filled = inputs.Values.Count(input => input.Text.Length > 0);
            progress.Text = $"已填写 {filled} / {fields.Length} 项 · 留空 {fields.Length-filled} 项将替换为空文字";
        };
        // Every keystroke in any input recomputes the counter, which keeps the blank count in sync
        // with what Fill will replace.
        foreach (var input in inputs.Values) input.TextChanged += (_,_) => updateProgress();
        updateProgress();
        var apply = new Button { Content = "应用到预览", Style = (Style)FindResource("Primary") };
        actions.Children.Add(apply);
        apply.Click += (_,_) =>
        {
            // The template is filled against the editor's current text at click time, with blank
            // inputs passed as empty strings.
            var result = TemplateTools.Fill(editor.Text, inputs.ToDictionary(x => x.Key, x => x.Value.Text));
            // Skipping the edit when nothing changed avoids pushing an empty step onto the undo
            // stack.
            var changed = result != editor.Text;
            if (changed)
            {
                // Replacing the selection inside BeginChange/EndChange records the whole
                // substitution as one undo unit, which the status message's Ctrl+Z hint relies on;
                // Select(0,0) then puts the caret at the start.
                editor.BeginChange();
                editor.SelectAll();
                editor.SelectedText = result;
                editor.Select(0,0);
                editor.EndChange();
            }
            status(changed ? $"模板已填入 · {fields.Length} 个字段 · Ctrl+Z 撤销，尚未输出" : "模板填写完成 · 内容无需改变", false);
            dialog.Close(); editor.Focus();
        };
        var cancel = new Button { Content = "取消", IsCancel = true };
        actions.Children.Add(cancel); cancel.Click += (_,_) => dialog.Close();
        // Safe to call First() because an empty field list returned earlier.
        dialog.Loaded += (_,_) => inputs.Values.First().Focus();
        // In preview capture mode, after load it types a value containing a placeholder-like
        // sequence into the name field, records whether the counter then reads one of two filled,
        // saves a snapshot, and clicks apply or cancel.
        if (preview && previewMode.Contains("templateprogress") && !string.IsNullOrWhiteSpace(previewPath))
            dialog.Loaded += async (_,_) =>
            {
                await Task.Delay(100);
                inputs["姓名"].Text = "测试$1 {{项目}}";
                // This holds only for exactly two fields, proving the TextChanged handler updated
                // the counter before the snapshot.
                var synchronized = inputs.Count == 2 && progress.Text.Contains("1 / 2") && progress.Text.Contains("留空 1 项");
                dialog.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth), (int)Math.Ceiling(dialog.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(dialog);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var file = File.Create(previewPath)) encoder.Save(file);
                File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), new[] { $"deduplicatedFieldsAndLiveBlankCount={synchronized}" });
                (previewMode.Contains("cancel") ? cancel : apply).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
        // ShowDialog blocks until apply, cancel or the preview handler closes the dialog.
        dialog.ShowDialog();
    }

    void CompareText_Click(object sender, RoutedEventArgs e)
    {
        // Comparison is ignored while the window is locked or shutting down.
        if (locked || exiting) return;
        // Filtering the list's Items keeps list order instead of selection order, so the left
        // column is whichever entry sits higher in the history.
        var pair = HistoryList.Items.Cast<Clip>().Where(x => HistoryList.SelectedItems.Contains(x)).ToArray();
        // Exactly two entries are required, and any entry carrying an image or files is rejected.
        if (pair.Length != 2 || pair.Any(x => x.Png != null || x.Files != null)) { SetStatus("请选择两条文字或链接进行比较", false); return; }
        List<DiffLine> lines;
        try { lines = TextDiff.Compare(pair[0].Text, pair[1].Text); }
        catch (ArgumentException ex) { SetStatus(ex.Message, false); return; }
        var panel = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel { Margin = new Thickness(0,0,0,12) }; DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = $"左：{pair[0].Source} · {pair[0].Created.ToLocalTime():MM-dd HH:mm}    右：{pair[1].Source} · {pair[1].Created.ToLocalTime():MM-dd HH:mm}", TextWrapping=TextWrapping.Wrap });
        // The removed marker is the Unicode minus sign, not a hyphen, and must match the Kind
        // values TextDiff produces and the triggers below.
        header.Children.Add(new TextBlock { Text = $"+ 新增 {lines.Count(x=>x.Kind=="+")} 行   − 删除 {lines.Count(x=>x.Kind=="−")} 行   = 相同 · 左/右行号", Margin = new Thickness(0,8,0,0) });
        var changes = new CheckBox { Content = "只看差异", Margin = new Thickness(0,8,0,0) }; changes.SetResourceReference(ForegroundProperty,"Tone3"); header.Children.Add(changes);
        var close = new Button { Content = "关闭", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,12,0,0) };
        DockPanel.SetDock(close, Dock.Bottom); panel.Children.Add(close);
        var list = new ListBox { ItemsSource = lines, DisplayMemberPath = "Display", FontFamily = new FontFamily("Consolas"), FontSize = 13 };
        list.SetResourceReference(BackgroundProperty,"Tone36"); list.SetResourceReference(ForegroundProperty,"Tone3");
        var bodyHost = new Grid(); panel.Children.Add(bodyHost);
        bodyHost.Children.Add(list);
        var empty = new TextBlock { Text = "未发现行级差异\n两段内容在统一换行符后相同。取消“只看差异”可查看全文。", TextWrapping=TextWrapping.Wrap, TextAlignment=TextAlignment.Center, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(24), Visibility=Visibility.Collapsed };
        empty.SetResourceReference(TextBlock.ForegroundProperty, "Tone8");
        bodyHost.Children.Add(empty);
        var itemStyle = new Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(PaddingProperty,new Thickness(8,3,8,3))); itemStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
        // Added and removed rows are shown semi-bold through a data trigger on Kind; unchanged
        // rows keep normal weight.
        foreach (var kind in new[] {"+","−"})
        {
            var trigger = new DataTrigger { Binding=new System.Windows.Data.Binding("Kind"), Value=kind };
            trigger.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold)); itemStyle.Triggers.Add(trigger);
        }
        list.ItemContainerStyle = itemStyle;
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // Recycling virtualization keeps long diffs responsive since only visible rows get
        // containers.
        VirtualizingPanel.SetIsVirtualizing(list, true); VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        Action updateView = () =>
        {
            // With the box checked only non-"=" lines are shown, so identical texts yield an empty
            // list and reveal the placeholder message.
            var shown = changes.IsChecked == true ? lines.Where(x => x.Kind != "=").ToList() : lines;
            list.ItemsSource = shown;
            empty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        changes.Click += (_,_) => updateView();
        // Preview mode can start with the filter already on so the snapshot shows the changes-only
        // view.
        if (preview && previewMode.Contains("changesonly")) { changes.IsChecked = true; updateView(); }
        var dialog = Dialog("文字差异 · 只读，不修改原文", 900, 600, panel, 420, 320);
        close.Click += (_,_) => dialog.Close();
        if (preview && previewMode.Contains("textdiff") && !string.IsNullOrWhiteSpace(previewPath))
            dialog.Loaded += async (_,_) =>
            {
                // The delay lets the list lay out before the dialog is rendered to the PNG, after
                // which the dialog closes itself.
                await Task.Delay(350);
                dialog.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth), (int)Math.Ceiling(dialog.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(dialog);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var file = File.Create(previewPath)) encoder.Save(file);
                dialog.Close();
            };
        dialog.ShowDialog();
    }
}
