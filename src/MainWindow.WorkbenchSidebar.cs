/*
 * Builds and maintains the workbench tool rail: a button for each configured tool key, laid out
 * either as a vertical rail or as a compact horizontal strip. InitializeSidebar creates or
 * collects the buttons, RebuildSidebar places them in the order from CurrentSidebarActions, and
 * UpdateSidebarTools sets each button's enabled state from the current selection and window state.
 * In compact mode, buttons that do not fit are collapsed and offered through a "more" menu. Each
 * button's context menu moves or removes its tool, and SaveSidebarActions writes the new order,
 * restoring the previous one if the write fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
using WpfTextBox = System.Windows.Controls.TextBox;
namespace BelvoFen {
public partial class MainWindow : Window {
    #region Workbench sidebar

    /// <summary>
    /// Must run before any rebuild: RebuildSidebar returns at once while sidebarButtons is empty.
    /// </summary>
    void InitializeSidebar() {
        SidebarLayout.IntegratePrivacy(preferences);
        InitializePrivacyControls();
        // Tools with a dedicated button in the window reuse it, so only keys not registered here
        // get a generated button below.
        sidebarButtons["paste"] = DefaultPasteButton; sidebarButtons["plain"] = PlainButton; sidebarButtons["addqueue"] = AddQueueButton; sidebarButtons["queue"] = QueueSidebar;
        sidebarButtons["pause"] = PauseCaptureButton; sidebarButtons["ignore"] = IgnoreCaptureButton; sidebarButtons["temporary"] = TemporaryCaptureButton;
        // A generated button runs its tool through ExecuteSidebarTool with its own key, and gets
        // the tool name as its automation name because its content is only an icon.
        foreach (var model in SidebarLayout.Tools) { if (!sidebarButtons.TryGetValue(model.Key, out var button)) { button = new WpfButton { Style = (Style)FindResource("RailButton"), Content = SidebarIcon(model.Icon, 20, true), ToolTip = model.Name + " · " + model.Description }; var key = model.Key; button.Click += (_, _) => ExecuteSidebarTool(key); sidebarButtons.Add(key, button); AutomationProperties.SetName(button, model.Name); }
            button.Tag = model.Key;
            // Disabled buttons still show their tooltip and context menu, so a tool can be moved
            // or removed while it is unavailable. The menu items are rebuilt each time the menu
            // opens, so they reflect the current order and save state. The pause button gets no
            // menu.
            if (model.Key != "pause") { ToolTipService.SetShowOnDisabled(button, true); ContextMenuService.SetShowOnDisabled(button, true); var itemKey = model.Key; button.ContextMenu = new ContextMenu(); button.ContextMenuOpening += (_, _) => PopulateSidebarMenu(button.ContextMenu, itemKey); } }
        RebuildSidebar();
    }

    /// <summary>
    /// Draws the icon geometry in a 24×24 canvas scaled by a Viewbox to the requested size. With
    /// buttonInk the stroke is bound to the enclosing button's Foreground, so it follows that
    /// button's styled states. Without it, as in menus, the stroke uses the ListSecondary resource.
    /// </summary>
    FrameworkElement SidebarIcon(Geometry shape, double size, bool buttonInk = true) { var path = new Path { Data = shape, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round }; if (buttonInk) path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(WpfButton), 1) }); else path.SetResourceReference(Shape.StrokeProperty, "ListSecondary"); var canvas = new Canvas { Width = 24, Height = 24 }; canvas.Children.Add(path); return new Viewbox { Width = size, Height = size, Child = canvas, SnapsToDevicePixels = false }; }

    void RebuildSidebar() {
        if (sidebarButtons.Count == 0) return;
        var actions = CurrentSidebarActions(); var expanded = preferences.ShowTools;
        // Skips the rebuild when both the order and the layout mode match the last build.
        // SaveSidebarActions changes the order first, so its calls always pass this check.
        if (sidebarOrder != null && sidebarOrder.SequenceEqual(actions) && sidebarExpanded == expanded) return;
        // The panel is detached from both hosts because it is placed in whichever one fits the
        // current mode.
        SidebarScroller.Content = null; CompactToolHost.Child = null;
        // A WPF element can have only one logical parent, so buttons are removed from any panel
        // they sit in before being added again. The pause button is left where it is.
        foreach (var button in sidebarButtons.Values.Where(x => x != PauseCaptureButton)) if (button.Parent is Panel parent) parent.Children.Remove(button);
        SidebarTools.Children.Clear(); SidebarTools.Orientation = expanded ? Orientation.Vertical : Orientation.Horizontal;
        // The style depends on whether the tool is a privacy tool, the paste tool or any other
        // tool, and on the mode. Expanded buttons are 32 px and spaced 8 px apart, with no gap
        // after the last one. Compact buttons are 28 px with 2 px side margins. All icons are set
        // to 18 px.
        foreach (var action in actions) { var button = sidebarButtons[action]; button.Style = (Style)FindResource(SidebarLayout.PrivacyKeys.Contains(action) ? (expanded ? "RailPrivacyActionButton" : "CompactPrivacyActionButton") : expanded ? (action == "paste" ? "RailPrimary" : "RailButton") : (action == "paste" ? "CompactPasteTool" : "CompactToolButton")); button.Width = expanded ? 32 : 28; button.Height = expanded ? 32 : 28; button.Margin = expanded ? new Thickness(0, 0, 0, action == actions.Last() ? 0 : 8) : new Thickness(2, 0, 2, 0); button.Visibility = Visibility.Visible; ResizeSidebarIcons(button.Content as DependencyObject, 18); SidebarTools.Children.Add(button); }
        RailQueueBadge.Margin = expanded ? new Thickness(0, -7, -9, 0) : new Thickness(0, -4, -5, 0);
        // The new order and mode are recorded for the check above. Enabled state and compact
        // overflow are then recomputed.
        if (expanded) SidebarScroller.Content = SidebarTools; else CompactToolHost.Child = SidebarTools; sidebarOrder = actions; sidebarExpanded = expanded; UpdateSidebarTools();
    }

    /// <summary>
    /// Walks the logical tree, giving every Viewbox the given size and resetting every Path stroke
    /// to 1.8.
    /// </summary>
    static void ResizeSidebarIcons(DependencyObject node, double size) {
        if (node == null) return;
        if (node is Viewbox viewbox) viewbox.Width = viewbox.Height = size;
        if (node is Path path) path.StrokeThickness = 1.8;
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) ResizeSidebarIcons(child, size);
    }

    void CompactToolLayout_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateCompactTools();

    void UpdateCompactTools() {
        // Runs only in compact mode, once there are buttons and the layout has a width.
        if (preferences == null || preferences.ShowTools || sidebarButtons.Count == 0 || CompactToolLayout.ActualWidth <= 0) return;
        var actions = CurrentSidebarActions(); var available = Math.Max(0, CompactToolLayout.ActualWidth - 64);
        // Each button takes 32 px and 64 px is reserved. If the tools overflow, one more slot is
        // given up for the "more" button. For example, a width of 300 gives 236 px available; 8
        // tools need 256 px, so floor((236 − 32) / 32) = 6 stay visible and the tooltip reports 2
        // more.
        var overflow = actions.Length * 32 > available; var visible = overflow ? Math.Max(0, (int)Math.Floor((available - 32) / 32)) : actions.Length;
        for (var index = 0; index < actions.Length; ++index) sidebarButtons[actions[index]].Visibility = index < visible ? Visibility.Visible : Visibility.Collapsed;
        CompactMoreButton.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed; CompactMoreButton.ToolTip = "更多工具 · " + Math.Max(0, actions.Length - visible) + " 项";
    }

    /// <summary>
    /// Lists only the collapsed tools, so the menu shows exactly what did not fit.
    /// </summary>
    void CompactMore_Click(object sender, RoutedEventArgs e) {
        var menu = new ContextMenu();
        // Privacy items take their name, tooltip and checked state from the live button, checked
        // when its item status is "active". Each item's enabled state is bound to its button's. A
        // click raises the button's own Click event after checking IsEnabled again, so the same
        // handlers run.
        foreach (var key in CurrentSidebarActions().Where(x => sidebarButtons[x].Visibility == Visibility.Collapsed)) { var model = SidebarLayout.Tools.Single(x => x.Key == key); var button = sidebarButtons[key]; var privacy = SidebarLayout.PrivacyKeys.Contains(key); var name = privacy ? AutomationProperties.GetName(button) : model.Name; var content = new StackPanel { Orientation = Orientation.Horizontal }; content.Children.Add(SidebarIcon(key == "pause" ? PauseCaptureGlyph.Data : model.Icon, 16, false)); content.Children.Add(new TextBlock { Text = name, Margin = new Thickness(8, 0, 0, 0) }); var item = new MenuItem { Header = content, Tag = key, ToolTip = privacy ? button.ToolTip : model.Description, IsCheckable = privacy, IsChecked = privacy && AutomationProperties.GetItemStatus(button) == "active" }; item.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = button }); AutomationProperties.SetName(item, name); item.Click += (_, _) => { if (button.IsEnabled) button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }; menu.Items.Add(item); }
        CompactMoreButton.ContextMenu = menu; menu.PlacementTarget = CompactMoreButton; menu.Placement = PlacementMode.Top; menu.IsOpen = true;
    }

    void ToolRail_SizeChanged(object sender, SizeChangedEventArgs e) {
        // The scroller gets the height left after the footer, the mode host with its margins and a
        // fixed 80 px, with at least 40 px kept. For example, 600 − 100 − 80 − 60 − 16 = 344.
        if (SidebarScroller != null && RailUtilityFooter != null && RailModeHost != null) SidebarScroller.MaxHeight = Math.Max(40, ToolRail.ActualHeight - RailUtilityFooter.ActualHeight - 80 - RailModeHost.ActualHeight - RailModeHost.Margin.Top - RailModeHost.Margin.Bottom);
    }

    void UpdateSidebarTools() {
        UpdateImagePreviewActions();
        // single requires exactly one selected row and a current selected clip. Many checks below
        // read selected only behind this flag.
        if (sidebarButtons.Count == 0) return; var selectedCount = HistoryList.SelectedItems.Count; var single = selectedCount == 1 && selected != null;
        // Template is offered only for a single text clip with advanced tools on and at least one
        // template field. A parse that throws ArgumentException counts as having no fields.
        bool TemplateFieldsAvailable() { if (!single || !DeveloperTools.IsText(selected) || !preferences.AdvancedTools) return false; try { return TemplateTools.Fields(selected.Text).Length != 0; } catch (ArgumentException) { return false; } }
        foreach (var pair in sidebarButtons) {
            // Paste, plain paste and queue-related buttons, along with privacy buttons, are
            // skipped here. The queue button is handled below and privacy buttons in
            // UpdatePrivacyControls.
            if (new[] { "paste", "plain", "addqueue", "queue" }.Contains(pair.Key) || SidebarLayout.PrivacyKeys.Contains(pair.Key)) continue;
            // Any key not listed needs a single selection. The copy, edit and process tools mirror
            // the enabled state of the matching main buttons. The organizing tools are also
            // blocked while a group write is pending.
            var enabled = pair.Key switch { "jsonformat" or "base64encode" or "base64decode" or "jsoncompact" or "urlencode" or "urldecode" => single && DeveloperTools.IsText(selected), "pathforward" or "pathbackward" => single && selected.Png == null, "managegroups" or "snippets" => true, "originalpaste" or "originalcopy" => single && (selected.Files != null || AutoCategories.Rich(selected)), "repeatpaste" => CanRepeatPaste && ValidExternal(lastTarget) && Native.Pid(lastTarget) == lastTargetPid, "opencontent" => single && selected.CanOpenContent, "locate" or "copypath" => single && (pair.Key == "copypath" && selected.Files != null || ContentOpen.Read(selected) is { Web: false }), "unique" or "empty" or "trim" => single && DeveloperTools.IsText(selected), "transpose" => single && DeveloperTools.IsText(selected) && preferences.AdvancedTools, "editimage" or "resizeimage" or "qrcode" => single && selected.Png != null && preferences.AdvancedTools, "template" => TemplateFieldsAvailable(), "textdiff" => selectedCount == 2 && HistoryList.SelectedItems.Cast<Clip>().All(DeveloperTools.IsText), "textnote" => single && DeveloperTools.IsText(selected) && !groupWritePending, "favorite" or "pin" or "note" => single && CanOrganizeSelection() && !groupWritePending, "favoritegroup" => selectedCount > 0 && CanOrganizeSelection() && !groupWritePending, "favoriteidentity" => single && filter != "队列" && CanOrganizeSelection() && !groupWritePending, "savesnippet" => single && filter != "队列" && DeveloperTools.IsText(selected) && !selected.IsCodeSnippet && CanOrganizeSelection() && !groupWritePending, "largepreview" => single && selected.Png != null, "ocr" or "saveimage" or "reference" => single && selected.Png != null, "imagecompare" => selectedCount == 2 && preferences.AdvancedTools && HistoryList.SelectedItems.Cast<Clip>().All(x => x.Png != null), "colorhex" or "colorrgb" or "colorhsl" => single && DeveloperTools.IsText(selected) && SceneTools.TryColor(selected.Text, out _), "copy" => single && CopyButton.IsEnabled, "edit" => selectedCount > 0 && EditButton.IsEnabled, "process" => selectedCount > 0 && ProcessButton.IsEnabled, _ => single };
            // Whatever the tool allows, nothing runs while the window is locked, exiting or
            // sending.
            pair.Value.IsEnabled = enabled && !locked && !exiting && !sending;
        }
        // While a text editor is open, copy, add-to-queue and text-note act on the editor's text.
        // These tools are enabled only while the editor is not saving and its text is not blank,
        // and this overrides the results above.
        if (CurrentTextEditor is { Editing: true } textEditor && !textEditor.Disposed) foreach (var key in new[] { "copy", "addqueue", "textnote" }) sidebarButtons[key].IsEnabled = !textEditor.Saving && !locked && !exiting && !sending && !string.IsNullOrWhiteSpace(textEditor.Editor.Text);
        // The rail copy button takes the tooltip and accessible name of the main copy button, so
        // both describe the same action.
        var copy = sidebarButtons["copy"]; copy.ToolTip = CopyButton.ToolTip; AutomationProperties.SetName(copy, AutomationProperties.GetName(CopyButton));
        // The queue button shows only when "queue" is in the configured order, and can be used
        // only while the queue has items.
        QueueSidebar.Visibility = CurrentSidebarActions().Contains("queue") ? Visibility.Visible : Visibility.Collapsed; QueueSidebar.IsEnabled = queue.Items.Count > 0 && !locked && !exiting && !sending; QueueSidebar.ToolTip = queue.Items.Count == 0 ? "连续粘贴队列 · 选中条目后按 Ctrl+Q 加入队列" : "连续粘贴队列 · " + queue.Items.Count + " 项";
        UpdatePrivacyControls();
        UpdateCompactTools();
    }

    /// <summary>
    /// While the editor is open, the queue button queues the editor output instead of the list
    /// selection.
    /// </summary>
    void SidebarQueue_Click(object sender, RoutedEventArgs e) {
        if (CurrentTextEditor?.Editing == true) { ExecuteSidebarTool("addqueue"); return; }
        QueueAdd_Click(sender, e);
    }

    /// <summary>
    /// Checks the button state again, because a click can arrive after the state has changed.
    /// </summary>
    async void ExecuteSidebarTool(string key) {
        if (locked || exiting || sending || !sidebarButtons[key].IsEnabled) return;
        var textEditor = CurrentTextEditor;
        // Copy, add-to-queue and text-note go to the open editor only when it is neither disposed
        // nor saving. Otherwise they fall through to act on the selection.
        if (textEditor is { Editing: true, Disposed: false, Saving: false }) {
            if (key == "copy") { CopyOutputContent(textEditor); return; }
            if (key == "addqueue") { QueueOutputContent(textEditor); return; }
            if (key == "textnote") { await PinFavoriteDraft(textEditor); return; }
        }
        switch (key) {
            case "snippets": OpenSnippetManager(null, null); break;
            // Sends the selected clip unformatted to the last external target, identified by both
            // its window and its process id.
            case "originalpaste": await Send(selected, false, lastTarget, lastTargetPid); break;
            case "originalcopy": CopyOutput(selected, null, false); break;
            case "repeatpaste": RepeatPaste_Click(null, null); break;
            case "opencontent": OpenContent_Click(null, null); break;
            case "locate": LocateContent_Click(null, null); break;
            // For file clips, copies the file paths one per line; otherwise copies the text.
            case "copypath": CopyOutput(selected, selected.Files == null ? selected.Text : string.Join(Environment.NewLine, selected.Files), null); break;
            case "unique": case "empty": case "trim": case "transpose": EditSelection(false, key); break;
            case "template": EditSelection(true); break;
            case "textnote": OpenTextNote(null, null); break;
            case "favoritegroup": FavoriteGroup_Click(null, null); break;
            case "favoriteidentity": FavoriteIdentity_Click(null, null); break;
            case "managegroups": ManageSavedGroups(null, null); break;
            case "savesnippet": SaveSelectionAsSnippet(null, null); break;
            case "largepreview": LargePreview_Click(null, null); break;
            case "editimage": EditImage_Click(null, null); break;
            case "resizeimage": ResizeImage_Click(null, null); break;
            case "qrcode": QrImage_Click(null, null); break;
            case "imagecompare": CompareImages_Click(null, null); break;
            // The format name comes from the key: "colorhex".Substring(5) is "hex", passed on as
            // "HEX".
            case "colorhex": case "colorrgb": case "colorhsl": if (SceneTools.TryColor(selected.Text, out var color)) CopyOutput(selected, SceneTools.ColorValue(color, key.Substring(5).ToUpperInvariant()), null); break;
            case "jsonformat": EditSelection(false, "json"); break;
            case "base64encode": case "base64decode": case "jsoncompact": case "urlencode": case "urldecode": EditSelection(false, key); break;
            case "pathforward": EditSelection(false, "forward"); break;
            case "pathbackward": EditSelection(false, "backward"); break;
            case "textdiff": CompareText_Click(null, null); break;
            case "copy": Copy_Click(null, null); break;
            case "preview": Preview_Click(null, null); break;
            case "edit": Edit_Click(null, null); break;
            case "process": Process_Click(null, null); break;
            case "formats": ShowFormatDetails(); break;
            case "favorite": Favorite_Click(null, null); break;
            case "pin": Pin_Click(null, null); break;
            case "note": Note_Click(null, null); break;
            case "ocr": Ocr_Click(null, null); break;
            case "saveimage": SaveImage_Click(null, null); break;
            case "reference": ReferenceImage_Click(null, null); break;
        }
    }

    void PopulateSidebarMenu(ContextMenu menu, string key) {
        // index is −1 when the key is no longer in the order, which disables both move items.
        menu.Items.Clear(); var actions = CurrentSidebarActions(); var index = Array.IndexOf(actions, key);
        // A move is offered only if the target position exists and no save is pending. On success
        // the rail is rebuilt, hover and queue drag are reset, every button menu is closed and
        // focus goes back to the list. On failure the menu is reopened.
        void Move(string header, string action, int offset) { var item = new MenuItem { Header = header, Tag = action, IsEnabled = index >= 0 && index + offset >= 0 && index + offset < actions.Length && !sidebarSaving }; item.Click += async (_, _) => { if (await MoveSidebarTool(key, offset)) { RebuildSidebar(); ResetHoverTracking(); CancelQueueDrag(); foreach (ContextMenu parent in sidebarButtons.Values.Select(x => x.ContextMenu).Where(x => x != null)) parent.IsOpen = false; HistoryList.Focus(); Focus(); } else if (menu != null) menu.IsOpen = true; }; menu.Items.Add(item); }
        Move("上移", "up", -1); Move("下移", "down", 1);
        // Removal saves the current order without this key and takes the same success and failure
        // paths as a move.
        var remove = new MenuItem { Header = "从工具栏移除", Tag = "remove", IsEnabled = !sidebarSaving }; remove.Click += async (_, _) => { var updated = CurrentSidebarActions().Where(x => x != key).ToList(); if (await SaveSidebarActions(updated)) { RebuildSidebar(); ResetHoverTracking(); CancelQueueDrag(); foreach (ContextMenu parent in sidebarButtons.Values.Select(x => x.ContextMenu).Where(x => x != null)) parent.IsOpen = false; HistoryList.Focus(); Focus(); } else if (menu != null) menu.IsOpen = true; }; menu.Items.Add(remove);
        menu.Items.Add(new Separator()); var customize = new MenuItem { Header = "定制工具栏…", Tag = "customize" }; customize.Click += CustomizeSidebar_Click; menu.Items.Add(customize);
    }

    /// <summary>
    /// Removes the key and inserts it at the target position. For example, moving c up in [a, b, c]
    /// gives index 2 and target 1, which produces [a, c, b].
    /// </summary>
    async Task<bool> MoveSidebarTool(string key, int offset) { var actions = CurrentSidebarActions().ToList(); var index = actions.IndexOf(key); var target = index + offset; if (index < 0 || target < 0 || target >= actions.Count) return false; actions.RemoveAt(index); actions.Insert(target, key); return await SaveSidebarActions(actions); }

    // The order and expanded state the toolbar was last built with; RebuildSidebar skips a rebuild
    // that would change neither. sidebarSaving is set while a layout write is pending.
    string[] sidebarOrder;
    bool sidebarExpanded, sidebarSaving;

    /// <summary>
    /// Shows the new toolbar order at once and writes it. A failed write puts the previous order
    /// back on the toolbar and in the catalog, so they always show what is stored. Only one write
    /// runs at a time; a request during it is refused.
    /// </summary>
    async Task<bool> SaveSidebarActions(IEnumerable<string> actions) {
        // The lock, exit and pending-save checks are made before any state changes, so a refused
        // request leaves the layout untouched.
        if (locked || exiting || sidebarSaving) return false;
        // Kept so that a failed write can restore it.
        var previous = preferences.SidebarActions;
        // The new order is normalized and shown before the write finishes.
        sidebarSaving = true; preferences.SidebarActions = SidebarLayout.Normalize(actions).ToList(); RebuildSidebar();
        try {
            // In preview mode the new layout counts as saved without being written.
            bool saved = preview || await vault.SavePreferences(preferences);
            if (!saved) { preferences.SidebarActions = previous; RebuildSidebar(); SetStatus("工具栏保存失败，已恢复原布局。", false); }
            // The catalog, if open, shows the item count on success or a retry message styled as
            // an error on failure.
            if (sidebarCatalogStatus != null) { sidebarCatalogStatus.Text = saved ? "已保存 · 工具栏共 " + CurrentSidebarActions().Length + " 项" : "保存失败，已恢复原布局，请重试。"; sidebarCatalogStatus.SetResourceReference(TextBlock.ForegroundProperty, saved ? "ListSecondary" : "DangerText"); }
            return saved;
        } finally { sidebarSaving = false; refreshSidebarCatalog?.Invoke(); }
    }

    /// <summary>
    /// A rebuild can move a toolbar button under the still pointer, and the menu hands focus back
    /// to the list: the hover position is re-based so that no row or category is switched by hover
    /// without a real pointer move.
    /// </summary>
    void ResetHoverTracking() { ResetCategoryHover(); ResetHistoryHoverPosition(); }

    /// <summary>A queue row drag interrupted by the menu is dropped, so a late drop cannot reorder the queue.</summary>
    void CancelQueueDrag() { draggingQueueKey = null; }

    #endregion
}
}
