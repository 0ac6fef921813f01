/*
 * Builds and manages editable output drafts made from one or more history clips, and runs a timed
 * self-check of search refresh. OpenOutputContent either hands a single editable favorite to its
 * favorite editor or creates or reuses a TextEditorSurface keyed by the clips' view keys. It then
 * places that draft in its detached window, docks it in the pinned or large preview, or opens it
 * in a separate window. RevealOutputContent and UpdateOutputContent tie the docked draft to a
 * matching list selection and drop it when the selection changes. SaveOutputContent stores the
 * edited text as a new saved clip, while OutputContentValue and PasteOutputContent turn it into an
 * output clip and send it. RunOrdinaryRefreshChecks replaces history with synthetic clips, asserts
 * and times refresh behaviour, and writes a PASS/FAIL log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
namespace BelvoFen;
public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while locked, exiting or sending. In the queue filter it only reports a status,
    /// and it refuses a clip whose source records are no longer in history.
    /// </summary>
    private void EnqueueRow(Clip item)
    {if(locked||exiting||sending)return;if(filter=="队列"){SetStatus("当前已是队列，历史与现有顺序保持不变。",false);return;}
        if(!item.HasSources(history.Items)){SetStatus("来源记录已清理，本条未加入队列。",false);return;}
        // A false result from queue.Add is reported as the queue having reached its limit.
        var added=queue.Add(item);UpdateQueue();SetStatus(added?"已将此条加入队列 · 现有顺序保留":"队列已达 1,000 项，本条未加入。",false);}
/// <summary>
/// Clears history and queue and fills them with synthetic data, so it changes live state. It
/// returns true only if every check passes. The first failed check throws, is logged through the
/// catch, and makes the method return false.
/// </summary>
async Task<bool> RunOrdinaryRefreshChecks()
{
    if(previewMode.Contains("codeidle"))return await RunCodePreviewIdleChecks();
    var log=new List<string>();
    var stages=new Dictionary<string,List<double>>();
    var clock=new Stopwatch();
    // Waits until the dispatcher reaches ApplicationIdle so that queued refresh and render work
    // has run, then forces layout. Timings taken around it therefore include that work.
    Func<Task> settle=async()=>{await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);UpdateLayout();};
    Action<bool,string> check=(ok,name)=>
    {
        log.Add((ok?"PASS ":"FAIL ")+name);
        if(!ok)throw new InvalidOperationException(name);
    };
    // Groups samples by stage name and creates each list on first use.
    Action<string,double> record=(name,value)=>
    {
        if(!stages.TryGetValue(name,out var values))stages[name]=values=[];
        values.Add(value);
    };
    try
    {
        history.Items.Clear();queue.Clear();filter="全部";SearchBox.Clear();
        // Each of the 1,000 clips carries over 1,200 characters, and Created decreases by one
        // second per index.
        for(var i=0;i<1000;i++)history.Items.Add(new Clip{Text="needle common item "+i+" "+new string('字',1200),Source="Synthetic",Created=DateTime.UtcNow.AddSeconds(-i)});
        // The whole timing pass runs twice, once with the preview neither open nor pinned and once
        // with it pinned open.
        foreach(var pinned in new[]{false,true})
        {
            SearchBox.Clear();Refresh();HistoryList.SelectedIndex=0;previewOpen=previewPinned=pinned;ApplyPreviewLayout();await settle();
            // The refresh path calls refreshTrace with stage names. Each stage other than "start"
            // records the time since the previous call and restarts the clock, so each sample is a
            // per-stage duration.
            stages.Clear();refreshTrace=stage=>{if(stage!="start")record(stage,clock.Elapsed.TotalMilliseconds);clock.Restart();};
            for(var round=0;round<8;round++)
            {
                var total=Stopwatch.StartNew();
                // The empty query comes last, so each round ends on the unfiltered list that the
                // following check expects to hold 1,000 rows.
                foreach(var query in new[]{"needle","common","no-such-result",""})
                {
                    var step=Stopwatch.StartNew();
                    SearchBox.Text=query;await settle();
                    record("query:"+query,step.Elapsed.TotalMilliseconds);
                }
                record("fourQueries",total.Elapsed.TotalMilliseconds);
                check(HistoryList.Items.Count==1000&&selected!=null,"恢复普通列表 pinned="+pinned+" round="+round);
            }
            // Tracing is switched off so that repeated refreshes are recorded only as totals.
            refreshTrace=null;
            for(var round=0;round<20;round++){var total=Stopwatch.StartNew();Refresh();await settle();record("repeatRefresh",total.Elapsed.TotalMilliseconds);}
            // Selection switching is timed only in the pinned pass. Rounds 1 to 20 select rows
            // other than the first, which was selected earlier.
            if(pinned)for(var round=1;round<=20;round++){var total=Stopwatch.StartNew();HistoryList.SelectedItem=history.Items[round];await settle();record("switchPreview",total.Elapsed.TotalMilliseconds);}
            foreach(var pair in stages)
            {
                // The median is the sorted sample at Length/2, and p95 is the sample at
                // floor(Length*0.95), capped at the last index. For the 8 fourQueries samples
                // these are index 4 and index 7. For 20 repeatRefresh samples they are index 10
                // and index 19.
                var ordered=pair.Value.OrderBy(x=>x).ToArray();
                log.Add("METRIC pinned="+pinned+" stage="+pair.Key+" medianMs="+ordered[ordered.Length/2].ToString("F3")+" p95Ms="+ordered[Math.Min(ordered.Length-1,(int)(ordered.Length*.95))].ToString("F3"));
                // Raw samples use the invariant culture, while the METRIC values above use the
                // current culture.
                log.Add("SAMPLES pinned="+pinned+" stage="+pair.Key+" ms="+string.Join(",",pair.Value.Select(x=>x.ToString("F3",System.Globalization.CultureInfo.InvariantCulture))));
            }
        }
        // The first clip is made a favorite and its editor is opened with an unsaved suffix. Later
        // checks confirm that a search round-trip neither drops the draft nor writes it into the
        // clip.
        var source=history.Items[0]!;source.Favorite=true;HistoryList.SelectedItem=source;OpenFavoriteContentEditor(source);
        var draft=favoriteContentDrafts[source.Id];draft.Editor.AppendText("未保存草稿");
        SearchBox.Text="item 999";await settle();SearchBox.Clear();await settle();
        HistoryList.SelectedItem=source;
        UpdateDetail(true);
        check(draft.Guard.Dirty()&&draft.Editor.Text.EndsWith("未保存草稿")&&!source.Text.EndsWith("未保存草稿"),"搜索刷新保留原文和未保存草稿");
        // A result object that differs from source shows that output is built from the editor
        // draft rather than from the stored clip.
        check(!ReferenceEquals(FavoriteContentOutput(source),source),"草稿输出仍从统一编辑器读取");
        check((string?)ClipboardCodec.Output(FavoriteContentOutput(source),true,null).GetData(System.Windows.DataFormats.UnicodeText)==draft.Editor.Text,"粘贴数据保留完整草稿正文");
        // The draft is released before the next phase clears history.
        ForgetFavoriteContent(draft);
        // Long summaries render only a prefix, but highlights must still target hits after that prefix.
        history.Items.Clear();filter="全部";SearchBox.Clear();
        var deep=new Clip{Text="开头关键词 "+new string('字',1800)+" 尾部命中",Source="Synthetic"};history.Items.Add(deep);Refresh();await settle();
        // The check below requires the same ItemsSource instance after two searches that both
        // match the only clip, so the list must be updated in place.
        var original=deep.Text;var before=HistoryList.ItemsSource;
        SearchBox.Text="开头关键词";await settle();SearchBox.Text="尾部命中";await settle();
        var deepRow=HistoryRow(deep);var title=VisualElements(deepRow).OfType<TextBlock>().FirstOrDefault(x=>x.Name=="RowTitle");
        check(ReferenceEquals(before,HistoryList.ItemsSource)&&title!=null&&title.Text.Contains("尾部命中")&&title.Inlines.OfType<Run>().Any(x=>x.Background!=null&&x.Text=="尾部命中"),"相同搜索结果更新长文摘要和命中高亮");
        // Three queries are set with no settle between them, and only the last one may be
        // reflected.
        SearchBox.Text="开头";SearchBox.Text="不存在";SearchBox.Text="尾部命中";await settle();
        check(HistoryList.Items.Count==1&&title.Text.Contains("尾部命中")&&deep.Text==original,"连续输入仅显示最终查询且原记录不变");
        SearchBox.Clear();await settle();
        check(title.Text.StartsWith("开头关键词")&&!title.Inlines.OfType<Run>().Any(x=>x.Background!=null),"清空搜索恢复摘要并清除高亮");
        // Tests SearchTools highlighting on a standalone TextBlock: with MatchCase only the
        // exact-case "Alpha" may be highlighted, and the regular expression must highlight the
        // whole trailing word.
        var highlight=new TextBlock();SearchTools.SetContent(highlight,"Alpha alpha 中文词");SearchTools.SetQuery(highlight,"Alpha");SearchTools.SetFlags(highlight,DeveloperSearchFlags.MatchCase);await settle();
        check(highlight.Inlines.OfType<Run>().Where(x=>x.Background!=null).Select(x=>x.Text).SequenceEqual(new[]{"Alpha"}),"合并高亮刷新保留大小写匹配");
        SearchTools.SetQuery(highlight,"中文.+");SearchTools.SetFlags(highlight,DeveloperSearchFlags.RegularExpression);await settle();
        check(highlight.Inlines.OfType<Run>().Any(x=>x.Background!=null&&x.Text=="中文词"),"合并高亮刷新保留正则匹配");
        history.Items.Clear();var upper=new Clip{Text="const Foo = 1;"};var lower=new Clip{Text="const foo = 2;"};history.Items.AddRange(new[]{upper,lower});
        // Scene and flags are changed here and restored at the end of the checks.
        var oldScene=scene;scene="程序员";developerSearchFlags=DeveloperSearchFlags.None;SearchBox.Text="Foo";await settle();
        check(HistoryList.Items.Count==2,"普通搜索仍忽略大小写");
        // Raising Click runs the button's own handler, as a user click would, so flags and results
        // update through the normal path.
        developerSearchButtons[DeveloperSearchFlags.MatchCase].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await settle();
        check(HistoryList.Items.Count==1&&ReferenceEquals(selected,upper),"大小写切换即时更新实际结果");
        developerSearchButtons[DeveloperSearchFlags.RegularExpression].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        SearchBox.Text="^const\\s+Foo";await settle();check(HistoryList.Items.Count==1&&ReferenceEquals(selected,upper),"正则搜索仍使用完整正文");
        // An invalid pattern must produce an empty list and set developerSearchError rather than
        // throw.
        SearchBox.Text="[";await settle();check(HistoryList.Items.Count==0&&developerSearchError!=null,"无效正则保持可恢复的错误状态");
        developerSearchFlags=DeveloperSearchFlags.None;scene=oldScene;SearchBox.Clear();await settle();check(HistoryList.Items.Count==2&&developerSearchError==null,"清空表达式恢复列表和预览");
        return true;
    }
    catch(Exception exception){log.Add("FAIL "+exception);return false;}
    finally
    {
        refreshTrace=null;
        // Runs even on failure. The log goes next to previewPath with its extension replaced, so
        // preview.png becomes preview.checks.txt.
        File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),log);
    }
}
    // The output draft docked in the preview; dropped once the selection no longer matches it.
    TextEditorSurface? inlineOutputContent;
    /// <summary>
    /// Returns the docked draft only while it is not disposed, not detached, and the preview is
    /// open and either pinned or large. Otherwise it returns null but keeps the field.
    /// </summary>
    private TextEditorSurface? InlineOutputContent=>
        inlineOutputContent is{Disposed:false,DetachedWindow:null}&&previewOpen&&(previewPinned||largePreview)?inlineOutputContent:null;
    /// <summary>
    /// Keys follow list display order, not click order, so the same set of selected rows always
    /// yields an equal sequence.
    /// </summary>
    string[] OutputSelectionKeys()=>HistoryList.Items.Cast<Clip>().Where(x=>HistoryList.SelectedItems.Contains(x)).Select(x=>x.ViewKey).ToArray();
    /// <summary>
    /// Returns null when locked or exiting, when there are no items, or when any item holds an
    /// image.
    /// </summary>
    internal TextEditorSurface? OpenOutputContent(Clip[] items,bool fillTemplate=false,string? operation=null)
    {
        if(locked||exiting||items is null||items.Length==0||items.Any(x=>x.Png!=null))return null;
        // A single editable favorite is edited in its own favorite editor instead of in an output
        // draft.
        if(items.Length==1&&CanEditFavoriteContent(items[0]))
        {
            OpenFavoriteContentEditor(items[0]);var favoriteEditor=FavoriteContentFor(items[0]);
            EnsureEditorTools(favoriteEditor);
            // Tools are shown when an operation or a template fill is requested.
            if(!string.IsNullOrWhiteSpace(operation)|fillTemplate)ShowEditorTools(favoriteEditor,operation);
            if(!string.IsNullOrWhiteSpace(operation))favoriteEditor.ApplyOutputOperation?.Invoke(operation);
            if(fillTemplate)favoriteEditor.FillOutputTemplate?.Invoke();
            return favoriteEditor;
        }
        // The key follows the given item order. Items with view keys a and b give "output:a|b", so
        // the same clips passed in a different order open a different draft.
        var key="output:"+string.Join("|",items.Select(x=>x.ViewKey));
        if(!outputContentDrafts.TryGetValue(key,out var content))
        {foreach(var old in outputContentDrafts.Values.Where(x=>!x.Dirty&&!x.Saving&&x.DetachedWindow==null&&!ReferenceEquals(x,inlineOutputContent)).ToArray())ForgetFavoriteContent(old);
            // Each snapshot contributes its file list one path per line, or else its text.
            // Snapshots are joined with newlines.
            var snapshots=items.Select(x=>x.BackupSnapshot()).ToArray();var text=string.Join(Environment.NewLine,snapshots.Select(x=>x.Files!=null?string.Join(Environment.NewLine,x.Files):x.Text));
            var title=items.Length==1?FavoriteContentTitle(items[0]):"合并 "+items.Length+" 项";
            content=CreateTextEditor(new(){Text=text,Alias=title,Tags=items.Length==1?items[0].Tags:null,Note=items.Length==1?items[0].Note:null,FavoriteGroup=items.Length==1?items[0].FavoriteGroup:null});
            // SourceKeys records the clips the draft came from, while SelectionKeys records the
            // list selection that UpdateOutputContent compares against.
            content.Id=key;content.Original=text;content.SourceKeys=items.Select(x=>x.ViewKey).ToArray();content.SelectionKeys=OutputSelectionKeys();content.Editing=true;
            content.Title.ToolTip="另存为副本的名称，原记录保留";NameControl(content.Title,"另存收藏名称");
            // Text whose columns should be kept gets no wrapping and a horizontal scroll bar. The
            // developer scene, or text containing tabs, gets a monospaced font.
            content.Sources=snapshots;var keepLines=SceneTools.KeepTextColumns(scene,text,wrapCode);content.Editor.Name="EditorText";content.Editor.FontFamily=scene=="程序员"||text.Contains('\t')?new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei UI"):FontFamily;content.Editor.TextWrapping=keepLines?TextWrapping.NoWrap:TextWrapping.Wrap;content.Editor.HorizontalScrollBarVisibility=keepLines?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled;NameControl(content.Editor,"本次输出正文，原记录保留");
            // Processing tools start visible only for drafts merged from several clips.
            var tools=BuildOutputContentTools(content);content.ProcessingTools=tools;content.Markdown.ToolsHost.Child=tools;SetEditorToolsVisible(content,items.Length>1);
            content.Status="原记录未变 · 可编辑后粘贴或另存";
            // The guard lets window-level code ask about, save or reveal unsaved drafts. It
            // reports clean once the surface is disposed.
            content.Guard=new(){Window=this,Dirty=()=>!content.Disposed&&content.Dirty,Busy=()=>content.Saving,Save=()=>SaveEditorDraft(content),Reveal=()=>RevealFavoriteContent(content),Description="本次输出有尚未另存的修改。保存会新建收藏，原始记录保留。"};
            editorDrafts.Add(content.Guard);outputContentDrafts.Add(key,content);
        }
        // These steps run for both new and reused drafts.
        content.Editing=true;ConfigureEditorGuard(content);EnterPickerEditing();
        // An existing detached window takes priority, then the docked preview when it is open and
        // pinned or large, and otherwise a separate window.
        if(content.DetachedWindow!=null)RevealFavoriteContent(content);
        else if(previewOpen&&(previewPinned||largePreview))RevealOutputContent(content);
        else ShowFavoriteContentWindow(content);
        if(!string.IsNullOrWhiteSpace(operation)|fillTemplate)ShowEditorTools(content,operation);
        if(!string.IsNullOrWhiteSpace(operation))content.ApplyOutputOperation?.Invoke(operation);
        // The template fill is deferred, and it checks disposal and lock state again when it runs.
        if(fillTemplate)Dispatcher.BeginInvoke(()=>{if(!content.Disposed&&!locked&&!exiting)content.FillOutputTemplate?.Invoke();});
        return content;
    }
    private void RevealOutputContent(TextEditorSurface surface)
    {
        // Revealing stays set for the whole body and is cleared in finally, so selection changes
        // made here do not make UpdateOutputContent drop the draft.
        if(surface.Disposed||locked||exiting)return;surface.Revealing=true;
        try{
            inlineNewSnippetContent=null;if(!queueCollapsed){queueCollapsed=true;UpdateQueue();}
            // If any source row is not visible, filters are reset: the queue filter is used when
            // every key is in the queue, and all history otherwise. The search is also cleared.
            var keys=surface.SourceKeys;if(!keys.All(k=>HistoryList.Items.Cast<Clip>().Any(x=>x.ViewKey==k))){filter=keys.All(k=>queue.Items.Any(x=>x.ViewKey==k))?"队列":"全部";tagFilter=null;sourceFilter=timeFilter=favoriteGroupFilter=null;SearchBox.Clear();Refresh();}
            var rows=HistoryList.Items.Cast<Clip>().ToArray();var match=rows.Where(x=>keys.Contains(x.ViewKey)).ToArray();
            // When view keys do not match every source, rows are matched instead by the snapshots'
            // origin ids.
            if(match.Length!=keys.Length){var ids=surface.Sources.SelectMany(x=>x.OriginIds).ToArray();match=rows.Where(x=>ids.Contains(x.Id)).ToArray();}
            HistoryList.SelectedItems.Clear();foreach(var item in match)HistoryList.SelectedItems.Add(item);surface.SelectionKeys=OutputSelectionKeys();
            // The field is set before the preview is opened so the docked draft is found. If the
            // preview is neither pinned nor large, it is pinned through the click handler.
            inlineOutputContent=surface;previewOpen=true;if(!previewPinned&&!largePreview)PinPreview_Click(null,null);else ApplyPreviewLayout();
            if(!IsVisible)Show();WindowState=WindowState.Normal;Activate();UpdateFavoriteContent();surface.Editor.Focus();
        }finally{surface.Revealing=false;}
    }
    /// <summary>
    /// Returns true after showing the docked draft in the detail pane, and false when there is no
    /// docked draft to show.
    /// </summary>
    private bool UpdateOutputContent()
    {
        // Drops the docked draft when the ordered selection no longer equals the recorded one,
        // except while revealing or loading a view.
        if(inlineOutputContent!=null&&!inlineOutputContent.Revealing&&!loadingView&&!OutputSelectionKeys().SequenceEqual(inlineOutputContent.SelectionKeys))inlineOutputContent=null;
        var content=InlineOutputContent;if(content==null)return false;activeFavoriteContent=null;FavoriteContentTools.Visibility=FavoriteContentHost.Visibility=Visibility.Visible;FavoriteReadingBody.Visibility=Visibility.Collapsed;
        // Reassigns the host only when it holds a different child, clearing the old child first.
        if(!ReferenceEquals(FavoriteContentHost.Child,content)){FavoriteContentHost.Child=null;FavoriteContentHost.Child=content;}
        content.Editor.IsReadOnly=false;content.Title.Visibility=Visibility.Visible;DetailKind.Text=content.Sources.Length>1?"合并 "+content.Sources.Length+" 项":"编辑内容";
        DetailMetadata.Text="原记录保留 · 另存会新建收藏";DetailNote.Text="Ctrl+S 另存为收藏 · Ctrl+Enter 粘贴源码 · 草稿仅在本次会话内保留";
        FavoriteButton.Visibility=PinButton.Visibility=PreviewMoreButton.Visibility=Visibility.Collapsed;LocatePreviewButton.IsEnabled=false;CodeTools.Visibility=ImageTools.Visibility=Visibility.Collapsed;UpdateFavoriteContentTools();return true;
    }
    internal async Task<bool> SaveOutputContent(TextEditorSurface surface)
    {
        // Field values are captured before any await so that what is saved is fixed at this
        // moment. Saving blocks re-entry.
        if(surface==null||surface.Disposed||surface.Saving||locked||exiting)return false;surface.Saving=true;surface.IsEnabled=false;surface.Status="正在另存为新收藏…";surface.Error=false;UpdateFavoriteContentTools();var text=surface.Editor.Text;var title=surface.Title.Text;var group=surface.Group.Text;var note=surface.Note.Text;var slot=surface.FavoriteSlot.SelectedIndex;
        // If the previously saved clip is still in history with identical text, title, group,
        // note, slot and tags, it is reused and nothing new is saved.
        try{var item=surface.SavedOutput==null?null:history.Items.FirstOrDefault(x=>x.Id==surface.SavedOutput.Id&&x.Text==text&&x.Alias==title.Trim()&&(x.FavoriteGroup??"")==group.Trim()&&(x.Note??"")==note&&x.FavoriteSlot==slot&&TagCatalog.Same(x.Tags,surface.Tags));
            // The snippet language carries over only when the earlier saved output was a code
            // snippet.
            item??=await SaveEditedText(surface.Sources!,text,title,group,note,slot,surface.SavedOutput?.IsCodeSnippet==true?surface.SavedOutput.SnippetLanguage:null,surface.Tags.ToArray());
            if(item==null||surface.Disposed||locked||exiting)return false;surface.Loading=true;
            // Loading is set while fields are written back. Title and group are replaced only if
            // the user left them unchanged during the save.
            try{surface.SavedOutput=item;if(surface.Title.Text==title)surface.Title.Text=item.Alias;if(surface.Group.Text==group)surface.Group.Text=item.FavoriteGroup??"";surface.BaselineText=item.Text;surface.BaselineTitle=item.Alias;surface.BaselineGroup=item.FavoriteGroup??"";AcceptEditorMetadata(surface,item,note,slot);}
            finally{surface.Loading=false;}
            surface.Status=surface.Dirty?"上次版本已另存 · 当前修改尚未保存":item.Temporary?"已另存为临时收藏 · 锁屏或退出后清除":"已另存为"+(item.IsCodeSnippet?"代码片段":"收藏")+"“"+item.Alias+"” · 原记录保留";
            // Returns false when the text was edited again after the save began.
            return !surface.Dirty;
        }catch(Exception e){if(!surface.Disposed){surface.Error=true;surface.Status=e is ArgumentException or InvalidOperationException?e.Message:"保存失败，原记录与草稿保留，请检查磁盘后重试。";}return false;}
        finally{surface.Saving=false;if(!surface.Disposed)surface.IsEnabled=true;UpdateFavoriteContent();}
    }
    /// <summary>
    /// Returns null and shows the error in the status when it cannot build a result.
    /// </summary>
    Clip? OutputContentValue(TextEditorSurface surface)
    {
        if(surface==null||surface.Disposed||locked||exiting)return null;
        // Without stored Sources, the source is looked up in history by SnippetSourceId for a new
        // snippet, or by the surface Id otherwise.
        try{var sources=surface.Sources??history.Items.Where(x=>x.Id==(surface.IsNewSnippet?surface.SnippetSourceId:surface.Id)).ToArray();
            if(sources.Length==0)throw new ArgumentException("请先保存新片段，再输出。草稿保留。");
            // Combines the source clips with the edited text, and rejects the result if those
            // sources have left history.
            var value=BelvoFen.Clip.TextOutput(sources,surface.Editor.Text);if(!value.HasSources(history.Items))throw new ArgumentException("来源记录已清理，本次结果未输出。草稿保留。");return value;
        }catch(ArgumentException e){surface.Status=e.Message;surface.Error=true;UpdateFavoriteContentTools();return null;}
    }
    internal async Task<bool> PasteOutputContent(TextEditorSurface surface)
    {
        // The detached window is hidden before sending.
        if(surface==null||surface.Saving||sending)return false;var value=OutputContentValue(surface);if(value==null)return false;surface.DetachedWindow?.Hide();bool sent=false;
        // Send errors are written into the draft's status. On failure the finally block reveals
        // the draft again, and on success it updates the status to reflect whether edits are still
        // unsaved.
        try{sent=await Send(value,true,lastTarget,lastTargetPid,true,null,message=>{surface.Status=message+" · 草稿保留";surface.Error=true;});return sent;}
        finally{if(!surface.Disposed&&!locked&&!exiting){if(sent){surface.Status=surface.Dirty?"已粘贴 · 修改尚未保存":"已粘贴 · 原记录未变";surface.Error=false;UpdateFavoriteContentTools();}else{RevealFavoriteContent(surface);UpdateFavoriteContentTools();}}}
    }
}
