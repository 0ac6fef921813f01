/*
 * Drives the preview pane's reading mode for one selected plain-text entry, and holds a scripted
 * workflow probe that exercises selection order, queueing, search, quick-key targets and panel
 * layout. ReadingTextEligible decides whether reading mode applies. UpdateReadingPresentation then
 * sets the title, metadata, tab state, a lazily created Markdown pane and the action buttons.
 * ClearReadingPreview drops that per-entry state when the entry changes or eligibility is lost.
 * ReadingView_Changed and SetReadingFeedback record a chosen tab or a message and re-render.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelvoFen {
  public partial class MainWindow : Window {
    /// <summary>
    /// Runs a fixed sequence against the live UI and writes the results next to previewPath when
    /// one is set. Each check appends a PASS or FAIL line instead of throwing, so later checks
    /// still run after a failure. The probe awaits ApplicationIdle or fixed delays so that
    /// filtering and viewport numbering settle before it asserts. The inserted entries, and in
    /// viewport mode twelve extra rows, stay in history afterwards.
    /// </summary>
    private async System.Threading.Tasks.Task RunWorkflowProbe() {
      var checks = new System.Collections.Generic.List<string>();
      Action<bool, string> check = (ok, name) => { checks.Add((ok ? "PASS " : "FAIL ") + name); };
      Clip a = new Clip { Text = "first item", Alias = "公司地址", Favorite = true, FavoriteSlot = 1, Source = "合成验收" };
      Clip b = new Clip { Text = "second item", Source = "合成验收" };
      history.Items.Insert(0, a); history.Items.Insert(1, b); Refresh();
      // b is selected before a, so click-order mode must yield b then a even though a sits above b
      // in the list.
      HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(b); HistoryList.SelectedItems.Add(a);
      preferences.QueueClickOrder = true; UpdateQuickHints();
      check(OrderedSelection().SequenceEqual(new[] { b, a }), "Click order preserves selection chronology");
      check(b.QueueOrderHint == "入队 1" && a.QueueOrderHint == "入队 2", "Visible badges equal queue order");
      Refresh(); check(OrderedSelection().SequenceEqual(new[] { b, a }), "Refresh preserves selected order");
      queue.Clear(); QueueAdd_Click(null, null);
      check(queue.Items.Select(x => x.Id).SequenceEqual(new[] { b.Id, a.Id }), "Queue receives displayed selected order");
      queue.Clear(); preferences.QueueClickOrder = false; UpdateQuickHints();
      check(OrderedSelection().SequenceEqual(HistoryList.Items.Cast<Clip>().Where(x => x == a || x == b)), "List order option follows visible list");
      HistoryList.SelectedItem = a;
      SearchBox.Text = "公司地址";
      // Awaiting an empty delegate at ApplicationIdle lets the work queued by the text change run
      // first.
      await Dispatcher.InvokeAsync(() => {}, DispatcherPriority.ApplicationIdle);
      check(HistoryList.Items.Count == 1 && selected == a, "Alias search returns original content");
      // With favorite false, slot 1 resolves against the filtered list, which now holds only a.
      check(QuickLookup.Targets(HistoryList.Items.Cast<Clip>(), history.Items, 1, false).Single() == a, "Numeric slot uses filtered result");
      SearchBox.Clear();
      // With favorite true, slot 1 must resolve to a through its FavoriteSlot even though the
      // passed list contains only b.
      check(QuickLookup.Targets(new[] { b }, history.Items, 1, true).Single() == a, "Favorite key independent of current filter");
      Clip png = history.Items.FirstOrDefault(x => x.Png != null);
      // This block runs only when some entry has image data. The three saves set the OCR text, try
      // to replace it with sensitive-looking text, then clear it, and each check depends on the
      // state left by the previous save.
      if (png != null) { var status = new TextBlock(); await SaveOcrSearch(png, "本地索引测试", status); check(SearchTools.Matches(png, "本地索引"), "Confirmed OCR search text participates in search"); await SaveOcrSearch(png, "password=syntheticSecret", status); check(png.OcrSearchText == "本地索引测试", "Sensitive OCR is not indexed"); await SaveOcrSearch(png, "", status); check(!SearchTools.Matches(png, "本地索引"), "Removing OCR index removes search match"); }
      preferences.FuzzyFallback = true; SearchBox.Text = "firs";
      await Dispatcher.InvokeAsync(() => {}, DispatcherPriority.ApplicationIdle);
      check(HistoryList.Items.Cast<Clip>().Contains(a), "Exact matching stays available with fuzzy enabled");
      // This text has no exact match, so a can appear only through fuzzy fallback, which must also
      // set approximateResults.
      SearchBox.Text = "firxt";
      await Dispatcher.InvokeAsync(() => {}, DispatcherPriority.ApplicationIdle);
      check(approximateResults && HistoryList.Items.Cast<Clip>().Contains(a), "Fuzzy fallback is visibly marked");
      SearchBox.Clear(); preferences.FuzzyFallback = false;
      preferences.ShowTools = false; ApplyQuickPanel();
      check(ToolRail.Visibility == Visibility.Collapsed && WindowPinButton.Visibility == Visibility.Visible, "Unified panel hides optional rail and retains window pin");
      string oldScene = scene; ScenePicker.SelectedItem = "程序员";
      check(DetailText.FontFamily.ToString().Contains("Consolas") && (string)HistoryList.Tag == "程序员", "Scene switch preserves code preview font and compact list");
      ScenePicker.SelectedItem = oldScene;
      Clip keptSelection = selected;
      preferences.ShowTools = true; ApplyQuickPanel();
      check(keptSelection == selected && ToolRail.Visibility == Visibility.Visible, "Full panel restores rail and preserves selection");
      // Restores the rail according to whether previewMode asks for quickview, then reselects b
      // before a for the steps that follow.
      preferences.ShowTools = !previewMode.Contains("quickview"); ApplyQuickPanel();
      HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(b); HistoryList.SelectedItems.Add(a);
      preferences.QueueClickOrder = true; UpdateQuickHints();
      if (previewMode.Contains("viewport")) {
        for (int row = 0; row < 12; row++) history.Items.Add(new Clip { Text = "viewport synthetic item " + row, Source = "合成滚动验收", Created = DateTime.UtcNow.AddDays(-1).AddMinutes(-row) });
        Refresh(); IgnoreBanner.Visibility = Visibility.Collapsed; HistoryList.UpdateLayout();
        // The 750 ms waits must outlast the debounce that commits viewportKeys. Checks made right
        // after a scroll expect no numeric target while it settles.
        var scroll = FindScroll(HistoryList); scroll.ScrollToTop(); HistoryList.UpdateLayout(); InvalidateViewportKeys(); await System.Threading.Tasks.Task.Delay(750);
        var initial = viewportKeys.ToArray();
        check(initial.Length > 0 && initial.Length <= 9, "Viewport contains at most nine visible targets");
        var orderBefore = OrderedSelection();
        scroll.ScrollToVerticalOffset(Math.Max(180, scroll.ScrollableHeight / 2)); HistoryList.UpdateLayout(); InvalidateViewportKeys();
        check(ViewportTargets(1, false).Length == 0, "Numeric selection disabled during scroll settle");
        check(ViewportTargets(1, true).Single() == a, "Favorite shortcut remains stable while scrolling");
        await System.Threading.Tasks.Task.Delay(750);
        check(viewportKeys.Length > 0 && !viewportKeys.SequenceEqual(initial), "Scrolled viewport receives new numbered targets");
        check(viewportKeys.SequenceEqual(VisibleQuickItems()), "Committed targets match visible rows");
        check(Enumerable.Range(1, viewportKeys.Length).All(n => ViewportTargets(n, false).Single() == viewportKeys[n - 1]), "All numeric targets share displayed snapshot");
        check(viewportKeys.Where(x => !HistoryList.SelectedItems.Contains(x)).All(x => x.QuickHint == QuickLookup.Group(preferences.ResultModifiers, "Ctrl") + "+" + (Array.IndexOf(viewportKeys, x) + 1)), "Displayed numeric hints match snapshot");
        check(OrderedSelection().SequenceEqual(orderBefore), "Scrolling preserves selected queue order");
        SearchBox.Text = "company-no-match-synthetic"; HistoryList.UpdateLayout(); await System.Threading.Tasks.Task.Delay(750);
        check(ViewportTargets(1, false).Length == 0, "Empty filtered viewport cannot use stale target");
        SearchBox.Clear(); HistoryList.UpdateLayout(); await System.Threading.Tasks.Task.Delay(750);
      }
      if (previewMode.Contains("viewport")) {
        // Filters to the first entry and opens the preview anchored. The later 400 ms wait checks
        // that re-rendering the expanded hint does not re-arm the scroll debounce.
        SearchBox.Text = "first item"; previewOpen = true; ChangePreviewAnchored(null); HistoryList.UpdateLayout(); await System.Threading.Tasks.Task.Delay(750);
        check(!viewportPending && ViewportTargets(1, false).SingleOrDefault() == a, "Expanded search result settles with numeric target");
        await System.Threading.Tasks.Task.Delay(400);
        check(!viewportPending && a.QuickHint == QuickLookup.Group(preferences.ResultModifiers, "Ctrl") + "+1", "Expanded hint does not restart scrolling debounce");
        ClosePreview_Click(null, null); SearchBox.Clear(); HistoryList.UpdateLayout(); await System.Threading.Tasks.Task.Delay(750);
      }
      // Shows the banner again, since the viewport steps collapsed it.
      ignoreOnce.Arm(100); IgnoreBanner.Visibility = Visibility.Visible;
      // Path.ChangeExtension turns, for example, out/preview.png into out/preview.txt.
      if (!string.IsNullOrWhiteSpace(previewPath)) File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks);
    }

    /// <summary>
    /// An editor moved into its own window does not count as inline, so the pane stays in reading
    /// layout.
    /// </summary>
    private bool InlineTextEditing => CurrentTextEditor?.Editing == true && CurrentTextEditor.DetachedWindow == null;

    /// <summary>
    /// The editor the preview pane shows: a docked new snippet or output draft first, since showing
    /// either clears activeFavoriteContent, otherwise the selected favorite's surface.
    /// </summary>
    private TextEditorSurface CurrentTextEditor => InlineNewSnippetContent ?? InlineOutputContent ?? activeFavoriteContent;

    /// <summary>
    /// Needs exactly one selected text entry in an open preview that is pinned or large, with no
    /// image or file payload and text that SceneTools does not read as a color. Otherwise scene
    /// tools keep the pane.
    /// </summary>
    private bool ReadingTextEligible => ready && !locked && !exiting && previewOpen && (previewPinned || largePreview)
      && HistoryList.SelectedItems.Count == 1 && selected != null && selected.Png == null && selected.Files == null
      && !SceneTools.TryColor(selected.Text, out _);

    /// <summary>
    /// A non-blank alias wins. Otherwise the first non-blank line is used: "\n  Hello\tworld
    /// \r\nmore" becomes "Hello world". The 120-character cap applies before tabs become spaces and
    /// control characters are dropped, so a title can come out shorter. An empty result falls back
    /// to the default label.
    /// </summary>
    private static string ReadingTitle(Clip item) {
      if (!string.IsNullOrWhiteSpace(item.Alias)) return item.Alias.Trim();
      string text = item.Text ?? "";
      int firstLine = 0;
      while (firstLine < text.Length && char.IsWhiteSpace(text[firstLine])) firstLine++;
      int end = firstLine;
      while (end < text.Length && text[end] != '\r' && text[end] != '\n') end++;
      while (end > firstLine && char.IsWhiteSpace(text[end - 1])) end--;
      string raw = text.Substring(firstLine, Math.Min(120, end - firstLine));
      string title = new string(raw.Select(c => c == '\t' ? ' ' : c).Where(c => !char.IsControl(c)).ToArray());
      return title.Length == 0 ? "内容预览" : title;
    }

    /// <summary>
    /// Counts text elements rather than UTF-16 units, so a surrogate-pair emoji or a letter with a
    /// combining mark counts once. Null counts as 0.
    /// </summary>
    private static int ReadingCharacterCount(string text) {
      int count = 0;
      var enumerator = StringInfo.GetTextElementEnumerator(text ?? "");
      while (enumerator.MoveNext()) count++;
      return count;
    }

    // The Markdown pane, the entry it belongs to, the entry whose Markdown tab is chosen, and the
    // feedback line that replaces the key hint until the entry changes.
    private MarkdownPreviewPane readingMarkdownPreview;
    private string readingItemKey, readingMarkdownKey, readingFeedback;
    /// <summary>
    /// updatingReadingTabs mutes ReadingView_Changed while the code itself sets the tabs'
    /// IsChecked.
    /// </summary>
    private bool readingFeedbackError, updatingReadingTabs;

    /// <summary>
    /// Disposes and detaches the Markdown pane so the next eligible render builds a new one.
    /// Clearing feedback makes the hint fall back to the key text.
    /// </summary>
    private void ClearReadingPreview() {
      ClearPreviewTextSelection();
      readingMarkdownPreview?.Dispose();
      readingMarkdownPreview = null;
      readingItemKey = readingMarkdownKey = readingFeedback = null;
      readingFeedbackError = false;
      if (ReadingMarkdownHost != null) {
        ReadingMarkdownHost.Child = null;
        ReadingMarkdownHost.Visibility = Visibility.Collapsed;
      }
    }

    private void ReadingView_Changed(object sender, RoutedEventArgs e) {
      if (updatingReadingTabs || !ReadingTextEligible || InlineTextEditing) return;
      ClearPreviewTextSelection();
      // Storing the entry's ViewKey instead of a flag ties the Markdown choice to that entry.
      // Selecting another entry turns the choice off with no explicit reset.
      readingMarkdownKey = sender == ReadingMarkdownButton ? selected.ViewKey : null;
      UpdateSceneDetail();
    }

    /// <summary>
    /// The message persists until the entry changes, because only ClearReadingPreview resets it.
    /// </summary>
    private void SetReadingFeedback(string message, bool error = false) {
      readingFeedback = message;
      readingFeedbackError = error;
      UpdateReadingPresentation();
    }

    private void UpdateReadingPresentation() {
      if (ReadingViewTabs == null) return;
      bool eligible = ReadingTextEligible && !InlineTextEditing;
      DetailKind.Visibility = LocatePreviewButton.Visibility = InlineTextEditing ? Visibility.Collapsed : Visibility.Visible;
      PreviewHeader.Padding = InlineTextEditing ? new Thickness(12, 4, 8, 4) : new Thickness(12, 6, 8, 7);
      // The tabs show for text that is not a snippet, or for snippets whose language is Markdown.
      // Other code snippets get only the original view.
      ReadingViewTabs.Visibility = eligible && (!selected.IsCodeSnippet || SnippetCatalog.Language(selected.SnippetLanguage) == "Markdown")
        ? Visibility.Visible : Visibility.Collapsed;
      FavoriteContentStatusLine.Visibility = InlineTextEditing ? Visibility.Visible : Visibility.Collapsed;
      ReadingHint.Visibility = eligible ? Visibility.Visible : Visibility.Collapsed;
      SceneToolsPanel.Visibility = eligible || InlineTextEditing ? Visibility.Collapsed : Visibility.Visible;
      // On an entry change the state is cleared and the new key recorded. Losing eligibility
      // clears it without recording, so a later return to the same entry starts fresh.
      if (!ReadingTextEligible || readingItemKey != selected.ViewKey) {
        ClearReadingPreview();
        if (ReadingTextEligible) readingItemKey = selected.ViewKey;
      }
      if (!eligible) {
        ClearPreviewTextSelection(); DetailKind.ToolTip = null;
        ReadingMarkdownHost.Visibility = Visibility.Collapsed;
        readingMarkdownPreview?.SetActive(false);
        return;
      }
      Clip item = selected;
      bool showMarkdown = readingMarkdownKey == item.ViewKey && ReadingViewTabs.Visibility == Visibility.Visible;
      // The guard stops ReadingView_Changed from treating these assignments as user clicks.
      updatingReadingTabs = true;
      try {
        ReadingOriginalButton.IsChecked = !showMarkdown; ReadingMarkdownButton.IsChecked = showMarkdown;
      } finally { updatingReadingTabs = false; }
      DetailKind.Text = ReadingTitle(item);
      DetailKind.ToolTip = DetailKind.Text;
      // The position is one-based within the displayed list: an item at index 2 shows as 3, and an
      // item the filter hides gives IndexOf -1, which shows as 0. Time is local HH:mm, and the
      // count uses N0 grouping from the current culture.
      DetailMetadata.Text = "第 " + (HistoryList.Items.IndexOf(item) + 1)
        + " 项 · " + item.Source
        + " · " + item.Created.ToLocalTime().ToString("HH:mm")
        + " · " + ReadingCharacterCount(item.Text).ToString("N0") + " 字符";
      // Records whether Markdown was already on screen before this render. In that case an
      // existing pane is not reactivated on every refresh, while a newly created pane is always
      // activated.
      bool lazyActivate = ReadingMarkdownHost.Visibility == Visibility.Visible;
      FavoriteReadingBody.Visibility = showMarkdown ? Visibility.Collapsed : Visibility.Visible;
      ReadingMarkdownHost.Visibility = showMarkdown ? Visibility.Visible : Visibility.Collapsed;
      if (showMarkdown) {
        if (readingMarkdownPreview == null) {
          readingMarkdownPreview = new MarkdownPreviewPane {
            FontWeight = FontWeights.Normal,
            Padding = new Thickness(16, 12, 16, 12),
            OpenLink = OpenMarkdownLink
          };
          ReadingMarkdownHost.Child = readingMarkdownPreview;
          readingMarkdownPreview.UpdateSource(item.Text);
          readingMarkdownPreview.SetActive(true);
        } else {
          // Re-parses only when the entry's text differs from what the pane already holds.
          if (readingMarkdownPreview.SourceText != item.Text) readingMarkdownPreview.UpdateSource(item.Text);
          if (!lazyActivate) readingMarkdownPreview.SetActive(true);
        }
      } else readingMarkdownPreview?.SetActive(false);
      FavoriteContentTools.Visibility = Visibility.Visible;
      FavoriteContentEdit.Visibility = FavoriteContentCopy.Visibility = FavoriteContentPin.Visibility = Visibility.Visible;
      // The queue button is hidden while the list filter is itself the queue view.
      FavoriteContentQueue.Visibility = filter == "队列" ? Visibility.Collapsed : Visibility.Visible;
      NameControl(FavoriteContentEdit, CurrentTextEditor?.DetachedWindow != null ? "返回编辑窗口" : "编辑内容");
      FavoriteContentCopy.IsEnabled = !sending;
      FavoriteContentQueue.IsEnabled = !sending && !groupWritePending;
      FavoriteContentPin.IsEnabled = !locked && !exiting;
      FavoriteContentPaste.IsEnabled = !sending;
      // DefaultPlain only picks the tooltip wording. The label stays the same.
      FavoriteContentCopy.ToolTip = DefaultPlain(item, true) ? "复制原记录纯文本 · Ctrl+Shift+C" : "复制原记录 · 保留原有格式 · Ctrl+Shift+C";
      NameControl(FavoriteContentCopy, "复制原记录");
      FavoriteContentQueue.ToolTip = "将原记录加入队列 · Ctrl+Q";
      FavoriteContentPin.ToolTip = "固定为文字便签 · 使用原记录";
      FavoriteContentPin.Content = FindResource("ReadingNoteGlyph");
      NameControl(FavoriteContentPin, "固定原记录便签");
      string hint = "Enter 粘贴 · Ctrl+Enter 纯文本" + (item.CanOpenContent ? " · Ctrl+O 打开" : "");
      // Feedback replaces the key hint, and the tooltip mirrors the full text. A resource
      // reference is used for the color so that theme changes still apply.
      ReadingHint.Text = readingFeedback ?? hint; ReadingHint.ToolTip = ReadingHint.Text;
      ReadingHint.SetResourceReference(TextBlock.ForegroundProperty, readingFeedbackError ? "DangerText" : "ListSecondary");
      FavoriteContentPaste.ToolTip = "粘贴原记录 · " + hint;
      NameControl(FavoriteContentPaste, "粘贴原记录");
      // Runs last, so the selection buttons see the visibility set above.
      UpdatePreviewSelectionButtons();
    }
  }
}
