/*
 * Batch-edits tags on saved clips and checks that behaviour with a scripted self-test. ChangeTags
 * validates a request and builds an edited snapshot of every target record. It checks the per-item
 * and total size limits, then writes each changed record to the vault in turn, updating the
 * in-memory item only after its write succeeds. ShowTagManagement builds a modal dialog that turns
 * the user's choices into one ChangeTags call. RunTagManagementProbe seeds two records, drives
 * ChangeTags and the favorite editor's tag controls through their handlers, and writes a PASS/FAIL
 * report beside previewPath. ChangeTags holds groupWritePending for its whole run, and both its
 * own guard and the dialog's Apply handler read that flag to refuse overlapping writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns how many requested records end up with the wanted tags, counting records whose
        /// tags were already equal. A record whose write fails, or that leaves history during the
        /// run, is skipped and keeps its old tags. Invalid requests throw ArgumentException or
        /// InvalidOperationException before anything is written.
        /// </summary>
        internal async Task<int> ChangeTags(string[] ids, string operation, string oldTag, string newTag)
        {
            // Any pending save, send, lock or exit blocks the call, so two writers never touch the
            // same records at once; groupWritePending also stops a second ChangeTags from
            // starting.
            if (locked || exiting || sending || groupWritePending || snippetWriting || workflowSaving) throw new InvalidOperationException("正在保存或发送，请稍后重试。");
            var chosen = ids.Distinct().ToArray();
            var originals = history.Items.Where(x => chosen.Contains(x.Id)).ToArray();
            // Every distinct id must still be in history; an empty request, or one naming a record
            // deleted since selection, is rejected whole.
            if (chosen.Length == 0 || originals.Length != chosen.Length) throw new ArgumentException("所选内容已变化，请重新选择。");
            if (operation != "add" && operation != "remove" && operation != "rename") throw new ArgumentException("请选择标签操作。");
            // For "remove" the tag acted on is oldTag; for "add" and "rename" it is newTag. It is
            // normalized before the privacy test, so the test sees the form that would be stored.
            var value = operation == "remove" ? oldTag : newTag;
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("请输入标签名称。");
            value = TagCatalog.Normalize(new[] { value }).Single();
            if (Privacy.Sensitive(value, preferences)) throw new ArgumentException("标签符合隐私排除规则，未保存。");
            // All candidates are built and size-checked before any write, so one oversized record
            // aborts the batch instead of leaving it half applied.
            var candidates = originals.Select(item =>
            {
                var c = item.BackupSnapshot();
                var tags = item.Tags ?? new string[0];
                // Add appends value, remove drops every case-insensitive match of value, and
                // rename replaces each case-insensitive match of the raw oldTag with value; the
                // resulting list then passes through TagCatalog.Normalize again.
                c.Tags = TagCatalog.Normalize(operation == "add" ? tags.Concat(new[] { value }) :
                    operation == "remove" ? tags.Where(x => !string.Equals(x, value, StringComparison.OrdinalIgnoreCase)) : tags.Select(x => string.Equals(x, oldTag, StringComparison.OrdinalIgnoreCase) ? value : x));
                if (c.Bytes > History.MaxItemBytes) throw new ArgumentException("标签会超出单条容量，未保存。");
                return c;
            }).ToArray();
            // Projected total is current bytes plus the growth from the edits. With MaxMegabytes 2
            // the limit is 2,097,152 bytes; a history of 2,097,000 bytes whose candidates are 200
            // bytes larger than their originals gives 2,097,200, which is rejected.
            if (history.Items.Sum(x => x.Bytes) +
                candidates.Sum(x => x.Bytes) - originals.Sum(x => x.Bytes) >
                preferences.MaxMegabytes * 1048576L) throw new ArgumentException("标签会超出内容容量，未保存。");
            // The flag is set just before the try so the finally clears it even when a vault write
            // throws.
            var saved = 0; groupWritePending = true;
            try
            {
                for (var i = 0; i < originals.Length; i++)
                {
                    // Lock or exit stops the remaining records; those already written stay written
                    // and counted.
                    if (locked || exiting) break;
                    var original = originals[i]; var candidate = candidates[i];
                    // Records whose tags would not change skip the vault but still count as saved
                    // below.
                    if (!TagCatalog.Same(original.Tags, candidate.Tags))
                    {
                        // In preview mode nothing reaches the vault and only memory changes.
                        // Otherwise a failed save skips the record, as does a lock, an exit or
                        // removal of the original during the await.
                        if (!preview && !await vault.SaveResult(candidate) || locked || exiting || !history.Items.Contains(original)) continue;
                        // Memory changes only after the write succeeds, so the visible tags never
                        // run ahead of the vault; the row and the queue are then told about the
                        // new tags.
                        original.Tags = candidate.Tags; original.NotifyPresentation(); queue.SyncMetadata(original);
                    }
                    saved++;
                }
                // Refreshes run only when the window is still usable.
                if (!locked && !exiting) { Refresh(); RefreshSnippetManager(null); }
                return saved;
            }
            finally { groupWritePending = false; }
        }

        /// <summary>
        /// With batch true the dialog adds or removes one tag on the selected rows. With batch
        /// false it renames or removes a tag across every record that carries it.
        /// </summary>
        void ShowTagManagement(bool batch)
        {
            var ids = batch ? HistoryList.SelectedItems.Cast<Clip>().Select(x => x.Id).ToArray() : null;
            // A batch call with nothing selected, or a selection that cannot be organized, opens
            // no dialog.
            if (batch && (ids.Length == 0 || !CanOrganizeSelection())) return;
            var root = new DockPanel { Margin = new Thickness(20) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var content = new StackPanel(); root.Children.Add(content);
            content.Children.Add(ManagementLabel(batch ? "调整所选 " + ids.Length + " 条内容的标签" : "重命名为已有标签时会合并，内容与备注保留"));
            // Index 1 always means remove; index 0 means add in batch mode and rename in
            // management mode.
            var operation = new ComboBox { ItemsSource = batch ? new[] { "添加标签", "移除标签" } : new[] { "重命名 / 合并", "移除标签" }, SelectedIndex = 0, MinHeight = 32, Margin = new Thickness(0, 8, 0, 12) };
            NameControl(operation, "标签操作"); content.Children.Add(operation);
            // Only batch mode lets the user type a tag that is not already saved; management mode
            // must pick an existing one.
            var source = new ComboBox { ItemsSource = SavedTags(), IsEditable = batch, MinHeight = 32, Margin = new Thickness(0, 0, 0, 12) };
            NameControl(source, "标签名称"); content.Children.Add(source);
            var target = new TextBox { MinHeight = 32, Margin = new Thickness(0, 0, 0, 12), MaxLength = 32, ToolTip = "新的标签名称；与已有标签同名会合并" };
            NameControl(target, "新的标签名称"); content.Children.Add(target);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) }; content.Children.Add(status);
            // The new-name box is shown only for rename, the one case that needs a second name.
            Action update = () =>
            {
                target.Visibility = !batch && operation.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                status.Text = batch ? "只调整所选内容；备注和粘贴正文不变。" : "作用于使用该标签的全部记录；移除标签不会删除内容。";
            };
            operation.SelectionChanged += (s, e) => update(); update();
            var apply = EditorAction("应用", true); actions.Children.Add(apply);
            var close = EditorAction("关闭", false); actions.Children.Add(close);
            var dialog = ManagementDialog(batch ? "批量调整标签" : "管理标签", 460, 350, root, 420, 320);
            // The Apply handler is async and may resume after the window closes; this flag stops
            // it from writing to dead controls.
            bool closed = false; dialog.Closed += (s, e) => closed = true;
            close.Click += (s, e) => dialog.Close();
            apply.Click += async (s, e) =>
            {
                if (groupWritePending || locked || exiting) return;
                var old = (source.Text ?? "").Trim();
                // In management mode the targets are all records whose tags contain old, ignoring
                // case. An empty or unused name yields no ids, and ChangeTags then rejects the
                // request.
                var selectedIds = batch ? ids : history.Items.Where(x => (x.Tags ?? new string[0]).Contains(old, StringComparer.OrdinalIgnoreCase)).Select(x => x.Id).ToArray();
                // The dialog is disabled during the save to block repeat clicks. In batch mode old
                // also serves as the tag to add, because there is no second box.
                try { root.IsEnabled = false;                    var n = await ChangeTags(selectedIds, operation.SelectedIndex == 1 ? "remove" : batch ? "add" : "rename", old, batch ? old : target.Text);
                    if (closed || locked || exiting) return;
                    // A partial result such as 3 of 5 tells the user the other records kept their
                    // tags and can be retried.
                    status.Text = n == selectedIds.Length ? "已保存 " + n + " 项 · 正文与备注保持原样" : "已保存 " + n + " / " + selectedIds.Length + " 项；失败项保留原标签，可重试。";
                    // After a full rename or removal the saved tag set has changed, so the source
                    // list is reloaded.
                    if (!batch && n == selectedIds.Length) source.ItemsSource = SavedTags();
                }
                catch (Exception ex) { if (!closed) status.Text = ex is ArgumentException || ex is InvalidOperationException ? ex.Message : "保存未完成，原数据保留，请重试。"; }
                finally { if (!closed) root.IsEnabled = true; }
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns true after every check passes. The first failed check aborts the run, writes the
        /// report with the error, and shuts the application down with exit code 1.
        /// </summary>
        async Task<bool> RunTagManagementProbe()
        {
            var checks = new List<string>();
            // Each result is logged before a failure throws, so the report lists every pass up to
            // the failing check.
            Action<bool, string> check = (ok, name) => { checks.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); };
            // Preview is switched off through reflection so saves really reach the vault; the
            // finally puts the old value back.
            var previewField = typeof(MainWindow).GetField("preview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var wasPreview = preview; var report = Path.ChangeExtension(previewPath, "tags-checks.txt");
            try
            {
                // Resets history, queue, filters and search so that only the two synthetic records
                // below are visible.
                ClearFavoriteContentDrafts(); history.Items.Clear(); queue.Clear(); filter = "收藏"; favoriteGroupFilter = sourceFilter = timeFilter = tagFilter = null; SearchBox.Clear();
                var first = new Clip { Text = "第一条原始正文", Alias = "产品视觉反推", Note = "使用前替换产品名称", Favorite = true, FavoriteGroup = "提示词", Tags = new[] { "设计", "产品摄影", "中文", "电商" }, Source = "标签验收" };
                var second = new Clip { Text = "第二条原始正文", Alias = "代码整理", Note = "另一条备注", Favorite = true, Tags = new[] { "设计" }, Source = "标签验收" };
                history.Items.Add(first); history.Items.Add(second); previewField.SetValue(this, false);
                check(await vault.SaveResult(first) && await vault.SaveResult(second), "合成原记录加密写入成功"); Refresh(); HistoryList.SelectedItem = first;
                // The packed clipboard data must hold the body as null-terminated UTF-16 text and
                // no format named Tags or Note.
                var parts = ClipboardWriter.Pack(ClipboardCodec.Output(first, false, null));
                check(Encoding.Unicode.GetString(parts.Single(x => x.Name == DataFormats.UnicodeText).Bytes) == first.Text + "\0" && parts.All(x => x.Name != "Tags" && x.Name != "Note"), "粘贴载荷只包含正文，不包含备注或标签");
                check(first.OrganizerTitle == first.Alias && first.OrganizerSummary.Contains(first.Text) && first.RowTags.Length == 3 && first.TagOverflowLabel == "＋1" && first.HasOrganization, "收藏卡片区分名称正文并收纳标签");
                // Simulates a click on a row tag chip, which should filter the list to the one
                // record carrying that tag.
                RowTag_Click(new Button { DataContext = "产品摄影" }, new RoutedEventArgs(Button.ClickEvent));
                check(HistoryList.Items.Count == 1 && HistoryList.Items[0] == first && TagFilterChip.Visibility == Visibility.Visible, "点击标签精确筛选并显示条件");
                favoriteGroupFilter = "提示词"; ClearTagFilter_Click(null, null); check(tagFilter == null && favoriteGroupFilter == "提示词" && TagFilterChip.Visibility == Visibility.Collapsed, "清除标签保留分组条件");
                favoriteGroupFilter = null; Refresh();
                check(await ChangeTags(new[] { first.Id, second.Id }, "add", null, "通用") == 2 && first.Tags.Contains("通用") && second.Tags.Contains("通用"), "批量添加标签保存到两条记录");
                check(await ChangeTags(new[] { first.Id, second.Id }, "rename", "设计", "通用") == 2 && first.Tags.Count(x => x == "通用") == 1 && !second.Tags.Contains("设计"), "重命名到已有标签合并且不重复");
                check(await ChangeTags(new[] { first.Id }, "remove", "通用", null) == 1 && !first.Tags.Contains("通用") && second.Tags.Contains("通用"), "批量移除仅影响选中记录");
                check(first.Text == "第一条原始正文" && second.Text == "第二条原始正文" && first.Note == "使用前替换产品名称" && first.FavoriteGroup == "提示词", "标签管理保留正文备注与分组");
                // Reloading from the vault confirms that the tag edits were actually persisted,
                // not just changed in memory.
                var reloaded = vault.Load(preferences, out _);
                check(TagCatalog.Same(reloaded.Single(x => x.Id == first.Id).Tags, first.Tags) && TagCatalog.Same(reloaded.Single(x => x.Id == second.Id).Tags, second.Tags), "批量调整后加密重载一致");
                // The second record's file is replaced by a directory of the same name so its
                // write fails; the finally restores the original bytes.
                var root = (string)typeof(Vault).GetField("root", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(vault); var blocked = Path.Combine(root, second.Id + ".clip"); var originalFile = File.ReadAllBytes(blocked);
                File.Delete(blocked); Directory.CreateDirectory(blocked);
                try { var prior = second.Tags.ToArray(); check(await ChangeTags(new[] { first.Id, second.Id }, "add", null, "失败重试") == 1, "部分磁盘失败准确返回已保存数量"); check(first.Tags.Contains("失败重试") && TagCatalog.Same(second.Tags, prior), "失败项保留原标签，成功项已写入"); }
                finally { Directory.Delete(blocked); File.WriteAllBytes(blocked, originalFile); }
                // Repeating the same add after the restore must save both records without
                // duplicating the tag already on the first.
                check(await ChangeTags(new[] { first.Id, second.Id }, "add", null, "失败重试") == 2 && first.Tags.Count(x => x == "失败重试") == 1, "重试不产生重复标签");
                paused = false; Refresh(); HistoryList.SelectedItem = first; OpenFavoriteContentEditor(first); var surface = favoriteContentDrafts[first.Id];
                // A tag changed outside the open editor must not overwrite the editor's unsaved
                // draft tags.
                AddEditorTag(surface, "本地草稿", true); await ChangeTags(new[] { first.Id }, "add", null, "外部标签");
                check(surface.Tags.Contains("本地草稿") && !surface.Tags.Contains("外部标签") && surface.Dirty, "批量改标签时保留已有本地草稿");
                // Saving that stale draft must be refused, leaving the externally added tag in
                // place.
                check(!await SaveFavoriteContent(surface) && surface.Error && first.Tags.Contains("外部标签") && !first.Tags.Contains("本地草稿"), "标签并发修改拒绝覆盖并保留草稿");
                ClearFavoriteContentDrafts(); HistoryList.SelectedItem = first; OpenFavoriteContentEditor(first); surface = favoriteContentDrafts[first.Id];
                // Typing in the tag search must not dirty the draft; only the explicit create
                // button adds the tag.
                var originalTags = surface.Tags.ToArray(); ShowEditorTags(surface, null); surface.TagInput.Text = "仅搜索不创建"; check(!surface.Dirty && surface.TagCreate.Visibility == Visibility.Visible, "标签搜索不改草稿，明确提供创建入口");
                surface.TagCreate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                check(surface.Tags.Contains("仅搜索不创建") && surface.Dirty && surface.Status.Contains("有未保存修改") && !first.Tags.Contains("仅搜索不创建"), "点击创建只修改草稿并更新统一状态");
                RemoveEditorTag(surface, "仅搜索不创建"); surface.TagInput.Clear();
                var choice = surface.TagChoices.Children.OfType<CheckBox>().Single(x => Equals(x.Content, "通用")); choice.IsChecked = true; choice.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check(surface.Tags.Contains("通用") && surface.TagHost.IsVisible, "勾选已有标签后面板保持展开");
                choice = surface.TagChoices.Children.OfType<CheckBox>().Single(x => Equals(x.Content, "通用")); choice.IsChecked = false; choice.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check(!surface.Tags.Contains("通用") && TagCatalog.Same(originalTags, surface.Tags), "取消勾选只移除当前草稿标签");
                VisualElements(surface.TagChips).OfType<Button>().First(x => x.Content is TextBlock).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                check(TagCatalog.Same(originalTags, surface.Tags) && surface.TagHost.IsVisible, "点击标签主体打开选择而不删除");
                surface.Editor.Focus(); surface.TagHost.Visibility = Visibility.Collapsed; UpdateLayout();
                // The delete button's row is reached through two parent hops, Grid then Border,
                // and its width is recorded before hovering.
                var tagDelete = VisualElements(surface.TagChips).OfType<Button>().First(x => Equals(x.Content, "×")); var tagRow = (Border)((Grid)tagDelete.Parent).Parent;
                var textWidth = tagRow.ActualWidth;
                check(tagDelete.Opacity == 0 && !tagDelete.IsHitTestVisible && tagDelete.BorderThickness == new Thickness(0), "标签删除键默认隐藏并融入标签内部");
                // Hover is simulated by raising MouseEnter directly on the element, not through
                // real mouse input.
                tagRow.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseEnterEvent });
                UpdateLayout(); check(tagDelete.Opacity == 1 && tagDelete.IsHitTestVisible && Math.Abs(tagRow.ActualWidth - textWidth) < .1, "悬停显示删除且标签宽度不跳动");
                CaptureUnifiedEditorWindow(surface.DetachedWindow ?? this, Path.ChangeExtension(previewPath, "tag-hover.png"));
                tagRow.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseLeaveEvent });
                check(tagDelete.Opacity == 0 && !tagDelete.IsHitTestVisible, "离开标签隐藏删除入口");
                tagDelete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                check(surface.Tags.Length == originalTags.Length - 1 && first.Tags.Length == originalTags.Length, "点击标签内删除键仅修改草稿，原记录不变");
                // Restores the original tags and leaves unconfirmed search text in the collapsed
                // picker, to prove that saving ignores it.
                surface.Tags = originalTags; RefreshEditorTags(surface); FavoriteContentChanged(surface); ShowEditorTags(surface, null); surface.TagInput.Text = "搜索未确认"; surface.TagHost.Visibility = Visibility.Collapsed;
                check(!surface.Dirty && await SaveFavoriteContent(surface) && !first.Tags.Contains("搜索未确认"), "收起与保存都不会把搜索词添加为标签");
                ShowEditorTags(surface, null); UpdateLayout(); await Task.Delay(150); CaptureUnifiedEditorWindow(surface.DetachedWindow ?? this, Path.ChangeExtension(previewPath, "tag-picker.png")); ShowEditorNote(surface); UpdateLayout(); await Task.Delay(150); CaptureUnifiedEditorWindow(surface.DetachedWindow ?? this, Path.ChangeExtension(previewPath, "note.png"));
                check(surface.Note.IsVisible && !surface.FavoriteSlot.IsVisible, "备注入口单独展示使用说明");
                // Stress case with an 80-character title, 24 long tags and a note padded with
                // spaces, which must be saved exactly as typed.
                ShowEditorProperties(surface, false); surface.Title.Text = new string('长', 80); surface.Tags = Enumerable.Range(1, 24).Select(x => "产品摄影电商专题" + x).ToArray(); RefreshEditorTags(surface); surface.Note.Text = "  保留原备注空格  ";
                check(await SaveFavoriteContent(surface) && history.Items.Single(x => x.Id == first.Id).Note == "  保留原备注空格  ", "备注前后空白保存原样，不自动整理旧备注");
                var window = surface.DetachedWindow;
                if (window == null) { ShowFavoriteContentWindow(surface); window = surface.DetachedWindow; }
                // Shrinks the detached editor to 620×460 and lets layout settle before measuring
                // the remaining height of the body editor.
                window.Width = 620; window.Height = 460; surface.Editor.Focus(); UpdateLayout(); window.UpdateLayout(); await Task.Delay(150); window.UpdateLayout();
                CaptureUnifiedEditorWindow(window, Path.ChangeExtension(previewPath, "stress.png")); check(surface.Editor.ActualHeight >= 100, "最小窗口长标题与24标签仍保留正文空间：" + surface.Editor.ActualHeight); CaptureUnifiedEditorWindow(window, Path.ChangeExtension(previewPath, "stress.png"));
                ClearFavoriteContentDrafts(); first = history.Items.Single(x => x.Id == first.Id); HistoryList.SelectedItem = first; OpenFavoriteContentEditor(first); surface = favoriteContentDrafts[first.Id];
                EmbedFavoriteContent(surface); Width = 1120; Height = 800; UpdateLayout(); await Task.Delay(150); CaptureUnifiedEditorWindow(this, Path.ChangeExtension(previewPath, "workspace.png"));
                // Revealing the record being edited must clear a tag filter that would otherwise
                // hide it.
                surface.Editor.AppendText("\n保留中的草稿"); tagFilter = "不存在的标签"; Refresh(); RevealFavoriteContent(surface); check(HistoryList.Items.Contains(first) && tagFilter == null, "定位编辑来源时清除阻挡条目的标签筛选");
                ClearFavoriteContentDrafts();
                // The report's last line states the pass count and that the checks used raised WPF
                // events rather than native mouse input.
                File.WriteAllLines(report, checks.Concat(new[] { checks.Count + " PASS lines; isolated encrypted records and WPF handlers; not native mouse input." })); return true;
            }
            catch (Exception ex) { File.WriteAllLines(report, checks.Concat(new[] { "FAIL " + ex })); quitting = true; Close(); Application.Current.Shutdown(1); return false; }
            finally { previewField.SetValue(this, wasPreview); }
        }
    }
}
