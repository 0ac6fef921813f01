/*
 * Runs a scripted self-check of the context menus and the inline filter panel, and places,
 * remembers and resizes the quick panel window. The self-check seeds sample clips, writes
 * PASS/FAIL lines and PNG captures beside previewPath, then restores the size, search and filters.
 * For placement, CapturePopupAnchor gathers the target window, input, caret and pointer rectangles
 * in device pixels, and PositionPopup feeds them with the stored Preferences into
 * PopupPosition.Resolve. ResizePreviewWindow sets previewWidthChanging while it moves the window
 * so UpdatePreviewMinimum leaves MinWidth alone until the resize finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Markdig;
using Markdig.Syntax;
using Microsoft.Win32;
using WinColor = System.Windows.Media.Color;
using WinButton = System.Windows.Controls.Button;
using WinImage = System.Windows.Controls.Image;
using WinMenuItem = System.Windows.Controls.MenuItem;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinSlider = System.Windows.Controls.Slider;
using WinToolTip = System.Windows.Controls.ToolTip;
using WinKey = System.Windows.Input.Key;
using WinMessageBox = System.Windows.MessageBox;
using WinWindow = System.Windows.Window;
using WinPoint = System.Windows.Point;
using WinCursors = System.Windows.Input.Cursors;
using IoPath = System.IO.Path;
using Screen = System.Windows.Forms.Screen;

namespace BelvoFen;

public partial class MainWindow : WinWindow {
    /// <summary>
    /// Clears the history and the queue, hides the tools and fixes the window at 500 by 700 before
    /// seeding four clips, so every count checked below depends only on these clips.
    /// </summary>
    async Task RunPopupAppearanceProbe() {
        var checks = new List<string>();
        // Rewrites the whole results file after every check, so the results gathered so far stay
        // on disk even if a later step throws.
        void check(bool ok, string name) {
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            File.WriteAllLines(IoPath.ChangeExtension(previewPath, "txt"), checks);
        }
        // Single throws when no button, or more than one, in the tree carries that automation
        // name.
        WinButton button(DependencyObject root, string name) =>
            VisualElements(root).OfType<WinButton>().Single(x => AutomationProperties.GetName(x) == name);
        // Raises Click directly rather than through simulated input, then waits and forces layout
        // so the next check reads updated sizes.
        async Task click(WinButton b) {
            b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(120);
            UpdateLayout();
        }

        history.Items.Clear();
        queue.Clear();
        scene = "日常办公";
        preferences.ShowTools = false;
        Width = 500;
        Height = 700;
        ApplyQuickPanel();
        var text = new Clip {
            Text = "const response = await fetch('/api/projects');",
            Source = "Visual Studio Code", Favorite = true, FavoriteGroup = "Qu"
        };
        var link = new Clip { Text = "项目交付清单：主视觉、图标与导出素材", Source = "Figma" };
        // Dated eight days back so the "今天" time choice drops this clip: the text filter leaves 3
        // items (text, link, saved), today leaves 2, and the Visual Studio Code source leaves 1.
        var saved = new Clip { Text = "上周的接口备忘", Source = "Visual Studio Code", Created = DateTime.UtcNow.AddDays(-8) };
        var image = new Clip {
            Kind = "图片", Png = EcoUpgradeChecks.IconFixture(), Text = "16 × 16", Source = "Figma"
        };
        foreach (var item in new[] { text, link, saved, image }) history.Items.Add(item);
        // Snapshot of each record's encoded bytes keyed by Id, compared at the end to show that
        // menus and filters left every record unchanged.
        var original = history.Items.ToDictionary(x => x.Id, x => Codec.Encode(x));
        Refresh();
        HistoryList.SelectedItem = text;
        await Task.Delay(250);
        UpdateLayout();

        // Builds a fresh menu on each call and copies the window's resources into it so
        // window-level styles resolve inside the menu before PopulateItemMenu fills it.
        ContextMenu menuFactory() {
            var value = new ContextMenu { PlacementTarget = HistoryList, Style = (Style)FindResource(typeof(ContextMenu)) };
            foreach (var key in Resources.Keys) value.Resources[key] = Resources[key];
            PopulateItemMenu(value);
            return value;
        }
        var menu = menuFactory();
        menu.IsOpen = true;
        await Task.Delay(120);
        menu.UpdateLayout();
        var commands = menu.Items.OfType<WinMenuItem>().ToArray();
        check(menu.IsOpen && commands.Length > 5, "Actual text context menu opens with its existing commands");
        // Only commands whose header has a glyph from MenuGlyph must show a 16-wide Viewbox; other
        // commands are not checked here.
        check(commands.Where(x => MenuGlyph(Convert.ToString(x.Header)) != null).All(x =>
            x.Icon is Viewbox viewbox && viewbox.ActualWidth == 16),
            "Context menu displays the shared 16 DIP vector command icons");
        // A row passes when it is at least 32 tall, the icon's right edge (x 16 in icon
        // coordinates) does not pass the label's left edge, and the label ends before the shortcut
        // column, with 0.5 tolerance for rounding.
        check(commands.All(x => {
            var label = (FrameworkElement)x.Template.FindName("MenuLabel", x);
            var icon = (FrameworkElement)x.Template.FindName("MenuIcon", x);
            var shortcut = (FrameworkElement)x.Template.FindName("MenuShortcut", x);
            var labelPosition = label.TransformToAncestor(x).TransformBounds(new System.Windows.Rect(label.RenderSize));
            if (x.ActualHeight >= 32 && icon.TranslatePoint(new WinPoint(16, 0), x).X <= labelPosition.Left &&
                labelPosition.Right <= shortcut.TranslatePoint(new WinPoint(), x).X + 0.5) return true;
            return false;
        }), "Labels icons and shortcut columns do not overlap in actual menu rows");
        CapturePopupSurface(menu, IoPath.ChangeExtension(previewPath, "menu.png"));
        var management = commands.Single(x => x.Header.ToString() == "管理与详情");
        management.IsSubmenuOpen = true;
        await Task.Delay(120);
        menu.UpdateLayout();
        // The submenu's popup is reached through the PART_Popup template part; its Child is read
        // only after the submenu has been opened and laid out.
        var submenuPopup = (Popup)management.Template.FindName("PART_Popup", management);
        var submenu = (FrameworkElement)submenuPopup.Child!;
        check(submenuPopup.IsOpen && submenu.ActualWidth >= 232 &&
            management.Items.OfType<WinMenuItem>().All(x => x.ActualHeight >= 32 && x.Icon is Viewbox icon && icon.ActualWidth == 16),
            "Native submenu uses the same readable row height and column width");
        CapturePopupSurface(submenu, IoPath.ChangeExtension(previewPath, "submenu.png"));
        management.IsSubmenuOpen = false;
        menu.IsOpen = false;

        // The menu is rebuilt with the image selected, so its commands are the image-specific set.
        HistoryList.SelectedItem = image;
        menu = menuFactory();
        menu.IsOpen = true;
        await Task.Delay(120);
        menu.UpdateLayout();
        check(menu.Items.OfType<WinMenuItem>().Where(x => x.IsEnabled).All(x => x.Icon != null),
            "Image context menu commands have consistent icons including OCR and reference image actions");
        CapturePopupSurface(menu, IoPath.ChangeExtension(previewPath, "image-menu.png"));
        // Clicking the command whose header starts with "加入队列" must queue exactly one record, the
        // image, matched by Id.
        menu.Items.OfType<WinMenuItem>().Single(x => x.Header.ToString().StartsWith("加入队列"))
            .RaiseEvent(new RoutedEventArgs(WinMenuItem.ClickEvent));
        check(queue.Items.Count == 1 && queue.Items[0].Id == image.Id, "Styled menu still enqueues the selected original image");
        menu.IsOpen = false;
        queue.Clear();
        UpdateQueue();

        // Twenty-five items against a MaxHeight of 220 force overflow; item 0 is disabled and item
        // 1 is checkable and checked, so both states can be inspected.
        var longMenu = new ContextMenu { PlacementTarget = HistoryList, MaxHeight = 220, Style = (Style)FindResource(typeof(ContextMenu)) };
        foreach (var key in Resources.Keys) longMenu.Resources[key] = Resources[key];
        for (var index = 0; index < 25; index++) {
            longMenu.Items.Add(new WinMenuItem { Header = "复制示例 " + (index + 1), IsEnabled = index != 0, IsCheckable = index == 1, IsChecked = index == 1 });
        }
        longMenu.IsOpen = true;
        await Task.Delay(120);
        longMenu.UpdateLayout();
        var scroll = VisualElements(longMenu).OfType<ScrollViewer>().First();
        var checkedItem = (WinMenuItem)longMenu.Items[1];
        var checkMark = (FrameworkElement)checkedItem.Template.FindName("Check", checkedItem);
        var checkedIcon = (FrameworkElement)checkedItem.Template.FindName("MenuIcon", checkedItem);
        check(scroll.ExtentHeight > scroll.ViewportHeight && longMenu.ActualHeight <= 220,
            "Long context menus retain vertical scrolling inside the available height");
        // The checked row must show its Check mark in place of its icon slot, while the first row
        // stays disabled.
        check(checkMark.IsVisible && !checkedIcon.IsVisible && !((WinMenuItem)longMenu.Items[0]).IsEnabled,
            "Checked and disabled states retain distinct aligned feedback");
        CapturePopupSurface(longMenu, IoPath.ChangeExtension(previewPath, "menu-states.png"));
        longMenu.IsOpen = false;
        HistoryList.SelectedItem = text;

        ToggleFilterPanel();
        await Task.Delay(120);
        UpdateLayout();
        // Passes only when the panel is open inside the main window, wider than 300, with a
        // non-zero scroll viewport.
        check(InlineFilterOpen && InlineFilterHost.ActualWidth > 300 && inlineFilterScroll.ViewportWidth > 0,
            "Actual filter panel opens inside the current main window");
        var body = (FrameworkElement)inlineFilterScroll.Content;
        // Each filter button's bounds, mapped into the scroll content, must lie within its width
        // with 0.5 tolerance on both sides.
        check(VisualElements(body).OfType<WinButton>().All(x => {
            var bounds = x.TransformToAncestor(body).TransformBounds(new System.Windows.Rect(x.RenderSize));
            return bounds.Left >= -0.5 && bounds.Right <= body.ActualWidth + 0.5;
        }), "Filter choice buttons wrap within the panel without horizontal overflow");
        CapturePopupSurface(InlineFilterHost, IoPath.ChangeExtension(previewPath, "filter.png"));
        await click(button(InlineFilterHost, "内容：文字"));
        check(HistoryList.Items.Count == 3 && filter == "文字", "Content choice still filters text records immediately");
        await click(button(InlineFilterHost, "时间：今天"));
        check(HistoryList.Items.Count == 2 && timeFilter == "今天", "Time choice combines with the selected content type");
        var source = FindFilterCombos(InlineFilterHost).Single(x => AutomationProperties.GetName(x) == "筛选来源应用");
        source.SelectedItem = source.Items.Cast<FavoriteGroupOption>().Single(x => x.Value == "Visual Studio Code");
        await Task.Delay(120);
        check(HistoryList.Items.Count == 1 && sourceFilter == "Visual Studio Code" && FilterConditionCount() == 3,
            "Source selection combines all three filter scopes without changing content");
        source.IsDropDownOpen = true;
        await Task.Delay(120);
        UpdateLayout();
        var sourcePopup = (Popup)source.Template.FindName("PART_Popup", source);
        check(sourcePopup.IsOpen && ((FrameworkElement)sourcePopup.Child!).ActualWidth >= source.ActualWidth,
            "Source dropdown opens with the same refined selection control as settings");
        CapturePopupSurface((FrameworkElement)sourcePopup.Child!, IoPath.ChangeExtension(previewPath, "filter-sources.png"));
        // Escape is built as a PreviewKeyDown event and handed straight to HandleInlineFilterKey;
        // with a dropdown open it must close only the dropdown, mark the event handled and leave
        // the panel open.
        var escape = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, WinKey.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        HandleInlineFilterKey(escape);
        check(!source.IsDropDownOpen && InlineFilterOpen && escape.Handled, "Escape closes a source dropdown before closing the filter panel");

        SearchBox.Text = "await";
        // Waits long enough for the search to apply and the viewport to settle, then requires
        // viewportKeys to match the visible quick items in order.
        await Task.Delay(450);
        UpdateLayout();
        check(HistoryList.Items.Count == 1 && !viewportPending &&
            viewportKeys.SequenceEqual(VisibleQuickItems()), "Search and filter reflow keep numeric targets bound to complete visible results");
        CapturePopupSurface(InlineFilterHost, IoPath.ChangeExtension(previewPath, "filter-active.png"));
        // Clearing conditions must keep the "await" query, which still matches only the text clip.
        await click(button(InlineFilterHost, "清除筛选条件，保留搜索关键词"));
        await Task.Delay(350);
        check(SearchBox.Text == "await" && FilterConditionCount() == 0 && HistoryList.Items.Count == 1,
            "Clear conditions preserves the search query and its matching result");

        // The text clip is the only favorite and sits in group "Qu", so choosing that group leaves
        // one item.
        await click(button(InlineFilterHost, "内容：收藏"));
        var groups = FindFilterCombos(InlineFilterHost).Single(x => AutomationProperties.GetName(x) == "筛选收藏分组");
        groups.SelectedItem = groups.Items.Cast<FavoriteGroupOption>().Single(x => x.Value == "Qu");
        await Task.Delay(120);
        check(groups.IsVisible && groups.DisplayMemberPath == "Name" && HistoryList.Items.Count == 1,
            "Favorite group selection retains its label and matching saved content");

        // Shrinks to 420 by 580: the filter scroll may take at most 45% of ListSurface plus 1 and
        // must then scroll.
        Width = 420;
        Height = 580;
        await Task.Delay(350);
        UpdateLayout();
        check(inlineFilterScroll.ActualHeight <= ListSurface.ActualHeight * 0.45 + 1 &&
            inlineFilterScroll.ExtentHeight > inlineFilterScroll.ViewportHeight,
            "Minimum window keeps a bounded scrollable filter panel and space for results");
        body = (FrameworkElement)inlineFilterScroll.Content;
        check(VisualElements(body).OfType<ComboBox>().All(x => x.TransformToAncestor(body).TransformBounds(new System.Windows.Rect(x.RenderSize)).Right <= body.ActualWidth + 0.5),
            "Source and group selectors fit the minimum window width");
        CapturePopupSurface((FrameworkElement)Content, IoPath.ChangeExtension(previewPath, "filter-minimum.png"));

        // Joins the four filter fields so they can be compared across the second Escape, which
        // closes the panel because no dropdown is open.
        var previousFilters = filter + "|" + sourceFilter + "|" + timeFilter + "|" + favoriteGroupFilter;
        escape = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, WinKey.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        HandleInlineFilterKey(escape);
        check(!InlineFilterOpen && previousFilters == filter + "|" + sourceFilter + "|" + timeFilter + "|" + favoriteGroupFilter,
            "Closing the filter panel retains its active conditions");
        check(history.Items.Count == original.Count && history.Items.All(x =>
            original[x.Id].SequenceEqual(Codec.Encode(x))),
            "Menu and filter presentation preserve all original record bytes");

        // Restores the starting size, search, filters and selection.
        Width = 500;
        Height = 700;
        SearchBox.Clear();
        ClearFilterConditions();
        HistoryList.SelectedItem = text;
        UpdateLayout();
        File.WriteAllLines(IoPath.ChangeExtension(previewPath, "txt"), checks);
    }
    /// <summary>
    /// Renders at 96 DPI, so one DIP maps to one pixel; the size is rounded up, so an ActualWidth
    /// of 232.4 gives a 233-pixel-wide image.
    /// </summary>
    static void CapturePopupSurface(FrameworkElement surface, string path) {
        surface.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(surface.ActualWidth), (int)Math.Ceiling(surface.ActualHeight), 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(surface);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    /// <summary>
    /// Stores the top-left both in DIPs and, when GetWindowRect succeeds, in pixels; PositionPopup
    /// uses the pixel pair when both values are present.
    /// </summary>
    void RememberPanelPosition(Preferences settings) {
        settings.LastPanelX = Left;
        settings.LastPanelY = Top;
        settings.HasPanelPosition = true;
        if (Native.GetWindowRect(handle, out var bounds)) {
            settings.LastPanelPixelX = bounds.Left;
            settings.LastPanelPixelY = bounds.Top;
        }
    }
    /// <summary>
    /// Turning avoidance off also switches placement to "记住位置". A hidden window with a stored
    /// position keeps that position; in every other case the current position is recorded.
    /// </summary>
    void ConfigurePopupAvoidance(Preferences settings, bool enabled) {
        settings.AutoAvoidInput = enabled;
        if (enabled) return;
        settings.PopupPlacement = "记住位置";
        if (!IsVisible && settings.HasPanelPosition) return;
        RememberPanelPosition(settings);
    }
    /// <summary>
    /// The pointer is always filled in. A non-external target returns with empty rectangles, and
    /// input and caret bounds are queried only when AutoAvoidInput is not false, so null counts as
    /// on.
    /// </summary>
    PopupAnchor CapturePopupAnchor(IntPtr target) {
        var anchor = new PopupAnchor {
            Input = Rect.Empty, Caret = Rect.Empty, Owner = Rect.Empty,
            Pointer = new WinPoint(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y),
            External = ValidExternal(target)
        };
        if (!anchor.External) return anchor;
        if (Native.GetWindowRect(target, out var owner)) {
            // Width and height are clamped at zero so a malformed window rectangle cannot produce
            // a negative size.
            anchor.Owner = new Rect(owner.Left, owner.Top, Math.Max(0, owner.Right - owner.Left), Math.Max(0, owner.Bottom - owner.Top));
        }
        if (preferences.AutoAvoidInput != false) Native.InputBounds(target, out anchor.Input, out anchor.Caret);
        if (!anchor.Owner.IsEmpty) {
            // Intersect turns a rectangle lying wholly outside the owner into Empty, which the
            // placement code treats as absent.
            anchor.Input.Intersect(anchor.Owner);
            anchor.Caret.Intersect(anchor.Owner);
        }
        // Without usable input bounds the whole owner window stands in for the input area, and it
        // may itself be Empty.
        if (anchor.Input.IsEmpty) anchor.Input = anchor.Owner;
        return anchor;
    }
    /// <summary>
    /// Works in device pixels: the DIP size is scaled by the DPI transform, or replaced by the real
    /// frame size when actualSize is set and the frame can be read.
    /// </summary>
    void PositionPopup(PopupAnchor anchor, bool opening, bool actualSize) {
        var avoid = preferences.AutoAvoidInput != false;
        var transform = source.CompositionTarget.TransformToDevice;
        var width = Width * transform.M11;
        var height = Height * transform.M22;
        var positioned = Native.GetWindowRect(handle, out var frame);
        if (actualSize && positioned) {
            width = frame.Right - frame.Left;
            height = frame.Bottom - frame.Top;
        }
        // Default placement puts 45% of the width left of the pointer and the top 90 DIP above it;
        // a 500-DIP panel at 150% is 750 px, so a pointer at x 1000 gives left 662.5.
        var candidate = new Rect(anchor.Pointer.X - width * 0.45, anchor.Pointer.Y - 90 * transform.M22, width, height);
        // Precedence: a reposition of a shown window keeps its current frame, then "当前窗口中央"
        // centres on the owner, then "记住位置" uses the stored spot.
        if (!opening && positioned) candidate = new Rect(frame.Left, frame.Top, width, height);
        else if (preferences.PopupPlacement == "当前窗口中央" && !anchor.Owner.IsEmpty)
            candidate = new Rect(anchor.Owner.Left + (anchor.Owner.Width - width) / 2, anchor.Owner.Top + (anchor.Owner.Height - height) / 2, width, height);
        else if (preferences.PopupPlacement == "记住位置" && preferences.HasPanelPosition) {
            // The stored pixel position is preferred; otherwise the stored DIP position is
            // converted with the current DPI transform.
            var location = preferences.LastPanelPixelX.HasValue && preferences.LastPanelPixelY.HasValue
                ? new WinPoint(preferences.LastPanelPixelX.Value, preferences.LastPanelPixelY.Value)
                : transform.Transform(new WinPoint(preferences.LastPanelX, preferences.LastPanelY));
            candidate = new Rect(location.X, location.Y, width, height);
        }
        // Picks the point that chooses the monitor: with avoidance off and a kept or remembered
        // position, the candidate's centre; otherwise the caret's top-left, the input's centre, or
        // the pointer.
        var anchorPoint = !avoid && ((preferences.PopupPlacement == "记住位置" && preferences.HasPanelPosition) || (!opening && positioned))
            ? new WinPoint(candidate.Left + candidate.Width / 2, candidate.Top + candidate.Height / 2)
            : !anchor.Caret.IsEmpty ? new WinPoint(anchor.Caret.Left, anchor.Caret.Top)
            : !anchor.Input.IsEmpty ? new WinPoint(anchor.Input.Left + anchor.Input.Width / 2, anchor.Input.Top + anchor.Input.Height / 2)
            : anchor.Pointer;
        var screen = Screen.FromPoint(new System.Drawing.Point((int)anchorPoint.X, (int)anchorPoint.Y)).WorkingArea;
        var work = new Rect(screen.Left, screen.Top, screen.Width, screen.Height);
        // The 12-DIP gap is converted to pixels with the horizontal scale before Resolve.
        var resolved = PopupPosition.Resolve(candidate, work, anchor.Input, anchor.Caret, anchor.Pointer, 12 * transform.M11, avoid);
        // With actualSize the resolved rectangle is applied in pixels through SetWindowPos;
        // otherwise only the top-left is converted back to DIPs and WPF keeps its own size.
        if (actualSize) {
            Native.SetWindowPos(handle, IntPtr.Zero, (int)Math.Round(resolved.Left), (int)Math.Round(resolved.Top),
                (int)Math.Round(resolved.Width), (int)Math.Round(resolved.Height), 0x0014);
        } else {
            var location = source.CompositionTarget.TransformFromDevice.Transform(resolved.TopLeft);
            Left = location.X;
            Top = location.Y;
        }
    }
    // View key of the clip whose PNG DetailImage shows, so reselecting it keeps zoom and pan.
    string detailImageKey;
    /// <summary>
    /// Clears the image when the preview is closed, neither pinned nor large, or the clip has no
    /// PNG, and calls ResetImagePreview only if an image was showing.
    /// </summary>
    void UpdateDetailImage() {
        var clip = selected;
        if (!previewOpen || (!previewPinned && !largePreview) || clip?.Png == null) {
            if (DetailImage.Source != null) ResetImagePreview();
            DetailImage.Source = null;
            detailImageKey = null;
            return;
        }
        if (detailImageKey == clip.ViewKey && DetailImage.Source != null) return;
        ResetImagePreview();
        DetailImage.Source = ClipboardCodec.Image(clip.Png);
        detailImageKey = clip.ViewKey;
    }
    /// <summary>
    /// True only under the favorites filter with a pinned, non-large preview.
    /// </summary>
    bool IsFavoritePreviewPinned => filter == "收藏" && previewPinned && !largePreview;
    /// <summary>
    /// Uses the stored width or 310, clamped to the grid width minus 8. Before layout, an
    /// ActualWidth of 8 or less falls back to max(640, Width - 60), so Width 700 gives 640.
    /// </summary>
    double FavoriteListWidth => ClampFavoriteListWidth(
        preferences.FavoriteListWidth ?? 310,
        ContentGrid.ActualWidth > 8 ? ContentGrid.ActualWidth - 8 : Math.Max(640, Width - 60));
    /// <summary>
    /// The minimum is 700 when pinned or 420 otherwise, plus the sidebar when tools show, capped at
    /// the monitor's working width in DIPs; pinned at 200% on a 1280 px monitor gives min(700, 640)
    /// = 640.
    /// </summary>
    void UpdatePreviewMinimum() {
        if (previewWidthChanging) return;
        var minimum = (previewPinned ? 700.0 : 420) + (preferences.ShowTools ? ExpandedSidebarWidth : 0);
        if (source != null && handle != IntPtr.Zero)
            minimum = Math.Min(minimum, Screen.FromHandle(handle).WorkingArea.Width * source.CompositionTarget.TransformFromDevice.M11);
        MinWidth = minimum;
    }
    // Guards UpdatePreviewMinimum while ResizePreviewWindow moves the window; the compact pixel
    // bounds are kept when the preview widens, so collapsing returns to them.
    bool previewWidthChanging;
    /// <summary>
    /// Null when no compact bounds are saved, in which case RestoreCompactPreviewWindow applies
    /// compactWidth at the current position.
    /// </summary>
    System.Windows.Rect? compactPreviewBounds;
    /// <summary>
    /// Returns the window's pixel bounds, or null when GetWindowRect fails.
    /// </summary>
    System.Windows.Rect? PreviewWindowBounds() {
        if (!Native.GetWindowRect(handle, out var bounds)) return null;
        return new System.Windows.Rect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
    }
    /// <summary>
    /// Saves the previous flag and restores it in finally, so a nested call leaves the outer call's
    /// guard in place. Without a source or readable bounds, MinWidth and Width are simply set in
    /// DIPs.
    /// </summary>
    void ResizePreviewWindow(double width, System.Windows.Rect? restoreBounds = null) {
        var widthChanging = previewWidthChanging;
        previewWidthChanging = true;
        try {
            var bounds = PreviewWindowBounds();
            if (source == null || bounds == null) {
                MinWidth = (previewPinned ? 700.0 : 420) + (preferences.ShowTools ? ExpandedSidebarWidth : 0);
                Width = width; return;
            }
            var restoring = restoreBounds ?? bounds.Value;
            // The monitor comes from restoreBounds when given, otherwise from the current frame.
            var monitor = Screen.FromRectangle(new System.Drawing.Rectangle((int)restoring.Left, (int)restoring.Top, (int)restoring.Width, (int)restoring.Height)).WorkingArea;
            var work = new System.Windows.Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
            // A DIP width becomes pixels by dividing by the from-device scale: 700 DIP at 150%
            // (M11 about 0.667) gives 1050 px. restoreBounds supplies its own width, and the
            // height always stays the current frame's.
            var fitted = FitWindowBounds(new System.Windows.Rect(
                restoring.Left, restoring.Top, restoreBounds != null ? restoring.Width : width / source.CompositionTarget.TransformFromDevice.M11,
                bounds.Value.Height), work);
            fitted = new System.Windows.Rect(
                new WinPoint(Math.Round(fitted.Left), Math.Round(fitted.Top)),
                new WinPoint(Math.Round(fitted.Right), Math.Round(fitted.Bottom)));
            // Minimums are zeroed first so stale WPF limits cannot hold the window larger than the
            // fitted pixel rectangle.
            MinWidth = MinHeight = 0;
            Native.SetWindowPos(handle, IntPtr.Zero, (int)Math.Round(fitted.Left), (int)Math.Round(fitted.Top),
                (int)Math.Round(fitted.Width), (int)Math.Round(fitted.Height), 0x0014);
            // Left, Top, Width and Height are synced back in DIPs so WPF's values agree with the
            // frame just set.
            var transform = source.CompositionTarget.TransformFromDevice;
            Left = fitted.Left * transform.M11;
            Top = fitted.Top * transform.M22;
            Width = fitted.Width * transform.M11;
            Height = fitted.Height * transform.M22;
            // Minimums are reapplied afterwards, each capped at the monitor's working size so they
            // never exceed the screen.
            MinWidth = Math.Min((previewPinned ? 700.0 : 420) + (preferences.ShowTools ? ExpandedSidebarWidth : 0), work.Width * transform.M11);
            MinHeight = Math.Min(380.0, work.Height * transform.M22);
        } finally {
            previewWidthChanging = widthChanging;
        }
    }
    /// <summary>
    /// Unpins first so the minimum computed during the resize uses the 420 base, then returns to
    /// the saved compact bounds or compactWidth, and clears the saved bounds.
    /// </summary>
    void RestoreCompactPreviewWindow() {
        previewPinned = false;
        ResizePreviewWindow(compactWidth, compactPreviewBounds);
        compactPreviewBounds = null;
    }
}
