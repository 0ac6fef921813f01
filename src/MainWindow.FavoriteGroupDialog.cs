using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace BelvoFen
{
    public partial class MainWindow
    {
#if FILE_ASSOCIATION_DOCUMENT_WINDOW
        // A repeat of the detached editor window's own closing guard (MainWindow.FavoriteContentEditor.cs), tied to a
        // file-association document feature that no file of the program holds and nothing starts;
        // it stays out of the build (see README).
        private void InitializeVisibleDocumentGuard(DocumentSurface surface)
        {
            surface.Window.Closing += async (sender, args) =>
            {
                // Only the detached document window is guarded; a disposed surface, lock, quit or
                // exit, or a close already confirmed by the user closes without a prompt.
                if (surface.DetachedWindow != surface.Window || surface.Disposed || locked || quitting || exiting || surface.Guard.AllowClose)
                    return;
                // While a save or a draft check is running, closing is refused outright with no
                // prompt, so a second confirmation can't start over the first.
                if (surface.Saving || surface.Guard.Checking)
                {
                    args.Cancel = true;
                    return;
                }
                if (!surface.Dirty)
                    return;
                // Cancel must be set before the await, because WPF reads args.Cancel when the
                // handler returns synchronously; the close is then reissued only after the user
                // confirms.
                args.Cancel = true;
                if (await ConfirmEditorDraft(surface.Guard))
                {
                    // AllowClose is set before the deferred Close so the handler returns early at
                    // the first check instead of prompting again.
                    surface.Guard.AllowClose = true;
                    // Close is queued through the dispatcher rather than called inside the Closing
                    // handler that is still unwinding.
                    surface.Window.Dispatcher.BeginInvoke(new Action(surface.Window.Close));
                }
            };
            surface.Window.ContentRendered += (sender, args) => PublishFileAssociationTabOpen(surface);
            surface.Window.StateChanged += (sender, args) =>
            {
                // The title width is recomputed on every state change, while the tab-open notice
                // is published again only on return to Normal.
                LockDocumentTitleWidth(surface);
                if (surface.Window.WindowState == WindowState.Normal)
                    PublishFileAssociationTabOpen(surface);
            };
            surface.Window.KeyDown += async (sender, e) =>
            {
                if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    await SaveEditorDraft(surface);
                }
                else if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    await PasteFavoriteContent(surface, true);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // Escape peels back one layer at a time: the tag host first, then the
                    // properties pane, and only when neither is open does it close the window,
                    // which still passes through the draft guard.
                    if (surface.TagHost.Visibility == Visibility.Visible)
                    {
                        surface.TagHost.Visibility = Visibility.Collapsed;
                        surface.Editor.Focus();
                    }
                    else if (surface.Markdown.PropertiesHost.Visibility == Visibility.Visible)
                    {
                        ShowEditorProperties(surface, false);
                        surface.Editor.Focus();
                    }
                    else
                        surface.Window.Close();
                }
            };
        }
