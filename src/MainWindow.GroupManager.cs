/*
 * Manages a system-wide group of nine digit hotkeys that paste the matching numbered visible entry
 * into the window being typed in, along with the catalog of saved favorite groups, its manager
 * dialog, and pointer-follow selection on the history list. SyncGlobalNumberKeys and
 * StageGlobalNumberKeys decide which group is registered. Keys are held only while the panel is
 * visible, and a settings draft can reserve its group before it is saved. GlobalNumberHotkey waits
 * for the keys to be released, then checks the target, the list and the content again before Send.
 * Group edits go from the dialog's change delegate to ChangeSavedGroup, which writes the catalog,
 * then each affected item, then the catalog again. LoadGroupMetadata loads the catalog and order
 * lazily, and every group method reads them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Markdig;
using ZXing;
using ZXing.QrCode;
using ZXing.Common;
using WinForms = System.Windows.Forms;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        // Modifier group of the nine keys registered system-wide while the panel is shown
        // (globalNumberIds maps their hotkey ids to 1-9); null while none are held.
        string globalNumberGroup;
        // Registration needs a window handle and, in preview runs, an explicit go-ahead from the probe.
        bool globalNumberAllowed;
        // The group whose registration last failed; it is retried only on request or when the
        // panel opens again, not on every hint update.
        string globalNumberAttempt;
        // Raised whenever the registered keys change, so a paste still waiting for key release stands down.
        int globalNumberGeneration;
        // A global number paste is waiting for release; the window it started in, and whether the
        // foreground left it meanwhile.
        bool globalNumberBusy, globalNumberTargetChanged;
        IntPtr globalNumberTarget;
        /// <summary>
        /// Captured together with the handle, so a handle that now belongs to a different pid still
        /// counts as a change.
        /// </summary>
        uint globalNumberTargetPid;
        /// <summary>
        /// Nothing can be registered before SourceInitialized, because the handle is still zero and
        /// SyncGlobalNumberKeys releases instead.
        /// </summary>
        void InitializeGlobalNumberPaste()
        {
            // Preview runs leave globalNumberAllowed false here. The first sync passes retry
            // false, but globalNumberAttempt is still null at this point, so the group is tried
            // anyway.
            SourceInitialized += (s, e) => { globalNumberAllowed = !preview; SyncGlobalNumberKeys(false); };
            // Showing the panel tries the group afresh; hiding it frees the digits for other programs.
            IsVisibleChanged += (s, e) => SyncGlobalNumberKeys(IsVisible);
        }
        /// <summary>
        /// Reports one of three states: feature off, all nine keys held, or the last registration
        /// failure. When there is no failure, it shows the group that will be registered when the
        /// panel appears.
        /// </summary>
        internal string GlobalNumberRegistrationText
        {
            get
            {
                if (!GlobalNumberKeys.Enabled(preferences)) return "全局数字粘贴已关闭";
                // A count of nine is the only sign of a held group, because
                // ReserveGlobalNumberKeys installs all nine keys or none.
                if (globalNumberIds.Count == 9) return "已注册 " + globalNumberGroup + "+1–9 · 面板显示时在目标输入框内可用";
                return globalNumberWarning ?? "面板显示时注册 " + GlobalNumberKeys.Group(preferences) + "+1–9";
            }
        }
        /// <summary>
        /// Brings the registered keys in line with the settings and the panel: the whole group of
        /// nine while shown, nothing otherwise. retry attempts a group that failed before.
        /// </summary>
        internal void SyncGlobalNumberKeys(bool retry)
        {
            var group = GlobalNumberKeys.Group(preferences);
            // Any unmet condition, such as the panel being hidden or the handle not existing yet,
            // drops every held key instead of keeping a partial set.
            if (!GlobalNumberKeys.Enabled(preferences) || !globalNumberAllowed || !IsVisible || handle == IntPtr.Zero)
            {
                // The warning is cleared only when the feature is turned off. A hidden panel keeps
                // the last failure text so the settings line can still show it.
                if (!GlobalNumberKeys.Enabled(preferences)) globalNumberWarning = null;
                ReleaseGlobalNumberKeys(); return;
            }
            // Repeated visibility or hint updates cost nothing while the wanted group is already
            // fully held.
            if (globalNumberIds.Count == 9 && globalNumberGroup == group) return;
            // For example, after Ctrl+Alt fails once, later syncs without retry skip it until
            // retry is requested or the settings name a different group.
            if (!retry && globalNumberAttempt == group) return;
            // Releasing first frees the old ids and bumps the generation. If the new group then
            // fails, the window holds no keys at all.
            ReleaseGlobalNumberKeys();
            Dictionary<int, int> ids; string error;
            if (ReserveGlobalNumberKeys(group, out ids, out error)) { globalNumberIds = ids; globalNumberGroup = group; globalNumberAttempt = globalNumberWarning = null; }
            else { globalNumberAttempt = group; globalNumberWarning = error; }
        }
        /// <summary>
        /// Registers all nine keys of a group or none: a key another program holds rolls back the
        /// ones already taken and names itself in the error.
        /// </summary>
        bool ReserveGlobalNumberKeys(string group, out Dictionary<int, int> ids, out string error)
        {
            ids = new Dictionary<int, int>(); error = null;
            // Two id blocks alternate, so a staged group never reuses an id the current group holds.
            int first = globalNumberIds.ContainsKey(0x101) ? 0x111 : 0x101;
            // Ids run first..first+8 for digits 1-9. With first 0x101, digit 5 gets id 0x105, and
            // the map stores 0x105 → 5 for the hotkey handler.
            for (int number = 1; number <= 9; number++)
            {
                uint modifiers, key;
                ShortcutSpec.TryParse(group + "+" + number, out modifiers, out key);
                // MOD_NOREPEAT stops a held combination from sending repeated hotkey messages, so
                // one press starts at most one paste.
                if (Native.RegisterHotKey(handle, first + number - 1, modifiers | Native.MOD_NOREPEAT, key)) { ids[first + number - 1] = number; continue; }
                // Rollback covers only the keys this call took; the caller's current group is not
                // touched.
                foreach (var id in ids.Keys) Native.UnregisterHotKey(handle, id);
                ids.Clear(); error = group + "+" + number + " 已被其他软件占用，全局数字粘贴未启用该组；请换一组组合键。";
                return false;
            }
            return true;
        }
        internal void ReleaseGlobalNumberKeys()
        {
            // An empty set returns early without raising the generation, so a pending paste is not
            // cancelled by a release that had nothing to free.
            if (globalNumberIds.Count == 0) return;
            foreach (var id in globalNumberIds.Keys) Native.UnregisterHotKey(handle, id);
            // Raising the generation makes a paste that is waiting for key release fail its final
            // check instead of sending.
            globalNumberIds = new Dictionary<int, int>(); globalNumberGroup = null; globalNumberGeneration++;
        }
        /// <summary>
        /// Reserves the keys a settings draft asks for before it is saved, keeping the current group.
        /// commit swaps to the reserved group once the save succeeded; rollback frees it otherwise,
        /// and does nothing after a commit.
        /// </summary>
        internal bool StageGlobalNumberKeys(Preferences draft, out Action commit, out Action rollback, out string error)
        {
            // Both actions start as no-ops, so callers can invoke commit or rollback on every path
            // without checking which branch ran.
            commit = rollback = () => { }; error = null;
            var group = GlobalNumberKeys.Group(draft);
            // Nothing to reserve when the keys would not be held now; the next sync applies the saved choice.
            if (!GlobalNumberKeys.Enabled(draft) || !globalNumberAllowed || !IsVisible || handle == IntPtr.Zero)
            { commit = () => { globalNumberAttempt = null; SyncGlobalNumberKeys(true); }; return true; }
            // The draft keeps the group already held, so both actions stay no-ops.
            if (globalNumberIds.Count == 9 && globalNumberGroup == group) return true;
            Dictionary<int, int> staged;
            // On failure, error names the taken key, and the current group remains registered.
            if (!ReserveGlobalNumberKeys(group, out staged, out error)) return false;
            // Both closures share settled, so whichever runs first takes effect and the other does
            // nothing afterwards.
            bool settled = false;
            // Release unregisters only the ids in globalNumberIds. The staged keys sit in the
            // other id block and survive the release, then become the current group.
            commit = () => { if (settled) return; settled = true; ReleaseGlobalNumberKeys(); globalNumberIds = staged; globalNumberGroup = group; globalNumberAttempt = globalNumberWarning = null; };
            rollback = () => { if (settled) return; settled = true; foreach (var id in staged.Keys) Native.UnregisterHotKey(handle, id); };
            return true;
        }
        /// <summary>
        /// Any foreground change away from the window a global number paste started in, even one
        /// that comes back, cancels that paste.
        /// </summary>
        void ObserveGlobalNumberTarget(IntPtr window)
        {
            // This flags a change only while a paste is waiting. A window that keeps its handle
            // but reports a different pid is also treated as a change.
            if (globalNumberBusy && globalNumberTarget != IntPtr.Zero && (window != globalNumberTarget || Native.Pid(window) != globalNumberTargetPid))
                globalNumberTargetChanged = true;
        }
        /// <summary>
        /// These conditions are checked both when the key is pressed and again after release, so
        /// locking, a modal dialog or inline editing in between cancels the paste.
        /// </summary>
        bool GlobalNumberContext() { return ready && IsVisible && !locked && !exiting && !sending && ActiveModal == null && !ScenePicker.IsDropDownOpen && !InlineTextEditing; }
        /// <summary>
        /// Compares an item against its BackupSnapshot from press time, so an edit made while the
        /// keys were still held stops the send. File lists match when both are null, or when they
        /// have the same paths in the same order.
        /// </summary>
        static bool SameNumberOutput(Clip a, Clip b) { return a.Kind == b.Kind && a.Text == b.Text && a.Html == b.Html && a.Rtf == b.Rtf && a.Png == b.Png && (a.Files == null) == (b.Files == null) && (a.Files == null || a.Files.SequenceEqual(b.Files)); }
        /// <summary>
        /// The snapshot holds only when no viewport update is pending, the visible items still
        /// match the recorded viewport keys, this exact item is still the entry for the number, and
        /// its sources are still in history.
        /// </summary>
        bool GlobalNumberSnapshot(Clip item, int number) { return !viewportPending && VisibleQuickItems().SequenceEqual(viewportKeys) && ViewportTargets(number, false).Any(x => ReferenceEquals(x, item)) && item.HasSources(history.Items); }
        /// <summary>
        /// Handles one press of a registered digit: the press is either routed into the panel's own
        /// numeric paste, or resolves an external target and entry, waits for release, checks
        /// everything again, and sends.
        /// </summary>
        async void GlobalNumberHotkey(int id)
        {
            int number;
            // An id outside the current map, such as one from a block just swapped out, is
            // ignored. A second press while a paste is waiting is also ignored.
            if (!globalNumberIds.TryGetValue(id, out number) || globalNumberBusy || !GlobalNumberContext()) return;
            var foreground = Native.GetForegroundWindow();
            var fromPanel = foreground == handle;
            if (fromPanel && (!BrowsePasteFocus() || NumericPasteEditor(Keyboard.FocusedElement) && !SearchBox.IsKeyboardFocusWithin)) return;
            var combo = QuickLookup.Modifiers(globalNumberGroup);
            // When the global group matches the panel's own result or favorite modifiers, the
            // press goes through HandleNumericPasteCore as a synthesized PreviewKeyDown. Number 3
            // becomes Key.D3, because the D0–D9 keys are consecutive.
            if (fromPanel && (combo == QuickLookup.Modifiers(QuickLookup.Group(preferences.ResultModifiers, "Ctrl")) || combo == QuickLookup.Modifiers(QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift"))))
            {
                var e = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, Key.D0 + number) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                await HandleNumericPasteCore(e, combo, PickerBrowsing && SearchBox.IsKeyboardFocusWithin);
                return;
            }
            // From the panel, the paste goes to the last external window. Otherwise it goes to the
            // window that was in front when the key was pressed.
            var target = fromPanel ? lastTarget : foreground;
            var pid = fromPanel ? lastTargetPid : Native.Pid(target);
            // Comparing the pid again catches a handle that now belongs to another process.
            if (!ValidExternal(target) || Native.Pid(target) != pid) { SetStatus("先点击目标输入框，再按全局数字组合键。"); return; }
            // Only one entry per number is expected. If there is none, the user sees a status
            // message and nothing is sent.
            var item = ViewportTargets(number, false).SingleOrDefault();
            if (item == null || !GlobalNumberSnapshot(item, number)) { SetStatus("此编号没有完整可见条目，或列表正在变化，请按当前编号重试。"); return; }
            // The content is fixed here, so the send uses what was visible at press time, and
            // SameNumberOutput can detect later edits.
            var output = item.BackupSnapshot();
            var generation = globalNumberGeneration;
            globalNumberBusy = true;
            globalNumberTargetChanged = false;
            // The watched window is the foreground one, which is the panel itself when the press
            // started there, not the paste target.
            globalNumberTarget = foreground;
            globalNumberTargetPid = Native.Pid(foreground);
            try
            {
                var ticks = 0;
                // 0x30 + number is the virtual-key code of the digit, and the high bit 0x8000 of
                // GetAsyncKeyState means the key is down now. Sending while modifiers are held
                // would mix them into the paste.
                while (Native.ModifiersDown() || (Native.GetAsyncKeyState(0x30 + number) & 0x8000) != 0)
                {
                    // The loop waits for about 40 × 35 ms, roughly 1.4 seconds, and then gives up
                    // without sending.
                    if (++ticks > 40) { SetStatus("组合键尚未松开，本次未发送，请松开后重试。"); return; }
                    await Task.Delay(35);
                    // Breaking early hands the decision to the checks below, which reject the
                    // paste because the flag is set.
                    if (globalNumberTargetChanged) break;
                }
                // Every condition from press time is checked again: same foreground window and
                // pid, unchanged key registration, usable panel state, same visible list, and
                // unchanged content.
                if (globalNumberTargetChanged || Native.GetForegroundWindow() != foreground || Native.Pid(foreground) != globalNumberTargetPid ||
                    generation != globalNumberGeneration || !GlobalNumberContext() || !GlobalNumberSnapshot(item, number) || !SameNumberOutput(item, output))
                { SetStatus("目标、列表或内容已变化，本次未发送，请按当前编号重试。"); return; }
                // The remembered target is updated only for a paste that actually goes out.
                lastTarget = target; lastTargetPid = pid;
                await Send(output, DefaultPlain(item), target, pid, fromPanel, null, null);
            }
            catch (Exception ex) { Feedback(ClipboardFailure.Current(ex)); }
            finally { globalNumberBusy = false; globalNumberTarget = IntPtr.Zero; UpdateQuickHints(); }
        }
        // Saved group names and their display order; both stay null until the catalog has been read.
        string[] savedGroupCatalog, favoriteGroupOrder;
        /// <summary>
        /// Returns as soon as both arrays are loaded. After a read failure they can stay null, and
        /// SaveGroupCatalog then refuses to overwrite the file.
        /// </summary>
        void LoadGroupMetadata()
        {
            if (savedGroupCatalog != null && favoriteGroupOrder != null) return;
            // Names already in memory are kept. A file without an order gets an empty one, so
            // later loads stop retrying.
            try { var catalog = vault.LoadSavedGroupCatalog(); if (savedGroupCatalog == null) savedGroupCatalog = catalog.Names; favoriteGroupOrder = catalog.Order ?? new string[0]; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is System.Runtime.Serialization.SerializationException)
            { SetStatus("分组目录读取失败，原文件保留；现有内容仍可按分组查看。"); }
        }
        internal string[] SavedGroupNames()
        {
            LoadGroupMetadata();
            // Names from the catalog are combined with the groups of favorites and snippets in
            // history, including temporary ones; empty names are skipped. The result is then
            // ordered for display.
            return OrderedFavoriteGroups((savedGroupCatalog ?? new string[0]).Concat(history.Items.Where(x => x.Favorite || x.IsCodeSnippet).Select(x => x.FavoriteGroup)).Where(x => !string.IsNullOrEmpty(x)));
        }
        async Task SaveGroupCatalog(string[] names, string[] order = null)
        {
            LoadGroupMetadata();
            // When the catalog could not be read, nothing is written, so the unreadable file is
            // never replaced by a partial list.
            if (savedGroupCatalog == null || favoriteGroupOrder == null) throw new InvalidOperationException("分组目录无法读取，未覆盖原文件。请检查本机数据后重试。");
            // More than 1001 names are rejected before any disk access.
            if (names.Length > 1001) throw new ArgumentException("分组数量已达上限，请先整理现有分组。");
            order = order ?? favoriteGroupOrder;
            // The stored order keeps only names still in the list, plus the "" entry. In preview
            // runs nothing is written, but memory is still updated.
            if (!preview && !await vault.SaveSavedGroups(names, order.Where(x => x == "" || names.Contains(x)).ToArray())) throw new InvalidOperationException("分组目录保存失败，原目录与顺序保留，请检查磁盘后重试。");
            // Memory changes only after a successful write, so a failed save leaves the previous
            // catalog and order in effect.
            savedGroupCatalog = names; favoriteGroupOrder = order;
        }
        /// <summary>
        /// Writes the catalog with the current group order. Groups of saved items join the names, so
        /// their place in the order survives a restart; temporary items never reach the file.
        /// </summary>
        Task SaveGroupMetadataAsync()
        {
            LoadGroupMetadata();
            return SaveGroupCatalog((savedGroupCatalog ?? new string[0]).Concat(history.Items.Where(x => !x.Temporary && (x.Favorite || x.IsCodeSnippet)).Select(x => x.FavoriteGroup))
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray(), favoriteGroupOrder);
        }
        /// <summary>
        /// Handles three modes: create when oldName is null, remove when remove is true and the new
        /// group is "", and rename, which merges when the new name already exists. It returns a
        /// status line and throws on invalid input.
        /// </summary>
        internal async Task<string> ChangeSavedGroup(string oldName, string newName, bool remove = false)
        {
            // The pending flags keep two catalog or snippet writes from overlapping, because each
            // write reads and replaces the whole catalog.
            if (locked || exiting || groupWritePending || snippetWriting) throw new InvalidOperationException("正在保存，请稍后重试。");
            var known = SavedGroupNames();
            // The order is copied before the first save replaces it, so the final write can
            // rebuild it from the original positions.
            var previousOrder = (favoriteGroupOrder ?? new string[0]).ToArray();
            newName = remove ? "" : NormalizeFavoriteGroup(newName);
            if (!remove && (newName.Length == 0 || Privacy.Sensitive(newName, preferences))) throw new ArgumentException("请输入有效的分组名称，最多 32 个字符。");
            if (oldName != null && !known.Contains(oldName)) throw new ArgumentException("分组已变化，请重新选择。");
            if (!remove && oldName == null && known.Contains(newName)) throw new ArgumentException("该分组已存在，请使用其他名称。");
            // Renaming "A" to "A" returns here, before anything is written.
            if (oldName == newName) return "分组名称未改变。";
            var affected = oldName == null ? new Clip[0] : history.Items.Where(x => x.FavoriteGroup == oldName).ToArray();
            // The interim catalog keeps oldName and adds newName, so a rename interrupted halfway
            // leaves both groups listed. newName is left out when removing, or when oldName
            // appears neither in the catalog nor on any non-temporary affected item.
            var interim = (savedGroupCatalog ?? new string[0]).Concat(history.Items.Where(x => !x.Temporary).Select(x => x.FavoriteGroup))
                .Where(x => !string.IsNullOrEmpty(x)).Concat(remove || (oldName != null && !(savedGroupCatalog ?? new string[0]).Contains(oldName) && !affected.Any(x => !x.Temporary)) ? new string[0] : new[] { newName }).Distinct().ToArray();
            groupWritePending = true;
            try
            {
                // The catalog is written first, so items saved under newName never point at a
                // group missing from the catalog.
                await SaveGroupCatalog(interim);
                int succeeded = 0;
                foreach (var item in affected)
                {
                    // Locking or exiting stops the loop. The items not yet done keep oldName, and
                    // the result is reported as incomplete.
                    if (locked || exiting) break;
                    // A copy carrying the new group is saved first. The live item changes only
                    // after the vault accepts it.
                    var updated = HistoryBackup.Snapshot(item); updated.Temporary = item.Temporary; updated.FavoriteGroup = newName;
                    if (!(preview || await vault.SaveResult(updated))) continue;
                    // An item removed from history while the save was awaited is counted as not
                    // done.
                    if (!history.Items.Contains(item)) continue;
                    item.AssignSavedGroup(newName); queue.SyncMetadata(item); succeeded++;
                }
                // For a create, there are no affected items, so 0 == 0 counts as complete.
                bool complete = succeeded == affected.Length;
                // oldName is dropped from the names. In the order it is replaced in place by
                // newName, unless it is a removal or a merge. For example, [X, Old, Y] renamed to
                // New gives [X, New, Y], while merging Old into X gives [X, Y].
                if (complete && oldName != null) await SaveGroupCatalog(interim.Where(x => x != oldName).ToArray(),
                    previousOrder.Where(x => x != oldName || !(remove || known.Contains(newName))).Select(x => x == oldName ? newName : x).Distinct().ToArray());
                if (complete && oldName != null && preferences.CollapsedFavoriteGroups != null)
                {
                    var collapsed = new HashSet<string>(preferences.CollapsedFavoriteGroups);
                    // The new name inherits the collapsed state only if the old group was
                    // collapsed. After a removal, the state is simply dropped.
                    if (collapsed.Remove(oldName) && !remove) collapsed.Add(newName);
                    preferences.CollapsedFavoriteGroups = collapsed.OrderBy(x => x).ToList();
                }
                // An active filter on the changed group follows it: to the new name, or to ""
                // after a removal.
                if (complete && favoriteGroupFilter == oldName && oldName != null) favoriteGroupFilter = remove ? "" : newName;
                if (complete && snippetProjectFilter == oldName && oldName != null) snippetProjectFilter = remove ? "" : newName;
                if (!locked && !exiting) { Refresh(); RefreshSnippetManager(); }
                // A partial run reports done and total counts, e.g. 3 / 5, so the user can retry
                // the items that kept the old group.
                return complete ? (oldName == null ? "已新建分组“" + newName + "”。" : remove ? "已删除分组，" + succeeded + " 项内容保留在未分组。" : "已重命名分组，更新 " + succeeded + " 项内容。") : "已处理 " + succeeded + " / " + affected.Length + " 项；未保存项保留原分组，可重试。";
            }
            finally { groupWritePending = false; }
        }
        /// <summary>
        /// Asks before deleting a group. Keep is both the default and the cancel button, so Enter
        /// and Escape both keep the group. Only the delete button sets confirmed.
        /// </summary>
        bool ConfirmGroupRemoval(Window owner, string name, int count)
        {
            bool confirmed = false;
            var body = new StackPanel { Margin = new Thickness(20) };
            body.Children.Add(new TextBlock { Text = "删除分组“" + name + "”？", FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            body.Children.Add(ManagementLabel(count + " 项内容将移入未分组，收藏、置顶和固定快捷键保留。"));
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            body.Children.Add(actions);
            var keep = new Button { Content = "保留分组", IsCancel = true, IsDefault = true };
            var remove = new Button { Content = "删除分组" }; NameControl(remove, "确认删除分组");
            actions.Children.Add(keep); actions.Children.Add(remove);
            var prompt = ManagementDialog("删除收藏分组", 480, 260, body, 440, 260); prompt.Owner = owner;
            keep.Click += (_, __) => { prompt.Close(); };
            remove.Click += (_, __) => { confirmed = true; prompt.Close(); };
            prompt.ShowDialog();
            // If the window becomes locked or starts exiting while the dialog is open, the answer
            // counts as no.
            return confirmed && !locked && !exiting;
        }
        bool ConfirmGroupMerge(Window owner, string oldName, string newName)
        {
            // The default button is Cancel, so pressing Enter does not merge.
            return MessageBox.Show(owner,
                "分组“" + newName + "”已存在。将“" + oldName + "”中的内容合并到该分组？内容及快捷键均保留。",
                "合并收藏分组", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK;
        }
        // The open group manager window, so a second request brings it forward instead of opening another.
        Window groupManager;
        /// <summary>
        /// Builds the single group manager window: a list of groups, a name box with create, rename
        /// and delete buttons, and a status footer. Each action runs through ChangeSavedGroup.
        /// </summary>
        void ManageSavedGroups(object sender, RoutedEventArgs e)
        {
            if (locked || exiting) return;
            if (groupManager != null) { groupManager.Activate(); return; }
            var grid = new Grid { Margin = new Thickness(20, 16, 20, 16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            grid.Children.Add(header);
            header.Children.Add(new TextBlock { Text = "收藏分组", FontSize = 18, FontWeight = FontWeights.SemiBold });
            header.Children.Add(ManagementLabel("统一整理收藏与代码片段。删除分组时保留全部内容。"));
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 1); grid.Children.Add(body);
            // Items are FavoriteGroupOption values. The list shows Name with a count, while Value
            // carries the raw group name.
            var list = new ListBox { DisplayMemberPath = "Name", FontSize = 14, MinHeight = 100,
                BorderThickness = new Thickness(0), Padding = new Thickness(4) };
            NameControl(list, "收藏分组列表");
            body.Children.Add(list);
            list.SetResourceReference(Control.BackgroundProperty, "Tone35");
            list.SetResourceReference(Control.ForegroundProperty, "Tone3");
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
            itemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 3)));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            itemStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, new DynamicResourceExtension("KeyboardFocusRing")));
            var itemBorder = new FrameworkElementFactory(typeof(Border));
            itemBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // The template border takes its background and padding from the item, so the hover and
            // selected triggers that set Background appear on the rounded row.
            itemBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            itemBorder.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            itemBorder.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemBorder }));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ListHover")));
            itemStyle.Triggers.Add(hover);
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("HistorySelected")));
            itemStyle.Triggers.Add(selectedTrigger);
            list.ItemContainerStyle = itemStyle;
            var form = new StackPanel(); Grid.SetColumn(form, 2); body.Children.Add(form);
            form.Children.Add(ManagementLabel("分组名称"));
            var name = new TextBox { MaxLength = 32, MinHeight = 32, Margin = new Thickness(0, 0, 0, 10) };
            NameControl(name, "管理分组名称"); form.Children.Add(name);
            var details = ManagementLabel("选择已有分组，或输入名称后新建。"); form.Children.Add(details);
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; form.Children.Add(actions);
            var create = new Button { Content = "新建分组" };
            var rename = new Button { Content = "重命名" };
            var remove = new Button { Content = "删除分组" };
            foreach (var action in new[] { create, rename, remove })
            { NameControl(action, action.Content.ToString()); actions.Children.Add(action); }
            var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) }; Grid.SetRow(footer, 2); grid.Children.Add(footer);
            var close = new Button { Content = "关闭", IsCancel = true, }; DockPanel.SetDock(close, Dock.Right); footer.Children.Add(close);
            var status = ManagementLabel("分组名称在本机加密保存，空分组也会保留。");
            status.Margin = new Thickness(0, 0, 12, 0); footer.Children.Add(status);
            var window = ManagementDialog("管理收藏分组", 760, 460, grid, 660, 360);
            groupManager = window;
            // This flag is shared by change and Closing. It blocks a second action while one is
            // saving, and it blocks closing the window mid-write.
            bool writing = false;
            // Rebuilds the list from the current names and selects preferred if it still exists.
            // With nothing selected, rename and delete are disabled.
            Action<string> render = preferred =>
            {
                var names = SavedGroupNames();
                list.ItemsSource = names.Select(x => new FavoriteGroupOption { Value = x,
                    Name = x + "  ·  " + history.Items.Count(y => y.FavoriteGroup == x && (y.Favorite || y.IsCodeSnippet)) + " 项" }).ToArray();
                list.SelectedItem = list.Items.Cast<FavoriteGroupOption>().FirstOrDefault(x => x.Value == preferred);
                rename.IsEnabled = remove.IsEnabled = list.SelectedItem != null;
            };
            list.SelectionChanged += (_, __) =>
            {
                var option = list.SelectedItem as FavoriteGroupOption;
                rename.IsEnabled = remove.IsEnabled = option != null;
                // The details line counts every history item in the group, not only favorites and
                // snippets.
                if (option != null) { name.Text = option.Value; details.Text = history.Items.Count(x => x.FavoriteGroup == option.Value) + " 项内容 · 重命名后同步列表与队列"; }
            };
            // Shared by the three buttons, isNew for create and isRemove for delete. It validates
            // the selection, asks for confirmation where needed, runs the change, and redraws the
            // list.
            Func<bool, bool, Task> change = async (isNew, isRemove) =>
            {
                if (writing) return;
                // For a rename or delete, the old name is taken from the selection. The typed name
                // is trimmed before use.
                var old = isNew ? null : (list.SelectedItem as FavoriteGroupOption)?.Value; var target = name.Text.Trim();
                if (!isNew && old == null) return;
                if (isRemove && !ConfirmGroupRemoval(window, old, history.Items.Count(x => x.FavoriteGroup == old))) return;
                // Renaming onto an existing group merges into it, and the user must confirm that
                // first.
                if (!isNew && !isRemove && old != target && SavedGroupNames().Contains(target) && !ConfirmGroupMerge(window, old, target)) return;
                // Disabling the body keeps the selection and name from changing while the save is
                // awaited.
                writing = true; body.IsEnabled = false;
                status.Text = "正在保存分组…";
                try { status.Text = await ChangeSavedGroup(old, target, isRemove); render(isRemove ? null : target); }
                catch (Exception ex) { status.Text = ex is ArgumentException || ex is InvalidOperationException ? ex.Message : "分组保存失败，内容保留，请重试。"; render(old); }
                finally { writing = false; body.IsEnabled = true; }
            };
            create.Click += async (_, __) => await change(true, false);
            rename.Click += async (_, __) => await change(false, false);
            remove.Click += async (_, __) => await change(false, true);
            close.Click += (_, __) => window.Close();
            // Closing is refused while saving, except when the app is locking or exiting, so
            // shutdown is never blocked.
            window.Closing += (_, e) => { if (writing && !locked && !exiting) e.Cancel = true; };
            // Clearing the reference lets the next request open a new window.
            window.Closed += (_, __) => groupManager = null;
            render(null); window.Show();
        }
        // Screen position of the last pointer move over the list; only movement away from it follows.
        Point historyHoverScreenPosition;
        /// <summary>
        /// Moves the single selection to the row under a moving pointer, under the same idle
        /// conditions as category hover; keyboard focus stays where it is.
        /// </summary>
        bool TryFollowHistoryPointer(DependencyObject origin, Point screenPoint, ModifierKeys modifiers, bool buttonsDown)
        {
            // Movement is checked against the previous event before that event is overwritten. A
            // pointer standing still while rows scroll under it does not change the selection.
            bool moved = screenPoint != historyHoverScreenPosition;
            historyHoverScreenPosition = screenPoint;
            if (!moved || !CanHoverCategory(modifiers, buttonsDown)) return false;
            var row = origin == null ? null : ItemsControl.ContainerFromElement(HistoryList, origin) as ListBoxItem;
            // A recycled container is judged by its current DataContext, never by an older item.
            var clip = row?.DataContext as Clip;
            // Rows that are not descendants of the list, or whose item is no longer in it, are
            // ignored.
            if (clip == null || !HistoryList.IsAncestorOf(row) || !HistoryList.Items.Contains(clip)) return false;
            if (!ReferenceEquals(selected, clip)) HistoryList.SelectedItem = clip;
            return true;
        }
        /// <summary>
        /// Returns the border named "Row" from the item's template, or null when there is no item,
        /// no template or no such part.
        /// </summary>
        static Border FindBorder(ListBoxItem item) { return item?.Template?.FindName("Row", item) as Border; }
        void ResetHistoryHoverPosition()
        {
            // Uses the same screen-coordinate source as HistoryHover_Move, so the stored point
            // compares equal when the pointer has not moved.
            var point = Forms.Cursor.Position;
            historyHoverScreenPosition = new Point(point.X, point.Y);
        }
        /// <summary>
        /// Each reset marks the current cursor position as already seen, so after keyboard input,
        /// activation, showing the panel or closing a menu, the selection changes only once the
        /// pointer actually moves.
        /// </summary>
        void InitializeHistoryHoverSelection()
        {
            ResetHistoryHoverPosition();
            HistoryList.PreviewMouseMove += HistoryHover_Move;
            HistoryList.MouseLeave += (_, __) => ResetHistoryHoverPosition();
            HistoryList.ContextMenuClosing += (_, __) => ResetHistoryHoverPosition();
            IsVisibleChanged += (_, __) => ResetHistoryHoverPosition();
            Activated += (_, __) => ResetHistoryHoverPosition();
            PreviewKeyDown += (_, __) => ResetHistoryHoverPosition();
        }
        void HistoryHover_Move(object sender, MouseEventArgs e)
        {
            // A move already handled by another element does not change the selection.
            if (e.Handled) return;
            var cursor = Forms.Cursor.Position;
            // Any pressed mouse button is passed as buttonsDown, which CanHoverCategory takes into
            // account.
            TryFollowHistoryPointer(e.OriginalSource as DependencyObject, new Point(cursor.X, cursor.Y), Keyboard.Modifiers,
                e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed);
        }
    }
}
