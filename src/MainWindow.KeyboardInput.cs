/*
 * Handles the main window's toolbar toggles, keyboard dispatch and the favorite settings dialog.
 * The toggles for click order, sidebar, one-time ignore, pause and temporary mode change the
 * in-memory state and UI first; preference toggles then persist through vault.SavePreferences and
 * only report a failed save, so the change still holds for the session. Window_KeyDown offers each
 * key to a fixed chain of handlers, and the first one that claims it stops the chain. Number keys
 * paste quick items in two ways: a modifier chord pastes on key down, while a bare digit in direct
 * mode only records directNumberItem, directNumberKey and directNumberIndex, and Window_KeyUp
 * pastes that row on release if the on-screen numbering has not changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelvoFen {
public partial class MainWindow : Window {
/// <summary>
/// The hints refresh before the save so the new order shows at once; preview mode never writes
/// preferences.
/// </summary>
private async void SelectionOrder_Click(object sender, RoutedEventArgs e) {
  preferences.QueueClickOrder = !preferences.QueueClickOrder;
  UpdateQuickHints();
  if (!preview && !await vault.SavePreferences(preferences)) SetStatus("顺序已在本次会话切换，设置保存失败。", false);
}
/// <summary>
/// A second call while armed disarms instead of re-arming, so the same command both sets and
/// cancels the ignore.
/// </summary>
private void ToggleIgnoreOnce() {
  if (locked || exiting) return;
  if (ignoreOnce.Armed) {
    ignoreOnce.Clear(); IgnoreBanner.Visibility = Visibility.Collapsed; SetStatus("已取消一次性忽略。", false);
    return;
  }
  if (paused) { SetStatus("当前已暂停记录，请先恢复记录，再使用一次性忽略。", false); return; }
  // The current clipboard sequence number is the baseline for the ignore, and stopping
  // captureTimer keeps any capture from running while the ignore waits.
  ignoreOnce.Arm(Native.GetClipboardSequenceNumber());
  IgnoreBanner.Visibility = Visibility.Visible;
  captureTimer.Stop(); SetStatus("等待忽略下一次复制 · 不读取内容，生效后自动恢复记录。", false);
}
private void IgnoreOnce_Click(object sender, RoutedEventArgs e) => ToggleIgnoreOnce();
// Set while resuming retries the records whose last save failed.
private bool retryingHistory;
private async void Pause_Click(object sender, RoutedEventArgs e) {
  // Returning while retryingHistory is set keeps a second click from starting another retry or
  // resuming in the middle of one.
  if (locked || exiting || retryingHistory) return;
  if (!paused) {
    // An armed one-time ignore only applies while recording, so pausing drops it.
    paused = true; ignoreOnce.Clear(); IgnoreBanner.Visibility = Visibility.Collapsed; captureTimer.Stop(); PauseButton.Content = "恢复记录";
    SetStatus("已暂停记录", false);
    return;
  }
  // Without the clipboard listener nothing would be recorded; only a restart resumes.
  if (!listener && !preview) { SetStatus("无法监听剪贴板，记录已暂停。请重新启动。"); return; }
  // Capture resumes only after records left unsaved by an earlier failure are written.
  if (vault.UnpersistedRecordIds.Length != 0) {
    retryingHistory = true; SetStatus("正在重试保存未写入的记录…", false);
    bool saved;
    // The finally clears retryingHistory even if the retry throws, so later clicks are not blocked
    // for good.
    try { saved = await RetryPendingHistory(); } finally { retryingHistory = false; }
    // Lock or exit can happen during the awaited retry, so state is checked again before anything
    // is resumed.
    if (locked || exiting) return;
    if (!saved) { SetStatus("仍有记录未能保存，记录保持暂停；请检查磁盘和目录权限后重试。", false); return; }
  }
  // Reached only when nothing was left unsaved or the retry saved every pending record.
  paused = false; PauseButton.Content = "暂停记录";
  SetStatus(temporary ? "临时模式 · 仅存内存" : "记录中 · 本地加密保存", false);
}
/// <summary>临时模式只影响之后的新记录，已有历史保持不变。</summary>
private void Temporary_Click(object sender, RoutedEventArgs e) {
  if (locked || exiting) return;
  temporary = !temporary;
  // The paused status takes precedence, so toggling temporary mode while paused does not claim
  // that recording is running.
  SetStatus(paused ? "已暂停记录" : temporary ? "临时模式 · 仅存内存" : "记录中 · 本地加密保存", false);
}
// Width of the expanded tool rail; category tabs are also capped at it.
private const double ExpandedSidebarWidth = 64;

/// <summary>
/// Returns without doing anything while WindowPinButton is null, so the method can be called before
/// the named elements exist.
/// </summary>
private void ApplyQuickPanel() {
  if (WindowPinButton == null) return;
  ApplyScene(); ApplyDensity(); Resources["SceneSummaryHeight"] = scene == "程序员" ? 40d : 40d;
  RebuildSidebar();
  // This is read before the visibility change, so it is true only on a hidden-to-shown change: if
  // the rail is already visible and ShowTools is true, shown is false and the entry animation does
  // not replay.
  bool shown = preferences.ShowTools && ToolRail.Visibility != Visibility.Visible;
  ToolRail.Visibility = preferences.ShowTools ? Visibility.Visible : Visibility.Collapsed;
  if (ready && shown) Motion.Enter(ToolRail, 0); else if (!preferences.ShowTools) Motion.ResetEntry(ToolRail);
  // A zero-width column collapses the rail's space completely; the compact toolbar below then
  // stands in for the hidden rail.
  RailColumn.Width = new GridLength(preferences.ShowTools ? ExpandedSidebarWidth : 0);
  SidebarToggleButton.Tag = preferences.ShowTools ? "expanded" : "collapsed";
  SidebarToggleButton.ToolTip = preferences.ShowTools ? "收起侧栏" : "展开侧栏";
  AutomationProperties.SetName(SidebarToggleButton, preferences.ShowTools ? "收起侧栏" : "展开侧栏");
  CompactToolBar.Visibility = preferences.ShowTools ? Visibility.Collapsed : Visibility.Visible;
  WindowPinButton.Visibility = Visibility.Visible; WindowPinColumn.Width = new GridLength(40);
  UpdateBrandModePicker();
  FilterBar.Visibility = Visibility.Visible;
  RootLayout.RowDefinitions[2].Height = new GridLength(40);
  HistoryList.Tag = scene;
  UpdatePreviewMinimum();
  MinHeight = 380;
  UpdateFilterChrome();
  // Hints and the on-screen check run only once the window is ready, which keeps the first layout
  // pass from running them early.
  if (ready) { UpdateQuickHints(); KeepWindowOnScreen(); }
}
private void SearchField_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateSearchShortcutVisibility(); }
private void UpdateSearchShortcutVisibility() {
  if (SearchShortcut == null) return;
  // The shortcut chip and tooltips are always hidden here; the shortcut and search syntax are
  // carried only by the automation help text, which includes the current activeShowShortcut.
  SearchShortcut.Visibility = Visibility.Collapsed; SearchField.ToolTip = null; SearchBox.ToolTip = null;
  AutomationProperties.SetHelpText(SearchBox, "打开剪贴板 · " + activeShowShortcut + "；搜索内容、路径或来源；空格分隔关键词，双引号精确匹配");
}
private async void SidebarToggle_Click(object sender, RoutedEventArgs e) {
  if (locked || exiting) return;
  preferences.ShowTools = !preferences.ShowTools;
  ApplyQuickPanel();
  if (!preview && !await vault.SavePreferences(preferences)) SetStatus("侧栏已在本次会话切换，设置保存失败。", false);
}
/// <summary>全局打开仅聚焦输入。</summary>
private void FocusPanelInput() {
  // Picker browsing takes precedence over both focus targets.
  if (BeginPickerBrowsing()) return;
  if (preferences.DirectNumberPaste) {
    // In direct-number mode the list gets focus, selecting the first row if none is selected, so a
    // bare digit reaches the number handler instead of being typed into the search box.
    if (HistoryList.SelectedIndex < 0 && HistoryList.Items.Count > 0) HistoryList.SelectedIndex = 0;
    HistoryList.Focus();
    return;
  }
  SearchBox.Focus(); SearchBox.SelectAll();
}
private void ApplyDirectNumberPaste() {
  // Clears any armed paste so a press made under the old setting cannot finish as a paste after
  // the toggle.
  CancelDirectNumberPaste();
  UpdateQuickHints();
  UpdateSearchShortcutVisibility();
}
private void HistoryList_CompositionPending(object sender, TextCompositionEventArgs e) {
  // While listTextComposing is set, HandleNumericPasteCore ignores digits, so keys typed into an
  // input method composition never paste.
  listTextComposing = true;
  CancelDirectNumberPaste();
}
/// <summary>直接编号打开仅接受可见、未合成的普通文字键；追加后由搜索框自行处理输入法。</summary>
private void HistoryList_SearchTextInput(object sender, TextCompositionEventArgs e) {
  // Text arriving means the composition has ended, so the flag is reset before any guard can
  // return.
  listTextComposing = false;
  if (e.Handled || !ready || !preferences.DirectNumberPaste || locked || exiting || sending || !IsVisible || ActiveModal != null || InlineFilterOpen || ScenePicker.IsDropDownOpen || !HistoryList.IsKeyboardFocusWithin || NumericPasteEditor(Keyboard.FocusedElement) || IsPreviewTextFocus(Keyboard.FocusedElement)) return;
  string composed = e.Text;
  // Only text with at least one visible character moves the input: a lone space is left to the
  // list, while "a" goes on to the search box.
  if (string.IsNullOrEmpty(composed) || !composed.Any(c => !char.IsControl(c) && !char.IsWhiteSpace(c))) return;
  CancelDirectNumberPaste();
  // If the search box cannot take focus, the text is not marked handled and stays with the list.
  if (!SearchBox.Focus()) return;
  // The text is appended after any existing query rather than replacing it: a query "abc" plus a
  // typed "d" becomes "abcd", with the caret at the end.
  SearchBox.Select(SearchBox.Text.Length, 0); SearchBox.SelectedText = composed; SearchBox.CaretIndex = SearchBox.Text.Length; e.Handled = true;
}
// The key that armed a direct number paste and its slot; the paste runs on that key's release.
private Key directNumberKey;
private int directNumberIndex;
// The row locked by a bare number key press, pasted on release only if it still holds that number.
private Clip directNumberItem;
private void CancelDirectNumberPaste() { directNumberItem = null; directNumberKey = Key.None; directNumberIndex = 0; }
/// <summary>可编辑字段交还普通数字。</summary>
private static bool NumericPasteEditor(IInputElement focus) {
  // Walks up the visual tree, falling back to the logical parent for non-visual elements, and
  // reports true for any text box or password box ancestor, read-only ones included.
  for (DependencyObject walk = focus as DependencyObject; walk != null;
   walk = walk is Visual ? VisualTreeHelper.GetParent(walk) : LogicalTreeHelper.GetParent(walk))
   if (walk is TextBoxBase || walk is PasswordBox) return true;
  return false;
}
/// <summary>只读正文（预览、代码高亮）中的按键属于文字选区，不触发删除、粘贴或编号。</summary>
private static bool IsPreviewTextFocus(IInputElement focus) {
  // Stops at the nearest text box and returns its read-only flag, so an editable box ends the walk
  // with false.
  for (DependencyObject walk = focus as DependencyObject; walk != null;
   walk = walk is Visual ? VisualTreeHelper.GetParent(walk) : LogicalTreeHelper.GetParent(walk))
   if (walk is TextBoxBase box) return box.IsReadOnly;
  return false;
}
private Task<bool> QuickKey(KeyEventArgs e) { return HandleNumericPasteCore(e, Keyboard.Modifiers, PickerBrowsing && SearchBox.IsKeyboardFocusWithin); }
/// <summary>
/// Unwraps Alt-held and IME-processed keys so a digit still maps to its slot when the system or the
/// input method wraps it.
/// </summary>
private static Key NumericPasteKey(KeyEventArgs e) { return e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key; }
private Task<bool> HandleNumericPaste(KeyEventArgs e, ModifierKeys mods) { return HandleNumericPasteCore(e, mods, false); }
private async Task<bool> HandleNumericPasteCore(KeyEventArgs e, ModifierKeys mods, bool fromPicker) {
  if (!fromPicker && (listTextComposing || IsPreviewTextFocus(Keyboard.FocusedElement))) return false;
  Key sourcedKey = NumericPasteKey(e);
  // D3 maps to 3 and NumPad7 to 7; D0, NumPad0 and every other key give 0, which leaves the key
  // unhandled.
  int index = sourcedKey >= Key.D1 && sourcedKey <= Key.D9 ? (int)sourcedKey - (int)Key.D1 + 1 : sourcedKey >= Key.NumPad1 && sourcedKey <= Key.NumPad9 ? (int)sourcedKey - (int)Key.NumPad1 + 1 : 0;
  if (index == 0) return false;
  bool editor = NumericPasteEditor(Keyboard.FocusedElement);
  // Direct mode needs no modifiers and either the picker or list focus outside an editor.
  bool direct = preferences.DirectNumberPaste && mods == ModifierKeys.None && (fromPicker || HistoryList.IsKeyboardFocusWithin && !editor);
  var resultMods = QuickLookup.Modifiers(QuickLookup.Group(preferences.ResultModifiers, "Ctrl"));
  var favoriteMods = QuickLookup.Modifiers(QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift"));
  // A key with other modifiers than the two configured chords is left to other handlers.
  if (!direct && mods != resultMods && mods != favoriteMods) return false;
  // When both chords are the same, a key cannot be told apart as result or favorite, so it is
  // claimed with a warning and nothing is pasted.
  if (!direct && resultMods == favoriteMods) { e.Handled = true; SetStatus("快捷键组合冲突，请到快速使用设置修改。", false); return true; }
  if (!fromPicker && !SearchBox.IsKeyboardFocusWithin && !HistoryList.IsKeyboardFocusWithin) return false;
  // An editor inside the list gets its digits back unless the search box holds focus.
  if (!fromPicker && editor && !SearchBox.IsKeyboardFocusWithin) return false;
  // From here the key is claimed even when nothing is pasted, so the digit is never typed into the
  // focused control.
  e.Handled = true;
  if (locked || exiting || sending) return true;
  // Auto-repeat is ignored, so holding a key pastes at most once.
  if (e.IsRepeat) return true;
  // Direct digits and the result chord address the numbered rows on screen; the favorite chord
  // addresses fixed favorite slots, which ViewportTargets gets through its second argument.
  bool visible = direct || mods == resultMods;
  // If the list is still moving or the visible items no longer match the keys shown, the numbers
  // are recomputed and nothing is pasted.
  if (visible && (viewportPending || !VisibleQuickItems().SequenceEqual(viewportKeys))) {
    InvalidateViewportKeys(); SetStatus("列表正在定位，请停稳后按显示的数字选取。", false); return true;
  }
  Clip[] targets = ViewportTargets(index, !visible);
  // Exactly one target is required: more than one means two favorites share a slot, and none means
  // the number is empty.
  if (targets.Length != 1) { SetStatus(targets.Length > 1 ? "固定快捷键冲突，请在收藏名称与快捷键中重新分配。" : "此快捷位置没有条目。", false); return true; }
  Clip item = targets[0];
  // Direct mode only records the target here; Window_KeyUp pastes it when this key is released.
  if (direct) { directNumberItem = item; directNumberKey = sourcedKey; directNumberIndex = index; return true; }
  await PasteNumberTarget(item);
  return true;
}
private async Task PasteNumberTarget(Clip item) {
  if (preview) { SetStatus("演示快捷选取 · " + item.Title + " · 未访问系统剪贴板", false); return; }
  // The item is sent to the last recorded target window and process.
  await Send(item, DefaultPlain(item, false), lastTarget, lastTargetPid, true, null, null);
}
/// <summary>
/// Window-level keys. This runs on PreviewKeyDown, before the focused control, so each step claims
/// only its own keys and leaves the rest to editors, menus and text boxes.
/// </summary>
private async void Window_KeyDown(object sender, KeyEventArgs e) {
  if (e.Handled || locked || exiting) return;
  // Keys the input method is processing stay with it: Enter commits and Escape cancels a composition.
  // Number keys still reach QuickKey, which reads them through NumericPasteKey.
  Key key = e.Key == Key.System ? e.SystemKey : e.Key; ModifierKeys mods = Keyboard.Modifiers; IInputElement focus = Keyboard.FocusedElement;
  // An open mode or group dropdown keeps its keys; Escape only closes it and never hides the panel.
  ComboBox dropdown = ScenePicker.IsDropDownOpen ? ScenePicker : FavoriteGroupFilter.IsDropDownOpen ? FavoriteGroupFilter : null;
  if (dropdown != null) { if (key == Key.Escape) { dropdown.IsDropDownOpen = false; e.Handled = true; } return; }
  // Image zoom and the two favorite handlers get the key first; any of them returning true ends
  // the dispatch.
  if (HandleImageZoomInputKey(e) || HandleFavoriteHeaderKey(e) || await HandleFavoriteContentKey(e)) return;
  HandleInlineFilterKey(e); if (e.Handled) return;
  TextEditorSurface editor = CurrentTextEditor;
  bool editing = editor != null && editor.IsKeyboardFocusWithin;
  // Like a detached editor window, Escape inside the inline editor is left to the editor, and
  // Ctrl+F opens the editor's own find.
  if (editing && key == Key.Escape) return;
  if (key == Key.F && mods == ModifierKeys.Control) {
    e.Handled = true;
    // The editor's find opens only when the editor has focus, is writable and is not saving;
    // otherwise Ctrl+F goes to the panel search.
    if (editing && !editor.Editor.IsReadOnly && !editor.Saving) { editor.Editor.Focus(); editor.OpenEditorFind(); } else FocusSearchInput();
    return;
  }
  // Runs before QuickKey, which reads PickerBrowsing and the search focus to decide whether digits
  // come from the picker.
  PreparePickerKey(e);
  if (await QuickKey(e)) return;
  if (TryBrowseCopy(key, mods) || TryOpenContentShortcut(key, mods) || TryOpenItemMenu(key, mods)) { e.Handled = true; return; }
  if (key == Key.Escape && mods == ModifierKeys.None) {
    // Esc closes the large preview, then clears the search, and otherwise hides to the tray while
    // recording goes on.
    e.Handled = true;
    // Escape does one thing per press in this order: with a large preview open and the query
    // "abc", the first press closes the preview, the second clears the query and the third hides
    // the window.
    if (previewOpen && largePreview) ClosePreview_Click(null, null);
    else if (SearchBox.Text.Length > 0) SearchClear_Click(null, null);
    else Hide();
    return;
  }
  // Row keys need focus on the list itself, not in a text box or preview text inside a row.
  bool listFocus = HistoryList.IsKeyboardFocusWithin && !NumericPasteEditor(focus) && !IsPreviewTextFocus(focus);
  bool searchFocus = SearchBox.IsKeyboardFocusWithin, vertical = key == Key.Up || key == Key.Down;
  // With image cards showing, the list takes all four arrows plus Home and End, while the search
  // box passes on only Up and Down.
  if (mods == ModifierKeys.None && imageCardsActive && (listFocus && (vertical || key == Key.Left || key == Key.Right || key == Key.Home || key == Key.End) || searchFocus && vertical)) {
    e.Handled = true; MoveImageCard(key); return;
  }
  // The search box also hosts browsing, so arrows there move the list; collapsed groups are skipped.
  if (mods == ModifierKeys.None && searchFocus && vertical) { e.Handled = true; MoveHistorySelection(key == Key.Down ? 1 : -1); return; }
  // Keys below need a focus that allows browsing and pasting; focus inside a row's text box or
  // preview text returns here.
  if (!BrowsePasteFocus() || HistoryList.IsKeyboardFocusWithin && !listFocus) return;
  if (key == Key.Return && (mods == ModifierKeys.None || mods == ModifierKeys.Control)) {
    e.Handled = true;
    // Like the plain-text button, Ctrl+Enter refuses an image.
    if (mods == ModifierKeys.None || selected?.Png == null) await PasteCurrentSelection(mods == ModifierKeys.Control);
    return;
  }
  if (key == Key.C && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { e.Handled = true; Copy_Click(null, null); return; }
  // Queue adding is skipped while the queue itself is the active filter.
  if (key == Key.Q && mods == ModifierKeys.Control && filter != "队列") { e.Handled = true; QueueAdd_Click(null, null); return; }
  // All remaining row keys need no modifiers.
  if (mods != ModifierKeys.None) return;
  if (key == Key.Delete && listFocus) { e.Handled = true; Delete_Click(null, null); return; }
  // Space previews the single selection: images open large, other rows expand or collapse.
  if (key == Key.Space && (listFocus || largePreview && DetailPanel.IsKeyboardFocusWithin) && selected != null && HistoryList.SelectedItems.Count == 1) {
    e.Handled = true;
    if (previewOpen && largePreview) ClosePreview_Click(null, null);
    else if (selected.Png != null) LargePreview_Click(null, null);
    else Preview_Click(null, null);
  }
}
private async void Window_KeyUp(object sender, KeyEventArgs e) {
  // Finishes an armed direct paste; picker browsing with search focus counts as a picker release.
  await ReleaseNumericPasteCore(e, Keyboard.Modifiers, PickerBrowsing && SearchBox.IsKeyboardFocusWithin);
}
private Task ReleaseNumericPaste(KeyEventArgs e, ModifierKeys mods) { return ReleaseNumericPasteCore(e, mods, false); }
private async Task ReleaseNumericPasteCore(KeyEventArgs e, ModifierKeys mods, bool fromPicker) {
  Key releasedKey = NumericPasteKey(e);
  // Releasing any other key leaves the armed state untouched.
  if (directNumberItem == null || releasedKey != directNumberKey) return;
  // The armed state is cleared before any check, so one press pastes at most once even if a check
  // below fails.
  Clip item = directNumberItem; int index = directNumberIndex; CancelDirectNumberPaste(); e.Handled = true;
  // Focus and state can change while the key is held, so every condition is checked again at
  // release.
  if (!preferences.DirectNumberPaste || mods != ModifierKeys.None || ActiveModal != null || ScenePicker.IsDropDownOpen || InlineFilterOpen || locked || exiting || sending || !IsVisible || !fromPicker && (!HistoryList.IsKeyboardFocusWithin || NumericPasteEditor(Keyboard.FocusedElement))) return;
  // The row must still be under the pressed number: if 2 was pressed on row X and scrolling now
  // shows row Y at 2, the paste is refused.
  if (viewportPending || !VisibleQuickItems().SequenceEqual(viewportKeys) || !ViewportTargets(index, false).Any(x => x == item)) {
    InvalidateViewportKeys(); SetStatus("列表已变化，请按当前编号重新选取。", false); return;
  }
  await PasteNumberTarget(item);
}
private void FavoriteIdentity_Click(object sender, RoutedEventArgs e) {
  Clip original = selected;
  if (original == null || locked || exiting || filter == "队列") return;
  // Text items are configured through the editor's properties, with focus on its favorite slot
  // field, instead of this dialog.
  if (DeveloperTools.IsText(original)) { OpenEditorProperties()?.FavoriteSlot.Focus(); return; }
  StackPanel p = new StackPanel { Margin = new Thickness(20) };
  p.Children.Add(new TextBlock { Text = "显示名称（不修改原文，最多 80 字）", Margin = new Thickness(0, 0, 0, 8) });
  var name = new TextBox { Text = original.Alias ?? "", MaxLength = 80 }; p.Children.Add(name);
  p.Children.Add(new TextBlock { Text = "固定快捷键 · 面板内生效，与搜索结果顺序无关", Margin = new Thickness(0, 14, 0, 8) });
  // Index 0 means no slot and indexes 1 to 9 are the chord labels; the clamp keeps SelectedIndex
  // equal to the stored slot within 0 to 9.
  var slot = new ComboBox { ItemsSource = new[] { "不分配" }.Concat(Enumerable.Range(1, 9).Select(x => QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift") + "+" + x)).ToArray(), SelectedIndex = Math.Max(0, Math.Min(9, original.FavoriteSlot)) };
  p.Children.Add(slot);
  TextBlock status = new TextBlock { Text = "保存后加入收藏。原格式和内容保持不变。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
  p.Children.Add(status);
  WrapPanel buttons = new WrapPanel();
  Button save = new Button { Content = "保存", IsDefault = true }, cancel = new Button { Content = "取消", IsCancel = true };
  buttons.Children.Add(save); buttons.Children.Add(cancel); p.Children.Add(buttons);
  // Inserting at 4, 5 and 6 places the group label, group box and pin box before the status text
  // and buttons, which then come last.
  p.Children.Insert(4, new TextBlock { Text = "收藏分组（留空为未分组）", Margin = new Thickness(0, 14, 0, 8) });
  // Suggestions are the distinct, sorted groups already used by favorites; any text can still be
  // typed.
  var group = new ComboBox { IsEditable = true, Text = original.FavoriteGroup ?? "", ItemsSource = history.Items.Where(x => x.Favorite && !string.IsNullOrWhiteSpace(x.FavoriteGroup)).Select(x => x.FavoriteGroup).Distinct().OrderBy(x => x).ToArray() };
  p.Children.Insert(5, group);
  var pin = new CheckBox { Content = "置于历史顶部", IsChecked = original.Pinned, Margin = new Thickness(0, 12, 0, 0), Style = (Style)FindResource("ThemedCheckBox") };
  p.Children.Insert(6, pin);
  Window dialog = Dialog("收藏内容设置", 530, 470, p, 420, 320);
  cancel.Click += (_, __) => dialog.Close();
  save.Click += async (_, __) => {
    // Returns while another write is running, when locked or exiting, or if the original was
    // removed from history while the dialog was open.
    if (workflowSaving || groupWritePending || snippetWriting || locked || exiting || !history.Items.Contains(original)) return;
    int n = slot.SelectedIndex;
    // The item's own slot does not count as a conflict, and only favorites are checked.
    if (n > 0 && history.Items.Any(x => x.Id != original.Id && x.Favorite && x.FavoriteSlot == n)) { status.Text = "该快捷键已被其他收藏使用，请换一个。"; return; }
    // Edits go to an encode-decode copy so the original stays unchanged unless the save succeeds;
    // Temporary is set on the copy explicitly.
    Clip candidate = Codec.Decode<Clip>(Codec.Encode(original)); candidate.Temporary = original.Temporary;
    candidate.Alias = name.Text.Trim(); candidate.FavoriteSlot = n; candidate.Favorite = true; candidate.Pinned = pin.IsChecked.GetValueOrDefault();
    // A group name that NormalizeFavoriteGroup rejects shows the exception's message and saves
    // nothing.
    try { candidate.FavoriteGroup = NormalizeFavoriteGroup(group.Text); } catch (ArgumentException ex) { status.Text = ex.Message; return; }
    // Records over the 8 MiB item limit keep their old name.
    if (candidate.Bytes > History.MaxItemBytes) { status.Text = "记录容量已达上限，未保存名称。"; return; }
    // The flag blocks a second save, and the other writers that check it, until the finally runs.
    workflowSaving = true; save.IsEnabled = false;
    try {
      if (!preview && !await vault.SaveResult(candidate)) { status.Text = "保存失败，原名称和快捷键保持不变。"; return; }
      // The original may have been removed during the awaited save, in which case nothing is
      // copied back.
      if (!history.Items.Contains(original)) return;
      original.Alias = candidate.Alias; original.FavoriteSlot = n; original.Favorite = true; original.FavoriteGroup = candidate.FavoriteGroup; original.Pinned = candidate.Pinned;
      // Keeps the queue's copy of the item in step with the new metadata.
      queue.SyncMetadata(original);
      if (!locked && !exiting) { Refresh(); dialog.Close(); SetStatus("已保存收藏名称与固定快捷键。", false); }
    } finally { workflowSaving = false; save.IsEnabled = true; }
  };
  // Preview check: a fixture favorite holds slot 9, a save with slot 9 must be rejected and leave
  // the alias unchanged, then a save with slot 8 must apply the new fields without touching the
  // text; both results are written as PASS or FAIL lines to a text file next to previewPath.
  if (previewMode.Contains("identity-save")) {
    string oldAlias = original.Alias, oldText = original.Text; var fixture = new Clip { Text = "slot conflict fixture", Favorite = true, FavoriteSlot = 9 };
    history.Items.Add(fixture);
    RenderFeatureDialog(dialog, () => { name.Text = "常用验收"; group.Text = "工作"; slot.SelectedIndex = 9; pin.IsChecked = true; }, () => {
      save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      bool rejected = original.Alias == oldAlias && status.Text.Contains("已被");
      slot.SelectedIndex = 8; save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), new[] { (rejected ? "PASS " : "FAIL ") + "Duplicate favorite key preserves original metadata", (original.Alias == "常用验收" && original.FavoriteGroup == "工作" && original.FavoriteSlot == 8 && original.Pinned && original.Favorite && original.Text == oldText ? "PASS " : "FAIL ") + "Unified favorite save updates alias group slot and pin without altering content" });
    });
  } else RenderFeatureDialog(dialog, null, null);
  dialog.ShowDialog();
}
}
}
