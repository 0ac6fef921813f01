/*
 * Runs copy, queue, pin and paste actions either on a result being edited in a text editor surface
 * or on the record selected in the reading view. The surface methods do nothing while the surface
 * is saving or a send is running. They report the outcome through the surface's Status and Error
 * and then refresh the favorite tools. The click handlers pick the editor path when
 * InlineTextEditing is set, else the reading path when ReadingTextEligible holds.
 */
using System.Linq;
using System.Windows;

namespace BelvoFen;

public partial class MainWindow: System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    private void CopyOutputContent(TextEditorSurface surface)
    {
        if (surface == null || surface.Saving || sending) return;
        var item = OutputContentValue(surface);
        if (item == null) return;
        var ok = CopyOutput(item);
        // On failure the surface repeats the main status text.
        surface.Status = ok ? "已复制当前结果 · 尚未粘贴，原记录保留" : StatusText.Text;
        surface.Error = !ok;
        UpdateFavoriteContentTools();
    }

    internal bool QueueOutputContent(TextEditorSurface surface)
    {
        if (surface == null || surface.Saving || sending) return false;
        var item = OutputContentValue(surface);
        if (item == null) return false;
        var added = queue.Add(item);
        // The queue panel is collapsed only while an inline output editor exists.
        if (added) { queueCollapsed = InlineOutputContent != null; UpdateQueue(); }
        surface.Status = added ? "已将当前结果加入队列 · 仅存内存，原记录保留" : "队列已满，本次结果未加入。草稿保留。";
        surface.Error = !added;
        UpdateFavoriteContentTools();
        return added;
    }

    internal async System.Threading.Tasks.Task PinOutputContent(TextEditorSurface surface)
    {
        // A dirty save-as draft goes to the favorite-draft pin before the null and state checks
        // below.
        if (surface?.SaveAsDirty == true) { await PinFavoriteDraft(surface); return; }
        if (surface == null || surface.Disposed || surface.Saving || locked || exiting) return;
        var saved = surface.SavedOutput == null ? null : history.Items.FirstOrDefault(x => x.Id == surface.SavedOutput.Id);
        // With no saved output, a single source is used only if it is already a favorite or a code
        // snippet.
        if (saved == null && surface.Sources.Length == 1) saved = history.Items.FirstOrDefault(x => x.Id == surface.Sources[0].Id && (x.Favorite || x.IsCodeSnippet));
        // Any difference in text, title, group, note, slot or tags forces a save first; a null
        // alias falls back to the computed title, and a null group or note counts as empty.
        if (saved == null || saved.Text != surface.Editor.Text || (saved.Alias ?? FavoriteContentTitle(saved)) != surface.Title.Text || (saved.FavoriteGroup ?? "") != surface.Group.Text || (saved.Note ?? "") != surface.Note.Text || saved.FavoriteSlot != surface.FavoriteSlot.SelectedIndex || !TagCatalog.Same(saved.Tags, surface.Tags))
        {
            if (!await SaveOutputContent(surface)) return;
            saved = surface.SavedOutput;
        }
        // Locked and exiting are checked again because they may change during the save.
        if (saved != null && !locked && !exiting) ShowTextNote(saved);
    }

    private async void FavoriteContentPaste_Click(object sender, RoutedEventArgs e)
    {
        if (InlineTextEditing) { await PasteFavoriteContent(CurrentTextEditor); return; }
        if (ReadingTextEligible)
        {
            // The record and selection state are captured before the await, so feedback is shown
            // only if the same record is still in view afterwards.
            var item = selected;
            var partial = HasPreviewTextSelection;
            var ok = await PasteCurrentSelection();
            if (ReadingTextEligible && selected.ViewKey == item.ViewKey && !InlineTextEditing) SetReadingFeedback(ok ? partial ? "已粘贴选中文字 · 原记录保留" : "已粘贴原记录" : StatusText.Text, !ok);
        }
        else Paste_Click(sender, e);
    }

    /// <summary>
    /// Plain-text paste: the draft while one is edited in the preview, otherwise the selected record.
    /// </summary>
    private async void Plain_Click(object sender, RoutedEventArgs e)
    {
        if (InlineTextEditing) await PasteFavoriteContent(CurrentTextEditor, true);
        else await PasteCurrentSelection(true);
    }

    private void FavoriteContentCopy_Click(object sender, RoutedEventArgs e)
    {
        if (InlineTextEditing) CopyOutputContent(CurrentTextEditor);
        else if (ReadingTextEligible) { var ok = CopyOutput(selected); SetReadingFeedback(ok ? "已复制原记录" : StatusText.Text, !ok); }
    }

    private void FavoriteContentQueue_Click(object sender, RoutedEventArgs e)
    {
        if (InlineTextEditing) QueueOutputContent(CurrentTextEditor);
        else if (ReadingTextEligible) { var before = queue.Items.Count; QueueAdd_Click(sender, e); SetReadingFeedback(queue.Items.Count > before ? "原记录已加入队列" : StatusText.Text, queue.Items.Count == before); }
    }
}
