/*
 * Runs an in-window probe of the open-content entry points, and holds the main window's handlers
 * for favourite toggling, filter-bar sizing, row density and note editing. The probe adds three
 * temporary records and drives the real toolbar, context menu, shortcuts and row actions against
 * them. It records one PASS or FAIL line per check and writes them to a text file next to the
 * preview path. ToggleSelectedFavorites and SaveNote share groupWritePending as a single-writer
 * flag. Both stop when the session is locked or exiting, and they check these flags again after
 * awaits because either can change during persistence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>
    /// Results are collected instead of thrown, so every later check still runs after a failure.
    /// The awaited delays give WPF time to generate row containers and finish hover and focus
    /// updates before visuals are inspected.
    /// </summary>
    private async Task RunOpenContentProbe()
    {
        var checks=new List<string>();
        // Each entry is "PASS " or "FAIL " followed by the description, in the order the checks
        // run.
        Action<bool,string> check=(ok,name)=>checks.Add((ok?"PASS ":"FAIL ")+name);
        // Starts from an empty, collapsed queue, hidden tools and a theme chosen by whether
        // previewMode contains "light".
        queue.Clear();
        queueCollapsed=true;
        UpdateQueue();
        preferences.ShowTools=false;
        preferences.Theme=previewMode.Contains("light")?"浅色":"深色";
        ApplyTheme();
        ApplyQuickPanel();
        var web=new Clip{Text="https://example.test/docs?q=clipboard#intro",Source="OpenProbe",Temporary=true};
        // Encoded snapshot of the URL record; later checks compare fresh encodings to it byte for
        // byte to show that no action changed the record.
        var original=Codec.Encode(web);
        // A temp-directory path the probe never creates, used for the missing-target case.
        var path=new Clip{Text=Path.Combine(Path.GetTempPath(),"missing-open-probe.txt"),Source="OpenProbe",Temporary=true};
        var text=new Clip{Text="普通剪贴板文字",Source="OpenProbe",Temporary=true};
        // Inserted at indexes 0 to 2 so the three probe records sit at the top of the history.
        history.Items.Insert(0,web);history.Items.Insert(1,path);history.Items.Insert(2,text);Refresh();
        HistoryList.SelectedItem=web;HistoryList.ScrollIntoView(web);HistoryList.UpdateLayout();
        // Gives the list time to generate the selected row's container before ContainerFromItem is
        // called.
        await Task.Delay(350);
        var row=(ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromItem(web);
        var elements=VisualElements(row).ToArray();
        var button=(Button)elements.Single(x=>x.Name=="RowOpen");
        var tools=(StackPanel)elements.Single(x=>x.Name=="HoverTools");
        // Returns the Tag of each visible button in child order, so toolbar order can be compared.
        Func<StackPanel,string[]> shown=panel=>panel.Children.OfType<Button>().Where(x=>x.Visibility==Visibility.Visible).Select(x=>x.Tag as string).ToArray();
        check(shown(tools).SequenceEqual(new[]{"open","copy","queue","favorite"})&&((System.Windows.Shapes.Path)VisualElements(button).Single(x=>x is System.Windows.Shapes.Path)).Data==ContentOpen.Icon,"Links show open copy queue favorite in order with the existing external arrow");
        var uncustomizedText=preferences.TextRowActions;
        // Temporarily saves an empty text toolbar to show that the link toolbar does not depend on
        // it; the original list is restored afterwards.
        preferences.TextRowActions=new List<string>();
        ApplyRowTools(tools);
        check(shown(tools).SequenceEqual(new[]{"open","copy","queue","favorite"}),"Saved empty text toolbar does not suppress the link toolbar");
        preferences.TextRowActions=uncustomizedText;
        ApplyRowTools(tools);
        // Moves focus to the search box and clears hover so the row is at rest.
        SearchBox.Focus();
        ProbeHover(row,false);
        await Task.Delay(220);HistoryList.UpdateLayout();
        check(button.IsVisible&&button.Opacity==0&&!button.IsHitTestVisible,"Open icon stays hidden at rest without adding a metadata line");
        // Height and title position are captured at rest and compared after the reveal.
        var height=row.ActualHeight;
        var title=elements.Single(x=>x.Name=="RowTitle");var origin=title.TranslatePoint(new Point(),row);
        row.Focus();await Task.Delay(220);HistoryList.UpdateLayout();
        check(button.Opacity==1&&button.IsHitTestVisible&&button.ActualWidth==28&&button.ActualHeight==28,"Keyboard focus reveals the aligned open icon");
        check(Math.Abs(height-row.ActualHeight)<.5&&title.TranslatePoint(new Point(),row)==origin,"Revealing open does not shift content or change row height");
        // Two distinct routes, neither requiring a target to launch for the test.
        var menu=new ContextMenu();PopulateItemMenu(menu);var menuItems=AllMenuItems(menu.Items).ToArray();
        // Exactly one Ctrl+O item, whose header contains the browser label, and exactly one
        // Ctrl+Enter item must exist.
        check(menuItems.Count(x=>x.InputGestureText=="Ctrl+O")==1&&menuItems.Single(x=>x.InputGestureText=="Ctrl+O").Header.ToString().Contains("浏览器")
            &&menuItems.Count(x=>x.InputGestureText.Contains("Ctrl+Enter"))==1,
            "URL menu separates Ctrl+O opening from Ctrl+Enter plain paste");
        check(!menuItems.Any(x=>x.Header.ToString().Contains("在文件夹中定位")),"URL menu does not offer local reveal");
        check(!shown(tools).Contains("delete")&&menuItems.Any(x=>Equals(x.Header,"删除此条")),"Link deletion remains in the context menu rather than the quick toolbar");
        // The status must report that no external software was started, and the record must still
        // encode identically.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await Task.Delay(80);
        check(StatusText.Text.Contains("未启动外部软件")&&Codec.Encode(web).SequenceEqual(original),"Open button validates the browser request without modifying the record");
        Paste_Click(null,null);await Task.Delay(80);
        check(StatusText.Text.Contains("演示模式")&&Codec.Encode(web).SequenceEqual(original),"Regular paste retains the URL and original record");
        tools.Children.OfType<Button>().Single(x=>x.Tag as string=="copy").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        check(StatusText.Text.Contains("演示模式")&&Codec.Encode(web).SequenceEqual(original),"Link copy keeps the original URL and clipboard preview guard");
        tools.Children.OfType<Button>().Single(x=>x.Tag as string=="queue").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        check(queue.Items.Count==1&&queue.Items[0].Text==web.Text&&Codec.Encode(web).SequenceEqual(original),"Link queue button retains the full query and fragment without editing the source");
        // Ctrl+Enter must return false, meaning it is not handled as an open; Ctrl+O must be
        // handled.
        check(!TryOpenContentShortcut(Key.Return,ModifierKeys.Control)&&TryOpenContentShortcut(Key.O,ModifierKeys.Control)&&StatusText.Text.Contains("未启动外部软件"),"Ctrl+O opens URL; Ctrl+Enter never routes to opening");
        // Missing targets report failure and do not replace or change the selection.
        Clip[] orderBefore=OrderedSelection();
        // The path record is not selected at this point, so the selection snapshot checks that the
        // action leaves it alone.
        await RunRowAction(path,"open");
        check(StatusText.Text.Contains("不存在")&&OrderedSelection().SequenceEqual(orderBefore),"Opening an unselected missing path reports failure and preserves selection");
        HistoryList.SelectedItem=path;HistoryList.ScrollIntoView(path);HistoryList.UpdateLayout();
        PopulateItemMenu(menu);var pathItems=AllMenuItems(menu.Items).ToArray();
        check(pathItems.Any(x=>x.Header.ToString().Contains("在文件夹中定位"))&&pathItems.Count(x=>x.InputGestureText=="Ctrl+O")==1&&pathItems.Count(x=>x.InputGestureText.Contains("Ctrl+Enter"))==1,"Path menu includes reveal, open and plain path shortcuts separately");
        check(PlainButton.ToolTip.ToString().Contains("Ctrl+Enter"),"Path plain-paste button consistently advertises Ctrl+Enter");
        var pathTools=VisualElements((ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromItem(path)!).OfType<StackPanel>().Single(x=>x.Name=="HoverTools");
        check(shown(pathTools).SequenceEqual(new[]{"copy","open","queue","delete"}),"File paths keep their original copy-first toolbar");
        HistoryList.SelectedItem=text;HistoryList.ScrollIntoView(text);HistoryList.UpdateLayout();
        row=(ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromItem(text);
        row.Focus();
        check(!VisualElements(row).Single(x=>x.Name=="RowOpen").IsVisible,"Ordinary text has no open icon");
        check(!TryOpenContentShortcut(Key.O,ModifierKeys.Control)&&!TryOpenContentShortcut(Key.Return,ModifierKeys.Control),"Ordinary text keeps the existing plain-paste shortcut route");
        var activeTools=VisualElements(row).OfType<StackPanel>().Single(x=>x.Name=="HoverTools");
        // Simulates container recycling: the row is bound to the link, then its DataContext is
        // cleared, and ApplyRowTools must rebuild the ordinary text toolbar.
        activeTools.DataContext=web;ApplyRowTools(activeTools);activeTools.ClearValue(FrameworkElement.DataContextProperty);ApplyRowTools(activeTools);
        check(!shown(activeTools).Contains("open")&&activeTools.Children.OfType<Button>().First().Tag as string=="copy","Recycled link rows restore the ordinary text toolbar without an open icon");
        // Selects two records so that neither the menu nor the shortcuts have a single open
        // target.
        HistoryList.SelectedItems.Clear();HistoryList.SelectedItems.Add(path);HistoryList.SelectedItems.Add(web);UpdateQuickHints();
        var selectedOrder=OrderedSelection();
        PopulateItemMenu(menu);
        check(!AllMenuItems(menu.Items).Any(x=>x.InputGestureText=="Ctrl+O"||x.InputGestureText.Contains("Ctrl+Enter")),"Multiselect does not offer an ambiguous opening target");
        check(!TryOpenContentShortcut(Key.O,ModifierKeys.Control)&&!TryOpenContentShortcut(Key.Return,ModifierKeys.Control)&&OrderedSelection().SequenceEqual(selectedOrder),"Multiselect cannot launch a target or reorder the queue selection");
        // The marker status stays only if the locked row action changes nothing.
        locked=true;SetStatus("open-locked-marker",false);
        await RunRowAction(web,"open");
        check(StatusText.Text=="open-locked-marker","Locked session rejects row opening");locked=false;
        HistoryList.SelectedItem=web;HistoryList.ScrollIntoView(web);HistoryList.UpdateLayout();
        ((Control)HistoryList.ItemContainerGenerator.ContainerFromItem(web)!).Focus();filter="链接";Refresh();
        HistoryList.SelectedItem=web;HistoryList.ScrollIntoView(web);HistoryList.UpdateLayout();
        ((Control)HistoryList.ItemContainerGenerator.ContainerFromItem(web)!).Focus();
        // Shrinks the window to a narrow size; the +1 in the bounds check allows for rounding of
        // button positions.
        Width=420;Height=580;UpdateLayout();await Task.Delay(220);
        row=(ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromItem(web);
        tools=VisualElements(row).OfType<StackPanel>().Single(x=>x.Name=="HoverTools");
        check(shown(tools).SequenceEqual(new[]{"open","copy","queue","favorite"})&&tools.Children.OfType<Button>().Where(x=>x.IsVisible).All(x=>{var point=x.TranslatePoint(new Point(),row);return point.X>=0&&point.Y>=0&&point.X+x.ActualWidth<=row.ActualWidth+1&&point.Y+x.ActualHeight<=row.ActualHeight+1;}),"Minimum-width link toolbar fits inside the row");
        // The narrow screenshot is taken only when a preview path is set.
        if(!string.IsNullOrWhiteSpace(previewPath))CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"narrow.png")!);
        Width=500;Height=720;UpdateLayout();
        await Task.Delay(200);
        check(Codec.Encode(web).SequenceEqual(original),"Toolbar opening and layout retain the complete original URL record");
        SetStatus("已验证打开入口 · 本轮未启动外部软件",false);File.WriteAllLines(Path.ChangeExtension(previewPath,"txt")!,checks);
    }
    private async Task ToggleSelectedFavorites()
    {
        // When any selected record is unfavorited, every selected record becomes favourite;
        // only all-favourite selections become unfavourite.
        if(locked||exiting||groupWritePending||!CanOrganizeSelection())return;
        // Selection entries are mapped by Id to the instances in history, and Distinct removes
        // repeats.
        var retained=history.Items.ToDictionary(x=>x.Id);var target=OrderedSelection().Select(x=>retained[x.Id]).Distinct().ToArray();
        // Example: three selected, two of them favourite, gives favorite=true, and changes holds
        // only the one unfavourited record. Toggling each change therefore moves every selected
        // record to the target state.
        bool favorite=!target.All(x=>x.Favorite);var changes=target.Where(x=>x.Favorite!=favorite).ToArray();int saved=0;bool failed=false;
        groupWritePending=true;
        // Stops at the first failed write, or at a lock, exit or removed record. saved counts
        // completed writes for the partial-result message.
        try{foreach(var item in changes){if(locked||exiting||!history.Items.Contains(item))break;if(!await history.ToggleOrganizationResult(item,false)){failed=true;break;}queue.SyncMetadata(item);saved++;}}
        catch{failed=true;}
        finally{groupWritePending=false;if(!locked&&!exiting){Refresh();SetStatus(!failed&&saved==changes.Length?"已"+(favorite?"收藏":"取消收藏")+" "+saved+" 项":"已更新 "+saved+" / "+changes.Length+" 项；未完成项保留原状态，请检查后重试。",false);}}
    }
    private void CountFilter_SizeChanged(object sender,SizeChangedEventArgs e)
    {
        // Does nothing until the bar has a real width.
        if(FilterPanel==null||CountActions==null||FilterBar.ActualWidth<=0)return;
        // The filter panel gets the bar width left after the count actions and the output hint,
        // and never less than 0.
        var panelWidth=Math.Max(0,FilterBar.ActualWidth-CountActions.ActualWidth-OutputHint.DesiredSize.Width);
        // Skips re-assigning a width within half a pixel, since each assignment starts another
        // layout pass.
        if(double.IsNaN(FilterPanel.Width)||Math.Abs(FilterPanel.Width-panelWidth)>.5)FilterPanel.Width=panelWidth;
        var visible=FilterPanel.Children.OfType<Button>().Where(x=>x.Visibility==Visibility.Visible).ToArray();
        var types=visible.Where(x=>x!=SceneCategory).ToArray();if(types.Length==0)return;
        // Subtracts 4 units of padding, all visible button margins, and 52 more when the scene
        // button is shown.
        var available=panelWidth-4-visible.Sum(x=>x.Margin.Left+x.Margin.Right)-(visible.Contains(SceneCategory)?52:0);
        // Protect single-CJK/ASCII-digit labels while never favouring a narrower type over the rest of the bar.
        var width=Math.Max(28,Math.Min(ExpandedSidebarWidth,Math.Floor(available/types.Length)));
        foreach(var type in types)type.Width=width;
    }
    /// <summary>
    /// Any other value, including null, becomes the compact density.
    /// </summary>
    internal static string NormalizeDensity(string value)=>value=="舒适"?"舒适":"紧凑";
    /// <summary>
    /// Example: designer scene, comfortable density, list height 200 gives min(220, 130) = 130,
    /// above the 64 floor, so 130.
    /// </summary>
    private double GalleryPreviewHeight()=>Math.Max(64,Math.Min(scene=="设计师"?(NormalizeDensity(preferences.Density)=="舒适"?220:180):(NormalizeDensity(preferences.Density)=="舒适"?144:112),HistoryList.ActualHeight-70));
    /// <summary>
    /// Each change replaces the shared resources, so rows referring to these keys pick up the new
    /// padding and heights.
    /// </summary>
    private void ApplyDensity(){bool comfy=NormalizeDensity(preferences.Density)=="舒适";Resources["RowPadding"]=new Thickness(8,comfy?10:4,8,comfy?10:4);Resources["RowHeaderHeight"]=new GridLength(comfy?32:28);Resources["RowFooterHeight"]=new GridLength(comfy?32:28);Resources["RowSummaryMin"]=comfy?36d:28d;Resources["GalleryHeight"]=GalleryPreviewHeight();}
    /// <summary>
    /// Returns true only when the note was stored and applied to the live record. Every refusal
    /// writes its reason into status and leaves the record unchanged.
    /// </summary>
    private async Task<bool> SaveNote(Clip item,string value,TextBlock status,bool favorite=false)
    {
        // A null value is treated as empty and surrounding whitespace is removed.
        if(item==null||locked||exiting||groupWritePending||snippetWriting||!history.Items.Contains(item))return false;value=(value??"").Trim();
        if(value.Length>512){status.Text="备注最多 512 字，请缩短后保存。";return false;}
        if(Privacy.Sensitive(value,preferences)){status.Text="备注含疑似敏感内容，未保存。";return false;}
        // Build the complete candidate first.  If it would exceed limits or the important-content
        // capacity, nothing is written and neither memory object is changed.
        var candidate=Codec.Decode<Clip>(Codec.Encode(item))!;candidate.Temporary=item.Temporary;
        // An empty note is stored as null.
        candidate.Note=value.Length==0?null:value;if(favorite)candidate.Favorite=true;
        if(candidate.Bytes>History.MaxItemBytes){status.Text="添加备注后超过单条容量限制，未保存。";return false;}
        // Counts the important records other than this one, so replacing this record is not
        // counted twice. The byte limit uses long arithmetic: 50 MB gives 52,428,800.
        var otherImportant=history.Items.Where(x=>x.Id!=item.Id&&OperationOptions.Important(x)).ToArray();
        if(otherImportant.Length>=preferences.MaxItems||otherImportant.Sum(x=>x.Bytes)+candidate.Bytes>preferences.MaxMegabytes*1048576L){status.Text="重要内容已占满容量，请先备份或整理，原备注保留。";return false;}
        groupWritePending=true;
        try{
            // In preview mode persistence is skipped and only the in-memory record is updated.
            if(!(preview||await history.UpdateResult(candidate))){status.Text="备注保存失败，原备注保留。";return false;}
            // Lock and exit can both happen while async persistence runs; a locked or closing
            // session is neither repainted nor mutated.
            if(locked||exiting||!history.Items.Contains(item))return false;
            // The live record changes only after the write succeeds. The queue copy is then
            // synced, history pruned around the item, and stale queue entries removed before
            // repainting.
            item.Note=candidate.Note;item.Favorite=candidate.Favorite;item.NotifyPresentation();queue.SyncMetadata(item);history.Prune(item);RemoveStaleQueue();Refresh();
            status.Text="备注已保存 · 复制和粘贴仍输出原文。";return true;
        }finally{groupWritePending=false;}
    }
    /// <summary>
    /// The note of one record. A text record keeps its note in its draft's properties, so the
    /// open draft is reused; an image or file record gets the note dialog.
    /// </summary>
    private void Note_Click(object sender,RoutedEventArgs e)
    {
        var item=selected;
        // Notes are not edited from the queue view.
        if(item==null||locked||exiting||filter=="队列")return;
        // Text records are opened in the editor and its note panel is shown; no dialog is built
        // for them.
        if(DeveloperTools.IsText(item)){if(OpenOutputContent(new[]{item},false) is TextEditorSurface editor)ShowEditorNote(editor);return;}
        // MaxLength matches the 512-character check in SaveNote.
        var box=new TextBox{Text=item.Note??"",MaxLength=512,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=96,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        NameControl(box,"备注内容");
        var status=ManagementLabel("记录使用方法、限制或背景，最多 512 字；备注可搜索，复制和粘贴仍输出原内容。");
        status.Margin=new Thickness(0,10,0,0);
        var save=new Button{Content="保存备注",IsDefault=true};var cancel=new Button{Content="取消",IsCancel=true};
        var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
        actions.Children.Add(save);actions.Children.Add(cancel);
        var root=new DockPanel{Margin=new Thickness(20)};DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);root.Children.Add(box);
        var dialog=ManagementDialog("备注",460,320,root,420,280);
        cancel.Click+=(_,_)=>dialog.Close();
        // A refused save keeps the dialog and its text open, with the reason in the status line.
        save.Click+=async(_,_)=>{save.IsEnabled=false;try{if(await SaveNote(item,box.Text,status)){dialog.Close();SetStatus(status.Text,false);}}finally{save.IsEnabled=true;}};
        // Focuses the box with the caret at the end of any existing note.
        dialog.Loaded+=(_,_)=>{box.Focus();box.CaretIndex=box.Text.Length;};
        RenderFeatureDialog(dialog);
        dialog.ShowDialog();
    }
}
