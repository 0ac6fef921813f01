/*
 * Per-window state objects act as event-handler targets, giving each handler the window's controls
 * and the owning MainWindow. SnippetLibrarySession handles closing the manager, clearing the query
 * and deleting the selected snippet. SnippetFilterScope supplies clip predicates and group options
 * over a clip array, and scrolls the snippet list to a remembered selection. TextNoteScope drives
 * one text-note window, matched to history clips through surface.Id: caption buttons, plain or
 * Markdown display, copy, edit, pin and a close check that waits on editor drafts owned by the
 * note window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        private sealed partial class SnippetLibrarySession
        {
            internal void OnManagerClosed(object s, EventArgs a) { owner.snippetManager = null; owner.renderSnippetManager = null; }
            internal void ClearQuery(object s, RoutedEventArgs a) { query.Clear(); render(null); query.Focus(); }

            /// <summary>
            /// While the delete is awaited, the command row is disabled so it cannot be started
            /// twice. The finally block turns the row back on even if the delete throws. A false
            /// result keeps the snippet and shows a status message.
            /// </summary>
            internal async void DeleteSelectedSnippet(object s,RoutedEventArgs a)
            {
                var c=snippets.SelectedItem as Clip;
                if(c==null||!owner.ConfirmSnippetRemoval(window,c))return;
                commandRow.IsEnabled=false;
                try { if(!await owner.DeleteCodeSnippet(c))status.Text="删除失败，片段保留，请检查磁盘后重试。"; }
                finally { commandRow.IsEnabled=true; }
            }
        }

        private sealed class SnippetFilterScope
        {
            public string preferred,id;
            public Clip[] all;
            public object selectedSnippet;
            public SnippetLibrarySession snippetScope;
            internal bool IsPreferred(Clip x) => x.Id == preferred;
            /// <summary>
            /// The label is the group name, or the ungrouped text for an empty value, followed by a
            /// count in which a null FavoriteGroup counts as empty. For example, x="" with three
            /// clips whose group is null or "" gives "未分组  3".
            /// </summary>
            internal FavoriteGroupOption ToGroupOption(string x) => new FavoriteGroupOption { Value=x,Name=(x.Length==0?"未分组":x)+"  "+all.Count(y=>(y.FavoriteGroup??"")==x) };
            internal bool HasId(Clip x) => x.Id == id;
            internal void ScrollToSelected()
            {
                // Does nothing while the window is hidden or when the list's selection is no
                // longer selectedSnippet.
                if (!snippetScope.window.IsVisible || snippetScope.snippets.SelectedItem!=selectedSnippet) return;
                snippetScope.snippets.UpdateLayout();
                snippetScope.snippets.ScrollIntoView(selectedSnippet);
                ScrollViewer viewer = MainWindow.VisualElements(snippetScope.snippets).OfType<ScrollViewer>().FirstOrDefault();
                // Estimates the offset as if every row had the same height. Index 5 of 20 items
                // with an extent of 1000 gives 250. The Items.Count check prevents division by
                // zero.
                if (viewer!=null && snippetScope.snippets.Items.Count>0) viewer.ScrollToVerticalOffset(snippetScope.snippets.SelectedIndex*viewer.ExtentHeight/snippetScope.snippets.Items.Count);
            }
        }

        private sealed class TextNoteScope
        {
            public MainWindow owner;public TextBox plain;public StackPanel captionActions;public Window window;public Button maximize;
            public Border frame;public RadioButton markdownMode;public MarkdownPreviewPane previewPane;public Action showMode;
            public TextNoteSurface surface;public TextBlock status;public Button pin;public Action refreshPin;public bool closeApproved,checkingClose;
            public Func<Clip,bool> copyMatch,editMatch; public Func<EditorDraftGuard,bool> ownDraftMatch; public Action closeAction;

            internal Button AddCaptionButton(string symbol,string name)
            {
                // Builds a borderless, unpadded 32×30 icon button that uses the Segoe MDL2 Assets
                // font.
                Button b=owner.EditorAction(symbol,false);b.Width=b.MinWidth=32;b.Height=30;b.Padding=new Thickness(0);b.Margin=new Thickness(0);b.FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets");b.FontSize=10;
                b.Background=b.BorderBrush=Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty,"ListSecondary");b.ToolTip=name;MainWindow.NameControl(b,name);captionActions.Children.Add(b);return b;
            }

            internal void Minimize(object s,RoutedEventArgs e)=>SystemCommands.MinimizeWindow(window);
            internal void ToggleMaximize(object s,RoutedEventArgs e){if(window.WindowState==WindowState.Maximized)SystemCommands.RestoreWindow(window);else SystemCommands.MaximizeWindow(window);}
            internal void CloseNote(object s,RoutedEventArgs e)=>window.Close();
            /// <summary>
            /// Swaps the glyph and tooltip, reuses the tooltip as the accessible name, and drops
            /// the frame's corner radius from 10 to 0 while maximized.
            /// </summary>
            internal void UpdateMaximizeState(object s,EventArgs e){bool m=window.WindowState==WindowState.Maximized;maximize.Content=m?"\uE923":"\uE922";maximize.ToolTip=m?"还原文字便签":"最大化文字便签";MainWindow.NameControl(maximize,(string)maximize.ToolTip);frame.CornerRadius=new CornerRadius(m?0:10);}
            /// <summary>
            /// Only one of the plain box and the preview pane is visible at a time, and the pane is
            /// told whether it is active.
            /// </summary>
            internal void ApplyMode(){bool preview=markdownMode.IsChecked==true;plain.Visibility=preview?Visibility.Collapsed:Visibility.Visible;previewPane.Visibility=preview?Visibility.Visible:Visibility.Collapsed;previewPane.SetActive(preview);}
            internal void OnPlainSelected(object s,RoutedEventArgs e)=>showMode();
            internal void OnMarkdownSelected(object s,RoutedEventArgs e)=>showMode();
            internal void CopyAll(object s,RoutedEventArgs e)
            {
                // The predicate is cached in copyMatch on first use. Nothing happens if the note's
                // clip is no longer in history or the owner is locked or exiting.
                var item=owner.history.Items.Cast<Clip>().FirstOrDefault(copyMatch??(copyMatch=IsNoteClip));if(item==null||owner.locked||owner.exiting)return;
                // Copies the history clip's Text, not the text box contents. Failure turns the
                // status text to the danger colour.
                bool copied=owner.CopyOutput(item,item.Text); status.Text=copied?"已复制全文 · 保留 Markdown 源码":"未能复制，请检查剪贴板后重试。";status.ToolTip=status.Text;status.SetResourceReference(TextBlock.ForegroundProperty,copied?"ListSecondary":"DangerText");
            }
            internal bool IsNoteClip(Clip x)=>x.Id==surface.Id;

            internal void EditNote(object s,RoutedEventArgs e)
            {
                var item=owner.history.Items.Cast<Clip>().FirstOrDefault(editMatch??(editMatch=IsEditedClip));if(item==null||owner.locked||owner.exiting)return;
                // A pinned note also makes its detached editor topmost, so the editor is not kept
                // behind the note.
                owner.OpenFavoriteContentEditor(item);if(window.Topmost&&owner.favoriteContentDrafts.TryGetValue(item.Id,out var ed)&&ed.DetachedWindow!=null)ed.DetachedWindow.Topmost=true;
            }
            internal bool IsEditedClip(Clip x)=>x.Id==surface.Id;

            internal void RefreshPin(){pin.SetResourceReference(Control.BackgroundProperty,window.Topmost?"Tone35":"ContentSurface");pin.ToolTip=window.Topmost?"取消便签置顶":"置顶便签";AutomationProperties.SetItemStatus(pin,window.Topmost?"active":"");}
            internal void TogglePin(object s,RoutedEventArgs e){window.Topmost=!window.Topmost;refreshPin();}
            internal void OnKeyDown(object s,System.Windows.Input.KeyEventArgs e){if(e.Key==Key.Escape){window.Close();e.Handled=true;}}
            internal async void OnClosing(object s,CancelEventArgs e)
            {
                // When the owner is locked, quitting or exiting, the surface is removed, or
                // closing is already approved, the close goes ahead without checking drafts.
                if(owner.locked||owner.quitting||owner.exiting||surface.Removed||closeApproved)return;
                // The close is cancelled only if drafts exist. checkingClose stops repeated close
                // attempts from starting a second confirmation while one is awaited.
                var drafts=owner.editorDrafts.Where(ownDraftMatch??(ownDraftMatch=IsOwnDraft)).ToArray();if(drafts.Length==0)return;e.Cancel=true;if(checkingClose)return;checkingClose=true;
                // Any declined draft leaves the window open. Once all drafts are confirmed,
                // closeApproved lets the re-posted Close pass straight through this handler.
                try{foreach(var draft in drafts)if(!await owner.ConfirmEditorDraft(draft))return;foreach(var draft in drafts)draft.AllowClose=true;closeApproved=true;window.Dispatcher.BeginInvoke(closeAction??(closeAction=CloseWindow));}finally{checkingClose=false;}
            }
            /// <summary>
            /// A draft belongs to this note when its editor window is owned by the note window.
            /// </summary>
            internal bool IsOwnDraft(EditorDraftGuard x)=>x.Window.Owner==window;
            internal void CloseWindow()=>window.Close();
            /// <summary>
            /// Disposes the preview pane and removes the note from owner.textNotes by surface Id.
            /// </summary>
            internal void OnClosed(object s,EventArgs e){previewPane.Dispose();plain.Clear();owner.textNotes.Remove(surface.Id);}
        }
    }
}
