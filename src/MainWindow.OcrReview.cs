/*
 * Opens a modal window that runs local OCR on the selected image clip. The original image is shown
 * on the left and an editable result on the right. A shared recognize routine runs the engine on a
 * background task, either for the whole image or for a dragged region, and then publishes an
 * OcrDocument that ties words on the image to character ranges in the text box. That tie holds
 * only while the text exactly equals the document text. Cleanup, undo and output buttons stay
 * disabled until a run succeeds, and closing the window cancels a running recognition and clears
 * its state.
 */
namespace BelvoFen;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
public partial class MainWindow {
/// <summary>
/// Returns without a window when nothing is selected, the clip has no PNG, or the app is locked. An
/// image that fails to decode reports on the main status and also opens nothing; only
/// ArgumentException messages are shown as they are.
/// </summary>
void Ocr_Click(object sender,RoutedEventArgs e){
 Clip? item=selected;
 if(item?.Png==null||locked)return;
 var body=new DockPanel{Margin=new System.Windows.Thickness(20)};
 var status=new TextBlock{Text="正在本机识别…关闭窗口可取消。",TextWrapping=TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,0,0,12)};
 DockPanel.SetDock(status,Dock.Top);body.Children.Add(status);
 var actions=new WrapPanel{Margin=new System.Windows.Thickness(0,12,0,0)};
 DockPanel.SetDock(actions,Dock.Bottom);body.Children.Add(actions);
 var tools=new WrapPanel{Margin=new System.Windows.Thickness(0,0,0,10),IsEnabled=false};
 DockPanel.SetDock(tools,Dock.Top);body.Children.Add(tools);
 System.Windows.Media.Imaging.BitmapSource original;
 try{original=ImageEdits.Decode(item.Png);}catch(Exception ex){SetStatus(ex is System.ArgumentException?ex.Message:"图片无法读取，原图保留。",false);return;}
 var surface=new ImageSelectionSurface{Source=original,MinHeight=120,Focusable=true};
 var panes=new Grid();panes.ColumnDefinitions.Add(new ColumnDefinition());
 panes.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});panes.ColumnDefinitions.Add(new ColumnDefinition());
 panes.Children.Add(surface);
 var text=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,
  VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new System.Windows.Thickness(12),IsReadOnly=true};
 Grid.SetColumn(text,2);panes.Children.Add(text);body.Children.Add(panes);
 text.FontFamily=new System.Windows.Media.FontFamily(scene=="程序员"?"Consolas":"Microsoft YaHei UI");text.FontSize=14;
 if(scene=="程序员"){text.TextWrapping=TextWrapping.NoWrap;text.HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;}
 var regionTools=new WrapPanel{Margin=new System.Windows.Thickness(0,0,0,10)};
 // Inserted just before the last child so the region buttons dock at the top, above the panes
 // grid, which DockPanel lays out as the filling last child.
 DockPanel.SetDock(regionTools,Dock.Top);body.Children.Insert(body.Children.Count-1,regionTools);
 var region=new Button{Content="框选区域",IsEnabled=false};regionTools.Children.Add(region);
 var recognizeRegion=new Button{Content="识别选区",IsEnabled=false};regionTools.Children.Add(recognizeRegion);
 var recognizeAll=new Button{Content="重新识别整图",IsEnabled=false};regionTools.Children.Add(recognizeAll);
 // Holds the latest recognition and its unedited text. Restore writes currentOriginalText back
 // into the box, and word mapping works only while text.Text still equals currentDocument.Text.
 OcrDocument? currentDocument=null;string currentOriginalText="";
 // Clicking a word on the image selects its character range and scrolls to its line, but only
 // while the text is unedited, because edits shift the offsets.
 surface.WordClicked+=location=>{
  if(currentDocument==null||text.Text!=currentDocument.Text)return;
  text.Focus();text.Select(location.Start,location.Text.Length);
  text.ScrollToLine(text.GetLineIndexFromCharacterIndex(location.Start));
 };
 // Region recognition needs a finished result (the box is no longer read-only) and a selection at
 // least one pixel wide and high.
 surface.SelectionChanged+=()=>recognizeRegion.IsEnabled=!text.IsReadOnly&&
  !surface.Selection.IsEmpty&&surface.Selection.Width>=1&&surface.Selection.Height>=1;
 region.Click+=(_,__)=>{surface.SelectRegion=!surface.SelectRegion;
  region.Content=surface.SelectRegion?"完成框选":"框选区域";
  status.Text=surface.SelectRegion?"在左侧原图拖动框选，再点击识别选区。":"点击原图中的文字可选中对应识别结果。";};
 // Mirrors the text selection onto the image. -1 turns the highlight off once the text differs
 // from the document, and a minimum length of 1 lets a bare caret still mark a spot.
 text.SelectionChanged+=(_,__)=>{
  surface.HighlightStart=text.Text==currentDocument?.Text?text.SelectionStart:-1;
  surface.HighlightLength=Math.Max(1,text.SelectionLength);surface.InvalidateVisual();};
 // Output actions use the current selection if there is one, otherwise the whole text.
 Func<string> outputText=()=>text.SelectionLength>0?text.SelectedText:text.Text;
 var copy=new Button{Content="复制选中文字 / 全部",IsEnabled=false};actions.Children.Add(copy);
 var paste=new Button{Content="以纯文本粘贴",IsEnabled=false};actions.Children.Add(paste);
 var enqueue=new Button{Content="选中文字 / 全部入队",IsEnabled=false};actions.Children.Add(enqueue);
 var saveText=new Button{Content="保留为图片搜索文字",ToolTip="随原图保存，之后可用这些文字搜索图片；不保存敏感识别结果"};actions.Children.Add(saveText);
 var clearText=new Button{Content="移除搜索文字"};actions.Children.Add(clearText);
 // Saving is ignored until a non-blank result exists; clearing always saves an empty string
 // through the same routine.
 saveText.Click+=async(_,__)=>{if(!text.IsReadOnly&&!string.IsNullOrWhiteSpace(text.Text))
  await SaveOcrSearch(item,text.Text,status);};
 clearText.Click+=async(_,__)=>await SaveOcrSearch(item,"",status);
 var close=new Button{Content="关闭",IsCancel=true};actions.Children.Add(close);
 var dialog=Dialog("本地图片文字识别",980,650,body,420,320);
 System.Windows.Automation.AutomationProperties.SetName(text,"OCR 校对与处理预览");
 // Each pair gives a button label and the operation key passed to TextTools.Clean. The replacement
 // runs inside BeginChange/EndChange so it forms one undo unit.
 foreach(var (label,operation) in new[]{("去空行","empty"),("逐行去重","unique"),("清理空白","trim")}){
  var button=new Button{Content=label,Padding=new System.Windows.Thickness(9,5,9,5)};
  button.Click+=(_,__)=>{
   if(locked||exiting||text.IsReadOnly)return;
   // The text is replaced only when cleaning actually changes it, but the status message is set
   // either way.
   var cleaned=TextTools.Clean(text.Text,operation);if(cleaned!=text.Text){text.BeginChange();
    text.SelectAll();text.SelectedText=cleaned;text.Select(0,0);text.EndChange();}
   status.Text="已处理本次识别文字 · 可撤销，确认后再输出。";text.Focus();};
  tools.Children.Add(button);}
 var mergeLines=new Button{Content="合并断行",ToolTip="按标点和空行整理；不适合代码，可撤销"};tools.Children.Add(mergeLines);
 // Merging changes the text, so the TextChanged handler detaches the image mapping until undo or
 // restore brings back the exact recognized text.
 mergeLines.Click+=(_,__)=>{if(text.IsReadOnly)return;string v=OcrTextLayout.MergeParagraphs(text.Text);
  text.BeginChange();text.SelectAll();text.SelectedText=v;text.Select(0,0);text.EndChange();
  status.Text="已合并断行，请校对。文字布局已变化，恢复原行后可重新定位原图。";};
 var restore=new Button{Content="恢复识别原行"};tools.Children.Add(restore);
 // Writing back the original lines makes the text equal the document again, which re-attaches the
 // mapping.
 restore.Click+=(_,__)=>{if(text.IsReadOnly)return;text.BeginChange();text.SelectAll();text.SelectedText=currentOriginalText;
  text.Select(0,0);text.EndChange();status.Text="已恢复识别原行，可撤销；点选文字可在原图定位。";};
 var presets=new Button{Content="动作预设",Padding=new System.Windows.Thickness(9,5,9,5)};
 presets.Click+=(_,__)=>{if(!locked&&!exiting)ShowActionPresets(dialog,text);};tools.Children.Add(presets);
 tools.Children.Add(new Button{Content="撤销",Command=ApplicationCommands.Undo,CommandTarget=text,
  ToolTip="Ctrl+Z",Padding=new System.Windows.Thickness(9,5,9,5)});
 tools.Children.Add(new Button{Content="重做",Command=ApplicationCommands.Redo,CommandTarget=text,
  ToolTip="Ctrl+Y",Padding=new System.Windows.Thickness(9,5,9,5)});
 // One token source serves the whole dialog. On close it is cancelled if a run is in flight, and
 // that run disposes it in its finally block; otherwise it is disposed at once.
 System.Threading.CancellationTokenSource cancellation=new();
 bool closed=false,finished=false,recognizing=false;
 dialog.Closed+=(_,__)=>{closed=true;if(!finished)cancellation.Cancel();else cancellation.Dispose();
  text.Clear();surface.Clear();currentDocument=null;currentOriginalText="";original=null;};
 close.Click+=(_,__)=>dialog.Close();
 // Recomputes the output buttons and attaches the document to the surface only on an exact text
 // match, so any edit detaches it.
 text.TextChanged+=(_,__)=>{bool has=!text.IsReadOnly&&!string.IsNullOrWhiteSpace(text.Text);
  copy.IsEnabled=paste.IsEnabled=enqueue.IsEnabled=has;
  surface.Document=currentDocument!=null&&text.Text==currentDocument.Text?currentDocument:null;surface.InvalidateVisual();};
 // The text is wrapped as an output clip derived from the image. Nothing is queued if the source
 // image has left history, and queue.Add returning false is reported as a full queue.
 enqueue.Click+=(_,__)=>{if(!locked&&!exiting&&!sending&&!string.IsNullOrWhiteSpace(outputText())){
  var outputClip=BelvoFen.Clip.TextOutput(item,outputText());if(!outputClip.HasSources(history.Items)){
   status.Text="原图已清理，校对结果未加入队列。";return;}if(!queue.Add(outputClip)){status.Text="队列已满，请先处理现有条目。";return;}queueCollapsed=false;
   UpdateQueue();status.Text="已加入校对后的文字 · 仅在内存中排队，尚未发送。";}};
 copy.Click+=(_,__)=>{if(!string.IsNullOrWhiteSpace(outputText())){
  CopyOutput(item,outputText());status.Text=preview?"演示模式不访问系统剪贴板":StatusText.Text;}};
 // The source check runs first so a cleared image never produces output, and the dialog is closed
 // before the send is awaited.
 paste.Click+=async(_,__)=>{if(locked||exiting||sending||string.IsNullOrWhiteSpace(outputText()))return;
  var outputClip=BelvoFen.Clip.TextOutput(item,outputText());
  if(!outputClip.HasSources(history.Items)){status.Text="原图已清理，校对结果未输出。";return;}dialog.Close();
  await Send(outputClip,true,lastTarget,lastTargetPid,true);};
 // Refuses overlapping runs and runs after close, lock or exit. During a run the box is read-only,
 // every tool and output button is disabled, and the previous result is cleared.
 async System.Threading.Tasks.Task recognize(bool local){if(recognizing||closed||locked||exiting)return;
  recognizing=true;finished=false;text.IsReadOnly=true;tools.IsEnabled=false;copy.IsEnabled=paste.IsEnabled=enqueue.IsEnabled=region.IsEnabled=recognizeRegion.IsEnabled=recognizeAll.IsEnabled=false;
  // A region run uses the current selection, while a full run clears the selection.
  status.Text="正在本机识别…关闭窗口可取消。";System.Windows.Rect area=local?surface.Selection:System.Windows.Rect.Empty;if(!local)surface.Selection=System.Windows.Rect.Empty;
  text.Clear();surface.Document=null;currentDocument=null;currentOriginalText="";surface.InvalidateVisual();
  // Region runs crop the decoded original and re-encode it; full runs pass the stored PNG bytes
  // unchanged.
  try{var input=local?ImageEdits.Encode(ImageEdits.Crop(original,area)):item.Png;
   var recognized=await System.Threading.Tasks.Task.Run(()=>LocalOcr.RecognizeDetailed(input,cancellation.Token));
   // Word bounds from a crop are relative to it, so each is shifted by the origin
   // OcrTextLayout.Crop returns. For example, with an origin of (0,130), a word at y=5 in the crop
   // lands at y=135 in the original.
   if(local){var @base=OcrTextLayout.Crop(area,original.PixelWidth,original.PixelHeight);foreach(var word in recognized.Words)word.Bounds.Offset(@base.X,@base.Y);}
   // The result is dropped without a message if, during the await, the window closed, the app
   // locked or began exiting, or cancellation was requested.
   var value=recognized.Text;if(closed||locked||exiting||cancellation.IsCancellationRequested)return;
   // A source image removed from history while recognition ran causes the result to be discarded
   // rather than shown.
   if(!item.HasSources(history.Items)){status.Text="原图已清理，识别结果已丢弃。请关闭窗口后选择仍保留的图片。";return;}
   currentDocument=recognized;currentOriginalText=value;surface.Document=currentDocument;
   surface.SelectRegion=false;region.Content="框选区域";text.Text=value;
   // Switching IsUndoEnabled off and on empties the undo stack, so undo cannot step back past the
   // fresh result to an empty box.
   text.IsReadOnly=false;text.IsUndoEnabled=false;text.IsUndoEnabled=true;tools.IsEnabled=true;
   copy.IsEnabled=paste.IsEnabled=enqueue.IsEnabled=!string.IsNullOrWhiteSpace(value);
   status.Text=string.IsNullOrWhiteSpace(value)?"没有识别到文字。请尝试更清晰的图片。":"识别完成 · 点选原图文字对照；输出优先使用选中文字。修改文字后定位暂停，恢复原行可重新定位。";text.Focus();}
  catch(OperationCanceledException){}catch(Exception ex){if(!closed&&!locked&&!exiting&&!cancellation.IsCancellationRequested)
   status.Text=ex is System.InvalidOperationException?ex.Message:"本地识别失败，图片可能损坏或系统识别组件不可用。原图保持不变。";}
  finally{recognizing=false;finished=true;if(closed)cancellation.Dispose();else if(!locked&&!exiting){
   // The buttons come back only if the window is still open and the app is neither locked nor
   // exiting; the region button again needs a selection of at least 1×1.
   region.IsEnabled=recognizeAll.IsEnabled=true;recognizeRegion.IsEnabled=!surface.Selection.IsEmpty&&surface.Selection.Width>=1&&surface.Selection.Height>=1;}}}
 recognizeRegion.Click+=async(_,__)=>await recognize(true);
 recognizeAll.Click+=async(_,__)=>await recognize(false);
 // A whole-image run starts once the dialog has loaded.
 dialog.Loaded+=async(_,__)=>await recognize(false);
 // The ocrguard probe subscribes after the first Loaded handler, so it removes the source from
 // history while that run is awaiting. It waits up to 500 × 20 ms = 10 s, then records whether the
 // result was discarded and the queue size held, and saves a screenshot.
 if(preview&&previewMode.Contains("ocrguard")&&!string.IsNullOrWhiteSpace(previewPath)){
  dialog.Loaded+=async(_,__)=>{
   int queueBefore=queue.Items.Count;history.Items.Remove(item);
   for(int i=0;i<500&&!finished;i++)await System.Threading.Tasks.Task.Delay(20);
   bool discarded=finished&&text.Text.Length==0&&text.IsReadOnly&&!tools.IsEnabled&&!copy.IsEnabled&&
    !paste.IsEnabled&&!enqueue.IsEnabled&&status.Text.Contains("识别结果已丢弃");
   dialog.UpdateLayout();var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth),
    (int)Math.Ceiling(dialog.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);
   image.Render(dialog);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
   encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
   using(var stream=System.IO.File.Create(previewPath))encoder.Save(stream);
   System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath,"txt"),new[]{"engineFinished="+finished,"removedSourceResultDiscarded="+discarded,
    "queueUnchanged="+(queue.Items.Count==queueBefore),"Scope: real local OCR engine with synthetic source removal during await; WPF event/layout probe, not native deletion or lock acceptance."});
   dialog.Close();};}
 // The ocrcancel probe closes the dialog from Loaded while recognition is pending and waits up to
 // 10 s. It records the cancellation and checks that no late result, status or queue change
 // appeared; its task is kept in ocrProbeCompletion.
 if(preview&&previewMode.Contains("ocrcancel")&&!string.IsNullOrWhiteSpace(previewPath)){
  Func<System.Threading.Tasks.Task> probe=async()=>{int queueBefore=queue.Items.Count;
   var token=cancellation.Token;bool pending=!finished;var priorStatus=status.Text;dialog.Close();
   for(int i=0;i<500&&!finished;i++)await System.Threading.Tasks.Task.Delay(20);
   bool noResultApplied=text.Text.Length==0&&text.IsReadOnly&&!tools.IsEnabled&&!copy.IsEnabled&&
    !paste.IsEnabled&&!enqueue.IsEnabled;
   System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath,"txt"),new[]{
    "closedBeforeCompletion="+pending,"cancellationRequested="+token.IsCancellationRequested,"taskFinished="+finished,
    "noLateResult="+noResultApplied,"noLateStatus="+(status.Text==priorStatus),
    "queueUnchanged="+(queue.Items.Count==queueBefore),"sourceRetained="+item.HasSources(history.Items),
    "Scope: real local OCR task scheduled, window closed from Loaded event before await continuation; not native click or real lock acceptance."});};
  dialog.Loaded+=(_,__)=>ocrProbeCompletion=probe();}
 // The ocrreview probe waits for the first run, then checks the mapping, merge and undo. It then
 // runs a region over the band y 130–270, whose words must all fall inside it, and a final full
 // run before writing the checks and a screenshot.
 if(preview&&previewMode.Contains("ocrreview")&&!string.IsNullOrWhiteSpace(previewPath)){
  dialog.Loaded+=async(_,__)=>{while(!finished)await System.Threading.Tasks.Task.Delay(25);
   var checks=new System.Collections.Generic.List<string>();Action<bool,string> check=(ok,name)=>checks.Add((ok?"PASS ":"FAIL ")+name);
   check(currentDocument!=null&&currentDocument.Words.Count>0,"OCR exposes text positions");check(scene!="程序员"||text.TextWrapping==TextWrapping.NoWrap,"Programmer scene preserves recognized lines");
   string before=text.Text;mergeLines.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
   check(text.Text==OcrTextLayout.MergeParagraphs(before),"Paragraph cleanup is explicit");
   // The mapping checks run only when merging actually changed the text.
   if(text.Text!=before){check(surface.Document==null,"Edited text suspends spatial mapping");text.Undo();
    check(text.Text==before&&surface.Document!=null,"Undo restores text and spatial mapping");}
   surface.Selection=new System.Windows.Rect(0,130,600,140);await recognize(true);check(currentDocument!=null&&currentDocument.Words.Count>0&&
    currentDocument.Words.All(w=>w.Bounds.Y>=130&&w.Bounds.Bottom<=270),"Region OCR maps positions into original image coordinates");
   check(currentDocument!=null&&!currentDocument.Text.Contains("2026"),"Region OCR excludes text outside selected area");
   await recognize(false);
   System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath,"txt"),checks);dialog.UpdateLayout();
   var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)dialog.ActualWidth,(int)dialog.ActualHeight,96,96,
    System.Windows.Media.PixelFormats.Pbgra32);image.Render(dialog);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
   encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
   using(var stream=System.IO.File.Create(previewPath))encoder.Save(stream);dialog.Close();};}
 // ShowDialog blocks until the window closes; the Closed handler then clears the text, the image
 // and the result references.
 dialog.ShowDialog();}
}
