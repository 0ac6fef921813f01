/*
 * Records clipboard changes for the history panel, keeps the panel and its dialogs inside the
 * monitor work area, and clears sensitive state when the session locks. The window hook is the
 * entry point: a clipboard notice stores the sequence number and restarts captureTimer, and
 * CaptureTick later reads, filters and saves the item only if that number is still current.
 * Several flags shared by both paths decide whether capture runs: ready, paused, locked, exiting
 * and captureSaving. MaintenanceTick expires status text and runs periodic cleanup, while the
 * placement helpers all fit rectangles with FitWindowBounds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Screen = System.Windows.Forms.Screen;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        private HwndSource source;

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            handle = new WindowInteropHelper(this).Handle;
            source = HwndSource.FromHwnd(handle);
            source.AddHook(Hook);
            Native.ThemeCaption(handle, isDarkTheme);
            // Preview and the two test modes stop here, so they never record a paste target or
            // register global shortcuts.
            if (preview || previewMode == "lifecycle-test" || previewMode == "image-export-validation") return;
            lastTarget = Native.GetForegroundWindow();
            lastTargetPid = Native.Pid(lastTarget);
            RegisterConfiguredShortcuts();
            // Only a remembered placement with a stored position is applied this early; a zero
            // anchor means no external window to place near.
            if (preferences.AutoAvoidInput == false && preferences.PopupPlacement == "记住位置" && preferences.HasPanelPosition)
                PositionPopup(CapturePopupAnchor(IntPtr.Zero), true, false);
        }

        private IntPtr Hook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            // Theme changes are queued rather than applied inside the hook, and only when the
            // theme preference follows the system.
            if ((msg == 0x001A || msg == 0x031A) && preferences.Theme == "跟随系统" && !exiting) Dispatcher.BeginInvoke(new Action(ApplyTheme));
            // Loaded priority lets pending layout finish before the bounds are checked.
            if (msg == 0x02E0 || msg == 0x007E || msg == 0x0232)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(KeepWindowOnScreen));
            if ((uint)msg == Program.WakeMessage) { ShowPanel(); handled = true; }
            else if (msg == 0x0312)
            {
                // The wParam id picks the action: 1 shows the panel, 2 queues a send, and ids
                // registered in globalNumberIds go to the number hotkey handler.
                if (w.ToInt32() == 1) ShowPanel();
                if (w.ToInt32() == 2) QueueSend(false);
                if (globalNumberIds.ContainsKey(w.ToInt32())) GlobalNumberHotkey(w.ToInt32());
                handled = true;
            }
            else if (msg == 0x031D && ready && !paused && !locked)
            {
                expectedSequence = Native.GetClipboardSequenceNumber();
                // A pending ignore-once is consumed here before any content is read;
                // ignoredSequence then keeps this same number from being captured later.
                if (expectedSequence != ignoredSequence && ignoreOnce.Consume(expectedSequence, Native.ProcessName(Native.GetClipboardOwner()) == "BelvoFen"))
                {
                    ignoredSequence = expectedSequence; captureTimer.Stop(); IgnoreBanner.Visibility = Visibility.Collapsed; SetStatus("已忽略一次复制，未读取内容；记录已自动恢复。");
                    return IntPtr.Zero;
                }
                // Restarting the timer debounces bursts of notices, so only the last sequence
                // number is read once the timer fires.
                if (expectedSequence != ignoredSequence) { captureRetries = 0; captureTimer.Stop(); captureTimer.Start(); }
            }
            return IntPtr.Zero;
        }

        private async void CaptureTick(object sender, EventArgs e)
        {
            // The timer acts as a one-shot; every retry path below starts it again on purpose.
            captureTimer.Stop();
            if (!ready || paused || locked || expectedSequence == ignoredSequence) return;
            // This check sits outside the try, so the finally block cannot clear the flag of a
            // save that is still awaiting.
            if (captureSaving) { captureTimer.Start(); return; }
            try
            {
                var sequence = Native.GetClipboardSequenceNumber();
                // A newer clipboard change has a different number and has already restarted the
                // timer, so this stale tick drops out.
                if (sequence != expectedSequence) return;
                var owner = Native.GetClipboardOwner(); var ownerPid = Native.Pid(owner); var name = Native.ProcessName(owner);
                if (previewMode == "validation" && name != "SyberioTestPad") return;
                if (name == "BelvoFen") return;
                // A blank process name is logged as an unknown source rather than as a user
                // exclusion.
                if (Privacy.Excluded(name, preferences.ExcludedApps)) { RecordCaptureSkip(string.IsNullOrWhiteSpace(name) ? CaptureSkip.UnknownSource : CaptureSkip.Excluded); return; }
                string reason;
                var item = ClipboardCodec.Read(System.Windows.Clipboard.GetDataObject(), name, out reason, preferences);
                // The clipboard changed during the read, so the item may mix two copies and is
                // discarded.
                if (sequence != Native.GetClipboardSequenceNumber()) return;
                if (item == null) { RecordCaptureSkip(CaptureSkipLog.Classify(reason)); return; }
                item.Temporary = temporary;
                // The foreground window is taken before the await, while it still reflects where
                // the copy happened.
                var captureWindow = Native.GetForegroundWindow();
                captureSaving = true;
                // Comparing with this snapshot after the add shows whether this add in particular
                // failed to save.
                var failuresBeforeAdd = vault.Failures;
                var added = await history.AddResult(item);
                // The lock handler has already wiped state; refreshing here would put content back
                // on screen.
                if (locked || exiting) return;
                RemoveStaleQueue();
                if (added) ScheduleCapturedRefresh(); else Refresh();
                if (added)
                {
                    ShowCapturedReminder(true, item, captureWindow);
                    CaptureSourceIcon(item, owner, ownerPid);
                    SetStatus(item.Temporary ? "已记录到内存 · 锁屏或退出后清理" : "已记录 · 当前用户加密保存");
                    return;
                }
                if (vault.Failures > failuresBeforeAdd) { SetStatus("本次记录保存失败，原有历史保留；记录已暂停，请检查磁盘和目录权限。"); return; }
                RecordCaptureSkip(CaptureSkip.Rejected);
                // Only important items count toward capacity; the long multiplier avoids int
                // overflow, for example 50 MB gives 52,428,800 bytes.
                if (history.Items.Where(OperationOptions.Important).Count() >= preferences.MaxItems || history.Items.Where(OperationOptions.Important).Sum(x => x.Bytes) + item.Bytes > preferences.MaxMegabytes * 1048576L) SetStatus("未记录 · 重要内容已占满可用容量，请先备份或整理收藏、置顶与代码片段。");
                return;
            }
            catch (ExternalException)
            {
                // A busy clipboard is retried while the number is unchanged: retries 1 to 3
                // restart the timer, and the fourth failure is logged as Busy.
                if (++captureRetries < 4 && expectedSequence == Native.GetClipboardSequenceNumber()) { captureTimer.Start(); return; }
                RecordCaptureSkip(CaptureSkip.Busy); return;
            }
            catch { RecordCaptureSkip(CaptureSkip.Unreadable); return; }
            finally { captureSaving = false; }
        }

        private void MaintenanceTick(object sender, EventArgs e)
        {
            if (locked) return;
            // An expired message falls back to the mode line, choosing paused first, then
            // temporary mode, then an armed ignore-once, then normal recording.
            if (statusMessageExpiresAt.HasValue && DateTime.UtcNow >= statusMessageExpiresAt.Value) SetStatus(paused ? "已暂停记录" : temporary ? "临时模式 · 仅存内存" : ignoreOnce.Armed ? "等待忽略下一次复制 · 不读取内容，生效后自动恢复记录。" : "记录中 · 本地加密保存");
            HideInactivePanel();
            var foreground = Native.GetForegroundWindow();
            TrackExternalTarget(foreground);
            UpdatePinnedPasteChrome();
            // maintenanceTicks is checked before the increment here and after it on the next line, so the
            // temp-file clean and the prune land on different ticks.
            if (maintenanceTicks % 120 == 0) dragTempFiles.Clean(false);
            if (++maintenanceTicks % 240 == 0) { history.Prune(null); RemoveStaleQueue(); Refresh(); }
        }

        private bool ValidExternal(IntPtr h)
        {
            // Zero, destroyed and desktop handles are never used as a paste target.
            if (h == IntPtr.Zero || !Native.IsWindow(h) || Native.DesktopWindow(h)) return false;
            var name = Native.ProcessName(h);
            // This process is rejected by both name and pid, and a name-prefix exclusion drops one
            // more tool.
            return name != null && !name.Equals("BelvoFen", StringComparison.OrdinalIgnoreCase) &&
                   Native.Pid(h) != (uint)Process.GetCurrentProcess().Id && !name.StartsWith("Quicker", StringComparison.OrdinalIgnoreCase);
        }

        private void SessionChanged(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // The picker session ends at once; everything else runs through the dispatcher.
            EndPickerSession();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock || e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteDisconnect || e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect)
                {
                    // On lock, disconnect or console switch, clipboard content held in memory,
                    // caches, queued sends and temporary drag files are all cleared.
                    locked = true; CloseOutputReminder(); CancelCapturedRefresh(); ClearSubmittedPaste(); ClearPreviewTextSelection(); ClearFavoriteContentDrafts(); captureSkips.Clear(); captureTimer.Stop(); queue.Clear(); history.ClearTemporary(); PreviewCache.Clear(); SourceIcons.Clear(); dragTempFiles.Clean(true);
                    foreach (var item in history.Items) item.ClearCopied();
                    lastTarget = IntPtr.Zero; lastTargetPid = 0;
                    CloseTextNotes();
                    foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
                    Hide(); Refresh();
                    if (expandedClip != null) expandedClip.InlinePreview = null;
                    expandedClip = null;
                    previewOpen = false;
                    largePreview = false;
                    DetailPanel.Visibility = Visibility.Collapsed;
                    ignoreOnce.Clear();
                    selectionOrder.Clear();
                    IgnoreBanner.Visibility = Visibility.Collapsed;
                    CodeDetailHost.Child = null;
                    CodeDetailHost.Visibility = Visibility.Collapsed;
                    detailCodeText = null; ClearReadingText();
                    DetailImage.Source = null;
                    // Detaching the list source keeps item templates from holding content while
                    // locked.
                    HistoryList.ItemsSource = null;
                    ColorValue.Text = ""; ColorSwatch.Background = Brushes.Transparent; currentColor = Colors.Transparent;
                    return;
                }
                if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock || e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteConnect || e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleConnect)
                {
                    locked = false;
                    // Marks the clipboard content present at unlock as handled, so only copies
                    // made afterwards are recorded.
                    ignoredSequence = Native.GetClipboardSequenceNumber();
                    Refresh();
                    RestoreSourceIcons();
                }
            }));
        }

        private void BuildTray()
        {
            trayBrandIcon = BrandAssets.CreateTrayIcon();
            tray = new NotifyIcon { Icon = trayBrandIcon, Text = paused ? "灵感剪贴板 · 已暂停记录" : "灵感剪贴板 · 本地加密", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开灵感剪贴板", null, (s, e) => Dispatcher.Invoke(new Action(ShowPanel)));
            // Pause_Click is reused with null sender and args.
            menu.Items.Add("暂停 / 恢复记录", null, (s, e) => Dispatcher.Invoke(new Action(() => Pause_Click(null, null))));
            menu.Items.Add("退出（停止记录）", null, (s, e) => Dispatcher.Invoke(new Action(Quit)));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => Dispatcher.Invoke(new Action(ShowPanel));
        }

        private void SetStatus(string text, bool transient = false)
        {
            // Any message other than the recording notices hides search help for three seconds.
            if (!text.StartsWith("记录中") && !text.StartsWith("已记录"))
            {
                searchHelpRequested = false;
                searchHelpBlockedUntil = DateTime.UtcNow.AddSeconds(3);
            }
            // A transient message expires after three seconds, and MaintenanceTick then replaces
            // it; otherwise it stays until the next SetStatus.
            statusMessageExpiresAt = transient ? DateTime.UtcNow.AddSeconds(3) : (DateTime?)null;
            StatusText.Text = text;
            StatusText.ToolTip = text;
            UpdateStatusVisibility();
            var label = paused ? "已暂停记录" : !ready ? "正在载入本地历史" : temporary ? "临时模式 · 仅存内存" : "正在记录 · 本地加密";
            if (paused && temporary) label += " · 临时模式仅存内存";
            // The badge is empty and collapsed during normal recording; the label still gives the
            // full mode for tooltips and accessibility.
            ModeBadge.Text = paused ? "已暂停" : !ready ? "载入中" : temporary ? "仅内存" : "";
            ModeBadge.Visibility = ModeBadge.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ModeBadge.ToolTip = label;
            AutomationProperties.SetName(ModeBadge, label);
            SettingsMenuButton.ToolTip = CompactSettingsButton.ToolTip = "设置 · 右键打开应用菜单\n" + label;
            // The tray may not exist yet when status is first set.
            if (tray != null) tray.Text = "灵感剪贴板 · " + (paused ? "已暂停记录" : temporary ? "临时记录" : "本地加密记录中");
        }

        // A failed output is reported as a lasting status, so it is not replaced by the mode line.
        internal void Feedback(string message) => SetStatus(message, false);

        internal void PauseAfterError()
        {
            // Capture and the queue both stop, and the pause button flips, so recording stays off
            // until the user acts.
            paused = true; ignoreOnce.Clear(); IgnoreBanner.Visibility = Visibility.Collapsed; captureTimer.Stop(); queue.Clear(); UpdateQueue(); PauseButton.Content = "恢复记录";
            SetStatus("遇到运行错误，已暂停记录与队列。请退出后重新启动，已有历史保留。");
        }

        private void ShowPanel()
        {
            if (locked) return;
            // An open modal dialog takes focus instead of the panel.
            if (ActiveModal != null) { ActiveModal.Activate(); return; }
            if (previewOpen && largePreview) ClosePreview_Click(null, null);
            var foreground = Native.GetForegroundWindow();
            // Only an outside window becomes the paste target, so opening over this app keeps the
            // earlier target.
            if (ValidExternal(foreground)) { lastTarget = foreground; lastTargetPid = Native.Pid(foreground); }
            var opening = !IsVisible;
            // The anchor is taken before Show changes the foreground window.
            var anchor = CapturePopupAnchor(foreground);
            if (opening)
            {
                PreparePanelOpen();
                // The first placement happens before Show so the panel does not appear at its old
                // spot; the second pass after UpdateLayout uses the real size.
                PositionPopup(anchor, true, false);
            }
            Show();
            WindowState = WindowState.Normal;
            Dispatcher.BeginInvoke(new Action(KeepWindowOnScreen));
            if (opening || anchor.External)
            {
                UpdateLayout();
                PositionPopup(anchor, opening, true);
            }
            Activate();
            FocusPanelInput();
        }

        internal static Rect FitWindowBounds(Rect bounds, Rect work)
        {
            // Shrinks to the work area first, then shifts inside it: bounds (1800,900,400,300) in
            // work (0,0,1920,1040) become (1520,740,400,300).
            var width = Math.Min(bounds.Width, work.Width); var height = Math.Min(bounds.Height, work.Height);
            return new Rect(Math.Max(work.Left, Math.Min(bounds.Left, work.Right - width)), Math.Max(work.Top, Math.Min(bounds.Top, work.Bottom - height)), width, height);
        }

        private void KeepWindowOnScreen()
        {
            if (!IsVisible || WindowState != WindowState.Normal || handle == IntPtr.Zero || source == null) return;
            Native.WindowRect area;
            if (!Native.GetWindowRect(handle, out area)) return;
            var work = Screen.FromHandle(handle).WorkingArea;
            var bounds = new Rect(area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top);
            var visible = FitWindowBounds(bounds, new Rect(work.Left, work.Top, work.Width, work.Height));
            var device = source.CompositionTarget.TransformFromDevice;
            // Window rectangles are in device pixels but MinWidth is in DIPs; for example 1280 px
            // at 150% scaling caps the minimum at about 853 DIPs.
            MinWidth = Math.Min((previewPinned ? 700 : 420) + (preferences.ShowTools ? ExpandedSidebarWidth : 0), work.Width * device.M11);
            MinHeight = Math.Min(380, work.Height * device.M22);
            // The window moves only when the fitted rectangle differs from the current one.
            if (visible != bounds) Native.SetWindowPos(handle, IntPtr.Zero, (int)visible.X, (int)visible.Y, (int)visible.Width, (int)visible.Height, 0x0014);
        }

        /// <summary>
        /// Presses on the header that no header control took move the panel; the hook keeps it on
        /// screen when the move ends.
        /// </summary>
        private void Header_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button still pressed, so other states return early.
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed || WindowState != WindowState.Normal || locked || exiting) return;
            DragMove();
        }

        internal static Rect CenterWindowBounds(Rect bounds, Rect owner, Rect work)
        {
            // Owner (100,100,800,600) and a 400 by 300 dialog give (300,250) before the fit.
            return FitWindowBounds(new Rect(owner.Left + (owner.Width - bounds.Width) / 2, owner.Top + (owner.Height - bounds.Height) / 2, bounds.Width, bounds.Height), work);
        }

        private void CenterDialogOnOwner(Window dialog)
        {
            if (dialog.Owner == null) return;
            var ownerHandle = new WindowInteropHelper(dialog.Owner).Handle;
            var dialogHandle = new WindowInteropHelper(dialog).Handle;
            Native.WindowRect owner, shown;
            // Any missing handle or failed rectangle read leaves the dialog where it is.
            if (ownerHandle == IntPtr.Zero || dialogHandle == IntPtr.Zero || !Native.GetWindowRect(ownerHandle, out owner) || !Native.GetWindowRect(dialogHandle, out shown)) return;
            var work = Screen.FromHandle(ownerHandle).WorkingArea;
            var bounds = CenterWindowBounds(new Rect(shown.Left, shown.Top, shown.Right - shown.Left, shown.Bottom - shown.Top),
                new Rect(owner.Left, owner.Top, owner.Right - owner.Left, owner.Bottom - owner.Top),
                new Rect(work.Left, work.Top, work.Width, work.Height));
            Native.SetWindowPos(dialogHandle, IntPtr.Zero, (int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height, 0x0014);
        }

        /// <summary>
        /// The work area, in DIPs, of the monitor holding the window. Before the window has a handle
        /// its owner, or this panel, decides the monitor; with no handle at all the primary work
        /// area is used.
        /// </summary>
        private Rect MonitorWork(Window window)
        {
            var basis = new WindowInteropHelper(window).Handle != IntPtr.Zero ? window : window.Owner ?? this;
            var basisHandle = new WindowInteropHelper(basis).Handle;
            var basisSource = PresentationSource.FromVisual(basis);
            if (basisHandle == IntPtr.Zero || basisSource?.CompositionTarget == null) return SystemParameters.WorkArea;
            var work = Screen.FromHandle(basisHandle).WorkingArea;
            var device = basisSource.CompositionTarget.TransformFromDevice;
            // Pixel corners become DIPs; at 125% scaling a 1920 by 1040 px area becomes 1536 by
            // 832.
            return new Rect(device.Transform(new Point(work.Left, work.Top)), device.Transform(new Point(work.Right, work.Bottom)));
        }

        /// <summary>
        /// Keeps a dialog inside its monitor's work area, with its minimum size capped to that area.
        /// A dialog not yet on screen is centred on the point; a shown one is only pulled back
        /// inside, so a move by the user is kept.
        /// </summary>
        private void PlaceDialog(Window dialog, Point center, double minWidth, double minHeight)
        {
            if (dialog.WindowState != WindowState.Normal) return;
            var work = MonitorWork(dialog);
            dialog.MinWidth = Math.Min(minWidth, work.Width);
            dialog.MinHeight = Math.Min(minHeight, work.Height);
            // ActualWidth is zero before the first layout, so the set Width is used instead; NaN
            // means an automatic size not yet known.
            double width = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width, height = dialog.ActualHeight > 0 ? dialog.ActualHeight : dialog.Height;
            if (double.IsNaN(width) || double.IsNaN(height)) return;
            var bounds = dialog.IsVisible && !double.IsNaN(dialog.Left) && !double.IsNaN(dialog.Top)
                ? new Rect(dialog.Left, dialog.Top, width, height)
                : new Rect(center.X - width / 2, center.Y - height / 2, width, height);
            var fitted = FitWindowBounds(bounds, work);
            // Only real changes are written, because each write raises the move or resize that
            // calls this again.
            if (fitted.Width < width - 0.5) dialog.Width = fitted.Width;
            if (fitted.Height < height - 0.5) dialog.Height = fitted.Height;
            // A NaN Left is always written, so an unplaced dialog gets a position.
            if (double.IsNaN(dialog.Left) || Math.Abs(dialog.Left - fitted.Left) > 0.5) dialog.Left = fitted.Left;
            if (double.IsNaN(dialog.Top) || Math.Abs(dialog.Top - fitted.Top) > 0.5) dialog.Top = fitted.Top;
        }
    }
}
