/*
 * Runs a self-check of the simplified panel and hosts the code-snippet editor. RunSimplifiedProbe
 * drives the window through its default layout, item menus, favorites filter, queue, status bar
 * and numeric hints, records a PASS or FAIL line per check, and writes the results beside
 * previewPath when it is set. The editor methods build a TextEditorSurface, turn it into a snippet
 * editor, reload it from stored records, dock a new draft into the preview or a window, and save
 * it. Each surface keeps baseline values for the stored record, and the Loading flag is raised
 * while fields are filled from code. Saving compares those baselines with the store before it
 * writes anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace BelvoFen;

public partial class MainWindow
{
    /// <summary>
    /// Needs at least one history item with an image and one plain-text item, because First throws
    /// otherwise. It changes preferences, selection, filters and the queue as it goes, and restores
    /// some of them along the way.
    /// </summary>
    async System.Threading.Tasks.Task RunSimplifiedProbe()
    {
        var checks = new System.Collections.Generic.List<string>();
        // A check records its result and never throws, so a failure does not stop the checks after
        // it.
        void Check(bool ok, string name) => checks.Add((ok ? "PASS " : "FAIL ") + name);

        preferences.ShowTools = false;
        preferences.AdvancedTools = false;
        ApplyQuickPanel();
        HistoryList.UpdateLayout();
        // Awaiting the delay yields to the dispatcher so layout and rendering settle before
        // visibility and sizes are read.
        await System.Threading.Tasks.Task.Delay(350);
        Check(ToolRail.Visibility == Visibility.Collapsed && RailColumn.Width.Value == 0, "Default unified panel has no tool rail");
        Check(ScenePicker.IsVisible && WindowPinButton.Visibility == Visibility.Visible, "Top mode picker and window pin stay visible together");
        // Distinct drops the scene tag if it repeats a fixed tag, so the expected list still has
        // one entry per visible button.
        Check(FilterPanel.Children.OfType<Button>().Where(x => x.Visibility == Visibility.Visible).Select(x => x.Tag as string)
            .SequenceEqual(new[] { "全部", "文字", "图片", "文件", "链接", AutoCategories.SceneFilter(scene), "历史", "收藏" }.Distinct()),
            "Fixed automatic classification tabs stay visible");

        var image = history.Items.First(x => x.Png != null);
        HistoryList.SelectedItem = image;
        var menu = new ContextMenu();
        PopulateItemMenu(menu);
        // OfType counts only MenuItem entries, so separators do not count toward the limit of
        // twelve.
        Check(menu.Items.OfType<MenuItem>().Count() <= 12, "Image context menu exposes common actions in at most twelve entries");
        // The labels are flattened through MenuLeaves while advanced tools are off; the check
        // further down reuses this same array.
        var labels = MenuLeaves(menu.Items).Select(x => x.Header.ToString()).ToArray();
        Check(labels.Contains("识别图片文字（本地）") && labels.Contains("悬浮参考图") && labels.Contains("格式详情…"), "Core image tools remain discoverable in grouped menu");
        menu.PlacementTarget = HistoryList;
        // Opening the menu against the list gives its items a real layout before the next check
        // reads them.
        menu.IsOpen = true;
        await System.Threading.Tasks.Task.Delay(100);
        menu.UpdateLayout();
        Check(!menu.Items.OfType<MenuItem>().Any(x => x.Header.ToString() == "图片工具"), "Advanced image submenu is absent by default while OCR and reference stay direct");

        preferences.AdvancedTools = true;
        PopulateItemMenu(menu);
        // Single throws if the advanced submenu is missing or appears twice, which stops the
        // probe.
        var imageTools = menu.Items.OfType<MenuItem>().Single(x => x.Header.ToString() == "图片工具");
        imageTools.IsSubmenuOpen = true;
        await System.Threading.Tasks.Task.Delay(150);
        // The template must be applied before FindName can return the named popup part.
        imageTools.ApplyTemplate();
        var popup = (Popup)imageTools.Template.FindName("PART_Popup", imageTools);
        Check(popup != null && popup.IsOpen && popup.Child is FrameworkElement popupContent && popupContent.ActualWidth > 0, "Image tools have a visible first-level submenu popup");
        // Example: a previewPath of out/probe.png writes the snapshot to out/probe.submenu.png.
        if (!string.IsNullOrWhiteSpace(previewPath))
        {
            var content = (FrameworkElement)popup.Child;
            // Ceiling rounds fractional sizes up so the bitmap is never too small, and at 96 DPI
            // one pixel equals one layout unit.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.ChangeExtension(previewPath, "submenu.png")))
                encoder.Save(stream);
        }
        // Two levels means no child of a top-level item has items of its own.
        Check(menu.Items.OfType<MenuItem>().All(x => x.Items.OfType<MenuItem>().All(child => !child.HasItems)), "All item menus stop at two levels");
        imageTools.IsSubmenuOpen = false;
        menu.IsOpen = false;

        preferences.AdvancedTools = false;
        PopulateItemMenu(menu);
        // This reads the labels gathered with advanced tools off, not the menu rebuilt just above.
        Check(!labels.Contains("裁剪、遮盖与标注…") && !labels.Contains("填写模板并预览"), "Advanced tools absent by default");
        preferences.AdvancedTools = true;
        PopulateItemMenu(menu);
        Check(MenuLeaves(menu.Items).Any(x => x.Header.ToString() == "裁剪、遮盖与标注…"), "Advanced tools can be restored without losing configuration");
        preferences.AdvancedTools = false;

        // The original flag is restored after the check so the probe leaves the record as it found
        // it.
        var wasFavorite = image.Favorite;
        image.Favorite = true;
        filter = "收藏";
        Refresh();
        Check(HistoryList.Items.Cast<Clip>().Contains(image), "Common filter retains existing favorites");
        image.Favorite = wasFavorite;
        filter = "全部";
        Refresh();

        // A plain-text item here is one with neither an image nor files.
        var text = history.Items.First(x => x.Png == null && x.Files == null);
        HistoryList.SelectedItem = text;
        menu = new ContextMenu();
        PopulateItemMenu(menu);
        Check(menu.Items.OfType<MenuItem>().Count() <= 12, "Text context menu remains concise without a generic more menu");

        // Image then text is the explicit order that the queue check expects back.
        var picked = new[] { image, text };
        HistoryList.SelectedItems.Clear();
        foreach (var item in picked)
            HistoryList.SelectedItems.Add(item);
        preferences.QueueClickOrder = true;
        UpdateQuickHints();
        menu = new ContextMenu();
        PopulateItemMenu(menu);
        // The header is matched by its prefix, and the click is raised as a routed event instead
        // of through real input.
        menu.Items.OfType<MenuItem>().Single(x => x.Header.ToString().StartsWith("加入队列"))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Check(queue.Items.Select(x => x.Id).SequenceEqual(picked.Select(x => x.Id)), "Simplified panel keeps explicit selected queue order");
        Check(QueueTab.Visibility == Visibility.Collapsed && QueueSidebar.Visibility == Visibility.Visible, "Populated queue remains accessible without moving classification tabs");
        // Clearing the queue and refreshing it tests that the empty queue entry is hidden again.
        queue.Clear();
        UpdateQueue();
        Check(QueueTab.Visibility == Visibility.Collapsed, "Empty queue entry disappears");

        // Routine status must keep the footer hidden, and an output failure must show it. The
        // routine status is set again afterward.
        SetStatus("记录中 · 本地加密保存", false);
        Check(StatusBar.Visibility == Visibility.Collapsed, "Normal status does not occupy footer");
        SetStatus("目标窗口已变化，已停止发送", false);
        Check(StatusBar.Visibility == Visibility.Visible, "Output failure remains visible");
        SetStatus("记录中 · 本地加密保存", false);

        HistoryList.SelectedItem = image;
        HistoryList.ScrollIntoView(image);
        HistoryList.UpdateLayout();
        await System.Threading.Tasks.Task.Delay(350);
        // An empty key list would match an empty visible list, so a non-empty list is required
        // too.
        Check(viewportKeys.Length != 0 && viewportKeys.SequenceEqual(VisibleQuickItems()), "Numeric mapping matches simplified layout");

        HistoryList.SelectedItem = text;
        HistoryList.ScrollIntoView(text);
        HistoryList.UpdateLayout();
        await System.Threading.Tasks.Task.Delay(350);
        // The container exists only after ScrollIntoView and UpdateLayout have realized the row.
        var container = (FrameworkElement)HistoryList.ItemContainerGenerator.ContainerFromItem(text);
        var expand = VisualElements(container).First(x => x.Name == "ExpandAction");
        // The button position is taken before invalidating the hint keys, right after, and after
        // the delay. All three must agree within half a unit.
        var buttonLeft = expand.TranslatePoint(new Point(), HistoryList).X;
        InvalidateViewportKeys();
        HistoryList.UpdateLayout();
        var pendingLeft = expand.TranslatePoint(new Point(), HistoryList).X;
        await System.Threading.Tasks.Task.Delay(350);
        HistoryList.UpdateLayout();
        Check(Math.Abs(buttonLeft - pendingLeft) < 0.5 && Math.Abs(buttonLeft - expand.TranslatePoint(new Point(), HistoryList).X) < 0.5,
            "Expand button remains stationary while numeric hints settle");

        HistoryList.SelectedItem = image;
        HistoryList.ScrollIntoView(image);
        HistoryList.UpdateLayout();
        await System.Threading.Tasks.Task.Delay(350);
        // The results file takes previewPath with its extension changed to txt.
        if (!string.IsNullOrWhiteSpace(previewPath))
            File.WriteAllLines(Path.ChangeExtension(previewPath, "txt"), checks);
    }

    // The new snippet draft last docked into the preview; InlineNewSnippetContent decides whether
    // it still counts.
    TextEditorSurface inlineNewSnippetContent;

    /// <summary>
    /// Returns null while the draft is disposed, detached, or the preview is closed or neither
    /// pinned nor large. Because the field is kept, the draft counts again once those conditions
    /// return.
    /// </summary>
    TextEditorSurface InlineNewSnippetContent
    {
        get
        {
            if (inlineNewSnippetContent == null || inlineNewSnippetContent.Disposed ||
                inlineNewSnippetContent.DetachedWindow != null || !previewOpen || (!previewPinned && !largePreview))
                return null;
            return inlineNewSnippetContent;
        }
    }

    /// <summary>
    /// Example: an output surface with 3 sources gets the merged caption showing 3, while one with
    /// a single source gets the plain edit caption.
    /// </summary>
    string TextEditorCaption(TextEditorSurface surface) =>
        surface.IsSnippet
            ? (surface.IsNewSnippet ? "新建代码片段" : "编辑代码片段")
            : (surface.IsOutput ? (surface.Sources.Length > 1 ? $"合并 {surface.Sources.Length} 项 · 本次输出" : "编辑内容") : "编辑内容");

    /// <summary>
    /// IsNewSnippet is tested first, so a new draft gets its own description even if other flags
    /// are also set.
    /// </summary>
    string TextEditorDescription(TextEditorSurface surface) =>
        surface.IsNewSnippet ? "保存会新建片段，来源保留 · Ctrl+S 保存 · Ctrl+Enter 粘贴源码" :
        surface.IsOutput ? "原记录保留 · Ctrl+S 另存为新收藏 · Ctrl+Enter 粘贴源码" :
        surface.IsSnippet ? "保存更新当前片段 · Ctrl+S 保存 · Ctrl+Enter 粘贴源码" :
        "保存后更新这条收藏 · Ctrl+S 保存 · Ctrl+Enter 粘贴源码";

    /// <summary>
    /// Builds the surface every favorite, output and snippet draft edits in: the title row, the
    /// Markdown body around the text box, the shared metadata and the quick tools. The item only
    /// supplies starting values, and the baselines start from them, so a new surface is clean.
    /// </summary>
    TextEditorSurface CreateTextEditor(Clip item)
    {
        var surface = new TextEditorSurface();
        // The surface is built before it has a parent, so it looks its styles up in the main
        // window's resources.
        surface.Resources.MergedDictionaries.Add(Resources);
        // The title stays in row 0 by default. The star row takes the remaining height for the
        // body.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            surface.RowDefinitions.Add(new RowDefinition { Height = height });
        surface.Title = new TextBox
        {
            Text = item.Alias ?? "", FontSize = 20, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0), Margin = new Thickness(12, 10, 12, 4)
        };
        // Resource references, not fixed brushes, so the colors follow theme changes.
        surface.Title.SetResourceReference(Control.ForegroundProperty, "Tone3");
        surface.Title.SetResourceReference(TextBoxBase.CaretBrushProperty, "Tone3");
        NameControl(surface.Title, "编辑名称");
        surface.Children.Add(surface.Title);
        surface.Editor = new TextBox
        {
            Text = item.Text ?? "", AcceptsReturn = true, AcceptsTab = true, FontSize = 15, FontWeight = FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, BorderThickness = new Thickness(0)
        };
        System.Windows.Controls.TextBlock.SetLineHeight(surface.Editor, 24);
        surface.Editor.SetResourceReference(Control.ForegroundProperty, "Tone3");
        surface.Editor.SetResourceReference(TextBoxBase.CaretBrushProperty, "Tone3");
        NameControl(surface.Editor, "编辑正文");
        // The body row holds the text box until the Markdown surface takes its place.
        Grid.SetRow(surface.Editor, 2);
        surface.Children.Add(surface.Editor);
        // The Markdown editor is installed only after the text box is in its row, because it works
        // from that box.
        surface.Markdown = InstallMarkdownEditor(this, surface.Editor);
        InitializeEditorMetadata(surface, item);
        ConfigureEditorQuickTools(surface);
        // Baselines are taken after metadata and tools are set up. Example: a null alias gives a
        // BaselineAlias of null but a BaselineTitle of an empty string.
        surface.BaselineText = surface.Editor.Text;
        surface.BaselineAlias = item.Alias;
        surface.BaselineTitle = surface.Title.Text;
        // Handlers are attached last so building the surface does not report changes.
        surface.Title.TextChanged += (_, _) => FavoriteContentChanged(surface);
        surface.Editor.TextChanged += (_, _) => FavoriteContentChanged(surface);
        return surface;
    }

    /// <summary>
    /// Adds the project and language fields and switches the body to a code layout. Group and
    /// language come from the original when there is one; otherwise the group falls back to the
    /// current project filter and the language to the source.
    /// </summary>
    void ConfigureSnippetContent(TextEditorSurface surface, Clip original, Clip source)
    {
        surface.Loading = true;
        try
        {
            NameControl(surface.Title, "片段标题");
            surface.Group.FontSize = 13;
            surface.Group.Text = original?.FavoriteGroup ?? snippetProjectFilter ?? "";
            NameControl(surface.Group, "片段项目");
            // Single throws unless the group's panel holds exactly one ComboBox, so this depends
            // on how the metadata section was built.
            NameControl(((Panel)surface.Group.Parent).Children.OfType<ComboBox>().Single(), "选择已有片段项目");
            var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            surface.SnippetFields = panel;
            ((Panel)surface.MetadataExtraSection).Children.Add(panel);
            panel.Children.Add(SnippetLabel("语言标记", 12));
            surface.SnippetLanguage = new ComboBox
            {
                Style = (Style)surface.FindResource("SettingsSelect"), FontSize = 13, MinHeight = 32,
                Padding = new Thickness(10, 5, 30, 5), ItemsSource = SnippetCatalog.Languages,
                SelectedItem = SnippetCatalog.Language(original?.SnippetLanguage ?? source?.SnippetLanguage)
            };
            NameControl(surface.SnippetLanguage, "片段语言");
            panel.Children.Add(surface.SnippetLanguage);
            // The baselines are read back from the controls just filled, so a fresh snippet starts
            // with no pending change in these fields.
            surface.BaselineGroup = surface.Group.Text;
            surface.BaselineLanguage = surface.SnippetLanguage.SelectedItem as string;
            surface.Editor.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI");
            surface.Editor.FontSize = 14;
            surface.Editor.Padding = new Thickness(10, 8, 10, 8);
            surface.Editor.TextWrapping = TextWrapping.NoWrap;
            surface.Editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            surface.Editor.SetResourceReference(Control.BackgroundProperty, "CodeSurface");
            System.Windows.Controls.TextBlock.SetLineHeight(surface.Editor, 21);
            NameControl(surface.Editor, "片段代码");
            // The Markdown preview is on only while the selected language is exactly Markdown, and
            // a later language change toggles it and reports a change.
            surface.Markdown.EnablePreview(surface.BaselineLanguage == "Markdown");
            surface.SnippetLanguage.SelectionChanged += (_, _) =>
            {
                surface.Markdown.EnablePreview(surface.SnippetLanguage.SelectedItem as string == "Markdown");
                FavoriteContentChanged(surface);
            };
        }
        finally { surface.Loading = false; }
    }

    /// <summary>
    /// The language goes through SnippetCatalog.Language so the baseline matches the picker's
    /// items, and the baselines are set before the controls.
    /// </summary>
    void LoadSnippetMetadata(TextEditorSurface surface, Clip item)
    {
        surface.BaselineGroup = item.FavoriteGroup ?? "";
        surface.BaselineLanguage = SnippetCatalog.Language(item.SnippetLanguage);
        surface.Group.Text = surface.BaselineGroup;
        surface.SnippetLanguage.SelectedItem = surface.BaselineLanguage;
    }

    /// <summary>
    /// Reloads every field from the stored item and moves all baselines to it, so the surface is
    /// clean afterwards; used when nothing is pending but the record changed elsewhere.
    /// </summary>
    void LoadFavoriteContent(TextEditorSurface surface, Clip item)
    {
        surface.Loading = true;
        try
        {
            surface.BaselineAlias = item.Alias;
            // The title falls back to FavoriteContentTitle when there is no alias, while
            // BaselineAlias stays null.
            surface.BaselineTitle = surface.Title.Text = item.Alias ?? FavoriteContentTitle(item);
            // An unchanged body is left alone so its caret and undo history survive.
            if (surface.Editor.Text != item.Text) surface.Editor.Text = item.Text;
            surface.BaselineText = item.Text;
            surface.BaselineGroup = surface.Group.Text = item.FavoriteGroup ?? "";
            surface.BaselineNote = surface.Note.Text = item.Note ?? "";
            // Clamped to the picker's 0..9 like the first load, and the baseline follows the index.
            surface.FavoriteSlot.SelectedIndex = Math.Max(0, Math.Min(9, item.FavoriteSlot));
            surface.BaselineSlot = surface.FavoriteSlot.SelectedIndex;
            // Null tags become an empty array.
            surface.Tags = surface.BaselineTags = (item.Tags ?? new string[0]).ToArray();
            RefreshEditorTags(surface);
            if (surface.IsSnippet) LoadSnippetMetadata(surface, item);
        }
        finally { surface.Loading = false; }
    }

    /// <summary>
    /// Brings snippet project and language in line with the stored record. A clean surface whose
    /// baselines differ from the store is fully reloaded. Otherwise only fields the user has not
    /// changed follow the store.
    /// </summary>
    void RefreshSnippetMetadata(TextEditorSurface surface, Clip item)
    {
        if (!item.IsCodeSnippet)
            return;
        var group = item.FavoriteGroup ?? "";
        var language = SnippetCatalog.Language(item.SnippetLanguage);
        if (!surface.Dirty && (surface.BaselineText != item.Text ||
            surface.BaselineAlias != item.Alias || surface.BaselineGroup != group ||
            surface.BaselineLanguage != language))
        {
            LoadFavoriteContent(surface, item);
            return;
        }
        surface.Loading = true;
        try
        {
        // Example: baseline A, field A, stored B means both become B. A field edited to C stays C,
        // and its baseline stays A.
        if (surface.Group.Text == surface.BaselineGroup)
        {
            surface.BaselineGroup = group;
            surface.Group.Text = group;
        }
        if (surface.SnippetLanguage.SelectedItem as string == surface.BaselineLanguage)
        {
            surface.BaselineLanguage = language;
            surface.SnippetLanguage.SelectedItem = language;
        }
        }
        finally { surface.Loading = false; }
    }

    /// <summary>
    /// Returns null when locked or exiting, or when the source is not text or has left history.
    /// Drafts are cached by an id built from the source id, or from blank with no source, so
    /// reopening returns the same surface with its edits.
    /// </summary>
    TextEditorSurface OpenNewSnippetContent(Clip source)
    {
        if (locked || exiting || source != null && (!DeveloperTools.IsText(source) || !history.Items.Any(x => x.Id == source.Id)))
            return null;
        var id = $"snippet:new:{source?.Id ?? "blank"}";
        if (!newSnippetContentDrafts.TryGetValue(id, out var surface))
        {
            surface = CreateTextEditor(new Clip { Text = source?.Text ?? "", Alias = source?.Alias ?? "", Note = source?.Note, Tags = source?.Tags });
            // ConfigureSnippetContent lowers this Loading flag in its finally block.
            surface.Loading = true;
            surface.IsNewSnippet = true;
            surface.SnippetSourceId = source?.Id;
            surface.Id = id;
            surface.BaselineTitle = surface.Title.Text = source?.Alias ?? "";
            surface.Editing = true;
            ConfigureSnippetContent(surface, null, source);
            // The draft is memory-only when the window is in temporary mode or the source record
            // is temporary.
            surface.Status = temporary || source?.Temporary == true
                ? "新建临时片段 · 仅存内存，锁屏或退出后清除"
                : "新片段尚未保存 · 保存会新建记录，来源保留";
            // The guard lets the window ask about unsaved drafts, and a disposed surface never
            // counts as dirty.
            surface.Guard = new EditorDraftGuard
            {
                Window = this,
                Dirty = () => !surface.Disposed && surface.Dirty,
                Busy = () => surface.Saving,
                Save = () => SaveEditorDraft(surface),
                Reveal = () => RevealFavoriteContent(surface),
                Description = "代码片段有尚未保存的修改。保存会新建片段，来源记录保留。"
            };
            editorDrafts.Add(surface.Guard);
            newSnippetContentDrafts.Add(id, surface);
        }
        // These steps run on every call, including for a cached draft.
        surface.Editing = true;
        ConfigureEditorGuard(surface);
        inlineOutputContent = null;
        EnterPickerEditing();
        // A detached draft reappears in its own window. It docks into the preview only when the
        // preview is open and pinned or large; otherwise it opens a separate window.
        if (surface.DetachedWindow != null)
            RevealFavoriteContent(surface);
        else if (previewOpen && (previewPinned || largePreview))
            RevealNewSnippetContent(surface);
        else
            ShowFavoriteContentWindow(surface);
        return surface;
    }

    /// <summary>
    /// Revealing stays raised for the whole method so selection changes made here do not make
    /// UpdateNewSnippetContent drop the draft.
    /// </summary>
    void RevealNewSnippetContent(TextEditorSurface surface)
    {
        if (surface.Disposed || locked || exiting) return;
        surface.Revealing = true;
        try
        {
        inlineOutputContent = null;
        if (surface.SnippetSourceId != null)
        {
            var source = history.Items.FirstOrDefault(x => x.Id == surface.SnippetSourceId);
            if (source != null)
            {
                // A source hidden by filters or search is made visible by resetting them, so it
                // can be selected.
                if (!HistoryList.Items.Contains(source))
                {
                    filter = "全部";
                    favoriteGroupFilter = sourceFilter = timeFilter = tagFilter = null;
                    SearchBox.Clear();
                    Refresh();
                }
                HistoryList.SelectedItem = source;
            }
        }
        inlineNewSnippetContent = surface;
        // Keys are captured after the source is selected, so later comparisons are made against
        // this selection.
        surface.SelectionKeys = OutputSelectionKeys();
        previewOpen = true;
        if (!queueCollapsed) { queueCollapsed = true; UpdateQueue(); }
        // Pinning goes through the pin handler when the preview is neither pinned nor large;
        // otherwise the current layout is reapplied.
        if (!previewPinned && !largePreview)
            PinPreview_Click(null, null);
        else
            ApplyPreviewLayout();
        if (!IsVisible) Show();
        WindowState = WindowState.Normal;
        Activate();
        UpdateFavoriteContent();
        surface.Editor.Focus();
        }
        finally { surface.Revealing = false; }
    }

    /// <summary>
    /// Returns false when no new draft is docked, so the caller can show other content. The draft
    /// is dropped once the output selection no longer matches its keys, except while it is being
    /// revealed or the view is loading.
    /// </summary>
    bool UpdateNewSnippetContent()
    {
        if (inlineNewSnippetContent != null && !inlineNewSnippetContent.Revealing && !loadingView && !OutputSelectionKeys().SequenceEqual(inlineNewSnippetContent.SelectionKeys))
            inlineNewSnippetContent = null;
        var surface = InlineNewSnippetContent;
        if (surface == null) return false;
        activeFavoriteContent = null;
        FavoriteContentTools.Visibility = FavoriteContentHost.Visibility = Visibility.Visible;
        FavoriteReadingBody.Visibility = Visibility.Collapsed;
        // The child is swapped only when it differs, and is cleared first so the surface is
        // detached before it is set.
        if (!ReferenceEquals(FavoriteContentHost.Child, surface))
        {
            FavoriteContentHost.Child = null;
            FavoriteContentHost.Child = surface;
        }
        surface.Title.Visibility = surface.SnippetFields.Visibility = Visibility.Visible;
        surface.Editor.IsReadOnly = false;
        DetailKind.Text = TextEditorCaption(surface);
        DetailMetadata.Text = surface.SnippetSourceId == null ? "保存会新建代码片段" : "从历史创建 · 来源记录保留";
        DetailNote.Text = "Ctrl+S 保存片段 · Ctrl+Enter 粘贴源码 · 草稿仅在本次会话内保留";
        // Favorite, pin, more, locate, code and image tools are hidden or disabled because they do
        // not apply to a record that does not exist yet.
        FavoriteButton.Visibility = PinButton.Visibility = PreviewMoreButton.Visibility = Visibility.Collapsed;
        LocatePreviewButton.IsEnabled = false;
        CodeTools.Visibility = ImageTools.Visibility = Visibility.Collapsed;
        UpdateFavoriteContentTools();
        return true;
    }

    /// <summary>
    /// Returns true only when the save succeeds and the surface is clean afterward. Saving blocks a
    /// second call, and the surface is disabled until the finally block.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> SaveSnippetContent(TextEditorSurface surface)
    {
        if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return false;
        surface.Saving = true;
        surface.IsEnabled = false;
        surface.Error = false;
        surface.Status = "正在保存代码片段…";
        UpdateFavoriteContentTools();
        try
        {
            Clip item = null, source = null;
            if (surface.IsNewSnippet)
            {
                // A blank draft has no source id and saves without a source. A draft whose source
                // has since left history is refused and kept.
                if (surface.SnippetSourceId != null && history.Items.FirstOrDefault(x => x.Id == surface.SnippetSourceId) is { } linked)
                    source = linked;
                else if (surface.SnippetSourceId != null)
                    throw new InvalidOperationException("来源记录已清理，未保存。当前草稿保留。");
            }
            else
            {
                item = history.Items.FirstOrDefault(x => x.Id == surface.Id);
                if (item == null || !item.IsCodeSnippet)
                    throw new InvalidOperationException("片段已移除或内容类型已变化，当前草稿保留。");
                // Untouched fields take the stored values, and a clean surface reloads first. Any
                // remaining gap between the store and the baselines means the record changed
                // elsewhere while edits were pending, so the save is refused instead of
                // overwriting it.
                RefreshSnippetMetadata(surface, item);
                CheckEditorMetadata(surface, item);
                if (item.Text != surface.BaselineText || item.Alias != surface.BaselineAlias ||
                    (item.FavoriteGroup ?? "") != surface.BaselineGroup || SnippetCatalog.Language(item.SnippetLanguage) != surface.BaselineLanguage)
                    throw new InvalidOperationException("片段已在其他位置更改，未覆盖。当前草稿保留。");
            }
            // Values are read before the await, so anything typed during the save is not included
            // in it.
            var title = surface.Title.Text;
            var group = surface.Group.Text;
            var language = surface.SnippetLanguage.SelectedItem as string;
            var text = surface.Editor.Text;
            var note = surface.Note.Text;
            var savedSlot = surface.FavoriteSlot.SelectedIndex;
            var saved = await SaveCodeSnippet(item, source, title, group, language, text, note,
                savedSlot, surface.Tags.ToArray());
            // A null result, or a surface or window closed during the await, ends the save without
            // touching the surface.
            if (saved == null || surface.Disposed || locked || exiting) return false;
            var wasRevealed = InlineNewSnippetContent == surface;
            surface.Revealing = true;
            surface.Loading = true;
            try
            {
                // A saved new draft moves from the new-snippet cache to the favorite drafts under
                // the saved id, and stops being the docked new draft.
                if (surface.IsNewSnippet)
                {
                    newSnippetContentDrafts.Remove(surface.Id);
                    surface.Id = saved.Id;
                    surface.IsNewSnippet = false;
                    surface.SnippetSourceId = null;
                    favoriteContentDrafts.Add(saved.Id, surface);
                    if (inlineNewSnippetContent == surface) inlineNewSnippetContent = null;
                }
                // Title and group take the saved values only if they were not edited during the
                // save.
                if (surface.Title.Text == title) surface.Title.Text = saved.Alias;
                if (surface.Group.Text == group) surface.Group.Text = saved.FavoriteGroup ?? "";
                surface.BaselineText = saved.Text;
                surface.BaselineAlias = surface.BaselineTitle = saved.Alias;
                surface.BaselineGroup = saved.FavoriteGroup ?? "";
                surface.BaselineLanguage = SnippetCatalog.Language(saved.SnippetLanguage);
                AcceptEditorMetadata(surface, saved, note, savedSlot);
                if (wasRevealed) RevealFavoriteContent(surface);
            }
            finally { surface.Loading = false; surface.Revealing = false; }
            // Dirty here means edits made during the save, which are kept and reported.
            surface.Status = surface.Dirty ? "上次版本已保存 · 当前修改仍保留" :
                saved.Temporary ? "片段已保存到内存 · 锁屏或退出后清除" : "已保存到代码片段";
            return !surface.Dirty;
        }
        catch (Exception ex)
        {
            if (!surface.Disposed)
            {
                surface.Error = true;
                // Messages from ArgumentException and InvalidOperationException are shown as they
                // are. Any other error gets a generic message, and the draft is kept.
                surface.Status = ex is ArgumentException or InvalidOperationException ? ex.Message : "保存失败，原片段与草稿保留，请检查磁盘后重试。";
            }
            return false;
        }
        finally
        {
            // Runs on every path, including early returns, so the surface is never left disabled
            // or marked as saving.
            surface.Saving = false;
            if (!surface.Disposed) surface.IsEnabled = true;
            UpdateFavoriteContent();
        }
    }
}
