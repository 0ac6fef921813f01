/*
 * Drives the snippet library through its real windows as a scripted probe. It seeds the history
 * with one plain clip and five saved snippets, opens the manager from its header button, and then
 * filters, previews, creates, edits, enqueues, deletes and reopens snippets while measuring
 * window, row and control sizes. Controls are found by automation name, and clicks are raised as
 * routed Click events followed by short delays so that handlers and layout can settle. Screenshots
 * and a text report go beside previewPath. The steps share the manager, the editor and the plain
 * clip, so their order matters.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelvoFen
{
public partial class MainWindow
{
    /// <summary>
    /// Every step touches WPF elements, so the method runs on the UI thread. Each await only yields
    /// so that queued dispatcher work such as layout, bindings and dialogs can run before the next
    /// assertion.
    /// </summary>
    async Task RunSnippetProbe()
    {
        var checks = new List<string>();
        // The whole report is rewritten after every check, so a thrown failure still leaves every
        // earlier PASS line plus the FAIL line. The report path is previewPath with its extension
        // changed to txt.
        Action<bool,string> check=(ok,name)=>{checks.Add((ok?"PASS ":"FAIL ")+name);File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);if(!ok)throw new InvalidOperationException(name);};
        // Single throws when no button or more than one button carries the name, so a missing or
        // duplicated automation name ends the run with an exception instead of a FAIL line.
        var button=new Func<Window,string,System.Windows.Controls.Button>((w,name)=>VisualElements(w).OfType<System.Windows.Controls.Button>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)==name));
        var input=new Func<Window,string,System.Windows.Controls.TextBox>((w,name)=>VisualElements(w).OfType<System.Windows.Controls.TextBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)==name));
        var select=new Func<Window,string,System.Windows.Controls.ComboBox>((w,name)=>VisualElements(w).OfType<System.Windows.Controls.ComboBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)==name));
        // Raising ClickEvent runs the button's handlers directly. The 90 ms wait gives async
        // handlers and the resulting layout pass time to finish before the caller inspects state.
        var click=new Func<System.Windows.Controls.Button,Task>(async b=>{b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));await Task.Delay(90);});
        // The history is emptied so it holds exactly one ordinary clip. Its encoded bytes are
        // captured next, so the later save-from-history step can prove this record was not
        // altered.
        history.Items.Clear();var source=new Clip{Text="export async function fetchProject(id) {\n  const response = await fetch(`/api/projects/${id}`);\n  return response.json();\n}",Source="Visual Studio Code"};history.Items.Add(source);
        var before=Codec.Encode(source);
        // The seed data holds five snippets in three projects: Qu has the TypeScript and C# ones,
        // 接口调试 has SQL and JSON, and 数据处理 has Python. The manager's project list is therefore
        // expected to show four entries, one of them with a null Value.
        var ts=await SaveCodeSnippet(null,source,"请求项目详情","Qu","TypeScript",source.Text);
        var cs=await SaveCodeSnippet(null,null,"读取本地配置","Qu","C#","using System.Text.Json;\n\npublic static T ReadConfig<T>(string path)\n{\n    var json = File.ReadAllText(path);\n    return JsonSerializer.Deserialize<T>(json);\n}");
        await SaveCodeSnippet(null,null,"分页查询项目","接口调试","SQL","SELECT id, name, updated_at\nFROM projects\nWHERE archived = false\nORDER BY updated_at DESC\nLIMIT 20 OFFSET 0;");
        await SaveCodeSnippet(null,null,"清理 CSV 空行","数据处理","Python","import csv\n\ndef read_rows(path):\n    with open(path, encoding='utf-8') as file:\n        return [row for row in csv.reader(file) if any(row)]");
        await SaveCodeSnippet(null,null,"常用请求头","接口调试","JSON","{\n  \"Accept\": \"application/json\",\n  \"Content-Type\": \"application/json\"\n}");
        // Puts the main window into the 程序员 scene with no filters and tools hidden, then selects
        // the plain clip. The later "从选中内容保存片段" step expects this clip as its source.
        scene="程序员";filter="全部";sourceFilter=timeFilter=null;preferences.ShowTools=false;ApplyQuickPanel();Refresh();HistoryList.SelectedItem=source;await Task.Delay(100);UpdateLayout();
        await click(button(this,"打开代码片段库"));
        check(snippetManager!=null&&snippetManager.IsVisible,"Programming mode opens the actual snippet manager from its permanent header entry");
        var manager=snippetManager;
        var projects=VisualElements(manager).OfType<System.Windows.Controls.ListBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)=="代码片段项目");
        var snippets=VisualElements(manager).OfType<System.Windows.Controls.ListBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)=="代码片段列表");
        var query=input(manager,"搜索代码片段");var language=select(manager,"按语言筛选片段");
        check(manager.Width==1000&&manager.Height==600,"Compact library opens at 1000 by 600 DIP without changing text size");
        // The plain clip must not appear in the manager, which lists saved snippets only.
        check(snippets.Items.Count==5&&projects.Items.Count==4&&!snippets.Items.Contains(source),"Manager shows only saved snippets grouped under three real projects");
        // Selecting Qu leaves the TypeScript and C# snippets, giving a count of 2. Adding the
        // TypeScript language filter then narrows this to the single ts record.
        projects.SelectedItem=projects.Items.Cast<FavoriteGroupOption>().Single(x=>x.Value=="Qu");await Task.Delay(50);
        check(snippets.Items.Count==2,"Project selection filters the actual snippet list");
        language.SelectedItem="TypeScript";
        check(snippets.Items.Count==1&&snippets.Items[0]==ts,"Language filter combines with the project filter");
        // No delay separates the text assignment from the count check, so the list must refilter
        // as soon as the text changes. The string "response.json" occurs only in the TypeScript
        // snippet's code, not in any title.
        query.Text="response.json";
        check(snippets.Items.Count==1,"Code content participates in manager search");
        query.Text="不存在的片段";
        check(snippets.Items.Count==0&&!button(manager,"复制代码片段").IsEnabled,"No-result state disables output actions");
        // Both filters are reset before the C# snippet is chosen, because the TypeScript language
        // filter would otherwise hide it.
        query.Clear();language.SelectedItem="全部语言";
        projects.SelectedItem=projects.Items.Cast<FavoriteGroupOption>().Single(x=>x.Value==null);
        snippets.SelectedItem=cs;await Task.Delay(70);manager.UpdateLayout();
        var preview=VisualElements(manager).OfType<CodePreviewView>().Single();
        check(preview.CodeLanguage=="C#"&&preview.Original==cs.Text,"Snippet preview honors the saved language tag and complete source text");
        check(VisualElements(snippets).OfType<TextBlock>().Any(x=>x.Text==cs.Alias),"Actual snippet list renders the saved title text");
        // ContainerFromItem returns null for a row that has not been generated, so the cast and
        // the ActualHeight reads depend on the selected C# row being realized.
        var snippetItem=(System.Windows.Controls.ListBoxItem)snippets.ItemContainerGenerator.ContainerFromItem(cs);
        var projectItem=(System.Windows.Controls.ListBoxItem)projects.ItemContainerGenerator.ContainerFromItem(projects.SelectedItem);
        check(snippetItem.ActualHeight<=54&&projectItem.ActualHeight<=36&&VisualElements(snippetItem).OfType<TextBlock>().Any(x=>x.Text==cs.Alias&&x.FontSize==14),
            "Compact rows retain 14 DIP titles with at most 54 DIP snippet rows and 36 DIP project rows");
        // For each of the four action buttons, the check requires a 30 by 30 size, a top edge
        // above the preview's top edge in manager coordinates, and a non-null tooltip.
        check(new[]{"复制代码片段","代码片段加入队列","编辑代码片段","删除代码片段"}.All(name=>
        {
            var item=button(manager,name);
            return item.ActualWidth==30&&item.ActualHeight==30&&
                item.TranslatePoint(new Point(0,0),manager).Y<preview.TranslatePoint(new Point(0,0),manager).Y&&
                item.ToolTip!=null;
        }),"Four accessible 30 DIP action icons stay above the preview with tooltips");
        CaptureSnippet(manager,Path.ChangeExtension(previewPath,"manager.png"));
        await click(button(manager,"新建代码片段"));
        // SnippetProbeEditor holds the open editor window. The later checks expect it to be null
        // once that editor closes.
        var editor=SnippetProbeEditor;
        check(editor!=null&&editor.IsVisible,"New snippet opens the actual metadata and code editor");
        editor.UpdateLayout();
        // A control fits when its bounds, mapped into the content's coordinates, have a positive
        // size and lie inside the content's ActualWidth and ActualHeight with half a DIP of
        // tolerance. For example, in content 800 wide, a right edge at 800.4 passes and one at
        // 800.6 fails.
        Func<Window,bool> editorFits=w=>
            VisualElements((FrameworkElement)w.Content).OfType<System.Windows.Controls.Control>()
            .Where(x=>x.IsVisible&&(x is System.Windows.Controls.TextBox||x is System.Windows.Controls.ComboBox||x is System.Windows.Controls.Button)).All(x=>
            {var rect=x.TransformToAncestor((FrameworkElement)w.Content).TransformBounds(new Rect(x.RenderSize));return rect.Width>0&&rect.Height>0&&rect.Left>=-.5&&rect.Right<=((FrameworkElement)w.Content).ActualWidth+.5&&rect.Top>=-.5&&rect.Bottom<=((FrameworkElement)w.Content).ActualHeight+.5;});
        check(editor.Width==820&&editor.Height==640&&editorFits(editor),
            "New editor opens in the unified 820 by 640 DIP layout with all fields and actions visible");
        check(new[]{input(editor,"片段标题"),input(editor,"片段项目")}.All(x=>x.FontSize==13&&x.ActualHeight==32)&&
            new[]{select(editor,"片段语言"),select(editor,"选择已有片段项目")}.All(x=>x.FontSize==13&&x.ActualHeight==32)&&
            input(editor,"片段代码").FontSize==14&&TextBlock.GetLineHeight(input(editor,"片段代码"))==21,
            "Editor fields share 13 DIP text and 32 DIP controls while code retains 14 DIP text and 21 DIP line height");
        CaptureSnippet(editor,Path.ChangeExtension(previewPath,"new-empty.png"));
        // The history count taken here proves that saving with an empty title adds nothing. The
        // editor must stay open and show a message containing "标题需为".
        var count=history.Items.Count;
        await click(button(editor,"保存代码片段"));
        check(SnippetProbeEditor==editor&&history.Items.Count==count&&VisualElements(editor).OfType<TextBlock>().Any(x=>x.Text.Contains("标题需为")),"Empty title is rejected without changing existing records");
        CaptureSnippet(editor,Path.ChangeExtension(previewPath,"validation.png"));
        check(editorFits(editor),"Validation text leaves fields code area and save actions within the compact editor");
        // The existing-project picker copies its choice into the project text box and then clears
        // its own selection back to null.
        select(editor,"选择已有片段项目").SelectedItem="接口调试";
        check(input(editor,"片段项目").Text=="接口调试"&&select(editor,"选择已有片段项目").SelectedItem==null,
            "Compact existing-project picker fills the project field and returns to its arrow-only state");
        input(editor,"片段标题").Text="节流函数";input(editor,"片段项目").Text="Qu";select(editor,"片段语言").SelectedItem="JavaScript";
        input(editor,"片段代码").Text="export function throttle(fn, interval = 200) {\n  let last = 0;\n  return (...args) => {\n    const now = Date.now();\n    if (now - last >= interval) {\n      last = now;\n      fn(...args);\n    }\n  };\n}";
        CaptureSnippet(editor,Path.ChangeExtension(previewPath,"editor.png"));
        await click(button(editor,"保存代码片段"));
        // Single also proves that the save created exactly one snippet with this title.
        var added=history.Items.Single(x=>x.IsCodeSnippet&&x.Alias=="节流函数");
        check(SnippetProbeEditor==editor&&added.FavoriteGroup=="Qu"&&added.SnippetLanguage=="JavaScript"&&snippets.SelectedItem==added,
            "Saving a new snippet applies title project and language and keeps the editor open");
        editor.Close();await Task.Delay(90);
        check(SnippetProbeEditor==null&&snippets.SelectedItem==added,"Closing the saved editor leaves the new snippet selected in the manager");
        // Edit acts on the snippet still selected in the manager, which is the one just added.
        await click(button(manager,"编辑代码片段"));
        editor=SnippetProbeEditor;
        check(input(editor,"片段代码").Text==added.Text&&select(editor,"片段语言").SelectedItem as string=="JavaScript","Editing reopens exact code and its saved language");
        CaptureSnippet(editor,Path.ChangeExtension(previewPath,"edit.png"));
        check(editor.Width==820&&editor.Height==640&&editorFits(editor),"Editing an existing snippet shares the unified compact layout and complete metadata");
        // The editor is shrunk to its minimum size, which the next check expects to be 620 by 460.
        // It then receives an 80-character title, a 32-character project and 100 code lines; for
        // example, "const row1 = '" plus 180 x characters and "';" gives 196 characters, and
        // row100 gives 198.
        editor.Width=editor.MinWidth;editor.Height=editor.MinHeight;
        input(editor,"片段标题").Text=new string('长',80);input(editor,"片段项目").Text=new string('项',32);
        select(editor,"片段语言").SelectedItem="HTML / XML";
        var longCode=input(editor,"片段代码");var original=longCode.Text;
        var longCodeText=string.Join("\n",Enumerable.Range(1,100).Select(n=>"const row"+n+" = '"+new string('x',180)+"';"));
        longCode.Text=longCodeText;longCode.ScrollToEnd();editor.UpdateLayout();
        check(editor.Width==620&&editor.Height==460&&editorFits(editor)&&longCode.ActualHeight>=140&&longCode.Text==longCodeText,
            "Minimum 620 by 460 DIP editor keeps long metadata complete and long code scrollable with save actions visible");
        CaptureSnippet(editor,Path.ChangeExtension(previewPath,"editor-minimum.png"));
        // The original code, language and size are restored before saving, so the save persists
        // only the new title, project and TypeScript language, never the long draft.
        longCode.Text=original;select(editor,"片段语言").SelectedItem="JavaScript";editor.Width=820;editor.Height=640;
        input(editor,"片段标题").Text="节流函数 · 通用";input(editor,"片段项目").Text="公共工具";
        select(editor,"片段语言").SelectedItem="TypeScript";
        await click(button(editor,"保存代码片段"));
        // The record is looked up by the old Id, so finding it proves the edit kept its identity
        // while it moved to 公共工具.
        var moved=history.Items.Single(x=>x.Id==added.Id);
        check(SnippetProbeEditor==editor&&moved.Alias=="节流函数 · 通用"&&moved.FavoriteGroup=="公共工具"&&
            moved.SnippetLanguage=="TypeScript"&&snippets.SelectedItem==moved,
            "Editing moves the same snippet between projects while retaining its identity and keeps the editor open");
        editor.Close();await Task.Delay(90);
        check(SnippetProbeEditor==null&&snippets.SelectedItem==moved,"Closing the saved edit leaves the moved snippet selected in the manager");
        await click(button(manager,"代码片段加入队列"));
        // The last queued item must carry both the snippet's exact text and its Id.
        check(queue.Items.Last().Text==moved.Text&&queue.Items.Last().Id==moved.Id,"Snippet enqueue reuses exact saved code and source identity");
        var retained=history.Items.Count;
        // The callback is queued before the delete click, so it can answer the confirmation window
        // even if the click blocks while that window is shown. After 90 ms it finds the window
        // among the manager's owned windows by title and presses the keep button.
        Dispatcher.BeginInvoke(new Action(async()=>{
            await Task.Delay(90);
            var dialog=manager.OwnedWindows.Cast<Window>().Single(x=>x.Title=="删除代码片段");
            button(dialog,"保留代码片段").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }));
        button(manager,"删除代码片段").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(60);
        check(history.Items.Count==retained&&history.Items.Contains(moved),"Cancelling snippet deletion preserves the stored record");
        Dispatcher.BeginInvoke(new Action(async()=>{
            await Task.Delay(90);var dialog=manager.OwnedWindows.Cast<Window>().Single(x=>x.Title=="删除代码片段");
            button(dialog,"确认删除代码片段").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }));
        button(manager,"删除代码片段").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(90);
        // Confirmed deletion must remove the snippet from both the history and the queue, while
        // the plain source clip stays.
        check(!history.Items.Any(x=>x.Id==moved.Id)&&!queue.Items.Any(x=>x.Id==moved.Id)&&history.Items.Contains(source),
            "Confirmed deletion removes only the snippet and its queued copies");
        await click(button(manager,"从选中内容保存片段"));
        editor=SnippetProbeEditor;
        check(input(editor,"片段代码").Text==source.Text,"Saving from clipboard history starts with the original code unchanged");
        input(editor,"片段标题").Text="从历史保存";input(editor,"片段项目").Text="Qu";select(editor,"片段语言").SelectedItem="TypeScript";
        await click(button(editor,"保存代码片段"));
        // The source's freshly encoded bytes must match the bytes captured at the start, and the
        // new snippet must have an Id different from the source's.
        check(SnippetProbeEditor==editor&&Codec.Encode(source).SequenceEqual(before)&&history.Items.Any(x=>x.IsCodeSnippet&&x.Alias=="从历史保存"&&x.Id!=source.Id),
            "Saving from history creates a separate record without changing source bytes and keeps the editor open");
        editor.Close();await Task.Delay(90);check(SnippetProbeEditor==null,"Closing the saved history snippet editor succeeds");
        // The manager is reopened by calling its handler with null arguments. The manager variable
        // is rebound because the closed window is no longer the one being shown.
        manager.Close();OpenSnippetManager(null,null);await Task.Delay(100);manager=snippetManager;
        check(VisualElements(manager).OfType<System.Windows.Controls.ListBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)=="代码片段列表")
            .Items.Cast<Clip>().Any(x=>x.Alias=="从历史保存"),"Closing and reopening the manager restores saved snippets and project state");
        manager.Width=manager.MinWidth;manager.Height=manager.MinHeight;manager.UpdateLayout();await Task.Delay(60);
        var client=(FrameworkElement)manager.Content;
        // Unlike editorFits, this test covers visible buttons only and does not require a positive
        // size.
        Func<bool> inside=()=>VisualElements(manager).OfType<System.Windows.Controls.Button>().Where(x=>x.IsVisible).All(x=>
        {var rect=x.TransformToAncestor(client).TransformBounds(new Rect(x.RenderSize));return rect.Left>=-.5&&rect.Right<=client.ActualWidth+.5&&rect.Top>=-.5&&rect.Bottom<=client.ActualHeight+.5;});
        check(inside(),"Manager buttons remain within the minimum 860 by 500 DIP window");
        CaptureSnippet(manager,Path.ChangeExtension(previewPath,"minimum.png"));
        // The long snippet has an 80-character title, a 32-character project and 120 section lines
        // of more than 190 characters each, to stress the list row, the preview and scrolling.
        var longSnippet=await SaveCodeSnippet(null,null,new string('长',80),new string('项',32),"HTML / XML",
            string.Join("\n",Enumerable.Range(1,120).Select(n=>"<section data-row=\""+n+"\">"+new string('x',160)+"</section>")));
        await Task.Delay(70);manager.UpdateLayout();
        preview=VisualElements(manager).OfType<CodePreviewView>().Single();
        // Before wrapping, the preview's horizontal scroll bar is Auto. The wrap button must
        // switch it to Disabled while the preview text stays identical.
        check(inside()&&preview.Original==longSnippet.Text&&preview.Body.HorizontalScrollBarVisibility==System.Windows.Controls.ScrollBarVisibility.Auto,
            "Long titles projects and 120 long code lines retain full content and keep every action within the minimum window");
        await click(button(manager,"代码预览折行"));
        check(VisualElements(manager).OfType<CodePreviewView>().Single().Original==longSnippet.Text&&
            VisualElements(manager).OfType<CodePreviewView>().Single().Body.HorizontalScrollBarVisibility==System.Windows.Controls.ScrollBarVisibility.Disabled,
            "Actual wrap action preserves all code while switching the compact preview to wrapped reading");
        CaptureSnippet(manager,Path.ChangeExtension(previewPath,"long.png"));
        // The extra wait gives the list time to bring the newly saved snippet into view. Rows with
        // zero height are skipped, and if none is found Rect.Empty has a width of negative
        // infinity, so the width test fails instead of throwing.
        await Task.Delay(100);manager.UpdateLayout();
        var longList=VisualElements(manager).OfType<System.Windows.Controls.ListBox>().Single(x=>System.Windows.Automation.AutomationProperties.GetName(x)=="代码片段列表");
        var longItem=VisualElements(longList).OfType<System.Windows.Controls.ListBoxItem>().FirstOrDefault(x=>x.Content==longSnippet&&x.ActualHeight>0);
        var longRect=longItem==null?Rect.Empty:longItem.TransformToAncestor(longList).TransformBounds(new Rect(longItem.RenderSize));
        check(longRect.Width>100&&longRect.Height>40&&longRect.Top>=-.5&&longRect.Bottom<=longList.ActualHeight+.5,
            "Newly saved snippet scrolls into view in the compact list");
        CaptureSnippet(manager,Path.ChangeExtension(previewPath,"long.png"));
        // A search with no match must leave every button inside the window while disabling copy
        // and edit.
        input(manager,"搜索代码片段").Text="无匹配布局验证";manager.UpdateLayout();
        check(inside()&&!button(manager,"复制代码片段").IsEnabled&&!button(manager,"编辑代码片段").IsEnabled,"Compact no-result layout keeps controls visible and disables actions");
        CaptureSnippet(manager,Path.ChangeExtension(previewPath,"empty.png"));
        // The long snippet is deleted and the manager closed before the toolbar checks.
        await DeleteCodeSnippet(longSnippet);
        manager.Close();
        // The sidebar is given exactly three actions so that the snippets entry exists in
        // sidebarButtons for the checks below.
        await SaveSidebarActions(new[]{"paste","snippets","pause"});
        UpdateSidebarTools();check(sidebarButtons["snippets"].IsEnabled,"Snippet library participates in the existing customizable toolbar");
        await click(sidebarButtons["snippets"]);check(snippetManager!=null,"Custom toolbar entry opens the same snippet library");snippetManager.Close();
        // The clip is marked Temporary so the probe can check that a snippet saved from it
        // inherits the flag and is removed by ClearTemporary.
        var temporary=new Clip{Text="const temporaryValue = 1;",Source="VS Code",Temporary=true};history.Items.Add(temporary);
        var temporarySnippet=await SaveCodeSnippet(null,temporary,"临时片段","临时测试","JavaScript",temporary.Text);
        check(temporarySnippet.Temporary,"Saving temporary source content keeps the snippet temporary");
        history.ClearTemporary();
        check(!history.Items.Contains(temporarySnippet),"Clearing temporary history also clears temporary snippets");
        // With no history item selected, the toolbar entry must still be enabled.
        HistoryList.SelectedItems.Clear();UpdateSidebarTools();
        check(sidebarButtons["snippets"].IsEnabled,"Library toolbar entry remains available without a selected history item");
        int beforeCancel=history.Items.Count;
        // The editor opens empty when all arguments are null. The discard prompt is found among
        // all application windows, by visibility and title, and answered from a callback queued
        // before the cancel click.
        OpenSnippetEditor(null,null,null);await Task.Delay(90);editor=SnippetProbeEditor;
        input(editor,"片段标题").Text="取消的草稿";input(editor,"片段代码").Text="const discard = true;";
        Dispatcher.BeginInvoke(new Action(()=>{
            var confirm=Application.Current.Windows.Cast<Window>().Single(x=>x.IsVisible&&x.Title=="未保存的编辑内容");
            button(confirm,"放弃更改").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }));
        await click(button(editor,"取消编辑代码片段"));
        check(SnippetProbeEditor==null&&history.Items.Count==beforeCancel,"Explicitly discarding from the close prompt closes the draft without saving a record");
        // The final report is written once more and the status bar text is restored to its
        // recording state.
        File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);SetStatus("记录中 · 本地加密保存",false);
    }
}
}
