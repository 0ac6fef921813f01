/*
 * Attaches the window's event handlers once, during initialization, by subscribing named controls'
 * events to handler methods defined elsewhere in the partial class. Many handlers are shared: for
 * example, four layout elements report size changes to CountFilter_SizeChanged, and both the paste
 * and image-paste buttons call Paste_Click. FindButtons walks the logical tree of FilterPanel so
 * that every Button inside it is subscribed to Filter_Click without being named. Each control is
 * subscribed only here, so calling this method a second time would make each handler run twice per
 * event.
 */
namespace BelvoFen;

public partial class MainWindow
{
    protected override void OnInitialized(System.EventArgs e)
    {
        // The base call comes first so the standard Initialized event is raised before these
        // subscriptions are made.
        base.OnInitialized(e);

        // Preview events tunnel from the window down to the focused element, so these key handlers
        // run before controls such as SearchBox receive the key.
        PreviewKeyDown += Window_KeyDown;
        PreviewKeyUp += Window_KeyUp;
        Closing += Window_Closing;
        SourceInitialized += Window_SourceInitialized;

        ShellFrame.SizeChanged += ShellChrome_SizeChanged;
        ToolRail.SizeChanged += ToolRail_SizeChanged;
        // The rail and its footer share one handler, so a change to either element's size runs the
        // same code.
        RailUtilityFooter.SizeChanged += ToolRail_SizeChanged;
        SettingsMenuButton.Click += Settings_Click;
        ScenePicker.SelectionChanged += Scene_Changed;
        ScenePicker.PreviewMouseDown += BrandMode_PreviewMouseDown;
        ScenePicker.DropDownClosed += BrandMode_Closed;
        CustomizeSidebarButton.Click += CustomizeSidebar_Click;
        IgnoreCaptureButton.Click += IgnoreOnce_Click;
        TemporaryCaptureButton.Click += Temporary_Click;
        QueueSidebar.Click += QueueToggle_Click;
        DefaultPasteButton.Click += Paste_Click;
        PlainButton.Click += Plain_Click;
        AddQueueButton.Click += SidebarQueue_Click;
        CopyButton.Click += Copy_Click;
        ProcessButton.Click += Process_Click;
        EditButton.Click += Edit_Click;
        RootLayout.SizeChanged += ContentChrome_SizeChanged;
        HeaderBar.MouseLeftButtonDown += Header_Drag;
        SearchField.MouseEnter += SearchHelp_Enter;
        SearchField.MouseLeave += SearchHelp_Leave;
        SearchField.IsVisibleChanged += SearchHelp_VisibilityChanged;
        SearchField.SizeChanged += SearchField_SizeChanged;
        SearchBox.TextChanged += Search_Changed;
        SearchClear.Click += SearchClear_Click;
        FilterMore.Click += FilterMore_Click;
        WindowPinButton.Click += WindowPin_Click;
        SidebarToggleButton.Click += SidebarToggle_Click;
        // FilterBar, OutputHint, CountActions and FilterPanel all route to this handler, so it
        // runs whenever any one of the four is resized.
        FilterBar.SizeChanged += CountFilter_SizeChanged;
        OutputHint.SizeChanged += CountFilter_SizeChanged;
        CountActions.SizeChanged += CountFilter_SizeChanged;
        ImageViewButton.Click += LayoutChoices_Click;
        PauseCaptureButton.Click += Pause_Click;
        HeaderDualPreviewButton.Click += DualPreview_Click;
        FilterPanel.SizeChanged += CountFilter_SizeChanged;
        // The subscription happens once, so buttons added to FilterPanel after initialization do
        // not get Filter_Click.
        foreach (var filterButton in FindButtons(FilterPanel))
        {
            filterButton.Click += Filter_Click;
        }
        TagFilterChip.Click += ClearTagFilter_Click;
        QuickScope.Click += ClearTypeFilter_Click;
        SelectionOrderButton.Click += SelectionOrder_Click;
        IgnoreBanner.Click += IgnoreOnce_Click;
        SourceFilterChip.Click += ClearSourceFilter_Click;
        TimeFilterChip.Click += ClearTimeFilter_Click;
        FavoriteManageGroupsButton.Click += FavoriteOrganize_Click;
        FavoriteBatchGroupButton.Click += FavoriteGroup_Click;
        FavoriteGroupFilter.SelectionChanged += FavoriteGroupFilter_Changed;
        QueueMoveUp.Click += QueueUp_Click;
        QueueMoveDown.Click += QueueDown_Click;
        HistoryList.SelectionChanged += Selection_Changed;
        HistoryList.MouseDoubleClick += Item_DoubleClick;
        // The preview mouse events run before the list's own mouse handling, so this handler and
        // the three drag handlers below see presses before the list acts on them.
        HistoryList.PreviewMouseDown += History_MiddleDown;
        HistoryList.PreviewMouseLeftButtonDown += HistoryDrag_Down;
        HistoryList.PreviewMouseMove += HistoryDrag_Move;
        HistoryList.PreviewMouseLeftButtonUp += HistoryDrag_Up;
        // The list's drag-and-drop events are routed to the handlers named for the favorite list.
        HistoryList.PreviewDragOver += FavoriteList_DragOver;
        HistoryList.PreviewDragLeave += FavoriteList_DragLeave;
        HistoryList.PreviewDrop += FavoriteList_Drop;
        EmptyAllTypes.Click += EmptyAllTypes_Click;
        EmptyClearSearch.Click += SearchClear_Click;
        PreviewSplitter.DragCompleted += PreviewSplitter_Completed;
        PreviewSplitter.KeyUp += PreviewSplitter_KeyUp;
        FavoriteContentCancel.Click += FavoriteContentCancel_Click;
        // Only Checked is handled, so ReadingView_Changed runs when one of these two buttons
        // becomes checked and not when it becomes unchecked.
        ReadingOriginalButton.Checked += ReadingView_Changed;
        ReadingMarkdownButton.Checked += ReadingView_Changed;
        LocatePreviewButton.Click += LocatePreview_Click;
        FavoriteButton.Click += Favorite_Click;
        PinButton.Click += Pin_Click;
        LargePreviewButton.Click += LargePreview_Click;
        PreviewMoreButton.Click += More_Click;
        ClosePreviewButton.Click += ClosePreview_Click;
        FavoriteContentEdit.Click += BeginFavoriteContentEdit;
        FavoriteContentCopy.Click += FavoriteContentCopy_Click;
        FavoriteContentQueue.Click += FavoriteContentQueue_Click;
        FavoriteContentPin.Click += FavoriteContentPin_Click;
        FavoriteContentDetach.Click += FavoriteContentDetach_Click;
        FavoriteContentSaveAs.Click += FavoriteContentSaveAs_Click;
        FavoriteContentSave.Click += FavoriteContentSave_Click;
        FavoriteContentPaste.Click += FavoriteContentPaste_Click;
        ImageZoomOutButton.Click += ImageZoomOut_Click;
        ImageZoomEditButton.Click += ImageZoomEdit_Click;
        // Leaving the zoom box and editing its text are handled separately, so the zoom value can
        // react both while typing and when focus moves away.
        ImageZoomInput.LostKeyboardFocus += ImageZoomInput_LostFocus;
        ImageZoomInput.TextChanged += ImageZoomInput_Changed;
        ImageZoomPresetsButton.Click += ImageZoomPresets_Click;
        ImageZoomInButton.Click += ImageZoomIn_Click;
        FitImageButton.Click += FitImage_Click;
        ImageSizeButton.Click += ImageSize_Click;
        CodeWrapButton.Click += CodeWrap_Click;
        ImagePreviewCopy.Click += Copy_Click;
        ImagePreviewQueue.Click += SidebarQueue_Click;
        ImagePreviewOcr.Click += Ocr_Click;
        ImagePreviewReference.Click += ReferenceImage_Click;
        ImagePreviewSave.Click += SaveImage_Click;
        ImagePreviewPaste.Click += Paste_Click;
        QueueToggle.Click += QueueToggle_Click;
        QueueResizeGrip.DragDelta += QueueResize_DragDelta;
        QueueStartButton.Click += QueueStart_Click;
        QueueStopButton.Click += QueueStop_Click;
        QueueBackButton.Click += QueueBack_Click;
        QueueSkipButton.Click += QueueSkip_Click;
        RepeatPasteButton.Click += RepeatPaste_Click;
        CompactToolLayout.SizeChanged += CompactToolLayout_SizeChanged;
        CompactMoreButton.Click += CompactMore_Click;
        CompactCustomizeButton.Click += CustomizeSidebar_Click;
        CompactSettingsButton.Click += Settings_Click;
    }

    /// <summary>
    /// Returns, lazily and depth first, each Button found in the logical tree below the given
    /// parent. Children that are not DependencyObjects, such as string content, are skipped. A
    /// Button's own children are not searched. For example, a panel holding a StackPanel with two
    /// Buttons and a text block yields the two Buttons.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.Controls.Button> FindButtons(System.Windows.DependencyObject parent)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
        {
            if (child is System.Windows.Controls.Button button)
            {
                yield return button;
            }
            else if (child is System.Windows.DependencyObject element)
            {
                // Recursion through nested iterators re-yields each descendant's results, so a
                // Button three levels deep passes through three enumerators before it reaches the
                // caller.
                foreach (var nested in FindButtons(element))
                {
                    yield return nested;
                }
            }
        }
    }
}
