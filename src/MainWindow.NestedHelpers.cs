/*
 * Small helper objects hold the state that MainWindow's handlers and lambdas share. They cover
 * scroll and self-test probes over the history list, and a paste that re-checks its target window
 * before focusing it and writing the clipboard. Others keep dialogs inside their monitor's working
 * area, run the settings dialog's save, and log key events. Each helper keeps a reference back to
 * the window and calls its members, so its fields must be set before its methods run. PasteFocus
 * reaches its target through a PasteAttempt, and DialogMoveHook and DialogRecenter reach the
 * dialog through a DialogLayout.
 */
namespace BelvoFen;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
public partial class MainWindow : Window,System.Windows.Markup.IComponentConnector,System.Windows.Markup.IStyleConnector {
private sealed partial class HistoryScrollScope{
public MainWindow window;
/// <summary>
/// Lays out, waits 450 ms so deferred layout and scrolling can finish, then lays out again so later
/// row lookups see settled positions.
/// </summary>
internal async Task SettleLayoutAsync(){window.UpdateLayout();await Task.Delay(450);window.UpdateLayout();}
/// <summary>
/// Single() throws unless the viewport query for the first i+1 targets returns exactly one clip, so
/// a count mismatch fails loudly rather than returning false.
/// </summary>
internal bool IsOnlyTarget(Clip x,int i){return window.ViewportTargets(i+1,false).Single()==x;}
/// <summary>
/// The row is null when the list has not generated a container for that index.
/// </summary>
internal bool HasRow((Rect r,int i) x){return window.HistoryRow(window.HistoryList.Items[x.i] as Clip)!=null;}
}
private sealed class BufferedRange{
public double bufferedStart;public double bufferedEnd;
/// <summary>
/// Both ends are inclusive. With a buffered range of 100–300, a row spanning 290–350 overlaps, and
/// one starting at 301 does not.
/// </summary>
internal bool Overlaps((Rect r,int i) x){return x.r.Bottom>=bufferedStart&&x.r.Top<=bufferedEnd;}
}
private sealed class SelfTest{
public System.Collections.Generic.List<string> checks;public MainWindow window;
/// <summary>
/// The result line is recorded before throwing, so the first failure still appears in the list and
/// ends the run.
/// </summary>
internal void Check(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);if(!ok)throw new InvalidOperationException(name);}
internal async Task SettleLayoutAsync(){window.UpdateLayout();await Task.Delay(250);window.UpdateLayout();}
/// <summary>
/// Converts the row's top-left corner into list coordinates. A negative Y means the row starts
/// above the list's top edge; the bottom edge is not checked.
/// </summary>
internal bool RowVisible(Clip x){if(window.HistoryRow(x)==null)return false;ListBoxItem row=window.HistoryRow(x);Point point=row.TranslatePoint(default(Point),window.HistoryList);return point.Y>=0d;}
}
private sealed class TimestampProbe{
public bool notified;public Clip item;public Clip latest;
/// <summary>
/// Only a ShortTimestamp change sets the flag, and nothing here clears it again.
/// </summary>
internal void OnPropertyChanged(object s,PropertyChangedEventArgs e){if(e.PropertyName=="ShortTimestamp")notified=true;}
/// <summary>
/// These predicates compare candidates against the probed item by text, Id or fingerprint, and
/// against the latest clip by Id.
/// </summary>
internal bool SameText(Clip x){return x.Text==item.Text;}
internal bool SameId(Clip x){return x.Id==item.Id;}
internal bool SameFingerprint(Clip x){return x.Fingerprint()==item.Fingerprint();}
internal bool IsLatest(Clip x){return x.Id==latest.Id;}
}
private sealed class PasteAttempt{
public MainWindow window;public Action<string> onFailure;public bool restore;public Clip item;public IntPtr target;public uint targetPid;
/// <summary>
/// Fail always returns false, so callers can write return Fail(...). It clears the submitted paste
/// before reporting.
/// </summary>
internal bool Fail(string message){window.ClearSubmittedPaste();onFailure?.Invoke(message);
// The picker is brought back only if restoring was requested and it is hidden, unlocked and not
// exiting. Focus then goes to the preview selection if one exists, otherwise to the panel input.
if(restore&&!window.IsVisible&&!window.locked&&!window.exiting){window.Show();window.Activate();if(window.HasPreviewTextSelection)window.previewSelectionControl.Focus();else window.FocusPanelInput();}
window.Feedback(message);return false;}
/// <summary>
/// The foreground window and its process id must both still match the target, so a reused handle
/// owned by another process fails. The clip must also still be backed by history items.
/// </summary>
internal bool TargetStillValid(){return !window.pinnedTargetChanged&&!window.locked&&!window.exiting&&item.HasSources(window.history.Items)&&Native.GetForegroundWindow()==target&&Native.Pid(target)==targetPid;}
internal bool ClipboardAvailable(){return ClipboardWriter.Available(window.handle);}
}
private sealed class PasteFocus{
public Func<bool> inputHeld;public DataObject data;public uint outputSequence;public PasteAttempt attempt;
/// <summary>
/// All guards are re-checked just before focusing, because state can change between capturing the
/// target and pasting.
/// </summary>
internal bool FocusTarget(){MainWindow window=attempt.window;
if(window.pinnedTargetChanged||window.locked||window.exiting||inputHeld()||!attempt.item.HasSources(window.history.Items)||!window.ValidExternal(attempt.target)||Native.Pid(attempt.target)!=attempt.targetPid)return false;
// The picker hides only if the target really came forward and the picker is not topmost.
Native.SetForegroundWindow(attempt.target);if(Native.GetForegroundWindow()==attempt.target&&!window.Topmost)window.Hide();window.KeepPinnedPanelVisible();
// Success is judged after the switch, since SetForegroundWindow's result is not used.
return Native.GetForegroundWindow()==attempt.target&&Native.Pid(attempt.target)==attempt.targetPid;}
/// <summary>
/// The new sequence number is stored both as the window's ignoredSequence and as outputSequence, so
/// a later check can tell whether anything else wrote the clipboard since.
/// </summary>
internal void WriteClipboard(){ClipboardWriter.Write(data,attempt.window.handle);attempt.window.ignoredSequence=outputSequence=Native.GetClipboardSequenceNumber();}
internal bool ClipboardUnchanged(){return Native.GetClipboardSequenceNumber()==outputSequence;}
}
private sealed class DialogLayout{
public MainWindow window;public Window dialog;public double width;public double minWidth;public double height;public double minHeight;public Action fit;
/// <summary>
/// Restoring the picker is deferred to the dispatcher instead of running inside the Closed event.
/// </summary>
internal void OnClosed(object sender,EventArgs e){window.Dispatcher.BeginInvoke(new Action(window.RestorePickerAfterEditor));}
internal void ApplyCaptionTheme(object sender,EventArgs e){Native.ThemeCaption(new WindowInteropHelper(dialog).Handle,window.isDarkTheme);}
/// <summary>
/// Fitting needs a real handle and a presentation source, and is skipped while minimized or
/// maximized.
/// </summary>
internal void Fit(){IntPtr handle=new WindowInteropHelper(dialog).Handle;PresentationSource source=PresentationSource.FromVisual(dialog);
if(handle==IntPtr.Zero||source==null||dialog.WindowState!=WindowState.Normal)return;
System.Drawing.Rectangle area=System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;Matrix scale=source.CompositionTarget.TransformFromDevice;
// The working area is in device pixels, and the transform converts it to DIPs. At 150% scale, a
// 1280-pixel area is about 853 DIPs, so with minWidth 600 MinWidth stays 600. The minimum never
// exceeds the monitor.
dialog.MinWidth=Math.Min(Math.Min(width,minWidth),area.Width*scale.M11);dialog.MinHeight=Math.Min(Math.Min(height,minHeight),area.Height*scale.M22);
if(!Native.GetWindowRect(handle,out Native.WindowRect bounds))return;
Rect current=new Rect(bounds.Left,bounds.Top,bounds.Right-bounds.Left,bounds.Bottom-bounds.Top);
Rect fitted=FitWindowBounds(current,new Rect(area.Left,area.Top,area.Width,area.Height));
// The window is moved or resized only when FitWindowBounds changed its pixel rectangle, which
// avoids needless size events.
if(fitted!=current)Native.SetWindowPos(handle,IntPtr.Zero,(int)fitted.X,(int)fitted.Y,(int)fitted.Width,(int)fitted.Height,20u);}
internal void OnLoaded(object sender,RoutedEventArgs e){window.CenterDialogOnOwner(dialog);fit();}
/// <summary>
/// Each call adds a new hook with its own move flag.
/// </summary>
internal void HookMoves(object sender,EventArgs e){DialogMoveHook hook=new DialogMoveHook();hook.layout=this;HwndSource source=HwndSource.FromHwnd(new WindowInteropHelper(dialog).Handle);hook.movingDialog=false;source.AddHook(hook.WndProc);}
/// <summary>
/// Refitting is queued rather than run inline, and is skipped while the dialog is hidden.
/// </summary>
internal void RefitWhenVisible(object sender,EventArgs e){if(dialog.IsVisible)dialog.Dispatcher.BeginInvoke(fit);}
internal void OnSizeChanged(object sender,SizeChangedEventArgs e){if(dialog.IsVisible)dialog.Dispatcher.BeginInvoke(fit);}
}
private sealed class DialogMoveHook{
public bool movingDialog;public DialogLayout layout;
internal IntPtr WndProc(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,ref bool handled){
// The flag is set between messages 561 and 562.
if(message==561)movingDialog=true;if(message==562)movingDialog=false;
// Whether to recenter is captured when the message arrives. While the flag is set, the queued pass
// only fits and does not pull the dialog back to its owner.
if(message==736||message==126){DialogRecenter recenter=new DialogRecenter();recenter.hook=this;recenter.recenter=!movingDialog;layout.dialog.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(recenter.Run));}
// Returning zero without setting handled leaves every message to normal processing.
return IntPtr.Zero;}
}
private sealed class DialogRecenter{
public bool recenter;public DialogMoveHook hook;
/// <summary>
/// A dialog closed before this queued pass runs is left alone.
/// </summary>
internal void Run(){if(!hook.layout.dialog.IsVisible)return;if(recenter)hook.layout.window.CenterDialogOnOwner(hook.layout.dialog);hook.layout.fit();}
}
private sealed class SettingsDialog{
public TextBox days;public Window dialog;public Button save;public TextBlock saveStatus;public MainWindow window;public TextBox exclusions;
internal async void OnSave(object sender,RoutedEventArgs e){
// Inputs like "0", "400" or non-numbers are rejected before anything changes.
if(!int.TryParse(days.Text,out int count)||count<1||count>365){MessageBox.Show(dialog,"清理天数请输入 1–365。","检查设置");return;}
save.IsEnabled=false;saveStatus.Text="正在加密保存设置…";
// The encode/decode round trip yields a separate copy, so a failed save leaves the live
// preferences untouched.
Preferences updated=Codec.Decode<Preferences>(Codec.Encode<Preferences>(window.preferences));updated.Days=count;updated.ExcludedApps=exclusions.Text;
// Preview mode skips writing to disk. On failure the button is re-enabled and the dialog stays
// open.
if(!window.preview&&!await window.vault.SavePreferences(updated)){save.IsEnabled=true;saveStatus.Text="保存失败，原设置保留；请检查磁盘空间和目录权限后重试。";return;}
// The failure count taken here is compared afterwards to detect cleanup failures.
window.preferences.Days=count;window.preferences.ExcludedApps=exclusions.Text;int failures=window.vault.Failures;
// ToArray snapshots the matches before removal, so history is not changed while it is being
// enumerated. Each excluded clip also leaves the queue.
foreach(Clip clip in window.history.Items.Where(x=>Privacy.Excluded(x.Source,window.preferences.ExcludedApps)).ToArray()){window.history.Remove(clip);window.queue.Remove(clip.Id);}
window.history.Prune(null);window.RemoveStaleQueue();await window.vault.Flush();window.Refresh();dialog.Close();
window.SetStatus(window.vault.Failures==failures?"设置已保存 · 新排除规则已应用到已有历史":"设置已保存，但部分历史清理失败；记录已暂停",false);}
internal async void OnClearHistory(object sender,RoutedEventArgs e){await window.ClearHistory(dialog,false);}
internal async void OnClearAllHistory(object sender,RoutedEventArgs e){await window.ClearHistory(dialog,true);}
/// <summary>
/// The dialog closes before the app quits.
/// </summary>
internal void OnQuit(object sender,RoutedEventArgs e){dialog.Close();window.Quit();}
}
private sealed partial class KeyTrace{
public string folder;public JavaScriptSerializer json;public MainWindow window;public bool busy;public int last;public DispatcherTimer timer;public Application app;public Action tick;
internal void OnKey(object s,KeyEventArgs e){
// Each key event appends one JSON line synchronously. It records the UTC time, key and IME key,
// modifiers, handled state, picker mode, the focused element's name (null when focus is not on a
// FrameworkElement) and the current status text.
File.AppendAllText(Path.Combine(folder,"keys.jsonl"),json.Serialize(new{time=DateTime.UtcNow,routedEvent=e.RoutedEvent.Name,key=e.Key.ToString(),imeKey=e.ImeProcessedKey.ToString(),modifiers=Keyboard.Modifiers.ToString(),handled=e.Handled,inputMode=window.pickerInputMode.ToString(),directNumberKey=window.directNumberKey.ToString(),focus=(Keyboard.FocusedElement as FrameworkElement)?.Name,status=window.StatusText.Text})+Environment.NewLine);}
}
}
