/*
 * Builds the clipboard-history main window and drives its long-running stability check. The
 * constructor opens the vault at the given root, loads preferences and history from it, applies
 * any preview-mode overrides to scene, density and theme, and wires timers, drag and copy hooks
 * and a vault error handler. The check feeds synthetic clipboard data through ClipboardCodec,
 * History and the vault while cycling search, filter, preview, scrolling and the settings window.
 * It shares history, queue, filter and the preview flags with the rest of the window, and it
 * writes timing and resource samples to a log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using Microsoft.Win32;
namespace BelvoFen {
 public partial class MainWindow : Window {
  /// <summary>
  /// Is null when nothing is selected or the selected item is not a Clip.
  /// </summary>
  Clip selected=>HistoryList.SelectedItem as Clip;
  readonly DispatcherTimer historyScrollIdle=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(900)};
  readonly CaptureSkipLog captureSkips=new CaptureSkipLog();
  readonly DispatcherTimer categoryHoverTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)};
  string activeShowShortcut="Ctrl+Alt+V";
  string activeQueueShortcut="Ctrl+Alt+N";
  readonly Dictionary<DeveloperSearchFlags,Button> developerSearchButtons=new();
  readonly List<EditorDraftGuard> editorDrafts=new();
  readonly Dictionary<string,TextEditorSurface> favoriteContentDrafts=new();
  Task favoriteDropCompletion=Task.CompletedTask;
  Task groupProbeCompletion=Task.CompletedTask;
  readonly Dictionary<string,FavoriteListGroup> favoriteListGroups=new();
  Dictionary<int,int> globalNumberIds=new();
  double imagePreviewZoom=double.NaN;
  readonly Dictionary<Window,Clip> referenceWindows=new();
  readonly PasteQueue queue=new();
  readonly DispatcherTimer captureTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
  readonly DispatcherTimer maintenance=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
  Task loading=Task.FromResult(0);
  Task exitAttempt=Task.CompletedTask;
  readonly List<Tuple<Window,bool>> exitOwnedWindows=new();
  string filter="全部";
  Task outputPreviewTask=Task.CompletedTask;
  Task ocrProbeCompletion=Task.CompletedTask;
  readonly Dictionary<string,TextEditorSurface> outputContentDrafts=new();
  double compactWidth=500,previewListShare=.42,normalPreviewWidth=920;
  readonly SelectionOrder selectionOrder=new();
  readonly IgnoreOnce ignoreOnce=new();
  /// <summary>
  /// Both arrays start empty rather than null.
  /// </summary>
  Clip[] viewportKeys=new Clip[0],observedViewport=new Clip[0];
  readonly DispatcherTimer viewportTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(180)};
  string scene="日常办公";
  bool queueCollapsed=true;
  string colorFormat="HEX";
  readonly Dictionary<string,Button> sidebarButtons=new();
  readonly Dictionary<string,TextEditorSurface> newSnippetContentDrafts=new();
  readonly Dictionary<string,TextNoteSurface> textNotes=new();
  readonly Dictionary<string,ThemeColor> themeColors=new();
  // preview is set through reflection by the probes, so it stays a plain non-public field.
  bool preview;
  string previewPath,previewMode;
  double previewDpi;
  readonly Vault vault;
  readonly Preferences preferences;
  ExclusionRule exclusionRule;
  bool ready,paused,temporary,locked,exiting,quitting,sending,isDarkTheme,wrapCode;
  bool groupWritePending,snippetWriting,viewportPending;
  bool previewOpen,previewPinned,largePreview;
  string favoriteGroupFilter,sourceFilter,timeFilter;
  TextEditorSurface activeFavoriteContent;
  // Window handle, the clipboard listener and the tray; set in SourceInitialized and OnLoaded.
  IntPtr handle,lastTarget,startupForeground;
  uint lastTargetPid,expectedSequence,ignoredSequence;
  bool listener,backgroundStartup,captureSaving;
  int captureRetries,maintenanceTicks;
  DateTime? statusMessageExpiresAt;
  DateTime suppressMenuClickUntil;
  System.Windows.Forms.NotifyIcon tray;
  System.Drawing.Icon trayBrandIcon;
  string shortcutRegistrationWarning,globalNumberWarning;
  /// <summary>
  /// The renderDpi argument is only honoured inside the 96–384 range.
  /// </summary>
  public MainWindow(string root,bool isPreview,string path,string mode="",double renderDpi=96) {
   // A root outside the temp directory is rejected in this mode. The check is a case-insensitive
   // prefix match on the full path.
   if(mode=="input-session-validation"
     && !Path.GetFullPath(root).StartsWith(Path.GetTempPath(),StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("输入会话验证只允许使用临时目录。");
   EmbeddedLibraries.Initialize();
   // An out-of-range DPI falls back to 96. For example, 500 becomes 96 and 144 is kept.
   preview=isPreview;previewPath=path;previewMode=mode;previewDpi=renderDpi>=96&&renderDpi<=384?renderDpi:96;
   // The order matters here: history and the exclusion rule both read the preferences that the
   // vault has just loaded.
   vault=new Vault(root);preferences=vault.LoadPreferences();history=new History(vault,preferences);exclusionRule=ExclusionRule.Parse(preferences.ExcludedApps);
   // InitializeComponent must run before any of the calls that touch named controls, such as the
   // search box and the sidebar.
   InitializeComponent();InitializeSearchRefresh();Icon=BrandAssets.WindowIcon;InitializeFilterPanel();InitializeDeveloperSearch();InitializeSidebar();
   dragTempFiles=new DragTempFiles(Path.Combine(root,"drag-output"));
   // Cancels any drag that is in progress once the window is locked or exiting.
   QueryContinueDrag+=(s,e)=>{ if(locked||exiting)e.Action=DragAction.Cancel; };

   InitializeViewportKeys();InitializeAutoScrollBar();Title=Program.WindowTitle;
   System.Windows.DataObject.AddCopyingHandler(this,ProtectTextCopy);
   VersionLabel.Text="v"+typeof(MainWindow).Assembly.GetName().Version.ToString(3);
   scene=SceneTools.Normalize(preferences.Scene);
   wrapCode=preferences.CodeWrap;
   // Only preview runs override the saved scene. A mode starting with "designer" or "developer"
   // picks the matching scene.
   if(preview) { if(mode.StartsWith("designer")||mode.StartsWith("developer")) scene=mode.StartsWith("designer")?"设计师":"程序员"; }
   ScenePicker.ItemsSource=new[]{"设计师","程序员","日常办公"};
   ScenePicker.SelectedItem=scene;
   ApplyScene();
   // These preview overrides change only the in-memory preferences, and they must come before
   // ApplyTheme so that it picks them up.
   if(previewMode.Contains("comfortable")) preferences.Density="舒适";
   if(previewMode.Contains("dark")) preferences.Theme="深色";
   ApplyTheme();
   // The two exact mode matches are tried first. Any other preview run gets the generic suffix.
   if(previewMode == "image-export-validation") Title+=" · 图片导出验收（合成数据）";
   else if(previewMode == "validation") Title+=" · 验证";
   else if(preview) Title+=" · 演示";
   BuildItemMenu();
   // Size changes before ready is set are ignored, so layout is not adjusted while the window is
   // still being built.
   SizeChanged += (s,e)=>{if(ready){AdjustDensity();ApplyPreviewLayout();}};
   HistoryList.SizeChanged += (s,e) => Resources["GalleryHeight"] = GalleryPreviewHeight();
   InitializeImagePreviewInteraction();
   // The width starts at 500. The saved height is clamped to 580–780, so 900 becomes 780 and 400
   // becomes 580.
   Width=500;Height=Math.Max(580,Math.Min(780,preferences.Height));ApplyPreviewLayout();
   // Vault errors can arrive off the UI thread, so the handler is marshalled at Send priority. It
   // pauses recording, drops any ignore-once state and shows the message.
   vault.Error+=message=>Dispatcher.BeginInvoke(DispatcherPriority.Send,new Action(()=>{paused=true;ignoreOnce.Clear();IgnoreBanner.Visibility=Visibility.Collapsed;PauseButton.Content="恢复记录";SetStatus(message,false);}));captureTimer.Tick+=CaptureTick;
   // The panel position is saved whenever the window hides, but only after ready is set.
   maintenance.Tick+=MaintenanceTick;IsVisibleChanged+=(s,e)=>{if((bool)e.NewValue==false&&ready)RememberPanelPosition(preferences);};InitializePickerInput();InitializeHistoryHoverSelection();InitializeCategoryHover();InitializePasteInteraction();InitializePreviewSelection();InitializePinnedPaste();InitializeGlobalNumberPaste();ApplyQuickPanel();Loaded+=OnLoaded;Deactivated+=Panel_Deactivated;
  }

  #region Long-run validation
  /// <summary>
  /// Returns true when every check passes. Any thrown check or exception is logged as FAIL and
  /// yields false, and the log is rewritten in the finally block either way.
  /// </summary>
  async Task<bool> RunLongRunningStabilityChecks() {
   // Profile implies smoke. The run lasts 120 seconds for profile, 60 for smoke and 1800
   // otherwise.
   bool profile=previewMode.Contains("profile"),smoke=previewMode.Contains("smoke")||profile;
   double duration=profile?120:smoke?60:1800;
   // The log sits beside the preview path with its extension swapped, so "run.png" gives
   // "run.checks.txt".
   string path=Path.ChangeExtension(previewPath,"checks.txt");
   List<string> log=new();List<WeakReference> windows=new();
   List<long[]> samples=new();Dictionary<string,List<double>> phases=new();
   // Each call records the clock's elapsed time under the given name and restarts the clock, so
   // successive calls time consecutive segments of one cycle.
   Action<string,Stopwatch> phase=(name,clock)=>{if(!phases.TryGetValue(name,out List<double> a))phases[name]=a=new();a.Add(clock.Elapsed.TotalMilliseconds);clock.Restart();};
   List<double> heartbeat=new(),actions=new(),saves=new();
   Stopwatch watch=Stopwatch.StartNew();int pendingBeat=0,monitoring=1,cycles=0,settingsWrites=0,previews=0;double nextSample=30;
   // A failed check is logged and then thrown, which ends the run through the catch.
   Action<bool,string> check=(ok,name)=>{log.Add((ok?"PASS ":"FAIL ")+name);if(!ok)throw new InvalidOperationException(name);};
   // Takes the value at index floor(n·0.95), capped at the last index. With 10 values that is
   // index 9; with 40 values it is index 38.
   Func<List<double>,double> p95=values=>{if(values.Count==0)return 0;double[] a=values.OrderBy(x=>x).ToArray();return a[Math.Min(a.Length-1,(int)(a.Length*.95))];};
   // Waits until the dispatcher reaches idle priority, then forces a layout pass, so the timings
   // include rendering work.
   Func<Task> settle=async()=>{await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);UpdateLayout();};
   // Every 100 ms a thread-pool callback posts an empty Input-priority action and records how long
   // it waited in the queue. The pendingBeat flag keeps at most one beat outstanding.
   System.Threading.Timer timer=new System.Threading.Timer(_=>{
    if(Volatile.Read(ref monitoring)==0||Interlocked.Exchange(ref pendingBeat,1)!=0)return;double start=watch.Elapsed.TotalMilliseconds;
    Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(()=>{if(Volatile.Read(ref monitoring)!=0)heartbeat.Add(watch.Elapsed.TotalMilliseconds-start);Interlocked.Exchange(ref pendingBeat,0);}));
   },null,100,100);
   try {
    // Resets history, queue, filter and search, and applies fixed size caps before any data is
    // added.
    ClearFavoriteContentDrafts();history.Items.Clear();queue.Clear();filter="全部";SearchBox.Clear();preferences.MaxItems=200;preferences.MaxMegabytes=64;await vault.SavePreferences(preferences);
    Clip original=new Clip{Text="长期验收原始正文",Favorite=true,Alias="受保护合成草稿",Source="Synthetic"};
    check(await history.AddResult(original),"合成原记录真实加密保存");
    for(int i=0;i<120;i++) await history.AddResult(new Clip{Text="长时间验收记录 "+i+new string('字',1200),Source="Synthetic"});
    // Even indices give 1200×800 images and odd ones 600×1800. The colour channels shift with the
    // index and stay within a byte, for example i=11 gives 173,177,81.
    byte[][] pngs=Enumerable.Range(0,12).Select(i=>MasonryFixture(i%2==0?1200:600,i%2==0?800:1800,Color.FromRgb((byte)(30+i*13),(byte)(100+i*7),(byte)(180-i*9)))).ToArray();
    for(int i=0;i<pngs.Length;i++) await history.AddResult(new Clip{Kind="图片",Png=pngs[i],Text=i%2==0?"1200 × 800":"600 × 1800",Source="Synthetic"});
    Refresh();previewPinned=previewOpen=true;HistoryList.SelectedItem=original;OpenFavoriteContentEditor(original);
    // Appended text leaves the draft dirty. Every cycle later checks that it survives all the
    // refreshes.
    var draft=favoriteContentDrafts[original.Id];draft.Editor.AppendText("未保存草稿必须保留");
    queue.Add(original);log.Add("durationSeconds="+duration+"; forcedGC=false during workload; isolatedDataObject=true; globalClipboardUntouched=true");File.WriteAllLines(path,log);
    while(watch.Elapsed.TotalSeconds<duration) {
     Stopwatch action=Stopwatch.StartNew(),phaseClock=Stopwatch.StartNew();var o=new System.Windows.DataObject();
     // Cycles go PNG, text with HTML, then plain text. Every 20th cycle uses a 24000-character
     // body; cycle 20 is plain text, cycle 40 has HTML, and cycle 60 is PNG with no text.
     if(cycles%3==0)o.SetData("PNG",pngs[cycles/3%pngs.Length]);
     else {string text="连续复制验收 "+cycles+" "+new string('文',cycles%20==0?24000:600);o.SetText(text);if(cycles%3==1)o.SetData(System.Windows.DataFormats.Html,"<p><b>"+text+"</b></p>");}
     Clip clip=ClipboardCodec.Read(o,"Synthetic",out string reason);
     if(clip==null)throw new InvalidOperationException("Decode: "+reason);
     Stopwatch save=Stopwatch.StartNew();
     if(!await history.AddResult(clip))throw new IOException("Capture save failed");saves.Add(save.Elapsed.TotalMilliseconds);ScheduleCapturedRefresh();await settle();phase("capture",phaseClock);
     SearchBox.Text="连续复制验收";await settle();SearchBox.Text="长期验收不存在的内容";await settle();SearchBox.Clear();await settle();phase("search",phaseClock);
     // Every tenth cycle switches to the image filter and rebuilds the cards.
     filter=cycles%10==0?"图片":"全部";if(filter=="图片")ImageView.SetCards(preferences,scene,cycles%20==0);Refresh();await settle();phase("layout",phaseClock);
     // First cannot come up empty here, because image clips and non-favourite text clips were both
     // seeded before the loop.
     var target=cycles%3==0?history.Items.First(x=>x.Png!=null):history.Items.First(x=>x.Png==null&&!x.Favorite);
     // The preview step only runs when the target is visible under the current filter.
     if(HistoryList.Items.Contains(target)) {
      HistoryList.SelectedItem=target;previewPinned=previewOpen=true;largePreview=cycles%4==0;ApplyPreviewLayout();UpdateDetail(true);await settle();previews++;
      previewOpen=previewPinned=largePreview=false;ApplyPreviewLayout();UpdateDetail(true);await settle();
     }phase("preview",phaseClock);
     if(HistoryList.Items.Count>30)HistoryList.ScrollIntoView(HistoryList.Items[30]);await settle();phase("scroll",phaseClock);
     // Every tenth cycle opens, steps, commits and closes a settings window, counting two writes.
     // A weak reference lets the final check see whether the window was collected.
     if(cycles%10==0){var center=new SettingsCenter(this);settingsCenter=center;center.Window.Show();phase("settingsOpen",phaseClock);await center.LongRunSettingsStep(cycles/10);phase("settingsCommit",phaseClock);settingsWrites+=2;center.Window.Close();windows.Add(new WeakReference(center));settingsCenter=null;center=null;phase("settingsClose",phaseClock);}
     actions.Add(action.Elapsed.TotalMilliseconds);cycles++;
     // Any persistence failure or unsaved record aborts the run at once instead of waiting for the
     // end-of-run checks.
     if(vault.Failures!=0||vault.UnpersistedRecordIds.Length!=0)throw new IOException("Persistence failure counter changed");
     if(!draft.Guard.Dirty()||!draft.Editor.Text.Contains("未保存草稿必须保留")||original.Text!="长期验收原始正文")throw new InvalidOperationException("Draft or source changed");
     // Samples are taken roughly every 30 seconds. After each one the per-window latency lists are
     // cleared, so every P95 covers one window only.
     if(watch.Elapsed.TotalSeconds>=nextSample) {
      // The sample order is managed bytes, private bytes, handle count and thread count; the
      // growth checks below index into this order.
      using(Process p=Process.GetCurrentProcess()){p.Refresh();long[] s={GC.GetTotalMemory(false),p.PrivateMemorySize64,p.HandleCount,p.Threads.Count};
      samples.Add(s);log.Add("sample seconds="+watch.Elapsed.TotalSeconds.ToString("F1")+" cycles="+cycles+" managed="+s[0]+" private="+s[1]+" handles="+s[2]+" threads="+s[3]+" cache="+BelvoFen.PreviewCache.Bytes+" settingsAlive="+windows.Count(x=>x.IsAlive)+" heartbeatP95Ms="+p95(heartbeat).ToString("F2")+" heartbeatMaxMs="+(heartbeat.Count==0?0:heartbeat.Max()).ToString("F2")+" actionP95Ms="+p95(actions).ToString("F2")+" saveP95Ms="+p95(saves).ToString("F2")+" failures="+vault.Failures);}
      log.Add("phases seconds="+watch.Elapsed.TotalSeconds.ToString("F1")+" "+string.Join(" ",phases.Select(x=>x.Key+"P95Ms="+p95(x.Value).ToString("F2"))));phases.Clear();heartbeat.Clear();actions.Clear();saves.Clear();nextSample+=30;File.WriteAllLines(path,log);
     }await Task.Delay(profile?50:1000);
    }
    // Flushes before reloading, so the reload reads what was actually persisted rather than
    // pending writes.
    await vault.Flush();var reload=vault.Load(preferences,out int skipped);
    check(skipped==0&&reload.Any(x=>x.Id==original.Id&&x.Text=="长期验收原始正文"),"结束重载原记录完整且无损坏跳过");
    check(draft.Guard.Dirty()&&original.Text=="长期验收原始正文"&&queue.Items.Count==1,"长时间操作保留原记录、草稿与队列");
    var savedPreferences=vault.LoadPreferences();check(savedPreferences.Theme==preferences.Theme&&savedPreferences.Density==preferences.Density,"最后设置界面、内存与加密文件一致");
    check(vault.Failures==0&&vault.UnpersistedRecordIds.Length==0,"全部记录与设置保存成功，无悬空失败状态");
    // The smoke runs require at least 20 cycles, 10 previews and 2 settings writes. The full run
    // requires 600, 300 and 100.
    check(cycles>=(smoke?20:600)&&previews>=(smoke?10:300)&&settingsWrites>=(smoke?2:100),"达到持续混合负载次数");
    // Outside smoke runs the first four samples are treated as warm-up. Growth is then measured
    // from the first remaining sample to the last, and only when there are at least two.
    var stable=samples.Skip(smoke?0:4).ToArray();if(stable.Length>=2){check(stable.Last()[1]-stable.First()[1]<128L*1024*1024,"预热后私有内存净增长小于128MiB（无强制GC）");check(stable.Last()[2]-stable.First()[2]<100,"预热后句柄净增长小于100");check(stable.Last()[3]-stable.First()[3]<15,"预热后线程净增长小于15");}
    // Collection is forced only here. At most one settings window may still be reachable
    // afterwards.
    GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();check(windows.Count(x=>x.IsAlive)<=1,"结束后显式回收验证设置窗口没有被长期引用");
    log.Add("completed seconds="+watch.Elapsed.TotalSeconds.ToString("F1")+" cycles="+cycles+" previews="+previews+" settingsWrites="+settingsWrites+" liveSettings="+windows.Count(x=>x.IsAlive));
    log.Add("Scope: in-process IDataObject -> production decoder/history/encrypted vault, actual WPF preview/settings. No OS clipboard ownership/native wheel/input test. No forced GC until final reachability check.");
    ClearFavoriteContentDrafts();return true;
   } catch(Exception e){log.Add("FAIL "+e);return false;} finally {Interlocked.Exchange(ref monitoring,0);timer.Dispose();File.WriteAllLines(path,log);}
  }
  #endregion
 }
}
