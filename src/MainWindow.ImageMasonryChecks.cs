/*
 * Runs an end-to-end self-check of the image card gallery inside the live window. It resets the
 * window, fills history with 1000 generated image clips, and then drives the real click, key,
 * scroll, resize, filter and search paths while it asserts layout, virtualisation, selection,
 * preference and draft behaviour. Each assertion goes through Check, which appends a PASS or FAIL
 * line and throws on failure. So the run either reaches the end and writes the full report, or
 * stops in the catch block, which writes the lines so far plus the exception. Settle is awaited
 * after each change, before any state is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>
    /// The blocks depend on their order. Each one starts from the selection, view mode, width and
    /// filter that the previous block left, so moving or removing a block changes what later checks
    /// see. The method returns true only when every check passed.
    /// </summary>
    async Task<bool> VerifyImageCards()
    {
        // This list is declared outside the try so that the catch block can still write the checks
        // that passed before the failure.
        var checks = new List<string>();
        try
        {
            // Detaches the hover handler so that pointer movement over the list does not run
            // HistoryHover_Move while the probe drives it.
            HistoryList.PreviewMouseMove -= HistoryHover_Move;
            ClearFavoriteContentDrafts();
            history.Items.Clear();
            queue.Clear();
            filter = "图片";
            SearchBox.Clear();
            previewOpen = previewPinned = false;
            preferences.ShowTools = false;
            ApplyQuickPanel();
            // A 500 px window is expected to give exactly two card columns. Widening to 920 later
            // must give three or more.
            Width = 500.0;
            Height = 760.0;
            // The four fixtures have different aspect ratios: landscape, portrait, square and a
            // very tall strip. This makes card heights differ, and the 240x1400 strip tests the
            // height cap.
            byte[][] thumbnails = new byte[4][]
            {
                MasonryFixture(600, 320, Colors.SteelBlue),
                MasonryFixture(300, 520, Colors.SeaGreen),
                MasonryFixture(420, 420, Colors.DarkGoldenrod),
                MasonryFixture(240, 1400, Colors.IndianRed)
            };
            // Item i reuses fixture i % 4, so the 1000 clips share four arrays. Created goes back
            // one second per index. For example, item 5 is five seconds old and uses the portrait
            // fixture, since 5 % 4 = 1.
            for (int num = 0; num < 1000; num++)
            {
                history.Items.Add(new Clip
                {
                    Kind = "图片",
                    Png = thumbnails[num % 4],
                    Text = "图片 " + num,
                    Source = "Synthetic",
                    Created = DateTime.UtcNow.AddSeconds(-num)
                });
            }
            // Stores the list layout in the preferences, so the probe starts in the plain list
            // that the next check expects.
            ImageView.SetCards(preferences, scene, false);
            Refresh();
            await Settle();
            Check(checks, !imageCardsActive && ImageViewButton.IsVisible, "默认图片列表保留，布局入口可见");
            // The first clip, its PNG array and the id order are kept here. Later checks use them
            // to show that switching views neither reorders history nor swaps image data.
            Clip first = history.Items[0];
            byte[] firstPng = first.Png;
            string[] ids = history.Items.Select(x => x.Id).ToArray();
            // Each ImageView_Click call toggles between list and card layout. Later calls rely on
            // this count to know which layout is active.
            ImageView_Click(null, null);
            await Settle();

            // Single() throws unless the card template produced exactly one masonry panel, and the
            // catch block then reports the failure.
            ImageMasonryPanel panel = VisualElements(HistoryList).OfType<ImageMasonryPanel>().Single();
            Check(checks, panel.Columns == 2, "500像素窗口显示双列图片卡片");
            Check(checks, VisualElements(HistoryList).OfType<ListBoxItem>().Count() < 60, "1000条图片只实现可见区域与缓冲区域");
            // Adjacent slots must have a Top that does not decrease, and a slot with the same Top
            // must lie further right. For example, (0,0), (250,0), (0,180) passes, but (250,0),
            // (0,0) does not.
            Check(checks, panel.Slots.Zip(panel.Slots.Skip(1), (a, b) => b.Top >= a.Top && (b.Top != a.Top || b.Left > a.Left)).All(x => x), "瀑布流逻辑顺序与从上到下从左到右一致");
            Check(checks, panel.Slots.Select(x => x.Height).Distinct().Count() > 1 && panel.Slots.Max(x => x.Height) <= 370.0, "按图片比例变化高度并限制长图高度");
            // viewportPending must be false, so that the quick-key list is current before each
            // visible card's hint is compared with its 1-based position.
            Check(checks, !viewportPending && viewportKeys.SequenceEqual(VisibleQuickItems()) && viewportKeys.Select((clip, index) => ShortcutMatchesCard(clip, index)).All(x => x), "可见数字快捷键精确映射卡片");

            // From index 0 in two columns, Right must land on index 1 beside it. Down moves into
            // the column below, so any index past 1 passes.
            HistoryList.SelectedIndex = 0;
            MoveImageCard(Key.Right);
            Check(checks, HistoryList.SelectedIndex == 1, "方向键向右选择同一行右侧卡片");
            MoveImageCard(Key.Down);
            Check(checks, HistoryList.SelectedIndex > 1, "方向键向下选择同列下方卡片");
            // End must select index 999 even though that item has no container yet, and must bring
            // it into the quick-key set.
            MoveImageCard(Key.End);
            await Settle();
            Check(checks, HistoryList.SelectedIndex == 999 && VisibleQuickItems().Contains(selected), "End定位未实现的末尾图片");
            MoveImageCard(Key.Home);
            await Settle();
            // Only Images bound through AsyncCardPreview are checked. Each must show a frozen
            // BitmapSource, which is how a bitmap decoded on another thread can be used by the UI.
            Check(checks, VisualElements(HistoryList).OfType<Image>().Where(x => AsyncCardPreview.GetItem(x) != null && x.IsVisible).All(x => x.Source is BitmapSource frozen && frozen.IsFrozen), "可见图片卡片后台解码完成并使用冻结位图");

            // Evicting the cache forces a fresh decode. The control is then rebound quickly to
            // first, to the portrait item 1, and to nothing, and a late decode for either earlier
            // item must not land after the final null.
            Image image = VisualElements(HistoryRow(first)).OfType<Image>().First(x => AsyncCardPreview.GetItem(x) != null);
            PreviewCache.Remove(first.Id);
            AsyncCardPreview.SetItem(image, null);
            AsyncCardPreview.SetItem(image, first);
            AsyncCardPreview.SetItem(image, history.Items[1]);
            AsyncCardPreview.SetItem(image, null);
            await Settle();
            Check(checks, image.Source == null, "快速复用并清空图片控件后，旧解码结果不会回填");
            // Binding first again must show a landscape bitmap, which proves the control follows
            // its current item.
            AsyncCardPreview.SetItem(image, first);
            await Settle();
            Check(checks, image.Source is BitmapSource bitmap && bitmap.PixelWidth > bitmap.PixelHeight, "重新绑定后显示当前横图而非上一个竖图");

            // The slot array reference and the build counter are kept so that reference equality
            // after scrolling shows the cached layout was reused.
            Rect[] slots = panel.Slots;
            int builds = panel.LayoutBuildCount;
            for (int step = 1; step <= 12; step++)
            {
                // Scrolls in steps of 137, 274 and so on up to 1644. UpdateLayout after each step
                // forces measure and arrange at once.
                panel.SetVerticalOffset(step * 137);
                HistoryList.UpdateLayout();
            }
            Check(checks, slots == panel.Slots && panel.LayoutBuildCount == builds, "连续滚动复用布局，不重新计算1000条卡片位置");
            // The realised band runs from one viewport above the offset to two viewports below it.
            // With offset 1644 and a 700 px viewport, that is 944 to 3044. Any slot overlapping
            // the band, such as a tall card that starts above 944, must have a container sized to
            // its slot.
            double bufferedStart = Math.Max(0.0, panel.VerticalOffset - panel.ViewportHeight);
            double bufferedEnd = panel.VerticalOffset + panel.ViewportHeight * 2.0;
            Check(checks, panel.Slots.Select((r, i) => new { Rect = r, Index = i }).Where(x => SlotInBuffer(x.Rect, bufferedStart, bufferedEnd)).All(x => IsSlotRealized(x.Rect, x.Index)), "缓存滚动保留跨越缓冲区边界的长图卡片");
            panel.SetVerticalOffset(0.0);
            await Settle();

            // Saves a screenshot next to previewPath with the extension cards.png.
            CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "cards.png"));
            ScrollViewer scroll = FindScroll(HistoryList);
            scroll.ScrollToBottom();
            await Settle();
            Check(checks, HistoryRow(history.Items.Last()) != null && scroll.VerticalOffset > 0.0, "虚拟化滚动可到达第1000条");
            Check(checks, VisualElements(HistoryList).OfType<ListBoxItem>().Count() < 60, "滚动到底部后回收旧卡片");
            // The first row was recycled at the bottom, so ScrollIntoView has to build it again.
            HistoryList.SelectedItem = first;
            HistoryList.ScrollIntoView(first);
            await Settle();
            Check(checks, HistoryRow(first) != null && VisibleQuickItems().Contains(first), "ScrollIntoView可定位未实现卡片");

            // Index 180 is mid-list. Its Y relative to HistoryList is recorded, so that switching
            // layouts can be checked to keep the card within 3 px.
            Clip middle = history.Items[180];
            HistoryList.SelectedItem = middle;
            HistoryList.ScrollIntoView(middle);
            await Settle();
            double anchorY = HistoryRow(middle).TranslatePoint(new Point(), HistoryList).Y;
            ImageView_Click(null, null);
            await Settle();
            Check(checks, VisibleImageAnchor() == middle && Math.Abs(HistoryRow(middle).TranslatePoint(new Point(), HistoryList).Y - anchorY) < 3.0, "滚动中段卡片切换列表保留当前图片及屏幕位置");
            ImageView_Click(null, null);
            await Settle();
            // Switching back to cards creates a new panel, so the reference is fetched again
            // before its counters are read.
            panel = VisualElements(HistoryList).OfType<ImageMasonryPanel>().Single();
            Check(checks, VisibleImageAnchor() == middle, "滚动中段返回卡片仍能看到当前图片");
            anchorY = HistoryRow(middle).TranslatePoint(new Point(), HistoryList).Y;
            builds = panel.LayoutBuildCount;
            // Widening the window must rebuild the layout and keep the anchor within 3 px. The
            // message carries the before and after values for diagnosis.
            Width = 920.0;
            await Settle();
            Check(checks, panel.LayoutBuildCount > builds, "宽度变化重新构建布局缓存");
            Check(checks,
                VisibleImageAnchor() == middle && Math.Abs(HistoryRow(middle).TranslatePoint(new Point(), HistoryList).Y - anchorY) < 3.0,
                "增加列数后保留中段当前图片位置: before=" + anchorY +
                ", after=" + HistoryRow(middle)?.TranslatePoint(new Point(), HistoryList).Y +
                ", selected=" + selected?.Text +
                ", visible=" + VisibleImageAnchor()?.Text);
            Check(checks, panel.Columns >= 3, "宽窗口自动增加列数");

            Width = 500.0;
            // Only the list is narrowed, to 290, which must fall back to one column. ClearValue
            // then gives the width back to layout.
            HistoryList.Width = 290.0;
            await Settle();
            Check(checks, panel.Columns == 1, "双栏窄列表宽度自动退为单列");
            Check(checks, VisibleImageAnchor() == middle, "缩为单列时当前图片没有跳出视野");
            HistoryList.ClearValue(FrameworkElement.WidthProperty);
            await Settle();
            // Each DualPreview_Click toggles the pinned side preview and changes the list width,
            // and the middle card must stay visible after each one.
            DualPreview_Click(null, null);
            await Settle();
            Check(checks, previewPinned && VisibleImageAnchor() == middle, "从中段打开双栏后当前图片仍可见");
            DualPreview_Click(null, null);
            await Settle();
            Check(checks, !previewPinned && VisibleImageAnchor() == middle, "关闭双栏后当前图片仍可见");

            // Adds index 181 to make a two-item selection. The ids are compared after sorting, so
            // only membership counts.
            HistoryList.SelectedItems.Add(history.Items[181]);
            string[] selectedIds = HistoryList.SelectedItems.Cast<Clip>().Select(x => x.Id).ToArray();
            ImageView_Click(null, null);
            await Settle();
            Check(checks, HistoryList.SelectedItems.Cast<Clip>().Select(x => x.Id).OrderBy(x => x).SequenceEqual(selectedIds.OrderBy(x => x)), "视图切换保留多选条目");
            ImageView_Click(null, null);
            await Settle();
            HistoryList.SelectedItem = first;
            HistoryList.ScrollIntoView(first);
            await Settle();

            // Under the other filters the layout must stay a plain list. Returning to images must
            // bring card mode back from the stored preference.
            filter = "全部";
            Refresh();
            await Settle();
            Check(checks, !imageCardsActive && ImageViewButton.Visibility == Visibility.Collapsed, "全部分类维持列表并隐藏布局入口");
            filter = "队列";
            queue.Add(first);
            Refresh();
            await Settle();
            Check(checks, !imageCardsActive && queue.Items.Count == 1, "队列继续使用原列表与顺序");
            filter = "图片";
            Refresh();
            await Settle();
            Check(checks, imageCardsActive, "返回图片恢复卡片偏好");
            // Saves the preferences through vault and reloads them to confirm that the card choice
            // survives the round trip.
            await vault.SavePreferences(preferences);
            Check(checks, ImageView.Cards(vault.LoadPreferences(), scene), "布局偏好加密保存并可重新加载");

            // Finds the row's button tagged preview and calls the row handler with that button as
            // sender, as a click would.
            Button previewButton = VisualElements(HistoryRow(first)).OfType<Button>().First(x => x.Tag as string == "preview");
            InlineRow_Click(previewButton, new RoutedEventArgs());
            await Settle();
            Check(checks, previewOpen && expandedClip == first, "卡片入口可查看完整图片");
            ClosePreview_Click(null, null);
            await Settle();
            ImageView_Click(null, null);
            await Settle();
            // firstPng == first.Png compares references, so the same array must still be attached.
            Check(checks, !imageCardsActive && history.Items.Select(x => x.Id).SequenceEqual(ids) && firstPng == first.Png, "返回列表保留全部原图与排序");
            Image galleryImage = VisualElements(HistoryRow(first)).OfType<Image>().First(x => x.Name == "GalleryImage");
            Check(checks, !galleryImage.IsVisible && VisualElements(HistoryRow(first)).OfType<Border>().Any(x => x.Name == "SmallThumb" && x.IsVisible && x.ActualHeight == 40.0), "日常列表使用40像素紧凑缩略图");
            CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "list.png"));

            ImageView_Click(null, null);
            await Settle();
            // A keyword that matches no clip must empty the list and show EmptyState.
            SearchBox.Text = "不存在的合成图片关键词";
            await Settle();
            Check(checks, HistoryList.Items.Count == 0 && EmptyState.IsVisible, "卡片搜索空结果正常显示");
            SearchBox.Clear();
            await Settle();
            Check(checks, HistoryList.Items.Count == 1000, "清空搜索恢复卡片与顺序");

            // Marking first as a favourite makes it the only favourite, so the favourites filter
            // must show exactly one row in list mode.
            first.Favorite = true;
            filter = "收藏";
            Refresh();
            await Settle();
            Check(checks, !imageCardsActive && HistoryList.Items.Count == 1, "收藏分组沿用原列表");
            Clip draftClip = new Clip
            {
                Text = "草稿验收原文",
                Favorite = true
            };
            history.Items.Add(draftClip);
            Refresh();
            HistoryList.SelectedItem = draftClip;
            // Opens an editor for a favourite clip and adds text without saving, leaving a dirty
            // draft.
            OpenFavoriteContentEditor(draftClip);
            var draft = favoriteContentDrafts[draftClip.Id];
            draft.Editor.AppendText("未保存内容");
            filter = "图片";
            Refresh();
            await Settle();
            ImageView_Click(null, null);
            await Settle();
            // The draft must survive a filter change and a layout toggle, and the clip's Text must
            // stay unchanged because nothing was saved.
            Check(checks, draft.Guard.Dirty() && draft.Editor.Text.Contains("未保存内容") && draftClip.Text == "草稿验收原文", "切换布局不丢失草稿或修改原文");
            ClearFavoriteContentDrafts();

            // On success the report holds only PASS lines and goes next to previewPath with the
            // extension checks.txt.
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks);
            return true;
        }
        catch (Exception ex)
        {
            // The exception text follows the recorded lines. A failed Check has already written
            // its own FAIL line, and the exception message is the check's name.
            File.WriteAllLines(Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new string[1] { "FAIL " + ex }));
            return false;
        }
    }

    /// <summary>
    /// The visible card at a number-key position shows that same number, for example the third
    /// visible card reads "Ctrl+3" (or a bare "3" while direct number paste is shown).
    /// </summary>
    bool ShortcutMatchesCard(Clip clip, int index)
    {
        // A null hint becomes empty. When there is no '+', LastIndexOf gives -1 and Substring(0)
        // keeps the whole hint, so "3" for index 2 matches. "Ctrl+3" gives "3" after the plus.
        string hint = clip.QuickHint ?? "";
        // The clip's row must exist and be visible, so a hint on a card outside the viewport
        // fails.
        return HistoryRow(clip) is { IsVisible: true } && hint.Substring(hint.LastIndexOf('+') + 1) == (index + 1).ToString();
    }

    /// <summary>
    /// A slot overlaps the realised band when any part of it lies between start and end.
    /// </summary>
    static bool SlotInBuffer(Rect slot, double start, double end) => slot.Bottom > start && slot.Top < end;

    /// <summary>
    /// The card at this index has a live container, arranged at the size of its cached slot.
    /// </summary>
    bool IsSlotRealized(Rect slot, int index) =>
        HistoryList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem row
        && System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(row).Size == slot.Size;

    /// <summary>
    /// The "imagemasonry" check mode: the gallery self-check above on 1000 generated image clips.
    /// </summary>
    Task<bool> RunImageMasonryChecks() => VerifyImageCards();

    /// <summary>
    /// Records one PASS/FAIL line; a failure is thrown with its name, so the first failed check ends
    /// the probe and its catch block writes the report.
    /// </summary>
    static void Check(List<string> checks, bool ok, string name)
    {
        checks.Add((ok ? "PASS " : "FAIL ") + name);
        if (!ok) throw new InvalidOperationException(name);
    }

    /// <summary>
    /// Lets pending layout, the 180 ms viewport timer and background image decoding finish before
    /// a probe reads the window.
    /// </summary>
    async Task Settle()
    {
        // The first UpdateLayout flushes the probe's own changes. The 250 ms wait is longer than
        // the viewport timer, and the idle-priority empty call returns only after higher-priority
        // dispatcher work has run. The last UpdateLayout arranges whatever that work changed.
        UpdateLayout();
        await Task.Delay(250);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        UpdateLayout();
    }
}
