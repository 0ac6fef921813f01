/*
 * Handles the per-row action buttons of the history list, plus a self-check that exercises them. A
 * button click takes the row's Clip from its DataContext and passes the button's Tag to
 * RunRowAction. RunRowAction sends the request to copy, paste, queue, pin, favorite, delete and
 * other handlers, but only while the window is not locked, exiting or sending. Pin and favorite go
 * through ToggleOrganization, which holds groupWritePending during the save; RemoveItems refuses
 * to run while that flag is set and may ask ConfirmRowRemoval first. TryOpenItemMenu opens the
 * list's context menu from the keyboard, and RunRowToolsProbe drives all of these and writes
 * PASS/FAIL lines to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using IOPath = System.IO.Path;
using Markdig;

namespace BelvoFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Inserts three synthetic records at the top of history, then runs row actions, layout,
        /// hover, preview and keyboard-menu scenarios against them. Each outcome is collected as a
        /// PASS or FAIL line rather than thrown, so one failing check does not stop the rest.
        /// </summary>
        async Task RunRowToolsProbe()
        {
            List<string> checks = new List<string>();
            // Records one line per check, prefixing its name with its result, so the output file
            // reads as a flat checklist in execution order.
            Action<bool, string> check = (ok, name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
            preferences.ShowTools = true; ApplyQuickPanel();
            Clip text = new Clip { Text = "本周项目进度已更新，请查收。", Source = "办公文档" }; text.Temporary = true;
            Clip code = new Clip { Text = "function collect() {\n  return items;\n}", Source = "Code" }; code.Temporary = true;
            Clip mutable = new Clip { Text = "仅用于验证删除目标的合成内容", Source = "合成验收" }; mutable.Temporary = true;
            // The three records take list positions 0, 1 and 2, so they are the first rows a
            // reader of the list sees before Refresh rebuilds the view.
            history.Items.Insert(0, text); history.Items.Insert(1, code); history.Items.Insert(2, mutable); Refresh();
            // Code is selected before text, which is the reverse of their list order, so later
            // checks can tell selection order apart from display order.
            HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(code); HistoryList.SelectedItems.Add(text);
            preferences.QueueClickOrder = true; UpdateQuickHints();
            // The snapshot is taken before acting on the unselected mutable row. Each later
            // comparison with it shows that the row action left the user's selection and its order
            // untouched.
            Clip[] order = OrderedSelection(); await RunRowAction(mutable, "copy"); check(OrderedSelection().SequenceEqual(order), "Copying an unselected row preserves multi-selection order");
            await RunRowAction(mutable, "pin"); check(mutable.Pinned && !text.Pinned && !code.Pinned && OrderedSelection().SequenceEqual(order), "Row pin targets its own item without changing selected queue order");
            await RunRowAction(mutable, "favorite"); check(mutable.Favorite && !text.Favorite && !code.Favorite && OrderedSelection().SequenceEqual(order), "Row favorite targets its own item without changing selected queue order");
            // Awaiting the delay yields the UI thread, so queued layout and rendering work can run
            // before the hint fields are read.
            HistoryList.ScrollIntoView(code); HistoryList.UpdateLayout(); InvalidateViewportKeys(); await Task.Delay(400);
            // Code was selected first and text second, so their queue hints must read 1 and 2.
            // Each viewport key's quick hint must end with its own one-based position in
            // viewportKeys, which is a separate numbering.
            check(code.QueueOrderHint == "入队 1" && text.QueueOrderHint == "入队 2" && viewportKeys.All(x => x.QuickHint.EndsWith("+" + (Array.IndexOf(viewportKeys, x) + 1))), "Selection order and numeric hints use independent fields");
            // The queue is emptied first, so the resulting order comes only from this enqueue and
            // must match the selection order, code then text.
            queue.Clear(); QueueAdd_Click(null, null); check(queue.Items.Select(x => x.Id).SequenceEqual(new[] { code.Id, text.Id }), "Rail enqueue uses visible selection order"); check(QueueSidebar.Visibility == Visibility.Visible, "Nonempty queue reveals its rail entry");
            queue.Clear(); UpdateQueue(); check(QueueSidebar.Visibility == Visibility.Visible && !QueueSidebar.IsEnabled && QueuePanel.Visibility == Visibility.Collapsed, "Configured empty queue keeps a disabled entry and hides its panel");
            // The earlier pin and favorite steps set both flags on mutable. They are cleared here
            // so the delete acts on a single, unflagged item.
            mutable.Favorite = mutable.Pinned = false; await RunRowAction(mutable, "delete");
            check(!history.Items.Contains(mutable) && history.Items.Contains(text) && history.Items.Contains(code) && OrderedSelection().SequenceEqual(order), "Row delete removes only its own item and keeps other selection");
            HistoryList.SelectedItem = text; HistoryList.ScrollIntoView(text); HistoryList.UpdateLayout(); await Task.Delay(350);
            FrameworkElement row = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(text); FrameworkElement[] elements = VisualElements(row).ToArray();
            // Reads WPF's non-public IsMouseOver key through reflection. With it, the probe can
            // force a row or button into or out of the hovered state without a real pointer.
            StackPanel tools = (StackPanel)elements.Single(x => x.Name == "HoverTools"); var hoverKey = (DependencyPropertyKey)typeof(UIElement).GetField("IsMouseOverPropertyKey", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            // Focus moves away from the row before the resting state is forced and measured.
            SearchBox.Focus(); row.SetValue(hoverKey, false); HistoryList.UpdateLayout();
            FrameworkElement specs = elements.Single(x => x.Name == "HeaderSpecs");
            check(specs.Opacity == 1 && tools.Opacity == 0 && !tools.IsHitTestVisible, "Header shows time and hides actions at rest");
            // Height and title position are captured at rest, so the hover checks can require that
            // revealing the tools moves nothing by more than half a device-independent pixel.
            double height = row.ActualHeight; FrameworkElement title = elements.Single(x => x.Name == "RowTitle"); Point titleOrigin = title.TranslatePoint(new Point(), row);
            row.SetValue(hoverKey, true); HistoryList.UpdateLayout(); check(specs.Opacity == 0 && tools.Opacity == 1 && tools.IsHitTestVisible, "Header hover replaces time with actions in place");
            check(Math.Abs(height - row.ActualHeight) < .5 && title.TranslatePoint(new Point(), row) == titleOrigin, "Hover switch preserves row height and content position");
            // ClearValue drops the forced hover value, so IsMouseOver is computed from the real
            // pointer again.
            row.SetValue(hoverKey, false); HistoryList.UpdateLayout(); check(specs.Opacity == 1 && tools.Opacity == 0, "Leaving hover restores time"); row.ClearValue(hoverKey);
            ((Control)row).Focus(); HistoryList.UpdateLayout();
            await Task.Delay(100); check(tools.IsVisible && elements.Single(x => x.Name == "RowMeta").IsVisible && !elements.Single(x => x.Name == "ExpandedMetadata").IsVisible, "Collapsed row keeps its information header and hides detailed metadata");
            Grid rowLayout = (Grid)elements.Single(x => x.Name == "RowLayout");
            // While collapsed, only the header row keeps its themed height; grid rows 2 and 3,
            // which carry the details, must measure zero.
            check(rowLayout.RowDefinitions[0].ActualHeight == ((GridLength)Resources["RowHeaderHeight"]).Value &&
                rowLayout.RowDefinitions[2].ActualHeight == 0 && rowLayout.RowDefinitions[3].ActualHeight == 0,
                "Header is fixed while collapsed detail rows take zero height");
            check(Grid.GetRow(elements.Single(x => x.Name == "SourceBadge")) == 0 && elements.Single(x => x.Name == "QuickHintText").IsVisible,
                "Source icon stays in the header and numeric hint stays independent");
            check(Math.Abs(height - row.ActualHeight) < .5 && title.TranslatePoint(new Point(), row) == titleOrigin, "Tool reveal does not move title or change row height");
            // Setting previewOpen and then calling ChangePreviewAnchored expands the selected row
            // inline, which the following expanded-state checks rely on.
            previewOpen = true; ChangePreviewAnchored(null); HistoryList.UpdateLayout();
            check(tools.IsVisible && tools.Opacity == 1 && tools.IsHitTestVisible && tools.Children.Count == 6, "Expanded row shares the same header action slots");
            check(elements.Single(x => x.Name == "ExpandedMetadata").IsVisible && elements.Single(x => x.Name == "ImageInfo").IsVisible, "Expanded text exposes source time and character details");
            Button[] visibleActions = tools.Children.Cast<Button>().Where(x => x.IsVisible).ToArray();
            // The header holds six buttons, but only five are visible for a text record. Each
            // visible button must be 28 by 28 and share one vertical offset within the row.
            check(visibleActions.Length == 5 && visibleActions.All(x => x.ActualWidth == 28 && x.ActualHeight == 28) &&
                visibleActions.Select(x => x.TranslatePoint(new Point(), row).Y).Distinct().Count() == 1,
                "Available header action targets align on the same 28 DIP grid");
            check(!elements.Any(x => x.Name == "MoreAction"), "Row has no duplicate more menu button");
            // The delete button is taken as the last visible action, which the later check
            // confirms by its Tag.
            Button deleteButton = visibleActions.Last();
            // Brushes are compared by their string form, so the theme resource and the button's
            // foreground match when their colors print the same.
            string expectedNeutral = FindResource("ListSecondary").ToString();
            string expectedDanger = FindResource("DangerText").ToString();
            check(deleteButton.Foreground.ToString() == expectedNeutral, "Delete icon is neutral when not hovered");
            deleteButton.SetValue(hoverKey, true); HistoryList.UpdateLayout();
            check(deleteButton.Foreground.ToString() == expectedDanger, "Delete hover state uses the theme danger color");
            deleteButton.ClearValue(hoverKey); HistoryList.UpdateLayout();
            check(deleteButton.Foreground.ToString() == expectedNeutral, "Leaving delete restores the neutral color");
            check(visibleActions.Last().Tag as string == "delete" && visibleActions[1].Tag as string == "copy", "Delete stays last and copy keeps its stable header position");
            ClosePreview_Click(null, null);

            // This part needs at least one image record in history; First throws
            // InvalidOperationException when none exists.
            Clip image = history.Items.First(x => x.Png != null);
            HistoryList.SelectedItem = image; HistoryList.ScrollIntoView(image); HistoryList.UpdateLayout(); await Task.Delay(300);
            row = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(image);
            Image gallery = (Image)VisualElements(row).Single(x => x.Name == "GalleryImage");
            check(image.ContextIcon == DesignIcons.Ocr && image.ContentSpecs.Contains("KB"), "Image tool requests local OCR and specs include encoded size");
            // The large, left-aligned gallery requirement applies only when scene equals the
            // designer value; any other scene passes this check.
            check(scene != "设计师" || (gallery.IsVisible && gallery.HorizontalAlignment == HorizontalAlignment.Left && gallery.ActualHeight >= 96), "Designer image stays large and left aligned");
            check(!VisualElements(row).Single(x => x.Name == "ImageInfo").IsVisible && ((Grid)VisualElements(row).Single(x => x.Name == "RowLayout")).RowDefinitions[2].ActualHeight == 0, "Collapsed image hides dimensions and size without a footer gap");
            check(PlainButton.IsVisible && !PlainButton.IsEnabled && AddQueueButton.IsEnabled, "Image selection disables plain-text paste and allows enqueue");
            previewOpen = true; ChangePreviewAnchored(null); HistoryList.UpdateLayout();
            check(image.InlinePreview != null, "Image inline expansion survives row action redesign");
            check(VisualElements(row).Single(x => x.Name == "ImageInfo").IsVisible && VisualElements(row).Single(x => x.Name == "ExpandedMetadata").IsVisible, "Expanded image exposes dimensions size source and time");
            LargePreview_Click(null, null); HistoryList.UpdateLayout();
            check(DetailMetadata.IsVisible && DetailMetadata.Text.Contains(image.Source) && DetailNote.Text.Contains("KB"), "Large preview includes source time dimensions and encoded size");
            ClosePreview_Click(null, null);

            HistoryList.SelectedItem = code; HistoryList.ScrollIntoView(code); HistoryList.UpdateLayout(); previewOpen = true; ChangePreviewAnchored(null);
            check(code.Text.Contains("\n  return") && code.InlinePreview != null, "Code expansion retains original indentation and line breaks");
            ClosePreview_Click(null, null); HistoryList.SelectedItems.Clear(); HistoryList.SelectedItems.Add(code); HistoryList.SelectedItems.Add(text); UpdateQuickHints();
            check(!DefaultPasteButton.IsEnabled && !PlainButton.IsEnabled && AddQueueButton.IsEnabled, "Multiselect prevents ambiguous single paste and keeps queue action");
            // The menu checks start from the list having focus, with the two-item multi-selection
            // still in place.
            HistoryList.Focus(); Clip[] menuOrder = OrderedSelection().ToArray(); var itemMenu = HistoryList.ContextMenu;
            check(!TryOpenItemMenu(Key.F10, ModifierKeys.None), "F10 alone does not open the item menu");
            check(TryOpenItemMenu(Key.F10, ModifierKeys.Shift) && itemMenu.IsOpen, "Shift+F10 opens the shared item context menu");
            await Task.Delay(80); check(OrderedSelection().SequenceEqual(menuOrder) && itemMenu.Items.OfType<MenuItem>().Any(x => x.Header.ToString().Contains("加入队列（2 项）")), "Keyboard menu retains multiselect order and batch actions");
            itemMenu.IsOpen = false; await Task.Delay(80);
            // After the keyboard-opened menu closes, both placement properties must have no local
            // value left, which the closed handler in TryOpenItemMenu ensures.
            check(itemMenu.ReadLocalValue(ContextMenu.PlacementTargetProperty) == DependencyProperty.UnsetValue &&
                itemMenu.ReadLocalValue(ContextMenu.PlacementProperty) == DependencyProperty.UnsetValue,
                "Keyboard menu clears its anchor for subsequent mouse context menus");
            HistoryList.Focus(); check(TryOpenItemMenu(Key.Apps, ModifierKeys.None) && itemMenu.IsOpen, "Menu key opens the same item actions"); itemMenu.IsOpen = false; await Task.Delay(80);
            // With focus in the search box, the list does not hold keyboard focus, so Shift+F10 is
            // refused and the item menu stays closed.
            SearchBox.Focus(); check(!TryOpenItemMenu(Key.F10, ModifierKeys.Shift) && !itemMenu.IsOpen, "Search editing keeps its own context menu");
            preferences.ShowTools = false; ApplyQuickPanel(); check(WindowPinButton.IsVisible && CompactSettingsButton.IsVisible, "Window pin and bottom settings remain accessible without optional rail");
            HistoryList.SelectedItem = history.Items.First(x => x.Png != null); HistoryList.ScrollIntoView(HistoryList.Items[0]); HistoryList.UpdateLayout(); await Task.Delay(400);
            // Restores focus to the selected row when its container exists, and puts back the
            // normal recording status.
            row = HistoryList.ItemContainerGenerator.ContainerFromItem(selected) as FrameworkElement; if (row != null) ((Control)row).Focus(); SetStatus("记录中 · 本地加密保存", false);
            // The results file sits beside previewPath with its extension swapped; for example, a
            // preview path ending preview.png yields preview.txt.
            System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "txt"), checks);
        }
        /// <summary>
        /// Marking the event handled keeps ancestor handlers registered without handledEventsToo,
        /// such as the row's own, from also reacting to this button click.
        /// </summary>
        async void RowAction_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Button button = sender as Button;
            // Each row button inherits the row's Clip as its DataContext. A button outside a row
            // resolves to null and is ignored.
            Clip item = button?.DataContext as Clip;
            if (item == null || locked || exiting || sending || !HistoryList.Items.Contains(item)) return;
            // The button's Tag names the action; a missing or unknown tag does nothing in
            // RunRowAction.
            await RunRowAction(item, button.Tag as string);
        }
        /// <summary>
        /// Acts on one given record, not on the selection. Actions whose handlers read the current
        /// selection first select the item, which replaces any multi-selection.
        /// </summary>
        async Task RunRowAction(Clip item, string action)
        {
            // A record that is no longer shown in the list, for example one filtered out, is
            // ignored even though it may still be in history.
            if (locked || exiting || sending || !HistoryList.Items.Contains(item)) return;
            switch (action)
            {
                case "copy": CopyOutput(item); break;
                case "plain": await Send(item, true, lastTarget, lastTargetPid, true); break;
                case "queue": EnqueueRow(item); break;
                case "ocr": HistoryList.SelectedItem = item; Ocr_Click(null, null); break;
                case "reference": HistoryList.SelectedItem = item; ReferenceImage_Click(null, null); break;
                case "snippet": HistoryList.SelectedItem = item; SaveSelectionAsSnippet(null, null); break;
                case "open": OpenContent(item, false); break;
                case "pin": await ToggleOrganization(true, item); break;
                case "favorite": await ToggleOrganization(false, item); break;
                case "delete": RemoveItems(new[] { item }); break;
                // The context action chooses by content: records with files show format details,
                // images go to OCR, and anything else opens the editor.
                case "context": HistoryList.SelectedItem = item; if (item.Files != null) ShowFormatDetails(); else if (item.Png != null) Ocr_Click(null, null); else Edit_Click(null, null); break;
            }
        }
        /// <summary>
        /// Flips the pin (or favorite) flag of one record. The flag changes in memory only once the
        /// vault has saved it, and queued copies take over the new state.
        /// </summary>
        async Task ToggleOrganization(bool pin, Clip item)
        {
            // A second toggle or a removal that arrives while a save is pending is dropped instead
            // of queued.
            if (locked || exiting || groupWritePending || item == null || !history.Items.Contains(item)) return;
            // Held across the save so a removal or second toggle cannot race the same record.
            groupWritePending = true; bool saved = false;
            try { saved = await history.ToggleOrganizationResult(item, pin); if (saved) queue.SyncMetadata(item); }
            catch { saved = false; }
            finally { groupWritePending = false; }
            // The window may have locked or begun exiting during the awaited save; in that case
            // the list and status are left alone.
            if (locked || exiting) return;
            Refresh();
            // On failure, the message names which flag was kept. On success, the wording comes
            // from the item's flag after the save, so it states the new state.
            SetStatus(!saved ? "保存失败，" + (pin ? "置顶" : "收藏") + "状态保持不变，请检查磁盘后重试。" : pin ? (item.Pinned ? "已置顶此条" : "已取消置顶") : (item.Favorite ? "已收藏此条" : "已取消收藏"), false);
        }
        /// <summary>
        /// Shift+F10 or the menu key opens the row menu for the current selection while the list has
        /// focus; editors and the search box keep their own menus. The keyboard anchor is cleared on
        /// close so later mouse menus open at the pointer.
        /// </summary>
        bool TryOpenItemMenu(Key key, ModifierKeys modifiers)
        {
            // Accepts exactly Shift+F10 or the bare menu key; for example, Ctrl+Shift+F10 or
            // Shift+Apps return false.
            if (!(key == Key.F10 && modifiers == ModifierKeys.Shift || key == Key.Apps && modifiers == ModifierKeys.None)) return false;
            ContextMenu menu = HistoryList.ContextMenu;
            // Refuses when the menu is already open or when focus sits in a numeric-paste editor
            // inside the list, leaving that editor's own menu in charge.
            if (menu == null || menu.IsOpen || locked || exiting || !HistoryList.IsKeyboardFocusWithin || NumericPasteEditor(Keyboard.FocusedElement)) return false;
            // The menu is rebuilt for the current selection before opening, so batch entries
            // reflect how many items are selected.
            PopulateItemMenu(menu);
            // Anchors below the selected row's container when one is realized; otherwise it falls
            // back to the list itself.
            menu.PlacementTarget = (UIElement)(selected == null ? null : HistoryRow(selected)) ?? HistoryList;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            RoutedEventHandler closed = null;
            // The handler removes itself on the first close, so each keyboard opening clears the
            // anchor once and handlers do not pile up across openings.
            closed = (s, e) => { menu.Closed -= closed; menu.ClearValue(ContextMenu.PlacementTargetProperty); menu.ClearValue(ContextMenu.PlacementProperty); };
            menu.Closed += closed;
            menu.IsOpen = true;
            return true;
        }
        /// <summary>
        /// True for any batch of two or more. For a single item, it is true only outside the queue
        /// view and only when that item is pinned or favorite. For example, one pinned item needs
        /// confirmation in history but not in the queue.
        /// </summary>
        internal static bool NeedsRemovalConfirmation(Clip[] items, bool queueView)
        {
            return items.Length > 1 || (!queueView && items.Any(x => x.Favorite || x.Pinned));
        }
        void RemoveItems(Clip[] items)
        {
            // An empty array returns here, before any status message or dialog.
            if (sending || locked || exiting || items.Length == 0) return;
            if (groupWritePending) { SetStatus("收藏或置顶正在保存，请稍后再移除。", false); return; }
            if (OperationOptions.DeletionBlocked(preferences, items, filter == "队列"))
            { SetStatus("请先取消所选条目的收藏和置顶，再删除历史；队列项可单独移除。", false); return; }
            // ConfirmRowRemoval is only reached when confirmation is required and preview is off.
            // When confirmation is required and preview is on, the removal stops without a dialog.
            if (OperationOptions.ConfirmDeletion(preferences, items, filter == "队列") && (preview || !ConfirmRowRemoval(items.Length))) return;
            // In the queue view, only the queue entry with that QueueKey goes and history stays.
            // Elsewhere, the record leaves history and every queue entry with its Id is removed
            // too.
            foreach (Clip item in items) { if (filter == "队列") queue.RemoveEntry(item.QueueKey); else { history.Remove(item); queue.Remove(item.Id); } }
            Refresh(); SetStatus(filter == "队列" ? "已从队列移除，历史保留" : "已删除所选记录及对应队列项", false);
        }
        bool ConfirmRowRemoval(int count)
        {
            var panel = new DockPanel { Margin = new Thickness(22) };
            var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
            // Cancel is both the default and the cancel button, so Enter and Escape both keep the
            // items.
            Button cancel = new Button { Content = "保留所选", IsCancel = true, IsDefault = true };
            actions.Children.Add(cancel);
            Button delete = new Button { Content = filter == "队列" ? "从队列移除" : "删除记录", Margin = new Thickness(0) };
            delete.SetResourceReference(Control.ForegroundProperty, "DangerText"); actions.Children.Add(delete);
            // Only in history view, looks through the list's current selection for favorite drafts
            // with unsaved edits, so the prompt can warn that they will be discarded.
            bool dirtyDraft = filter != "队列" && HistoryList.SelectedItems.Cast<Clip>().Any(x => favoriteContentDrafts.ContainsKey(x.Id) && favoriteContentDrafts[x.Id].Dirty);
            panel.Children.Add(new TextBlock { Text = (filter == "队列" ? "从队列移除所选 " + count + " 项？\n\n历史记录保留。" : "删除所选 " + count + " 条历史及对应队列项？\n\n此操作无法撤销。") + (dirtyDraft ? "\n所选内容还有未保存的收藏编辑，删除会一并放弃。" : ""), TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 18) });
            var dialog = Dialog("确认移除所选内容", 440, 240, panel, 420, 320);
            // confirmed is set only by the delete button. Closing the dialog in any other way
            // returns false.
            bool confirmed = false; cancel.Click += (s, e) => dialog.Close(); delete.Click += (s, e) => { confirmed = true; dialog.Close(); };
            if (previewMode.Contains("featureremoval")) RenderFeatureDialog(dialog, null, null);
            // ShowDialog blocks until the dialog closes, so the returned value reflects the user's
            // choice.
            dialog.ShowDialog(); return confirmed;
        }
    }
}
