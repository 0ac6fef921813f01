/*
 * Drives the window's privacy controls through a scripted self-check, and offers an offline dialog
 * that decodes a QR code from the selected item's image. RunPrivacyControlsProbe resets window
 * state and snapshots the encoded history and selection. It then raises Click events, resizes the
 * window and edits the sidebar catalog, recording PASS/FAIL lines and saving PNG snapshots through
 * the two capture helpers. It restores the default sidebar and throws if any line failed.
 * QrImage_Click builds a dialog whose Loaded handler decodes off the UI thread, gated by
 * recognitionGate, and enables copy and queue only for an accepted result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen {
public partial class MainWindow:Window{
/// <summary>
/// Each step relies on the state left by the one before it (paused, temporary, ignoreOnce, sidebar
/// order, window size), so reordering steps changes what later checks see.
/// </summary>
async Task RunPrivacyControlsProbe(){
var checks=new List<string>();
// The whole result list is rewritten after every check, so the text file beside previewPath holds
// every result so far even if a later step throws.
Action<bool,string> check=(ok,name)=>{checks.Add((ok?"PASS ":"FAIL ")+name);File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);};
// Hiding tools and forcing 500×700 gives a known layout for the size and parent checks that
// follow.
preferences.ShowTools=false;ApplyQuickPanel();Width=500;Height=700;
// Clears the queue, both mode flags and any armed ignore, and sets the baseline status, so the
// first checks can expect every control to be inactive.
queue.Clear();UpdateQueue();paused=temporary=false;ignoreOnce.Clear();SetStatus("记录中 · 本地加密保存",false);
// The delay plus UpdateLayout lets measure and arrange run, so ActualWidth and ActualHeight are
// current before they are compared.
await Task.Delay(150);UpdateLayout();
var records=history.Items.Select(Codec.Encode).ToArray();var selectedRecord=selected;
var controls=new[]{PauseCaptureButton,IgnoreCaptureButton,TemporaryCaptureButton};
// Pause is expected in CountActions rather than SidebarTools, and the sidebar order must equal the
// defaults with "pause" filtered out.
check(controls.Where(x=>x!=PauseCaptureButton).All(x=>x.Parent==SidebarTools&&x.IsVisible)&&
PauseCaptureButton.Parent==CountActions&&
CurrentSidebarActions().SequenceEqual(SidebarLayout.Defaults.Where(x=>x!="pause")),
    "Privacy controls are ordinary configurable toolbar entries");
// Exact double equality: the bar must measure exactly 36 and each of the three buttons exactly 28
// by 28.
check(CompactToolBar.ActualHeight==36&&controls.All(x=>x.ActualWidth==28&&x.ActualHeight==28),"Privacy shortcuts preserve the 36 DIP bottom bar and compact hit targets");
check(controls.All(x=>x.IsEnabled&&AutomationProperties.GetItemStatus(x)=="")&&PauseCaptureGlyph.Data==DesignIcons.Pause,"Initial controls are available with clear inactive states");
// Raising ClickEvent runs the button's Click handlers directly, without pointer input.
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
// While paused, the Tag stays "pause" even though the glyph switches to Play and the automation
// name changes, and the ignore button is disabled.
check(paused&&AutomationProperties.GetItemStatus(PauseCaptureButton)=="active"&&Equals(PauseCaptureButton.Tag,"pause")&&PauseCaptureGlyph.Data==DesignIcons.Play&&AutomationProperties.GetName(PauseCaptureButton)=="恢复记录"&&!IgnoreCaptureButton.IsEnabled,
    "Pause retains its stable toolbar key while exposing resume and disabling ignore");
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(!paused&&PauseCaptureGlyph.Data==DesignIcons.Pause&&IgnoreCaptureButton.IsEnabled,"Resume restores capture controls");
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(temporary&&AutomationProperties.GetItemStatus(TemporaryCaptureButton)=="active"&&ModeBadge.Text=="仅内存","Temporary shortcut invokes the original mode with an explicit active state");
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(!temporary&&AutomationProperties.GetItemStatus(TemporaryCaptureButton)=="","Temporary mode can be turned off without altering existing history");
IgnoreCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(ignoreOnce.Armed&&AutomationProperties.GetItemStatus(IgnoreCaptureButton)=="active"&&AutomationProperties.GetName(IgnoreCaptureButton)=="取消忽略下一次复制","Ignore shortcut arms one external copy and exposes cancellation");
uint sequence=Native.GetClipboardSequenceNumber()+1;
// Consume with the second argument true must return false and leave the ignore armed; the next
// call with false must consume it.
check(!ignoreOnce.Consume(sequence,true)&&ignoreOnce.Armed,"Application-owned clipboard writes do not consume the one-time ignore");
check(ignoreOnce.Consume(sequence,false)&&!ignoreOnce.Armed,"The next external sequence consumes the one-time ignore");
// The highlight check below depends on this status update, so the ignore highlight is expected to
// follow SetStatus rather than Consume.
SetStatus("已忽略一次复制，未读取内容；记录已自动恢复。",false);
check(AutomationProperties.GetItemStatus(IgnoreCaptureButton)=="","Ignore highlight clears after the original consume path updates status");
// Two clicks: the first arms the ignore, the second must cancel it.
IgnoreCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
IgnoreCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(!ignoreOnce.Armed&&AutomationProperties.GetItemStatus(IgnoreCaptureButton)=="","Clicking an armed shortcut cancels one-time ignore");
// Arms the ignore again so the pause click that follows can be checked for disarming it.
IgnoreCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(paused&&!ignoreOnce.Armed&&AutomationProperties.GetItemStatus(IgnoreCaptureButton)=="","Pausing cancels an armed ignore without leaving stale highlighting");
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
Dispatcher.BeginInvoke(new Action(()=>{
check(settingsCenter!=null&&settingsCenter.Window.IsVisible,"Left-click gear opens the actual settings center directly");
if(settingsCenter!=null)settingsCenter.Window.Close();
}),Array.Empty<object>());
CompactSettingsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
// The menu is populated explicitly before opening; the 80 ms delay lets it render before IsOpen
// and its items are checked.
PopulateAppMenu(CompactSettingsButton.ContextMenu);CompactSettingsButton.ContextMenu.IsOpen=true;await Task.Delay(80);
check(CompactSettingsButton.ContextMenu.IsOpen&&CompactSettingsButton.ContextMenu.Items.OfType<MenuItem>().Any(x=>x.Header as string=="退出程序"),"Gear context menu retains the low-frequency exit command");
CompactSettingsButton.ContextMenu.IsOpen=false;
// Every history item must encode to the same bytes as the snapshot, and the selection must be the
// same object.
check(history.Items.Select((x,i)=>Codec.Encode(x).SequenceEqual(records[i])).All(x=>x)&&selectedRecord==selected,"Privacy operations preserve original history bytes and selection");
SetStatus("记录中 · 本地加密保存",false);
UpdateLayout();
CapturePrivacyProbe(Path.ChangeExtension(previewPath,"bottom.png"));
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await Task.Delay(40);
UpdateLayout();
CapturePrivacyProbe(Path.ChangeExtension(previewPath,"temporary.png"));
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
SetStatus("记录中 · 本地加密保存",false);
SidebarToggleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await Task.Delay(80);UpdateLayout();
check(controls.Where(x=>x!=PauseCaptureButton).All(x=>x.Parent==SidebarTools&&x.IsVisible&&x.ActualWidth==32)&&
PauseCaptureButton.Parent==CountActions&&SidebarTools.Orientation==Orientation.Vertical,
    "Expanding moves the same configured privacy buttons into the sidebar order");
// At height 380 both the settings and customize buttons must stay visible.
Height=380;UpdateLayout();await Task.Delay(80);
check(SettingsMenuButton.IsVisible&&CustomizeSidebarButton.IsVisible,"Minimum sidebar height keeps customization and settings accessible");
CapturePrivacyProbe(Path.ChangeExtension(previewPath,"sidebar.png"));
await SaveSidebarActions(SidebarLayout.Tools.Select(x=>x.Key));
UpdateLayout();await Task.Delay(80);
var customizeBounds=CustomizeSidebarButton.TransformToAncestor(this).TransformBounds(new Rect(CustomizeSidebarButton.RenderSize));
var utilityBounds=RailUtilityFooter.TransformToAncestor(this).TransformBounds(new Rect(RailUtilityFooter.RenderSize));
check(SidebarScroller.ScrollableHeight>0&&customizeBounds.Bottom<=utilityBounds.Top+.5&&utilityBounds.Bottom<=ActualHeight,
    "Long sidebar scrolls without pushing privacy controls or settings offscreen");
SidebarToggleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Width=420;UpdateLayout();await Task.Delay(80);
var moreBounds=CompactMoreButton.TransformToAncestor(CompactToolBar).TransformBounds(new Rect(CompactMoreButton.RenderSize));
var compactCustomizeBounds=CompactCustomizeButton.TransformToAncestor(CompactToolBar).TransformBounds(new Rect(CompactCustomizeButton.RenderSize));
var compactSettingsBounds=CompactSettingsButton.TransformToAncestor(CompactToolBar).TransformBounds(new Rect(CompactSettingsButton.RenderSize));
check(CompactMoreButton.IsVisible&&moreBounds.Right<=compactCustomizeBounds.Left+.5&&compactCustomizeBounds.Right<=compactSettingsBounds.Left+.5&&
      compactSettingsBounds.Right<=CompactToolBar.ActualWidth&&CompactToolBar.ActualHeight==36,
    "Narrow overflow retains fixed customization and settings without growing the bar");
// Pauses first, so the overflow menu opened with null arguments can be checked for not listing a
// "pause" entry while the counter button reads as resume.
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
CompactMore_Click(null,null);await Task.Delay(40);
check(!CompactMoreButton.ContextMenu.Items.OfType<MenuItem>().Any(x=>Equals(x.Tag,"pause"))&&
      AutomationProperties.GetName(PauseCaptureButton)=="恢复记录","Overflow does not duplicate the fixed counter pause action");
CompactMoreButton.ContextMenu.IsOpen=false;
PauseCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
check(!paused,"Counter pause button runs the original resume action");
CapturePrivacyProbe(Path.ChangeExtension(previewPath,"overflow.png"));
await SaveSidebarActions(new[]{"temporary","paste","ignore","pause"});
Width=500;Height=700;UpdateLayout();
check(SidebarTools.Children.OfType<Button>().Select(x=>(string)x.Tag).SequenceEqual(new[]{"temporary","paste","ignore"})&&PauseCaptureButton.Parent==CountActions,
    "Privacy commands can move before and between ordinary tools");
CapturePrivacyProbe(Path.ChangeExtension(previewPath,"customized.png"));
var selectedBeforeRemoval=selected;
// Clearing the selection and refreshing the tools must leave all three capture controls enabled;
// the previous selection is restored afterwards if there was one.
HistoryList.SelectedItems.Clear();UpdateSidebarTools();
check(controls.All(x=>x.IsEnabled),"Capture controls remain available without a selected history item");
if(selectedBeforeRemoval!=null)HistoryList.SelectedItem=selectedBeforeRemoval;
CustomizeSidebar_Click(null,null);await Task.Delay(80);
var catalog=sidebarCatalog;
// Single throws unless the catalog's visual tree holds exactly one TextBox, which would end the
// probe with an exception rather than a FAIL line.
PrivacyProbeElements(catalog).OfType<TextBox>().Single().Text="隐私";await Task.Delay(40);
check(PrivacyProbeElements(catalog).OfType<TextBlock>().Count(x=>x.Text=="隐私与记录")==1,"Catalog search exposes a single privacy and capture group");
// Looks up catalog buttons by automation name; Single throws if a name is missing or duplicated.
Button Find(string name)=>PrivacyProbeElements(catalog).OfType<Button>().Single(x=>AutomationProperties.GetName(x)==name);
Find("移除 忽略下一次复制").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await Task.Delay(60);
check(!CurrentSidebarActions().Contains("ignore")&&IgnoreCaptureButton.Parent==null,"Catalog removal detaches the actual privacy button");
// Focus moves to the move-down button before the picker capture, so the image shows the catalog
// with that button focused.
Find("下移 临时模式").Focus();await Task.Delay(40);
CapturePrivacyCatalog(catalog,Path.ChangeExtension(previewPath,"picker.png"));
Find("添加 忽略下一次复制").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await Task.Delay(60);
// Adding appends: after the removal above, "ignore" must come back as the last entry.
check(CurrentSidebarActions().Last()=="ignore","Catalog add restores the selected privacy control");
Find("上移 忽略下一次复制").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await Task.Delay(60);
// One move-up turns temporary, paste, ignore into temporary, ignore, paste.
check(CurrentSidebarActions().SequenceEqual(new[]{"temporary","ignore","paste"})&&PauseCaptureButton.Parent==CountActions,
    "Catalog reorder applies the exact requested privacy order");
CapturePrivacyCatalog(catalog,Path.ChangeExtension(previewPath,"catalog.png"));
catalog.Close();
var saved=CurrentSidebarActions();
// Saves the live preferences, then reloads them, to compare the stored order with the live one.
var savedOk=await vault.SavePreferences(preferences);var loaded=vault.LoadPreferences();
check(savedOk&&loaded.SidebarPrivacyIntegrated&&
      loaded.SidebarActions.SequenceEqual(saved),
    "Custom privacy order persists in the isolated encrypted vault");
// Reads the vault's private "root" field by reflection; if the field is absent, GetField returns
// null and the call chain throws.
var root=(string)typeof(Vault).GetField("root",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(vault);
// While this handle is open, FileShare.Read lets others read settings.dat but not write it, so the
// save below is expected to fail while loading still works.
using(new FileStream(Path.Combine(root,"settings.dat"),FileMode.Open,FileAccess.Read,FileShare.Read)){
 // An encode/decode round trip gives a separate copy, so changing candidate leaves preferences
 // untouched.
 var candidate=Codec.Decode<Preferences>(Codec.Encode(preferences));
 candidate.SidebarActions=new List<string>{"pause"};
 check(!await vault.SavePreferences(candidate)&&vault.LoadPreferences().SidebarActions.SequenceEqual(saved)&&
       CurrentSidebarActions().SequenceEqual(saved),
    "Encrypted vault rejects an unwritable layout without changing stored or live order");
}
await Task.Delay(80);
// Clears paused directly and resets the status before the mode-preservation checks.
paused=false;SetStatus("记录中 · 本地加密保存",false);
// Turns temporary mode on, then removes its tool; the mode and its badge must survive the removal.
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await SaveSidebarActions(new[]{"paste"});
check(temporary&&!CurrentSidebarActions().Contains("temporary")&&ModeBadge.Text=="仅内存",
    "Removing an active tool preserves its recording mode and visible status");
// Re-adding the tool while the mode is still on must restore the active item status.
await SaveSidebarActions(new[]{"temporary","pause","ignore"});
check(AutomationProperties.GetItemStatus(TemporaryCaptureButton)=="active","Re-adding an active tool restores the correct highlight");
TemporaryCaptureButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
// An empty action list is saved and reloaded; IntegratePrivacy must not re-add privacy entries,
// and customize and settings must stay visible.
await SaveSidebarActions(Array.Empty<string>());
var emptyToolbarSaved=await vault.SavePreferences(preferences);
var emptyToolbarLoaded=vault.LoadPreferences();
SidebarLayout.IntegratePrivacy(emptyToolbarLoaded);
check(emptyToolbarSaved&&emptyToolbarLoaded.SidebarActions.Count==0&&SidebarTools.Children.Count==0&&
      CompactSettingsButton.IsVisible&&CompactCustomizeButton.IsVisible,
    "Empty toolbar survives reload without re-adding privacy tools or hiding settings");
// Restores the default sidebar so the probe leaves the layout as it found it.
await SaveSidebarActions(SidebarLayout.Defaults);
SetStatus("记录中 · 本地加密保存",false);
File.WriteAllLines(Path.ChangeExtension(previewPath,"txt"),checks);
// Failures are collected first and raised once, so the text file always lists every check.
if(checks.Any(x=>x.StartsWith("FAIL")))throw new InvalidOperationException("Privacy control checks failed.");
}
/// <summary>
/// Depth-first pre-order walk of the visual tree, yielding the node itself first; children reached
/// only through the logical tree are not visited, and each call walks the tree again.
/// </summary>
static IEnumerable<DependencyObject> PrivacyProbeElements(DependencyObject node){yield return node;for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in PrivacyProbeElements(VisualTreeHelper.GetChild(node,i)))yield return child;}
/// <summary>
/// Renders the window's content at 96 DPI, rounding its size up with Ceiling, and writes a PNG; the
/// cast throws if Content is not a FrameworkElement.
/// </summary>
static void CapturePrivacyCatalog(Window window,string path){
window.UpdateLayout();var element=(FrameworkElement)window.Content;
var bitmap=new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),(int)Math.Ceiling(element.ActualHeight),96,96,PixelFormats.Pbgra32);
bitmap.Render(element);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
using(var f=File.Create(path))encoder.Save(f);
}
/// <summary>
/// Same capture as CapturePrivacyCatalog, applied to this window's content.
/// </summary>
void CapturePrivacyProbe(string path){
UpdateLayout();var element=(FrameworkElement)Content;
var bitmap=new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),(int)Math.Ceiling(element.ActualHeight),96,96,PixelFormats.Pbgra32);
bitmap.Render(element);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
using(var f=File.Create(path))encoder.Save(f);
}
// Lets one QR recognition run at a time across dialogs.
readonly System.Threading.SemaphoreSlim recognitionGate=new System.Threading.SemaphoreSlim(1,1);
void QrImage_Click(object sender,RoutedEventArgs e){
// Returns without a dialog when there is no selected item or image, or while the window is locked
// or exiting.
var item=selected;if(item?.Png==null||locked||exiting)return;
var panel=new DockPanel{Margin=new Thickness(20)};
var status=new TextBlock{Text="正在本地识别二维码…不会自动打开链接或执行内容。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
DockPanel.SetDock(status,Dock.Top);panel.Children.Add(status);
var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
var text=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
 Padding=new Thickness(12)};panel.Children.Add(text);
AutomationProperties.SetName(text,"二维码识别结果");
var copy=new Button{Content="复制结果",IsEnabled=false};var add=new Button{Content="加入队列",IsEnabled=false};
var close=new Button{Content="关闭",IsCancel=true};
buttons.Children.Add(copy);buttons.Children.Add(add);buttons.Children.Add(close);
var dialog=Dialog("二维码识别 · 离线",620,430,panel,420,320);
// closed is set when the dialog closes and is checked after each await, so a result arriving after
// closing is not written to the dialog.
bool closed=false;close.Click+=(_,__)=>dialog.Close();dialog.Closed+=(_,__)=>closed=true;
// Copies whatever the result box holds when the button is pressed.
copy.Click+=(_,__)=>CopyOutput(item,text.Text);
add.Click+=(_,__)=>{queue.Add(item);UpdateQueue();};
// Runs once the modal dialog has loaded; ShowDialog's nested message loop is what lets this async
// handler continue.
dialog.Loaded+=async(_,__)=>{
// Waits while another dialog holds the gate; the finally releases it on every path, including the
// early returns.
await recognitionGate.WaitAsync();
try{
if(closed)return;
// The QR code itself is decoded (text recognition would return the printed characters, not the
// code's content), off the UI thread. Decoding gets 12 seconds; a decode that runs longer is not
// cancelled, its result is simply ignored.
var recognition=Task.Run(()=>QrTools.Decode(item.Png));
// On timeout the gate is released even though the decode task keeps running.
if(await Task.WhenAny(recognition,Task.Delay(12000))!=recognition){status.Text="识别超时，已取消；剪贴板历史未被修改。";return;}
if(closed)return;
string value=await recognition;
if(closed)return;
// Null or whitespace counts as nothing found, and both buttons stay disabled.
if(string.IsNullOrWhiteSpace(value)){
 text.Text="未识别到二维码。";status.Text="没有识别到二维码，图片和记录未被修改。";return;
}
// The limit is twice Clip.MaximumTextCharacters: with a limit of 1000, a 2001-character result is
// rejected, while 2000 is shown.
if(value.Length>BelvoFen.Clip.MaximumTextCharacters*2){
 text.Text="识别结果超过编辑限制，已拒绝显示或加入队列。";
 status.Text="识别结果过大，已拒绝；图片和记录未被修改。";return;
}
text.Text=value;status.Text="已识别。以上字节来自原始二维码，未被改写。";
// Copy and queue become usable only here, after a non-empty result within the limit.
copy.IsEnabled=add.IsEnabled=true;
}catch(Exception){if(!closed){text.Text="识别失败。";status.Text="二维码识别未能完成，未修改任何记录。";}}
finally{recognitionGate.Release();}
};
// Blocks until the dialog closes; recognition continues through the Loaded handler inside the
// modal loop.
dialog.ShowDialog();
}
}
}
