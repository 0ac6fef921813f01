/*
 * Drives the main window through a scripted self-test of the programmer scene: search toggles, the
 * inline and pinned syntax preview, copy and delete isolation, the sidebar developer tools, the
 * diff window, sidebar customization and the compact layout. Each assertion goes through one
 * shared check delegate that appends a PASS or FAIL line, rewrites the text log next to
 * previewPath and throws on the first failure. Screenshots are taken along the way from the main
 * window and from owned dialogs. The rest of the file builds and restyles the developer search row
 * and registers editor windows whose unsaved drafts can block closing.
 */
using Markdig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each step mutates shared window state such as history, filters, scene, flags and size,
        /// so the steps must run in this order; later checks depend on the selection and records
        /// left by earlier ones.
        /// </summary>
        async Task RunDeveloperModeProbe()
        {
            var checks = new List<string>();
            Action<bool,string> check = delegate(bool ok,string name)
            {
                checks.Add((ok ? "PASS " : "FAIL ")+name);
                // The whole log is rewritten after every check, so a crash or a thrown failure
                // still leaves every result recorded up to that point.
                File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);
                // Throwing stops the probe at the first failed expectation instead of running
                // later steps on broken state.
                if(!ok)throw new InvalidOperationException(name);
            };
            Clip code=new Clip{Text="// Fetch the current project\nexport async function loadProject(id) {\n  const response = await fetch(`/api/projects/${id}`);\n  if (!response.ok) {\n    throw new Error(\"Project unavailable\");\n  }\n\n  const project = await response.json();\n  return { ...project, updated: true, count: 42 };\n}",Source="Visual Studio Code",Alias="读取项目接口"};
            Clip lower=new Clip{Text="const foo = 42;",Source="Visual Studio Code"};
            Clip upper=new Clip{Text="const Foo = 7;",Source="Terminal"};
            Clip json=new Clip{Text="{\"project\":\"Clipboard\",\"enabled\":true,\"items\":[1,2,3]}",Source="Postman"};
            Clip sql=new Clip{Text="SELECT id, name\nFROM projects\nWHERE archived = false\nORDER BY updated_at DESC;",Source="DataGrip"};
            Clip path=new Clip{Text="D:\\Projects\\Clipboard\\src\\App.cs",Source="Explorer"};
            // Resets every filter, the fuzzy-fallback preference and the window size, so the
            // result counts asserted below depend only on these six clips.
            history.Items.Clear();history.Items.AddRange(new[]{code,json,sql,lower,upper,path});filter="全部";sourceFilter=timeFilter=null;favoriteGroupFilter=null;scene="程序员";preferences.ShowTools=false;preferences.FuzzyFallback=true;wrapCode=false;Width=500;Height=780;ApplyQuickPanel();Refresh();
            await Task.Delay(120);UpdateLayout();SetStatus("记录中 · 本地加密保存",false);
            check(DeveloperSearchHost.IsVisible && developerSearchButtons.Count==3 && developerSearchFlags==DeveloperSearchFlags.None,"Programming mode exposes three search controls with ordinary search selected");
            // "Foo" matches both "const foo = 42;" and "const Foo = 7;" when case is ignored, and
            // no other fixture contains it, so exactly 2 items are expected.
            SearchBox.Text="Foo";check(HistoryList.Items.Count==2,"Ordinary search preserves case-insensitive matching");
            // Raising ClickEvent runs the same handler as a user click, so the flag toggle,
            // Refresh and refocus all happen.
            developerSearchButtons[DeveloperSearchFlags.MatchCase].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check(HistoryList.Items.Count==1 && HistoryList.Items[0]==upper,"Case toggle immediately narrows the actual result list");
            developerSearchButtons[DeveloperSearchFlags.RegularExpression].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            SearchBox.Text=@"^const\s+Foo";check(HistoryList.Items.Count==1 && HistoryList.Items[0]==upper,"Regex toggle searches the expression in the actual result list");
            // "[" is an unterminated character class, so constructing the regex fails; the pause
            // gives the list and empty state time to update before they are inspected.
            SearchBox.Text="[";await Task.Delay(220);
            // viewportKeys being empty confirms that numeric shortcuts cannot target rows that are
            // no longer shown.
            check(HistoryList.Items.Count==0 && developerSearchError!=null && EmptyState.IsVisible && viewportKeys.Length==0,"Invalid regex exposes a recoverable empty state and clears numeric output mappings");
            CaptureDeveloper(Path.ChangeExtension(previewPath,"search-error.png"));
            // Match case and regex are both on, so "^CONST" matches nothing; approximateResults
            // must stay false even though FuzzyFallback was enabled at setup.
            SearchBox.Text="^CONST";check(HistoryList.Items.Count==0 && !approximateResults,"Strict developer search cannot silently fall back to fuzzy matches");
            // Turning match case off while regex stays on lets \bfoo\b hit "foo" and "Foo" again,
            // giving 2 results.
            developerSearchButtons[DeveloperSearchFlags.MatchCase].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));SearchBox.Text=@"\bfoo\b";check(HistoryList.Items.Count==2,"Changing case sensitivity preserves regex behavior");
            // Two clicks switch regex off and whole word on, leaving whole word as the only active
            // flag.
            developerSearchButtons[DeveloperSearchFlags.RegularExpression].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));developerSearchButtons[DeveloperSearchFlags.WholeWord].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            SearchBox.Text="foo";check(HistoryList.Items.Count==2,"Whole-word toggle matches identifiers in the actual list");
            // Only the scene changes here; developerSearchFlags still holds WholeWord, but
            // ActiveDeveloperSearchFlags reports None outside the programmer scene.
            scene="日常办公";Refresh();check(ActiveDeveloperSearchFlags==DeveloperSearchFlags.None && !DeveloperSearchHost.IsVisible,"Office mode keeps its existing ordinary search and hides developer controls");
            scene="程序员";developerSearchFlags=DeveloperSearchFlags.None;SearchBox.Clear();Refresh();
            // Preview_Click acts on the selected item, so the selection must be set first.
            HistoryList.SelectedItem=code;Preview_Click(null,null);HistoryList.ScrollIntoView(code);
            await Task.Delay(180);UpdateLayout();
            var view=code.InlinePreview as CodePreviewView;
            // The code fixture has nine "\n" separators, giving 10 source lines for the caption to
            // report.
            check(view!=null && view.CodeLanguage=="JavaScript" && view.Caption.Text.Contains("10 行") && view.Original==code.Text,"Inline code preview identifies the language and source line count");
            // CRLF is normalized and trailing newlines trimmed because the FlowDocument text range
            // adds its own line endings after paragraphs.
            var code_text=new TextRange(view.Body.Document.ContentStart,view.Body.Document.ContentEnd).Text.Replace("\r\n","\n").TrimEnd('\n');
            check(code_text==code.Text.TrimEnd('\n'),"Selectable syntax preview excludes all gutter line numbers");
            check(IsPreviewTextFocus(view.Body),"Read-only syntax selection is isolated from delete paste and numeric list shortcuts");
            view.Body.SelectAll();
            // SettingData is raised by hand for each format to learn which formats the view's
            // handler cancels, without touching the clipboard.
            var rich_copy=new DataObjectSettingDataEventArgs(new DataObject(),DataFormats.Rtf){RoutedEvent=DataObject.SettingDataEvent};
            view.Body.RaiseEvent(rich_copy);
            var text_copy=new DataObjectSettingDataEventArgs(new DataObject(),DataFormats.UnicodeText){RoutedEvent=DataObject.SettingDataEvent};
            view.Body.RaiseEvent(text_copy);
            check(rich_copy.CommandCancelled && !text_copy.CommandCancelled,"Syntax copying permits plain text and excludes rich formatting");
            bool copied=false;DataObjectCopyingEventHandler copying=delegate(object s,DataObjectCopyingEventArgs e)
            {
                copied=true;
                check(!e.DataObject.GetDataPresent(DataFormats.Rtf) && ((string)e.DataObject.GetData(DataFormats.UnicodeText)).Replace("\r\n","\n").TrimEnd('\n')==code.Text.TrimEnd('\n'),"Actual WPF copy command prepares only the selected plain text without gutter numbers");
                // Cancelling the command stops WPF from putting the prepared data on the system
                // clipboard.
                e.CancelCommand();
            };
            DataObject.AddCopyingHandler(view.Body,copying);view.Body.Copy();DataObject.RemoveCopyingHandler(view.Body,copying);
            check(copied,"WPF copy is observed and cancelled before writing to the system clipboard");
            view.Body.Selection.Select(view.Body.Document.ContentStart,view.Body.Document.ContentStart);view.Body.Focus();
            // The key event is built against the preview's presentation source and fed straight to
            // Window_KeyDown, simulating Delete pressed while the syntax body has focus.
            var delete=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(view.Body),0,Key.Delete){RoutedEvent=Keyboard.PreviewKeyDownEvent};
            Window_KeyDown(this,delete);await Task.Delay(40);
            // Six is the fixture count set at the start, so no record was removed.
            check(history.Items.Contains(code) && history.Items.Count==6,"Delete inside the real syntax control cannot remove a history record");
            SearchBox.Focus();
            // More than two distinct Run foregrounds means at least three token colors were
            // applied.
            check(view.Body.Document.Blocks.Cast<Paragraph>().SelectMany(x=>x.Inlines.OfType<Run>()).Select(x=>x.Foreground).Distinct().Count()>2,"Real code preview renders multiple syntax roles with theme brushes");
            // Puts jsonformat and textdiff on the sidebar, which the sidebarButtons lookups below
            // require.
            await SaveSidebarActions(new[]{"paste","jsonformat","base64decode","textdiff","pause"});
            UpdateLayout();CaptureDeveloper(Path.ChangeExtension(previewPath,"inline.png"));
            CodeWrap_Click(null,null);await Task.Delay(100);
            check(((CodePreviewView)code.InlinePreview).Body.HorizontalScrollBarVisibility==ScrollBarVisibility.Disabled,"Existing wrap action rebuilds the syntax preview in wrapped mode");
            PinPreview_Click(null,null);await Task.Delay(120);UpdateLayout();
            check(CodeDetailHost.Child is CodePreviewView && CodeDetailHost.IsVisible && !DetailText.IsVisible,"Pinned detail pane uses the same syntax preview");
            CaptureDeveloper(Path.ChangeExtension(previewPath,"detail.png"));ClosePreview_Click(null,null);
            // 5001 copies joined by "\n" give 5001 lines with no trailing newline, which the
            // caption must report exactly.
            Width=500;Clip largeCode=new Clip{Text=string.Join("\n",Enumerable.Repeat("const value = 42;",5001)),Source="Large code fixture"};
            history.Items.Insert(0,largeCode);Refresh();HistoryList.SelectedItem=largeCode;Preview_Click(null,null);HistoryList.ScrollIntoView(largeCode);
            await Task.Delay(100);UpdateLayout();
            var large=largeCode.InlinePreview as CodePreviewView;
            // LargeBody being set means the view used a single plain text body; its Text must
            // equal the full fixture with nothing truncated.
            check(large!=null && large.LargeBody!=null && large.LargeBody.Text==largeCode.Text && large.Caption.Text.Contains("5001 行"),"Large code uses complete plain text with line numbers instead of building thousands of syntax paragraphs");
            large.LargeBody.ScrollToEnd();await Task.Delay(60);UpdateLayout();
            CaptureDeveloper(Path.ChangeExtension(previewPath,"large.png"));ClosePreview_Click(null,null);history.Items.Remove(largeCode);Refresh();
            // With one record selected the diff button must be disabled, since diff compares two
            // records.
            HistoryList.SelectedItem=json;UpdateSidebarTools();
            check(sidebarButtons["jsonformat"].IsEnabled && !sidebarButtons["textdiff"].IsEnabled,"Developer toolbar enables text conversion and requires two records for diff");
            // Encoded snapshots of the six records, compared later position by position to show
            // that no tool or preview changed them.
            var originals=history.Items.Select(Codec.Encode<Clip>).ToArray();
            var tools=new[]{"jsonformat","jsoncompact","urlencode","urldecode","base64encode","base64decode","pathforward","pathbackward"};
            var samples=new[]{json.Text,json.Text,"a b+中","a%20b%2B%E4%B8%AD",code.Text,"5L2g5aW9",path.Text,"D:/Projects/Clipboard/src/App.cs"};
            var operations=new[]{"json","jsoncompact","urlencode","urldecode","base64encode","base64decode","forward","backward"};
            for(int i=0;i<tools.Length;i++)
            {
                var fixture=new Clip{Text=samples[i],Source="Developer fixture"};history.Items.Insert(0,fixture);Refresh();HistoryList.SelectedItem=fixture;UpdateSidebarTools();
                // The for variable i is shared across iterations, so the delayed delegate needs
                // its own copy of the current index.
                int index=i;
                // The delegate is queued before the tool runs, so it can inspect the editor window
                // once it has opened, even if opening that window blocks this method.
                Dispatcher.BeginInvoke((Action)(async delegate()
                {
                    // Single throws unless exactly one owned window is visible, so an earlier
                    // dialog left open would fail this step.
                    await Task.Delay(90);var editor_window=OwnedWindows.Cast<Window>().Single(x=>x.IsVisible);
                    var draft=VisualElements(editor_window).OfType<TextBox>().Single(x=>x.Name=="EditorText");
                    string expected=DeveloperTools.Apply(samples[index],operations[index]);
                    check(draft.Text==expected,"Actual toolbar action opens the transformed draft: "+tools[index]);
                    // Undo is checked only when the operation changed the text; otherwise there is
                    // nothing to undo.
                    if(expected!=samples[index])
                    {
                        check(draft.CanUndo,"Transformed draft has an undo step: "+tools[index]);draft.Undo();check(draft.Text==samples[index],"Undo restores exact original content: "+tools[index]);draft.Redo();
                    }
                    if(index==0)CaptureDeveloperWindow(editor_window,Path.ChangeExtension(previewPath,"json-editor.png"));
                    AcceptEditorOutput(editor_window);editor_window.Close();
                }));
                ExecuteSidebarTool(tools[i]);
                // Removing the fixture restores the six original records, keeping the positions
                // used for the byte comparison.
                await Task.Delay(220);history.Items.Remove(fixture);Refresh();
            }
            // "%%" is not valid Base64, so decoding must fail and leave the draft untouched.
            var invalid=new Clip{Text="%%",Source="Developer fixture"};history.Items.Insert(0,invalid);Refresh();HistoryList.SelectedItem=invalid;
            Dispatcher.BeginInvoke((Action)(async delegate()
            {
                await Task.Delay(90);var error_window=OwnedWindows.Cast<Window>().Single(x=>x.IsVisible);
                var draft=VisualElements(error_window).OfType<TextBox>().Single(x=>x.Name=="EditorText");
                // CanUndo being false shows that no transformed text was ever written into the
                // draft.
                check(draft.Text=="%%" && !draft.CanUndo && VisualElements(error_window).OfType<TextBlock>().Any(x=>x.Text.Contains("不是有效的 Base64")),"Invalid Base64 keeps the original draft and explains the failure");
                AcceptEditorOutput(error_window);error_window.Close();
            }));
            ExecuteSidebarTool("base64decode");
            await Task.Delay(220);history.Items.Remove(invalid);Refresh();
            // Two selected text records are the precondition for enabling the diff tool.
            HistoryList.SelectedItems.Clear();HistoryList.SelectedItems.Add(lower);HistoryList.SelectedItems.Add(upper);UpdateSidebarTools();
            check(sidebarButtons["textdiff"].IsEnabled,"Selecting two text records enables the configurable diff tool");
            Dispatcher.BeginInvoke((Action)(async delegate()
            {
                await Task.Delay(90);var diff=OwnedWindows.Cast<Window>().Single(x=>x.IsVisible);
                check(diff.Title.StartsWith("文字差异") && VisualElements(diff).OfType<ListBox>().Any(x=>x.Items.Count>0),"Configurable diff action opens the existing populated comparison window");
                CaptureDeveloperWindow(diff,Path.ChangeExtension(previewPath,"diff.png"));AcceptEditorOutput(diff);diff.Close();
            }));
            ExecuteSidebarTool("textdiff");
            // Positions line up with the snapshot because the large fixture and every tool fixture
            // were removed again.
            check(history.Items.Select((x,r)=>Codec.Encode(x).SequenceEqual(originals[r])).All(x=>x),"Preview search conversions and diff preserve all original record bytes");
            HistoryList.SelectedItem=path;UpdateSidebarTools();
            check(!sidebarButtons["textdiff"].IsEnabled,"Diff returns to its disabled state for a single selected record");
            // Leaves the sidebar with four actions before the customization catalog is opened.
            await SaveSidebarActions(new[]{"jsonformat","base64decode","textdiff","paste"});
            CustomizeSidebar_Click(null,null);await Task.Delay(120);
            var catalog=sidebarCatalog;VisualElements(catalog).OfType<TextBox>().Single().Text="开发工具";await Task.Delay(100);
            // Typing into the catalog's only TextBox narrows the list; the check expects one
            // "开发工具" heading and exactly six buttons whose automation names start with "添加 ".
            check(VisualElements(catalog).OfType<TextBlock>().Count(x=>x.Text=="开发工具")==1 && VisualElements(catalog).OfType<Button>().Count(x=>AutomationProperties.GetName(x).StartsWith("添加 "))==6,"Customization displays all nine developer tools with current availability");
            CaptureDeveloperWindow(catalog,Path.ChangeExtension(previewPath,"catalog.png"));catalog.Close();
            Width=420;Height=580;HistoryList.SelectedItem=code;UpdateLayout();
            // The compact toolbar must measure exactly 36 DIP high at a width of 420.
            check(DeveloperSearchHost.ActualWidth<=ActualWidth && CompactToolBar.ActualHeight==36,"Developer options and toolbar fit the 420 DIP compact window");
            // Restores the normal size, selection, preview and status once the probe ends.
            CaptureDeveloper(Path.ChangeExtension(previewPath,"narrow.png"));Width=500;Height=780;HistoryList.SelectedItem=code;Preview_Click(null,null);SetStatus("记录中 · 本地加密保存",false);
        }
        void CaptureDeveloper(string path){CaptureDeveloperWindow(this, path);}
        /// <summary>
        /// Renders only window.Content, not the window frame, at 96 DPI; sizes are rounded up, so a
        /// 499.5 DIP wide element gives a 500 pixel wide image instead of a clipped one.
        /// </summary>
        static void CaptureDeveloperWindow(Window window, string path)
        {
            window.UpdateLayout();var element=(FrameworkElement)window.Content;var bitmap=new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),(int)Math.Ceiling(element.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(element);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var file=File.Create(path))encoder.Save(file);
        }
        DeveloperSearchFlags developerSearchFlags;
        TextBlock developerSearchDescription;
        /// <summary>
        /// Stored flags survive a scene change but apply only while the scene is "程序员"; any other
        /// scene gets None.
        /// </summary>
        DeveloperSearchFlags ActiveDeveloperSearchFlags => scene=="程序员" ? developerSearchFlags : DeveloperSearchFlags.None;

        /// <summary>
        /// The snippet button is added and docked right first, and the description last, so with
        /// LastChildFill the description takes the width left over.
        /// </summary>
        void InitializeDeveloperSearch()
        {
            var row=new DockPanel{Margin=new Thickness(12,0,12,5),LastChildFill=true};
            var snippets=new Button{Content="代码片段",Style=(Style)FindResource("RowTool"),Width=76,Height=26,FontSize=12,Margin=new Thickness(8,0,0,0),ToolTip="按项目管理常用代码片段"};AutomationProperties.SetName(snippets,"打开代码片段库");snippets.Click+=OpenSnippetManager;
            DockPanel.SetDock(snippets,Dock.Right);row.Children.Add(snippets);
            var label=new TextBlock{Text="检索",FontSize=12,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)};label.SetResourceReference(TextBlock.ForegroundProperty,"ListSecondary");row.Children.Add(label);
            foreach(var item in new[]{
                Tuple.Create(DeveloperSearchFlags.MatchCase,"Aa","区分大小写"),
                Tuple.Create(DeveloperSearchFlags.WholeWord,"Ab|","整词匹配"),
                Tuple.Create(DeveloperSearchFlags.RegularExpression,".*","正则表达式")})
            {
                var button=new Button{Content=item.Item2,Width=30,Height=26,FontSize=12,Style=(Style)FindResource("RowTool"),Margin=new Thickness(0,0,4,0),ToolTip=item.Item3};AutomationProperties.SetName(button,item.Item3);
                developerSearchButtons[item.Item1]=button;row.Children.Add(button);
                DeveloperSearchFlags flag=item.Item1;
                // XOR flips just this button's bit, so flags combine freely; clicks are ignored
                // while locked or exiting, and Refresh reapplies the search at once.
                button.Click+=delegate{if(locked || exiting)return;developerSearchFlags^=flag;Refresh();SearchBox.Focus();};
            }
            developerSearchDescription=new TextBlock{FontSize=12,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(8,0,0,0)};row.Children.Add(developerSearchDescription);
            DeveloperSearchHost.Child=row;UpdateDeveloperSearchChrome();
        }

        /// <summary>
        /// Brushes are set by resource reference, so a theme change restyles the buttons without
        /// another call.
        /// </summary>
        void UpdateDeveloperSearchChrome()
        {
            // Returns early if called before InitializeDeveloperSearch has created the row.
            if(DeveloperSearchHost==null || developerSearchDescription==null)return;
            DeveloperSearchHost.Visibility=scene=="程序员" ? Visibility.Visible : Visibility.Collapsed;
            foreach(var item in developerSearchButtons)
            {
                bool on=(developerSearchFlags&item.Key)!=0;item.Value.SetResourceReference(Control.BackgroundProperty,on?"HistorySelected":"TabIdle");item.Value.SetResourceReference(Control.ForegroundProperty,on?"Tone3":"ListSecondary");AutomationProperties.SetItemStatus(item.Value,on?"已开启":"已关闭");
            }
            // Joins the automation names of the set flags; for example MatchCase with
            // RegularExpression yields "区分大小写 · 正则表达式", and no flags yields "普通搜索".
            string options = developerSearchFlags==DeveloperSearchFlags.None ? "普通搜索" : string.Join(" · ",developerSearchButtons.Where(x=>(developerSearchFlags&x.Key)!=0).Select(x=>AutomationProperties.GetName(x.Value)));
            // A pending search error replaces the option summary and switches the text to the
            // DangerText brush.
            developerSearchDescription.Text=developerSearchError ?? options;
            developerSearchDescription.ToolTip=developerSearchError ?? options;
            developerSearchDescription.SetResourceReference(TextBlock.ForegroundProperty,developerSearchError==null?"ListSecondary":"DangerText");
        }

        /// <summary>
        /// Registers the window in editorDrafts for as long as it is open; Closing is cancelled
        /// whenever the guard's CanLeave returns false, so dirty, save and busy decide whether the
        /// window may close.
        /// </summary>
        EditorDraftGuard ProtectEditorDraft(Window window,Func<bool> dirty,Func<Task<bool>> save,Func<bool> busy)
        {
            var guard=new EditorDraftGuard{Window=window,Dirty=dirty,Save=save,Busy=busy};
            editorDrafts.Add(guard);
            window.Closing+=delegate(object s,CancelEventArgs e)
            {
                if(!guard.CanLeave())e.Cancel=true;
            };
            // Removal happens on Closed, not Closing, so a cancelled close keeps the guard
            // registered.
            window.Closed+=delegate
            {
                editorDrafts.Remove(guard);
            };
            return guard;
        }
    }
}
