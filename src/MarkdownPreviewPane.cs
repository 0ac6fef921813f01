/*
 * Renders Markdown text as a read-only WPF rich text view. The pane keeps the latest source and
 * bumps a revision counter on each change. A 180 ms timer, started only while the pane is active,
 * calls RenderNow. RenderNow parses a capped prefix on a worker thread, then builds a FlowDocument
 * through NativeMarkdownRenderer. The revision captured before parsing is compared afterwards, so
 * results for outdated text are dropped and the timer is restarted. The renderer walks Markdig's
 * block and inline trees recursively under a shared node budget and a depth limit, and makes links
 * clickable only for http or https URLs without user info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.AutoLinks;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
namespace BelvoFen
{
    /// <summary>
    /// Read-only RichTextBox that owns the debounce timer and swaps in a freshly built FlowDocument
    /// on each completed render.
    /// </summary>
    internal sealed class MarkdownPreviewPane : RichTextBox, IDisposable
    {
        /// <summary>
        /// Longer sources are cut to this many characters before parsing, and a notice paragraph is
        /// appended to the result.
        /// </summary>
        internal const int MaxPreviewCharacters = 200000;
        /// <summary>
        /// Incremented by UpdateSource and Dispose; RenderNow compares its captured copy against
        /// this to detect that its text is outdated.
        /// </summary>
        private int revision;
        private bool active;
        private bool disposed;
        /// <summary>
        /// Prevents overlapping renders: a RenderNow call during a render returns at once, and the
        /// running render's finally block reschedules if the source changed.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// Debounce timer: each UpdateSource restarts it, so a render happens 180 ms after the last
        /// edit.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(180) };
        private string source = "";
        /// <summary>
        /// Read when a render starts and handed to the renderer; it receives the absolute URI of a
        /// clicked hyperlink.
        /// </summary>
        internal Action<string> OpenLink;
        internal bool CompactHeadings;
        private static readonly MarkdownPipeline pipeline =
            new MarkdownPipelineBuilder().UsePipeTables().UseTaskLists().UseAutoLinks().UseEmphasisExtras().Build();
        internal string SourceText => source;
        internal bool IsRendering => rendering;
        internal MarkdownPreviewPane()
        {
            IsReadOnly = true;
            // Needed so hyperlinks inside a read-only RichTextBox respond to clicks.
            IsDocumentEnabled = true;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(14);
            FontSize = 14;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Resource references rather than fixed brushes, so colours follow later changes to
            // the "Tone35" and "Tone3" resources.
            SetResourceReference(BackgroundProperty, "Tone35");
            SetResourceReference(ForegroundProperty, "Tone3");
            AutomationProperties.SetName(this, "Markdown 渲染预览");
            // The timer is stopped first so each scheduling produces exactly one render.
            timer.Tick += async (s, e) => { timer.Stop(); await RenderNow(); };
        }
        internal void UpdateSource(string value)
        {
            if (disposed) return;
            // A null value is treated as an empty string, and the revision bump invalidates any
            // render already in progress.
            source = value ?? ""; revision++;
            timer.Stop();
            // While inactive, the text is only stored; a later SetActive(true) schedules the
            // render.
            if (active) timer.Start();
        }
        internal void SetActive(bool value)
        {
            // Deactivating stops the timer, and a render still in flight sees active as false
            // after its await and discards its result.
            active = value;
            timer.Stop();
            if (value && !disposed) timer.Start();
        }
        internal async Task RenderNow()
        {
            // Also returns when another render is running; that render's finally block restarts
            // the timer if the revision moved meanwhile.
            if (disposed || !active || rendering) return;
            timer.Stop();
            // Text and revision are snapshotted together, so a source change during the await
            // cannot mix old and new state.
            int current = revision; string text = source; rendering = true;
            try
            {
                // Example: a 250000-character source parses its first 200000 characters, and the
                // notice paragraph is added below.
                string limited = text.Length > MaxPreviewCharacters ? text.Substring(0, MaxPreviewCharacters) : text;
                // Only parsing runs on the thread pool; the WPF elements are built after the await
                // on the caller's context.
                MarkdownDocument document = await System.Threading.Tasks.Task.Run(() => Markdown.Parse(limited, pipeline));
                // Rechecked after the await because Dispose, SetActive(false) or UpdateSource may
                // have run while parsing.
                if (disposed || !active || current != revision) return;
                // An infinite column width keeps the document in one column spanning the pane.
                FlowDocument result = new FlowDocument { FontSize = 14, FontFamily = FontFamily, PagePadding = new Thickness(0), ColumnWidth = double.PositiveInfinity, LineHeight = 23d };
                result.SetResourceReference(TextElement.ForegroundProperty, "Tone3");
                NativeMarkdownRenderer renderer = new NativeMarkdownRenderer(OpenLink, CompactHeadings);
                renderer.Fill(result.Blocks, document, 0);
                // The notice appears when the text was truncated or the renderer ran out of budget
                // or depth.
                if (text.Length > MaxPreviewCharacters || renderer.Limited)
                    result.Blocks.Add(new Paragraph(new Run("预览较长，请在源码中查看完整内容。")) { FontSize = 12 });
                Document = result;
            }
            catch (System.Exception) { if (!disposed && active && current == revision) Document = new FlowDocument(new Paragraph(new Run("暂时无法预览，请切回源码继续编辑。"))); }
            finally { rendering = false; if (!disposed && active && revision != current) timer.Start(); }
        }
        public void Dispose()
        {
            // Bumping the revision makes an in-flight render discard its result, and disposed
            // blocks later timer starts.
            disposed = true; active = false; revision++; timer.Stop();
            source = ""; OpenLink = null;
            Document = new FlowDocument();
        }
    }

    // Native Markdown -> WPF FlowDocument. No temporary image files, no web
    // client.
    internal sealed class NativeMarkdownRenderer
    {
        private readonly Action<string> openLink;
        internal bool Limited { get; private set; }
        private readonly bool compactHeadings;
        /// <summary>
        /// A node budget shared by the whole render; every block, list item and inline spends one
        /// unit through Take.
        /// </summary>
        private int remaining = 6000;
        internal NativeMarkdownRenderer(Action<string> open, bool compact = false) { openLink = open; compactHeadings = compact; }
        private bool Take(int depth)
        {
            // Fails once nesting exceeds 24 or the budget is spent, and sets Limited.
            // Short-circuit evaluation means too-deep nodes do not consume budget.
            if (depth > 24 || remaining-- <= 0) { Limited = true; return false; }
            return true;
        }
        internal static bool SafeWebLink(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 8192 || value.Any(char.IsControl)) return false;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
            return (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(uri.UserInfo);
        }
        /// <summary>
        /// Returns rather than skipping, so once the budget fails, the remaining siblings in this
        /// container are dropped.
        /// </summary>
        internal void Fill(BlockCollection output, ContainerBlock blocks, int depth)
        {
            foreach (Markdig.Syntax.Block block in blocks)
            {
                if (!Take(depth)) return;
                System.Windows.Documents.Block result = Block(block, depth);
                if (result != null) output.Add(result);
            }
        }
        /// <summary>
        /// Order matters: CodeBlock is checked before the generic LeafBlock case, and ListBlock and
        /// Table before the generic ContainerBlock case that would otherwise turn them into plain
        /// sections.
        /// </summary>
        private System.Windows.Documents.Block Block(Markdig.Syntax.Block block, int depth)
        {
            if (block is CodeBlock code)
            {
                // The code text is kept verbatim as one Run, with no inline parsing.
                Paragraph paragraph = new Paragraph(new Run(code.Lines.ToString()))
                {
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI"),
                    FontSize = 13,
                    LineHeight = 21,
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 6, 0, 12)
                };
                paragraph.SetResourceReference(TextElement.BackgroundProperty, "CodeSurface");
                return paragraph;
            }
            if (block is HeadingBlock || block is ParagraphBlock)
            {
                // leaf.Inline may be null; Inlines then returns without adding anything.
                LeafBlock leaf = block as LeafBlock;
                Paragraph paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                Inlines(paragraph.Inlines, leaf.Inline, depth + 1);
                if (block is HeadingBlock heading)
                {
                    // Levels 4 and up share the smallest size. Example: a non-compact level-2
                    // heading gets 21 pt with a line height of 29.4.
                    paragraph.FontSize = compactHeadings
                        ? (heading.Level == 1 ? 22 : heading.Level == 2 ? 19 : heading.Level == 3 ? 17 : 15)
                        : (heading.Level == 1 ? 26 : heading.Level == 2 ? 21 : heading.Level == 3 ? 18 : 16);
                    paragraph.FontWeight = FontWeights.SemiBold;
                    paragraph.LineHeight = paragraph.FontSize * 1.4;
                    paragraph.Margin = new Thickness(0, heading.Level < 3 ? 10 : 6, 0, 8);
                }
                return paragraph;
            }
            if (block is ListBlock list)
            {
                List result = new List { MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Padding = new Thickness(24, 0, 0, 0), Margin = new Thickness(0, 0, 0, 12) };
                // Only starts from 1 to 999999 are applied; "0" or an unparsable start keeps the
                // List default.
                if (list.IsOrdered && int.TryParse(list.OrderedStart, out int startIndex) && startIndex > 0 && startIndex < 1000000) result.StartIndex = startIndex;
                foreach (ListItemBlock itemBlock in list.OfType<ListItemBlock>())
                {
                    // Each item spends budget one level deeper, and its content is filled at that
                    // same depth.
                    if (!Take(depth + 1)) break;
                    ListItem item = new ListItem { Margin = new Thickness(0, 0, 0, 3) };
                    Fill(item.Blocks, itemBlock, depth + 1);
                    result.ListItems.Add(item);
                }
                return result;
            }
            if (block is Markdig.Extensions.Tables.Table table)
            {
                System.Windows.Documents.Table result = new System.Windows.Documents.Table { CellSpacing = 0, FontSize = 13, Margin = new Thickness(0, 4, 0, 12) };
                TableRowGroup group = new TableRowGroup(); result.RowGroups.Add(group);
                int rowCount = 0;
                foreach (Markdig.Extensions.Tables.TableRow rowBlock in table.OfType<Markdig.Extensions.Tables.TableRow>())
                {
                    // Tables are capped at 100 rows and 16 cells per row. Example: a 120-row table
                    // shows its first 100 rows and sets Limited.
                    if (rowCount++ >= 100) { Limited = true; break; }
                    TableRow row = new TableRow(); group.Rows.Add(row);
                    int cellCount = 0;
                    foreach (Markdig.Extensions.Tables.TableCell cellBlock in rowBlock.OfType<Markdig.Extensions.Tables.TableCell>())
                    {
                        if (cellCount++ >= 16) { Limited = true; break; }
                        TableCell cell = new TableCell { Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0.5) };
                        cell.SetResourceReference(TableCell.BorderBrushProperty, "ListBorder");
                        if (rowBlock.IsHeader) { cell.FontWeight = FontWeights.SemiBold; cell.SetResourceReference(TextElement.BackgroundProperty, "HistorySelected"); }
                        Fill(cell.Blocks, cellBlock, depth + 1); row.Cells.Add(cell);
                    }
                }
                return result;
            }
            if (block is ThematicBreakBlock)
            {
                // A thematic break is drawn as an empty paragraph with only a top border.
                Paragraph result = new Paragraph { Margin = new Thickness(0, 6, 0, 14), BorderThickness = new Thickness(0, 1, 0, 0) };
                result.SetResourceReference(System.Windows.Documents.Block.BorderBrushProperty, "ListBorder");
                return result;
            }
            // The fallback for other containers renders them as a Section, and quotes get a left
            // border with padding.
            if (block is ContainerBlock container)
            {
                Section result = new Section { Margin = new Thickness(0, 0, 0, 12) };
                if (block is QuoteBlock)
                {
                    result.BorderThickness = new Thickness(3, 0, 0, 0);
                    result.Padding = new Thickness(12, 2, 0, 2);
                    result.SetResourceReference(System.Windows.Documents.Block.BorderBrushProperty, "ListBorder");
                }
                Fill(result.Blocks, container, depth + 1);
                return result;
            }
            // Any other leaf block shows its raw lines as plain text, without inline formatting.
            if (block is LeafBlock leafBlock)
                return new Paragraph(new Run(leafBlock.Lines.ToString())) { Margin = new Thickness(0, 0, 0, 10) };
            // Fill skips the null result, so unknown blocks produce no output.
            return null;
        }
        /// <summary>
        /// Walks the sibling chain of inlines, recursing into nested containers at depth + 1; it
        /// stops at the first failed Take.
        /// </summary>
        private void Inlines(InlineCollection output, ContainerInline container, int depth)
        {
            if (container == null) return;
            for (Markdig.Syntax.Inlines.Inline inline = container.FirstChild; inline != null; inline = inline.NextSibling)
            {
                if (!Take(depth)) break;
                if (inline is LiteralInline literal) output.Add(new Run(literal.Content.ToString()));
                else if (inline is CodeInline code) {
                    Run run = new Run(code.Content) { FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 13 };
                    run.SetResourceReference(TextElement.BackgroundProperty, "CodeSurface");
                    output.Add(run);
                }
                else if (inline is LineBreakInline lineBreak) output.Add(lineBreak.IsHard ? (System.Windows.Documents.Inline)new LineBreak() : new Run(" "));
                else if (inline is HtmlEntityInline entity) output.Add(new Run(entity.Transcoded.ToString()));
                else if (inline is HtmlInline html) output.Add(new Run(html.Tag));
                else if (inline is TaskList task) output.Add(new Run(task.Checked ? "☑ " : "☐ "));
                else if (inline is LinkInline link && link.IsImage) { Span span = new Span(); span.Inlines.Add(new Run("[图片：")); Inlines(span.Inlines, link, depth + 1); span.Inlines.Add(new Run("]")); span.ToolTip = link.Url; output.Add(span); }
                else if (inline is LinkInline webLink && SafeWebLink(webLink.Url, out Uri uri)) { Hyperlink item = new Hyperlink { NavigateUri = uri, ToolTip = uri.AbsoluteUri }; item.SetResourceReference(TextElement.ForegroundProperty, "CodeKeyword"); Inlines(item.Inlines, webLink, depth + 1); item.RequestNavigate += (s, e) => { e.Handled = true; openLink?.Invoke(uri.AbsoluteUri); }; output.Add(item); }
                else if (inline is LinkInline unsafeLink) { Span span = new Span(); Inlines(span.Inlines, unsafeLink, depth + 1); output.Add(span); }
                else if (inline is AutolinkInline auto && SafeWebLink(auto.Url, out Uri autoUri)) { Hyperlink item = new Hyperlink(new Run(auto.Url)) { NavigateUri = autoUri }; item.SetResourceReference(TextElement.ForegroundProperty, "CodeKeyword"); item.RequestNavigate += (s, e) => { e.Handled = true; openLink?.Invoke(autoUri.AbsoluteUri); }; output.Add(item); }
                else if (inline is AutolinkInline auto2) output.Add(new Run(auto2.Url));
                else if (inline is ContainerInline nested)
                {
                    Span span = new Span();
                    // Delimiter "~" gives strikethrough, two or more other delimiters give
                    // semibold, and a single one gives italic; other container inlines become
                    // unstyled spans.
                    if (inline is EmphasisInline emphasis)
                    {
                        if (emphasis.DelimiterChar == '~') span.TextDecorations = TextDecorations.Strikethrough;
                        else if (emphasis.DelimiterCount >= 2) span.FontWeight = FontWeights.SemiBold;
                        else span.FontStyle = FontStyles.Italic;
                    }
                    Inlines(span.Inlines, nested, depth + 1);
                    output.Add(span);
                }
            }
        }
    }
}
