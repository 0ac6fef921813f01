/*
 * Builds the menus behind the two settings buttons and keeps the three capture-privacy buttons
 * enabled and labelled from shared window flags: ready, locked, exiting, listener, preview,
 * paused, temporary and ignoreOnce. InitializePrivacyControls attaches the menus and then calls
 * UpdatePrivacyControls, which hands each button's state text to SetPrivacyControl.
 * RunPreviewSwitchChecks fills history with 1000 synthetic clips and times how long preview
 * switching takes. It checks that the preview matches the selection and that the records stay
 * unchanged, then writes its log beside previewPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using Markdig;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
namespace BelvoFen {
 public partial class MainWindow:Window{
  /// <summary>
  /// Clears history, queue, filter and search first, so existing records are discarded. settle
  /// waits for the dispatcher to reach ApplicationIdle and then forces layout, so "total" timings
  /// include rendering. Any exception turns into a FAIL line and a false result, and the finally
  /// block writes the log in every case.
  /// </summary>
  async Task<bool> RunPreviewSwitchChecks(){var log=new List<string>();var samples=new Dictionary<string,List<double>>();Action<string,double>record=delegate(string name,double value){List<double>values;if(!samples.TryGetValue(name,out values)){values=new List<double>();samples.Add(name,values);}values.Add(value);};Func<Task>settle=async delegate{await this.Dispatcher.InvokeAsync(delegate{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);this.UpdateLayout();};try{history.Items.Clear();queue.Clear();filter="全部";SearchBox.Clear();for(int i=0;i<1000;i++)history.Items.Add(new Clip{Text="needle common item "+i+" "+new string('字',1200),Source="Synthetic",Created=DateTime.UtcNow.AddSeconds(-i)});Refresh();HistoryList.SelectedIndex=0;previewOpen=previewPinned=true;ApplyPreviewLayout();await settle();
    // "adjacent" alternates indices 0 and 1, "sequential" walks indices 2 to 61, and "longText"
    // first grows every text to 6000 characters and then walks the same way. Twelve warm-up
    // toggles run before samples are cleared. Percentiles come from the sorted samples: with 60
    // samples, the median is element 30 and p95 is element (int)(59*.95)=56.
    foreach(string scenario in new[]{"adjacent","sequential","longText"}){if(scenario=="longText")for(int i=0;i<history.Items.Count;i++)history.Items[i].Text="长文预览 "+i+" "+new string('字',6000);if(scenario=="longText")Refresh();string[] original=history.Items.Select(x=>x.Text).ToArray();HistoryList.SelectedIndex=0;await settle();for(int i=0;i<12;i++){HistoryList.SelectedIndex=i%2;await settle();}samples.Clear();for(int i=0;i<60;i++){Stopwatch total=Stopwatch.StartNew();HistoryList.SelectedIndex=scenario=="adjacent"?i%2:i+2;record("handler",total.Elapsed.TotalMilliseconds);await settle();record("total",total.Elapsed.TotalMilliseconds);if(DetailText.Text!=selected.Text||!FavoriteContentCopy.IsVisible||!FavoriteContentQueue.IsVisible||!FavoriteContentPaste.IsEnabled)throw new InvalidOperationException("预览正文与选中记录不一致");}if(!history.Items.Select(x=>x.Text).SequenceEqual(original)||(string)ClipboardCodec.Output(selected,true,null).GetData(DataFormats.UnicodeText)!=selected.Text)throw new InvalidOperationException("原记录或粘贴正文变化");foreach(var k in samples){double[] values=k.Value.OrderBy(x=>x).ToArray();log.Add("METRIC scenario="+scenario+" stage="+k.Key+" medianMs="+values[values.Length/2].ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+" p95Ms="+values[(int)((values.Length-1)*.95)].ToString("F3",System.Globalization.CultureInfo.InvariantCulture));log.Add("SAMPLES scenario="+scenario+" stage="+k.Key+" ms="+string.Join(",",k.Value.Select(x=>x.ToString("F3",System.Globalization.CultureInfo.InvariantCulture))));}log.Add("PASS "+scenario+" 60 次切换正文及操作状态正确，原记录和粘贴全文保留");}return true;}catch(Exception ex){log.Add("FAIL "+ex);return false;}finally{File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath,"checks.txt"),log);}}
  /// <summary>
  /// The custom placement lines up the menu's right edge with the button's right edge and sets it 6
  /// pixels above the button. The menu is filled once here and refilled on every opening.
  /// </summary>
  void InitializePrivacyControls(){foreach(Button button in new[]{SettingsMenuButton,CompactSettingsButton}){ContextMenu menu=new ContextMenu{PlacementTarget=button,Placement=PlacementMode.Custom};menu.CustomPopupPlacementCallback=delegate(Size size,Size target,Point offset){return new[]{new CustomPopupPlacement(new Point(target.Width-size.Width,-size.Height-6),PopupPrimaryAxis.Vertical)};};button.ContextMenu=menu;button.ContextMenuOpening+=delegate{PopulateAppMenu(menu);};PopulateAppMenu(menu);}UpdatePrivacyControls();}
  /// <summary>
  /// Returns early while PauseCaptureButton is still null. Pause needs the listener or preview to
  /// be active, and ignore-next-copy is disabled while capture is paused.
  /// </summary>
  void UpdatePrivacyControls(){if(PauseCaptureButton==null)return;bool interactive=ready&&!locked&&!exiting;PauseCaptureButton.IsEnabled=interactive&&(listener||preview);IgnoreCaptureButton.IsEnabled=interactive&&!paused;TemporaryCaptureButton.IsEnabled=interactive;PauseCaptureGlyph.Data=paused?DesignIcons.Play:DesignIcons.Pause;SetPrivacyControl(PauseCaptureButton,paused,paused?"恢复记录":"暂停记录",paused?"从下一次复制开始记录，暂停期间的内容不会补录":"暂停自动采集，已有历史保持不变");SetPrivacyControl(IgnoreCaptureButton,ignoreOnce.Armed,ignoreOnce.Armed?"取消忽略下一次复制":"忽略下一次复制",ignoreOnce.Armed?"正在等待下一次外部复制；点击取消":"跳过下一次外部复制后自动恢复，不读取该次内容");SetPrivacyControl(TemporaryCaptureButton,temporary,temporary?"结束临时模式":"临时模式",temporary?"临时记录在锁屏或退出后清除，结束此模式不会将它们保存到历史":"新记录在锁屏或退出后清除，已有历史保持不变");}
  /// <summary>
  /// ItemStatus is "active" or empty so assistive tools can report the toggle state. The tooltip
  /// puts name and detail on two lines.
  /// </summary>
  static void SetPrivacyControl(Button button,bool active,string name,string detail){AutomationProperties.SetItemStatus(button,active?"active":"");button.ToolTip=name+"\n"+detail;AutomationProperties.SetName(button,name);}
 }
}
