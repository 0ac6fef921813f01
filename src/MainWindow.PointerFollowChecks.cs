/*
 * Runs a scripted self-check of how selection in the history list follows the pointer. It resets
 * the window to a known scene with four synthetic clips, feeds synthetic pointer positions to
 * TryFollowHistoryPointer, and asserts each outcome through a local ok helper. The sections run in
 * order and share window state: selection, queue, filter, preview pin, and the drag and busy
 * flags. Each section therefore restores what it changed before the next begins. Passing labels
 * and a scope note go to checks.txt beside previewPath; the first failed check is logged as FAIL
 * and shuts the application down with exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace BelvoFen
{
public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
    /// <summary>
    /// The "hoverfollow" check mode: the pointer-follow self-check below.
    /// </summary>
    private System.Threading.Tasks.Task<bool> RunHoverSelectionChecks() => RunPointerFollowSelfCheck();

    /// <summary>
    /// Returns true only after every check passes. On a failure it requests shutdown and returns
    /// false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RunPointerFollowSelfCheck() {
        var checks = new List<string>();
        // ok throws with the label as the message, so the first failing check skips all later ones
        // and lands in the catch block. Passing labels collect in run order.
        Action<bool, string> ok = (passed, label) => {
            if (!passed) throw new Exception(label);
            checks.Add("PASS " + label);
        };
        // settle runs six Render-priority dispatcher passes, each followed by 30 ms, then one
        // Loaded pass and another 30 ms, about 210 ms in all. This lets containers, layout and
        // colour animations finish before colours or heights are read.
        Func<Task> settle = async () => {
            for (int i = 0; i < 6; i++) {
                await Dispatcher.InvokeAsync(() => {}, DispatcherPriority.Render);
                await Task.Delay(30);
            }
            await Dispatcher.InvokeAsync(() => {}, DispatcherPriority.Loaded);
            await Task.Delay(30);
        };
        // Each hover call sends a fresh point, because ++step runs before step * 2: the first call
        // sends (1,2), the next (2,4). This makes every hover look like real movement, while the
        // stationary-pointer checks reuse a fixed point.
        int step = 0;
        Func<DependencyObject, bool> hover = item =>
            TryFollowHistoryPointer(item as System.Windows.Controls.ListBoxItem, new Point(++step, step * 2), System.Windows.Input.ModifierKeys.None, false);
        // row returns null when the clip has no realized container, so a clip must be in view
        // before its row or surface is read.
        Func<Clip, System.Windows.Controls.ListBoxItem> row = clip =>
            HistoryList.ItemContainerGenerator.ContainerFromItem(clip) as System.Windows.Controls.ListBoxItem;
        Func<Clip, System.Windows.Controls.Border> surface = clip => FindBorder(row(clip));
        Func<string, Color> theme = key => ((SolidColorBrush)TryFindResource(key)).Color;
        // A selected card counts as stripe-free when its border's left and right thickness are
        // equal.
        Func<System.Windows.Controls.ListBoxItem, bool> selectedStripe = item => {
            var border = FindBorder(item);
            return border != null && border.BorderThickness.Left == border.BorderThickness.Right;
        };
        try {
            // The theme is chosen from previewMode: text containing "light" picks one value, any
            // other text picks the other. "accent" also sets a fixed accent colour.
            preferences.Theme = previewMode.Contains("light") ? "浅色" : "深色";
            if (previewMode.Contains("accent")) preferences.AccentColor = "#3B82F6";
            ApplyTheme();
            preferences.ShowTools = false;
            ApplyQuickPanel();
            Topmost = false;
            ClearFavoriteContentDrafts();
            // Clearing history, queue, filter and search leaves only the four fixture clips below
            // in the list.
            history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear();
            Width = 500; Height = 740;
            byte[] png = ImageWorkflowChecks.QrFixture();
            // The QR fixture is written as fixture.png next to previewPath and is also the image
            // clip's payload.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(previewPath), "fixture.png"), png);
            var from = new Clip { Text = "悬停第一条 · 保留原始内容", Favorite = true, Source = "合成鼠标验收", Created = DateTime.UtcNow };
            var to = new Clip { Text = "悬停第二条 · Markdown 与草稿保护", Favorite = true, Source = "合成鼠标验收", Created = from.Created.AddMinutes(-1) };
            var image = new Clip { Text = "合成图片", Png = png, Kind = "图片", Source = "合成鼠标验收", Created = from.Created.AddMinutes(-2) };
            var recycled = new Clip { Text = "悬停第四条", Source = "合成鼠标验收", Created = from.Created.AddMinutes(-3) };
            history.Items.AddRange(new[] { from, to, image, recycled });
            // Each clip's encoded form is snapshotted by Id; the final check re-encodes the clips
            // to prove that hovering changed no record.
            var bytes = new[] { from, to, image, recycled }.ToDictionary(x => x.Id, x => Codec.Encode(x));
            // recycled is queued here, and the last check expects it to be the single queue entry.
            Refresh(); HistoryList.SelectedItem = from; queue.Add(recycled); UpdateQueue();
            SearchBox.Focus();
            await settle();
            // Focus is captured after settling, so the later focus check compares against the
            // search box holding focus.
            var focusBefore = Keyboard.FocusedElement;

            // Row heights are taken before any highlight so the check after the motion-off section
            // can compare against them.
            var layoutRestoreHeights = new[] { from, to, image, recycled }.Select(x => row(x).ActualHeight).ToArray();
            historyHoverScreenPosition = new Point();
            ok(hover(row(to)) && selected == to && HistoryList.SelectedItems.Count == 1, "鼠标进入另一条目时单项高亮跟随");
            // A 45 ms wait lands mid-fade, so the background should match neither end colour. The
            // check is skipped when Motion.Allowed reports motion off for that border.
            await Task.Delay(45);
            var fadeColor = ((SolidColorBrush)surface(to).Background).Color;
            ok(!Motion.Allowed(surface(to)) || fadeColor != theme("HistoryRowSurface") && fadeColor != theme("HistoryRowSelected"), "跟随高亮经过真实颜色中间态，沿用缓出动效");
            await settle();
            ok(((SolidColorBrush)surface(to).Background).Color == theme("HistoryRowSelected") && ((SolidColorBrush)surface(from).Background).Color == theme("HistoryRowSurface"), "新条目亮起、旧条目恢复，不残留多个单选高亮");
            ok(selectedStripe(row(to)), "单栏选中卡片左内缘渲染一致，无额外短竖线叠影");
            ok(Keyboard.FocusedElement == focusBefore, "鼠标跟随不抢走搜索或键盘输入焦点");

            // Exercise the actual screen-position + WPF preview route, not only the helper call.
            var cursor = System.Windows.Forms.Cursor.Position;
            // Offsetting the stored position 1000 pixels from the real cursor makes the raised
            // PreviewMouseMove count as new movement, so the handler reached through WPF routing
            // is expected to select from.
            historyHoverScreenPosition = new Point(cursor.X + 1000, cursor.Y + 1000);
            row(from).RaiseEvent(new System.Windows.Input.MouseEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0) { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseMoveEvent });
            ok(selected == from, "列表的真实 WPF 鼠标路由连接到跟随处理器");
            // Returns the selection to `to` before the keyboard-navigation section.
            hover(row(to));
            await settle();

            // A stationary pointer does not reclaim selection after keyboard navigation.
            var pointer = historyHoverScreenPosition;
            HistoryList.SelectedItem = recycled;
            ok(!TryFollowHistoryPointer(row(to), pointer, System.Windows.Input.ModifierKeys.None, false) && selected == recycled, "键盘改变选择后，静止鼠标不把高亮拉回去");
            ok(hover(row(to)) && selected == to, "再次真实移动才重新由鼠标接管");

            // A stationary pointer over a multi-selection cannot fold it into a new single selection.
            HistoryList.SelectedItems.Add(from);
            // At this point the selection holds `to` and from; the hover over image must leave
            // exactly that set.
            var multiple = HistoryList.SelectedItems.Cast<Clip>().ToArray();
            ok(!hover(row(image)) && multiple.SequenceEqual(HistoryList.SelectedItems.Cast<Clip>()), "多选时经过其他条目不破坏选择集合");
            HistoryList.SelectedItems.Clear(); HistoryList.SelectedItem = to;
            // Ctrl, Shift, and a held mouse button are each expected to block following, while the
            // selection stays on `to`.
            ok(!TryFollowHistoryPointer(row(from), new Point(++step, step * 2), System.Windows.Input.ModifierKeys.Control, false) &&
               !TryFollowHistoryPointer(row(from), new Point(++step, step * 2), System.Windows.Input.ModifierKeys.Shift, false) &&
               selected == to, "Ctrl 和 Shift 多选准备期间不自动切换");
            ok(!TryFollowHistoryPointer(row(from), new Point(++step, step * 2), System.Windows.Input.ModifierKeys.None, true) && selected == to, "按住鼠标按钮时不改变拖拽来源");
            // Each guard flag is set alone and cleared at once, so no flag blocks a later check.
            dragInProgress = true;
            ok(!hover(row(from)) && selected == to, "拖拽过程中不切换高亮来源");
            dragInProgress = false;
            // The 50 ms wait gives the context menu time to open before hovering.
            HistoryList.ContextMenu.IsOpen = true;
            await Task.Delay(50);
            ok(!hover(row(from)) && selected == to, "右键菜单打开时锁定当前条目");
            HistoryList.ContextMenu.IsOpen = false;
            locked = true;
            // unchangedWhileBusy is combined with &= across locked, sending and globalNumberBusy,
            // so all three blocked hovers must fail to follow.
            bool unchangedWhileBusy = !hover(row(from));
            locked = false; sending = true;
            unchangedWhileBusy &= !hover(row(from));
            sending = false; globalNumberBusy = true;
            unchangedWhileBusy &= !hover(row(from));
            globalNumberBusy = false;
            ok(unchangedWhileBusy && selected == to, "锁定和发送中不改变当前目标");

            // Pinned preview, text selection and draft guards.
            if (!previewPinned) PinPreview_Click(null, null);
            UpdateDetail(true);
            await settle();
            // Selects a phrase inside the preview body so the next hover runs while the preview
            // holds a text selection.
            SelectPreviewPhrase(CurrentPreviewBody(), "悬停第二条");
            ok(selectedStripe(row(to)), "双栏预览中选中卡片左内缘保持一致，无加长竖条叠影");
            // HasPreviewTextSelection is checked before and after the hover, so the text selection
            // must survive the hover.
            ok(HasPreviewTextSelection && !hover(row(from)) && selected == to && HasPreviewTextSelection, "正文有选区时不丢失选中文字与粘贴目标");
            ClearPreviewTextSelection();
            BeginFavoriteContentEdit(null, null);
            // Editing the text marks the editor dirty and registers its guard in editorDrafts,
            // which the check below asserts.
            var dirtyEditor = activeFavoriteContent; dirtyEditor.Editor.Text = "未保存的鼠标跟随草稿";
            await settle();
            ok(!hover(row(from)) && selected == to && dirtyEditor.Dirty && editorDrafts.Contains(dirtyEditor.Guard), "编辑和未保存草稿时保留当前内容及退出保护");
            dirtyEditor.Editing = false; UpdateSceneDetail();
            ok(!hover(row(from)) && selected == to && dirtyEditor.Editor.Text == "未保存的鼠标跟随草稿", "返回阅读但保留草稿时仍不自动切走");
            // The draft is discarded and the preview closed so the later sections start without
            // the editing guard.
            ForgetFavoriteContent(dirtyEditor); UpdateSceneDetail();
            ClosePreview_Click(null, null);

            // Reset to the uncontaminated history scene, then use Motion OFF as a truth path.
            filter = "全部"; Refresh(); HistoryList.SelectedItem = to; SearchBox.Focus();
            FindScroll(HistoryList)?.ScrollToTop();
            // With motion off, the highlight must appear at once with no animation clock attached.
            await settle(); Motion.SetEnabled(this, false);
            bool imageSelected = hover(row(image));
            UpdateLayout();
            // The label appends follow result, selection, editing, dirty, text selection and
            // colour, so a failure message shows the state.
            ok(imageSelected && selected == image && !((SolidColorBrush)surface(image).Background).HasAnimatedProperties && ((SolidColorBrush)surface(image).Background).Color == theme("HistoryRowSelected"), "减少动效时高亮立即跟随，不留下动画时钟 [follow=" + imageSelected + ", selected=" + (selected == image) + ", editing=" + InlineTextEditing + ", dirty=" + CurrentTextEditor?.Dirty + ", selection=" + HasPreviewTextSelection + ", color=" + ((SolidColorBrush)surface(image).Background).Color + "]");
            Motion.SetEnabled(this, true); await settle();
            // Compares each row's current height with the height recorded at the start, in the
            // same order.
            ok(new[] { from, to, image, recycled }.Select((x, i) => row(x).ActualHeight == layoutRestoreHeights[i]).All(x => x), "高亮和淡入淡出不改变卡片高度");

            // Saves a screenshot as follow.png beside previewPath.
            CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "follow.png"));

            // Fast pointer movement across items must finish on the last one and release animations.
            var sequence = new[] { from, to, image, recycled, from, to };
            for (int i = 0; i < sequence.Length; i++) {
                var target = sequence[i];
                hover(row(target));
                await Task.Delay(20);
            }
            await settle();
            ok(selected == to && !((SolidColorBrush)surface(to).Background).HasAnimatedProperties, "快速跨条目移动最终停在最后一项并释放动画");
            ok(selectedStripe(row(to)), "快速切换高亮后左内缘无短竖线残留");

            // Queue selection is a browsing scope only; the pointer never advances or rewrites it.
            queue.Add(to); filter = "队列"; Refresh(); await settle();
            var queueKeys = queue.Items.Select(x => x.QueueKey).ToArray();
            var queuedSnapshot = queue.Items.Last();
            // Queue keys and Position must be unchanged after the hover, so following only browses
            // the queue.
            ok(hover(row(queuedSnapshot)) && selected == queuedSnapshot && queueKeys.SequenceEqual(queue.Items.Select(x => x.QueueKey)) && queue.Position == 0, "队列视图的快照条目也可跟随高亮，不推进或重排队列");
            // Removing the snapshot leaves recycled as the only queued entry, as the final check
            // requires.
            queue.RemoveEntry(queuedSnapshot.QueueKey); filter = "全部"; Refresh(); await settle();

            // Virtualized recycling must reapply selection, never a stale pointer or recycled entry.
            for (int i = 0; i < 200; i++) history.Items.Add(new Clip { Text = "虚拟化鼠标跟随 " + i, Source = "合成回收验收", Created = from.Created.AddMinutes(-10 - i) });
            Refresh(); await settle();
            var latest = history.Items.Last();
            ScrollHistoryIntoView(latest);
            await settle();
            // After scrolling, the realized row's DataContext must be the latest clip, not
            // recycled data.
            ok(row(latest) != null && hover(row(latest)) && selected == latest && row(latest).DataContext == latest, "虚拟化回收后高亮对应当前条目，不跟随旧数据");
            ok(new[] { from, to, image, recycled }.All(source => bytes[source.Id].SequenceEqual(Codec.Encode(source))) && queue.Items.Count == 1 && queue.Items[0].Id == recycled.Id, "悬停只改变浏览选择，不修改原记录、不入队或发送粘贴");

            // The scope note is written as the last line of the log.
            checks.Add("Scope: synthetic WPF pointer snapshots, real selection events, animation clocks, preview and draft guards; native mouse driver unavailable (0x80070020).");
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            return true;
        } catch (Exception exc) {
            // Re-enables motion and drops drafts before logging, so shutdown is not held by a
            // dirty-draft guard.
            Motion.SetEnabled(this, true);
            ClearFavoriteContentDrafts();
            checks.Add("FAIL " + exc);
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            // quitting is set before Close, then the application exits with code 1.
            quitting = true; Close(); Application.Current.Shutdown(1); return false;
        }
    }
}
}
