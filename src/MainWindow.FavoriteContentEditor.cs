/*
 * Manages text drafts of favorites and code snippets: each record id has one TextEditorSurface in
 * favoriteContentDrafts, shown either docked in the preview's FavoriteContentHost or in a detached
 * window built around the same surface instance. OpenFavoriteContentEditor gets or builds the
 * draft through FavoriteContentFor, attaches an EditorDraftGuard registered in editorDrafts so
 * unsaved changes are confirmed before they are lost, and then reveals it. The save, paste and pin
 * paths read the surface's fields, compare them with its baselines and with the record in
 * history.Items, and end by calling UpdateFavoriteContent or UpdateFavoriteContentTools to resync
 * the preview and every editor window. ForgetFavoriteContent ends a draft and wipes it, while
 * KeepEditorDraft only stops editing. The surface flags Disposed, Saving, Loading and Editing,
 * together with the window's locked and exiting state, gate most entry points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using ZXing;
using WpfBrushes = System.Windows.Media.Brushes;
using FormsApplication = System.Windows.Forms.Application;
using FormsClipboard = System.Windows.Forms.Clipboard;
using FormsDataFormats = System.Windows.Forms.DataFormats;
using FormsKeys = System.Windows.Forms.Keys;
using FormsMouseButtons = System.Windows.Forms.MouseButtons;
using FormsSendKeys = System.Windows.Forms.SendKeys;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Records that fail CanEditFavoriteContent are ignored. Otherwise the record's single
        /// draft is marked as editing, gets a guard the first time, and is shown in one of three
        /// places: its existing detached window, the open preview when that is pinned or large, or
        /// a new detached window.
        /// </summary>
        internal void OpenFavoriteContentEditor(Clip item)
        {
            if (!CanEditFavoriteContent(item)) return;
            // Only the references to docked new-snippet and output drafts are cleared, so the
            // favorite draft is what the preview hosts next; those drafts stay in their own
            // dictionaries.
            inlineOutputContent = inlineNewSnippetContent = null;
            TextEditorSurface editor = FavoriteContentFor(item);
            // This is true only on the step into editing, so the Markdown view resets to source
            // mode on first open, while a draft that is already being edited keeps its current
            // mode.
            bool entering = !editor.Editing;
            editor.Editing = true;
            // The guard is built once per surface. Reopening a kept draft reuses it, so a second
            // guard for the same surface is not added to editorDrafts.
            if (editor.Guard == null)
            {
                // The Dirty check reports false once the surface is disposed, so a forgotten draft
                // stops holding up exit. Save goes through SaveEditorDraft, so a pending save-as
                // form saves the copy rather than the record.
                editor.Guard = new EditorDraftGuard
                {
                    Window = this,
                    Dirty = () => !editor.Disposed && editor.Dirty,
                    Busy = () => editor.Saving,
                    Save = () => SaveEditorDraft(editor),
                    Reveal = () => RevealFavoriteContent(editor),
                    Description = "收藏“" + editor.BaselineTitle + "”有未保存的修改。保存后继续，或放弃本次编辑。"
                };
                editorDrafts.Add(editor.Guard);
            }
            // This runs on every open, not only when the guard is created, because the Describe
            // text and the Keep action depend on the surface's current kind.
            ConfigureEditorGuard(editor);
            if (entering) editor.Markdown.SelectMode("源码");
            EnterPickerEditing();
            // For example, with no detached window and a preview that is open but neither pinned
            // nor large, the draft gets a new detached window instead of the preview.
            if (editor.DetachedWindow != null) RevealFavoriteContent(editor);
            else if (previewOpen && (previewPinned || largePreview)) RevealFavoriteContent(editor);
            else ShowFavoriteContentWindow(editor);
            UpdateFavoriteContentTools();
        }

        /// <summary>
        /// Brings an existing draft into view without creating anything. A detached window is
        /// restored and activated. Output and new-snippet drafts go to their own reveal routines. A
        /// favorite draft is revealed by selecting its record in the list and opening the pinned
        /// preview, where UpdateFavoriteContent docks it.
        /// </summary>
        void RevealFavoriteContent(TextEditorSurface surface)
        {
            // Nothing is shown while the window is locked or exiting, or after the draft has been
            // forgotten.
            if (surface.Disposed || locked || exiting) return;
            if (surface.DetachedWindow != null)
            {
                // The main window is shown first because it is the owner that
                // ShowFavoriteContentWindow gives the detached window.
                if (!IsVisible) Show();
                if (!surface.DetachedWindow.IsVisible) surface.DetachedWindow.Show();
                if (surface.DetachedWindow.WindowState == WindowState.Minimized) surface.DetachedWindow.WindowState = WindowState.Normal;
                surface.DetachedWindow.Activate();
                surface.Editor.Focus();
                return;
            }
            if (surface.IsOutput)
            {
                RevealOutputContent(surface);
                return;
            }
            if (surface.IsNewSnippet)
            {
                RevealNewSnippetContent(surface);
                return;
            }
            // A record that has been removed from history leaves the draft unrevealed.
            Clip item = history.Items.FirstOrDefault(x => x.Id == surface.Id);
            if (item == null) return;
            // Revealing is reset in the finally block, so an exception from the list or preview
            // changes does not leave it set.
            surface.Revealing = true;
            try
            {
                // The filters are reset when the record is not in the list at all, or when a
                // non-snippet is viewed outside "收藏", because FavoriteContentEligible requires
                // that filter for anything that is not a snippet.
                bool movedToItemsView = (filter != "收藏" && !item.IsCodeSnippet) || !HistoryList.Items.Contains(item);
                if (movedToItemsView)
                {
                    // A snippet that is not a favorite lands in "全部", and everything else lands in
                    // "收藏". For example, a snippet that is also a favorite goes to "收藏".
                    filter = item.IsCodeSnippet && !item.Favorite ? "全部" : "收藏";
                    // Group, source, time and tag filters and the search text are all cleared so
                    // none of them can hide the record after Refresh.
                    favoriteGroupFilter = sourceFilter = timeFilter = null;
                    tagFilter = null;
                    SearchBox.Clear();
                    ExpandFavoriteGroup(item);
                    Refresh();
                }
                else ExpandFavoriteGroup(item);
                HistoryList.SelectedItem = item;
                // An unpinned, normal-size preview is pinned through the same handler as the pin
                // button; an already pinned or large preview is only opened and laid out again.
                if (!previewPinned && !largePreview) PinPreview_Click(null, null);
                else
                {
                    previewOpen = true;
                    ApplyPreviewLayout();
                }
                if (!IsVisible) Show();
                WindowState = WindowState.Normal;
                Activate();
                // Rebuilding the preview for the new selection is the step that puts the draft
                // into FavoriteContentHost, so it comes after the filters, the selection and the
                // preview state are set.
                UpdateFavoriteContent();
                surface.Editor.Focus();
            }
            finally { surface.Revealing = false; }
        }

        /// <summary>
        /// The surface's references are cleared before the window closes. As a result the window's
        /// Closing handler no longer sees itself as the surface's window and skips the draft
        /// prompt, and its Closed handler does not forget the surface.
        /// </summary>
        void CloseFavoriteContentWindow(TextEditorSurface surface)
        {
            Window window = surface.DetachedWindow;
            surface.DetachedWindow = null;
            // Taking the surface out of the window's Border lets it be parented into
            // FavoriteContentHost later, since a WPF element can have only one parent.
            if (surface.DetachedHost != null) surface.DetachedHost.Child = null;
            surface.DetachedHost = null;
            surface.RefreshWindow = null;
            if (surface.Guard != null)
            {
                // The guard points back at the main window and AllowClose goes back to false,
                // undoing what ShowFavoriteContentWindow set.
                surface.Guard.Window = this;
                surface.Guard.AllowClose = false;
            }
            // When no window exists, only the references are reset.
            if (window == null) return;
            window.Close();
        }

        /// <summary>
        /// Moves a detached draft back into the preview. The window is closed, large preview is
        /// turned off, and the reveal pins the preview and docks the surface there.
        /// </summary>
        internal void EmbedFavoriteContent(TextEditorSurface surface)
        {
            if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return;
            CloseFavoriteContentWindow(surface);
            largePreview = false;
            RevealFavoriteContent(surface);
            // This is deferred through the dispatcher so that it runs after the reveal's work.
            // Focus is taken only if the surface is still live, still not detached, and actually
            // hosted in the preview.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!surface.Disposed && surface.DetachedWindow == null && FavoriteContentHost.Child == surface)
                {
                    EnterPickerEditing();
                    surface.Editor.Focus();
                }
            }));
        }

        private void FavoriteContentDetach_Click(object sender, RoutedEventArgs e)
        {
            // A null current editor is rejected by ShowFavoriteContentWindow itself.
            ShowFavoriteContentWindow(CurrentTextEditor);
        }

        /// <summary>
        /// Builds a dialog around the same surface instance, so text, undo history and guard carry
        /// over. A surface that already has a window is only revealed.
        /// </summary>
        internal void ShowFavoriteContentWindow(TextEditorSurface surface)
        {
            if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return;
            if (surface.DetachedWindow != null)
            {
                RevealFavoriteContent(surface);
                return;
            }
            // The surface leaves the preview host first because it is about to become the Border's
            // child.
            if (FavoriteContentHost.Child == surface) FavoriteContentHost.Child = null;
            // The grid has three rows: the heading and footer size to their content, and the
            // editor row takes the rest.
            var root = new Grid { Margin = new Thickness(20, 16, 20, 16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bool outputWindow = surface.IsOutput;
            bool snippetWindow = surface.IsSnippet;
            string title = TextEditorCaption(surface);
            StackPanel heading = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            root.Children.Add(heading);
            // The heading text and subtitle start collapsed. The heading text is later moved into
            // the header row, and both are handed to CompactEditorLayout on every resize.
            TextBlock headingText = new TextBlock { Text = title, Visibility = Visibility.Collapsed };
            heading.Children.Add(headingText);
            TextBlock subtitle = ManagementLabel(TextEditorDescription(surface));
            subtitle.Visibility = Visibility.Collapsed;
            heading.Children.Add(subtitle);

            Border body = new Border { Child = surface };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            StackPanel footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            Border footerLine = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 9) };
            footerLine.SetResourceReference(Border.BackgroundProperty, "ListDivider");
            footer.Children.Add(footerLine);

            Grid footerTop = new Grid { Margin = new Thickness(2, 0, 2, 8) };
            footerTop.ColumnDefinitions.Add(new ColumnDefinition());
            footerTop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The counter starts empty and is filled by RefreshWindow through EditorCounter.
            var count = ManagementLabel("");
            count.Margin = new Thickness(12, 0, 0, 0);
            count.HorizontalAlignment = HorizontalAlignment.Right; count.TextAlignment = TextAlignment.Right;
            var status = ManagementLabel(surface.Status);
            status.Margin = new Thickness(0);
            status.TextWrapping = TextWrapping.NoWrap;
            Grid.SetColumn(count, 1);
            footerTop.Children.Add(status);
            footerTop.Children.Add(count);
            NameControl(status, "收藏保存状态");
            Grid footerBottom = new Grid();
            footerBottom.ColumnDefinitions.Add(new ColumnDefinition());
            footerBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.Children.Add(footerBottom);
            // This margin replaces the one set when footerTop was created, now that it sits in the
            // first column of footerBottom beside the action buttons.
            footerTop.Margin = new Thickness(2, 0, 12, 0);
            footerTop.VerticalAlignment = VerticalAlignment.Center;
            // The status line is capped at 170 wide and trimmed with an ellipsis, and the tooltip
            // holds the full text.
            status.MaxWidth = 170;
            status.TextTrimming = TextTrimming.CharacterEllipsis;
            status.ToolTip = surface.Status;

            footerBottom.Children.Add(footerTop);
            DockPanel secondary = new DockPanel();
            Grid.SetColumn(secondary, 1);
            footerBottom.Children.Add(secondary);
            WrapPanel secondaryActions = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };

            Button paste = EditorAction("粘贴", true);
            // A new snippet with no source record is labelled "完成编辑" and anything else "返回预览";
            // both run ReturnEditorPreview.
            Button done = EditorAction(surface.IsNewSnippet && surface.SnippetSourceId == null ? "完成编辑" : "返回预览", false);
            NameControl(done, "完成编辑");
            // With keyboard focus inside the window, Escape activates this cancel button and so
            // returns to the preview. The PreviewKeyDown handler closes the window on Escape only
            // when focus is elsewhere.
            done.IsCancel = true;
            done.Margin = new Thickness(0, 0, 12, 4);
            Button save = EditorAction(surface.IsNewSnippet ? "保存片段" : "保存修改", false);
            // The save button is hidden for output drafts, matching the docked footer.
            save.Visibility = outputWindow ? Visibility.Collapsed : Visibility.Visible;
            save.ToolTip = "保存修改 · Ctrl+S";
            Button saveAs = EditorAction("更多输出 ▾", false);
            saveAs.ToolTip = "另存为收藏或代码片段，原记录保留";
            Button copy = EditorAction("复制", false);

            DockPanel.SetDock(paste, Dock.Right);
            paste.Margin = new Thickness(12, 0, 0, 4);
            secondary.Children.Add(paste);
            secondary.Children.Add(secondaryActions);
            // The actions are added as copy, save-as, then save, inside a right-aligned wrap
            // panel, with paste docked to their right.
            foreach (Button action in new[] { copy, saveAs, save })
            {
                secondaryActions.Children.Add(action);
            }

            // The heading text moves into a DockPanel: "更多 ▾" is docked right, then the done
            // button, and the last child, the heading text, fills the remaining width.
            heading.Children.Remove(headingText);
            var headerActions = new DockPanel();
            done.Height = 28; done.FontSize = 12; done.Margin = new Thickness(0, 0, 10, 0);
            Button itemMore = EditorAction("更多 ▾", false);
            itemMore.Height = 28; itemMore.Margin = new Thickness(0);
            DockPanel.SetDock(itemMore, Dock.Right);
            headerActions.Children.Add(itemMore);
            itemMore.Click += (_, args) => {
                // The anchor is chosen when the menu is clicked: the detached window if there
                // still is one, otherwise the editor.
                ContextMenu menu = EditorSecondaryMenu(surface, surface.DetachedWindow ?? (FrameworkElement)surface.Editor);
                menu.PlacementTarget = itemMore; menu.IsOpen = true;
            };
            headerActions.Children.Add(done);
            headerActions.Children.Add(headingText);
            heading.Children.Insert(0, headerActions);
            if (snippetWindow)
            {
                NameControl(save, "保存代码片段");
                NameControl(done, "取消编辑代码片段");
                NameControl(status, "片段保存状态");
            }
            paste.ToolTip = "粘贴当前草稿，不自动保存 · Ctrl+Enter 纯文本粘贴";
            Window window = ManagementDialog(title, 820, 640, root, 620, 460);
            window.Owner = this;
            // Each resize tells the surface its layout changed and lets CompactEditorLayout
            // rearrange the heading and footer.
            window.SizeChanged += (_, __) => surface.NotifyLayoutChanged();
            window.SizeChanged += (_, __) => CompactEditorLayout(window, subtitle, root, heading, headingText, done, footer);
            // These three links tie the surface to this window; CloseFavoriteContentWindow undoes
            // each of them.
            surface.DetachedWindow = window;
            surface.DetachedHost = body;
            surface.Guard.Window = window;
            surface.Guard.AllowClose = false;
            ConfigureEditorGuard(surface);
            // The surface is switched into its editable presentation here, as
            // UpdateFavoriteContent does when the draft is docked.
            surface.Title.Visibility = Visibility.Visible;
            surface.Editor.IsReadOnly = false;
            if (snippetWindow) surface.SnippetFields.Visibility = Visibility.Visible;
            // UpdateFavoriteContentTools invokes RefreshWindow for every surface. This closure
            // captures this window's controls and is set to null when the window closes, so later
            // refreshes skip it.
            surface.RefreshWindow = () =>
            {
                // A dirty draft's status gets a "● " prefix; for example, a status of "保存中…" on a
                // dirty draft reads "● 保存中…".
                status.Text = surface.Dirty ? "● " + surface.Status : surface.Status;
                count.Text = EditorCounter(surface);
                save.ToolTip = surface.IsSnippet ? "保存代码片段" : "保存修改 · Ctrl+S";
                saveAs.IsEnabled = !surface.Saving;
                window.Title = TextEditorCaption(surface);
            };
            save.Click += async (_, __) => await SaveFavoriteContent(surface);
            done.Click += async (_, __) => await ReturnEditorPreview(surface);
            saveAs.Click += (_, __) =>
            {
                ContextMenu menu = EditorSaveAsMenu(surface, window);
                menu.PlacementTarget = saveAs; menu.IsOpen = true;
            };
            copy.Click += async (_, __) => await EditorClipboardAction(surface, false);
            paste.Click += async (_, __) => await PasteFavoriteContent(surface);
            window.PreviewKeyDown += async (_, args) =>
            {
                // Escape closes the window only when focus is outside it, no editor menu is open
                // and no save is running. The close still passes through the Closing prompt.
                if (args.Key == Key.Escape && !window.IsKeyboardFocusWithin && !surface.EditorMenusOpen() && !surface.Saving) { args.Handled = true; window.Close(); return; }
                if (args.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && !surface.Saving) { args.Handled = true; await SaveEditorDraft(surface); return; }
                // Page keys go to the surface's pager without being marked handled here.
                if (args.Key == Key.PageDown && !surface.Saving) { surface.HandlePagerKey(args); return; }
                if (args.Key == Key.PageUp && !surface.Saving) { surface.HandlePagerKey(args); return; }
                // Shift+Enter pastes with plain false, for favorite drafts only. Ctrl+Enter asks
                // for plain text on favorites and passes false otherwise. Snippets still paste as
                // plain text, because PasteFavoriteContent adds IsSnippet to the plain flag, and
                // output drafts go to PasteOutputContent.
                if (args.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Shift && !surface.IsOutput && !surface.IsSnippet && !surface.Saving)
                { args.Handled = true; RunAfterModifiersReleased(() => PasteFavoriteContent(surface, false)); return; }
                if (args.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control && !surface.Saving) { args.Handled = true; RunAfterModifiersReleased(() => PasteFavoriteContent(surface, !surface.IsOutput && !surface.IsSnippet)); return; }
                // Alt+Enter on a favorite draft runs the same handler as the tool button.
                if (args.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt && !surface.IsOutput && !surface.IsSnippet) { args.Handled = true; Tool_Click(null, null); return; }
                // An apostrophe key without Alt or Windows, a read-only editor, or a running save
                // returns here unhandled, so the find and word-delete shortcuts below are not
                // reached.
                bool leadingApostrophe = args.Key == Key.Oem7 && args.SystemKey == Key.None &&
                    (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) == ModifierKeys.None;
                if (leadingApostrophe || surface.Editor.IsReadOnly || surface.Saving) return;
                if (args.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                { args.Handled = true; surface.Editor.Focus(); surface.OpenEditorFind(); return; }
                // Only Ctrl+Delete, Ctrl+D and Alt+Backspace go on; every other key is left to the
                // editor.
                if (!((args.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control) ||
                      (args.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control) ||
                      (args.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.Alt && !surface.Editor.IsReadOnly))) return;
                args.Handled = true;
                await RunAfterModifiersReleased(async () =>
                {
                    // Saving is checked again because a save can begin while the action waits.
                    // Backspace removes the word before the caret; the other two keys remove the
                    // word after it.
                    if (!surface.Saving) await (args.Key == Key.Back ? EditorBackspaceWord(surface) : EditorDeleteWord(surface));
                });
            };
            window.Closing += async (_, args) =>
            {
                // The prompt appears only while this window is still the surface's window. A
                // declined prompt or an exception cancels the close, and an accepted one closes
                // the find bar.
                try { if (surface.DetachedWindow == window && !await ConfirmEditorDraft(surface.Guard)) args.Cancel = true; else CloseEditorSearch(surface); }
                catch { args.Cancel = true; }
            };
            // The surface is forgotten only if this window is still its detached window; a window
            // closed after re-embedding leaves the surface alone. The reference is cleared first,
            // so forgetting the surface does not call Close on the window that just closed.
            window.Closed += (_, __) => { if (surface.DetachedWindow == window) { surface.DetachedWindow = null; ForgetFavoriteContent(surface); } UpdateSceneDetail(); };
            // After showing the window, the preview is rebuilt now that the surface lives in the
            // window, and the editor takes focus.
            window.Show();
            UpdateFavoriteContent();
            surface.Editor.Focus();
        }

        /// <summary>
        /// Ends the draft and goes back to its record in the preview. A dirty draft needs the
        /// prompt's consent; a clean one is forgotten without asking.
        /// </summary>
        async Task ReturnEditorPreview(TextEditorSurface surface)
        {
            if (surface == null || surface.Disposed || surface.Saving) return;
            if (surface.Dirty && !await ConfirmEditorDraft(surface.Guard)) return;
            // The first history entry matching the draft's own id, its snippet source, or any of
            // its output sources is the record that gets selected.
            Clip item = history.Items.FirstOrDefault(x => x.Id == surface.Id ||
                x.Id == surface.SnippetSourceId || (surface.Sources != null && surface.Sources.Any(y => y.Id == x.Id)));
            // The draft is forgotten before the list changes. It is then gone from the draft
            // dictionaries, so the preview rebuilt below shows the record itself.
            ForgetFavoriteContent(surface);
            if (item != null)
            {
                if (!HistoryList.Items.Contains(item))
                {
                    // A record that is not listed is brought back under "全部", since the matched
                    // record can be an ordinary history source rather than a favorite.
                    filter = "全部";
                    favoriteGroupFilter = sourceFilter = timeFilter = null;
                    tagFilter = null;
                    SearchBox.Clear();
                    Refresh();
                }
                HistoryList.SelectedItem = item;
                if (!previewPinned && !largePreview) PinPreview_Click(null, null);
                else
                {
                    previewOpen = true;
                    ApplyPreviewLayout();
                }
            }
            UpdateSceneDetail();
            RestorePickerAfterEditor();
        }

        /// <summary>
        /// The draft prompt's "保留草稿": editing ends and its window closes, but the surface, its
        /// undo history and its guard stay, so exit protection still covers the draft and editing
        /// again resumes it.
        /// </summary>
        void KeepEditorDraft(TextEditorSurface surface)
        {
            // The surface stays in its dictionary and its guard stays in editorDrafts; only the
            // window and the editing state end.
            if (surface == null || surface.Disposed) return;
            CloseFavoriteContentWindow(surface);
            surface.Editing = false;
            UpdateSceneDetail();
            RestorePickerAfterEditor();
        }

        internal async Task<bool> SaveFavoriteContent(TextEditorSurface surface)
        {
            // Output and snippet surfaces go to their own save routines before any of the checks
            // below. The return value is true when the draft has nothing left to save.
            if (surface?.IsOutput == true) return await SaveOutputContent(surface);
            if (surface?.IsSnippet == true) return await SaveSnippetContent(surface);
            if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return false;
            // A clean draft counts as saved, and nothing is written.
            if (!surface.Dirty) return true;
            // Saving and a disabled surface stop the key handlers, buttons and the reload in
            // UpdateFavoriteContent from touching this draft until the finally block.
            surface.Saving = true; surface.Status = "保存中…"; surface.Error = false; surface.IsEnabled = false;
            UpdateFavoriteContentTools();
            // The values captured here are the ones written. After the await they are compared
            // with the fields to detect typing that happened during the save.
            string title = surface.Title.Text, text = surface.Editor.Text;
            string group = surface.Group?.Text;
            string note = surface.Note.Text;
            int slot = surface.FavoriteSlot.SelectedIndex;
            try
            {
                Clip item = history.Items.FirstOrDefault(x => x.Id == surface.Id);
                // If the stored text or alias differs from the baseline, the record was changed
                // elsewhere. The exception's message becomes the status and the draft is left as
                // it is.
                if (item == null || item.Text != surface.BaselineText || item.Alias != surface.BaselineAlias)
                    throw new InvalidOperationException("内容已在其他窗口更改，请重新打开后编辑；当前草稿保留。");
                // Group, note and slot are read again after CheckEditorMetadata, which runs
                // between the first capture and the write.
                CheckEditorMetadata(surface, item);
                group = surface.Group?.Text;
                note = surface.Note.Text;
                slot = surface.FavoriteSlot.SelectedIndex;
                // Both the baseline values and the new values, plus the tags, go to
                // SaveTextNoteChanges.
                var updated = await SaveTextNoteChanges(item.Id, surface.BaselineText, surface.BaselineAlias,
                    title, text, group, surface.BaselineGroup, note, slot, surface.Tags.ToArray());
                // A null result, or a draft forgotten or a window locked during the await, returns
                // false; the finally block still runs.
                if (updated == null || surface.Disposed || locked || exiting) return false;
                // Loading keeps the assignments below from counting as user edits, since
                // FavoriteContentChanged ignores changes while it is set.
                surface.Loading = true;
                try
                {
                    // The title is replaced only if it is unchanged since capture. For example,
                    // with "A" captured and "AB" typed during the save, the field keeps "AB", the
                    // baseline becomes the stored alias, and the draft stays dirty.
                    if (surface.Title.Text == title) surface.Title.Text = updated.Alias;
                    surface.BaselineText = updated.Text; surface.BaselineAlias = updated.Alias;
                    surface.BaselineTitle = updated.Alias;
                    if (surface.Group != null)
                    {
                        if (surface.Group.Text == group) surface.Group.Text = updated.FavoriteGroup ?? "";
                        surface.BaselineGroup = updated.FavoriteGroup ?? "";
                    }
                    AcceptEditorMetadata(surface, updated, note, slot);
                }
                finally { surface.Loading = false; }
                // The status has three cases: edits made during the save, a record kept in memory
                // only, or a normal saved favorite. The return value is false in the first case.
                surface.Status = surface.Dirty ? "已保存上次版本 · 当前仍有修改" :
                    updated.Temporary ? "已保存到内存 · 锁屏或退出后清除" : "已保存到收藏";
                return !surface.Dirty;
            }
            catch (Exception ex)
            {
                if (!surface.Disposed)
                {
                    surface.Error = true;
                    // Messages from argument and invalid-operation errors, such as the conflict
                    // above, are shown as they are; any other failure gets a generic disk message.
                    surface.Status = ex is ArgumentException || ex is InvalidOperationException ? ex.Message
                        : "保存失败，原内容与草稿保留，请检查磁盘后重试。";
                }
                return false;
            }
            finally
            {
                // This runs on every exit path, including the early false after the write and the
                // conflict exception.
                surface.Saving = false;
                if (!surface.Disposed) surface.IsEnabled = true;
                UpdateFavoriteContent();
            }
        }

        private async void FavoriteContentSave_Click(object sender, RoutedEventArgs e)
        {
            await SaveFavoriteContent(CurrentTextEditor);
        }

        private async void FavoriteContentCancel_Click(object sender, RoutedEventArgs e)
        {
            TextEditorSurface surface = CurrentTextEditor;
            if (surface == null || surface.Saving) return;
            if (surface.Dirty && !await ConfirmEditorDraft(surface.Guard)) return;
            ForgetFavoriteContent(surface);
            UpdateSceneDetail();
            RestorePickerAfterEditor();
        }

        /// <summary>
        /// When the selected record is output while its draft is edited in the preview, the draft
        /// replaces the record; otherwise the item comes back unchanged.
        /// </summary>
        internal Clip FavoriteContentOutput(Clip item)
        {
            TextEditorSurface surface = activeFavoriteContent;
            if (item == null || !FavoriteContentEligible || surface == null ||
                !InlineTextEditing || surface.Id != item.Id) return item;
            return FavoriteDraftOutput(item, surface);
        }

        Clip FavoriteDraftOutput(Clip item, TextEditorSurface surface)
        {
            // Unchanged text returns the same object, which PasteFavoriteContent detects by
            // reference. A blank draft sets an error and returns null so nothing is output.
            // Anything else becomes a new text clip.
            if (surface.Editor.Text == item.Text) return item;
            if (string.IsNullOrWhiteSpace(surface.Editor.Text))
            {
                surface.Status = "正文为空，未粘贴；草稿保留。";
                surface.Error = true; UpdateFavoriteContentTools(); return null;
            }
            return BelvoFen.Clip.TextOutput(item, surface.Editor.Text);
        }

        internal async Task<bool> PasteFavoriteContent(TextEditorSurface surface, bool plain = false)
        {
            if (surface?.IsOutput == true) return await PasteOutputContent(surface);
            if (surface == null || surface.Disposed || surface.Saving || sending || locked || exiting) return false;
            // A new snippet pastes against its source record, and every other draft against its
            // own record.
            Clip item = history.Items.FirstOrDefault(x => x.Id == (surface.IsNewSnippet ? surface.SnippetSourceId : surface.Id));
            if (item == null)
            {
                surface.Status = surface.IsNewSnippet && surface.SnippetSourceId == null
                    ? "请先保存新片段，再粘贴。当前草稿保留。"
                    : "来源记录已清理，未粘贴。当前草稿保留。";
                surface.Error = true; UpdateFavoriteContentTools(); return false;
            }
            Clip output = FavoriteDraftOutput(item, surface);
            if (output == null) return false;
            // The detached window is hidden during the send. It is shown again only on failure,
            // and only if the draft still belongs to that window.
            Window window = surface.DetachedWindow;
            window?.Hide();
            bool ok = false;
            try
            {
                // The paste is plain when asked, for snippets, for edited text, or when
                // DefaultPlain says so. An edited favorite therefore pastes as plain text, because
                // FavoriteDraftOutput returned a new object.
                ok = await Send(output, plain || surface.IsSnippet || !ReferenceEquals(output, item) || DefaultPlain(item, false),
                    lastTarget, lastTargetPid, true, null, message =>
                    {
                        // A send failure reports through this callback and marks the draft's
                        // status as an error.
                        surface.Status = message + " · 草稿保留"; surface.Error = true;
                    });
                return ok;
            }
            finally
            {
                if (!surface.Disposed && !locked && !exiting)
                {
                    if (ok)
                    {
                        // After a successful paste, the status tells whether the draft still holds
                        // unsaved changes.
                        surface.Status = surface.Dirty ? "已粘贴 · 修改尚未保存" : "已粘贴 · 原内容未变";
                        surface.Error = false;
                    }
                    else if (window != null && surface.DetachedWindow == window) RevealFavoriteContent(surface);
                    UpdateFavoriteContentTools();
                }
            }
        }

        internal async Task PinFavoriteContent()
        {
            // The order of precedence is a docked new snippet, then a docked output draft, then
            // the active favorite draft while the preview is eligible, and finally the selected
            // record itself.
            if (InlineNewSnippetContent != null)
            {
                await PinFavoriteDraft(InlineNewSnippetContent);
                return;
            }
            if (InlineOutputContent != null) { await PinOutputContent(InlineOutputContent); return; }
            if (!FavoriteContentEligible) return;
            if (activeFavoriteContent != null)
            {
                await PinFavoriteDraft(activeFavoriteContent);
                return;
            }
            ShowTextNote(selected);
        }

        internal async Task PinFavoriteDraft(TextEditorSurface surface)
        {
            // A pending save-as form saves the copy first and pins the copy that was saved.
            if (surface?.SaveAsDirty == true)
            {
                if (await SaveEditorCopy(surface)) ShowTextNote(surface.SavedOutput);
                return;
            }
            if (surface?.IsOutput == true) { await PinOutputContent(surface); return; }
            if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return;
            bool unresolved = surface.IsNewSnippet || surface.Dirty;
            // A new or dirty draft is saved first, and nothing is pinned if that save fails.
            if (unresolved && !await SaveFavoriteContent(surface)) return;
            Clip item = history.Items.FirstOrDefault(x => x.Id == surface.Id);
            if (item != null && !locked && !exiting) ShowTextNote(item);
        }

        private async void FavoriteContentPin_Click(object sender, RoutedEventArgs e)
        {
            // In the reading view the stored record is pinned only if it still has the same text
            // and is a favorite or snippet; otherwise the generic note handler runs.
            if (ReadingTextEligible && !InlineTextEditing)
            {
                Clip current = history.Items.FirstOrDefault(x => x.Id == selected.Id &&
                    x.Text == selected.Text && (x.Favorite || x.IsCodeSnippet));
                if (current != null)
                {
                    var opened = ShowTextNote(current);
                    // The feedback is marked as an error when no note was opened.
                    SetReadingFeedback(opened != null ? "已打开原记录便签" : StatusText.Text, opened == null);
                }
                else OpenTextNote(sender, e);
                return;
            }
            await PinFavoriteContent();
        }

        /// <summary>
        /// Only the record itself, a text favorite or code snippet still in history, is edited in
        /// place; queue snapshots and ordinary history go through an output draft.
        /// </summary>
        internal bool CanEditFavoriteContent(Clip item)
        {
            // Membership in history is checked by id, so a stale Clip object for a record that is
            // still present passes.
            return item != null && item.QueueKey == null && (item.Favorite || item.IsCodeSnippet) && DeveloperTools.IsText(item)
                && history.Items.Any(x => x.Id == item.Id);
        }

        /// <summary>
        /// The preview hosts the favorite editor for one editable favorite, or a snippet in any
        /// filter, shown in a pinned or large preview.
        /// </summary>
        bool FavoriteContentEligible => ready && !locked && !exiting && previewOpen && (previewPinned || largePreview)
            && HistoryList.SelectedItems.Count == 1 && CanEditFavoriteContent(selected) && (filter == "收藏" || selected.IsCodeSnippet);

        /// <summary>
        /// A saved name must be 1 to 80 characters without line breaks, so a name drawn from the
        /// text is flattened and cut to fit.
        /// </summary>
        string FavoriteContentTitle(Clip item)
        {
            // Control characters become spaces and the result is trimmed. For example, "a\nb"
            // gives "a b". A 100-character title is cut to 80 and trimmed at the end, so it can
            // end up shorter than 80.
            string title = new string(item.Title.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            return title.Length > 80 ? title.Substring(0, 80).TrimEnd() : title;
        }

        /// <summary>
        /// One draft per record: an existing draft is returned as it is, an output draft of the
        /// same single record becomes its favorite draft, otherwise a new surface is built.
        /// </summary>
        internal TextEditorSurface FavoriteContentFor(Clip item)
        {
            // An existing draft is returned untouched, even while it is mid-save.
            if (favoriteContentDrafts.TryGetValue(item.Id, out var surface)) return surface;
            // Marking a record as a favorite while it is edited keeps the one draft, its undo
            // history and its guard.
            if (outputContentDrafts.TryGetValue("output:" + item.ViewKey, out surface) && !surface.Disposed)
            {
                // The output draft is removed under its current Id and then given the record's Id
                // below, so it moves between dictionaries instead of being copied.
                outputContentDrafts.Remove(surface.Id);
                if (inlineOutputContent == surface) inlineOutputContent = null;
            }
            else surface = CreateTextEditor(item.TextNoteRevision(item.Alias ?? FavoriteContentTitle(item), item.Text));
            surface.Loading = true;
            try
            {
                // Sources are cleared because the draft now edits the record itself, not an output
                // built from other records.
                surface.Id = item.Id; surface.Sources = null; surface.Original = item.Text;
                // Baselines are the stored record, so every difference still in a field counts as
                // an edit and a save detects changes made elsewhere.
                surface.BaselineText = item.Text; surface.BaselineAlias = item.Alias; surface.BaselineTitle = item.Alias ?? FavoriteContentTitle(item);
                surface.BaselineGroup = item.FavoriteGroup ?? ""; surface.BaselineNote = item.Note ?? "";
                // The slot is clamped to 0 to 9, so 12 becomes 9 and -1 becomes 0. Missing tags
                // become an empty array.
                surface.BaselineSlot = Math.Max(0, Math.Min(9, item.FavoriteSlot)); surface.BaselineTags = (item.Tags ?? new string[0]).ToArray();
                // A snippet record that arrives through an output draft is set up as a snippet and
                // loads its snippet metadata.
                if (item.IsCodeSnippet && !surface.IsSnippet) { ConfigureSnippetContent(surface, item, null); LoadSnippetMetadata(surface, item); }
            }
            finally { surface.Loading = false; }
            // Adding cannot meet a duplicate id, because the lookup at the top has already
            // returned any existing draft.
            favoriteContentDrafts.Add(item.Id, surface);
            // This sets the initial status, and it runs after Loading is cleared so it is not
            // skipped.
            FavoriteContentChanged(surface);
            return surface;
        }

        /// <summary>
        /// The edit entry of the reading view; it takes the same route as the edit tool.
        /// </summary>
        private void BeginFavoriteContentEdit(object sender, RoutedEventArgs e) => Edit_Click(sender, e);

        /// <summary>
        /// Arranges the preview for the current selection: a docked new snippet or output draft,
        /// the selected favorite's editing draft, or the reading view. No draft is created here.
        /// </summary>
        internal void UpdateFavoriteContent()
        {
            // Nothing happens before the preview controls exist.
            if (FavoriteContentHost == null) return;
            // Drafts follow changes saved elsewhere: a clean draft reloads its record, an edited
            // one takes only the fields the user has not touched.
            foreach (TextEditorSurface draft in favoriteContentDrafts.Values.Where(x => !x.Saving).ToArray())
            {
                Clip item = history.Items.FirstOrDefault(x => x.Id == draft.Id);
                if (item == null) continue;
                // A clean draft whose text or alias changed reloads completely. Otherwise,
                // differences in tags, note, slot, group or snippet language refresh only the
                // metadata.
                if (!draft.Dirty && (draft.BaselineText != item.Text || draft.BaselineAlias != item.Alias)) LoadFavoriteContent(draft, item);
                else if (!TagCatalog.Same(draft.BaselineTags, item.Tags) || draft.BaselineNote != (item.Note ?? "") || draft.BaselineSlot != item.FavoriteSlot
                    || draft.BaselineGroup != (item.FavoriteGroup ?? "") || draft.IsSnippet && draft.BaselineLanguage != SnippetCatalog.Language(item.SnippetLanguage))
                {
                    RefreshEditorMetadata(draft, item);
                    RefreshSnippetMetadata(draft, item);
                }
            }
            // Docked new-snippet and output drafts take the preview first; only when neither
            // claims it is the favorite draft considered.
            if (!UpdateNewSnippetContent() && !UpdateOutputContent())
            {
                // The active draft is set only when the preview is eligible and the selected
                // record has a live draft.
                activeFavoriteContent = FavoriteContentEligible && favoriteContentDrafts.TryGetValue(selected.Id, out var draft) && !draft.Disposed ? draft : null;
                // A kept or detached draft stays active for the item, but only an editing draft
                // outside its own window takes over the preview body.
                TextEditorSurface surface = InlineTextEditing ? activeFavoriteContent : null;
                FavoriteButton.Visibility = PinButton.Visibility = PreviewMoreButton.Visibility = Visibility.Visible;
                if (surface != null)
                {
                    FavoriteContentTools.Visibility = FavoriteContentHost.Visibility = Visibility.Visible;
                    FavoriteReadingBody.Visibility = Visibility.Collapsed;
                    // The host's child is replaced only when it holds something else, so the
                    // editor is not re-parented on every update.
                    if (!ReferenceEquals(FavoriteContentHost.Child, surface)) { FavoriteContentHost.Child = null; FavoriteContentHost.Child = surface; }
                    surface.Editor.IsReadOnly = false; surface.Title.Visibility = Visibility.Visible;
                    if (surface.IsSnippet) surface.SnippetFields.Visibility = Visibility.Visible;
                    DetailKind.Text = TextEditorCaption(surface); DetailNote.Text = TextEditorDescription(surface);
                    CodeTools.Visibility = ImageTools.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // With no draft being edited, the host is emptied and the reading body is
                    // shown. The footer tools appear only when the reading view allows text
                    // actions.
                    FavoriteContentHost.Child = null;
                    FavoriteContentHost.Visibility = Visibility.Collapsed;
                    FavoriteReadingBody.Visibility = Visibility.Visible;
                    FavoriteContentTools.Visibility = ReadingTextEligible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            UpdateReadingPresentation();
            UpdateFavoriteContentTools();
        }

        /// <summary>
        /// This concatenates the three dictionaries lazily. Callers take a copy first, because
        /// ForgetFavoriteContent removes surfaces from them.
        /// </summary>
        IEnumerable<TextEditorSurface> EditorSurfaces => favoriteContentDrafts.Values.Concat(outputContentDrafts.Values).Concat(newSnippetContentDrafts.Values);

        /// <summary>
        /// Refreshes every editor window and, while a draft is edited in the preview, the status
        /// line and the footer actions, which then act on the draft instead of the record.
        /// </summary>
        void UpdateFavoriteContentTools()
        {
            // Every surface's window refresh runs first; docked surfaces have no RefreshWindow and
            // are skipped.
            foreach (TextEditorSurface draft in EditorSurfaces.ToArray()) draft.RefreshWindow?.Invoke();
            if (FavoriteContentTools == null) return;
            TextEditorSurface surface = InlineTextEditing ? CurrentTextEditor : null;
            FavoriteContentCancel.Visibility = FavoriteContentDetach.Visibility = FavoriteContentSaveAs.Visibility = surface != null ? Visibility.Visible : Visibility.Collapsed;
            // With no draft edited inline, only the cancel, detach, save-as and save buttons are
            // set, and the other tools keep their state.
            if (surface == null) { FavoriteContentSave.Visibility = Visibility.Collapsed; return; }
            FavoriteContentStatus.Text = EditorStatusSummary(surface);
            FavoriteContentStatus.ToolTip = EditorStatusText(surface);
            FavoriteContentStatus.SetResourceReference(TextBlock.ForegroundProperty, surface.Error ? "DangerText" : "ListSecondary");
            FavoriteContentCount.Text = EditorCounter(surface);
            FavoriteContentEdit.Visibility = Visibility.Collapsed;
            FavoriteContentCopy.Visibility = FavoriteContentQueue.Visibility = FavoriteContentPin.Visibility = Visibility.Visible;
            FavoriteContentCancel.Content = "返回预览";
            FavoriteContentCancel.ToolTip = surface.Dirty ? "结束编辑 · 选择保存、保留草稿或放弃修改" : "返回预览";
            // An output draft never overwrites its sources; it is saved as a new favorite instead.
            FavoriteContentSave.Visibility = surface.IsOutput ? Visibility.Collapsed : Visibility.Visible;
            FavoriteContentSave.Content = surface.IsNewSnippet ? "保存片段" : "保存修改";
            FavoriteContentSave.ToolTip = (surface.IsSnippet ? "保存代码片段" : "保存修改") + " · Ctrl+S";
            NameControl(FavoriteContentSave, surface.IsSnippet ? "保存代码片段" : "保存当前收藏修改");
            // Save is enabled for a new snippet or a dirty draft, unless a save-as form is pending
            // or a save is running. A clean favorite therefore shows a disabled save button.
            FavoriteContentSave.IsEnabled = (surface.IsNewSnippet || surface.Dirty) && !surface.SaveAsDirty && !surface.Saving;
            FavoriteContentSaveAs.Content = "更多输出 ▾";
            FavoriteContentSaveAs.ToolTip = "另存为收藏或代码片段，原记录保留";
            FavoriteContentDetach.ToolTip = "在独立窗口中编辑同一草稿";
            FavoriteContentCopy.ToolTip = "复制当前草稿 · 不自动保存";
            NameControl(FavoriteContentCopy, "复制当前草稿");
            FavoriteContentQueue.ToolTip = "将当前草稿加入队列 · 原记录保留";
            FavoriteContentPin.ToolTip = "固定为文字便签 · 未保存的修改先保存";
            NameControl(FavoriteContentPin, "固定便签");
            FavoriteContentPaste.ToolTip = "粘贴当前草稿，不自动保存 · Ctrl+Enter 纯文本粘贴";
            NameControl(FavoriteContentPaste, "粘贴当前草稿");
            FavoriteContentCancel.IsEnabled = FavoriteContentSaveAs.IsEnabled = FavoriteContentDetach.IsEnabled = !surface.Saving;
            // Copy, queue and paste also wait for a send that is still running.
            FavoriteContentCopy.IsEnabled = FavoriteContentQueue.IsEnabled = FavoriteContentPaste.IsEnabled = !surface.Saving && !sending;
        }

        /// <summary>
        /// Runs after every user edit of a draft field and states whether the draft still differs
        /// from what it was opened on; programmatic loads are not edits.
        /// </summary>
        internal void FavoriteContentChanged(TextEditorSurface surface)
        {
            // Changes made while loading, saving or after disposal are not treated as edits.
            if (surface == null || surface.Disposed || surface.Loading || surface.Saving) return;
            string kept = surface.IsOutput || surface.IsNewSnippet ? "原记录保留" : "原内容未变";
            surface.Error = false;
            // A clean draft's status depends on its kind. A dirty one says "草稿未保存" when text or
            // title changed, and "有未保存修改" when only metadata changed; for example, a tag-only edit
            // to a favorite reads "有未保存修改 · 原内容未变".
            surface.Status = !surface.Dirty
                ? surface.IsOutput ? "原记录未变 · 可编辑后粘贴或另存"
                : surface.IsNewSnippet ? "新片段尚未保存 · 保存会新建记录，来源保留"
                : "原内容未变 · 保存后更新这条" + (surface.IsSnippet ? "片段" : "收藏")
                : surface.Editor.Text != surface.BaselineText || surface.Title.Text != surface.BaselineTitle ? "草稿未保存 · " + kept
                : "有未保存修改 · " + kept;
            UpdateFavoriteContentTools();
        }

        /// <summary>
        /// Ends a draft for good: its guard, window and find bar go, and its text, fields and
        /// undo history are wiped so a discarded or locked-away edit leaves nothing behind.
        /// </summary>
        internal void ForgetFavoriteContent(TextEditorSurface surface)
        {
            if (surface == null || surface.Disposed) return;
            // Whether the draft was docked is recorded before the host is cleared, so the preview
            // is rebuilt only in that case.
            bool shown = FavoriteContentHost.Child == surface;
            // Disposed first, so the guard reports no draft and closing the window asks nothing.
            surface.Disposed = true; surface.Editing = false; surface.SaveAsDirty = false;
            if (surface.Guard != null) editorDrafts.Remove(surface.Guard);
            // An entry is removed only where it is this same surface, so another surface stored
            // under the same id is left in place.
            foreach (var drafts in new[] { favoriteContentDrafts, outputContentDrafts, newSnippetContentDrafts })
                if (surface.Id != null && drafts.TryGetValue(surface.Id, out var found) && found == surface) drafts.Remove(surface.Id);
            if (activeFavoriteContent == surface) activeFavoriteContent = null;
            if (inlineOutputContent == surface) inlineOutputContent = null;
            if (inlineNewSnippetContent == surface) inlineNewSnippetContent = null;
            CloseEditorSearch(surface);
            CloseFavoriteContentWindow(surface);
            if (shown) FavoriteContentHost.Child = null;
            surface.Loading = true;
            // Turning off undo clears the TextBox undo stack, so the wiped text cannot be brought
            // back with undo.
            surface.Editor.IsUndoEnabled = false;
            // Boxes the surface does not have, such as a missing group field, are skipped by the
            // null check.
            foreach (TextBox box in new[] { surface.Editor, surface.Title, surface.Note, surface.Group, surface.SaveAsTitle, surface.SaveAsGroup, surface.TagInput }) box?.Clear();
            surface.Tags = surface.BaselineTags = new string[0];
            surface.BaselineText = surface.BaselineTitle = surface.BaselineNote = surface.BaselineGroup = "";
            surface.Sources = null; surface.Original = surface.BaselineAlias = null; surface.SavedOutput = null;
            surface.Markdown?.Dispose();
            if (shown) UpdateFavoriteContent();
        }

        /// <summary>
        /// Drops every draft without asking, as lock, reset and the checks require.
        /// </summary>
        internal void ClearFavoriteContentDrafts()
        {
            // A copy of the surfaces is taken first, because each forget removes its surface from
            // the dictionaries being enumerated.
            foreach (TextEditorSurface surface in EditorSurfaces.ToArray()) ForgetFavoriteContent(surface);
            // The docked references are cleared again and the preview is rebuilt once, after all
            // drafts are gone.
            activeFavoriteContent = inlineOutputContent = inlineNewSnippetContent = null;
            UpdateFavoriteContent();
        }

        /// <summary>
        /// Fits the draft prompt to what the surface is now: its wording follows the kind, which
        /// can change while open, and keeping the draft closes the editing view only.
        /// </summary>
        void ConfigureEditorGuard(TextEditorSurface surface)
        {
            EditorDraftGuard guard = surface.Guard;
            if (guard == null) return;
            // The text is chosen when the prompt asks for it, so it follows a kind that changed
            // after the guard was created.
            guard.Describe = () => surface.IsOutput ? "本次输出有尚未另存的修改。保存会新建收藏，原始记录保留。"
                : surface.IsNewSnippet ? "代码片段有尚未保存的修改。保存会新建片段，来源记录保留。"
                : (surface.IsSnippet ? "代码片段“" : "收藏“") + surface.BaselineTitle + "”有未保存的修改。保存后继续，或放弃本次编辑。";
            // Keeping closes the window and ends editing but does not forget the draft.
            guard.Keep = () => KeepEditorDraft(surface);
        }

        /// <summary>
        /// Ctrl+S and the draft prompt save the same way: an open save-as form saves the copy,
        /// otherwise the draft goes to its own target.
        /// </summary>
        internal Task<bool> SaveEditorDraft(TextEditorSurface surface)
        {
            // An open save-as form takes priority over the draft's own target.
            return surface?.SaveAsDirty == true ? SaveEditorCopy(surface) : SaveFavoriteContent(surface);
        }

        /// <summary>
        /// This returns false when no eligible draft has keyboard focus. Ctrl+S and Ctrl+Enter are
        /// handled and return true. Any other key returns true, except Escape and Ctrl+F, which
        /// return false.
        /// </summary>
        async Task<bool> HandleFavoriteContentKey(KeyEventArgs e)
        {
            TextEditorSurface surface = CurrentTextEditor;
            if (surface == null || !surface.IsKeyboardFocusWithin ||
                !surface.IsOutput && !surface.IsNewSnippet && !FavoriteContentEligible)
                return false;
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                await SaveEditorDraft(surface);
                return true;
            }
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                // Ctrl+Enter pastes an output draft through its own routine, pastes a snippet as
                // plain text, and sends a favorite draft through the plain-paste handler.
                if (surface.IsOutput) await PasteOutputContent(surface);
                else if (surface.IsSnippet) await PasteFavoriteContent(surface, true);
                else Plain_Click(null, null);
                return true;
            }
            return e.Key != Key.Escape && (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control);
        }
    }
}
