/*
 * Keeps the search list responsive by batching refreshes. Each keystroke marks a refresh as needed
 * and replaces one queued Background-priority dispatcher operation. IME composition suspends that
 * queue, and committed text, focus loss or an emptied box flush it at once. Hover flags decide
 * whether the footer shows search help or the status line. Two self-check routines drive the real
 * controls and write PASS/FAIL lines to a report beside previewPath. The remaining members set the
 * settings palette, open and save through the settings center, and rebuild the list's context menu
 * from the current selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
namespace BelvoFen {
    public partial class MainWindow : Window {
        /// <summary>
        /// Set while the pointer is over the search help target, and cleared by leaving, typing or
        /// the help element becoming hidden; UpdateStatusVisibility reads it after each change.
        /// </summary>
        bool searchHelpRequested;
        // SetStatus blocks hover help for a while so it cannot cover a fresh message.
        DateTime searchHelpBlockedUntil;
        // IME composition state, and the batched refresh that collapses a burst of keystrokes.
        bool searchComposing, searchRefreshNeeded, searchOnlyRefresh;
        /// <summary>
        /// Captures the box text only on the first start or update event of a composition, because
        /// later update events see searchComposing already true.
        /// </summary>
        string compositionSearchText;
        /// <summary>
        /// The queued Background refresh, or null when nothing is queued; only CancelSearchRefresh
        /// and ScheduleSearchRefresh change it.
        /// </summary>
        DispatcherOperation pendingSearchRefresh;
        /// <summary>
        /// Counts the Refresh calls made through FlushSearchRefresh, so the batch checks can prove
        /// that a burst of edits produced exactly one rebuild.
        /// </summary>
        int searchRefreshRuns;
        void SearchHelp_Enter(object sender, MouseEventArgs e) { searchHelpRequested = true; UpdateStatusVisibility(); }
        void SearchHelp_Leave(object sender, MouseEventArgs e) { searchHelpRequested = false; UpdateStatusVisibility(); }
        /// <summary>
        /// Once the help element stops being visible, the request is dropped so it does not
        /// reappear on its own. The null test skips the status update while SearchFooterHelp is not
        /// yet assigned.
        /// </summary>
        void SearchHelp_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (!(bool)e.NewValue) {
                searchHelpRequested = false;
                if (SearchFooterHelp != null) UpdateStatusVisibility();
            }
        }
        /// <summary>
        /// Wires the composition and lifetime events that gate the batched refresh; this must run
        /// before typing so IME input is held back.
        /// </summary>
        void InitializeSearchRefresh() {
            // Start and update share one handler: composing text must never be applied, so any
            // refresh already queued is cancelled.
            TextCompositionEventHandler startOrUpdate = (s, e) => {
                if (!searchComposing) compositionSearchText = SearchBox.Text;
                searchComposing = true;
                CancelSearchRefresh();
            };
            TextCompositionManager.AddPreviewTextInputStartHandler(SearchBox, startOrUpdate);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(SearchBox, startOrUpdate);
            // Committed input ends the composition and queues a refresh for the final text,
            // because the refresh that TextChanged tried to queue during the composition was
            // refused.
            SearchBox.PreviewTextInput += (s, e) => {
                searchComposing = false;
                ScheduleSearchRefresh();
            };
            // Leaving the box applies whatever is still pending at once, instead of waiting for
            // the dispatcher.
            SearchBox.LostKeyboardFocus += (s, e) => { searchComposing = false; FlushSearchRefresh(); };
            // A hidden window drops both composition state and any queued refresh, so nothing
            // rebuilds the list while the window is hidden.
            IsVisibleChanged += (s, e) => {
                if (!IsVisible) {
                    searchComposing = false;
                    CancelSearchRefresh();
                }
            };
            Closed += (s, e) => CancelSearchRefresh();
        }
        void Search_Changed(object sender, TextChangedEventArgs e) {
            // Typing hides the hover help. An emptied box applies at once, so clearing never
            // leaves stale results or a queued refresh behind.
            searchHelpRequested = false; UpdateStatusVisibility();
            if (SearchBox.Text.Length == 0) { searchRefreshNeeded = true; FlushSearchRefresh(); }
            else ScheduleSearchRefresh();
        }
        /// <summary>
        /// Clearing raises Search_Changed with empty text, which refreshes immediately; focus then
        /// goes back to the panel's input.
        /// </summary>
        void SearchClear_Click(object sender, RoutedEventArgs e) {
            SearchBox.Clear();
            FocusPanelInput();
        }
        /// <summary>
        /// Abort removes the operation from the dispatcher queue if it has not run yet; nulling the
        /// field lets callers and checks see that nothing is pending.
        /// </summary>
        void CancelSearchRefresh() {
            pendingSearchRefresh?.Abort();
            pendingSearchRefresh = null;
        }
        /// <summary>
        /// The need is recorded before the guards. If scheduling is refused while composing, locked
        /// or not ready, a later flush can still apply the text. Replacing the single queued
        /// operation means 100 edits in one dispatcher turn leave one refresh behind.
        /// </summary>
        void ScheduleSearchRefresh() {
            searchRefreshNeeded = true;
            CancelSearchRefresh();
            if (!ready || locked || exiting || searchComposing) return;
            pendingSearchRefresh = Dispatcher.BeginInvoke(
                DispatcherPriority.Background,new Action(FlushSearchRefresh));
        }
        /// <summary>
        /// Does nothing unless a refresh is marked and no composition is active. The queued copy is
        /// cancelled first so the same refresh cannot run twice. The run counter rises before
        /// Refresh, and searchOnlyRefresh is reset in finally even if Refresh throws.
        /// </summary>
        void FlushSearchRefresh() {
            if (!searchRefreshNeeded || searchComposing) return;
            CancelSearchRefresh();
            if (!ready || locked || exiting) return;
            searchOnlyRefresh = true;
            try { searchRefreshRuns++; Refresh(); }
            finally { searchOnlyRefresh = false; }
        }
        /// <summary>
        /// Seeds 1000 clips, with clip i created i seconds ago, then checks batching, binding
        /// reuse, immediate commit, IME handling and clearing. The check helper throws on the first
        /// failure, so the catch writes the lines so far plus that failure.
        /// </summary>
        async Task<bool> RunSearchBatchChecks() {
            List<string> checks = new List<string>();
            Action<bool, string> check = (ok, name) => {
                checks.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) throw new InvalidOperationException(name);
            };
            try {
                history.Items.Clear(); queue.Clear(); filter = "全部";
                SearchBox.Clear();
                for (int i = 0; i < 1000; i++)
                    history.Items.Add(new Clip {
                        Text = "搜索目标 item" + i + " 共同内容",Created = DateTime.UtcNow.AddSeconds(-i)
                    });
                Refresh();
                int runs = searchRefreshRuns;
                // These assignments run synchronously in one dispatcher turn, so the queued
                // Background refresh cannot run between them.
                for (int i = 0; i < 100; i++) SearchBox.Text = "item" + i;
                check(searchRefreshRuns == runs,"连续输入不会在每次TextChanged同步重建列表");
                // Awaiting ApplicationIdle, a lower priority than Background, lets the queued
                // refresh run before execution continues.
                await Dispatcher.InvokeAsync(() => {},DispatcherPriority.ApplicationIdle);
                // Asserts one added run and that every shown clip contains "item99"; among the
                // seeded texts those are item99 and item990 through item999, 11 in all.
                check(searchRefreshRuns == runs + 1 &&
                      HistoryList.Items.Cast<Clip>().All(x => x.Text.Contains("item99")),
                      "同一轮输入合并一次并应用最后的关键词 runs=" + runs + "->" +
                      searchRefreshRuns + ", count=" + HistoryList.Items.Count + ", query=" + SearchBox.Text);
                // Both queries match all 1000 seeded texts in the same order, so the second
                // refresh is expected to keep the same ItemsSource object.
                SearchBox.Text = "共同内容";
                FlushSearchRefresh();
                object sameItems=HistoryList.ItemsSource;
                SearchBox.Text = "搜索目标";
                FlushSearchRefresh();
                check(ReferenceEquals(sameItems,HistoryList.ItemsSource),"结果与顺序未变化时复用列表绑定");
                // Only one seeded text contains "item998". The explicit flush makes the result and
                // selection current before the next step acts on it.
                SearchBox.Text = "item998";
                FlushSearchRefresh();
                check(HistoryList.Items.Count == 1 && selected.Text.Contains("item998"),
                      "确认前可立即提交待处理搜索，避免操作旧结果");
                // Raising the start event with empty text puts the box into composition. The later
                // text change is therefore not queued, and the 150 ms wait shows the old result is
                // kept.
                var composition=new TextComposition(InputManager.Current, SearchBox, "");
                SearchBox.RaiseEvent(new TextCompositionEventArgs(
                    Keyboard.PrimaryDevice, composition) {
                    RoutedEvent = TextCompositionManager.PreviewTextInputStartEvent
                });
                SearchBox.Text = "item123";
                await Task.Delay(150);
                check(searchComposing && selected.Text.Contains("item998"),
                      "输入法组合期间保留已提交结果");
                // A direct Refresh, bypassing the flush path, is expected to leave the committed
                // result in place.
                Refresh();
                check(selected.Text.Contains("item998"),
                      "后台刷新不应用未提交的输入法文字");
                // Raising PreviewTextInput with the final text ends the composition and queues the
                // refresh that applies "item123".
                SearchBox.RaiseEvent(new TextCompositionEventArgs(
                    Keyboard.PrimaryDevice,
                    new TextComposition(InputManager.Current, SearchBox, "item123")) {
                    RoutedEvent = TextCompositionManager.PreviewTextInputEvent
                });
                await Task.Delay(150);
                check(!searchComposing && selected.Text.Contains("item123"),
                      "输入法提交后更新最终结果");
                // The emptied box flushes at once. This cancels the refresh queued for "pending"
                // and is expected to restore all 1000 items.
                SearchBox.Text = "pending";
                SearchBox.Clear();
                check(HistoryList.Items.Count == 1000 && pendingSearchRefresh == null,
                      "清空立即恢复结果并取消旧刷新");
                // The report name keeps previewPath's folder and stem and swaps the extension: for
                // example, a preview.png path becomes preview.checks.txt.
                File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks);
                return true;
            } catch (Exception ex) {
                File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),
                    checks.Concat(new[]{"FAIL " + ex}));
                return false;
            }
        }
        /// <summary>
        /// Exercises footer help against layout, window width, status messages and hiding. It
        /// snapshots the encoded history first to confirm at the end that showing help changed no
        /// record.
        /// </summary>
        async Task<bool> RunSearchFooterChecks() {
            List<string> checks = new List<string>();
            Action<bool,string> check = (ok,name) => {
                checks.Add((ok?"PASS ":"FAIL ")+name);
                if (!ok) throw new InvalidOperationException(name);
            };
            // Raises mouse enter or leave on SearchField to stand in for the pointer moving over
            // or off the search field.
            Action<bool> hover = enter => SearchField.RaiseEvent(new MouseEventArgs(
                Mouse.PrimaryDevice,0) { RoutedEvent=enter?Mouse.MouseEnterEvent
                    :Mouse.MouseLeaveEvent });
            try {
                // Resets theme, panels, queue, status text and the help block time so the first
                // hover starts from a known footer state.
                preferences.Theme=previewMode.Contains("light")?"浅色":"深色";
                ApplyTheme(); preferences.ShowTools=false; ApplyQuickPanel(); Topmost=false;
                paused=temporary=false; ignoreOnce.Clear(); queue.Clear(); ClearSubmittedPaste();
                SetStatus("记录中 · 本地加密保存",false); searchHelpBlockedUntil=DateTime.MinValue;
                Width=500; Height=780; UpdateLayout();
                var original=history.Items.Select(Codec.Encode).ToArray();
                hover(true); UpdateLayout();
                check(SearchBox.ToolTip==null && SearchField.ToolTip==null,
                    "搜索不再弹出遮挡列表的浮动提示");
                check(SearchFooterHelp.IsVisible && !StatusMessages.IsVisible && StatusBar.IsVisible,
                    "悬停显示底部帮助并收起普通快捷说明");
                check(StatusText.Text=="记录中 · 本地加密保存",
                    "帮助不覆盖现有状态内容");
                // Both points are mapped into RootLayout coordinates; the list's bottom edge may
                // pass the footer's top edge by at most 1 pixel.
                double listEnd=HistoryList.TranslatePoint(
                    new Point(0,HistoryList.ActualHeight),RootLayout).Y;
                double footerTop=StatusBar.TranslatePoint(new Point(0,0),RootLayout).Y;
                check(listEnd<=footerTop+1,"底部提示占独立布局行，不遮挡最后一条内容");
                // The delay lets the narrower width settle before the wrapped help is measured
                // against the status bar.
                Width=420; await Task.Delay(160); UpdateLayout();
                check(SearchFooterHelp.ActualHeight<=StatusBar.ActualHeight &&
                      SearchFooterHelp.ActualWidth>300,"窄窗口提示换行且完整容纳");
                CaptureUnifiedEditorWindow(this,
                    Path.ChangeExtension(previewPath,"help.png"));
                hover(false);
                check(!SearchFooterHelp.IsVisible && !StatusBar.IsVisible,
                    "鼠标移开自动收起底部帮助");
                hover(true); SearchBox.Text="测试";
                check(!SearchFooterHelp.IsVisible,"输入时立即收起帮助");
                SearchBox.Clear();
                check(!SearchFooterHelp.IsVisible,"清空搜索不会自行重新弹出帮助");
                // SetStatus with true must win over help. The second hover confirms the block set
                // by SetStatus is still in force.
                hover(true); SetStatus("已发送粘贴 · 请在目标应用确认结果",true); hover(true);
                check(!SearchFooterHelp.IsVisible && StatusText.IsVisible &&
                      StatusText.Text.StartsWith("已发送"),"粘贴结果优先于搜索帮助");
                SetStatus("已复制当前内容",true); hover(true);
                check(!SearchFooterHelp.IsVisible,"复制结果保护期内不显示搜索帮助");
                SetStatus("保存失败，请重试",false); hover(true);
                check(!SearchFooterHelp.IsVisible && StatusText.IsVisible,
                    "错误消息不会被帮助覆盖");
                // The block time is reset again so the following hover is accepted; the check
                // expects the window's Hide to clear the request.
                SetStatus("记录中 · 本地加密保存",false);
                searchHelpBlockedUntil=DateTime.MinValue;
                hover(true); Hide();
                check(!searchHelpRequested,"窗口隐藏时清除悬停帮助");
                Show(); UpdateLayout();
                check(!SearchFooterHelp.IsVisible,"重新打开不残留旧帮助");
                check(history.Items.Select((x,i)=>Codec.Encode(x).SequenceEqual(original[i])).All(x=>x),
                    "帮助显示与收起不改写历史记录");
                File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),checks);
                return true;
            } catch (Exception ex) {
                File.WriteAllLines(Path.ChangeExtension(previewPath,"checks.txt"),
                    checks.Concat(new[]{"FAIL "+ex}));
                return false;
            }
        }
        /// <summary>
        /// Sets each named settings brush to its dark or light hex value through SetThemeBrush.
        /// </summary>
        void ApplySettingsPalette(bool dark) {
            SetThemeBrush("SettingsWindow",dark?"#141414":"#FFFFFF");
            SetThemeBrush("SettingsLayer",dark?"#000000":"#F5F5F5");
            SetThemeBrush("SettingsCard",dark?"#141414":"#FFFFFF");
            SetThemeBrush("SettingsControl",dark?"#262626":"#F5F5F5");
            SetThemeBrush("SettingsControlHover",dark?"#303030":"#F0F0F0");
            SetThemeBrush("SettingsButtonFill",dark?"#262626":"#F0F0F0");
            SetThemeBrush("SettingsButtonHover",dark?"#303030":"#E5E5E5");
            SetThemeBrush("SettingsInputFill",dark?"#1F1F1F":"#EAEAEA");
            SetThemeBrush("SettingsInputFocus",dark?"#141414":"#FFFFFF");
            SetThemeBrush("SettingsText",dark?"#D9D9D9":"#262626");
            SetThemeBrush("SettingsSecondary",dark?"#A6A6A6":"#595959");
            SetThemeBrush("SettingsTertiary",dark?"#858585":"#8C8C8C");
            SetThemeBrush("SettingsDivider",dark?"#303030":"#F0F0F0");
            SetThemeBrush("SettingsNavSelected",dark?"#262626":"#F0F0F0");
            SetThemeBrush("SettingsNavHover",dark?"#1F1F1F":"#F5F5F5");
            SetThemeBrush("SettingsAccent",dark?"#1668DC":"#1677FF");
            SetThemeBrush("SettingsPrimaryFill",dark?"#1668DC":"#0958D9");
            SetThemeBrush("SettingsPrimaryInk","#FFFFFF");
            SetThemeBrush("SettingsAccentInk",dark?"#FFFFFF":"#FFFFFF");
            SetThemeBrush("SettingsAccentSoft",dark?"#111A2C":"#E6F4FF");
            SetThemeBrush("SettingsTrack",dark?"#303030":"#D9D9D9");
            SetThemeBrush("SettingsThumb",dark?"#D9D9D9":"#FFFFFF");
            SetThemeBrush("SettingsPopover",dark?"#1F1F1F":"#FFFFFF");
        }
        // The open settings window, or null; dialogs opened meanwhile are owned by it.
        SettingsCenter settingsCenter;
        // Raised by every appearance save (here and in the settings center), so a change that
        // awaited something can tell whether another one was saved in the meantime.
        int settingsRevision;
        // Entries the settings center hands to its action buttons.
        Action openBackupRestore => BackupSettings;
        /// <summary>
        /// Reuses the toolbar handler, passing null sender and arguments.
        /// </summary>
        Action openSidebarCustomizer => () => CustomizeSidebar_Click(null, null);
        /// <summary>
        /// Writes the live preferences. With the settings center open the write joins its save
        /// queue, so a failure there restores the last saved appearance and shows in its status.
        /// </summary>
        internal Task<bool> SaveSettingsAsync() {
            // With the center open, its save queue handles the write; this path does not increase
            // settingsRevision itself.
            if(settingsCenter!=null)return settingsCenter.SaveThemeNow();
            settingsRevision++;
            // In preview mode nothing is written, and success is reported.
            return preview?Task.FromResult(true):vault.SavePreferences(preferences);
        }
        /// <summary>
        /// Opens the settings center modally, or brings an existing one forward. It is refused
        /// during backup, while locked or while exiting.
        /// </summary>
        void OpenSettingsCenter() {
            if(backupBusy||locked||exiting)return;
            if(settingsCenter!=null){settingsCenter.Window.Activate();return;}
            // Kept so that after the dialog closes, a changed direct-number-paste setting returns
            // focus to the panel input.
            bool directNumberBefore=preferences.DirectNumberPaste;
            EnterPickerEditing();
            var center=new SettingsCenter(this);
            settingsCenter=center;
            // Clears the field when the window closes, so SaveSettingsAsync and the next open see
            // no center.
            center.Window.Closed+=(s,e)=>settingsCenter=null;
            center.ConfigurePreview();
            // ShowDialog blocks here until the center closes, so the focus step below runs after
            // every settings change is done.
            center.Window.ShowDialog();
            if(SessionPicker || directNumberBefore != preferences.DirectNumberPaste)
                if(IsVisible && !locked && !exiting) FocusPanelInput();
        }
        /// <summary>
        /// Loads preferences through a new Vault at root and writes their encoded bytes to report.
        /// It returns 0 on success and 1 on any exception, in the form of a process exit code.
        /// </summary>
        internal static int ReloadSettingsForCheck(string root,string report) {
            try { File.WriteAllBytes(report,Codec.Encode(new Vault(root).LoadPreferences()));return 0; }
            catch { return 1; }
        }
        /// <summary>
        /// Shows the center without a modal loop and runs either the responsiveness or the
        /// persistence check, chosen from previewMode. On failure it shuts the application down
        /// with exit code 1; the window is closed and the field cleared either way.
        /// </summary>
        async Task<bool> RunSettingsPersistenceChecks() {
            var center=new SettingsCenter(this); settingsCenter=center; center.Window.Show();
            try {
                bool ok=previewMode.Contains("settings-responsiveness")
                    ? await center.RunResponsivenessChecks()
                    : await center.CheckPersistence();
                if(!ok){quitting=true;Application.Current.Shutdown(1);}return ok;
            } finally { center.Window.Close(); settingsCenter=null; }
        }
        /// <summary>
        /// The normalized sidebar action list with "pause" removed.
        /// </summary>
        string[] CurrentSidebarActions(){
            return SidebarLayout.Normalize(preferences.SidebarActions)
                .Where(x=>x!="pause").ToArray();
        }
        /// <summary>
        /// The list keeps one context menu, filled from the selection as it opens; it stays shut
        /// while locked or exiting.
        /// </summary>
        void BuildItemMenu() {
            var menu=new ContextMenu();
            HistoryList.ContextMenu=menu;
            HistoryList.ContextMenuOpening+=(s,e)=>{ if(locked||exiting) e.Handled=true; else PopulateItemMenu(menu); };
        }
        /// <summary>
        /// Rebuilds the menu from the current selection. one means exactly one item, and single
        /// means that item has an image. textOnly means no selected item has an image or files, and
        /// canEdit also requires that no group write is pending.
        /// </summary>
        internal void PopulateItemMenu(ContextMenu menu) {
            menu.Items.Clear();
            int count=HistoryList.SelectedItems.Count;
            var one=count==1;
            var items=HistoryList.SelectedItems.Cast<Clip>().ToArray();
            bool single = one && selected.Png != null;
            bool textOnly=items.All(x=>x.Png==null&&x.Files==null);
            bool canEdit=CanOrganizeSelection()&&!groupWritePending;
            bool defaultPlain=one&&DefaultPlain(selected);
            // Adds a menu item with its handler and enabled state; a null key gives an empty
            // gesture text.
            Action<ItemCollection,string,RoutedEventHandler,bool,string> add = (menuItems, label, run, enabled, key) => {
                var item = new MenuItem { Header = label, IsEnabled = enabled, InputGestureText = key ?? "" };
                item.Click += run; menuItems.Add(item);
            };
            // Adds a separator only after a non-separator item, so the menu never starts with one
            // or shows two in a row.
            Action separator = () => {
                if (menu.Items.Count > 0&&!(menu.Items[menu.Items.Count - 1] is Separator))
                    menu.Items.Add(new Separator { Style = (Style)FindResource(typeof(Separator)) });
            };
            // An empty selection offers only a disabled hint and group management.
            if (count == 0) {
                menu.Items.Add(new MenuItem { Header = "请先选择条目", IsEnabled = false });
                var manageGroups=new MenuItem{Header="管理收藏分组…",IsEnabled=!locked&&!exiting};
                manageGroups.Click+=ManageSavedGroups;menu.Items.Add(manageGroups);
                return;
            }
            if(one){
                // The first entry names the default paste. For example, one file item pasted plain
                // by default reads as paste-path (default), with the gesture "Enter / Ctrl+Enter".
                add(menu.Items,defaultPlain?
                    (selected.Files!=null?"粘贴路径（默认）":"纯文本粘贴（默认）")
                    :(selected.Files!=null?"粘贴文件引用":"粘贴"),Paste_Click,true,
                    defaultPlain?"Enter / Ctrl+Enter":"Enter");
                add(menu.Items, DefaultPlain(selected,true)
                    ? "复制纯文本" : "复制", Copy_Click, true, "Ctrl+C");
            }
            // In the queue view, a single item gets move up and move down instead of add-to-queue;
            // each is enabled only if the move is possible.
            if (filter != "队列")
                add(menu.Items, "加入队列（" + count + " 项）", QueueAdd_Click, true, "Ctrl+Q");
            else if (one) {
                add(menu.Items, "上移", QueueUp_Click, CanMoveQueueSelection(-1), null);
                add(menu.Items, "下移", QueueDown_Click, CanMoveQueueSelection(1), null);
            }
            if (queue.Armed)
                add(menu.Items, "停止队列", QueueStop_Click, !sending, null);
            separator();
            if(one) add(menu.Items,DualPreviewActive?"关闭双栏":"打开双栏",DualPreview_Click,!locked&&!exiting,null);
            if (single) {
                add(menu.Items, "查看大图", LargePreview_Click, true, "Space");
                add(menu.Items, "识别图片文字（本地）", Ocr_Click, true, null);
                add(menu.Items, "悬浮参考图", ReferenceImage_Click, true, null);
                add(menu.Items, "另存图片…", SaveImage_Click, true, null);
            } else if (one) {
                // Offers the paste that is not the default. The original-format send passes true
                // as its last argument and reuses the last target window and process.
                if(!defaultPlain)add(menu.Items,selected.Files!=null?"粘贴路径":"纯文本粘贴",
                    Plain_Click,true,"Ctrl+Enter");
                if(defaultPlain && (selected.Files!=null || AutoCategories.Rich(selected))) add(menu.Items,
                    selected.Files!=null?"粘贴文件引用":"保留原格式粘贴",
                    async (s,e)=>await Send(selected,false,lastTarget,lastTargetPid,true),true,null);
                if(DefaultPlain(selected,true) && (selected.Files!=null || AutoCategories.Rich(selected)))add(menu.Items,
                    selected.Files!=null?"复制文件引用":"保留原格式复制",
                    (s,e)=>CopyOutput(selected,null,false),true,null);
                if (selected.CanOpenContent) {
                    var open = ContentOpen.Read(selected);
                    add(menu.Items, open.Web ? "用默认浏览器打开" : "打开文件或文件夹",
                        OpenContent_Click, true, "Ctrl+O");
                    if(!open.Web)add(menu.Items,"在文件夹中定位",LocateContent_Click,true,null);
                }
                if(selected.Files!=null||AutoCategories.Primary(selected)=="文件")
                    add(menu.Items,"复制路径",(s,e)=>CopyOutput(selected,
                        selected.Files==null?selected.Text:string.Join(Environment.NewLine,selected.Files)),true,null);
                if (textOnly) {
                    add(menu.Items, "编辑内容…", Edit_Click, EditButton.IsEnabled, null);
                    add(menu.Items,"固定为文字便签…",OpenTextNote,
                        !locked&&!exiting&&!groupWritePending,null);
                }
                if (textOnly&&!selected.CanOpenContent) {
                    add(menu.Items, "展开 / 收起", Preview_Click, true, "Space");
                    if (AutoCategories.Code(selected))
                        add(menu.Items, wrapCode ? "关闭代码折行" : "代码自动折行", CodeWrap_Click, true, null);
                }
                // A text that parses as a color gets a submenu with HEX, RGB and HSL values. Each
                // handler copies the value computed in its own loop pass.
                Color color;
                if (textOnly && SceneTools.TryColor(selected.Text, out color)) {
                    var copyColor = new MenuItem { Header = "复制色值" };
                    menu.Items.Add(copyColor);
                    foreach (var format in new[] { "HEX", "RGB", "HSL" }) {
                        var output = SceneTools.ColorValue(color, format);
                        add(copyColor.Items, format + " · " + output,
                            (s, e) => CopyOutput(selected, output), true, null);
                    }
                }
                // A template Fields cannot parse throws ArgumentException; the catch only leaves
                // out the template entry.
                if (preferences.AdvancedTools && textOnly) try {
                    if(TemplateTools.Fields(selected.Text).Length>0)
                        add(menu.Items,"填写模板并预览",(s,e)=>EditSelection(true),true,null);
                } catch(ArgumentException) { }
            }
            if (!one && items.All(x => x.Png == null))
                add(menu.Items, textOnly ? "合并文字…" : "合并路径与文字…", Edit_Click, EditButton.IsEnabled, null);
            // With exactly two items, two images get image compare and two texts get a text diff;
            // a mixed pair gets neither.
            if(preferences.AdvancedTools&&!one&&count==2){
                if(items.All(x=>x.Png!=null))add(menu.Items,"两图对照",CompareImages_Click,true,null);
                else if(textOnly)add(menu.Items,"比较两段文字差异",CompareText_Click,true,null);
            }
            separator();
            // For several items the label follows the whole set: it reads unfavorite only when
            // every selected item is already a favorite.
            if (one) {
                add(menu.Items, selected.Favorite ? "取消收藏" : "加入收藏", Favorite_Click, canEdit,null);
                add(menu.Items, selected.Pinned ? "取消条目置顶" : "置顶条目", Pin_Click, canEdit, null);
            } else
                add(menu.Items,(items.All(x=>x.Favorite)?"取消收藏":"加入收藏")+"（"
                    +count+" 项）",async(s,e)=>await ToggleSelectedFavorites(),canEdit,null);
            // The image tools submenu appears only for one image item with advanced tools turned
            // on.
            if (single&&preferences.AdvancedTools) {
                var imageTools=new MenuItem{Header="图片工具"};menu.Items.Add(imageTools);
                if (preferences.AdvancedTools)
                    add(imageTools.Items,"裁剪、遮盖与标注…",EditImage_Click,true,null);
                add(imageTools.Items,"识别二维码（离线）",QrImage_Click,true,null);
                add(imageTools.Items,"按尺寸导出 PNG…",ResizeImage_Click,true,null);
                add(imageTools.Items,"拖出到其他软件…",StartDrag_Click,true,null);
            }
            // Group and detail actions sit in this submenu, which is added for any non-empty
            // selection.
            var manage = new MenuItem { Header = "管理与详情" };
            menu.Items.Add(manage);
            if(one){
                if(filter!="队列"){
                    add(manage.Items,"备注…",Note_Click,canEdit,null);
                    add(manage.Items,"收藏名称与快捷键…",FavoriteIdentity_Click,canEdit,null);
                    if(DeveloperTools.IsText(selected)&&!selected.IsCodeSnippet)
                        add(manage.Items,"保存为代码片段…",SaveSelectionAsSnippet,canEdit,null);
                }
                add(manage.Items,"格式详情…",(s,e)=>ShowFormatDetails(),true,null);
                if(!single){
                    if(!textOnly)add(manage.Items,"编辑路径…",Edit_Click,EditButton.IsEnabled,null);
                    add(manage.Items,"拖出到其他软件…",StartDrag_Click,true,null);
                    if(!textOnly||selected.CanOpenContent)
                        add(manage.Items,"展开 / 收起",Preview_Click,true,"Space");
                }
            }
            add(manage.Items,"归入收藏分组…",FavoriteGroup_Click,canEdit,null);
            add(manage.Items,"管理收藏分组…",ManageSavedGroups,!locked&&!exiting,null);
            // The source is copied into a local now, so the filter uses the value shown when the
            // menu opened even if the selection changes.
            if(one&&!string.IsNullOrWhiteSpace(selected.Source)){
                var source=selected.Source;
                add(manage.Items,"只看此来源",(s,e)=>{
                    sourceFilter=source;Refresh();},true,null);
            }
            separator();
            // The label follows the queue view and the selection size. Deletion is disabled while
            // sending or when OperationOptions blocks it, and the danger color is a resource
            // reference, so it follows theme changes.
            var delete = new MenuItem {
                Header = filter == "队列" ? "从队列移除"
                    : one ? "删除此条" : "删除所选历史（" + count + " 项）",
                IsEnabled = !sending && !OperationOptions.DeletionBlocked(
                    preferences, items, filter == "队列")
            }; delete.SetResourceReference(Control.ForegroundProperty, "DangerText");
            delete.Click += Delete_Click; menu.Items.Add(delete);
        }
        /// <summary>
        /// Passes a copy of the selection to RemoveItems, so later changes to the selection do not
        /// affect the removal.
        /// </summary>
        void Delete_Click(object sender, RoutedEventArgs e) => RemoveItems(HistoryList.SelectedItems.Cast<Clip>().ToArray());
    }
}
