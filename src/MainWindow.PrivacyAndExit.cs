using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Windows.Threading;
using DrawingPoint = System.Windows.Point;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>
    /// Builds a themed modal window owned by the settings center when that window is visible,
    /// otherwise by the main window. It enters picker-editing mode at once and leaves it when the
    /// dialog closes, so every dialog must be closed to restore normal picker behaviour.
    /// </summary>
    Window Dialog(string title, double width, double height, UIElement content, double minWidth = 420, double minHeight = 320)
    {
        EnterPickerEditing();
        var dialog = new Window
        {
            Owner = settingsCenter?.Window.IsVisible == true ? settingsCenter.Window : this,
            Icon = BrandAssets.CaptionIcon(isDarkTheme),
            Title = title,
            Width = width,
            Height = height,
            MinWidth = Math.Min(width, minWidth),
            MinHeight = Math.Min(height, minHeight),
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            FontFamily = FontFamily,
            Foreground = Foreground,
            FontSize = 13,
            Content = content,
            ShowInTaskbar = false
        };
        DataObject.AddCopyingHandler(dialog, ProtectTextCopy);
        dialog.Closed += (_, _) => ExitPickerEditing();
        dialog.SourceInitialized += (_, _) => ApplyTheme();
        // Resource keys are copied one by one so that styles such as "Primary" resolve inside the
        // dialog even when its owner is the settings window.
        foreach (object key in Resources.Keys) dialog.Resources[key] = Resources[key];
        KeyboardNavigation.SetTabNavigation(dialog, KeyboardNavigationMode.Cycle);
        TextOptions.SetTextFormattingMode(dialog, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(dialog, TextRenderingMode.ClearType);
        // Keeps the dialog within the monitor work area minus a 48-pixel margin, and never lower
        // than 360. On a 1040-pixel work area, a 1200-pixel dialog is cut down to 992.
        Action fit = () =>
        {
            double workHeight = Math.Max(360, MonitorWork(dialog).Height - 48);
            if (!double.IsNaN(dialog.ActualHeight) && !double.IsInfinity(dialog.ActualHeight) && dialog.ActualHeight > workHeight)
                dialog.Height = workHeight;
            // Grows the stated width to match content that rendered wider. A NaN, infinite or zero
            // width means auto sizing and is left alone.
            if (!double.IsNaN(dialog.Width) && !double.IsInfinity(dialog.Width) && dialog.Width > 0 && dialog.ActualWidth > dialog.Width)
                dialog.Width = dialog.ActualWidth;
            // Re-centres on the owner unless the owner is minimized, because a minimized owner's
            // bounds do not describe its place on screen.
            Point center = dialog.Owner is { WindowState: not WindowState.Minimized } owner
                ? new Point(owner.Left + owner.Width / 2, owner.Top + owner.Height / 2)
                : new Point(dialog.Left + dialog.ActualWidth / 2, dialog.Top + dialog.ActualHeight / 2);
            PlaceDialog(dialog, center, dialog.MinWidth, dialog.MinHeight);
        };
        // fit runs on load, on source init and on every later move or resize, so the dialog is
        // pulled back onto the screen after the user drags it. The IsVisible checks skip the moves
        // and resizes that happen during construction.
        dialog.Loaded += (_, _) => fit();
        dialog.SourceInitialized += (_, _) => fit();
        dialog.LocationChanged += (_, _) => { if (dialog.IsVisible) fit(); };
        dialog.SizeChanged += (_, _) => { if (dialog.IsVisible) fit(); };
        return dialog;
    }
    void Edit_Click(object s, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItems.Count == 1 && CanEditFavoriteContent(selected))
        {
            OpenFavoriteContentEditor(selected);
            return;
        }
        EditSelection(false);
    }
    void EditSelection(bool fillTemplate, string requestedOperation = null)
    {
        // Walks Items rather than SelectedItems so the clips keep their on-screen list order, not
        // the order in which they were clicked.
        Clip[] selectedClips = HistoryList.Items.Cast<Clip>().Where(HistoryList.SelectedItems.Contains).ToArray();
        // Any image clip in the selection blocks the whole edit, because only text, links and file
        // references can be edited or merged.
        if (locked || exiting || selectedClips.Length == 0 || selectedClips.Any(x => x.Png is not null))
        {
            SetStatus("请选择文字、链接或文件引用进行编辑 / 合并", false);
            return;
        }
        var editor = OpenOutputContent(selectedClips, fillTemplate, requestedOperation);
        // The preview capture runs only when previewing in an editor mode with an output path;
        // otherwise a completed task is stored, so awaiting outputPreviewTask is always valid.
        outputPreviewTask = preview && previewMode.Contains("editor") && !string.IsNullOrWhiteSpace(previewPath)
            ? CaptureOutputEditorPreview(editor, requestedOperation)
            : Task.CompletedTask;
    }
    /// <summary>
    /// Photographs the opened editor once layout, its tools and deferred template work have
    /// settled, with its state beside it; the template mode photographs its fill dialog instead.
    /// </summary>
    async Task CaptureOutputEditorPreview(TextEditorSurface editor, string requestedOperation)
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(200);
        if (editor == null || editor.Disposed) return;
        if (previewMode.Contains("templateprogress")) { editor.FillOutputTemplate?.Invoke(); return; }
        CaptureUnifiedEditorWindow(editor.DetachedWindow ?? this, previewPath);
        File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), new[] { "operation=" + (requestedOperation ?? "none"),
            "sources=" + (editor.Sources?.Length ?? 1), "category=" + editor.ToolCategory, "status=" + editor.Status });
    }
    void PrivacySettings_Click(object s, RoutedEventArgs e)
    {
        if (backupBusy || locked || exiting)
        {
            SetStatus("备份或恢复正在处理，请完成后再修改隐私设置。", false);
            return;
        }
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "隐私保护，始终在前。",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "默认本地加密，无云同步、无后台上传。收藏及置顶不自动到期。\n" +
                   "图片内容不做敏感识别；敏感来源请加入下方排除列表。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.SlateGray,
            Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(new TextBlock { Text = "自动清理天数（1–365）", Margin = new Thickness(0, 0, 0, 6) });
        var days = new TextBox { Text = preferences.Days.ToString(), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(days);
        panel.Children.Add(new TextBlock { Text = "排除应用（进程名，用分号分隔，可含 .exe）", Margin = new Thickness(0, 0, 0, 6) });
        var exclusions = new TextBox
        {
            Text = preferences.ExcludedApps,
            Height = 75,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(exclusions);
        panel.Children.Add(new TextBlock
        {
            Text = "保存排除列表会清理这些来源的已有历史与队列。\n" +
                   "上限：1,000 条 / 128 MB；单条最大 8 MB。\n" +
                   "快捷键：" + activeShowShortcut + " 打开 · " + activeQueueShortcut + " 队列下一条。\n" +
                   "关闭面板后继续记录；退出后停止。不会自动设为开机启动。",
            Foreground = System.Windows.Media.Brushes.SlateGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 14)
        });
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        var saveStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.IndianRed,
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(saveStatus);
        var save = new Button { Content = "保存设置", Style = (Style)FindResource("Primary") };
        buttons.Children.Add(save);
        var clear = new Button { Content = "清理最近一小时" };
        buttons.Children.Add(clear);
        var clearAll = new Button { Content = "清空全部历史" };
        buttons.Children.Add(clearAll);
        var exitButton = new Button { Content = "退出程序", Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(exitButton);
        panel.Children.Add(new TextBlock
        {
            Text = "清理仅影响本动作，不清除其他程序、Windows 历史或已同步的数据。",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = System.Windows.Media.Brushes.SlateGray,
            Margin = new Thickness(0, 14, 0, 0)
        });
        var dialog = Dialog("灵感剪贴板 · 隐私与设置", 610, 610,
            new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        save.Click += async (_, _) =>
        {
            // Only whole numbers from 1 to 365 are accepted. Blank, decimal or out-of-range input
            // keeps the dialog open with an inline message.
            if (!int.TryParse(days.Text.Trim(), out int value) || value is < 1 or > 365)
            {
                saveStatus.Text = "天数需为 1–365 的整数。";
                return;
            }
            // The old values are captured before anything changes, so both a failed save and an
            // exception can roll back to them.
            int previousDays = preferences.Days;
            string previousApps = preferences.ExcludedApps;
            ExclusionRule previousRule = exclusionRule;
            string nextApps;
            ExclusionRule nextRule;
            try
            {
                nextApps = ExclusionRule.Normalize(exclusions.Text);
                nextRule = ExclusionRule.Parse(nextApps);
            }
            catch
            {
                // A throw from Normalize or Parse is reported as the list exceeding its size
                // limits.
                saveStatus.Text = "上限：1,000 条 / 128 MB；单条最大 8 MB。请缩小排除列表后保存。";
                return;
            }
            try
            {
                preferences.Days = value;
                preferences.ExcludedApps = nextApps;
                exclusionRule = nextRule;
                var previousQueue = queue.Items.ToArray();
                int previousCurrent = queue.Position;
                // The ids are gathered from both history and the queue before any removal, and
                // Distinct keeps a clip held in both places from being deleted twice in the vault.
                var removed = history.Items.Where(item => nextRule.IsExcluded(item.Source))
                    .Select(item => item.Id).Concat(previousQueue.Where(item => nextRule.IsExcluded(item.Source)).Select(item => item.Id)).Distinct().ToArray();
                foreach (Clip item in history.Items.Where(item => nextRule.IsExcluded(item.Source)).ToArray())
                    history.Remove(item);
                foreach (Clip item in queue.Items.Where(item => nextRule.IsExcluded(item.Source)).ToArray()) queue.Remove(item.Id);
                Refresh();
                // In preview mode nothing is written to preferences, but the records are still
                // removed through the vault transaction.
                if (preview || await vault.SavePreferences(preferences))
                {
                    await vault.Transaction(() => { vault.RemoveRecords(removed); return Task.CompletedTask; });
                    dialog.Close();
                }
                else
                {
                    preferences.Days = previousDays;
                    preferences.ExcludedApps = previousApps;
                    exclusionRule = previousRule;
                    // On rollback, history is reloaded from storage and filtered again by the old
                    // retention days and the old exclusion rule. The queue is rebuilt from the
                    // snapshot with its previous current index.
                    history.Items.Clear();
                    foreach (Clip item in history.Load().Where(item => item.Created >= DateTime.UtcNow.AddDays(-previousDays)))
                        if (!previousRule.IsExcluded(item.Source)) history.Add(item);
                    queue.Restore(previousQueue, previousCurrent);
                    saveStatus.Text = "设置保存失败，已恢复原值。";
                }
                Refresh();
                // The inline text stays empty on success, so the rollback message is what keeps
                // the success status from appearing.
                if (!saveStatus.Text.Contains("恢复原值")) SetStatus("排除列表已保存 · 已移除相关记录", false);
            }
            catch
            {
                // An exception restores only the settings values. History and the queue may
                // already have lost items, and the status message says recording stays paused.
                preferences.Days = previousDays;
                preferences.ExcludedApps = previousApps;
                exclusionRule = previousRule;
                SetStatus("排除列表保存失败，当前记录保持暂停。请检查本地目录权限。", false);
            }
        };
        clear.Click += async (_, _) => await ClearHistory(dialog, false);
        clearAll.Click += async (_, _) => await ClearHistory(dialog, true);
        exitButton.Click += (_, _) => { dialog.Close(); Quit(); };
        dialog.ShowDialog();
    }
    async Task ClearHistory(Window owner, bool all)
    {
        // Does nothing while a send is in progress, so that items being sent are not removed
        // mid-send.
        if (sending) return;
        MessageBoxResult result = MessageBox.Show(owner,
            all ? "清空本动作的全部历史，包括收藏、置顶和队列？" : "删除最近一小时的记录，包括收藏和对应队列项？",
            "清理历史", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;
        // Failures are compared before and after the flush to tell whether any deletion failed to
        // persist.
        int failures = vault.Failures;
        // The non-"all" path removes clips created in the last hour, including favorites and
        // pinned clips, together with their queue entries.
        foreach (Clip item in history.Items.Where(x => all || x.Created >= DateTime.UtcNow.AddHours(-1)).ToArray())
        {
            history.Remove(item);
            queue.Remove(item.Id);
        }
        if (all)
        {
            queue.Clear();
            PreviewCache.Clear();
            SourceIcons.Clear();
            dragTempFiles.Clean(true);
            foreach (Clip item in history.Items) item.ClearCopied();
        }
        // In preview mode the vault is flushed but never purged.
        if (all && !preview) vault.PurgeAll();
        await vault.Flush();
        Refresh();
        SetStatus(vault.Failures == failures ? "本动作历史已清理 · 系统剪贴板不受影响" : "部分清理失败 · 记录已暂停，请检查目录权限", false);
    }
    /// <summary>
    /// Closing the window by any means other than the two action buttons, including Esc through
    /// IsCancel, returns Return, which is the default.
    /// </summary>
    ExitSaveChoice AskExitSaveFailure()
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "有更改未能保存",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "请检查磁盘空间、目录权限，或文件是否被占用。可以重试保存，或返回程序检查。选择不保存退出后，未保存的更改可能丢失。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        var retry = new Button { Content = "重试保存", Style = (Style)FindResource("Primary") };
        buttons.Children.Add(retry);
        var back = new Button { Content = "返回检查", IsCancel = true };
        buttons.Children.Add(back);
        var discard = new Button { Content = "不保存并退出" };
        buttons.Children.Add(discard);
        var dialog = Dialog("退出前保存未完成", 500, 270, panel);
        ExitSaveChoice choice = ExitSaveChoice.Return;
        retry.Click += (_, _) => { choice = ExitSaveChoice.Retry; dialog.Close(); };
        back.Click += (_, _) => dialog.Close();
        discard.Click += (_, _) => { choice = ExitSaveChoice.ExitWithoutSaving; dialog.Close(); };
        dialog.Loaded += (_, _) => back.Focus();
        dialog.ShowDialog();
        return choice;
    }
    void Quit()
    {
        // The exiting and draftExitChecking guards stop a second Quit from starting another exit
        // pass while one is still in progress.
        if (quitting || exiting || draftExitChecking) return;
        exitAttempt = QuitCore();
    }
    async Task QuitCore()
    {
        // Editor drafts are handled first; if that step declines, nothing has been disabled yet
        // and the app keeps running normally.
        if (!await PrepareEditorDraftsForExit()) return;
        int failures = vault.Failures;
        EndPickerSession();
        exiting = true;
        paused = true;
        captureTimer.Stop();
        maintenance.Stop();
        exitOwnedWindows.Clear();
        // Each owned window's enabled state is stored so RestoreAfterExitFailure can restore it
        // exactly, without enabling windows that were already disabled.
        foreach (Window owned in OwnedWindows)
        {
            exitOwnedWindows.Add(Tuple.Create(owned, owned.IsEnabled));
            owned.IsEnabled = false;
        }
        IsEnabled = false;
        SetStatus("正在保存并退出，请稍候…", false);
        try
        {
            // A failed initial load must not block exit, so its exception is swallowed.
            try { await loading; }
            catch { }
            while (sending) await Task.Delay(35);
            await vault.Flush();
            while (presetWritePending || groupWritePending || backupBusy || sidebarSaving) await Task.Delay(20);
            bool retryHistory = false;
            preferences.Width = Width;
            preferences.Height = Height;
            if (ready && IsVisible) RememberPanelPosition(preferences);
            ExitSaveChoice choice;
            while (true)
            {
                // A retry after a history failure first writes each clip that is still unpersisted
                // again, one by one, before checking once more.
                if (retryHistory)
                {
                    SetStatus("正在补存历史并重试退出，请稍候…", false);
                    var retryIds = new HashSet<string>(vault.UnpersistedRecordIds);
                    foreach (Clip item in history.Items.Where(item => !item.Temporary && retryIds.Contains(item.Id)).ToArray())
                        await history.UpdateResult(item);
                }
                var unsavedIds = new HashSet<string>(vault.UnpersistedRecordIds);
                bool historySaved = !history.Items.Any(item => !item.Temporary && unsavedIds.Contains(item.Id));
                bool saved = preview || await vault.SavePreferences(preferences);
                await vault.Flush();
                // Exit goes ahead only when preferences were saved, no non-temporary clip is
                // unpersisted, and no new vault failure occurred during this pass.
                if (saved && historySaved && vault.Failures == failures) break;
                choice = AskExitSaveFailure();
                if (choice == ExitSaveChoice.ExitWithoutSaving) break;
                if (choice == ExitSaveChoice.Return)
                {
                    RestoreAfterExitFailure();
                    return;
                }
                // The failure count resets to its current value, so each retry judges only the
                // failures it causes itself.
                failures = vault.Failures;
                retryHistory = !historySaved;
            }
            CloseOutputReminder();
            history.ClearTemporary();
            queue.Clear();
            PreviewCache.Clear();
            SourceIcons.Clear();
            dragTempFiles.Clean(true);
            foreach (Clip item in history.Items) item.ClearCopied();
            await vault.Flush();
            // quitting is set before Close so that Window_Closing does the full teardown instead
            // of cancelling and hiding.
            quitting = true;
            Close();
            Application.Current.Shutdown();
        }
        catch
        {
            RestoreAfterExitFailure();
        }
    }
    void RestoreAfterExitFailure()
    {
        exiting = false;
        IsEnabled = true;
        PauseButton.Content = "恢复记录";
        foreach (var owned in exitOwnedWindows)
            if (owned.Item1.IsVisible) owned.Item1.IsEnabled = owned.Item2;
        exitOwnedWindows.Clear();
        if (ready) maintenance.Start();
        SetStatus("退出未完成，记录保持暂停。请检查保存状态后重试退出。", false);
        // A locked app stays hidden after an aborted exit.
        if (!locked) { Show(); Activate(); }
    }
    internal void ExitValidation() { if (previewMode == "validation") Quit(); }
    void Window_Closing(object s, CancelEventArgs e)
    {
        // In validation mode, closing the window starts a real quit rather than hiding the window
        // to the tray.
        if (previewMode == "validation" && !quitting) { e.Cancel = true; Quit(); return; }
        // When not quitting, closing only hides the window, so clipboard recording continues in
        // the background.
        if (!quitting) { e.Cancel = true; Hide(); return; }
        foregroundWatch?.Dispose();
        foregroundWatch = null;
        ClearSubmittedPaste();
        ClearFavoriteContentDrafts();
        ClearReadingText();
        CloseTextNotes();
        captureTimer.Stop();
        maintenance.Stop();
        // The clipboard listener is removed only if it was registered. Hotkey ids 1 and 2 are
        // unregistered in every case.
        if (listener) Native.RemoveClipboardFormatListener(handle);
        Native.UnregisterHotKey(handle, 1);
        Native.UnregisterHotKey(handle, 2);
        ReleaseGlobalNumberKeys();
        Microsoft.Win32.SystemEvents.SessionSwitch -= SessionChanged;
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        if (trayBrandIcon != null) { trayBrandIcon.Dispose(); trayBrandIcon = null; }
        source?.RemoveHook(Hook);
    }
    void SeedPreview()
    {
        history.Items.Add(new Clip { Text = "把灵感留在手边，让创作自然发生。\n\n为下一个项目收集想法、参考与片段。需要时，搜索一下，就能继续。", Source = "Notion", Favorite = true, Pinned = true });
        history.Items.Add(new Clip { Text = "https://www.figma.com/design/creative-notes", Kind = "链接", Source = "Chrome", Created = DateTime.UtcNow.AddMinutes(-8) });
        history.Items.Add(new Clip { Text = "标题：秋日灵感集\n副标题：关于色彩、留白与生活的观察", Source = "Photoshop", Created = DateTime.UtcNow.AddMinutes(-16) });
        history.Items.Add(new Clip { Text = "#147D70 · 松石绿", Source = "Illustrator", Created = DateTime.UtcNow.AddMinutes(-24) });
        history.Items.Add(new Clip { Text = "设计交付清单\n主视觉 · 图标 · 色彩规范 · 导出素材", Source = "Notepad", Created = DateTime.UtcNow.AddMinutes(-36) });
        // Queues the third and fifth seeded clips. Later inserts at index 0 shift the list, but
        // the queue keeps its references to those same clips.
        queue.Add(history.Items[2]); queue.Add(history.Items[4]);
        if (previewMode.StartsWith("designer"))
            history.Items.Insert(0, new Clip { Text = "#176229", Source = "Illustrator", Pinned = true });
        if (previewMode.StartsWith("developer"))
            history.Items.Insert(0, new Clip { Text = "function collectIdeas(items) {\n  return items.filter(item => item.ready)\n    .map(item => ({ title: item.title, source: item.source }));\n}", Source = "Code", Pinned = true });
        if (previewMode.Contains("templatefixture"))
            history.Items.Insert(0, new Clip { Text = "您好，{{姓名}}！\n项目：{{项目}}\n再次称呼：{{ 姓名 }}", Source = "合成模板验收", Pinned = true });
        if (previewMode.Contains("tablefixture"))
            history.Items.Insert(0, new Clip { Text = "编号\t项目说明\t金额\t备注\r\n001\t保留原始制表符与换行的合成表格长内容\t12.50\t仅用于本地布局验收\r\n002\t第二行\t8.00\t不执行公式", Source = "合成表格验收", Pinned = true });
        if (previewMode.StartsWith("image") || previewMode.Contains("gallery"))
        {
            var draw = new DrawingVisual();
            using (var c = draw.RenderOpen())
            {
                c.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 240, 225)), null, new Rect(0, 0, 600, 380));
                c.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 175, 110)), null, new DrawingPoint(420, 125), 72, 72);
                c.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(49, 111, 94)), null, new DrawingPoint(165, 370), 210, 180);
                c.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(127, 162, 124)), null, new DrawingPoint(490, 440), 260, 200);
                if (previewMode.Contains("ocrtext"))
                {
                    c.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, 600, 380));
                    var text = new FormattedText("本地文字识别 2026\n设计交付清单\n设计交付清单", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                        FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), 32, System.Windows.Media.Brushes.Black, 1);
                    c.DrawText(text, new DrawingPoint(28, 60));
                }
            }
            // The "long" variant makes the bitmap 1800 pixels high while drawing only the first
            // 380, which leaves the rest of the bitmap transparent.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(600, previewMode.Contains("long") ? 1800 : 380, 96, 96,
                PixelFormats.Pbgra32);
            bitmap.Render(draw);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                history.Items.Insert(0, new Clip { Kind = "图片", Text = previewMode.Contains("long") ? "600 × 1800" : "600 × 380", Png = ms.ToArray(), Source = "Illustrator", Pinned = true });
            }
            queue.Clear();
            if (previewMode.Contains("comparefixture"))
            {
                // Replaces the single image with two comparison images. The loop runs from i=1
                // down to 0, so A at 600×1800 ends up at the top above B at 800×2400.
                history.Items.RemoveAt(0);
                for (int i = 1; i >= 0; i--)
                {
                    int width = i == 0 ? 600 : 800, height = i == 0 ? 1800 : 2400;
                    var draw2 = new DrawingVisual();
                    using (var cx = draw2.RenderOpen())
                    {
                        for (int band = 0; band < 6; band++)
                        {
                            cx.DrawRectangle(new SolidColorBrush(band % 2 == 0 ? System.Windows.Media.Color.FromRgb(226, 241, 235) : System.Windows.Media.Color.FromRgb(210, 228, 240)),
                                null, new Rect(0, band * height / 6, width, height / 6));
                            var mark = new FormattedText((i == 0 ? "A" : "B") + " · " + band + " / 6", System.Globalization.CultureInfo.InvariantCulture,
                                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 40, System.Windows.Media.Brushes.Black, 1);
                            cx.DrawText(mark, new DrawingPoint(30, band * height / 6 + 30));
                        }
                    }
                    var cmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    cmp.Render(draw2);
                    var cmpEnc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    cmpEnc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(cmp));
                    using var ms = new MemoryStream();
                    cmpEnc.Save(ms);
                    history.Items.Insert(0, new Clip { Kind = "图片", Text = width + " × " + height, Png = ms.ToArray(),
                        Source = i == 0 ? "对照 A" : "对照 B", Pinned = true });
                }
            }
        }
    }
    /// <summary>
    /// Swaps the TextBox for a surface that wraps it, in the same parent slot, grid row and column,
    /// or panel index. The editor is reset to cell 0,0 because it now sits inside the surface's own
    /// grid.
    /// </summary>
    MarkdownEditorSurface InstallMarkdownEditor(Window window, TextBox editor, bool enabled = true)
    {
        Border border = editor.Parent as Border;
        Panel panel = editor.Parent as Panel;
        int index = panel?.Children.IndexOf(editor) ?? -1;
        int gridRow = Grid.GetRow(editor), gridColumn = Grid.GetColumn(editor);
        if (border is not null) border.Child = null;
        else if (panel is not null) panel.Children.Remove(editor);
        else throw new InvalidOperationException("编辑区域尚未就绪。");
        Grid.SetRow(editor, 0);
        Grid.SetColumn(editor, 0);
        var surface = new MarkdownEditorSurface(editor, window, OpenMarkdownLink, (Style)FindResource("EditorIconButton"));
        surface.EnablePreview(enabled);
        Grid.SetRow(surface, gridRow);
        Grid.SetColumn(surface, gridColumn);
        if (border is not null) border.Child = surface;
        else panel.Children.Insert(index, surface);
        window.MinHeight = Math.Max(window.MinHeight, 380);
        // The surface is disposed when its window closes, so callers do not own its lifetime.
        window.Closed += (_, _) => surface.Dispose();
        return surface;
    }
    void OpenMarkdownLink(string value)
    {
        // Only links that pass SafeWebLink are opened, and never while locked, exiting or
        // previewing.
        if (locked || exiting || preview || !NativeMarkdownRenderer.SafeWebLink(value, out Uri external)) return;
        try
        {
            Process.Start(new ProcessStartInfo(external.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetStatus("无法打开链接，请复制网址后重试。", false);
        }
    }
    static void ProbeHover(UIElement element, bool value)
    {
        // Reads the non-public IsMouseOver key through reflection so the hover state can be
        // forced. The ! operators assume the field exists, and if it does not, the call throws.
        var probeKey = (DependencyPropertyKey)typeof(UIElement).GetField(
            "IsMouseOverPropertyKey", System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        element.SetValue(probeKey, value);
    }
}
