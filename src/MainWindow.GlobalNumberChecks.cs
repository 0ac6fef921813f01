/*
 * Runs a self-check of global number paste against the live window and writes one OK or FAIL line
 * per check to a checks.txt file beside previewPath. The probe resets history, queue, filter and
 * search, and seeds two temporary clips. It then checks that numbers map to visible rows and that
 * stale or changed snapshots are refused. Further checks cover registering all nine system hotkeys
 * as one group, rolling back the staged group when its ninth key conflicts, and keeping settings
 * across a save and reload. RunGlobalNumberChecks reads that report and ends the application with
 * exit code 1 if any line failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Path = System.IO.Path;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace BelvoFen {
    public partial class MainWindow : Window {
        async System.Threading.Tasks.Task<bool> ProbeGlobalNumberResourceQualityAsync() {
            var checks = new List<string>();
            // A failed check only adds a FAIL line and the probe goes on, so only exceptions reach
            // the catch block.
            Action<bool,string> record = delegate(bool ok, string name) {
                checks.Add((ok ? "OK " : "FAIL ") + name);
            };
            HwndSource hook = null;
            try {
                // Decoding an empty JSON object acts as an old settings file without the new
                // fields, so the Preferences defaults must supply the enabled flag and the
                // Ctrl+Alt+Shift group.
                var old = Codec.Decode<Preferences>(Encoding.UTF8.GetBytes("{}"));
                record(GlobalNumberKeys.Enabled(old) && GlobalNumberKeys.Group(old) == "Ctrl+Alt+Shift", "旧配置缺少字段时使用默认全局组合");
                record(GlobalNumberKeys.Validate(new Preferences { ShowShortcut = "Ctrl+Alt+Shift+1" }) != null, "唤出快捷键与全局数字组重复时拒绝");
                record(GlobalNumberKeys.Validate(new Preferences { QueueShortcut = "Ctrl+Alt+Shift+9" }) != null, "队列快捷键与数字组重复时拒绝");
                record(GlobalNumberKeys.Validate(new Preferences { GlobalNumberPaste = false, ShowShortcut = "Ctrl+Alt+1" }) == null, "关闭全局数字时允许其他用途的数字快捷键");
                ClearFavoriteContentDrafts();
                // With history, queue, filter and search reset, visible-row numbering depends only
                // on the two clips added below.
                history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear();
                preferences.GlobalNumberPaste = true;
                preferences.GlobalNumberModifiers = "Ctrl+Alt+Shift";
                preferences.DirectNumberPaste = true;
                Topmost = true; ready = true;
                var first = new Clip { Text = "GLOBAL_ONE", Temporary = true };
                // second is dated one second before first so the two clips get a fixed order; the
                // check below expects first as 1 and second as 2.
                var second = new Clip { Text = "GLOBAL_TWO", Temporary = true, Created = first.Created.AddSeconds(-1) };
                history.Items.AddRange(new[] { first, second }); Refresh(); HistoryList.SelectedItem = first;
                Activate(); FocusPanelInput(); CommitPickerViewport();
                record(GlobalNumberSnapshot(first, 1) && GlobalNumberSnapshot(second, 2), "全局选取对应完整可见行的编号");
                // InvalidateViewportKeys marks the committed viewport stale, so any snapshot must
                // fail until CommitPickerViewport runs again.
                InvalidateViewportKeys(); record(!GlobalNumberSnapshot(first, 1), "列表变化期间禁止发送旧快照"); CommitPickerViewport();
                // The snapshot taken before the edit is compared with the edited clip, and the
                // text is restored afterwards so later checks still see GLOBAL_ONE.
                var beforeMutation = first.BackupSnapshot(); first.Text = "CHANGED";
                record(!SameNumberOutput(first, beforeMutation), "按下后内容变化被拒绝"); first.Text = beforeMutation.Text;
                // Filtering to GLOBAL_TWO leaves one visible row, so second becomes number 1 and
                // first has no number.
                SearchBox.Text = "GLOBAL_TWO"; Refresh(); CommitPickerViewport();
                record(GlobalNumberSnapshot(second, 1) && !GlobalNumberSnapshot(first, 1), "搜索后编号对应筛选结果");
                SearchBox.Clear(); Refresh(); CommitPickerViewport();
                // globalNumberAllowed is set here and cleared again in the finally block, together
                // with releasing the keys.
                globalNumberAllowed = true; SyncGlobalNumberKeys(true);
                record(globalNumberIds.Count == 9 && globalNumberGroup == "Ctrl+Alt+Shift", "九个真实系统热键整组注册 · " + GlobalNumberRegistrationText);
                var oldIds = globalNumberIds.Keys.ToArray();
                // requested is an encode-decode copy, so switching its group to Ctrl+Shift leaves
                // preferences unchanged until the simulated save below.
                var requested = Codec.Decode<Preferences>(Codec.Encode(preferences)); requested.GlobalNumberModifiers = "Ctrl+Shift";
                uint ninthMod, ninthVk; ShortcutSpec.TryParse("Ctrl+Shift+9", out ninthMod, out ninthVk);
                // A zero-size HwndSource gives a second window handle that can hold Ctrl+Shift+9,
                // so staging the candidate group meets a real conflict on its ninth key.
                hook = new HwndSource(new HwndSourceParameters("Syberio synthetic hotkey conflict") { Width = 0, Height = 0 });
                // MOD_NOREPEAT is OR-ed into the parsed modifiers. Id 450 is only this window's own
                // hotkey id, passed again to UnregisterHotKey.
                record(Native.RegisterHotKey(hook.Handle, 450, ninthMod | Native.MOD_NOREPEAT, ninthVk), "合成窗口成功占用候选组第九个热键");
                Action commitConflict, rollbackConflict; string conflict;
                // Staging must fail, name the +9 key in the conflict text, and leave the current
                // ids and group exactly as before.
                record(!StageGlobalNumberKeys(requested, out commitConflict, out rollbackConflict, out conflict) && conflict.Contains("+9") && globalNumberIds.Keys.SequenceEqual(oldIds) && globalNumberGroup == "Ctrl+Alt+Shift", "第九键冲突回滚前八个新热键，保留当前整组");
                // Releasing id 450 frees Ctrl+Shift+9, so the next staging can reserve all nine
                // keys.
                Native.UnregisterHotKey(hook.Handle, 450);
                record(StageGlobalNumberKeys(requested, out commitConflict, out rollbackConflict, out conflict), "冲突释放后可完整预留新组");
                // Calling rollback without commit models a cancelled save: the staged group is
                // released and the old group stays registered.
                rollbackConflict(); record(globalNumberGroup == "Ctrl+Alt+Shift" && globalNumberIds.Keys.SequenceEqual(oldIds), "模拟保存取消释放新组并保留旧组");
                record(StageGlobalNumberKeys(requested, out commitConflict, out rollbackConflict, out conflict), "保存取消后可以再次预留同一组");
                // Calling rollback after commit must not undo the switch, as the next check
                // confirms.
                commitConflict(); rollbackConflict();
                preferences.GlobalNumberModifiers = requested.GlobalNumberModifiers;
                record(globalNumberGroup == "Ctrl+Shift" && globalNumberIds.Count == 9, "保存成功后整组切换且取消回调不撤销成功结果");
                record(await vault.SavePreferences(preferences), "全局数字开关与组合可持久化保存");
                var reloaded = vault.LoadPreferences(); record(reloaded.GlobalNumberPaste == true && reloaded.GlobalNumberModifiers == "Ctrl+Shift", "重新读取保存设置保持全局组合");
                Hide(); record(globalNumberIds.Count == 0, "面板隐藏释放九个全局热键");
                Show(); SyncGlobalNumberKeys(false); record(globalNumberIds.Count == 9, "面板再次显示恢复整组注册");
                preferences.GlobalNumberPaste = false; SyncGlobalNumberKeys(false); record(globalNumberIds.Count == 0, "关闭开关立即释放全局数字键");
                // Sets up a pending global paste aimed at this window: busy, target handle, its
                // process id, and no change seen yet.
                globalNumberBusy = true; globalNumberTarget = handle; globalNumberTargetPid = Native.Pid(handle); globalNumberTargetChanged = false;
                // Moving to another handle and back must still set globalNumberTargetChanged, so a
                // round trip away cancels the pending paste.
                ObserveGlobalNumberTarget(new IntPtr(1)); ObserveGlobalNumberTarget(handle);
                record(globalNumberTargetChanged, "窗口切走再切回仍中止本次待发全局粘贴");
                globalNumberBusy = false;
                // Opens the settings center on the global number paste page and saves a screenshot
                // beside the report before closing it.
                var gapSettings = new SettingsCenter(this); gapSettings.Navigate("快捷键", "全局数字粘贴"); gapSettings.Window.Show(); gapSettings.Window.UpdateLayout(); CaptureUnifiedEditorWindow(gapSettings.Window, Path.ChangeExtension(previewPath, "settings.png")); gapSettings.Window.Close();
                checks.Add("Scope: WPF mapping, real RegisterHotKey atomic conflict/rollback, settings persistence; real external receiver verified separately.");
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            } catch (Exception ex) {
                // The partial report plus the exception text is written, then the application
                // exits with code 1.
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + ex }));
                quitting = true; Close(); Application.Current.Shutdown(1); return false;
            }
            finally { globalNumberBusy = false; ReleaseGlobalNumberKeys(); globalNumberAllowed = false; if (hook != null) hook.Dispose(); }
        }

        /// <summary>
        /// The "globalnumbers" check mode. The self-check above records a failed check and carries
        /// on, so a FAIL line in its report also ends the run with exit code 1.
        /// </summary>
        async System.Threading.Tasks.Task<bool> RunGlobalNumberChecks() {
            // A false result means the probe has already shut the application down.
            if (!await ProbeGlobalNumberResourceQualityAsync()) return false;
            // Any line starting with "FAIL " fails the whole run.
            if (!File.ReadLines(Path.ChangeExtension(previewPath, "checks.txt")).Any(x => x.StartsWith("FAIL "))) return true;
            quitting = true; Close(); Application.Current.Shutdown(1); return false;
        }
    }
}
