/*
 * Filters the clipboard history by category and time, shows its overlay scroll bar, starts the app
 * hidden in the tray, and runs an encrypted backup dialog with export, preview and merge import.
 * The shared `filter` and `timeFilter` fields drive the tab highlights, the More menu and
 * `Refresh`, and `SelectAutoCategory` is the one gate for category changes. Nearly every entry
 * point first checks `locked` and `exiting` and does nothing while either is set. The backup
 * dialog sets `backupBusy` and `importApplying` across its awaits so only one backup operation
 * runs at a time. Two probe methods drive the real UI and write PASS/FAIL lines to files derived
 * from `previewPath`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Markdig;
using Microsoft.Win32;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Highlights the tab whose Tag, or its Content when Tag is null, equals `filter`. Brushes
        /// are set as resource references, so they follow a theme change without another call. The
        /// foreach cast expects every child of FilterPanel to be a Button, and the string cast
        /// expects that key to be a string.
        /// </summary>
        private void ApplyCategorySelection()
        {
            foreach (Button button in FilterPanel.Children)
            {
                bool selected = (string)(button.Tag ?? button.Content) == filter;
                button.SetResourceReference(Control.BackgroundProperty, selected ? "TabSelected" : "TabIdle");
                button.SetResourceReference(Control.ForegroundProperty, selected ? "Tone3" : "ListSecondary");
                button.BorderThickness = new Thickness(0);
            }
            // The More button gets the selected look when `MoreCategoryActive` reports true, that
            // is, when the active category lives in the menu rather than on a tab.
            FilterMore.SetResourceReference(Control.BackgroundProperty, MoreCategoryActive() ? "TabSelected" : "TabIdle");
            FilterMore.SetResourceReference(Control.ForegroundProperty, MoreCategoryActive() ? "Tone3" : "ListSecondary");
        }
        /// <summary>
        /// `CancelCategoryHover` runs before the lock check, so a pending hover switch is dropped
        /// even when the category change itself is refused.
        /// </summary>
        private void SelectAutoCategory(string category)
        {
            CancelCategoryHover();
            if (locked || exiting)
            {
                return;
            }
            filter = category;
            Refresh();
        }
        /// <summary>
        /// Rebuilds the whole menu on each call. The `Clear` keeps repeated openings from stacking
        /// duplicate items. The check marks reflect `filter` and `timeFilter` at the moment the
        /// menu is built.
        /// </summary>
        private void PopulateCategoryMenu(ContextMenu menu)
        {
            menu.Items.Clear();
            foreach (string item in AutoCategories.MenuFilters(scene))
            {
                // Each option's click handler captures its own category copy, so each entry
                // selects the category it shows.
                string category = item;
                var option = new MenuItem { Header = item, IsCheckable = true, IsChecked = filter == item };
                // Any header other than 富文本 or 代码 falls through to the colour-value tooltip.
                option.ToolTip = item == "富文本"
                    ? "包含 HTML 或 RTF 格式的文字记录"
                    : item == "代码"
                        ? "本地按内容特征识别，不执行代码"
                        : "完整的 HEX、RGB 或 HSL 色值";
                option.Click += (s, e) => SelectAutoCategory(category);
                menu.Items.Add(option);
            }
            menu.Items.Add(new Separator());
            var range = new MenuItem { Header = "时间范围" };
            menu.Items.Add(range);
            foreach (string item in new[] { "不限时间", "今天", "最近 24 小时", "最近 7 天" })
            {
                // 不限时间 maps to null, the same cleared state the probe sets. That option is
                // therefore checked whenever no time filter is active.
                string value = item == "不限时间" ? null : item;
                var option = new MenuItem { Header = item, IsCheckable = true, IsChecked = timeFilter == value };
                // Changing the time range sets `timeFilter` and calls `Refresh` directly, so it
                // skips the lock check and hover cancel in `SelectAutoCategory`.
                option.Click += (s, e) => { timeFilter = value; Refresh(); };
                range.Items.Add(option);
            }
            var everything = new MenuItem { Header = "查看全部", IsCheckable = true, IsChecked = filter == "全部" };
            everything.Click += (s, e) => SelectAutoCategory("全部");
            menu.Items.Add(everything);
            // The queue entry is disabled while the paste queue is empty, and the probe checks
            // this on the last menu item.
            var queueItem = new MenuItem { Header = "查看粘贴队列", IsEnabled = queue.Items.Count > 0, IsCheckable = true, IsChecked = filter == "队列" };
            queueItem.Click += (s, e) => SelectAutoCategory("队列");
            menu.Items.Add(queueItem);
        }

        /// <summary>
        /// Drives the category tabs, the More menu and each automatic category over synthetic
        /// records of every kind, in all three scenes. One PASS/FAIL line per check goes beside
        /// previewPath; the first failure shuts the application down with exit code 1.
        /// </summary>
        private async Task RunAutoCategoryProbe()
        {
            // Collects one line per check. The finally block writes the lines out even when a
            // check fails.
            var checks = new List<string>();
            // The scene in use before the probe is restored in the finally block after all three
            // scenes have been applied.
            string oldScene = scene;
            try
            {
                // Empties drafts, history, queue, search text and the group, source and time
                // filters, so only the synthetic records below can appear in the list.
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); SearchBox.Clear();
                favoriteGroupFilter = sourceFilter = timeFilter = null;
                // Seven records, one per kind: plain text marked as a favourite, code, rich text
                // with HTML and RTF, a colour value, a link, a file path and an image.
                Clip[] all =
                {
                    new Clip { Text = "普通说明文字", Favorite = true },
                    new Clip { Text = "function alpha() {\n  return 1;\n}" },
                    new Clip { Text = "加粗文字", Html = "<b>加粗文字</b>", Rtf = "{\\rtf1 text}" },
                    new Clip { Text = "#176229" },
                    new Clip { Text = "https://example.test/alpha" },
                    new Clip { Text = "C:\\分类验收\\missing.txt" },
                    new Clip { Kind = "图片", Png = ImageWorkflowChecks.QrFixture(), Text = "240 × 240" }
                };
                foreach (var clip in all) clip.Source = "合成分类验收";
                history.Items.AddRange(all);
                // Encoded bytes captured before any category switch. The last check compares them
                // so it can catch a record changed by classification.
                var before = all.Select(Codec.Encode).ToArray();
                foreach (string s in new[] { "设计师", "程序员", "日常办公" })
                {
                    // Each scene is applied through the same steps the picker uses, then reset to
                    // 全部 so the tab and menu checks start from a known filter.
                    scene = s; ScenePicker.SelectedItem = s; ApplyScene(); SelectAutoCategory("全部");
                    await Settle();
                    // The scene's own category joins the fixed tabs; the 日常办公 one (文字) is already there.
                    Check(checks, FilterPanel.Children.OfType<Button>().Where(x => x.Visibility == Visibility.Visible).Select(x => x.Tag as string)
                        .SequenceEqual(new[] { "全部", "文字", "图片", "文件", "链接", AutoCategories.SceneFilter(s), "历史", "收藏" }.Distinct()), s + "固定分类标签并提升场景常用分类");
                    var menu = new ContextMenu();
                    PopulateCategoryMenu(menu);
                    // `OfType<MenuItem>` skips the Separator. The headers must be the scene's menu
                    // categories followed by the three fixed entries, and the last entry, the
                    // queue item, must be disabled because the queue was cleared above.
                    Check(checks, menu.Items.OfType<MenuItem>().Select(x => x.Header as string).SequenceEqual(AutoCategories.MenuFilters(s).Concat(new[] { "时间范围", "查看全部", "查看粘贴队列" }))
                        && !menu.Items.OfType<MenuItem>().Last().IsEnabled, s + "更多菜单只列出未提升的细分分类，空队列入口不可用");
                }
                // The list for each category is compared by Id with the records
                // `AutoCategories.Matches` accepts, so the list's own sort order does not affect
                // the result.
                foreach (string category in new[] { "文字", "图片", "文件", "链接", "富文本", "代码", "颜色" })
                {
                    SelectAutoCategory(category);
                    await Settle();
                    Check(checks, filter == category && HistoryList.Items.OfType<Clip>().OrderBy(x => x.Id)
                        .SequenceEqual(all.Where(x => AutoCategories.Matches(x, category)).OrderBy(x => x.Id)), category + "分类列表与自动识别一致");
                }
                // The loop leaves `filter` at 颜色. The lock is set only around this one call, so
                // the check that follows proves the locked call left the filter at 颜色.
                locked = true; SelectAutoCategory("图片"); locked = false;
                Check(checks, filter == "颜色", "锁定时不切换分类");
                Check(checks, all.Select((x, i) => Codec.Encode(x).SequenceEqual(before[i])).All(x => x), "自动分类不改写原记录与格式");
            }
            catch (Exception ex)
            {
                // An exception becomes a FAIL line holding its full text. The window then closes
                // and the application shuts down with exit code 1.
                checks.Add("FAIL " + ex);
                quitting = true; Close(); Application.Current.Shutdown(1);
            }
            finally
            {
                locked = false; scene = oldScene; ScenePicker.SelectedItem = oldScene; ApplyScene(); SelectAutoCategory("全部");
                // `Path.ChangeExtension` swaps only the last extension. For example, preview.png
                // becomes preview.checks.txt in the same folder.
                File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            }
        }

        /// <summary>
        /// Overlay scroll bar found by name in HistoryList's template. It stays null if the
        /// template has no such part.
        /// </summary>
        private System.Windows.Controls.Primitives.ScrollBar historyScrollBar;
        /// <summary>
        /// The list's own ScrollViewer. The overlay bar moves it, and its scroll events show or
        /// hide the bar.
        /// </summary>
        private ScrollViewer historyScrollViewer;
        /// <summary>
        /// True while the thumb is dragged. Leaving the list, deactivating the window or the idle
        /// timer then keeps the bar visible.
        /// </summary>
        private bool historyScrollDragging;
        /// <summary>
        /// The template parts can only be looked up once the list exists, so that lookup runs on
        /// Loaded. The mouse, timer, activation and visibility handlers are attached at once, and
        /// they rely on the null checks in Show and Hide.
        /// </summary>
        private void InitializeAutoScrollBar()
        {
            Loaded += (s, e) =>
            {
                // Forces the template to be applied so `FindName` can resolve the overlay part.
                HistoryList.ApplyTemplate();
                historyScrollBar = HistoryList.Template.FindName("HistoryOverlayScroll", HistoryList)
                    as System.Windows.Controls.Primitives.ScrollBar;
                historyScrollViewer = FindScroll(HistoryList);
                // Without either part, no scroll wiring is attached. `ShowHistoryScrollBar` then
                // always returns early.
                if (historyScrollBar == null || historyScrollViewer == null) return;
                // Dragging or clicking the overlay bar scrolls the list to the bar's new value.
                historyScrollBar.Scroll += (a, b) =>
                    historyScrollViewer.ScrollToVerticalOffset(b.NewValue);
                historyScrollBar.AddHandler(
                    System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                    new System.Windows.Controls.Primitives.DragStartedEventHandler((a, b) =>
                    { historyScrollDragging = true; ShowHistoryScrollBar(); }));
                historyScrollBar.AddHandler(
                    System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                    new System.Windows.Controls.Primitives.DragCompletedEventHandler((a, b) =>
                    {
                        historyScrollDragging = false;
                        // After a drag the bar stays only if the pointer is still over the list.
                        // Otherwise it fades as if the pointer had left.
                        if (HistoryList.IsMouseOver) ShowHistoryScrollBar();
                        else HideHistoryScrollBar();
                    }));
                historyScrollViewer.ScrollChanged += (a, b) =>
                {
                    // ScrollChanged bubbles up from nested scroll viewers, so only events raised
                    // by the list's own viewer count.
                    if (!ReferenceEquals(b.OriginalSource, historyScrollViewer)) return;
                    if (historyScrollViewer.ScrollableHeight <= 0)
                    {
                        HideHistoryScrollBar();
                        return;
                    }
                    // Only a real vertical move shows the bar, and only once the window is ready
                    // and visible. A change in extent alone does not show it.
                    if (b.VerticalChange != 0)
                    {
                        if (ready && IsVisible) ShowHistoryScrollBar();
                    }
                };
            };
            HistoryList.MouseMove += (s, e) =>
            {
                var position = e.GetPosition(HistoryList);
                // Only the right-hand 10-pixel strip reveals the bar. With ActualWidth 300, X from
                // 290 to 300 shows it.
                if (position.X >= HistoryList.ActualWidth - 10 && position.X <= HistoryList.ActualWidth)
                    ShowHistoryScrollBar();
            };
            HistoryList.MouseLeave += (s, e) =>
            {
                if (!historyScrollDragging) HideHistoryScrollBar();
            };
            // Each `ShowHistoryScrollBar` restarts this timer, so the bar hides one idle interval
            // after the last activity unless it is being dragged or pointed at.
            historyScrollIdle.Tick += (s, e) =>
            {
                if (historyScrollDragging || (historyScrollBar != null && historyScrollBar.IsMouseOver)) return;
                HideHistoryScrollBar();
            };
            Deactivated += (s, e) => { if (!historyScrollDragging) HideHistoryScrollBar(); };
            IsVisibleChanged += (s, e) => { if (!IsVisible) HideHistoryScrollBar(); };
            // Stops the idle timer when the window closes, so no further ticks call
            // `HideHistoryScrollBar`.
            Closed += (s, e) => historyScrollIdle.Stop();
        }
        /// <summary>
        /// Shows the bar only when there is something to scroll.
        /// </summary>
        private void ShowHistoryScrollBar()
        {
            if (historyScrollBar == null || historyScrollViewer == null ||
                historyScrollViewer.ScrollableHeight <= 0) return;
            // Removes any running fade so the local Opacity of 1 takes effect at once.
            historyScrollBar.BeginAnimation(OpacityProperty, null);
            historyScrollBar.Opacity = 1;
            historyScrollBar.IsHitTestVisible = true;
            // Stop followed by Start restarts the idle countdown from zero.
            historyScrollIdle.Stop();
            historyScrollIdle.Start();
        }
        /// <summary>
        /// Hit testing is turned off before the fade, so a fading bar no longer takes clicks.
        /// </summary>
        private void HideHistoryScrollBar()
        {
            historyScrollIdle.Stop();
            if (historyScrollBar == null) return;
            historyScrollBar.IsHitTestVisible = false;
            // The fade runs from the current opacity to 0 over 180 ms. FillBehavior.Stop releases
            // the value afterwards, and the local Opacity of 0 set next then keeps the bar hidden.
            historyScrollBar.BeginAnimation(OpacityProperty, new DoubleAnimation(
                0, TimeSpan.FromMilliseconds(180))
            { FillBehavior = FillBehavior.Stop });
            historyScrollBar.Opacity = 0;
        }
        /// <summary>
        /// Records the foreground window so the startup check can confirm the app did not take
        /// focus.
        /// </summary>
        internal void StartInTray()
        {
            startupForeground = Native.GetForegroundWindow();
            backgroundStartup = true;
            ShowActivated = false;
            // OnLoaded is detached and queued on the dispatcher instead. It therefore runs once
            // without the window being shown, and showing the window later does not run it again.
            Loaded -= OnLoaded;
            // Keep the native hidden window alive for clipboard messages.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            Dispatcher.BeginInvoke((Action)(() => OnLoaded(this, new RoutedEventArgs())));
        }
        /// <summary>
        /// Each check throws on failure, so the first failure stops the rest. All lines go to
        /// `previewPath` itself, and then the app quits.
        /// </summary>
        private async Task CheckBackgroundStartup()
        {
            var checks = new List<string>();
            try
            {
                // Gives the queued OnLoaded time to run before the state is inspected.
                await Task.Delay(250);
                Action<bool, string> check = (ok, name) =>
                {
                    checks.Add((ok ? "PASS " : "FAIL ") + name);
                    if (!ok) throw new InvalidOperationException(name);
                };
                check(backgroundStartup && ready && handle != IntPtr.Zero, "后台启动完成初始化及窗口消息句柄创建");
                check(!IsVisible && !IsActive, "后台启动没有显示或激活主窗口");
                check(tray != null && tray.Visible, "托盘图标已显示");
                check(Native.GetForegroundWindow() == startupForeground, "后台启动未抢走前台焦点");
                check(!StartupPrivileges.Elevated, "后台程序使用普通用户权限");
                // Shows the panel through the normal summon path, then hides it, and confirms the
                // tray icon stays.
                ShowPanel();
                await Task.Delay(100);
                check(IsVisible, "后台窗口可通过正常唤出流程显示");
                Hide();
                check(!IsVisible && tray.Visible, "收起后保持托盘驻留");
            }
            catch (Exception error)
            {
                checks.Add("FAIL " + error);
            }
            finally
            {
                File.WriteAllLines(previewPath, checks);
                Quit();
            }
        }
        // backupBusy covers any backup export, read or merge; importApplying only the merge write.
        private bool backupBusy, importApplying;
        /// <summary>
        /// Builds the backup dialog in code. A password then either exports the current history or
        /// reads a file into a merge plan, and 确认合并导入 applies that plan. The preview and the apply
        /// button live only as long as the dialog.
        /// </summary>
        private void BackupSettings()
        {
            if (locked || exiting) return;
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(new TextBlock { Text = "加密备份与合并恢复", FontSize = 18, Margin = new Thickness(0, 0, 0, 14) });
            stack.Children.Add(new TextBlock { Text = "备份包含历史、图片、备注、收藏分组和固定键位；不包含临时记录、粘贴队列和应用过滤设置。文件只备份路径，不备份原文件。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            stack.Children.Add(new TextBlock { Text = "独立备份密码（至少 10 个字符，无法找回）", Margin = new Thickness(0, 0, 0, 6) });
            // Both password boxes cap input at 1024 characters.
            var password = new PasswordBox { Padding = new Thickness(9), MaxLength = 1024 };
            stack.Children.Add(password);
            stack.Children.Add(new TextBlock { Text = "再次输入密码（导出时必填）", Margin = new Thickness(0, 12, 0, 6) });
            AutomationProperties.SetName(password, "备份密码");
            var confirm = new PasswordBox { Padding = new Thickness(9), MaxLength = 1024 };
            stack.Children.Add(confirm);
            AutomationProperties.SetName(confirm, "确认备份密码");
            var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 12) };
            var export = new Button { Content = "导出加密备份…" };
            var read = new Button { Content = "读取备份并预览…" };
            buttons.Children.Add(export);
            buttons.Children.Add(read);
            stack.Children.Add(buttons);
            var status = new TextBlock { Text = "全程在本机处理。导入前会预览重复、过滤、容量和键位冲突。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            stack.Children.Add(status);
            // Hidden until a backup has been read and planned, and hidden again after a merge or a
            // new read.
            var keyRestore = new CheckBox
            {
                Content = "同时恢复备份中的数字键组合（可选）",
                IsChecked = false,
                Visibility = Visibility.Collapsed,
                Style = (Style)FindResource("ThemedCheckBox"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            stack.Children.Add(keyRestore);
            stack.Children.Add(new TextBlock { Text = "执行合并期间会暂停记录，完成后恢复；请在导入结束后再复制内容。", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            var action = new WrapPanel();
            var apply = new Button { Content = "确认合并导入", Visibility = Visibility.Collapsed };
            var close = new Button { Content = "关闭", IsCancel = true };
            action.Children.Add(apply);
            action.Children.Add(close);
            stack.Children.Add(action);
            var dialog = Dialog("备份与恢复", 560, 650, new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 420, 320);
            // Set when the dialog closes, so async handlers resuming after an await skip status
            // updates and control resets.
            bool closed = false;
            BackupContents loaded = null;
            close.Click += (s, e) => { if (!importApplying) dialog.Close(); };
            // Closing is refused during a merge write unless the app is locking or exiting, which
            // may still close the dialog.
            dialog.Closing += (s, e) => { if (importApplying && !locked && !exiting) e.Cancel = true; };
            // Closing wipes both password boxes and drops any decrypted backup held for preview.
            dialog.Closed += (s, e) =>
            {
                closed = true;
                password.Clear();
                confirm.Clear();
                loaded = null;
            };
            // Export and read are turned off while busy. Close follows `importApplying` instead,
            // so it stays usable during export and read but not during a merge write.
            Action<bool> busy = on =>
            {
                export.IsEnabled = read.IsEnabled = !on;
                close.IsEnabled = !importApplying;
            };
            export.Click += async (s, e) =>
            {
                if (backupBusy || locked || exiting) return;
                string secret = password.Password;
                try
                {
                    // `CheckPassword` throws on an unacceptable password, and its message is shown
                    // as the status.
                    HistoryBackup.CheckPassword(secret);
                    if (secret != confirm.Password) throw new ArgumentException("两次密码不一致。");
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                    return;
                }
                var save = new SaveFileDialog
                {
                    Title = "保存加密备份",
                    Filter = "灵感剪贴板加密备份 (*.lumabackup)|*.lumabackup",
                    DefaultExt = ".lumabackup",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = "灵感剪贴板-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                };
                bool saved = save.ShowDialog(dialog).GetValueOrDefault();
                // State is checked again because the modal save dialog may have been open while
                // the window locked, exited or closed.
                if (!saved || closed || locked || exiting) return;
                // Preview mode stops here, after the file was chosen but before any history is
                // read or written.
                if (preview)
                {
                    status.Text = "演示模式不导出真实备份。";
                    return;
                }
                // The history snapshot and a deep copy of preferences made by an encode/decode
                // round trip are taken on the UI thread, so the background task never reads live
                // state.
                var snapshot = history.Items.Select(HistoryBackup.Snapshot).ToArray();
                var settings = Codec.Decode<Preferences>(Codec.Encode(preferences));
                backupBusy = true;
                busy(true);
                status.Text = "正在加密备份…";
                byte[] encrypted = null;
                try
                {
                    // Encryption runs off the UI thread. If the dialog closed or the app locked
                    // meanwhile, nothing is written, and the finally block still wipes the buffer.
                    encrypted = await Task.Run(() => HistoryBackup.Create(snapshot, settings, secret));
                    if (closed || locked || exiting) return;
                    Vault.Atomic(save.FileName, encrypted);
                    status.Text = "加密备份已保存。密码不会写入设置。";
                }
                catch
                {
                    if (!closed) status.Text = "备份失败，原备份文件保留。请检查空间和目录权限。";
                }
                finally
                {
                    if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                    secret = null;
                    backupBusy = false;
                    // Both passwords are cleared after each attempt, successful or not, so every
                    // export asks for them again.
                    if (!closed)
                    {
                        password.Clear();
                        confirm.Clear();
                        busy(false);
                    }
                }
            };
            read.Click += async (s, e) =>
            {
                if (backupBusy || locked || exiting) return;
                // Any earlier preview is dropped first, so a failed read cannot leave a stale plan
                // ready to apply.
                loaded = null;
                keyRestore.Visibility = apply.Visibility = Visibility.Collapsed;
                string secret = password.Password;
                // Reading needs only the first password box. The confirmation is checked for
                // export only.
                try { HistoryBackup.CheckPassword(secret); }
                catch (Exception error) { status.Text = error.Message; return; }
                var open = new OpenFileDialog
                {
                    Title = "读取加密备份",
                    Filter = "灵感剪贴板加密备份 (*.lumabackup)|*.lumabackup",
                    CheckFileExists = true
                };
                bool selected = open.ShowDialog(dialog).GetValueOrDefault();
                if (!selected || closed || locked || exiting) return;
                if (preview)
                {
                    status.Text = "演示模式不读取外部备份。";
                    return;
                }
                backupBusy = true;
                busy(true);
                status.Text = "正在校验并解密…";
                try
                {
                    string path = open.FileName;
                    loaded = await Task.Run(() =>
                    {
                        var fileInfo = new FileInfo(path);
                        // Files over the 256 MiB backup limit are rejected before being read into
                        // memory. The resulting InvalidDataException reaches the general catch handler.
                        if (fileInfo.Length > HistoryBackup.MaxBackupBytes)
                            throw new InvalidDataException("备份超过 256 MiB 限制。");
                        var encrypted = File.ReadAllBytes(path);
                        // The ciphertext buffer is zeroed whether `Open` returns or throws.
                        try { return HistoryBackup.Open(encrypted, secret); }
                        finally { Array.Clear(encrypted, 0, encrypted.Length); }
                    });
                    if (closed || locked || exiting)
                    {
                        loaded = null;
                        return;
                    }
                    // The plan is built against current history and preferences. Apply is enabled
                    // only when it would add at least one record.
                    var plan = HistoryBackup.Plan(history.Items, loaded, preferences);
                    status.Text = plan.Summary;
                    keyRestore.Visibility = apply.Visibility = Visibility.Visible;
                    apply.IsEnabled = plan.Items.Count > 0;
                }
                catch (CryptographicException)
                {
                    if (!closed) status.Text = "密码错误或备份文件已损坏，未修改历史。";
                }
                catch
                {
                    if (!closed) status.Text = "备份结构无效、版本不支持或超过限制，未修改历史。";
                }
                finally
                {
                    secret = null;
                    backupBusy = false;
                    if (!closed)
                    {
                        password.Clear();
                        confirm.Clear();
                        busy(false);
                    }
                }
            };
            apply.Click += async (s, e) =>
            {
                // `groupWritePending` and preview mode also block a merge.
                if (loaded == null || backupBusy || groupWritePending || locked || exiting || preview) return;
                var backup = loaded;
                // Planned again because history may have changed since the preview.
                var plan = HistoryBackup.Plan(history.Items, backup, preferences);
                status.Text = plan.Summary;
                if (plan.Items.Count == 0) return;
                // The failure count and pause state are saved so the finally block can tell
                // whether the merge introduced new storage failures.
                int priorFailures = vault.Failures;
                bool wasPaused = paused;
                backupBusy = importApplying = true;
                // Capture is paused and its timers stopped, so no new record can arrive between
                // the flush and the merge write.
                paused = true;
                captureTimer.Stop();
                maintenance.Stop();
                busy(true);
                apply.IsEnabled = false;
                try
                {
                    await vault.Flush();
                    if (locked || exiting) return;
                    // Re-plan after closing the capture gap and draining older writes.
                    plan = HistoryBackup.Plan(history.Items, backup, preferences);
                    // Records are saved before they are added to memory, so a failed save leaves
                    // the visible history unchanged.
                    if (!await vault.ImportResult(plan.Items.ToArray(), preferences))
                    {
                        if (!closed) status.Text = "导入保存失败，未添加记录。请重启后重新导入。";
                        return;
                    }
                    history.Items.AddRange(plan.Items);
                    bool restoredKeys = false;
                    // Key combinations are restored only when the box is checked, both backed-up
                    // groups are known to `QuickLookup`, and they differ from each other.
                    if (!locked && !exiting &&
                        keyRestore.IsChecked == true &&
                        QuickLookup.Groups.Contains(backup.Manifest.ResultModifiers) &&
                        QuickLookup.Groups.Contains(backup.Manifest.FavoriteModifiers) &&
                        backup.Manifest.ResultModifiers != backup.Manifest.FavoriteModifiers)
                    {
                        // A copy is saved first. The live preferences take the new modifiers only
                        // after that save succeeds.
                        var candidate = Codec.Decode<Preferences>(Codec.Encode(preferences));
                        candidate.ResultModifiers = backup.Manifest.ResultModifiers;
                        candidate.FavoriteModifiers = backup.Manifest.FavoriteModifiers;
                        if (await vault.SavePreferences(candidate))
                        {
                            preferences.ResultModifiers = candidate.ResultModifiers;
                            preferences.FavoriteModifiers = candidate.FavoriteModifiers;
                            restoredKeys = true;
                        }
                    }
                    if (!locked && !exiting)
                    {
                        Refresh();
                        status.Text = "已合并 " + plan.Items.Count + " 条。" +
                            (restoredKeys ? "数字键组合已恢复。" : "沿用当前数字键组合。");
                    }
                    // The preview is consumed, so the same loaded backup cannot be merged twice.
                    loaded = null;
                    keyRestore.Visibility = apply.Visibility = Visibility.Collapsed;
                }
                finally
                {
                    backupBusy = importApplying = false;
                    if (!exiting)
                    {
                        // Capture stays paused if it was paused before or the vault logged new
                        // failures. For example, 2 failures before and 3 after keeps it paused.
                        paused = wasPaused || vault.Failures > priorFailures;
                        maintenance.Start();
                        ignoredSequence = Native.GetClipboardSequenceNumber();
                    }
                    if (!closed) busy(false);
                }
            };
            // `ShowDialog` is modal, so this method returns only after the dialog closes.
            RenderFeatureDialog(dialog, null, null);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Element to refocus after the scene picker closes.
        /// </summary>
        private IInputElement brandModeReturnFocus;

        /// <summary>
        /// Recorded only when the picker is neither open nor focused, so a click inside the picker
        /// does not overwrite the saved element with the picker itself.
        /// </summary>
        private void BrandMode_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ScenePicker.IsDropDownOpen && !ScenePicker.IsKeyboardFocusWithin)
                brandModeReturnFocus = Keyboard.FocusedElement;
        }

        /// <summary>
        /// Focus is restored only while the picker still holds it. If the user has already moved
        /// focus elsewhere, it stays there. The fallback is the panel's input.
        /// </summary>
        private void BrandMode_Closed(object sender, EventArgs e)
        {
            var focus = brandModeReturnFocus as UIElement;
            brandModeReturnFocus = null;
            if (!IsVisible || locked || exiting || !ScenePicker.IsKeyboardFocusWithin) return;
            if (focus != null && focus.IsVisible && focus.IsEnabled) Keyboard.Focus(focus);
            else FocusPanelInput();
        }

        /// <summary>
        /// Moves the scene picker between the tool rail host and the compact header host according
        /// to `ShowTools`, and adjusts the header to match.
        /// </summary>
        private void UpdateBrandModePicker()
        {
            // The glyph is created once and cached in Tag.
            if (ScenePicker.Tag == null)
                ScenePicker.Tag = BrandAssets.CreateGlyph(24, "Tone3");
            bool expanded = preferences.ShowTools;
            // The dropdown is closed and the picker detached from its old Border before
            // reparenting, because an element can have only one parent.
            if (!ReferenceEquals(ScenePicker.Parent, expanded ? RailModeHost : CompactModeHost))
            {
                ScenePicker.IsDropDownOpen = false;
                if (ScenePicker.Parent is Border previousHost) previousHost.Child = null;
                (expanded ? RailModeHost : CompactModeHost).Child = ScenePicker;
            }
            CompactModeHost.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            WindowDragHandle.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            HeaderLeadingColumn.Width = new GridLength(expanded ? 24 : 36);
            string name = SceneTools.DisplayName(scene);
            ScenePicker.ToolTip = "切换模式 · 当前：" + name;
            AutomationProperties.SetName(ScenePicker, "切换模式，当前：" + name);
            AutomationProperties.SetHelpText(ScenePicker, "点击 Logo 选择设计模式、编程模式或日常模式");
            ScenePicker.ApplyTemplate();
            // In the expanded rail the popup is shifted 92 pixels left.
            if (ScenePicker.Template.FindName("PART_Popup", ScenePicker) is System.Windows.Controls.Primitives.Popup popup)
                popup.HorizontalOffset = expanded ? -92 : 0;
            // Called with null arguments to rerun the rail's layout after the host change.
            ToolRail_SizeChanged(null, null);
        }

        /// <summary>
        /// Logs the skip and shows a status message that points to where the reasons can be viewed.
        /// </summary>
        private void RecordCaptureSkip(CaptureSkip reason)
        {
            captureSkips.Add(reason);
            SetStatus("未记录 · " + CaptureSkipLog.Describe(reason) + " 设置 → 未记录原因可查看", false);
        }

        /// <summary>
        /// Shows the session's capture-skip log as time and reason only.
        /// </summary>
        private void ShowCaptureSkips()
        {
            if (locked || exiting) return;
            var root = new DockPanel { Margin = new Thickness(22) };
            var title = new TextBlock
            {
                Text = "未记录原因",
                FontSize = 21,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
            var explanation = new TextBlock
            {
                Text = "显示最近 50 次未记录的时间与原因，不保存复制内容、应用名称或路径。锁屏或退出后清空；被过滤的内容无法恢复。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
            DockPanel.SetDock(explanation, Dock.Top);
            root.Children.Add(explanation);
            var close = new Button
            {
                Content = "关闭",
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // The close button is docked before the records are added, so the last child, the
            // scroll viewer, fills the space left between header and button.
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            var records = new StackPanel();
            // Works on a snapshot of the log and shows a placeholder line when it is empty.
            var entries = captureSkips.Snapshot();
            if (entries.Length == 0)
                records.Children.Add(new TextBlock { Text = "本次会话暂无未记录原因。", Margin = new Thickness(0, 12, 0, 0) });
            foreach (var entry in entries)
            {
                records.Children.Add(new TextBlock
                {
                    Text = entry.Time.ToString("HH:mm:ss") + "  ·  " + CaptureSkipLog.Describe(entry.Reason),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    LineHeight = 23,
                    Margin = new Thickness(0, 0, 0, 14)
                });
            }
            root.Children.Add(new ScrollViewer { Content = records, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var dialog = Dialog("未记录原因", 560, 460, root, 420, 320);
            close.Click += (s, e) => dialog.Close();
            RenderFeatureDialog(dialog, null, null);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Non-null while a refresh is queued. Further captures reuse that pending refresh instead
        /// of queueing another.
        /// </summary>
        private DispatcherOperation pendingCaptureRefresh;
        private int capturedRefreshRuns;
        private void ScheduleCapturedRefresh()
        {
            if (pendingCaptureRefresh != null || locked || exiting) return;
            // Keep the list responsive during copy bursts.
            pendingCaptureRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (Action)(() =>
                {
                    // Cleared before refreshing, so a capture arriving during or after this run
                    // can queue the next one. For example, five captures before the dispatcher
                    // reaches Background priority cause one refresh.
                    pendingCaptureRefresh = null;
                    if (!locked && !exiting)
                    {
                        capturedRefreshRuns++;
                        RefreshCapturedHistory(false);
                    }
                }));
        }
        /// <summary>
        /// Aborts a queued refresh that has not started and clears the field, so the next capture
        /// can schedule again.
        /// </summary>
        private void CancelCapturedRefresh()
        {
            pendingCaptureRefresh?.Abort();
            pendingCaptureRefresh = null;
        }
    }
}
