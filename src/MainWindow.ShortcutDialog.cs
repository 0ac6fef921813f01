/*
 * Builds the main window's modal dialogs for shortcut settings, format details and risky-file
 * confirmation, and drives the code detail editor, snippet save and delete, and opening or
 * locating content. Every entry point first checks the shared locked and exiting flags. The
 * preview flag turns disk writes and process launches into no-ops or status messages. In
 * feature-preview runs, RenderFeatureDialog and RunCodePreviewIdleChecks write PNG captures and a
 * check log beside previewPath. Snippet save and delete share the snippetWriting flag, so neither
 * can start while the other is still awaiting the vault.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>Shows editable global-shortcut settings in the same local dialog shell.</summary>
    private void ShowShortcutSettings()
    {
        // Nothing is built while the window is locked or shutting down; the save handler repeats
        // this check because either state can begin while the dialog is open.
        if (locked || exiting) return;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "快捷键", FontSize = 21, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "全局唤出和队列快捷键：点击输入框后按组合键，保存后重启生效。面板内数字组合保存后立即生效。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 14)
        });
        // The local helper adds each label and box pair to the panel in call order. The box is
        // read-only, so typed characters never land in it; only the PreviewKeyDown handler below
        // rewrites its text.
        TextBox AddBox(string label, string value)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 6) });
            var box = new TextBox
            {
                Text = value,
                IsReadOnly = true,
                Padding = new Thickness(10),
                MinHeight = 38
            };
            AutomationProperties.SetName(box, label);
            box.PreviewKeyDown += (_, e) =>
            {
                // Tab and Escape pass through unhandled, so focus can still move and Escape still
                // reaches the IsCancel close button.
                if (e.Key is Key.Tab or Key.Escape) return;
                e.Handled = true;
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
                // Ctrl+Alt+V is recorded as V rather than System.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                var modifiers = Keyboard.Modifiers;
                // A combination that includes the Windows key is swallowed but never recorded.
                if ((modifiers & ModifierKeys.Windows) != 0) return;
                var text = (modifiers & ModifierKeys.Control) != 0 ? "Ctrl+" : "";
                text += (modifiers & ModifierKeys.Alt) != 0 ? "Alt+" : "";
                text += (modifiers & ModifierKeys.Shift) != 0 ? "Shift+" : "";
                // Modifiers are always written in Ctrl, Alt, Shift order. Top-row digits become
                // bare numbers: Key.D5 minus Key.D0 gives 5, so the box shows "Ctrl+Shift+5". Any
                // other key uses its enum name, such as "F8".
                text += key >= Key.D0 && key <= Key.D9 ? ((int)key - (int)Key.D0).ToString() : key.ToString();
                // Only text that ShortcutSpec accepts replaces the box; pressing a lone modifier
                // or an unparsable combination keeps the previous value.
                if (ShortcutSpec.TryParse(text, out uint _, out uint _)) box.Text = text;
            };
            panel.Children.Add(box);
            return box;
        }
        var show = AddBox("打开剪贴板", ShortcutSpec.Effective(preferences.ShowShortcut, "Ctrl+Alt+V"));
        var next = AddBox("发送队列下一条", ShortcutSpec.Effective(preferences.QueueShortcut, "Ctrl+Alt+N"));
        panel.Children.Add(new TextBlock { Text = "面板内数字选取 / 固定收藏键位（加数字 1–9）", Margin = new Thickness(0, 16, 0, 8) });
        // Both pickers list QuickLookup.Groups; the stored modifier string is passed to
        // QuickLookup.Group along with the default group name.
        var resultKeys = new ComboBox { ItemsSource = QuickLookup.Groups, SelectedItem = QuickLookup.Group(preferences.ResultModifiers, "Ctrl"), Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(resultKeys);
        var favoriteKeys = new ComboBox { ItemsSource = QuickLookup.Groups, SelectedItem = QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift") };
        panel.Children.Add(favoriteKeys);
        // In preview mode the status line starts empty; otherwise it reports whether each global
        // shortcut was registered.
        var status = new TextBlock
        {
            Text = preview ? "" : "当前注册：打开面板" + (showShortcutRegistered ? "正常" : "未启用或被占用") + " · 队列" + (queueShortcutRegistered ? "正常" : "未启用或被占用"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 12)
        };
        panel.Children.Add(status);
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        var reset = new Button { Content = "恢复默认" };
        actions.Children.Add(reset);
        // Reset only changes the controls, and nothing is written until Save is clicked. Setting
        // SelectedItem to a string selects it only if Groups holds an equal item.
        reset.Click += (_, _) => { show.Text = "Ctrl+Alt+V"; next.Text = "Ctrl+Alt+N"; resultKeys.SelectedItem = "Ctrl"; favoriteKeys.SelectedItem = "Ctrl+Shift"; };
        var save = new Button { Content = "保存", Style = (Style)FindResource("Primary") };
        actions.Children.Add(save);
        var close = new Button { Content = "关闭", IsCancel = true };
        actions.Children.Add(close);
        var dialog = Dialog("快捷键配置", 540, 585, panel, 420, 320);
        close.Click += (_, _) => dialog.Close();
        save.Click += async (_, _) =>
        {
            // The lock and exit state is checked again at click time, since it may have changed
            // after the dialog opened.
            if (locked || exiting) return;
            // The digit-pick and favorite modifier groups must differ, otherwise the same
            // modifier-plus-digit press would mean two things.
            if (Equals(resultKeys.SelectedItem, favoriteKeys.SelectedItem)) { status.Text = "数字选取和固定收藏不能使用相同组合。"; return; }
            // Both boxes must parse, and the pair must not share both modifiers and virtual key:
            // entering Ctrl+Alt+V in both boxes is rejected here.
            if (!ShortcutSpec.TryParse(show.Text, out var sm, out var sv) ||
                !ShortcutSpec.TryParse(next.Text, out var qm, out var qv) || sm == qm && sv == qv)
            { status.Text = "请选择两个不同的有效组合键。"; return; }
            foreach (var text in new[] { show.Text, next.Text })
            {
                // A combination this window already holds as its active, registered shortcut is
                // skipped, because probing it would fail against its own registration.
                if (text == activeShowShortcut && showShortcutRegistered ||
                    text == activeQueueShortcut && queueShortcutRegistered) continue;
                // The parse result is ignored because both texts were already parsed successfully
                // above.
                ShortcutSpec.TryParse(text, out var modifiers, out var virtualKey);
                // Each new combination is probed by registering it under temporary id 91 with flag
                // MOD_NOREPEAT added, then released at once, so a taken combination is reported before
                // anything is written.
                if (!Native.RegisterHotKey(handle, 91, modifiers | Native.MOD_NOREPEAT, virtualKey))
                { status.Text = text + " 已被占用，请选择其他组合键。"; return; }
                // The probe is released at once; the new global shortcuts take effect only after a
                // restart, as the status text says.
                Native.UnregisterHotKey(handle, 91);
            }
            // Save, reset and both shortcut boxes are disabled during validation and the awaited
            // save, so a second click cannot start an overlapping save; Close stays usable.
            save.IsEnabled = reset.IsEnabled = show.IsEnabled = next.IsEnabled = false;
            // The candidate is decoded from the encoded current preferences. The four edited
            // fields are copied into the live preferences only after the save succeeds.
            var candidate = Codec.Decode<Preferences>(Codec.Encode(preferences))!;
            candidate.ShowShortcut = show.Text;
            candidate.QueueShortcut = next.Text;
            candidate.ResultModifiers = (string)resultKeys.SelectedItem;
            candidate.FavoriteModifiers = (string)favoriteKeys.SelectedItem;
            // Validate returns a message, or null when the candidate is acceptable; on a message
            // nothing is saved and the controls are re-enabled.
            var error = GlobalNumberKeys.Validate(candidate);
            if (error is not null)
            {
                status.Text = error;
                save.IsEnabled = reset.IsEnabled = show.IsEnabled = next.IsEnabled = true;
                return;
            }
            // In preview mode the vault is never called and the save counts as successful.
            var saved = preview || await vault.SavePreferences(candidate);
            if (saved)
            {
                preferences.ShowShortcut = candidate.ShowShortcut;
                preferences.QueueShortcut = candidate.QueueShortcut;
                preferences.ResultModifiers = candidate.ResultModifiers;
                preferences.FavoriteModifiers = candidate.FavoriteModifiers;
                // Refreshing the quick hints applies the new digit modifiers in the panel at once,
                // while the global shortcuts wait for a restart.
                UpdateQuickHints();
                status.Text = "已保存。面板内数字组合立即生效；全局唤出与队列快捷键需退出并重新启动生效。";
            }
            else status.Text = "保存失败，原快捷键设置保留，请检查磁盘后重试。";
            save.IsEnabled = reset.IsEnabled = show.IsEnabled = next.IsEnabled = true;
        };
        // The capture hook must be attached before ShowDialog so that its Loaded handler fires; in
        // feature preview it captures the dialog and ends the application.
        RenderFeatureDialog(dialog);
        dialog.ShowDialog();
    }

    /// <summary>Describes the formats retained for the selected item, without fabricating unavailable fidelity.</summary>
    internal static string FormatSummary(Clip item)
    {
        // Only one branch is reported, in the order files, then PNG, then text; a clip with both
        // Files and Png is described as files only.
        var lines = new StringBuilder("实际保存的格式\n\n");
        if (item.Files is not null)
        {
            lines.AppendLine("文件引用 · " + item.Files.Length.ToString() + " 项\n仅保存路径，未备份文件内容；源文件移动或删除后无法粘贴。");
        }
        else if (item.Png is not null)
        {
            // The PNG size is in bytes with N0 grouping, e.g. 1234567 shows as "1,234,567" under a
            // culture with comma separators.
            lines.AppendLine("PNG 图片 · " + item.Png.Length.ToString("N0") + " 字节\n输出时同时提供 PNG 与位图格式。");
        }
        else
        {
            // A null Text counts as 0 characters.
            lines.AppendLine("Unicode 文字 · " + (item.Text ?? "").Length.ToString("N0") + " 字符");
            // HTML is measured in UTF-8 bytes, so a single character such as "中" counts as 3,
            // while RTF is measured in characters.
            if (!string.IsNullOrEmpty(item.Html)) lines.AppendLine("HTML · " + Encoding.UTF8.GetByteCount(item.Html).ToString("N0") + " 字节（UTF-8估算）");
            if (!string.IsNullOrEmpty(item.Rtf)) lines.AppendLine("RTF · " + item.Rtf.Length.ToString("N0") + " 字符");
        }
        lines.AppendLine("\n来源：" + item.Source);
        lines.AppendLine("\n原格式输出使用上述已保存格式。纯文本输出会去除富文本格式；图片的文字需先执行 OCR。");
        lines.AppendLine("未保存的来源软件专有格式无法恢复。此处展示保存结果，不代表复制时的全部原始格式。");
        return lines.ToString();
    }

    /// <summary>Opens complete format information for the current single selection.</summary>
    private void ShowFormatDetails()
    {
        // Details open only for exactly one selected row; a multi-selection returns silently.
        if (locked || exiting || selected is null || HistoryList.SelectedItems.Count != 1) return;
        var item = selected;
        var panel = new DockPanel { Margin = new Thickness(22) };
        var close = new Button { Content = "关闭", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        // The close button is docked to the bottom and added first, so the ScrollViewer, as the
        // last child, fills the remaining space.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = FormatSummary(item), TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 23 }
        });
        var dialog = Dialog("格式详情", 560, 450, panel, 420, 320);
        close.Click += (_, _) => dialog.Close();
        RenderFeatureDialog(dialog);
        dialog.ShowDialog();
    }

    /// <summary>Feature proof mode captures dialogs without depending on hidden-process screen capture.</summary>
    private void RenderFeatureDialog(Window dialog, Action? before = null, Action? after = null)
    {
        // This does nothing unless the app is in preview, previewPath is set and previewMode
        // contains "feature".
        if (!preview || string.IsNullOrWhiteSpace(previewPath) || !previewMode.Contains("feature")) return;
        // The capture is deferred from Loaded to ApplicationIdle, so layout and the first render
        // have finished before the pixels are taken.
        dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            before?.Invoke();
            dialog.UpdateLayout();
            // The bitmap matches the dialog's actual size at 96 DPI, so a 540 by 585 dialog gives
            // a 540 by 585 image; Pbgra32 is the format RenderTargetBitmap needs.
            var bitmap = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(dialog);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites any earlier capture at previewPath.
            using (var stream = File.Create(previewPath!)) encoder.Save(stream);
            after?.Invoke();
            if (dialog.IsVisible) dialog.Close();
            // The dialog is closed and the application shut down right after the optional after
            // callback, so a run captures one dialog.
            Application.Current.Shutdown();
        }));
    }

    // The text, wrap setting and language the code editor in CodeDetailHost was built for.
    private string detailCodeText, detailCodeLanguage;
    /// <summary>
    /// A null detailCodeText means no editor is current; UpdateCodeDetail clears it whenever it
    /// hides the host.
    /// </summary>
    private bool detailCodeWrap;

    /// <summary>Uses the lazily created editor only in its editor state, preserving its editing document.</summary>
    private void UpdateCodeDetail()
    {
        // The editor is used only with the preview open and either pinned or large, in the 程序员
        // scene, for a text clip that has no table detail and no color.
        var useCodeEditor = previewOpen && (previewPinned || largePreview) && scene == "程序员" &&
                     DeveloperTools.IsText(selected) && tableDetail is null && !selected.HasColor;
        if (!useCodeEditor)
        {
            CodeDetailHost.Visibility = Visibility.Collapsed;
            // Dropping the child discards the editor, and clearing detailCodeText forces a rebuild
            // the next time the editor is shown.
            CodeDetailHost.Child = null;
            detailCodeText = null;
            return;
        }
        DetailText.Visibility = Visibility.Collapsed;
        CodeTools.Visibility = Visibility.Collapsed;
        CodeDetailHost.Visibility = Visibility.Visible;
        // The editor is rebuilt only when the text, wrap setting or language changed or no editor
        // exists, so repeated calls keep the document being edited.
        if (detailCodeText == selected.Text && detailCodeWrap == wrapCode &&
            detailCodeLanguage == selected.SnippetLanguage && CodeDetailHost.Child is not null) return;
        CodeDetailHost.Child = new CodePreviewView(
            selected.Text, wrapCode, () => CodeWrap_Click(null, null), false, selected.SnippetLanguage);
        detailCodeText = selected.Text;
        detailCodeWrap = wrapCode;
        detailCodeLanguage = selected.SnippetLanguage;
    }

    /// <summary>Checks that an idle code preview keeps its full text and does not keep the CPU busy, then captures it.</summary>
    private async Task<bool> RunCodePreviewIdleChecks()
    {
        var log = new List<string>();
        var passed = true;
        void Check(bool ok, string name) { log.Add((ok ? "PASS " : "FAIL ") + name); passed &= ok; }
        try
        {
            // In-memory history, queue, filter, search and scene are reset, so the single
            // synthetic clip is the only item the preview can show.
            history.Items.Clear();
            queue.Clear();
            filter = "全部";
            SearchBox.Clear();
            scene = "程序员";
            previewOpen = previewPinned = true;
            // Two passes run: 30 identical lines, then 5001. The large pass reads view.LargeBody
            // and the small one reads view.Body.
            foreach (var large in new[] { false, true })
            {
                var item = new Clip
                {
                    Text = string.Join("\n", Enumerable.Repeat("const value = 42;", large ? 5001 : 30)),
                    Source = "Synthetic"
                };
                history.Items.Clear();
                history.Items.Add(item);
                Refresh();
                HistoryList.SelectedItem = item;
                ApplyPreviewLayout();
                // The 300 ms wait gives selection and layout time to build the editor before it is
                // inspected.
                await Task.Delay(300);
                var view = CodeDetailHost.Child as CodePreviewView;
                Check(view?.Original == item.Text, "代码预览保持原文 large=" + large);
                var idle = false;
                // An ApplicationIdle callback is queued; if the dispatcher never goes idle within
                // the 1.5 s window, idle stays false and the check fails.
                var operation = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => idle = true));
                var startedCpu = Process.GetCurrentProcess().TotalProcessorTime;
                var watch = Stopwatch.StartNew();
                await Task.Delay(1500);
                // CPU time is measured over about 1.5 s of wall time, so the 300 ms limit is
                // roughly 20% of one core.
                var cpu = (Process.GetCurrentProcess().TotalProcessorTime - startedCpu).TotalMilliseconds;
                // Aborting removes the idle callback if it has not run yet.
                operation.Abort();
                log.Add("METRIC large=" + large + " idleCpuMs=" + cpu.ToString("F3") +
                        " wallMs=" + watch.Elapsed.TotalMilliseconds.ToString("F3"));
                Check(idle, "静置预览允许后台刷新完成 large=" + large);
                Check(cpu < 300, "静置预览不持续占用单核 large=" + large);
                // A missing view throws here, and the catch below logs it as a FAIL.
                if (large) view.LargeBody.ScrollToEnd(); else view.Body.ScrollToEnd();
                // Widening and then narrowing by 40 forces a relayout while scrolled to the end.
                Width += 40;
                await Task.Delay(150);
                Width -= 40;
                await Task.Delay(150);
                Check(view.Original == item.Text && (large ? view.LargeBody.Text == item.Text :
                    new TextRange(view.Body.Document.ContentStart, view.Body.Document.ContentEnd)
                        .Text.Replace("\r\n", "\n").TrimEnd('\n') == item.Text),
                    "滚动与窗口变化保留完整代码 large=" + large);
                // ChangeExtension turns "shot.png" into "shot.code.png" or "shot.large.png".
                CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath!, large ? "large.png" : "code.png"));
                // Closing and reopening the preview between passes makes the next selection lay
                // out afresh.
                previewOpen = false;
                ApplyPreviewLayout();
                previewOpen = true;
            }
        }
        catch (Exception exception) { log.Add("FAIL " + exception); passed = false; }
        finally
        {
            // The preview is closed and the log written to checks.txt even after an exception,
            // which is logged as FAIL with passed set false.
            previewOpen = false;
            ApplyPreviewLayout();
            File.WriteAllLines(Path.ChangeExtension(previewPath!, "checks.txt"), log);
        }
        return passed;
    }

    /// <summary>Stores editable code as a new immutable assignment, atomically replacing its stable original slot.</summary>
    internal async Task<Clip?> SaveCodeSnippet(Clip? original, Clip? source, string title, string project, string language, string text,
        string? note = null, int? slot = null, string[]? tags = null)
    {
        // Busy or closing states throw rather than return null, and the message is meant for the
        // caller to show.
        if (locked || exiting || snippetWriting || groupWritePending || workflowSaving) throw new InvalidOperationException("当前无法保存，请稍后重试。");
        // Both original and source, when given, must still be in history; && binds tighter than
        // ||, so each null check pairs with its own Contains.
        if (original is not null && !history.Items.Contains(original) || source is not null && !history.Items.Contains(source))
            throw new ArgumentException("来源记录已变化，请重新选择。");
        // Draft builds the replacement from both records and the edited fields, carrying the
        // temporary flag.
        var replacement = SnippetCatalog.Draft(original, source, title, project, language, text, temporary);
        ApplyEditorMetadata(replacement, note, slot, tags);
        // A single snippet is capped at 8 MiB, in addition to the catalog's
        // overall capacity check.
        if (replacement.Bytes > History.MaxItemBytes || !SnippetCatalog.Fits(replacement, history.Items, preferences, source))
            throw new ArgumentException("已保存内容达到容量限制，请先清理不再使用的收藏或片段。");
        // Content that fails the privacy rule, or whose source app is excluded, is refused before
        // anything is written.
        if (!Privacy.Safe(replacement, preferences) || Privacy.Excluded(replacement.Source, preferences.ExcludedApps))
            throw new ArgumentException("内容符合当前隐私排除规则，未保存。原内容保留。");
        // snippetWriting blocks another save or delete through the guards at the top of both
        // methods; finally always clears it.
        snippetWriting = true;
        try
        {
            // Outside preview, a failed vault write throws before history is touched, so the old
            // snippet stays in place.
            if (!(preview || await vault.SaveResult(replacement)))
                throw new InvalidOperationException("保存失败，原片段和草稿均保留。请检查磁盘和目录权限后重试。");
            if (original is null) history.Items.Add(replacement);
            else
            {
                var index = history.Items.IndexOf(original);
                // If the original left history during the awaited write, null is returned and the
                // list is left unchanged.
                if (index < 0) return null;
                // The old object's inline preview is cleared before the replacement takes its slot
                // at the same index.
                original.InlinePreview = null;
                history.Items[index] = replacement;
                // Queue entries pick up the replacement's metadata.
                queue.SyncMetadata(replacement);
            }
            PreviewCache.Remove(replacement.Id);
            history.Prune(source);
            // The UI is refreshed only if no lock or exit began during the await.
            if (!locked && !exiting) { Refresh(); RefreshSnippetManager(replacement.Id); }
            return replacement;
        }
        finally { snippetWriting = false; }
    }

    /// <summary>Deletes a code snippet from history, cache, and complete derivative paste plan.</summary>
    internal async Task<bool> DeleteCodeSnippet(Clip item)
    {
        // Unlike save, invalid or busy calls return false instead of throwing; only code snippets
        // still in history are deleted.
        if (locked || exiting || snippetWriting || item is null || !item.IsCodeSnippet || !history.Items.Contains(item)) return false;
        snippetWriting = true;
        try
        {
            // The vault is asked to delete only for non-temporary items outside preview; if it
            // fails, the item stays everywhere.
            if (!preview && !item.Temporary && !await vault.DeleteResult(item.Id)) return false;
            history.Items.Remove(item);
            PreviewCache.Remove(item.Id);
            queue.Remove(item.Id);
            // Its open draft goes with it, as the removal prompt tells the user.
            if (favoriteContentDrafts.TryGetValue(item.Id, out var draft)) ForgetFavoriteContent(draft);
            // The queue display is refreshed as well, because the item's id was removed from the
            // queue.
            if (!locked && !exiting) { Refresh(); UpdateQueue(); RefreshSnippetManager(null); }
            return true;
        }
        finally { snippetWriting = false; }
    }

    /// <summary>Opens the one-step content target, or reveals its existing parent directory.</summary>
    private void OpenContent_Click(object sender, RoutedEventArgs e) { if (HistoryList.SelectedItems.Count == 1) OpenContent(selected, false); }
    /// <summary>
    /// This works like Open but passes locate true, so the item's parent directory is revealed
    /// instead.
    /// </summary>
    private void LocateContent_Click(object sender, RoutedEventArgs e) { if (HistoryList.SelectedItems.Count == 1) OpenContent(selected, true); }

    /// <summary>Ctrl+O is accepted only where the content actions are visible and no inline editor owns focus.</summary>
    private bool TryOpenContentShortcut(Key key, ModifierKeys modifiers)
    {
        // Modifiers must be exactly Ctrl, so Ctrl+Shift+O is ignored. Focus must be in the list,
        // search box or detail panel, and outside inline or native text editing.
        if (key != Key.O || modifiers != ModifierKeys.Control ||
            (!HistoryList.IsKeyboardFocusWithin && !SearchBox.IsKeyboardFocusWithin &&
             !DetailPanel.IsKeyboardFocusWithin) || InlineTextEditing ||
            NativeEditableFocus(Keyboard.FocusedElement, false)) return false;
        // Otherwise the key is left for other handlers: there must be one selected item that
        // reports CanOpenContent.
        if (HistoryList.SelectedItems.Count != 1 || selected is null || !selected.CanOpenContent) return false;
        OpenContent(selected, false);
        return true;
    }

    /// <summary>Starts Explorer and immediately releases the process wrapper; association execution remains with Explorer.</summary>
    private void OpenContent(Clip? item, bool locate)
    {
        // The item must still be in the visible list, and no send or modal dialog may be in
        // progress.
        if (locked || exiting || sending || ActiveModal is not null || item is null || !HistoryList.Items.Contains(item)) return;
        var target = ContentOpen.Read(item);
        // Prepare returns null together with an error message, which is shown in the status bar.
        var start = ContentOpen.Prepare(target, locate, out var error);
        if (start is null) { SetStatus(error!, false); return; }
        // Confirmation is asked only when opening; locating never runs the target.
        var needsConfirmation = !locate && ContentOpen.NeedsConfirmation(target);
        if (preview)
        {
            SetStatus(needsConfirmation ? "演示模式：此文件需要确认后打开。" :
                      locate ? "演示模式：已验证定位请求，未打开资源管理器。" :
                      "演示模式：已验证打开请求，未启动外部软件。", false);
            return;
        }
        // Confirmation runs in a modal dialog, so the lock and exit state is checked again after
        // it closes.
        if (needsConfirmation && !ConfirmOpenContent(target.Value)) return;
        if (locked || exiting) return;
        try
        {
            // The using only disposes the Process object; the launched program keeps running, and
            // a null result is allowed.
            using var process = Process.Start(start);
            SetStatus(locate ? "已请求资源管理器定位所选项目。" : "已请求系统打开所选内容。", false);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            // Only the listed launch exceptions are caught, and each is reported with the same
            // message.
            SetStatus("无法打开：请检查文件权限、默认应用设置或系统限制。", false);
        }
    }

    /// <summary>Explicit danger confirmation preserves access to executable and script files without silent execution.</summary>
    private bool ConfirmOpenContent(string path)
    {
        var panel = new DockPanel { Margin = new Thickness(22) };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        // Cancel is both default and cancel, so Enter and Escape both decline; only clicking the
        // open button confirms.
        var cancel = new Button { Content = "取消", IsCancel = true, IsDefault = true };
        var open = new Button { Content = "确认打开", Margin = new Thickness(0) };
        actions.Children.Add(cancel);
        actions.Children.Add(open);
        panel.Children.Add(new TextBlock
        {
            Text = "该文件可能运行程序、脚本或打开快捷方式。请确认来源可信：\n\n" + path,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });
        var dialog = Dialog("确认打开文件", 480, 280, panel, 420, 320);
        var confirmed = false;
        cancel.Click += (_, _) => dialog.Close();
        open.Click += (_, _) => { confirmed = true; dialog.Close(); };
        // ShowDialog blocks until the dialog closes, and confirmed then holds the user's choice.
        dialog.ShowDialog();
        return confirmed;
    }
}
