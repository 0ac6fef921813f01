/*
 * Runs an end-to-end self-check of settings persistence inside the settings window. It drives the
 * real settings controls and then rereads preferences through fresh `Vault` instances, so each
 * check compares what the UI did with what reached disk. It uses reflection on `Vault`'s
 * non-public queue methods and `root` folder to build write backlogs, and it locks `settings.dat`
 * to force real save failures and exercise retry. It finishes by starting a child process that
 * reloads the saved settings on its own. Each step depends on state left by earlier steps, such as
 * the density value, `Days` = 75 and the chosen theme, so the order of checks cannot be changed
 * freely.
 */
using System;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfClipboard = System.Windows.Clipboard;
using WpfImage = System.Windows.Controls.Image;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        private sealed partial class SettingsCenter
        {
            /// <summary>
            /// Returns true only when every check passes. The first failed check throws, the catch
            /// records it, and the method returns false without running the remaining steps.
            /// </summary>
            internal async Task<bool> CheckPersistence()
            {
                // Collects one line per check. The finally block writes it to a `checks.txt` next
                // to the preview path, whether the run passes, fails or throws.
                var report = new System.Collections.Generic.List<string>();
                // Records PASS or FAIL before throwing, so the report shows which named check
                // stopped the run. The thrown exception is then appended a second time by the
                // catch block.
                Action<bool, string> check = (ok, name) =>
                {
                    report.Add((ok ? "PASS " : "FAIL ") + name);
                    if (!ok) throw new InvalidOperationException(name);
                };
                // `GetMethod` returns null when no such non-public instance method exists. The
                // later `Invoke` would then throw and be reported as a failure through the catch.
                var enqueue = typeof(Vault).GetMethod("Enqueue",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Every file read, lock and fresh `Vault` below targets this same folder as
                // `app.vault`, so they all see what the live app wrote.
                var path = (string)typeof(Vault).GetField("root",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(app.vault);
                try
                {
                    // Decoding an empty JSON object shows what older settings files without the
                    // admin-compatibility field load as. Anything other than false passes.
                    check(Codec.Decode<Preferences>(System.Text.Encoding.UTF8.GetBytes("{}")).AdminStartupCompatibility != false,
                        "旧设置缺少管理员兼容字段时默认开启");
                    // Calls the startup read on a folder that does not exist. It must return
                    // without creating the folder.
                    var missing = Path.Combine(path, "missing-startup-settings");
                    StartupPrivileges.RequireCompatibility(missing);
                    check(!Directory.Exists(missing), "启动读取不创建目录或迁移数据");
                    Navigate("界面", "系统入口");
                    // `Single` throws when zero or several entries share a title. A renamed or
                    // duplicated entry therefore ends the run through the catch block.
                    var boot = (CheckBox)entries.Single(x => x.Title == "开机自启").Control;
                    check(boot.IsChecked == false && !autoStart.Enabled, "开机自启默认关闭且不创建自启项");
                    // Setting `IsChecked` from code does not raise `ButtonBase.ClickEvent`. The
                    // event is raised by hand so the same Click handler runs as for a user click;
                    // this pattern repeats below.
                    boot.IsChecked = true; boot.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // The expected registration is the quoted assembly path followed by `
                    // --autostart`, which proves the real toggle stored both pieces.
                    check(autoStart.Command == StartupPrivileges.Quote(typeof(Program).Assembly.Location) + " --autostart",
                        "真实开关登记带引号路径及后台启动参数");
                    // Keeps the registered command so the next check can confirm that a failed
                    // `Set` left it untouched. Any exception other than `FileNotFoundException`
                    // escapes to the outer catch.
                    var registered = autoStart.Command; var rejected = false;
                    try { autoStart.Set(true, Path.Combine(path, "missing.exe")); }
                    catch (FileNotFoundException) { rejected = true; }
                    check(rejected && autoStart.Command == registered, "无效路径登记失败保留原自启设置");
                    // Registers the process module path, which can differ from the assembly path,
                    // and then refreshes to the assembly location. The command must come back
                    // identical to `registered`, including the background argument.
                    autoStart.Set(true, System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); autoStart.RefreshPath(typeof(Program).Assembly.Location);
                    check(autoStart.Command == registered, "已开启时升级路径刷新保持后台参数");
                    boot.IsChecked = false; boot.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    check(!autoStart.Enabled, "关闭开关移除自己的自启项");
                    // Refreshing after the toggle is off must not bring the entry back.
                    autoStart.RefreshPath(typeof(Program).Assembly.Location);
                    check(!autoStart.Enabled, "关闭后刷新路径不会重新开启");
                    var adminToggle = (CheckBox)entries.Single(x => x.Title == "管理员启动兼容").Control;
                    check(adminToggle.IsChecked == true, "管理员启动兼容默认开启");
                    adminToggle.IsChecked = false; adminToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    // `ReadPreferences` is the static startup read. Passing here means the
                    // toggle's save went through to disk in the form startup reads.
                    check(Vault.ReadPreferences(path).AdminStartupCompatibility == false,
                        "关闭兼容通过真实控件加密落盘，启动读取可见");
                    // Snapshots the file bytes so the check can prove the rejected startup check
                    // did not rewrite settings.
                    var beforeAccess = File.ReadAllBytes(Path.Combine(path, "settings.dat"));
                    var rejectedAccess = false;
                    // With compatibility off, `RequireCompatibility` must throw
                    // `InvalidOperationException` carrying the expected message text. Any other
                    // exception type escapes to the outer catch.
                    try { StartupPrivileges.RequireCompatibility(path); }
                    catch (InvalidOperationException error) { rejectedAccess = error.Message.Contains("管理员启动兼容已关闭"); }
                    check(rejectedAccess && beforeAccess.SequenceEqual(
                        File.ReadAllBytes(Path.Combine(path, "settings.dat"))), "关闭后拒绝自动重启且不改写设置");
                    adminToggle.IsChecked = true; adminToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    // With compatibility back on, this call must return normally; a throw here
                    // fails the whole run.
                    StartupPrivileges.RequireCompatibility(path);
                    check(Vault.ReadPreferences(path).AdminStartupCompatibility == true, "再次开启后启动检查恢复通过");
                    CaptureUnifiedEditorWindow(Window, Path.ChangeExtension(app.previewPath, "admin-startup.png"));
                    Navigate("操作", "复制反馈");
                    // Each reminder toggle must start off, then turn on and off again, with each
                    // state checked on disk.
                    foreach (var title in new[] { "复制成功提醒", "粘贴反馈提醒", "其他软件复制提醒" })
                    {
                        var toggle = (CheckBox)entries.Single(x => x.Title == title).Control;
                        check(toggle.IsChecked == false, title + "默认关闭");
                        toggle.IsChecked = true; toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        while (saving) await Task.Delay(10);
                        // A new `Vault` on the same folder reads the file again instead of reusing
                        // the app's loaded preferences.
                        var saved = new Vault(path).LoadPreferences();
                        // Maps each title to its preference field. Any title other than the two
                        // named ones falls through to `PasteSentReminder`.
                        check(title == "复制成功提醒" ? saved.CopySuccessReminder
                            : title == "其他软件复制提醒" ? saved.CaptureSuccessReminder : saved.PasteSentReminder,
                            title + "通过真实控件开启并加密落盘");
                        toggle.IsChecked = false; toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        while (saving) await Task.Delay(10);
                        saved = new Vault(path).LoadPreferences();
                        check(title == "复制成功提醒" ? !saved.CopySuccessReminder
                            : title == "其他软件复制提醒" ? !saved.CaptureSuccessReminder : !saved.PasteSentReminder,
                            title + "关闭后持久化");
                    }
                    var summaryToggle = (CheckBox)entries.Single(x => x.Title == "显示内容摘要").Control;
                    check(summaryToggle.IsChecked == false, "内容摘要默认关闭");
                    summaryToggle.IsChecked = true; summaryToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    // Each pair is a combo title and the item to select. Changing `SelectedItem`
                    // triggers a save through the selection handler, which is why each selection
                    // waits on `saving`.
                    foreach (var pair in new[] { new[] { "提示位置", "右上角" }, new[] { "显示屏幕", "主屏幕" }, new[] { "显示时长", "3 秒" } })
                    {
                        ((System.Windows.Controls.ComboBox)entries.Single(x => x.Title == pair[0]).Control).SelectedItem = pair[1];
                        while (saving) await Task.Delay(10);
                    }
                    // The display-time item selected above must be stored as `ReminderSeconds` =
                    // 3.
                    var reminderPreferences = new Vault(path).LoadPreferences();
                    check(reminderPreferences.ReminderSummary && reminderPreferences.ReminderPosition == "右上角"
                        && reminderPreferences.ReminderScreen == "主屏幕" && reminderPreferences.ReminderSeconds == 3,
                        "摘要、位置、屏幕与时长通过真实控件持久化");
                    ((Button)entries.Single(x => x.Title == "预览提示").Control).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Clicking the preview button must open the reminder window with synthetic
                    // sample text, not real clipboard content.
                    check(app.outputReminder != null && app.outputReminder.IsVisible
                        && app.outputReminderSummary.Text.Contains("示例内容"), "设置中的预览按钮显示合成内容");
                    app.CloseOutputReminder();
                    var thumbnailToggle = (CheckBox)entries.Single(x => x.Title == "显示图片缩略图").Control;
                    check(thumbnailToggle.IsChecked == false, "图片缩略图控件默认关闭");
                    thumbnailToggle.IsChecked = true; thumbnailToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    check(new Vault(path).LoadPreferences().ReminderThumbnail, "图片缩略图真实控件开启并保存");
                    // Calls the preview directly, rather than through the button, to confirm that
                    // a saved thumbnail setting yields a sample image.
                    app.PreviewOutputReminder();
                    check(app.outputReminderImage.Source != null, "设置预览显示示例缩略图");
                    app.CloseOutputReminder();
                    thumbnailToggle.IsChecked = false; thumbnailToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    check(!new Vault(path).LoadPreferences().ReminderThumbnail, "图片缩略图关闭后保存");

                    Navigate("历史", "保留与清理");
                    var capacity = (StackPanel)entries.Single(x => x.Title == "内容容量上限").Control;
                    var capacityInput = capacity.Children.OfType<TextBox>().Single();
                    var capacitySave = capacity.Children.OfType<Button>().Single();
                    // The expected value depends on this order. "2048" is accepted first; "2049",
                    // "0" and "abc" must all be rejected and leave 2048 in memory and on disk;
                    // only "512" changes the limit.
                    foreach (var input in new[] { "2048", "2049", "0", "abc", "512" })
                    {
                        capacityInput.Text = input;
                        capacitySave.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        while (saving) await Task.Delay(10);
                        var expected = input == "512" ? 512 : 2048;
                        check(app.preferences.MaxMegabytes == expected
                            && new Vault(path).LoadPreferences().MaxMegabytes == expected, "容量输入与持久化：" + input);
                    }
                    // The storage bar and its label must follow the new 512 MB limit without a
                    // reload.
                    check(storageBar.Maximum == 512 && storageAmount.Text.Contains("512 MB"), "容量统计同步更新新上限");
                    Navigate("采集", "敏感内容");
                    var sensitiveSwitch = entries.Single(x => x.Title == "敏感文字过滤").Control as CheckBox;
                    check(sensitiveSwitch?.IsChecked == true, "敏感过滤显示真实开关并默认开启");
                    // Local encryption must be shown without an off switch, so its control must
                    // not be a `CheckBox`.
                    check(!(entries.Single(x => x.Title == "本地加密").Control is CheckBox), "本地加密没有关闭开关");
                    sensitiveSwitch.IsChecked = false;
                    sensitiveSwitch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    check(app.preferences.SensitiveTextFilter == false && new Vault(path).LoadPreferences().SensitiveTextFilter == false,
                        "实际开关关闭后内存与加密设置均持久化");
                    sensitiveSwitch.IsChecked = true;
                    sensitiveSwitch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    check(app.preferences.SensitiveTextFilter == true && new Vault(path).LoadPreferences().SensitiveTextFilter == true,
                        "实际开关重新开启后持久化");
                    // A first save settles pending work so the timing measured next is not skewed
                    // by earlier writes.
                    await app.vault.SavePreferences(app.preferences);
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // Queues a 350 ms sleep on the record queue. If the following settings save
                    // waited behind it, `blocker` would already be complete when checked.
                    var blocker = (Task<bool>)enqueue.Invoke(app.vault, new object[] {
                        (Action)(() => System.Threading.Thread.Sleep(350)) });
                    await app.vault.SavePreferences(app.preferences);
                    // Reports the elapsed time of the settings save taken while the backlog was
                    // still pending.
                    report.Add("settingsBehindRecordBacklogMs=" + watch.ElapsedMilliseconds);
                    check(!blocker.IsCompleted, "设置保存不等待历史记录写入积压");
                    await blocker;

                    // The second argument `true` is passed through to `EnqueueWrite`. The queued
                    // action blocks until `release` is set or 3000 ms pass, and `Flush` must stay
                    // incomplete until then.
                    var enqueueWrite = typeof(Vault).GetMethod("EnqueueWrite",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    using (var release = new System.Threading.ManualResetEventSlim(false))
                    {
                        var pending = (Task<bool>)enqueueWrite.Invoke(app.vault, new object[] {
                            (Action)(() => release.Wait(3000)), true });
                        var readBarrier = app.vault.Flush();
                        check(!readBarrier.IsCompleted, "Flush等待设置写入队列完成");
                        release.Set();
                        await readBarrier;
                        // `pending.Result` does not block here, because the flush has already
                        // finished after the release.
                        check(pending.Result, "设置屏障释放后Flush完成");
                    }
                    Navigate("界面", "外观");
                    // Occupies the record queue for 150 ms while three theme commits queue up. The
                    // commits keep the UI working during saves.
                    var hold = (Task<bool>)enqueue.Invoke(app.vault, new object[] {
                        (Action)(() => System.Threading.Thread.Sleep(150)) });
                    var commits = new[] {
                        Commit(p => p.Theme = "浅色", ApplyDisplay),
                        Commit(p => p.Theme = "深色", ApplyDisplay),
                        Commit(p => p.Theme = "跟随系统", ApplyDisplay)
                    };
                    check(shell.IsEnabled && navigation.IsEnabled, "保存期间页面与导航保持可用");
                    Navigate("数据", "备份迁移");
                    check(category == "数据", "保存期间可以切换设置页面");
                    // This runs only if a save is still in progress at this point. A close attempt
                    // must then be deferred, leaving the window visible; if saving has already
                    // ended, the step is skipped.
                    if (saving) { Window.Close(); check(Window.IsVisible, "保存未完成时关闭会等待，不丢弃排队修改"); }
                    await Task.WhenAll(commits);
                    await hold; await app.vault.Flush();
                    // Every queued commit must report success, and the last choice must win both
                    // in memory and on a fresh reload.
                    check(commits.All(x => x.Result), "连续主题修改全部完成真实加密保存");
                    var reloaded = new Vault(path).LoadPreferences();
                    check(reloaded.Theme == "跟随系统" && app.preferences.Theme == reloaded.Theme,
                        "新建存储实例加载最后成功选择，内存与磁盘一致");
                    Navigate("界面", "外观");
                    // Three rapid checkbox changes without waiting between them. Only the last one
                    // may remain after the saves drain.
                    themeChoices["浅色"].IsChecked = true; themeChoices["深色"].IsChecked = true; themeChoices["跟随系统"].IsChecked = true;
                    while (saving) await Task.Delay(10);
                    check(app.preferences.Theme == "跟随系统" && new Vault(path).LoadPreferences().Theme == "跟随系统",
                        "主题控件连续选择保持最后选择并真实落盘");

                    var original = app.preferences.Density;
                    // Picks the other density value so the commit is a real change and a failure
                    // is visible against `original`.
                    var next = original == "舒适" ? "紧凑" : "舒适";
                    // `FileShare.None` keeps other opens of `settings.dat` from succeeding, so the
                    // commit fails. Memory must keep the old density and the retry entry must
                    // appear.
                    using (var locked = new FileStream(Path.Combine(path, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        check(!await Commit(p => p.Density = next, ApplyDensitySetting), "锁定设置文件造成真实保存失败");
                        check(app.preferences.Density == original && retrySave.IsVisible, "失败保留原设置并显示重试入口");
                    }
                    // The lock is released when the using block ends, so re-committing the
                    // remembered failed change must now succeed.
                    var okRetry = await Commit(failedChange, failedApplied);
                    check(okRetry, "释放文件后重试成功");
                    check(new Vault(path).LoadPreferences().Density == next && retrySave.Visibility == Visibility.Collapsed, "重试结果可重新加载且清除失败状态");

                    var completedAction = 0;
                    // The action counts completions only after a successful commit. A count of 0
                    // under the lock, then 1 after retry, shows the retry re-ran the whole action
                    // exactly once.
                    var actionControl = ActionButton("保存验收", async () =>
                    {
                        if (await Commit(p => p.Days = 75, null)) completedAction++;
                    });
                    using (var locked = new FileStream(Path.Combine(path, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        actionControl.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        while (saving) await Task.Delay(10);
                        check(completedAction == 0 && failedActionRetry != null,
                            "保存操作失败时保留完整操作重试，而非只重试配置写入");
                    }
                    retrySave.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    while (saving) await Task.Delay(10);
                    check(completedAction == 1 && new Vault(path).LoadPreferences().Days == 75,
                        "重试执行一次完整保存后续操作");
                    // Reverting density under the lock fails on purpose, so `next` stays the saved
                    // value that the later checks expect.
                    using (var locked = new FileStream(Path.Combine(path, "settings.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                        await Commit(p => p.Density = original, null);

                    // A later unrelated save must still succeed, while the status text keeps
                    // reporting the earlier failure and the failed density revert is not replayed.
                    var succeeded = await Commit(p => p.Theme = "深色", ApplyDisplay);
                    check(succeeded, "失败后仍可保存其他设置");
                    check(app.preferences.Density == next && new Vault(path).LoadPreferences().Density == next && status.Text.Contains("之前失败"),
                        "后续成功不掩盖此前失败，也不重放陈旧修改");

                    var restartCheckFile = Path.Combine(path, "restart-check.json");
                    // Starts this executable with a reload-check argument, the settings folder and
                    // an output file, with no visible window.
                    var start = new System.Diagnostics.ProcessStartInfo {
                        FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                        Arguments = "--settings-reload-check \"" + path + "\" \"" + restartCheckFile + "\"",
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    };
                    using (var process = System.Diagnostics.Process.Start(start))
                    {
                        // Waits up to 15 s on a pool thread so the UI thread is not blocked. `&&`
                        // skips reading `ExitCode` when the wait times out and the process may
                        // still be running.
                        check(await System.Threading.Tasks.Task.Run(() => process.WaitForExit(15000))
                            && process.ExitCode == 0, "独立新进程成功读取加密设置");
                    }
                    // The child process's output must match the live values, including density
                    // `next` and `Days` = 75, and must exclude the failed revert.
                    var finalPrefs = Codec.Decode<Preferences>(File.ReadAllBytes(restartCheckFile));
                    check(finalPrefs.Theme == app.preferences.Theme && finalPrefs.Density == app.preferences.Density && finalPrefs.Days == 75,
                        "新进程恢复最后成功设置，不恢复失败或陈旧值");
                    // States the limits of the run: it exercises WPF handlers and real file
                    // writes, not native mouse or input-method behaviour.
                    report.Add("Scope: isolated temporary vault, real DPAPI and atomic filesystem writes; WPF handlers, not native mouse/IME acceptance.");
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from `check` and unexpected exceptions both end up here with
                    // their full text in the report.
                    report.Add("FAIL " + ex);
                    return false;
                }
                finally { File.WriteAllLines(Path.ChangeExtension(app.previewPath, "checks.txt"), report); }
            }
        }
    }
}
