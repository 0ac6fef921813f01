/*
 * Controls the three preview modes and tracks text selected inside the reading body. The modes are
 * an inline preview inside the selected history row, a pinned side-by-side preview beside the
 * list, and a large preview laid over the whole window. Click handlers set the previewOpen,
 * previewPinned and largePreview flags, and ApplyPreviewLayout then reparents, places and sizes
 * DetailPanel and the grid columns from them. Most handlers go through ChangePreviewAnchored so
 * the selected row keeps its vertical position while the layout changes. Pinned window widths are
 * remembered separately for the "收藏" filter and for other filters. A reading selection is stored
 * with the entry's view key and text, so it yields paste output only while that entry is
 * unchanged, and RunPreviewSelectionChecks exercises that flow and writes PASS/FAIL lines beside
 * previewPath.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace BelvoFen {
    public partial class MainWindow : Window {
        /// <summary>
        /// Saves the splitter position after a drag. In the pinned "收藏" layout it stores a clamped
        /// pixel width and reapplies the layout at once. In other pinned layouts it stores the
        /// list's share of both columns, which ApplyPreviewLayout turns into star widths. For
        /// example, a 400 px list beside a 600 px preview gives 0.4. The total &gt; 0 test avoids
        /// dividing by zero before the columns have been measured.
        /// </summary>
        private void PreviewSplitter_Completed(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            double total = ListColumn.ActualWidth + PreviewColumn.ActualWidth;
            if (IsFavoritePreviewPinned && total > 0) {
                preferences.FavoriteListWidth = ClampFavoriteListWidth(ListColumn.ActualWidth, total);
                ApplyPreviewLayout();
            } else if (previewPinned && total > 0) previewListShare = ListColumn.ActualWidth / total;
        }
        /// <summary>
        /// Moving a focused GridSplitter with the arrow keys raises no DragCompleted, so the same
        /// save runs here; the null event args are never read by that handler.
        /// </summary>
        private void PreviewSplitter_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Left || e.Key == Key.Right) PreviewSplitter_Completed(sender, null);
        }
        /// <summary>
        /// HistoryRow can yield null when the row has no generated container, hence the
        /// null-conditional focus.
        /// </summary>
        private void LocatePreview_Click(object sender, RoutedEventArgs e) {
            if (selected == null) return;
            ScrollHistoryIntoView(selected);
            HistoryRow(selected)?.Focus();
        }
        /// <summary>
        /// Acts as a toggle, closing an open preview. Opening without pinning leaves previewPinned
        /// as it is, so an unpinned window gets the inline row preview.
        /// </summary>
        internal void Preview_Click(object sender, RoutedEventArgs e) {
            if (selected == null) return;
            if (previewOpen) { ClosePreview_Click(sender, e); return; }
            largePreview = false; previewOpen = true; ChangePreviewAnchored();
        }
        /// <summary>
        /// The selection is cleared first so a stale reading selection cannot be pasted once the
        /// preview is gone. The state change runs inside the callback so the row's position is
        /// measured before the window shrinks back to its compact size.
        /// </summary>
        internal void ClosePreview_Click(object sender, RoutedEventArgs e) {
            ClearPreviewTextSelection();
            ChangePreviewAnchored(() => {
                if (previewPinned) RestoreCompactPreviewWindow();
                previewOpen = false; largePreview = false;
            });
        }
        /// <summary>
        /// The side-by-side layout counts as active only when the preview is open, pinned and not
        /// enlarged.
        /// </summary>
        private bool DualPreviewActive => previewOpen && previewPinned && !largePreview;
        /// <summary>
        /// Returns early when the header button does not exist yet. The button stays enabled while
        /// the dual layout is active even without a selection, so the layout can still be closed.
        /// </summary>
        private void UpdateDualPreviewEntry() {
            if (HeaderDualPreviewButton == null) return;
            var label = DualPreviewActive ? "关闭双栏" : "打开双栏";
            HeaderDualPreviewButton.IsEnabled = ready && !locked && !exiting && (selected != null || DualPreviewActive);
            HeaderDualPreviewButton.ToolTip = HeaderDualPreviewButton.IsEnabled ? label : "选择条目后打开双栏";
            AutomationProperties.SetName(HeaderDualPreviewButton, label);
            AutomationProperties.SetItemStatus(HeaderDualPreviewButton, DualPreviewActive ? "active" : "");
        }
        /// <summary>
        /// When the window is still pinned but the preview is closed or enlarged, this only reopens
        /// the side-by-side layout and leaves the window width alone. Otherwise PinPreview_Click
        /// toggles pinning.
        /// </summary>
        private void DualPreview_Click(object sender, RoutedEventArgs e) {
            if (!ready || locked || exiting || !DualPreviewActive && selected == null) return;
            if (previewPinned && !DualPreviewActive) {
                previewOpen = true; largePreview = false; ChangePreviewAnchored();
            } else PinPreview_Click(sender, e);
        }
        /// <summary>
        /// Pinning saves the compact width and preview bounds for RestoreCompactPreviewWindow, then
        /// widens the window. Under "收藏" it uses the stored favorite width (1000 when unset, at
        /// least 700), and otherwise at least 920 px. Unpinning restores the compact window. Both
        /// branches end with the preview open, so unpinning falls back to the inline preview rather
        /// than closing it.
        /// </summary>
        internal void PinPreview_Click(object sender, RoutedEventArgs e) {
            ChangePreviewAnchored(() => {
                if (!previewPinned) {
                    compactWidth = Width;
                    compactPreviewBounds = PreviewWindowBounds();
                    previewPinned = true; largePreview = false;
                    // Seeds SyncFavoritePreviewWidth so the layout pass that follows does not
                    // treat this as a filter switch and resize a second time.
                    lastPinnedFavorite = filter == "收藏";
                    ResizePreviewWindow(filter == "收藏" ? NormalizeFavoritePreviewWidth(preferences.FavoritePreviewWidth ?? 1000) : Math.Max(920, Width));
                    if (filter != "收藏") normalPreviewWidth = Width;
                } else RestoreCompactPreviewWindow();
                previewOpen = true; largePreview = false;
            });
        }
        /// <summary>
        /// A NaN or infinite request becomes 310 px. The upper bound keeps 340 px for the preview
        /// column's minimum but never drops below 300. With 900 px of content, the upper bound is
        /// 560, so a request of 700 gives 560 and a request of 200 gives 300. With 500 px of
        /// content, both bounds are 300.
        /// </summary>
        internal static double ClampFavoriteListWidth(double requested, double contentWidth) {
            if (double.IsNaN(requested) || double.IsInfinity(requested)) requested = 310;
            return Math.Max(300, Math.Min(Math.Max(300, contentWidth - 340), requested));
        }
        /// <summary>
        /// A NaN or infinite request gives 1000; any other value is raised to at least 700, so 650
        /// becomes 700.
        /// </summary>
        internal static double NormalizeFavoritePreviewWidth(double requested) =>
            double.IsNaN(requested) || double.IsInfinity(requested) ? 1000 : Math.Max(700, requested);
        // Whether the last pinned layout was the favorites view; null outside pinned mode.
        private bool? lastPinnedFavorite;
        /// <summary>
        /// Runs on every layout pass and does nothing while previewWidthChanging is set. Outside
        /// pinned side-by-side mode it forgets the last view. When the filter crosses between "收藏"
        /// and other filters, the window is resized to the width remembered for the new side. For
        /// example, leaving "收藏" for "全部" restores normalPreviewWidth. The current Width is then
        /// stored for the current side.
        /// </summary>
        private void SyncFavoritePreviewWidth() {
            if (previewWidthChanging) return;
            if (!previewPinned || largePreview) { lastPinnedFavorite = null; return; }
            bool favorite = filter == "收藏";
            if (lastPinnedFavorite is bool oldFavorite && oldFavorite != favorite) {
                lastPinnedFavorite = favorite;
                ResizePreviewWindow(favorite ? NormalizeFavoritePreviewWidth(preferences.FavoritePreviewWidth ?? 1000) : normalPreviewWidth);
            }
            lastPinnedFavorite = favorite;
            if (favorite) preferences.FavoritePreviewWidth = Width;
            else normalPreviewWidth = Width;
        }
        // The clip whose row holds the inline preview, and the scene, wrap setting and text it was
        // built for.
        private Clip expandedClip;
        private string inlineScene, inlineText;
        private bool inlineWrap;
        /// <summary>
        /// Every preview change ends here. The image and detail visibility are updated first, then
        /// the inline element is reused or rebuilt, DetailPanel is reparented and placed, and
        /// finally the column widths, buttons and automation state are set.
        /// </summary>
        internal void ApplyPreviewLayout() {
            SyncFavoritePreviewWidth();
            UpdateDetailImage();
            DetailPanel.Visibility = previewOpen && (previewPinned || largePreview) ? Visibility.Visible : Visibility.Collapsed;
            // The inline preview is used only when the preview is open, neither pinned nor
            // enlarged, and an entry is selected.
            bool inline = previewOpen && !previewPinned && !largePreview && selected != null;
            // The existing inline element is kept only if it was built for this same clip, scene,
            // wrap setting and text; any difference forces a rebuild.
            bool reuse = inline && ReferenceEquals(expandedClip, selected) && selected.InlinePreview != null && inlineScene == scene
                && inlineWrap == wrapCode && inlineText == selected.Text;
            // Detaches the old inline element from its clip before any new one is built, and hands
            // it to ReleaseTablePreview.
            if (!reuse && expandedClip != null) {
                var oldInline = expandedClip.InlinePreview as FrameworkElement;
                expandedClip.InlinePreview = null; expandedClip = null; ReleaseTablePreview(oldInline);
            }
            // The large preview lives in RootLayout so it covers the whole window; every other
            // mode uses ContentGrid. The panel is removed from its old parent first because a WPF
            // element can have only one logical parent.
            Grid detailHost = largePreview && previewOpen ? RootLayout : ContentGrid;
            if (!ReferenceEquals(DetailPanel.Parent, detailHost)) {
                (DetailPanel.Parent as Panel)?.Children.Remove(DetailPanel);
                detailHost.Children.Add(DetailPanel);
            }
            if (inline && !reuse) {
                expandedClip = selected; inlineScene = scene; inlineWrap = wrapCode; inlineText = selected.Text;
                expandedClip.InlinePreview = BuildInlineContent(selected);
            }
            // NaN returns the height to automatic sizing.
            DetailPanel.Height = double.NaN;
            // In large mode the panel sits in RootLayout row 1 and spans three rows; in every
            // other mode it sits in row 0 with a span of one.
            Grid.SetRow(DetailPanel, inline || detailHost != RootLayout ? 0 : 1);
            Grid.SetRowSpan(DetailPanel, !inline && detailHost == RootLayout ? 3 : 1);
            DetailPanel.Margin = inline ? new Thickness(0, 10, 0, 0)
                : (detailHost == RootLayout ? new Thickness(24, 8, 24, 12) : new Thickness(0));
            // Hidden, unlike Collapsed, keeps the list's layout space while the large preview
            // covers it.
            ListSurface.Visibility = largePreview && previewOpen ? Visibility.Hidden : Visibility.Visible;
            UpdatePreviewMinimum();
            // These minimums match the 300 and 340 bounds used by ClampFavoriteListWidth.
            ListColumn.MinWidth = previewPinned ? 300 : 0;
            PreviewColumn.MinWidth = previewPinned ? 340 : 0;
            // Pinned "收藏" gives the list a fixed pixel width and the preview the rest. Other
            // pinned views split by share, so 0.4 gives 0.4* and 0.6*. Unpinned views give the
            // list 1* and the preview column zero width.
            ListColumn.Width = IsFavoritePreviewPinned ? new GridLength(FavoriteListWidth, GridUnitType.Pixel) : new GridLength(previewPinned ? previewListShare : 1, GridUnitType.Star);
            PreviewGap.Width = new GridLength(previewPinned ? 8 : 0);
            PreviewColumn.Width = IsFavoritePreviewPinned ? new GridLength(1, GridUnitType.Star)
                : (previewPinned ? new GridLength(1 - previewListShare, GridUnitType.Star) : new GridLength(0));
            PreviewSplitter.Visibility = previewPinned ? Visibility.Visible : Visibility.Collapsed;
            // The list reports the "preview" status only when exactly one row is selected and the
            // preview is shown in the side or large panel.
            AutomationProperties.SetItemStatus(HistoryList, HistoryList.SelectedItems.Count == 1 && previewOpen && (previewPinned || largePreview) ? "preview" : "");
            Grid.SetColumn(DetailPanel, previewPinned ? 2 : 0);
            Grid.SetColumnSpan(DetailPanel, 1);
            UpdateDualPreviewEntry();
            ClosePreviewButton.Visibility = previewOpen && largePreview ? Visibility.Visible : Visibility.Collapsed;
            LargePreviewButton.IsEnabled = !largePreview;
            BrandIcon.Visibility = VersionLabel.Visibility = Width < 780 ? Visibility.Collapsed : Visibility.Visible;
            UpdateSceneDetail();
        }
        /// <summary>
        /// Content is chosen in priority order. An image comes first. In the "程序员" scene, plain
        /// text that is neither a color nor a table gets the code view. Non-file entries that parse
        /// as a table get the table preview. Anything else becomes read-only text, with a color
        /// swatch when the text parses as a color. File lists are shown as one path per line.
        /// </summary>
        internal FrameworkElement BuildInlineContent(Clip item) {
            if (item.Png != null) {
                var image = new System.Windows.Controls.Image { Source = ClipboardCodec.Image(item.Png), Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch };
                return new Border { Background = ImageMat.Background, Child = image, HorizontalAlignment = HorizontalAlignment.Stretch };
            }
            if (scene == "程序员" && DeveloperTools.IsText(item) && !item.HasColor && !TableTools.IsTable(item.Text))
                return new CodePreviewView(item.Text, wrapCode, () => CodeWrap_Click(null, null), true, item.SnippetLanguage);
            var panel = new StackPanel();
            string body = item.Files == null ? item.Text : string.Join(Environment.NewLine, item.Files);
            var tableContent = item.Files == null ? BuildTablePreview(body) : null;
            if (tableContent != null) return tableContent;
            // When KeepTextColumns is true, wrapping is turned off and a horizontal scrollbar is
            // used instead, so aligned columns stay intact.
            bool keep = SceneTools.KeepTextColumns(scene, body, wrapCode);
            if (SceneTools.TryColor(item.Text, out var color))
                panel.Children.Add(new Border { Height = 56, Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 10) });
            // A monospace font is used in the "程序员" scene or when the body contains tabs.
            panel.Children.Add(new TextBox { Text = body, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0), FontSize = 14, FontFamily = new System.Windows.Media.FontFamily(scene == "程序员" || (body ?? "").Contains("\t") ? "Cascadia Mono, Consolas, Microsoft YaHei UI" : "Microsoft YaHei UI, Segoe UI"), TextWrapping = keep ? TextWrapping.NoWrap : TextWrapping.Wrap, HorizontalScrollBarVisibility = keep ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
            return panel;
        }
        /// <summary>
        /// Leaves pinned mode first so the large preview starts from the compact window. No
        /// anchoring is needed here because the list is hidden.
        /// </summary>
        internal void LargePreview_Click(object sender, RoutedEventArgs e) {
            if (selected == null) return;
            if (previewPinned) RestoreCompactPreviewWindow();
            largePreview = true; previewOpen = true;
            ApplyPreviewLayout(); DetailPanel.Focus();
        }
        /// <summary>
        /// wasExpanded is read before the selection changes. Clicking the already expanded row
        /// collapses it; any other row unpins the window and opens the inline preview.
        /// </summary>
        private void InlineRow_Click(object sender, RoutedEventArgs e) {
            var item = (Clip)((Button)sender).DataContext;
            bool wasExpanded = ReferenceEquals(expandedClip, item) && previewOpen;
            HistoryList.SelectedItem = item;
            if (wasExpanded) { ClosePreview_Click(sender, e); return; }
            ChangePreviewAnchored(() => {
                if (previewPinned) RestoreCompactPreviewWindow();
                previewOpen = true; largePreview = false;
            });
        }
        /// <summary>
        /// Records the selected row's Y relative to the list, applies the change and layout, then
        /// scrolls by the row's shift so it stays where it was. For example, offset 200, old Y 120
        /// and new Y 180 give 260. With a callback, which may resize the window, a second
        /// correction runs at Loaded priority. It is skipped if the selection or ItemsSource has
        /// changed in the meantime.
        /// </summary>
        private void ChangePreviewAnchored(Action beforeLayout = null) {
            var scroll = FindScroll(HistoryList);
            var before = HistoryRow(selected);
            // With no realized row, the old position counts as 0.
            double oldTop = before == null ? 0 : before.TranslatePoint(new Point(), HistoryList).Y;
            beforeLayout?.Invoke();
            ApplyPreviewLayout();
            HistoryList.UpdateLayout();
            var after = HistoryRow(selected);
            if (scroll != null && after != null)
                scroll.ScrollToVerticalOffset(beforeLayout == null ? AnchorOffset(scroll.VerticalOffset, oldTop, after.TranslatePoint(new Point(), HistoryList).Y)
                    : Math.Max(0, scroll.VerticalOffset + after.TranslatePoint(new Point(), HistoryList).Y - oldTop));
            if (beforeLayout != null && scroll != null && after != null) {
                var anchor = selected; var items = HistoryList.ItemsSource;
                Dispatcher.BeginInvoke(new Action(() => {
                    if (!ReferenceEquals(selected, anchor) || !ReferenceEquals(items, HistoryList.ItemsSource)) return;
                    HistoryList.UpdateLayout();
                    var row = HistoryRow(anchor);
                    if (row != null) scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + row.TranslatePoint(new Point(), HistoryList).Y - oldTop));
                }), DispatcherPriority.Loaded);
            }
        }
        /// <summary>
        /// The result never goes below 0. Offset 100, old top -30 and new top 50 give 100 + 50 - 0
        /// = 150.
        /// </summary>
        internal static double AnchorOffset(double offset, double oldTop, double newTop) =>
            Math.Max(0, offset + newTop - Math.Max(0, oldTop));
        /// <summary>
        /// Scales uniformly to fit, enlarging as well as shrinking, and returns an empty size for
        /// any non-positive input. For example, 800×600 in 400×400 uses a ratio of 0.5 and gives
        /// 400×300, while 100×50 in 400×400 uses a ratio of 4 and gives 400×200.
        /// </summary>
        internal static Size FitPreview(double width, double height, double availableWidth, double availableHeight) {
            if (width <= 0 || height <= 0 || availableWidth <= 0 || availableHeight <= 0) return new Size();
            double ratio = Math.Min(availableWidth / width, availableHeight / height);
            return new Size(width * ratio, height * ratio);
        }
        // The reading body holding the selection, and the entry key and text it was taken from.
        private TextBoxBase previewSelectionControl;
        private string previewSelectionText, previewSelectionKey, previewSelectionOriginal;
        /// <summary>
        /// Set while a selection is being collapsed, so the SelectionChanged event that this raises
        /// is ignored.
        /// </summary>
        private bool clearingPreviewSelection;
        /// <summary>
        /// handledEventsToo is true so selection changes from inner text boxes still arrive after
        /// they are marked handled. Focusing the search box drops the reading selection.
        /// </summary>
        private void InitializePreviewSelection() {
            DetailPanel.AddHandler(TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(PreviewSelectionChanged), true);
            SearchBox.GotKeyboardFocus += (s, e) => ClearPreviewTextSelection();
        }
        /// <summary>
        /// A control counts only while it is visible, reading text is eligible and no inline edit
        /// is active. DetailText counts only when it shows the selected entry's current text. The
        /// rendered markdown view always counts, and the code view's bodies count only while their
        /// host is visible.
        /// </summary>
        private bool IsPreviewSelectionBody(TextBoxBase control) {
            if (control == null || !control.IsVisible || !ReadingTextEligible || InlineTextEditing) return false;
            if (ReferenceEquals(control, DetailText)) return displayedReadingText == selected.Text;
            if (ReferenceEquals(control, readingMarkdownPreview)) return true;
            return CodeDetailHost.IsVisible && CodeDetailHost.Child is CodePreviewView code
                && (ReferenceEquals(control, code.Body) || ReferenceEquals(control, code.LargeBody));
        }
        private void PreviewSelectionChanged(object sender, RoutedEventArgs e) {
            // The event's OriginalSource is the text box inside DetailPanel that raised it.
            if (clearingPreviewSelection || !(e.OriginalSource is TextBoxBase control) || !IsPreviewSelectionBody(control)) return;
            string selectedText = control is System.Windows.Controls.TextBox plain ? plain.SelectedText : (control as RichTextBox)?.Selection.Text;
            // An empty or whitespace selection clears tracking only if it comes from the tracked
            // control, so deselecting elsewhere does not wipe the stored selection.
            if (string.IsNullOrWhiteSpace(selectedText)) {
                if (ReferenceEquals(previewSelectionControl, control)) ClearPreviewTextSelection();
                return;
            }
            // The view key and original text are a snapshot that HasPreviewTextSelection later
            // compares against.
            previewSelectionControl = control; previewSelectionKey = selected.ViewKey;
            previewSelectionOriginal = selected.Text; previewSelectionText = selectedText;
            UpdatePreviewSelectionButtons();
        }
        /// <summary>
        /// This is evaluated on every read. Editing the entry's text, switching entries or hiding
        /// the body invalidates the selection with no event needed.
        /// </summary>
        private bool HasPreviewTextSelection => previewSelectionText != null && IsPreviewSelectionBody(previewSelectionControl)
            && selected.ViewKey == previewSelectionKey && selected.Text == previewSelectionOriginal;
        private void ClearPreviewTextSelection() {
            if (clearingPreviewSelection) return;
            // The fields are cleared and the flag is set before the selection collapses, and the
            // finally block resets the flag even if a Select call throws.
            var control = previewSelectionControl; previewSelectionControl = null;
            previewSelectionText = previewSelectionKey = previewSelectionOriginal = null;
            clearingPreviewSelection = true;
            try {
                // Collapses the selection to a caret at its start.
                if (control is System.Windows.Controls.TextBox plain) plain.Select(plain.SelectionStart, 0);
                else if (control is RichTextBox rich) rich.Selection.Select(rich.Selection.Start, rich.Selection.Start);
            } finally { clearingPreviewSelection = false; }
            UpdatePreviewSelectionButtons();
        }
        /// <summary>
        /// Returns early when either button does not exist yet. Without a selection, the default
        /// button's label comes from DefaultPlain and whether the entry holds files. Plain plus
        /// files means path text, plain alone means plain text, files alone means file references,
        /// and anything else means an ordinary paste.
        /// </summary>
        private void UpdatePreviewSelectionButtons() {
            if (FavoriteContentPaste == null || DefaultPasteButton == null) return;
            bool selection = HasPreviewTextSelection;
            FavoriteContentPaste.Content = selection ? "粘贴选中文字" : "粘贴";
            if (selection) {
                DefaultPasteButton.ToolTip = FavoriteContentPaste.ToolTip = "粘贴选中文字 · 纯文本 · Enter / Ctrl+Enter";
                NameControl(FavoriteContentPaste, "粘贴选中文字");
                NameControl(DefaultPasteButton, "粘贴选中文字");
            } else {
                bool plain = DefaultPlain(selected, false);
                string action = plain ? selected?.Files != null ? "粘贴路径文字" : "纯文本粘贴" : selected?.Files != null ? "粘贴文件引用" : "粘贴";
                DefaultPasteButton.ToolTip = action + " · Enter"; NameControl(DefaultPasteButton, action);
                if (ReadingTextEligible && !InlineTextEditing) { FavoriteContentPaste.ToolTip = "粘贴原记录 · Enter · Ctrl+Enter 纯文本"; NameControl(FavoriteContentPaste, "粘贴原记录"); }
            }
        }
        /// <summary>
        /// Produces a clip carrying only the selected text through Clip.TextOutput, or null when no
        /// valid selection exists.
        /// </summary>
        private Clip PreviewSelectionOutput() => HasPreviewTextSelection ? BelvoFen.Clip.TextOutput(new[] { selected }, previewSelectionText) : null;
        /// <summary>
        /// The rendered markdown view wins, then the code view's Body (or LargeBody when Body is
        /// null), then DetailText.
        /// </summary>
        private System.Windows.Controls.Primitives.TextBoxBase CurrentPreviewBody() {
            if (ReadingMarkdownHost.IsVisible) return readingMarkdownPreview;
            if (CodeDetailHost.IsVisible && CodeDetailHost.Child is CodePreviewView code)
                return (System.Windows.Controls.Primitives.TextBoxBase)code.Body ?? code.LargeBody;
            return DetailText;
        }
        /// <summary>
        /// For a TextBox, selects the first ordinal match. For a RichTextBox, it walks insertion
        /// positions and takes each start whose remaining text begins with the phrase. From there
        /// it extends the end one position at a time until the range equals the phrase, giving up
        /// once the range runs more than two characters past it. A missing phrase throws in both
        /// cases.
        /// </summary>
        private static void SelectPreviewPhrase(System.Windows.Controls.Primitives.TextBoxBase body, string phrase) {
            if (body is System.Windows.Controls.TextBox plain) {
                int start = plain.Text.IndexOf(phrase, StringComparison.Ordinal);
                if (start < 0) throw new InvalidOperationException("Selection phrase missing");
                plain.Select(start, phrase.Length);
                return;
            }
            var rich = (RichTextBox)body;
            for (var start = rich.Document.ContentStart; start != null && start.CompareTo(rich.Document.ContentEnd) < 0; start = start.GetNextInsertionPosition(LogicalDirection.Forward)) {
                if (!new TextRange(start, rich.Document.ContentEnd).Text.StartsWith(phrase, StringComparison.Ordinal)) continue;
                for (var end = start.GetNextInsertionPosition(LogicalDirection.Forward); end != null; end = end.GetNextInsertionPosition(LogicalDirection.Forward)) {
                    string value = new TextRange(start, end).Text;
                    if (value == phrase) { rich.Selection.Select(start, end); return; }
                    if (value.Length > phrase.Length + 2) break;
                }
            }
            throw new InvalidOperationException("Rendered selection phrase missing");
        }
        /// <summary>
        /// Replaces the history and queue with two temporary clips, then makes real WPF selections
        /// in each kind of body and records one line per check. Each failed check throws, so the
        /// catch block writes the log with the error and shuts the app down with exit code 1.
        /// settle forces layout, waits 120 ms for queued dispatcher work, then forces layout again.
        /// </summary>
        private async Task<bool> RunPreviewSelectionChecks() {
            var checks = new List<string>();
            Action<bool, string> check = (ok, name) => { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            Func<Task> settle = async () => { UpdateLayout(); await Task.Delay(120); UpdateLayout(); };
            try {
                ClearFavoriteContentDrafts();
                history.Items.Clear(); queue.Clear(); filter = "全部"; SearchBox.Clear();
                const string phrase = "选中这句 中文 😀";
                var item = new Clip { Text = "第一句保留\n\n" + phrase + "\n\n最后一句保留", Html = "<b>完整富文本</b>", Favorite = true, Temporary = true, Source = "选区合成验收" };
                var other = new Clip { Text = "另一个条目", Temporary = true, Source = "选区合成验收" };
                // The encoded original is compared at the end to show that no selection step
                // altered the record.
                history.Items.AddRange(new[] { item, other }); byte[] original = Codec.Encode(item);
                Refresh(); HistoryList.SelectedItem = item; previewOpen = true;
                if (!previewPinned) PinPreview_Click(null, null);
                UpdateDetail(true); await settle();
                var body = CurrentPreviewBody(); SelectPreviewPhrase(body, phrase);
                check(HasPreviewTextSelection && ReferenceEquals(previewSelectionControl, body), "当前可见原文或代码正文的真实选区事件被接收");
                var output = PreviewSelectionOutput();
                check(output != null && output.Text == phrase && output.Html == null && output.Rtf == null && output.Files == null && output.Png == null, "选中文字只生成精确纯文本，不携带原文格式");
                check(output.HasSources(history.Items) && output.OriginIds.SequenceEqual(item.OriginIds), "选区结果保留来源保护");
                check(Equals(FavoriteContentPaste.Content, "粘贴选中文字") && DefaultPasteButton.ToolTip.ToString().Contains("选中文字"), "底部主按钮和侧边入口同步说明选区粘贴");
                FavoriteContentPaste.Focus();
                check(HasPreviewTextSelection && PreviewSelectionOutput().Text == phrase, "点击输出按钮前焦点转移不丢失正文选区");
                UpdateQueue();
                check(HasPreviewTextSelection && Equals(FavoriteContentPaste.Content, "粘贴选中文字"), "更新发送状态不把选区按钮改回整条");
                // At a 780×620 window, the selection button must still fit inside the window's
                // width and be at least 30 px tall.
                Width = 780; Height = 620; await settle();
                var selectionButtonPoint = FavoriteContentPaste.TranslatePoint(new Point(), this);
                check(selectionButtonPoint.X >= 0 && selectionButtonPoint.X + FavoriteContentPaste.ActualWidth <= ActualWidth + 1 && FavoriteContentPaste.ActualHeight >= 30, "小窗口中的选区主按钮完整可见");
                CaptureUnifiedEditorWindow(this, System.IO.Path.ChangeExtension(previewPath, "selection.png"));
                ClearPreviewTextSelection();
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null && Equals(FavoriteContentPaste.Content, "粘贴"), "清除选区立即恢复整条粘贴");
                SelectPreviewPhrase(CurrentPreviewBody(), phrase); HistoryList.SelectedItem = other; await settle();
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null, "切换条目清除旧选区");
                HistoryList.SelectedItem = item; await settle();
                SelectPreviewPhrase(CurrentPreviewBody(), phrase); SearchBox.Text = "第一句"; Refresh(); await settle();
                check(!HasPreviewTextSelection, "修改搜索条件后旧选区失效");
                SearchBox.Clear(); Refresh(); HistoryList.SelectedItem = item; await settle();
                SelectPreviewPhrase(CurrentPreviewBody(), phrase); sourceFilter = "另一个来源"; Refresh(); await settle();
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null, "组合来源筛选无结果时不保留旧正文");
                sourceFilter = null; Refresh(); HistoryList.SelectedItem = item; await settle();
                SelectPreviewPhrase(CurrentPreviewBody(), phrase);
                ClosePreview_Click(null, null); await settle();
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null, "关闭预览后不输出旧选区");
                previewOpen = true; if (!previewPinned) PinPreview_Click(null, null); UpdateDetail(true); await settle();
                SelectPreviewPhrase(CurrentPreviewBody(), phrase);
                // The text is changed without calling UpdateDetail, so only the snapshot
                // comparison in HasPreviewTextSelection can reject the old selection.
                item.Text += "\n版本更新";
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null, "原文版本变化立即阻止旧选区输出");
                UpdateDetail(true);
                item.Text = item.Text.Replace("\n版本更新", ""); UpdateDetail(true); await settle();
                ReadingMarkdownButton.IsChecked = true; await settle(); await readingMarkdownPreview.RenderNow();
                // Waits at most 50 × 20 ms for the markdown render to finish.
                for (int attempt = 0; attempt < 50 && readingMarkdownPreview.IsRendering; attempt++) await Task.Delay(20);
                SelectPreviewPhrase(readingMarkdownPreview, phrase);
                check(HasPreviewTextSelection && PreviewSelectionOutput().Text == phrase, "Markdown 渲染正文也能精确输出所选文字");
                ReadingOriginalButton.IsChecked = true; await settle();
                check(!HasPreviewTextSelection, "切换原文与 Markdown 清理隐藏视图的选区");
                // A selection made inside the favorite-content editor must not count as a reading
                // selection.
                OpenFavoriteContentEditor(item); var editor = favoriteContentDrafts[item.Id]; EmbedFavoriteContent(editor); await settle();
                editor.Editor.SelectAll();
                check(!HasPreviewTextSelection && PreviewSelectionOutput() == null && !IsPreviewSelectionBody(editor.Editor), "编辑框选区不会成为阅读选区");
                editor.Editor.AppendText("\n草稿"); check(editor.Editor.CanUndo && Codec.Encode(item).SequenceEqual(original), "原记录与编辑器撤销记录保留");
                ClearFavoriteContentDrafts(); ClosePreview_Click(null, null); SearchBox.Focus(); SearchBox.SelectAll();
                check(PreviewSelectionOutput() == null, "搜索框选区不参与正文输出");
                check(Codec.Encode(item).SequenceEqual(original) && queue.Items.Count == 0, "所有选区操作不改变原记录与队列");
                checks.Add("Scope: actual WPF selection events and production output value; OS paste receipt requires separate native verification.");
                File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks);
                return true;
            } catch (Exception error) {
                File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[] { "FAIL " + error }));
                // On failure, quitting is set, the window closes and the application exits with
                // code 1.
                quitting = true; Close(); System.Windows.Application.Current.Shutdown(1); return false;
            }
        }
    }
}
