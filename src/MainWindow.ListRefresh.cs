/*
 * Rebuilds the clip list from the current filter, search query and developer search flags, then
 * updates the surrounding chrome: filter chips, empty-state text, detail pane and queue panel.
 * Before it swaps the list source, Refresh records the selection, the scroll offset and the
 * topmost visible row. It then posts a Loaded-priority callback that scrolls that anchor row back
 * to the screen position it had. When a search starts, the pre-search position goes into the
 * searchReturn fields and is restored once the query is cleared, but only if the filter scope has
 * not changed in between. Refresh, Selection_Changed, UpdateDetail and UpdateQueue share the
 * selected clip and queue state, and loadingView silences Selection_Changed while Refresh
 * repopulates the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        // Position saved on the first keystroke of a search and restored when the query is cleared.
        string[] searchReturnSelection, searchReturnScope, searchReturnNeighbors;
        string searchReturnAnchor;
        double searchReturnTop, searchReturnOffset;
        /// <summary>
        /// searchActive records whether the previous Refresh had a non-empty query, and
        /// approximateResults marks rows that came from fuzzy fallback (CountText then says 近似).
        /// loadingView is true while Refresh reselects rows.
        /// </summary>
        bool searchActive, approximateResults, loadingView;
        /// <summary>
        /// Set when a developer query throws. It blocks fuzzy fallback and takes precedence in the
        /// empty-state title and hint.
        /// </summary>
        string developerSearchError;
        // Probes time each stage of Refresh through this hook; null in normal use.
        Action<string> refreshTrace;
        /// <summary>
        /// Tooltip for the favorite and pin buttons when a clip is shown but cannot be organized
        /// and no other hint applies.
        /// </summary>
        const string ProcessedOrganizationHint = "处理结果或队列快照不是历史原记录，请先另存为收藏再收藏或置顶";
        void Refresh()
        {
            refreshTrace?.Invoke("start");
            CancelCapturedRefresh();
            CancelSearchRefresh();
            searchRefreshNeeded = false;
            // During IME composition the box text is not final yet, so the pending composition
            // text is used instead, with null treated as empty.
            string query = searchComposing ? (compositionSearchText ?? "") : SearchBox.Text;
            ClearPreviewTextSelection();
            if (!searchOnlyRefresh) SyncTextNotes();
            // Text notes are still synced before this early return; nothing after it runs until
            // the window is ready and unlocked.
            if (!ready || locked) return;
            InvalidateViewportKeys();
            // Selection, scroll offset and the old row order are captured before ItemsSource can
            // change, because they describe the previous view.
            var selectedKeys = HistoryList.SelectedItems.Cast<Clip>().Select(x => x.ViewKey).ToArray();
            var scroll = FindScroll(HistoryList);
            double offset = scroll == null ? 0 : scroll.VerticalOffset;
            var oldRows = HistoryList.Items.Cast<Clip>().ToArray();
            Clip topVisible = null;
            double anchorTop = 0;
            // Picks the first visible realized row whose bottom edge is below the list's top. A
            // row at -30 with height 40 ends at 10 and counts; one at -40 with height 40 ends at 0
            // and is skipped.
            foreach (var obj in RealizedHistoryRows())
            {
                if (!obj.IsVisible) continue;
                double top = obj.TranslatePoint(new Point(), HistoryList).Y;
                if (top + obj.ActualHeight <= 0) continue;
                topVisible = (Clip)obj.DataContext;
                anchorTop = top;
                break;
            }
            string anchor = topVisible?.ViewKey;
            // Compared element by element later to decide whether a saved pre-search position
            // still applies.
            var searchScope = new[] { filter, favoriteGroupFilter, sourceFilter, timeFilter, tagFilter };
            bool entersSearch = query.Length > 0;
            bool restoringSearch = false;
            string[] searchNeighbors = null;
            // Only on the transition from no query to a query. Neighbors list the rows after the
            // top row, then the rows before it nearest first: for A B C D E with C on top, that
            // gives D, E, B, A.
            if (!searchActive && entersSearch)
            {
                searchReturnSelection = selectedKeys;
                searchReturnScope = searchScope;
                searchReturnAnchor = anchor;
                searchReturnTop = anchorTop;
                searchReturnOffset = offset;
                int topIndex = Array.IndexOf(oldRows, topVisible);
                searchReturnNeighbors = topIndex < 0 ? new string[0] :
                    oldRows.Skip(topIndex + 1).Concat(oldRows.Take(topIndex).Reverse()).Select(x => x.ViewKey).ToArray();
            }
            // Changing any filter while searching discards the saved position, so clearing the
            // query will not jump back into a different scope.
            if (searchReturnScope != null && !searchReturnScope.SequenceEqual(searchScope))
            {
                searchReturnSelection = null;
                searchReturnScope = null;
                searchReturnAnchor = null;
                searchReturnNeighbors = null;
            }
            // Clearing the query swaps the saved position in. The fields are then cleared so the
            // restore happens once.
            if (searchActive && !entersSearch && searchReturnSelection != null)
            {
                selectedKeys = searchReturnSelection;
                anchor = searchReturnAnchor;
                anchorTop = searchReturnTop;
                offset = searchReturnOffset;
                restoringSearch = true;
                searchNeighbors = searchReturnNeighbors;
                searchReturnSelection = null;
                searchReturnScope = null;
                searchReturnAnchor = null;
                searchReturnNeighbors = null;
            }
            searchActive = entersSearch;
            loadingView = true;
            // True when the bound source being a ListCollectionView disagrees with the favorites
            // filter being active, that is, when switching into or out of the favorites layout.
            bool orderChanged = (HistoryList.ItemsSource is ListCollectionView) != (filter == "收藏");
            // A search-only refresh skips the group and tag lists, note sync and the queue panel
            // update.
            if (!searchOnlyRefresh)
            {
                UpdateFavoriteGroups();
                UpdateTagFilter();
            }
            refreshTrace?.Invoke("prepare");
            // Parsed once and reused for matching, for gating fuzzy fallback and for choosing the
            // empty-state text.
            string[] searchTerms = SearchTools.Terms(query, false);
            // Scoping happens before search. Source and tag compare case-insensitively, clips with
            // null tags never match a tag, and every clip is tested against one captured UtcNow.
            var source = filter == "队列" ? queue.Items.ToArray() : history.Search("", filter).ToArray();
            if (filter == "收藏" && favoriteGroupFilter != null)
                source = source.Where(x => (x.FavoriteGroup ?? "") == favoriteGroupFilter).ToArray();
            if (sourceFilter != null)
                source = source.Where(x => string.Equals(x.Source, sourceFilter, StringComparison.OrdinalIgnoreCase)).ToArray();
            var filterNow = DateTime.UtcNow;
            if (timeFilter != null)
                source = source.Where(x => SearchTools.WithinTime(x.Created, timeFilter, filterNow)).ToArray();
            if (tagFilter != null)
                source = source.Where(x => (x.Tags ?? new string[0]).Contains(tagFilter, StringComparer.OrdinalIgnoreCase)).ToArray();
            // The scoped but unsearched set is kept for the developer query and for fuzzy
            // fallback.
            var scopedSource = source;
            developerSearchError = null;
            approximateResults = false;
            // A regex timeout or an invalid expression empties the list and stores a message
            // instead of propagating.
            try
            {
                if (ActiveDeveloperSearchFlags == DeveloperSearchFlags.None)
                    source = scopedSource.Where(x => SearchTools.MatchesTerms(x, searchTerms)).ToArray();
                else
                {
                    var developerQuery = new DeveloperQuery(query, ActiveDeveloperSearchFlags);
                    source = scopedSource.Where(developerQuery.Matches).ToArray();
                }
            }
            catch (RegexMatchTimeoutException)
            { source = new Clip[0]; developerSearchError = "表达式匹配耗时过长，请简化后重试。"; }
            catch (ArgumentException)
            { source = new Clip[0]; developerSearchError = "表达式无效或过长，请检查正则语法。"; }
            UpdateDeveloperSearchChrome();
            // Fuzzy fallback runs only when plain search found nothing, no error occurred, no
            // developer flags are active, the preference is on and there are terms.
            if (source.Length == 0 && developerSearchError == null && ActiveDeveloperSearchFlags == DeveloperSearchFlags.None && preferences.FuzzyFallback && searchTerms.Length > 0)
            {
                source = scopedSource.Where(x => SearchTools.Approximate(x, query)).ToArray();
                approximateResults = source.Length > 0;
            }
            // 历史 sorts by total uses, then recent activity. The other modes put pinned clips
            // first, then sort by activity or by uses and creation time. The queue and every other
            // case keep the incoming order, and ties keep their relative order because
            // OrderByDescending is stable.
            if (filter == "历史")
                source = source.OrderByDescending(OperationOptions.TotalUses).ThenByDescending(x => x.RecentActivityUtc).ToArray();
            else if (preferLatestOrder && filter != "队列")
                source = source.OrderByDescending(x => x.Pinned).ThenByDescending(x => x.RecentActivityUtc).ToArray();
            else if (preferences.SortByUse && filter != "队列")
                source = source.OrderByDescending(x => x.Pinned).ThenByDescending(OperationOptions.TotalUses).ThenByDescending(x => x.Created).ToArray();
            refreshTrace?.Invoke("match");
            // Chip text is rebuilt even while the chip is collapsed.
            TimeFilterChip.Visibility = timeFilter == null ? Visibility.Collapsed : Visibility.Visible;
            TimeFilterChip.Content = "时间：" + timeFilter + "  ×";
            SourceFilterChip.Visibility = sourceFilter == null ? Visibility.Collapsed : Visibility.Visible;
            SourceFilterLabel.Text = "来源：" + sourceFilter + "  ×";
            ApplyImageView();
            // Outside favorites, the existing source is kept when the mode is unchanged and the
            // new rows equal the old ones in order, so the view is not reset; otherwise
            // FavoriteListSource builds a new one.
            var listSource = filter != "收藏" && !orderChanged && oldRows.SequenceEqual(source) ? HistoryList.ItemsSource : FavoriteListSource(source);
            if (!ReferenceEquals(HistoryList.ItemsSource, listSource)) HistoryList.ItemsSource = listSource;
            refreshTrace?.Invoke("source");
            // Each shown clip carries the current query and flags, so its row title can
            // highlight matches.
            foreach (Clip clip in source) { clip.SearchFlags = ActiveDeveloperSearchFlags; clip.SearchQuery = query; }
            // Reselects previously selected clips that are still listed and whose row
            // FavoriteRowExpanded accepts. If none match, the first accepted row is selected;
            // loadingView keeps Selection_Changed out of this.
            foreach (var clip in source.Where(x => selectedKeys.Contains(x.ViewKey) && FavoriteRowExpanded(x))) if (!HistoryList.SelectedItems.Contains(clip)) HistoryList.SelectedItems.Add(clip);
            if (HistoryList.SelectedItem == null) HistoryList.SelectedItem = HistoryList.Items.Cast<Clip>().FirstOrDefault(FavoriteRowExpanded);
            loadingView = false;
            UpdateQuickHints();
            refreshTrace?.Invoke("presentation");
            UpdateDetail(false);
            refreshTrace?.Invoke("detail");
            if (!searchOnlyRefresh) UpdateQueue();
            ApplyPreviewLayout();
            refreshTrace?.Invoke("layout");
            // In favorites, saved groups can show headers with no matching clips, so the empty
            // state stays hidden; this relies on the favorites source being a ListCollectionView.
            bool hasSavedGroup = filter == "收藏" && ((ListCollectionView)listSource).Groups.Count > 0 && SavedGroupNames().Length > 0;
            EmptyState.Visibility = source.Length == 0 && !hasSavedGroup ? Visibility.Visible : Visibility.Collapsed;
            bool filtered = sourceFilter != null || timeFilter != null || favoriteGroupFilter != null;
            // The button appears when the type filter is not 全部 or any other filter is set, and
            // its label says which applies.
            EmptyAllTypes.Visibility = filter != "全部" || filtered ? Visibility.Visible : Visibility.Collapsed;
            EmptyAllTypes.Content = filtered ? "清除筛选" : "查看全部类型";
            EmptyAllTypes.ToolTip = "清除类型、来源、时间及收藏分组筛选；保留搜索关键词和历史内容";
            EmptyClearSearch.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Empty-state precedence: expression error, then source or time filters, then search
            // terms, then one message per filter.
            if (developerSearchError != null) { EmptyTitle.Text = "搜索表达式无效"; EmptyHint.Text = developerSearchError; }
            else if (sourceFilter != null || timeFilter != null) { EmptyTitle.Text = "当前筛选下没有匹配内容"; EmptyHint.Text = "清除筛选以扩大范围，或点击上方标签单独移除条件；关键词会保留。"; }
            else if (searchTerms.Length > 0) { EmptyTitle.Text = "没有找到匹配内容"; EmptyHint.Text = filter == "全部" ? "换个关键词，或按 Esc 清空搜索。" : "搜索仅限当前筛选范围；可切换“全部”或清空关键词。"; }
            else if (filter == "收藏") { EmptyTitle.Text = favoriteGroupFilter == null ? "还没有收藏" : "这个分组还没有内容"; EmptyHint.Text = "从历史右键收藏并归组；点击上方“管理分组”创建或整理分组。"; }
            else if (filter == "历史") { EmptyTitle.Text = "还没有常用历史"; EmptyHint.Text = "从剪贴板复制或粘贴同一条内容累计 2 次后，会自动显示在这里；使用越多越靠前。"; }
            else if (filter == "队列") { EmptyTitle.Text = "队列还是空的"; EmptyHint.Text = "选中历史内容后按 Ctrl+Q，或通过右键菜单加入队列。"; }
            else if (filter != "全部") { EmptyTitle.Text = "还没有" + filter + "记录"; EmptyHint.Text = "复制这类内容后会显示在这里，也可切换“全部”查看已有记录。"; }
            else { EmptyTitle.Text = "从下一次复制开始"; EmptyHint.Text = "复制文字、图片或文件，便会出现在这里。"; }
            SearchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSearchShortcutVisibility();
            SearchClear.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ApplyCategorySelection();
            // If the anchor is gone after a search restore, the first saved neighbor still present
            // takes its place.
            int anchorIndex = anchor == null ? -1 : Array.FindIndex(source, x => x.ViewKey == anchor);
            if (restoringSearch && anchorIndex < 0 && searchNeighbors != null)
            {
                var visible = new HashSet<string>(source.Select(x => x.ViewKey));
                string neighbor = searchNeighbors.FirstOrDefault(visible.Contains);
                if (neighbor != null) anchorIndex = Array.FindIndex(source, x => x.ViewKey == neighbor);
            }
            // A mode switch returns to the top after layout. The callback checks the source again
            // in case a later Refresh replaced it.
            if (orderChanged && scroll != null)
            {
                // Content of the same shared row template swaps between time order and favorite groups; switching modes resets to the top.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ReferenceEquals(HistoryList.ItemsSource, listSource)) scroll.ScrollToTop();
                }), DispatcherPriority.Loaded);
            }
            // At Loaded priority the new rows are laid out. A restore first brings the anchor into
            // view, then the offset shifts by the row's new top minus anchorTop: at offset 300,
            // with anchorTop 20 and the row now at 140, it becomes 420. An unrealized row falls
            // back to the saved offset.
            if (!orderChanged && scroll != null && selectedKeys.Length > 0 && anchorIndex >= 0) Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(HistoryList.ItemsSource, listSource)) return;
                if (restoringSearch) ScrollHistoryIntoView(source[anchorIndex]);
                HistoryList.UpdateLayout();
                var item = HistoryRow(source[anchorIndex]);
                if (item == null) { scroll.ScrollToVerticalOffset(offset); return; }
                scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + item.TranslatePoint(new Point(), HistoryList).Y - anchorTop));
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search that returns the root itself or the first ScrollViewer found among
        /// its descendants, or null if there is none.
        /// </summary>
        static ScrollViewer FindScroll(DependencyObject root)
        {
            if (root is ScrollViewer viewer) return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = FindScroll(VisualTreeHelper.GetChild(root, i));
                if (child != null) return child;
            }
            return null;
        }
        void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Refresh reselects rows itself and updates the detail once afterwards.
            if (loadingView) return;
            selectionOrder.Sync(HistoryList.SelectedItems.Cast<Clip>());
            UpdateQuickHints();
            UpdateDetail();
            UpdateQueue();
            ApplyPreviewLayout();
        }
        void UpdateDetail(bool refreshScene = true)
        {
            // The preview text selection belongs to one clip and text, so it is cleared when
            // either differs.
            if (previewSelectionKey != selected?.ViewKey || previewSelectionOriginal != selected?.Text) ClearPreviewTextSelection();
            ApplyVisibleRowTools();
            var c = selected; int selectedCount = HistoryList.SelectedItems.Count;
            // Reports "preview" only for a single selection with the preview open and either
            // pinned or large.
            AutomationProperties.SetItemStatus(HistoryList, selectedCount == 1 && previewOpen && (previewPinned || largePreview) ? "preview" : "");
            // With several rows selected it shows the selected count; otherwise it shows the list
            // count, marked 近似 after fuzzy fallback.
            CountText.Text = selectedCount > 1 ? "已选 " + selectedCount : HistoryList.Items.Count + (approximateResults ? " 条近似" : " 条");
            CountText.ToolTip = "当前列表 " + HistoryList.Items.Count + " 条 · 已选 " + selectedCount + " 条\n" + LayoutAndStorageHelp;
            DetailActions.IsEnabled = c != null;
            // Plain paste and editing are disabled for image clips (Png set).
            PlainButton.IsEnabled = c != null && c.Png == null;
            EditButton.IsEnabled = c != null && c.Png == null;
            bool organizable = selectedCount == 1 && CanOrganizeSelection() && !groupWritePending;
            FavoriteButton.IsEnabled = PinButton.IsEnabled = organizable;
            // Hint precedence: a pending write, then multi-select, then a clip that cannot be
            // organized. Null falls through to the toggle tooltips below.
            string hint = groupWritePending ? "收藏或置顶正在保存，请稍后再操作。" : selectedCount > 1 ? "请对单条历史操作；多选归组请使用右键菜单" : c != null && !organizable ? ProcessedOrganizationHint : null;
            FavoriteButton.ToolTip = hint ?? (c != null && c.Favorite ? "取消条目收藏" : "收藏条目");
            PinButton.ToolTip = hint ?? (c != null && c.Pinned ? "取消条目置顶" : "置顶条目");
            // Lets the explaining tooltip appear while the buttons are disabled.
            ToolTipService.SetShowOnDisabled(FavoriteButton, true);
            ToolTipService.SetShowOnDisabled(PinButton, true);
            Welcome.Visibility = c == null ? Visibility.Visible : Visibility.Collapsed;
            UpdateReadingText();
            UpdateDetailImage();
            DetailImage.Visibility = DetailImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
            // Dedicated reader owns title, order meta and details when active; normal detail still shows them.
            if (!ReadingTextEligible) DetailKind.Text = c == null ? "内容预览" : c.Kind + "预览";
            // Position is the 1-based index in the current list items.
            if (!ReadingTextEligible) DetailMetadata.Text = c == null ? "" : "第 " + (HistoryList.Items.IndexOf(c) + 1) + " 项 · " + c.Source + " · " + c.Created.ToLocalTime().ToString("HH:mm");
            LocatePreviewButton.ToolTip = c == null ? "选择条目查看预览" : c.Subtitle + "\n" + c.ContentSpecs + (c.HasNote ? "\n" + c.NoteLabel : "") + "\n点击定位列表中的对应条目";
            LocatePreviewButton.IsEnabled = c != null;
            QueueEditTools.Visibility = filter == "队列" ? Visibility.Visible : Visibility.Collapsed;
            QueueMoveUp.IsEnabled = CanMoveQueueSelection(-1);
            QueueMoveDown.IsEnabled = CanMoveQueueSelection(1);
            AutomationProperties.SetItemStatus(FavoriteButton, c != null && c.Favorite ? "active" : "");
            AutomationProperties.SetItemStatus(PinButton, c != null && c.Pinned ? "active" : "");
            AutomationProperties.SetName(FavoriteButton, c != null && c.Favorite ? "取消条目收藏" : "收藏条目");
            AutomationProperties.SetName(PinButton, c != null && c.Pinned ? "取消条目置顶" : "置顶条目");
            // The note depends on content kind: file references first, then images, else text.
            DetailNote.Text = c == null ? "" : c.Files != null ? "文件引用 · 不备份源文件，文件移动或删除后不可粘贴。" : c.Png != null ? "图片仅保存在本机 · 可手动识别文字，不自动检测图片中的敏感内容。" : "保留原始内容 · Ctrl + Enter 以纯文本粘贴";
            // Refresh passes false, so its updates leave the scene detail untouched.
            if (refreshScene) UpdateSceneDetail();
            UpdateFavoriteSelectionTools();
            UpdateDualPreviewEntry();
        }

        internal static string QueueBadge(int count)
        {
            // Zero or negative shows the bare label, 5 shows "队列\n5" and 120 shows "99+".
            return count <= 0 ? "队列" : "队列\n" + (count > 99 ? "99+" : count.ToString());
        }
        void UpdateQueue()
        {
            // An armed queue is always expanded, and QueueToggle below is disabled so it cannot be
            // collapsed while armed.
            if (queue.Armed) queueCollapsed = false;
            QueuePanel.Visibility = queue.Items.Count == 0 || queueCollapsed ? Visibility.Collapsed : Visibility.Visible;
            RailQueueCount.Text = queue.Items.Count > 99 ? "99+" : queue.Items.Count.ToString();
            RailQueueBadge.Visibility = queue.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            QueueSidebar.Background = queue.Items.Count > 0 && !queueCollapsed ? (Brush)FindResource("MenuHover") : Brushes.Transparent;
            QueueSidebar.IsEnabled = queue.Items.Count > 0;
            QueueSidebar.Visibility = CurrentSidebarActions().Contains("queue") ? Visibility.Visible : Visibility.Collapsed;
            AddQueueButton.IsEnabled = HistoryList.SelectedItems.Count > 0 && filter != "队列" && !sending;
            UpdateSidebarTools();
            QueueSidebar.ToolTip = queue.Items.Count == 0 ? "队列为空 · 选中内容后按 Ctrl+Q，或通过右键菜单加入" : "连续粘贴队列 · " + queue.Items.Count + " 项";
            QueueToggle.Visibility = queue.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            QueueToggle.Content = queueCollapsed ? "展开" : "收起";
            QueueToggle.IsEnabled = !queue.Armed;
            QueueToggle.ToolTip = queue.Armed ? "发送中保持显示，停止队列后可收起" : "展开或收起队列";
            QueueStopButton.IsEnabled = queue.Armed && !sending;
            QueueStartButton.IsEnabled = queue.Items.Count > 0 && !sending;
            QueueBackButton.IsEnabled = queue.Position > 0 && !sending;
            QueueSkipButton.IsEnabled = queue.Current != null && !sending;
            QueueBackButton.ToolTip = queue.Position == 0 ? "已经是第一条" : "回到上一条，仍需手动发送";
            QueueSkipButton.ToolTip = "略过当前条目，不发送粘贴";
            QueueControls.Visibility = queue.Items.Count == 0 || queueCollapsed ? Visibility.Collapsed : Visibility.Visible;
            // With 10 items at position 3 this reads "剩余 7 / 10". A null Current with items
            // present means the round finished.
            QueueCount.Text = queue.Items.Count == 0 ? "0 项" : queue.Current == null ? "本轮已结束" : "剩余 " + (queue.Items.Count - queue.Position) + " / " + queue.Items.Count + (queue.Armed ? "" : queue.PauseReason != null ? " · 已暂停" : " · 待开始");
            // A finished round shows a restart label ahead of the armed, paused and idle labels.
            QueueStartButton.Content = queue.Items.Count > 0 && queue.Current == null ? "重新开始" : queue.Armed ? "发送下一条" : queue.PauseReason != null ? "重新绑定目标" : "开始队列";
            QueueInfo.Text = queue.Current == null ? queue.Items.Count == 0 ? "选中多条内容，加入队列后按顺序粘贴。" : "本轮已结束（含跳过的条目）。重新开始不会立即发送。" : (queue.Armed ? "目标：" + QueueTargetLabel(Native.ProcessName(queue.Target), Native.WindowTitle(queue.Target, queue.TargetProcess)) + "\n下一条：" : "待开始 · ") + Truncate(queue.Current.Title, 38);
            // A pause reason replaces the info text whenever a current item remains.
            if (queue.Current != null && queue.PauseReason != null) QueueInfo.Text = "暂停提示：" + queue.PauseReason + "\n下一条：" + Truncate(queue.Current.Title, 38);
            QueueInfo.ToolTip = (queue.Armed ? QueueTargetLabel(Native.ProcessName(queue.Target), Native.WindowTitle(queue.Target, queue.TargetProcess)) + "\n" : "") + "队列保留加入时的内容快照；来源修改后请移除旧项并重新加入。";
            QueueStartButton.ToolTip = queue.Armed ? "发送当前条目；请在目标软件确认结果" : "先在目标输入框按 " + activeShowShortcut + " 唤出面板，再绑定；绑定不会立即发送";
            // In the queue filter the main list already shows the entries, so the side list and
            // its grip are hidden.
            QueueEntries.Visibility = QueueResizeGrip.Visibility = filter == "队列" ? Visibility.Collapsed : Visibility.Visible;
            UpdateQueueEntries();
            UpdateFilterChrome();
            UpdateStatusVisibility();
            AdjustDensity();
        }
        void AdjustDensity()
        {
            // Pack chrome, detail, note and controls can exceed a compact laptop height.
            QueueEntries.MaxHeight = Math.Max(72, ActualHeight - 370);
            bool compact = ActualHeight < 620;
            QueueInfo.Visibility = queue.Items.Count == 0 || queueCollapsed ? Visibility.Collapsed : Visibility.Visible;
            QueueHotkeyHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            QueueControls.Margin = new Thickness(0, compact ? 8 : 0, 0, 0);
        }
        /// <summary>
        /// Keeps the first n characters and appends an ellipsis, so the result can be n + 1 long; s
        /// must not be null.
        /// </summary>
        static string Truncate(string s, int n) { return s.Length <= n ? s : s.Substring(0, n) + "…"; }
    }
}
