/*
 * Holds small nested types for the main window. EditorDraftGuard decides whether a window may
 * close. TextEditorSurface is a Grid that reports Dirty by comparing its controls with the
 * Baseline values it holds, and has a case-insensitive find bar; the bar is built on the first
 * OpenEditorFind call and reused after that. FavoriteDropCue draws an outline or an insertion line
 * over an element. The other types are plain holders: group options, move results, queue rows,
 * note windows, and a theme color that raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using WinMedia = System.Windows.Media;

namespace BelvoFen
{
    public partial class MainWindow
    {
        private sealed partial class SettingsCenter
        {
        }

        /// <summary>
        /// Bundles the callbacks a window uses to ask about its draft. CanLeave invokes Busy and
        /// Dirty without null checks, so both must be set before it can reach them.
        /// </summary>
        internal sealed class EditorDraftGuard
        {
            internal Window Window;
            internal Func<bool> Dirty;
            internal Func<bool> Busy;
            internal Func<Task<bool>> Save;
            internal Action Reveal;
            internal Action Keep;
            internal Func<string> Describe;
            internal string Description;
            internal bool Checking;
            internal bool AllowClose;

            /// <summary>
            /// A window may close without asking once the close was approved, or when nothing is
            /// being checked, saved or left unsaved.
            /// </summary>
            internal bool CanLeave()
            {
                // && binds tighter than ||, so AllowClose alone lets the window go, and Busy and
                // Dirty run only while Checking is false. For example, AllowClose false with
                // Checking true returns false without calling either delegate.
                return AllowClose || !Checking && !Busy() && !Dirty();
            }
        }

        /// <summary>
        /// Keeps an editor's controls next to the Baseline values the surface was loaded with.
        /// Dirty reads these baselines, so they have to be refreshed after a load or save before
        /// the surface reads as clean again.
        /// </summary>
        internal sealed class TextEditorSurface : Grid
        {
            internal string Id;
            internal string BaselineText;
            internal string BaselineAlias;
            internal string BaselineTitle;
            internal string Status;
            internal TextBox Title;
            internal TextBox Editor;
            internal MarkdownEditorSurface Markdown;
            internal EditorDraftGuard Guard;
            internal Window DetachedWindow;
            internal Border DetachedHost;
            internal Action RefreshWindow;
            internal Clip[] Sources;
            internal Clip SavedOutput;
            internal string Original;
            internal string BaselineGroup;
            internal string[] SourceKeys;
            internal string[] SelectionKeys;
            internal TextBox Group;
            internal TextBox Note;
            internal ComboBox FavoriteSlot;
            internal string BaselineNote;
            internal int BaselineSlot;
            internal Grid Header;
            internal FrameworkElement HeaderGroup;
            internal Button PropertiesToggle;
            internal Button NoteToggle;
            internal WrapPanel MetadataBar;
            internal WrapPanel MetadataActions;
            internal WrapPanel TagChips;
            internal Border TagHost;
            internal StackPanel TagChoices;
            internal Button TagCreate;
            internal TextBox TagInput;
            internal string[] Tags;
            internal string[] BaselineTags;
            internal FrameworkElement MetadataNoteSection;
            internal FrameworkElement MetadataExtraSection;
            internal ComboBox SnippetLanguage;
            internal FrameworkElement SnippetFields;
            internal string BaselineLanguage;
            internal string SnippetSourceId;
            internal bool IsNewSnippet;
            internal StackPanel SaveAsPanel;
            internal List<FrameworkElement> SaveAsHidden;
            internal TextBox SaveAsTitle;
            internal TextBox SaveAsGroup;
            internal ComboBox SaveAsKind;
            internal ComboBox SaveAsLanguage;
            internal ComboBox SaveAsSlot;
            internal bool SaveAsDirty;
            internal FrameworkElement ProcessingTools;
            internal Action<string> SelectToolCategory;
            internal string ToolCategory;
            internal Button ProcessingToggle;
            internal Action<string> ApplyOutputOperation;
            internal Action FillOutputTemplate;
            internal bool Editing;
            internal bool Saving;
            internal bool Loading;
            internal bool Disposed;
            internal bool Error;
            internal bool Revealing;
            internal int VisibleTagCount = 2;

            /// <summary>
            /// Both kinds are decided by null checks rather than flags: a surface is a snippet
            /// exactly when SnippetLanguage exists, and an output exactly when Sources is set.
            /// </summary>
            internal bool IsSnippet
            {
                get { return SnippetLanguage != null; }
            }

            internal bool IsOutput
            {
                get { return Sources != null; }
            }

            internal bool Dirty
            {
                get
                {
                    // Any single difference makes the surface dirty. Note, FavoriteSlot and Group
                    // are compared only when present, while Title and Editor are read
                    // unconditionally and must exist. A new snippet that still carries a
                    // SnippetSourceId is dirty even when every field is unchanged.
                    return SaveAsDirty
                        || !TagCatalog.Same(Tags, BaselineTags)
                        || (Note != null && Note.Text != BaselineNote)
                        || (FavoriteSlot != null && FavoriteSlot.SelectedIndex != BaselineSlot)
                        || Title.Text != BaselineTitle
                        || Editor.Text != BaselineText
                        || (Group != null && Group.Text != BaselineGroup)
                        || (IsSnippet && SnippetLanguage.SelectedItem as string != BaselineLanguage)
                        || (IsNewSnippet && SnippetSourceId != null);
                }
            }

            /// <summary>
            /// Find stays null until OpenEditorFind first runs, so code that may run before that
            /// reaches it through null-conditional access.
            /// </summary>
            internal Popup Find;
            internal ContextMenu Menu;
            private TextBox findQuery;
            private TextBlock findCount;

            /// <summary>
            /// The find bar and the editor menus keep Escape for themselves while open.
            /// </summary>
            internal bool EditorMenusOpen()
            {
                // Comparing with true treats a missing popup or menu the same as a closed one.
                return Find?.IsOpen == true || Menu?.IsOpen == true;
            }

            /// <summary>
            /// PageUp and PageDown move through the body that is showing, even while focus sits in
            /// the title or a field; a focused multi-line box pages itself.
            /// </summary>
            internal void HandlePagerKey(KeyEventArgs args)
            {
                // A focused RichTextBox, or a focused TextBox that accepts returns, keeps the key
                // unhandled so it pages itself. Single-line boxes such as the title fall through
                // and page the body.
                if (Keyboard.FocusedElement is RichTextBox || (Keyboard.FocusedElement as TextBox)?.AcceptsReturn == true) return;
                // In mode "预览" the Preview pane is paged; in every other mode the source Editor
                // is.
                TextBoxBase body = Markdown.Mode == "预览" ? (TextBoxBase)Markdown.Preview : Editor;
                // Every key other than PageDown pages up, so only the two pager keys should be
                // passed here.
                if (args.Key == Key.PageDown) body.PageDown(); else body.PageUp();
                // Marking the event handled keeps the focused field from also acting on the key.
                args.Handled = true;
            }

            /// <summary>
            /// A popup does not follow its target when the window resizes, so an open find bar is
            /// placed again.
            /// </summary>
            internal void NotifyLayoutChanged()
            {
                // Nudging HorizontalOffset by one and back leaves the offset unchanged but makes
                // the popup run its placement callback again against the new target size.
                if (Find?.IsOpen != true) return;
                Find.HorizontalOffset += 1;
                Find.HorizontalOffset -= 1;
            }

            /// <summary>
            /// Opens the find bar over the top right of the body, seeded with a one-line selection.
            /// Enter finds the next match, Shift+Enter the previous one, Escape returns to the text.
            /// </summary>
            internal void OpenEditorFind()
            {
                // The bar is built only once; later calls just reopen it.
                if (Find == null)
                {
                    findQuery = new TextBox { Width = 180, Height = 30, MinHeight = 30, MaxLength = 200, Margin = new Thickness(0, 0, 6, 0) };
                    findQuery.SetResourceReference(StyleProperty, "SettingsInput");
                    NameControl(findQuery, "查找正文");
                    findCount = new TextBlock { MinWidth = 52, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                    findCount.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
                    var bar = new StackPanel { Orientation = Orientation.Horizontal };
                    bar.Children.Add(findQuery);
                    bar.Children.Add(findCount);
                    // Each tuple gives a button's glyph, its name and the step passed to
                    // FindMatch. Step 0 marks the close button rather than a search.
                    foreach (var (label, name, step) in new[] { ("↑", "上一个匹配", -1), ("↓", "下一个匹配", 1), ("×", "关闭查找", 0) })
                    {
                        var button = new Button { Content = label, Width = 30, Height = 30, ToolTip = name };
                        button.SetResourceReference(StyleProperty, "EditorActionButton");
                        NameControl(button, name);
                        // Deconstructed foreach variables are fresh in each iteration, so every
                        // handler sees its own step.
                        button.Click += delegate { if (step == 0) CloseFind(); else FindMatch(step); };
                        bar.Children.Add(button);
                    }
                    var frame = new Border { Child = bar, Padding = new Thickness(8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
                    frame.SetResourceReference(Border.BackgroundProperty, "Tone35");
                    frame.SetResourceReference(Border.BorderBrushProperty, "ListDivider");
                    // The callback places the bar 12 pixels in from the target's right edge and 8
                    // down, clamped at 0. For example, a 600-wide body and a 300-wide bar give x =
                    // 288.
                    Find = new Popup
                    {
                        Child = frame, StaysOpen = true, AllowsTransparency = true, PlacementTarget = Markdown.BodyFrame, Placement = PlacementMode.Custom,
                        CustomPopupPlacementCallback = (popup, target, offset) => new[] { new CustomPopupPlacement(new Point(Math.Max(0, target.Width - popup.Width - 12), 8), PopupPrimaryAxis.None) }
                    };
                    // As a child of the surface the bar takes the window's styles and no space.
                    Children.Add(Find);
                    // Typing searches again with step 0. The selection starts at the current
                    // match, so that match stays selected while it still fits the longer query.
                    findQuery.TextChanged += delegate { FindMatch(0); };
                    // Shift+Enter needs Shift to be the only modifier held. Any other combination
                    // with Enter searches forward.
                    findQuery.PreviewKeyDown += (sender, e) =>
                    {
                        if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
                        else if (e.Key == Key.Return) { FindMatch(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); e.Handled = true; }
                    };
                    // A surface that is hidden, closed or moved must not leave the bar floating.
                    IsVisibleChanged += delegate { if (!IsVisible) Find.IsOpen = false; };
                    // Keeps the found text highlighted while focus stays in the find box.
                    Editor.IsInactiveSelectionHighlightEnabled = true;
                }
                // Matches are selected in Editor, so the source view has to be showing for the
                // selection to be seen.
                if (Markdown.Mode == "预览") Markdown.SelectMode("源码");
                // A selection that spans lines cannot sit in the single-line box, so only a
                // one-line selection seeds the query. Otherwise the previous query is kept.
                if (Editor.SelectionLength > 0 && Editor.SelectedText.IndexOfAny(new[] { '\r', '\n' }) < 0) findQuery.Text = Editor.SelectedText;
                Find.IsOpen = true;
                findQuery.Focus();
                // Selecting all lets typing replace the old query at once.
                findQuery.SelectAll();
            }

            private void CloseFind()
            {
                // Focus goes back to the editor so editing continues at the last match.
                Find.IsOpen = false;
                Editor.Focus();
            }

            /// <summary>
            /// Selects the match at or after the caret (0), after it (1) or before it (-1), wrapping
            /// around the ends; matching ignores case.
            /// </summary>
            private void FindMatch(int step)
            {
                string query = findQuery.Text, text = Editor.Text;
                var hits = new List<int>();
                // Each search resumes after the previous hit, so matches never overlap. For
                // example, "aa" in "aaaa" gives 0 and 2, not 1. An empty query starts at -1 and
                // collects nothing.
                for (int i = query.Length == 0 ? -1 : text.IndexOf(query, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(query, i + query.Length, StringComparison.OrdinalIgnoreCase))
                    hits.Add(i);
                // An empty query clears the counter instead of reporting no results.
                if (hits.Count == 0) { findCount.Text = query.Length == 0 ? "" : "无结果"; return; }
                int caret = Editor.SelectionStart;
                // With the caret at 5 and hits at 2, 8 and 14, step 0 or 1 picks 8 and step -1
                // picks 2. With the caret at 8, step 0 keeps 8 and step 1 moves on to 14.
                int found = step < 0 ? hits.FindLastIndex(x => x < caret) : hits.FindIndex(x => step == 0 ? x >= caret : x > caret);
                // Wraps around: with no hit past the caret the search returns to the first hit,
                // and with none before it, to the last.
                if (found < 0) found = step < 0 ? hits.Count - 1 : 0;
                Editor.Select(hits[found], query.Length);
                int line = Editor.GetLineIndexFromCharacterIndex(hits[found]);
                if (line >= 0) Editor.ScrollToLine(line);
                // The shown position is one-based, so the first of three hits reads "1 / 3".
                findCount.Text = (found + 1) + " / " + hits.Count;
            }
        }

        /// <summary>
        /// Draws either a rounded outline or a horizontal line over an element. It turns off hit
        /// testing so mouse and drag input still reach the element underneath.
        /// </summary>
        private sealed class FavoriteDropCue : Adorner
        {
            private readonly bool header;
            private readonly bool after;
            private readonly WinMedia.Brush brush;

            internal FavoriteDropCue(UIElement element, bool isHeader, bool insertAfter, WinMedia.Brush color) : base(element)
            {
                header = isHeader;
                after = insertAfter;
                brush = color;
                IsHitTestVisible = false;
            }

            protected override void OnRender(WinMedia.DrawingContext drawing)
            {
                Size size = AdornedElement.RenderSize;
                WinMedia.Pen pen = new WinMedia.Pen(brush, 2);
                if (header)
                {
                    // The 2-pixel inset keeps the 2-pixel pen inside the element. Math.Max stops
                    // an element narrower or shorter than 4 pixels from producing a negative size.
                    drawing.DrawRoundedRectangle(null, pen, new Rect(2, 2, Math.Max(0, size.Width - 4), Math.Max(0, size.Height - 4)), 5, 5);
                    return;
                }
                // The line sits 2 pixels inside the top edge, or inside the bottom edge when after
                // is set, and 8 pixels in from each side. The clamp keeps the end from crossing
                // the start on narrow elements.
                double y = after ? size.Height - 2 : 2;
                drawing.DrawLine(pen, new Point(8, y), new Point(Math.Max(8, size.Width - 8), y));
            }
        }

        internal sealed class FavoriteGroupOption
        {
            public string Name { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// Returning Name lets lists and combo boxes show the name while Value stays separate.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        internal sealed class FavoriteMoveResult
        {
            internal int Saved;
            internal int Total;
            /// <summary>
            /// Starts true, so the order counts as saved unless something sets it false.
            /// </summary>
            internal bool OrderSaved = true;

            internal bool Complete
            {
                // Needs every item saved and the order saved. For example, 5 of 5 with the order
                // unsaved is not complete.
                get { return Saved == Total && OrderSaved; }
            }

            internal string Message
            {
                get
                {
                    // An unsaved order takes precedence over the counts. After that, Saved at or
                    // above Total gives the success text, and a shortfall such as 3 of 5 gives the
                    // partial text.
                    if (!OrderSaved)
                    {
                        return "分组已保存 " + Saved + " / " + Total + " 项；排序未保存，保留原顺序，请重试。";
                    }
                    if (Saved >= Total)
                    {
                        return "已保存收藏分组和顺序 · " + Saved + " 项";
                    }
                    return "已保存 " + Saved + " / " + Total + " 项；未保存项保留原分组，可重试。";
                }
            }
        }

        /// <summary>
        /// Uses public properties, unlike the internal fields elsewhere in this file, because WPF
        /// data binding reads public properties.
        /// </summary>
        internal sealed class QueueEntryView
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string Label { get; set; }
            public bool Editable { get; set; }
            public bool CanMoveUp { get; set; }
            public bool CanMoveDown { get; set; }
        }

        /// <summary>
        /// Pairs a note window's controls with the Last values and flags kept for that note. It
        /// carries no behavior of its own.
        /// </summary>
        internal sealed class TextNoteSurface
        {
            internal Window Window;
            internal string Id;
            internal string LastText;
            internal string LastAlias;
            internal string LastGroup;
            internal bool LastTemporary;
            internal bool Removed;
            internal TextBox Plain;
            internal MarkdownPreviewPane Preview;
            internal TextBlock Title;
            internal TextBlock Status;
            internal TextBlock Count;
            internal Button Pin;
            internal RadioButton Markdown;
        }

        private sealed class ThemeColor : INotifyPropertyChanged
        {
            private WinMedia.Color color;

            public WinMedia.Color Value
            {
                get { return color; }
                set
                {
                    // Assigning an equal color returns early, so bindings are not notified when
                    // nothing changed.
                    if (color == value) return;
                    color = value;
                    // The name passed must match the Value property exactly, or bindings will not
                    // refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