#endif
    }

    public partial class MainWindow
    {
        private sealed partial class SelfTestChecks
        {
            public List<string> checks;
            public MainWindow owner;
            /// <summary>
            /// A failed check is recorded and then thrown, so the first failure ends the run and
            /// later checks never execute.
            /// </summary>
            internal void Check(bool ok, string name) { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); }
        }
        private sealed class SourceFilter
        {
            public string source;
            internal bool IsOtherSource(string x) => x != source;
        }
        private sealed class FavoriteGroupDialog
        {
            public ComboBox choices;
            public TextBox input;
            public TextBlock status;
            public bool closed;
            public MainWindow owner;
            public string[] ids;
            public DockPanel root;
            public Window dialog;
            public Button save;
            public Button cancel;
            public Func<string, bool> unknownId;
            public Func<Clip, bool> selected;
            public Func<FrameworkElement, bool> fullyVisible;
            internal void Choices_SelectionChanged(object s, SelectionChangedEventArgs a) { if (choices.SelectedItem != null) input.Text = choices.SelectedItem.ToString(); }
            internal void Status_SizeChanged(object s, SizeChangedEventArgs a) { if (status.ActualHeight > 0) status.BringIntoView(); }
            internal void Dialog_Closed(object s, EventArgs a) { closed = true; }
            internal async void Save_Click(object s, RoutedEventArgs a)
            {
                // Refused while another group write is pending so two moves can't interleave their
                // encrypted writes.
                if (owner.locked || owner.exiting || owner.groupWritePending)
                    return;
                // If any selected item has left the history since the dialog opened, nothing is
                // saved; a partial move of the remaining ids is never attempted.
                if (ids.Any(id => !owner.history.Items.Any(item => item.Id == id)))
                {
                    status.Text = "所选历史已变化，分组未保存。请取消后重新选择。";
                    return;
                }
                string destination;
                try { destination = NormalizeFavoriteGroup(input.Text); }
                catch (ArgumentException error) { status.Text = error.Message; return; }
                // The whole dialog is disabled during the write; finally re-enables it only if the
                // dialog is still open, since it may have closed meanwhile.
                root.IsEnabled = false;
                status.Text = "正在加密保存收藏分组…";
                try
                {
                    FavoriteMoveResult result = await owner.MoveFavoriteItems(ids, destination, null, false, false);
                    // Once the app locks or exits during the await, no dialog or status update
                    // follows.
                    if (owner.locked || owner.exiting) return;
                    if (result.Complete)
                    {
                        if (!closed) dialog.Close();
                        owner.SetStatus("已保存收藏分组 · " + result.Saved + " 项，临时内容不会落盘", false);
                    }
                    else
                    {
                        if (!closed) status.Text = result.Message;
                        owner.SetStatus(result.Message, false);
                    }
                }
                catch (Exception error) { if (!closed) status.Text = error is ArgumentException || error is InvalidOperationException ? error.Message : "保存未完成，已有内容保留，请重试。"; }
                finally { if (!closed) root.IsEnabled = true; }
            }
            internal bool IsMissing(string id) => !owner.history.Items.Any(item => item.Id == id);
            internal void Cancel_Click(object s, RoutedEventArgs a) { dialog.Close(); }
            internal void Dialog_Loaded(object s, RoutedEventArgs a) { input.Focus(); input.SelectAll(); }
            internal async Task RunSaveProbe()
            {
                await Task.Delay(100);
                Clip[] targets = owner.history.Items.Where(item => ids.Contains(item.Id)).ToArray();
                var originals = targets.Select(item => new { item.Favorite, item.FavoriteGroup }).ToArray();
                // A preview mode containing "fail" switches the probe to the rollback path, which
                // blocks the second item's save by creating a directory where its .clip file would
                // go.
                bool repeatedRollback = owner.previewMode.Contains("fail");
                string original = null;
                bool originalPreview = owner.preview;
                FieldInfo previewField = typeof(MainWindow).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic);
                string target = (string)typeof(Vault).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner.vault);
                try
                {
                    if (repeatedRollback) { original = Path.Combine(target, targets[1].Id + ".clip"); Directory.CreateDirectory(original); }
                    // Preview is turned off through reflection so the save performs real encrypted
                    // writes; finally restores the earlier value even when a check throws.
                    previewField.SetValue(owner, false);
                    input.Text = "合成保存验收"; save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // Polls every 20 ms, up to 500 times (about 10 s), until the write finishes
                    // and the dialog has either closed or been re-enabled.
                    for (int i = 0; i < 500 && (owner.groupWritePending || (!closed && !root.IsEnabled)); i++) await Task.Delay(20);
                    // A fresh Vault on the same root reloads from disk, so the results reflect
                    // committed files and not the in-memory items.
                    int committed; List<Clip> after = new Vault(target).Load(owner.preferences, out committed);
                    bool reloaded = after.Any(item => item.Id == targets[0].Id && item.Favorite && item.FavoriteGroup == "合成保存验收");
                    // On the rollback path the second item must keep its original favourite state
                    // and group; otherwise it must reload with the new group.
                    bool consistent = repeatedRollback ? targets[1].Favorite == originals[1].Favorite && targets[1].FavoriteGroup == originals[1].FavoriteGroup : after.Any(item => item.Id == targets[1].Id && item.FavoriteGroup == "合成保存验收");
                    // A rollback is expected to leave the dialog open and enabled, report "1 / 2"
                    // and pause; success is expected to close the dialog and set the status line.
                    bool feedback = repeatedRollback ? !closed && root.IsEnabled && status.Text.Contains("1 / 2") && owner.paused : closed && owner.StatusText.Text.Contains("已保存收藏分组");
                    FrameworkElement subject = closed ? (FrameworkElement)owner.Content : dialog;
                    subject.UpdateLayout(); RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(subject.ActualWidth), (int)Math.Ceiling(subject.ActualHeight), 96, 96, PixelFormats.Pbgra32); bitmap.Render(subject);
                    PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (FileStream file = File.Create(owner.previewPath)) encoder.Save(file);
                    File.WriteAllLines(Path.ChangeExtension(owner.previewPath, "txt"), new[] { "writesFinished=" + (!owner.groupWritePending).ToString(), "successfulGroupReloads=" + reloaded.ToString(), "secondItemSaveOrRollbackCorrect=" + consistent.ToString(), "feedbackAndRecoveryCorrect=" + feedback.ToString(), "diskFailures=" + owner.vault.Failures.ToString(),
                        "Scope: synthetic WPF save handler with real encrypted writes and destination-directory failure; not native typing or real disk exhaustion." });
                }
                finally
                {
                    previewField.SetValue(owner, originalPreview);
                    // Only the directory created to block the write is removed.
                    if (original != null && Directory.Exists(original)) Directory.Delete(original);
                    if (!closed) dialog.Close();
                }
            }
            internal bool IsTarget(Clip item) => ids.Contains(item.Id);
            internal async void RunLayoutProbe(object s, RoutedEventArgs a)
            {
                // Five repeated lines make the status text tall enough to test whether the buttons
                // are pushed out of view.
                status.Text = string.Join("\n", Enumerable.Repeat("合成校验提示：输入名称后可保存；取消保留原有收藏分组。", 5));
                await Task.Delay(150); dialog.UpdateLayout();
                // A one-pixel tolerance allows for layout rounding at the right and bottom edges
                // of root.
                if (fullyVisible == null) fullyVisible = button => { Point origin = button.TranslatePoint(new Point(), root); return button.ActualWidth > 0 && button.ActualHeight > 0 && origin.X >= 0 && origin.Y >= 0 && origin.X + button.ActualWidth <= root.ActualWidth + 1 && origin.Y + button.ActualHeight <= root.ActualHeight + 1; };
                var visible = fullyVisible;
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(dialog.ActualWidth), (int)Math.Ceiling(dialog.ActualHeight), 96, 96, PixelFormats.Pbgra32); bitmap.Render(dialog);
                PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (FileStream file = File.Create(owner.previewPath)) encoder.Save(file);
                File.WriteAllLines(Path.ChangeExtension(owner.previewPath, "txt"), new[] { "saveFullyVisible=" + visible(save), "cancelFullyVisible=" + visible(cancel), "buttonsOnSameRow=" + (Math.Abs(save.TranslatePoint(new Point(), root).Y - cancel.TranslatePoint(new Point(), root).Y) < 1).ToString() });
                cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        private sealed class FavoriteGroupProbe
        {
            public Func<Task> probe;
            public FavoriteGroupDialog dialogState;
            internal void StartProbe(object s, RoutedEventArgs a) { dialogState.owner.groupProbeCompletion = probe(); }
        }
        private sealed class ProbeTargets
        {
            public Clip[] targets;
            internal bool IsFirstSaved(Clip item) => item.Id == targets[0].Id && item.Favorite && item.FavoriteGroup == "合成保存验收";
            internal bool IsSecondSaved(Clip item) => item.Id == targets[1].Id && item.FavoriteGroup == "合成保存验收";
        }
        private sealed class CheckList
        {
            public List<string> checks;
            internal void Check(bool ok, string name) { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); }
        }
        private sealed class HistoryRowProbe
        {
            public List<string> checks;
            public MainWindow owner;
            public int step;
            public Func<Clip, ListBoxItem> row;
            public Func<Clip, Border> surface;
            internal void Check(bool ok, string name) { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); }
            internal async Task Settle()
            {
                owner.UpdateLayout();
                await Task.Delay(210);
                owner.UpdateLayout();
            }
            /// <summary>
            /// Each call moves the pointer to a new point, (1,2), then (2,4) and so on, so
            /// successive calls never report the same position.
            /// </summary>
            internal bool FollowPointer(DependencyObject origin) => owner.TryFollowHistoryPointer(origin, new Point(++step, step * 2), ModifierKeys.None, false);
            internal ListBoxItem Row(Clip item) => owner.HistoryRow(item);
            internal Border RowBorder(Clip item) => (Border)row(item).Template.FindName("Row", row(item));
            internal Color ResourceColor(string key) => ((SolidColorBrush)owner.FindResource(key)).Color;
            internal bool HasSolidEdge(ListBoxItem container)
            {
                double dpi = owner.previewDpi;
                // Bitmap size is scaled from 96-DPI units, for example 144 DPI gives 1.5 and a
                // 200-unit row becomes 300 pixels.
                double scale = dpi / 96;
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(container.ActualWidth * scale), (int)Math.Ceiling(container.ActualHeight * scale), dpi, dpi, PixelFormats.Pbgra32);
                DrawingVisual visual = new DrawingVisual();
                // The row is drawn through a VisualBrush at its own RenderSize so its position
                // inside the parent doesn't offset the bitmap.
                using (DrawingContext drawing = visual.RenderOpen())
                    drawing.DrawRectangle(new VisualBrush(container), null, new Rect(container.RenderSize));
                bitmap.Render(visual);
                Point origin = surface((Clip)container.DataContext).TranslatePoint(new Point(1, 0), container);
                // The column sits one unit inside the row surface's left edge; 12 units are
                // skipped at the top and bottom to avoid the rounded corners.
                int x = (int)Math.Ceiling(origin.X * scale), top = (int)Math.Ceiling((origin.Y + 12) * scale), bottom = (int)Math.Floor((origin.Y + container.ActualHeight - 12) * scale);
                byte[] first = new byte[4], second = new byte[4];
                bitmap.CopyPixels(new Int32Rect(x, top, 1, 1), first, 4, 0);
                for (int y = top + 1; y < bottom; y++)
                {
                    bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), second, 4, 0);
                    // Each pixel down the column must match the first pixel byte for byte, in BGRA
                    // order.
                    if (!first.AsSpan().SequenceEqual(second)) return false;
                }
                // The edge must be fully opaque (alpha 255), and a row too short to leave any span
                // between top and bottom fails.
                return first[3] == 255 && bottom > top;
            }
            internal double RowHeight(Clip x) => row(x).ActualHeight;
        }
        private sealed class RowSnapshot
        {
            public double[] height;
            public Dictionary<string, byte[]> bytes;
            public HistoryRowProbe probe;
            /// <summary>
            /// A height change under half a unit is treated as unchanged, which absorbs layout
            /// rounding.
            /// </summary>
            internal bool KeepsHeight(Clip x, int i) => Math.Abs(probe.row(x).ActualHeight - height[i]) < .5;
            /// <summary>
            /// Compares a byte snapshot taken earlier with a fresh encoding of the same item, so
            /// any change to its encoded content fails.
            /// </summary>
            internal bool KeepsBytes(Clip x) => bytes[x.Id].AsSpan().SequenceEqual(Codec.Encode(x));
        }
    }
}
