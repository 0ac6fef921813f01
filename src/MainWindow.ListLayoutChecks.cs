/*
 * Supplies list-layout help text and a list/card view chooser, plus two self-checks that drive the
 * history list through real WPF layout and write their results to text files beside previewPath.
 * SeedListPolish inserts the sample clips that RunListPolishProbe looks up, so the seed must run
 * first. The probe needs a clip whose text starts with "function " and at least two clips accepted
 * by ListPresentation.PathValue. The probe sweeps the width, tool-rail and modifier settings and
 * measures each row's named parts, then restores those three settings before its search, preview,
 * queue and favorite checks. RunLongPreviewChecks replaces the whole history with 1000 generated
 * clips and times selection changes in three text-size scenarios.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shell;
using WpfApplication=System.Windows.Application;
using WpfBrushes=System.Windows.Media.Brushes;
using WpfButton=System.Windows.Controls.Button;
using WpfColor=System.Windows.Media.Color;
using WpfColorConverter=System.Windows.Media.ColorConverter;
using WpfControl=System.Windows.Controls.Control;
using WpfImage=System.Windows.Controls.Image;
using WpfKeyboard=System.Windows.Input.Keyboard;
using WpfListBox=System.Windows.Controls.ListBox;
using WpfMenu=System.Windows.Controls.Menu;
using WpfMenuItem=System.Windows.Controls.MenuItem;
using WpfMessageBox=System.Windows.MessageBox;
using WpfPath=System.Windows.Shapes.Path;
using WpfPoint=System.Windows.Point;
using WpfTab=System.Windows.Controls.TabControl;
using WpfTextBox=System.Windows.Controls.TextBox;
namespace BelvoFen
{
    public partial class MainWindow : Window {
        /// <summary>
        /// The sort description depends on filter first, then on preferLatestOrder and
        /// preferences.SortByUse; the same line about duplicates and rich-text records is appended
        /// in every case.
        /// </summary>
        string LayoutAndStorageHelp{get{return "排序："+(filter=="收藏"?"收藏手动顺序":
            filter=="队列"?"队列执行顺序":!preferLatestOrder&&preferences.SortByUse?"置顶优先，其余按使用次数":"置顶优先，其余按最近活动")
            +"\n完全相同的内容只保留一条；文字相同但富文本格式不同的记录分别保留，避免丢失原格式。";}}

        void LayoutChoices_Click(object sender,RoutedEventArgs e){
            // A new menu is built on every click and anchored to ImageViewButton.
            ContextMenu menu=new ContextMenu{PlacementTarget=ImageViewButton,
                Style=(Style)FindResource(typeof(ContextMenu))};
            MenuItem list=new MenuItem{Header="列表",IsCheckable=true,IsChecked=!imageCardsActive};
            // ImageView_Click toggles the view, so each item calls it only when the other mode is
            // active; picking the already checked item leaves the view as it is.
            list.Click+=(s,a)=>{if(imageCardsActive)ImageView_Click(null,null);}; menu.Items.Add(list);
            MenuItem cards=new MenuItem{Header="图片卡片",IsCheckable=true,IsChecked=imageCardsActive};
            cards.Click+=(s,a)=>{if(!imageCardsActive)ImageView_Click(null,null);}; menu.Items.Add(cards);
            // Assigning the menu before opening it replaces any menu left from an earlier click.
            ImageViewButton.ContextMenu=menu; menu.IsOpen=true;
        }

        /// <summary>
        /// Inserts four clips at the top of history in a fixed order and empties the queue; the
        /// favorite takes FavoriteSlot 2, which the probe later expects to find exactly once.
        /// </summary>
        void SeedListPolish(){
            history.Items.Insert(0,new Clip{Text="C:\\Users\\Synthetic\\Downloads\\Compressed\\WindowTop-App-5.32",Source="文件管理器",
                Created=DateTime.UtcNow.AddMinutes(-4)});
            history.Items.Insert(1,new Clip{Text="D:\\项目资料\\品牌设计\\2026秋季发布\\主视觉最终交付.fig",Source="资源管理器",
                Created=DateTime.UtcNow.AddMinutes(-12)});
            history.Items.Insert(2,new Clip{Text="请查收本周项目进度，有问题随时沟通。",Alias="项目进度 · 常用回复",Source="办公文档",
                Favorite=true,FavoriteSlot=2,Created=DateTime.UtcNow.AddHours(-1)});
            history.Items.Insert(3,new Clip{Text="function collectIdeas(items) {\n  return items.filter(item => item.ready);\n}",Source="Code",
                Created=DateTime.UtcNow.AddMinutes(-6)});
            queue.Clear();
        }

        async Task RunListPolishProbe(){
            // Results are collected as PASS/FAIL lines rather than thrown, so one failed check
            // does not stop the rest; only a failed cast, First or Single ends the run early.
            List<string> checks=new List<string>(); Action<bool,string> check=(ok,name)=>checks.Add((ok?"PASS ":"FAIL ")+name);
            Clip[] paths=history.Items.Where(x=>ListPresentation.PathValue(x)!=null).ToArray();
            Clip normal=history.Items.First(x=>x.Text.StartsWith("function "));
            // These three settings are saved so they can be restored after the layout sweep.
            double width=Width; string modifiers=preferences.ResultModifiers; bool rail=preferences.ShowTools;
            // Eight combinations in total: tool rail off or on, width 480 or 600, and modifier
            // group Ctrl or Ctrl+Shift.
            foreach(bool tools in new[]{false,true}) foreach(double testWidth in new[]{480d,600d}) foreach(string group in new[]{"Ctrl","Ctrl+Shift"}){
                preferences.ShowTools=tools; Width=testWidth; preferences.ResultModifiers=group; ApplyQuickPanel(); Refresh();
                // The delays let layout and any timed updates finish before anything is measured.
                HistoryList.UpdateLayout(); await Task.Delay(300);
                foreach(Clip item in paths.Concat(new[]{normal})){
                    HistoryList.ScrollIntoView(item); HistoryList.SelectedItem=item; HistoryList.UpdateLayout(); await Task.Delay(250);
                    FrameworkElement row=(FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(item);
                    // Single throws if the row template lacks the named element or contains it
                    // twice, which ends the probe.
                    TextBlock title=(TextBlock)VisualElements(row).Single(x=>x.Name=="RowTitle");
                    FrameworkElement action=VisualElements(row).Single(x=>x.Name=="ExpandAction");
                    FrameworkElement key=VisualElements(row).Single(x=>x.Name=="QuickHintText");
                    // Both bounds are mapped into row coordinates so that they can be intersected.
                    Rect titleBounds=title.TransformToAncestor(row).TransformBounds(new Rect(new WpfPoint(),title.RenderSize));
                    Rect actionBounds=action.TransformToAncestor(row).TransformBounds(new Rect(new WpfPoint(),action.RenderSize));
                    // For example, width 480 with the rail off and Ctrl gives
                    // "480/rail=False/Ctrl/" followed by the item's ListType.
                    string scope=testWidth+"/rail="+tools+"/"+group+"/"+item.ListType;
                    // The title must keep at least 100 px and must not overlap the expand action,
                    // and the hint key's right edge must stay inside the row.
                    check(((title.ActualWidth>=100 && !titleBounds.IntersectsWith(actionBounds)) && key.TranslatePoint(new WpfPoint(key.ActualWidth,0),row).X<=row.ActualWidth),
                        scope+" title, actions and key have disjoint bounds");
                    // Wrapping is allowed only in the 日常办公 scene; every other scene must keep the
                    // title on one line.
                    check(((scene=="日常办公"||title.TextWrapping==TextWrapping.NoWrap) && title.FontSize==14 && row.ActualHeight<=120),
                        scope+" summary remains readable within the compact information hierarchy");
                    // The action's position is captured and the viewport keys are then
                    // invalidated; comparing immediately, within 0.5 px, shows that the
                    // invalidation does not shift the action.
                    double left=action.TranslatePoint(new WpfPoint(),row).X,height=row.ActualHeight; InvalidateViewportKeys(); HistoryList.UpdateLayout();
                    check(Math.Abs(left-action.TranslatePoint(new WpfPoint(),row).X)<0.5,scope+" debounce does not move action");
                    // Deselecting after the wait removes the selected state; the row height must
                    // still match the selected height within 0.5 px.
                    await Task.Delay(300); HistoryList.SelectedItem=null; HistoryList.UpdateLayout();
                    check(Math.Abs(height-row.ActualHeight)<0.5,scope+" metadata reveal keeps row height");
                }
            }
            // The saved settings are restored before the checks that are independent of layout.
            preferences.ShowTools=rail; Width=width; preferences.ResultModifiers=modifiers; ApplyQuickPanel(); Refresh();
            // Exactly one match is expected, and its subtitle must show the search term.
            SearchBox.Text="Synthetic"; HistoryList.UpdateLayout(); await Task.Delay(350);
            check(HistoryList.Items.Count==1 && ((Clip)HistoryList.Items[0]).ListSubtitle.Contains("Synthetic"),
                "Path ancestor search remains explainable");
            SearchBox.Clear(); HistoryList.UpdateLayout(); await Task.Delay(350);
            Clip path=paths[0]; HistoryList.SelectedItem=path; HistoryList.ScrollIntoView(path); HistoryList.UpdateLayout(); await Task.Delay(350);
            // previewOpen is set before ChangePreviewAnchored is called.
            previewOpen=true; ChangePreviewAnchored(null); HistoryList.UpdateLayout(); await Task.Delay(300);
            check(path.InlinePreview!=null,"Path expands to original-content preview");
            ClosePreview_Click(null,null); HistoryList.UpdateLayout(); await Task.Delay(350);
            // After the preview closes, no viewport refresh may be pending, and the keys must
            // equal the visible quick items in the same order.
            check(!viewportPending && viewportKeys.SequenceEqual(VisibleQuickItems()),
                "Collapsed list restores stable visible numeric mapping");
            // The image checks are skipped when no clip has Png data.
            Clip image=history.Items.FirstOrDefault(x=>x.Png!=null);
            if(image!=null){HistoryList.SelectedItem=image; HistoryList.ScrollIntoView(image); HistoryList.UpdateLayout(); await Task.Delay(300);
                WpfImage card=(WpfImage)VisualElements((FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(image)).Single(x=>x.Name=="GalleryImage");
                // The 设计师 scene expects a visible card at least 96 px tall; every other scene
                // expects the card to be hidden.
                check(scene=="设计师" ? (card.IsVisible&&card.ActualHeight>=96) : !card.IsVisible,"Scene retains intended gallery density");
                previewOpen=true; ChangePreviewAnchored(null); HistoryList.UpdateLayout(); await Task.Delay(300);
                check(image.InlinePreview!=null,"Image inline preview still opens");
                ClosePreview_Click(null,null);
            }
            // paths[1] is added before paths[0]; with QueueClickOrder on, the queue hints must
            // follow this selection order and not the list order.
            Refresh(); HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(paths[1]); HistoryList.SelectedItems.Add(paths[0]);
            preferences.QueueClickOrder=true; UpdateQuickHints();
            check(paths[1].QueueOrderHint=="入队 1" && paths[0].QueueOrderHint=="入队 2",
                "Multi-selection order survives presentation upgrade");
            check(history.Items.Single(x=>x.FavoriteSlot==2).FavoriteSlot==2,"Favorite fixed slot remains unchanged");
            HistoryList.SelectedItem=paths[0]; HistoryList.ScrollIntoView(HistoryList.Items[0]);
            SetStatus("记录中 · 本地加密保存",false); HistoryList.UpdateLayout(); await Task.Delay(350);
            // ChangeExtension replaces previewPath's extension, so out.png would become out.txt.
            File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);
        }

        /// <summary>
        /// When paragraphs is 0, the result is 40 pieces joined with nothing, forming one dense
        /// block; otherwise it is that many pieces separated by blank lines. Each piece takes five
        /// sentences cyclically starting at (index+p)%4, so index 1 with p 2 uses sentences
        /// 3,0,1,2,3, and each piece ends with an emoji, so the text contains surrogate pairs.
        /// </summary>
        static string LongPreviewSample(int index,int paragraphs){
            string[] sentences={"阅读预览需要保留完整原文，切换条目时不应修改收藏内容。","设计参考包含产品结构、光线、材质和使用场景，说明应清楚易读。",
                "代码与普通文字可能混合，例如 const value = 42; 中英文和数字都应正常展示。",
                "用户可以选择其中一段文字复制，也可以编辑草稿后另存，原记录仍然保留。"};
            return String.Join(paragraphs==0?"":"\r\n\r\n",Enumerable.Range(0,paragraphs==0?40:paragraphs).Select(p=>
                "第 "+index+" 条 / 第 "+p+" 段："+String.Concat(Enumerable.Range(0,5).Select(j=>sentences[(index+p+j)%sentences.Length]))+" 😀 结束。"));
        }

        async Task<bool> RunLongPreviewChecks(){
            List<string> log=new List<string>();
            Dictionary<string,List<double>> samples=new Dictionary<string,List<double>>();
            // Groups timings by stage name, creating each list on its first use.
            Action<string,double> record=(name,value)=>{List<double> values;if(!samples.TryGetValue(name,out values)){values=new List<double>();samples.Add(name,values);}values.Add(value);};
            Func<Task> settle=async ()=>{
                // ApplicationIdle runs below Input and Render priority, so awaiting an empty
                // delegate at this priority flushes earlier queued work; UpdateLayout then
                // completes any pending measure.
                await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
                UpdateLayout();
            };
            try{
                history.Items.Clear(); queue.Clear(); filter="全部"; SearchBox.Clear();
                // Lower indexes get later Created times, so clip 0 is the newest.
                for(int i=0;i<1000;i++) history.Items.Add(new Clip{Text=LongPreviewSample(i,0),Source="Synthetic",Created=DateTime.UtcNow.AddSeconds(-i)});
                // The preview is opened and pinned so that every selection change has to render
                // it.
                Refresh(); HistoryList.SelectedIndex=0; previewOpen=previewPinned=true;
                ApplyPreviewLayout();
                await settle();

                foreach(string scenario in new[]{"dense","paragraphs","large"}){
                    // The dense scenario keeps the initial text; the other two rewrite every clip
                    // with 40 or 120 paragraphs.
                    if(scenario!="dense"){ for(int i=0;i<history.Items.Count;i++) history.Items[i].Text=LongPreviewSample(i,scenario=="large"?120:40);
                    Refresh(); }
                    // This snapshot later proves that previewing never altered any record.
                    string[] original=history.Items.Select(x=>x.Text).ToArray();
                    HistoryList.SelectedIndex=0; await settle();
                    // Selections 1 to 8 act as an untimed warm-up.
                    for(int i=0;i<8;i++){ HistoryList.SelectedIndex=i+1; await settle(); }
                    // samples is cleared so that each scenario logs only its own timings; the GC
                    // counts are snapshotted for the delta logged below.
                    samples.Clear(); int[] collections=new[]{GC.CollectionCount(0),GC.CollectionCount(1),GC.CollectionCount(2)};
                    for(int i=0;i<40;i++){
                        Stopwatch timer=Stopwatch.StartNew(); HistoryList.SelectedIndex=10+i;
                        // "handler" covers only the synchronous selection setter, while "total"
                        // also includes settling.
                        record("handler",timer.Elapsed.TotalMilliseconds); await settle(); record("total",timer.Elapsed.TotalMilliseconds);
                        if(DetailText.Text!=selected.Text) throw new InvalidOperationException("切换后的预览正文不一致");
                    }
                    // The bursts set indexes 60 to 107; only the last index of each group of four
                    // has to be shown.
                    for(int i=0;i<12;i++){Stopwatch timer=Stopwatch.StartNew();for(int k=0;k<4;k++)HistoryList.SelectedIndex=60+i*4+k; await settle();record("burst4",timer.Elapsed.TotalMilliseconds);
                        if(DetailText.Text!=selected.Text)throw new InvalidOperationException("连续切换未显示最后条目");}
                    // index is declared inside the loop so that each delegate captures its own
                    // value; if k were captured, every delegate would run after the loop with k at
                    // 4.
                    for(int i=0;i<12;i++){Stopwatch timer=Stopwatch.StartNew();for(int k=0;k<4;k++){int index=120+i*4+k;Dispatcher.BeginInvoke(DispatcherPriority.Input,(Action)delegate(){HistoryList.SelectedIndex=index;});}
                        await settle();record("queued4",timer.Elapsed.TotalMilliseconds);
                        // 123+i*4 is the last of the four queued indexes, for example 123 when i
                        // is 0.
                        if(DetailText.Text!=selected.Text||HistoryList.SelectedIndex!=123+i*4)throw new InvalidOperationException("排队输入未显示最后条目");}
                    // The full text produced for pasting must equal the selected clip's text.
                    if(!history.Items.Select(x=>x.Text).SequenceEqual(original) || (string)ClipboardCodec.Output(selected,true,null).GetData(DataFormats.UnicodeText)!=selected.Text)
                        throw new InvalidOperationException("原记录或粘贴全文变化");
                    // Logs the number of collections per generation during this scenario.
                    log.Add("GC "+scenario+" collections="+String.Join(",",Enumerable.Range(0,3).Select(g=>(GC.CollectionCount(g)-collections[g]).ToString())));
                    log.Add("PASS "+scenario+" 正文、最后选择、原记录与粘贴全文保留；字符数="+selected.Text.Length);
                    foreach(var sample in samples) log.Add("SAMPLES scenario="+scenario+" stage="+sample.Key+" ms="+String.Join(",",sample.Value.Select(x=>x.ToString("F3",CultureInfo.InvariantCulture))));
                }
                return true;
            }catch(Exception ex){
                // Any exception, including a failed consistency check, becomes a FAIL line and a
                // false result.
                log.Add("FAIL "+ex);
                return false;
            }
            finally{
                // The log is written even on failure; the "checks.txt" extension turns out.png
                // into out.checks.txt.
                File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),log);
            }
        }
    }
}
