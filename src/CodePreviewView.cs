using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelvoFen
{
    /// <summary>
    /// Read-only code view for the inline row preview, the pinned detail pane and the snippet
    /// manager. Code within the highlighting limit is a RichTextBox (Body) with one paragraph per
    /// line; larger code is one plain TextBox (LargeBody). Line numbers live in a separate gutter,
    /// so selecting and copying never include them.
    /// </summary>
    internal sealed class CodePreviewView : Grid
    {
        internal readonly string Original, CodeLanguage;
        internal readonly TextBlock Caption;
        internal readonly RichTextBox Body;
        internal readonly TextBox LargeBody;

        /// <summary>
        /// A saved language tag wins over detection. toggleWrap is the owner's wrap action, which
        /// builds a new view; inline caps the height so a list row stays compact.
        /// </summary>
        internal CodePreviewView(string text, bool wrap, Action toggleWrap, bool inline, string language)
        {
            Original = text ?? "";
            string tag = SnippetCatalog.Language(language);
            CodeLanguage = tag == "自动识别" ? CodeSyntax.Language(Original) : tag;
            int lines = Original.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).Length;
            var font = new FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI");
            if (inline) MaxHeight = 360;
            SetResourceReference(BackgroundProperty, "CodeSurface");
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());

            var header = new DockPanel { Margin = new Thickness(10, 6, 6, 2) };
            SetColumnSpan(header, 2); Children.Add(header);
            var wrapButton = new Button { Content = wrap ? "关闭折行" : "自动折行", FontSize = 12, MinHeight = 24, Padding = new Thickness(8, 1, 8, 1) };
            wrapButton.SetResourceReference(StyleProperty, "RowTool");
            AutomationProperties.SetName(wrapButton, "代码预览折行");
            wrapButton.Click += (s, e) => toggleWrap?.Invoke();
            DockPanel.SetDock(wrapButton, Dock.Right); header.Children.Add(wrapButton);
            Caption = new TextBlock { Text = CodeLanguage + " · " + lines + " 行", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Caption.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            header.Children.Add(Caption);

            TextBoxBase view;
            // Same limit as CodeSyntax.Tokens: beyond it highlighting is off anyway, and thousands
            // of paragraphs would only slow the view down.
            if (Original.Length > 131072 || lines > 4000)
            {
                view = LargeBody = new TextBox { Text = Original, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
                TextBlock.SetLineHeight(LargeBody, 20);
                TextBlock.SetLineStackingStrategy(LargeBody, LineStackingStrategy.BlockLineHeight);
            }
            else
            {
                var document = new FlowDocument { PagePadding = new Thickness(0), LineHeight = 20, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
                var paragraph = new Paragraph { Margin = new Thickness(0) };
                foreach (var token in CodeSyntax.Tokens(Original, CodeLanguage))
                {
                    var parts = token.Text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (i > 0) { document.Blocks.Add(paragraph); paragraph = new Paragraph { Margin = new Thickness(0) }; }
                        if (parts[i].Length == 0) continue;
                        var run = new Run(parts[i]);
                        if (token.Kind != "Plain") run.SetResourceReference(TextElement.ForegroundProperty, "Code" + token.Kind);
                        paragraph.Inlines.Add(run);
                    }
                }
                document.Blocks.Add(paragraph);
                // A FlowDocument always wraps at its page width, so unwrapped code gets a page as
                // wide as its longest line.
                if (!wrap) document.PageWidth = new FormattedText(Original, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 13, Brushes.Black,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace + 40;
                view = Body = new RichTextBox { Document = document };
                // Copies carry plain text only, never the theme-coloured rich formats.
                DataObject.AddSettingDataHandler(Body, (s, e) =>
                {
                    if (e.Format != DataFormats.UnicodeText && e.Format != DataFormats.Text && e.Format != DataFormats.StringFormat) e.CancelCommand();
                });
            }
            view.IsReadOnly = true;
            view.FontFamily = font; view.FontSize = 13;
            view.BorderThickness = new Thickness(0); view.Background = Brushes.Transparent;
            view.Padding = new Thickness(6, 6, 10, 8);
            view.HorizontalScrollBarVisibility = wrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            view.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            view.SetResourceReference(Control.ForegroundProperty, "HistoryTextPrimary");
            SetRow(view, 1); SetColumn(view, 1); Children.Add(view);

            // Wrapped lines no longer line up with numbers, so the gutter shows only unwrapped.
            if (wrap) return;
            var shift = new TranslateTransform();
            var numbers = new TextBlock
            {
                Text = string.Join("\n", Enumerable.Range(1, lines)), FontFamily = font, FontSize = 13, LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextAlignment = TextAlignment.Right,
                Margin = new Thickness(10, 6, 4, 0), RenderTransform = shift
            };
            numbers.SetResourceReference(TextBlock.ForegroundProperty, "ListSecondary");
            numbers.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // A canvas adds no height of its own, so long code cannot stretch the view.
            var gutter = new Canvas { Width = numbers.DesiredSize.Width, ClipToBounds = true };
            gutter.Children.Add(numbers);
            SetRow(gutter, 1); Children.Add(gutter);
            view.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => shift.Y = -e.VerticalOffset));
        }
    }
}
