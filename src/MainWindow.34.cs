#nullable disable
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace BelvoFen
{
    public partial class MainWindow
    {
        /// <summary>Keeps an editor window open while its draft is busy or unconfirmed; closes it once the user has decided.</summary>
        void GuardEditorDraft(Window window, EditorDraftGuard guard)
        {
            window.Closing += async (s, e) =>
            {
                // When the app is locked or shutting down, drafts do not hold the window open.
                if (locked || quitting || exiting || guard.AllowClose) return;
                // While a check or save is still running, closing is refused outright so no second
                // confirmation starts over the first.
                if (guard.Checking || guard.Busy())
                {
                    e.Cancel = true;
                    return;
                }
                if (!guard.Dirty()) return;
                // Cancel before awaiting: the handler returns at the first await, so cancelling
                // afterwards would come too late and the window would already close.
                e.Cancel = true;
                if (await ConfirmEditorDraft(guard))
                {
                    guard.AllowClose = true;
                    // The close is queued rather than called here, because this handler is still
                    // running for the cancelled close; the re-entered Closing passes through
                    // because AllowClose is now set.
                    window.Dispatcher.BeginInvoke(new Action(() => window.Close()));
                }
            };
            // Drops the guard from the tracked drafts so a closed window no longer counts.
            window.Closed += (s, e) => editorDrafts.Remove(guard);
        }

        /// <summary>Adds a styled entry to an editor menu that runs the given action when clicked.</summary>
        void AddEditorMenuItem(ContextMenu menu, string name, Action run)
        {
            var item = new MenuItem { Header = name, Style = (Style)FindResource(typeof(MenuItem)) };
            item.Click += (s, e) => run();
            menu.Items.Add(item);
        }

        /// <summary>Opens favourite content in its own window, or embeds it again when it is already detached.</summary>
        void ToggleFavoriteContentWindow(TextEditorSurface surface)
        {
            if (surface.DetachedWindow == null)
            {
                ShowFavoriteContentWindow(surface);
                return;
            }
            EmbedFavoriteContent(surface);
        }

        /// <summary>A checkable entry adds its action to the sidebar when checked and removes it when unchecked.</summary>
        void BindSidebarActionEntry(MenuItem entry, string key)
        {
            // A MenuItem toggles IsChecked before Click fires, so the checked state read here is
            // the new one. Checking an entry whose key is already listed appends a duplicate.
            entry.Click += async (s, e) =>
                await SaveSidebarActions(entry.IsChecked
                    ? CurrentSidebarActions().Concat(new[] { key })
                    : CurrentSidebarActions().Where(x => x != key));
        }

        /// <summary>Tightens margins and sizes when the editor window is short.</summary>
        void CompactEditorLayout(Window window, TextBlock subtitle, Grid root, StackPanel heading, TextBlock headingText, Button done, StackPanel footer)
        {
            // Windows shorter than 540 pixels get the compact layout. The subtitle is hidden in
            // both modes.
            bool compact = window.ActualHeight < 540;
            subtitle.Visibility = Visibility.Collapsed;
            root.Margin = compact ? new Thickness(12, 6, 12, 6) : new Thickness(20, 16, 20, 16);
            heading.Margin = new Thickness(0, 0, 0, compact ? 0 : 12);
            headingText.FontSize = compact ? 14 : 18;
            done.Height = compact ? 26 : 28;
            footer.Margin = new Thickness(0, compact ? 4 : 10, 0, 0);
        }

        /// <summary>Updates title, status, save button and character count of an editor window from its surface.</summary>
        void RefreshEditorChrome(TextEditorSurface surface, Window window, TextBlock headingText, TextBlock subtitle, TextBlock status, WrapPanel actions, Button save, Button done, TextBlock count)
        {
            window.Title = headingText.Text = TextEditorCaption(surface);
            subtitle.Text = TextEditorDescription(surface);
            status.Text = EditorStatusSummary(surface);
            status.ToolTip = EditorStatusText(surface);
            status.SetResourceReference(TextBlock.ForegroundProperty, surface.Error ? "DangerText" : "ListSecondary");
            actions.IsEnabled = !surface.Saving;
            save.Visibility = !surface.IsOutput && (surface.Dirty || surface.IsNewSnippet) ? Visibility.Visible : Visibility.Collapsed;
            save.Content = surface.IsNewSnippet ? "保存片段" : "保存修改";
            // The button can stay visible but disabled while saving or while SaveAsDirty is set.
            save.IsEnabled = (surface.IsNewSnippet || surface.Dirty) && !surface.SaveAsDirty && !surface.Saving;
            done.ToolTip = surface.Dirty ? "结束编辑 · 选择保存、保留草稿或放弃修改" : "完成编辑";
            count.Text = surface.Editor.Text.Length.ToString("N0") + " 字符";
        }

        /// <summary>Forgets the detached window of a surface once that window has closed.</summary>
        void ReleaseDetachedEditor(TextEditorSurface surface, Window window)
        {
            // A later detached window may have replaced this one, so only the window still
            // recorded on the surface clears the state.
            if (surface.DetachedWindow != window) return;
            surface.DetachedWindow = null;
            ForgetFavoriteContent(surface);
            UpdateSceneDetail();
        }

        /// <summary>Horizontal position of a filter button within the filter panel.</summary>
        double FilterButtonOffset(Button button)
        {
            return button.TranslatePoint(new Point(), FilterPanel).X;
        }

        /// <summary>True when the clip is the only viewport target for its slot and its quick hint ends with that slot number.</summary>
        bool QuickHintMatchesSlot(Clip clip, int index)
        {
            // SingleOrDefault throws when more than one target matches the slot; zero targets
            // yield null and a false result.
            if (ViewportTargets(index + 1, false).SingleOrDefault() == clip)
                return clip.QuickHint.EndsWith("+" + (index + 1));
            return false;
        }

        /// <summary>True for the filter button that belongs to the current scene.</summary>
        bool IsSceneFilterButton(Button button)
        {
            return button.Tag as string == AutoCategories.SceneFilter(scene);
        }
    }
}
