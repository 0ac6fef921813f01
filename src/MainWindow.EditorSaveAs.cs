#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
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

        /// <summary>The short status under an inline editor: any unsaved change reads the same, the detail stays in the tooltip.</summary>
        string EditorStatusSummary(TextEditorSurface surface)
        {
            if (surface.Saving) return "保存中…";
            return surface.Dirty && !surface.Error ? "有未保存修改" : surface.Status?.Split(new[] { " · " }, StringSplitOptions.None)[0];
        }

        /// <summary>The full status of an editor, with a reminder when unsaved changes are not already named in it.</summary>
        string EditorStatusText(TextEditorSurface surface)
        {
            string status = surface.Status ?? "";
            if (!surface.Dirty || status.Contains("未保存")) return status;
            return status + "\n" + (surface.IsOutput ? "修改尚未另存 · 原记录保留" : "修改尚未保存 · 原内容未变");
        }

        /// <summary>Character count of the draft body.</summary>
        string EditorCounter(TextEditorSurface surface)
        {
            return surface.Editor.Text.Length.ToString("N0") + " 字符";
        }

        /// <summary>The editor's "更多" menu: find, text tools and organising the item. Dialogs it opens belong to the owner's window.</summary>
        ContextMenu EditorSecondaryMenu(TextEditorSurface surface, FrameworkElement owner)
        {
            var menu = new ContextMenu { PlacementTarget = owner, Style = (Style)FindResource(typeof(ContextMenu)) };
            surface.Menu = menu;
            Window host = Window.GetWindow(owner) ?? this;
            AddEditorMenuItem(menu, "查找 · Ctrl+F", () => { surface.Editor.Focus(); surface.OpenEditorFind(); });
            AddEditorMenuItem(menu, "文字工具", () => ShowEditorTools(surface));
            AddEditorMenuItem(menu, "填写模板…", () => { EnsureEditorTools(surface); surface.FillOutputTemplate(); });
            AddEditorMenuItem(menu, "动作预设…", () => ShowActionPresets(host, surface.Editor));
            AddEditorMenuItem(menu, "备注", () => ShowEditorNote(surface));
            AddEditorMenuItem(menu, "标签", () => ShowEditorTags(surface, null));
            AddEditorMenuItem(menu, "条目属性", () => ShowEditorProperties(surface, true));
            AddEditorMenuItem(menu, surface.DetachedWindow == null ? "在独立窗口中编辑" : "返回双栏编辑", () => ToggleFavoriteContentWindow(surface));
            return menu;
        }

        /// <summary>The "更多输出" menu: every way the draft leaves the editor besides saving over its record.</summary>
        ContextMenu EditorSaveAsMenu(TextEditorSurface surface, Window window)
        {
            var menu = new ContextMenu { PlacementTarget = window, Style = (Style)FindResource(typeof(ContextMenu)) };
            surface.Menu = menu;
            AddEditorMenuItem(menu, "另存为收藏…", () => BeginEditorSaveAs(surface, false));
            AddEditorMenuItem(menu, "另存为代码片段…", () => BeginEditorSaveAs(surface, true));
            AddEditorMenuItem(menu, "加入队列", () => QueueOutputContent(surface));
            AddEditorMenuItem(menu, "固定为文字便签", async () => await PinFavoriteDraft(surface));
            AddEditorMenuItem(menu, "纯文本粘贴", async () => await EditorClipboardAction(surface, true));
            return menu;
        }

        /// <summary>Copies the current draft, or pastes it as plain text; the record is left as it is.</summary>
        async Task EditorClipboardAction(TextEditorSurface surface, bool paste)
        {
            if (paste) await PasteFavoriteContent(surface, true);
            else CopyOutputContent(surface);
        }

        /// <summary>Inline footer entry of the "更多输出" menu.</summary>
        private void FavoriteContentSaveAs_Click(object sender, RoutedEventArgs e)
        {
            TextEditorSurface surface = CurrentTextEditor;
            if (surface == null || !InlineTextEditing || surface.Saving) return;
            ContextMenu menu = EditorSaveAsMenu(surface, this);
            menu.PlacementTarget = FavoriteContentSaveAs;
            menu.IsOpen = true;
        }

        /// <summary>Shows or hides the text tools of the editor being typed in: a detached editor window first, then the preview editor.</summary>
        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            TextEditorSurface surface = EditorSurfaces.FirstOrDefault(x => x.IsKeyboardFocusWithin) ?? CurrentTextEditor;
            if (surface == null || surface.Disposed || surface.Saving || !surface.Editing) return;
            EnsureEditorTools(surface);
            SetEditorToolsVisible(surface, surface.ProcessingTools.Visibility != Visibility.Visible);
        }

        /// <summary>
        /// Runs an editor shortcut once its keys are released, so held modifiers do not mix into the
        /// paste target or the edit; the wait is capped at about 1.4 seconds like the global number paste.
        /// </summary>
        async Task RunAfterModifiersReleased(Func<Task> action)
        {
            for (int ticks = 0; ticks < 40 && Native.ModifiersDown(); ticks++) await Task.Delay(35);
            if (locked || exiting) return;
            await action();
        }

        /// <summary>Word deletion uses the text box's own editing commands, so it lands on the undo stack like typing.</summary>
        Task EditorBackspaceWord(TextEditorSurface surface)
        {
            EditingCommands.DeletePreviousWord.Execute(null, surface.Editor);
            return Task.CompletedTask;
        }

        Task EditorDeleteWord(TextEditorSurface surface)
        {
            EditingCommands.DeleteNextWord.Execute(null, surface.Editor);
            return Task.CompletedTask;
        }

        /// <summary>Closes the find bar of a surface, as its window closes or the draft ends.</summary>
        void CloseEditorSearch(TextEditorSurface surface)
        {
            if (surface?.Find != null) surface.Find.IsOpen = false;
        }

        /// <summary>
        /// Opens the save-as form inside the editor. A form already open keeps what was typed and only
        /// switches the kind; a new one starts from the draft's name and group and assigns no shortcut,
        /// since a shortcut belongs to one favorite.
        /// </summary>
        internal void BeginEditorSaveAs(TextEditorSurface surface, bool snippet)
        {
            if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return;
            if (surface.SaveAsPanel == null) BuildEditorSaveAs(surface);
            if (!surface.SaveAsDirty)
            {
                surface.SaveAsTitle.Text = surface.Title.Text;
                surface.SaveAsGroup.Text = surface.Group?.Text ?? "";
                surface.SaveAsSlot.SelectedIndex = 0;
                surface.SaveAsLanguage.SelectedItem = SnippetCatalog.Language(surface.SnippetLanguage?.SelectedItem as string);
                // Rows above the form give way to it while it is open and come back when it closes.
                surface.SaveAsHidden = surface.Header.Children.OfType<FrameworkElement>().Where(x => x != surface.Title && x != surface.SaveAsPanel && x.Visibility == Visibility.Visible).ToList();
                foreach (FrameworkElement hidden in surface.SaveAsHidden) hidden.Visibility = Visibility.Collapsed;
            }
            surface.SaveAsKind.SelectedIndex = snippet ? 1 : 0;
            surface.SaveAsPanel.Visibility = Visibility.Visible;
            surface.SaveAsDirty = true;
            ShowEditorProperties(surface, false);
            surface.Error = false;
            surface.Status = "填写名称后保存为新" + (snippet ? "代码片段" : "收藏") + " · 原记录保留";
            UpdateFavoriteContentTools();
            surface.SaveAsTitle.Focus();
            surface.SaveAsTitle.SelectAll();
        }

        /// <summary>Builds the save-as form as a row under the editor header.</summary>
        void BuildEditorSaveAs(TextEditorSurface surface)
        {
            var panel = new StackPanel { Margin = new Thickness(12, 0, 12, 8), Visibility = Visibility.Collapsed };
            panel.Children.Add(ManagementLabel("另存为副本 · 正文、备注和标签取当前草稿，原记录保留"));
            var row = new WrapPanel();
            panel.Children.Add(row);
            Func<FrameworkElement, string, FrameworkElement> add = (control, name) =>
            {
                NameControl(control, name);
                control.Margin = new Thickness(0, 0, 8, 4);
                control.MinHeight = 32;
                row.Children.Add(control);
                return control;
            };
            surface.SaveAsTitle = (TextBox)add(new TextBox { Width = 190, MaxLength = 80, ToolTip = "副本名称", Style = (Style)FindResource("SettingsInput") }, "另存名称");
            surface.SaveAsGroup = (TextBox)add(new TextBox { Width = 130, MaxLength = 32, ToolTip = "副本分组 · 留空归入未分组", Style = (Style)FindResource("SettingsInput") }, "另存分组");
            surface.SaveAsKind = (ComboBox)add(new ComboBox { Width = 110, ItemsSource = new[] { "收藏", "代码片段" }, Style = (Style)FindResource("SettingsSelect") }, "另存类型");
            surface.SaveAsLanguage = (ComboBox)add(new ComboBox { Width = 130, ItemsSource = SnippetCatalog.Languages, Style = (Style)FindResource("SettingsSelect"), ToolTip = "代码片段的语言标记" }, "另存代码语言");
            surface.SaveAsSlot = (ComboBox)add(EditorShortcutPicker(surface, "另存收藏快捷键"), "另存收藏快捷键");
            // The language only matters for a snippet copy.
            surface.SaveAsKind.SelectionChanged += delegate { surface.SaveAsLanguage.Visibility = surface.SaveAsKind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed; };
            Button save = EditorAction("保存副本", true), cancel = EditorAction("取消另存");
            save.Margin = cancel.Margin = new Thickness(0, 0, 8, 4);
            save.Click += async delegate { await SaveEditorCopy(surface); };
            cancel.Click += delegate { CloseEditorSaveAs(surface); FavoriteContentChanged(surface); };
            row.Children.Add(save);
            row.Children.Add(cancel);
            surface.SaveAsPanel = panel;
            surface.Header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(panel, surface.Header.RowDefinitions.Count - 1);
            surface.Header.Children.Add(panel);
        }

        void CloseEditorSaveAs(TextEditorSurface surface)
        {
            surface.SaveAsDirty = false;
            surface.SaveAsPanel.Visibility = Visibility.Collapsed;
            foreach (FrameworkElement hidden in surface.SaveAsHidden ?? new List<FrameworkElement>()) hidden.Visibility = Visibility.Visible;
            surface.SaveAsHidden = null;
            surface.SaveAsTitle.Clear();
            surface.SaveAsGroup.Clear();
        }

        /// <summary>
        /// Saves the current draft as a new favorite or snippet from the save-as form, with the draft's
        /// note and tags. The record stays as it is and a favorite draft stays unsaved; an output draft
        /// counts as saved, as with its own save.
        /// </summary>
        internal async Task<bool> SaveEditorCopy(TextEditorSurface surface)
        {
            if (surface == null || surface.Disposed || surface.Saving || !surface.SaveAsDirty || locked || exiting) return false;
            surface.Saving = true; surface.IsEnabled = false; surface.Error = false; surface.Status = "正在另存副本…";
            UpdateFavoriteContentTools();
            string text = surface.Editor.Text, note = surface.Note.Text;
            int slot = surface.FavoriteSlot.SelectedIndex;
            try
            {
                Clip[] sources = surface.Sources ?? history.Items.Where(x => x.Id == (surface.IsNewSnippet ? surface.SnippetSourceId : surface.Id)).ToArray();
                if (sources.Length == 0) throw new ArgumentException("请先保存新片段，再另存副本。草稿保留。");
                string language = surface.SaveAsKind.SelectedIndex == 1 ? surface.SaveAsLanguage.SelectedItem as string ?? "自动识别" : null;
                Clip saved = await SaveEditedText(sources, text, surface.SaveAsTitle.Text, surface.SaveAsGroup.Text, note, surface.SaveAsSlot.SelectedIndex, language, surface.Tags.ToArray());
                if (saved == null || surface.Disposed || locked || exiting) return false;
                surface.Loading = true;
                try
                {
                    surface.SavedOutput = saved;
                    CloseEditorSaveAs(surface);
                    if (surface.IsOutput)
                    {
                        surface.Title.Text = surface.BaselineTitle = saved.Alias;
                        if (surface.Group.Text != (saved.FavoriteGroup ?? "")) surface.Group.Text = saved.FavoriteGroup ?? "";
                        surface.BaselineGroup = saved.FavoriteGroup ?? "";
                        surface.BaselineText = saved.Text;
                        AcceptEditorMetadata(surface, saved, note, slot);
                    }
                }
                finally { surface.Loading = false; }
                surface.Status = saved.Temporary ? "已另存为临时" + (saved.IsCodeSnippet ? "代码片段" : "收藏") + " · 锁屏或退出后清除"
                    : "已另存为" + (saved.IsCodeSnippet ? "代码片段" : "收藏") + "“" + saved.Alias + "” · 原记录保留";
                return true;
            }
            catch (Exception ex)
            {
                if (!surface.Disposed)
                {
                    surface.Error = true;
                    surface.Status = ex is ArgumentException || ex is InvalidOperationException ? ex.Message : "另存失败，原记录与草稿保留，请检查磁盘后重试。";
                }
                return false;
            }
            finally
            {
                surface.Saving = false;
                if (!surface.Disposed) surface.IsEnabled = true;
                UpdateFavoriteContent();
            }
        }
    }
}
