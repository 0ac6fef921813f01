/*
 * Builds PNG snapshots of the window, attaches source-application icons to history clips, runs a
 * scripted preview-mode check of status feedback, shows delimited text as a read-only table in the
 * pinned detail view, and drives the tag filter menus. Icon work reads image data on a background
 * task and then applies it on the UI thread. After every await it gives up if the window is
 * locked, exiting or importing, or if SourceIcons.Revision changed. The tag handlers set tagFilter
 * and call Refresh, and UpdateTagFilter mirrors that field in the chip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen {
/// <summary>主窗口交互逻辑</summary>
public partial class MainWindow:Window {
 /// <summary>
 /// UpdateLayout runs first so the ActualWidth and ActualHeight used here are current. The bitmap
 /// covers the content plus its margins, so content 300 wide with 10 on each side gives 320 pixels,
 /// and Math.Ceiling rounds fractional sizes up. The Viewbox is placed at the content's visual
 /// offset so the brush samples exactly the content area, painted over a full rectangle of the
 /// window background.
 /// </summary>
 static void CaptureSnippet(Window window,string path){
  window.UpdateLayout();var content=(FrameworkElement)window.Content;var m=content.Margin;
  double width=content.ActualWidth+m.Left+m.Right,height=content.ActualHeight+m.Top+m.Bottom;
  var visual=new DrawingVisual();using(var d=visual.RenderOpen()){
   d.DrawRectangle(window.Background,null,new Rect(0,0,width,height));
   d.DrawRectangle(new VisualBrush(content){ViewboxUnits=BrushMappingMode.Absolute,
    Viewbox=new Rect(VisualTreeHelper.GetOffset(content).X,VisualTreeHelper.GetOffset(content).Y,content.ActualWidth,content.ActualHeight)},
    null,new Rect(m.Left,m.Top,content.ActualWidth,content.ActualHeight));
  }
  var bitmap=new RenderTargetBitmap((int)Math.Ceiling(width),(int)Math.Ceiling(height),96,96,PixelFormats.Pbgra32);bitmap.Render(visual);
  var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=System.IO.File.Create(path))encoder.Save(stream);
 }
 /// <summary>
 /// The revision is taken before the background read, so an icon reset that happens during the read
 /// makes the result stale and it is dropped. The entry is found again by source, temporary flag
 /// and fingerprint instead of using the captured object itself.
 /// </summary>
 async Task CaptureSourceIcon(Clip captured,nint owner,uint pid){
  int revision=SourceIcons.Revision;
  byte[] data=await Task.Run(()=>SourceIcons.Read(owner,pid));
  if(data==null||locked||exiting||importApplying||revision!=SourceIcons.Revision)return;
  var current=history.Items.Find(x=>x.Source==captured.Source&&x.Temporary==captured.Temporary&&x.Fingerprint()==captured.Fingerprint());
  if(current!=null)await ApplySourceIcons(current.Source,data,revision,current);
 }
 async Task ApplySourceIcons(string source,byte[] data,int revision,Clip captured=null){
  if(!SourceIcons.Valid(data))return;
  // Targets are the given clip plus every same-source clip (ignoring case) that has no icon yet.
  // ToArray takes a snapshot because the loop awaits between items.
  var targets=history.Items.Where(x=>string.Equals(x.Source,source,StringComparison.OrdinalIgnoreCase)&&(x==captured||!x.HasSourceIcon)).ToArray();
  foreach(var current in targets){
   // Re-checked for each item because each await can let locking, exit, import or an icon reset
   // happen in between.
   if(locked||exiting||importApplying||revision!=SourceIcons.Revision)return;
   if(!history.Items.Contains(current))continue;
   // Size after the swap is current bytes minus any old icon plus the new one, so 1000 bytes with
   // a 200-byte icon and new data of 300 gives 1100. Items over History.MaxItemBytes keep what
   // they have.
   long nextBytes=current.Bytes-(current.SourceIconPng==null?0:current.SourceIconPng.Length)+data.Length;
   if(nextBytes>History.MaxItemBytes)continue;
   PreviewCache.Remove(current.Id);current.SourceIconPng=data;current.NotifyPresentation();queue.SyncMetadata(current);
   // In preview mode nothing is persisted and the loop moves on. Otherwise a failed UpdateResult
   // ends the whole pass.
   if(preview||await history.UpdateResult(current))continue;return;
  }
 }
 // Set while RestoreSourceIcons runs, so a second restore (unlock, startup) does not overlap it.
 bool sourceIconRestorePending;
 /// <summary>
 /// For each distinct source that still has an icon-less clip, it reuses the bytes from a
 /// same-source clip that already has an icon, and only reads from the system when none does. The
 /// pending flag is cleared in finally, so an early return or an exception still allows later
 /// restores.
 /// </summary>
 async Task RestoreSourceIcons(){
  if(preview||locked||exiting||sourceIconRestorePending)return;
  sourceIconRestorePending=true;int revision=SourceIcons.Revision;
  try{
   var sources=history.Items.Where(x=>!x.HasSourceIcon).Select(x=>x.Source).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   foreach(var source in sources){
    if(locked||exiting||importApplying||revision!=SourceIcons.Revision)return;
    var stored=history.Items.FirstOrDefault(x=>string.Equals(x.Source,source,StringComparison.OrdinalIgnoreCase)&&x.HasSourceIcon);
    byte[] data=stored==null?await Task.Run(()=>SourceIcons.ReadForSource(source)):stored.SourceIconPng;
    if(data!=null)await ApplySourceIcons(source,data,revision);
   }
  }finally{sourceIconRestorePending=false;}
 }
 /// <summary>
 /// Each check appends a PASS or FAIL line and throws on failure, so the first failure jumps to the
 /// catch. The catch writes the lines plus the exception to checks.txt beside previewPath, stops
 /// maintenance, and shuts the application down with exit code 1. Returns true only when every
 /// check passed.
 /// </summary>
 async Task<bool> RunStatusFeedbackChecks(){
  var checks=new List<string>();Action<bool,string> check=(ok,name)=>{checks.Add((ok?"PASS ":"FAIL ")+name);if(!ok)throw new InvalidOperationException(name);};
  // 3400 ms is the wait used as "past expiry" for a success message that the checks expect to
  // clear after about three seconds.
  Func<Task> expire=async()=>{await Task.Delay(3400);UpdateLayout();};
  try{
   preferences.Theme=previewMode.Contains("light")?"浅色":"深色";ApplyTheme();
   preferences.ShowTools=false;ApplyQuickPanel();Topmost=false;
   paused=temporary=false;ignoreOnce.Clear();queue.Clear();UpdateQueue();
   maintenance.Start();
   // Encoded bytes of the first clip, compared at the end to prove that status changes never
   // rewrote the record.
   var item=history.Items.First();byte[] original=Codec.Encode(item);
   // 验证普通模式不再叠加常驻状态栏。
   Topmost=true;ClearSubmittedPaste();SetStatus("记录中 · 本地加密保存 · 7 天自动清理",false);UpdatePinnedPasteChrome();UpdateLayout();
   check(StatusBar.Visibility==Visibility.Collapsed&&RootLayout.RowDefinitions[5].Height.Value==0,"置顶时普通记录信息不再强制常驻底部");
   check(WindowPinButton.ToolTip.ToString().Contains("目标："),"自动收起后目标应用仍可从置顶按钮提示查看");
   // 验证供普通模式使用的状态提示。
   SetStatus("已记录 · 当前用户加密保存",false);UpdatePinnedPasteChrome();
   check(StatusBar.Visibility==Visibility.Collapsed,"后续复制记录与定时目标刷新不会重新撑开普通状态栏");
   SetStatus("保存失败，请重试",false);
   check(StatusBar.IsVisible&&StatusText.IsVisible&&StatusText.Text=="保存失败，请重试","置顶时保存失败仍以完整文字显示");
   Topmost=false;UpdatePinnedPasteChrome();SetStatus("已发送粘贴 · 请在目标应用确认结果",true);
   UpdateLayout();
   check(StatusBar.IsVisible&&StatusText.Text=="已发送粘贴 · 请在目标应用确认结果","粘贴成功后立即显示确认提示");
   CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"before.png"));
   await expire();
   check(StatusText.Text!="已发送粘贴 · 请在目标应用确认结果"&&StatusBar.Visibility==Visibility.Collapsed&&RootLayout.RowDefinitions[5].Height.Value==0,"成功提示在约三秒后清除并收回普通模式状态栏");
   CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"after.png"));
   // Two sends 1700 ms apart: 3400 ms after the first one the text must still show, which holds
   // only if the second send restarted the timer.
   SetStatus("已发送粘贴 · 请在目标应用确认结果",true);await Task.Delay(1700);
   SetStatus("已发送粘贴 · 请在目标应用确认结果",true);await Task.Delay(1700);
   check(StatusText.Text=="已发送粘贴 · 请在目标应用确认结果"&&StatusBar.IsVisible,"连续成功提示从最近一次发送重新计时");
   // The hide starts right after the second send, so the 1700 ms hidden here plus the earlier 1700
   // ms reaches the expiry while the window is hidden.
   Hide();await Task.Delay(1700);Show();UpdateLayout();
   check(StatusBar.Visibility==Visibility.Collapsed,"隐藏期间成功提示仍会到期，重新打开不残留旧提示");
   // A failure message set right after a success must survive the success's expiry timer.
   SetStatus("已发送粘贴 · 请在目标应用确认结果",true);SetStatus("目标窗口已变化，已停止发送",false);
   await expire();
   check(StatusText.Text=="目标窗口已变化，已停止发送"&&StatusBar.IsVisible,"旧成功提示的到期时间不会清除后来的失败信息");
   // Passing false keeps this success-with-warning text from expiring.
   SetStatus("已发送粘贴 · 使用统计未更新，请在目标应用确认结果",false);
   await expire();
   check(StatusText.Text.Contains("使用统计未更新")&&StatusBar.IsVisible,"带有异常说明的发送结果继续保留");
   // 验证置顶粘贴的成功、清空与恢复行为。
   Topmost=true;RememberSubmittedPaste(item,false,null);UpdatePinnedPasteChrome();SetStatus("已发送粘贴 · 请在目标应用确认结果",true);
   await expire();
   check(StatusText.Text!="已发送粘贴 · 请在目标应用确认结果"&&StatusText.Visibility==Visibility.Collapsed&&StatusBar.IsVisible&&PasteTargetHint.IsVisible&&RepeatPasteButton.IsVisible&&CanRepeatPaste,
    "置顶时成功文字结束，目标提示和手动重贴仍可用且不显示普通记录文字");
   CaptureUnifiedEditorWindow(this,Path.ChangeExtension(previewPath,"pinned.png"));
   ClearSubmittedPaste();check(Topmost&&StatusBar.Visibility==Visibility.Collapsed,"清除重贴内容后置顶状态栏重新收起");
   // 验证其他提示状态与暂停状态结合后不会误清。
   Topmost=false;paused=true;SetStatus("已暂停记录",false);check(StatusBar.IsVisible&&StatusText.Text=="已暂停记录","暂停记录状态继续显示");
   paused=false;temporary=true;SetStatus("临时模式 · 仅存内存",false);check(StatusBar.IsVisible&&StatusText.Text.Contains("临时模式"),"临时模式状态继续显示");
   // Armed with the current clipboard sequence number so the next copy is the one ignored.
   temporary=false;ignoreOnce.Arm(Native.GetClipboardSequenceNumber());SetStatus("等待忽略下一次复制",false);check(StatusBar.IsVisible&&ignoreOnce.Armed,"一次性忽略的等待状态继续显示");
   ignoreOnce.Clear();check(Codec.Encode(item).SequenceEqual(original)&&queue.Items.Count==0,"提示清除不改写原记录或队列");
   SetStatus("记录中 · 本地加密保存",false);
   maintenance.Stop();
   File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks);return true;
  }catch(Exception e){maintenance.Stop();File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks.Concat(new[]{"FAIL "+e}));quitting=true;Close();Application.Current.Shutdown(1);return false;}
 }
 /// <summary>
 /// Only DockPanels built by BuildTablePreview are handled. Detaching ItemsSource and clearing the
 /// columns drops the grid's hold on the rows.
 /// </summary>
 internal static void ReleaseTablePreview(FrameworkElement view){
  if(view is not DockPanel panel)return;
  foreach(var grid in panel.Children.OfType<DataGrid>()){grid.ItemsSource=null;grid.Columns.Clear();}
 }
 // The table built for the pinned detail and the text it was built from.
 FrameworkElement tableDetail;string tableDetailText;
 /// <summary>
 /// A table is shown only when the preview is open and either pinned or large, and only for a clip
 /// with no image and no files. The old table is removed and released when it should hide or when
 /// the text changed, then rebuilt. DetailText is collapsed only when a table actually exists, so
 /// text that doesn't parse as a table keeps the plain view.
 /// </summary>
 void UpdateTableDetail(Clip item){
  bool show=previewOpen&&(previewPinned||largePreview)&&item!=null&&item.Png==null&&item.Files==null;
  if(tableDetail!=null&&(!show||tableDetailText!=item.Text)){var old=tableDetail;((Panel)old.Parent).Children.Remove(old);tableDetail=null;tableDetailText=null;ReleaseTablePreview(old);}
  if(show&&tableDetail==null){tableDetail=BuildTablePreview(item.Text);if(tableDetail!=null){tableDetailText=item.Text;FavoriteReadingBody.Children.Add(tableDetail);}}
  if(tableDetail!=null)DetailText.Visibility=Visibility.Collapsed;
 }
 /// <summary>
 /// Returns null when TableTools cannot parse rows. The column count and all bound columns come
 /// from the first row.
 /// </summary>
 internal FrameworkElement BuildTablePreview(string text){
  if(!TableTools.TryPreviewRows(text,out var rows))return null;
  var panel=new DockPanel();
  var title=new TextBlock{Text=$"{rows.Count} 行 × {rows[0].Count} 列 · 只读预览，复制和粘贴保留原文",FontSize=12,Margin=new(0,0,0,8),TextWrapping=TextWrapping.Wrap};
  title.SetResourceReference(TextBlock.ForegroundProperty,"Tone8");DockPanel.SetDock(title,Dock.Top);panel.Children.Add(title);
  // MaxHeight estimates 20 plus, for each row, 14 plus 18 per line of its tallest cell, after CRLF
  // and CR are counted as LF, clamped to between 72 and 320. Two rows whose tallest cells have 1
  // and 3 lines give 20+32+68=120.
  var grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,CanUserSortColumns=false,CanUserReorderColumns=false,
   HeadersVisibility=DataGridHeadersVisibility.None,GridLinesVisibility=DataGridGridLinesVisibility.All,BorderThickness=new(1),
   EnableRowVirtualization=true,EnableColumnVirtualization=true,ClipboardCopyMode=DataGridClipboardCopyMode.None,
   HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
   MaxHeight=Math.Max(72,Math.Min(320,20+rows.Sum(row=>14+18*row.Max(value=>value.Replace("\r\n","\n").Replace('\r','\n').Count(c=>c=='\n')+1)))),MinHeight=72,
   FontSize=13,FontFamily=new FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI"),ItemsSource=rows,RowHeight=double.NaN,MinRowHeight=32,SelectionUnit=DataGridSelectionUnit.Cell,
   VerticalAlignment=VerticalAlignment.Top};
  grid.SetResourceReference(Control.BackgroundProperty,"Tone36");grid.SetResourceReference(Control.ForegroundProperty,"Tone3");
  grid.SetResourceReference(Control.BorderBrushProperty,"Tone24");
  grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty,"Tone24");grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty,"Tone24");
  var rowStyle=new Style(typeof(DataGridRow));rowStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));grid.RowStyle=rowStyle;
  var cellStyle=new Style(typeof(DataGridCell));cellStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,6,8,6)));
  // The cell foreground is looked up once here, while the grid's own brushes use resource
  // references that follow theme changes.
  cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(0)));cellStyle.Setters.Add(new Setter(Control.ForegroundProperty,FindResource("Tone3")));
  cellStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));
  var selectedCellTrigger=new Trigger{Property=DataGridCell.IsSelectedProperty,Value=true};selectedCellTrigger.Setters.Add(new Setter(Control.BackgroundProperty,FindResource("MenuHover")));
  cellStyle.Triggers.Add(selectedCellTrigger);grid.CellStyle=cellStyle;
  var textStyle=new Style(typeof(TextBlock));textStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(8,6,8,6)));
  textStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.NoWrap));
  // Wrapping is off and columns stop at 480 wide, so the tooltip bound to the block's own Text
  // shows cell text that gets cut off.
  textStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding("Text"){RelativeSource=new RelativeSource(RelativeSourceMode.Self)}));
  // Each column binds to index i of the row's list, one time only, since the preview is read-only.
  for(int i=0;i<rows[0].Count;i++)grid.Columns.Add(new DataGridTextColumn{Binding=new Binding($"[{i}]"){Mode=BindingMode.OneTime},Width=DataGridLength.SizeToCells,
   MinWidth=100,MaxWidth=480,ElementStyle=textStyle});
  AutomationProperties.SetName(grid,"只读表格预览；完整复制请使用工具栏复制");
  panel.Children.Add(grid);return panel;
 }
 /// <summary>
 /// Null tag arrays count as empty. Duplicates that differ only in case collapse to the first one
 /// seen, then the list is sorted with the default string order.
 /// </summary>
 string[] SavedTags()=>history.Items.SelectMany(x=>x.Tags??Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x).ToArray();
 string tagFilter;
 /// <summary>
 /// The chip text is always rebuilt, but the chip stays hidden while no tag filter is set.
 /// </summary>
 void UpdateTagFilter(){
  TagFilterChip.Content="标签："+tagFilter+" ×";TagFilterChip.Visibility=tagFilter==null?Visibility.Collapsed:Visibility.Visible;
 }
 void ClearTagFilter_Click(object sender,RoutedEventArgs e){tagFilter=null;Refresh();}
 void RowTag_Click(object sender,RoutedEventArgs e){
  if(locked||exiting)return;
  // A sender whose DataContext is not a string sets the filter to null, which clears it. Handled
  // stops the click from reaching the row.
  tagFilter=((FrameworkElement)sender).DataContext as string;Refresh();e.Handled=true;
 }
 void RowTagOverflow_Click(object sender,RoutedEventArgs e){
  var button=(Button)sender;if(button.DataContext is not Clip item)return;
  var menu=new ContextMenu{PlacementTarget=button,Style=(Style)FindResource(typeof(ContextMenu))};
  // Lists only the tags after the first three. Copying to a local gives each menu handler its own
  // tag.
  foreach(var moreTag in item.Tags.Skip(3)){var tag=moreTag;var menuItem=new MenuItem{Header=tag,Style=(Style)FindResource(typeof(MenuItem))};
   menuItem.Click+=(_,__)=>{tagFilter=tag;Refresh();};menu.Items.Add(menuItem);}
  menu.IsOpen=true;e.Handled=true;
 }
 void RowNote_Click(object sender,RoutedEventArgs e){
  if(((FrameworkElement)sender).DataContext is not Clip clip||locked||exiting)return;
  // If the selection did not take, the note is not opened for a clip that is not selected.
  HistoryList.SelectedItem=clip;if(HistoryList.SelectedItem!=clip)return;
  // Text clips open in the output editor with its note shown. Other clips go through Note_Click.
  if(DeveloperTools.IsText(clip)){if(OpenOutputContent(new[]{clip},false)is TextEditorSurface editor)ShowEditorNote(editor);}else Note_Click(sender,e);
  e.Handled=true;
 }
 void OpenTagMenu(object sender,RoutedEventArgs e){
  if(locked||exiting)return;
  var menu=new ContextMenu{PlacementTarget=(FrameworkElement)sender,Style=(Style)FindResource(typeof(ContextMenu))};
  // Checked while no filter is set. Clicking it clears the filter through the same handler as the
  // chip.
  var all=new MenuItem{Header="全部标签",IsCheckable=true,IsChecked=tagFilter==null,Style=(Style)FindResource(typeof(MenuItem))};
  all.Click+=(_,__)=>ClearTagFilter_Click(null,null);menu.Items.Add(all);
  // The check mark compares tags ignoring case, matching how SavedTags merges them.
  foreach(var tagValue in SavedTags()){var tag=tagValue;var item=new MenuItem{Header=tag,IsCheckable=true,IsChecked=string.Equals(tagFilter,tag,StringComparison.OrdinalIgnoreCase),Style=(Style)FindResource(typeof(MenuItem))};
   item.Click+=(_,__)=>{tagFilter=tag;Refresh();};menu.Items.Add(item);}
  menu.Items.Add(new Separator());
  // Enabled only when CanOrganizeSelection allows it. This item and the manage item open the same
  // tag dialog, with true meaning it acts on the selection.
  var organize=new MenuItem{Header="批量调整所选标签…",IsEnabled=CanOrganizeSelection(),Style=(Style)FindResource(typeof(MenuItem))};
  organize.Click+=(_,__)=>ShowTagManagement(true);menu.Items.Add(organize);
  var manage=new MenuItem{Header="管理标签…",Style=(Style)FindResource(typeof(MenuItem))};
  manage.Click+=(_,__)=>ShowTagManagement(false);menu.Items.Add(manage);menu.IsOpen=true;
 }
}
}
