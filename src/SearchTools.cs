/*
 * Turns query text into terms and tests clips against them exactly through the per-clip cache, by
 * time window, or by near spelling, and cuts a preview excerpt around the first hit. Attached
 * Query, Content and Flags properties drive highlighting in a TextBlock: any change queues at most
 * one dispatcher render, which rebuilds the inlines from the latest values. With developer flags
 * set, hit positions come from DeveloperQuery ranges instead of plain term search.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelvoFen;

public static class SearchTools
{
    /// <summary>
    /// Double-quoted text becomes one term without quotes, other tokens split on whitespace, and
    /// duplicates are dropped ignoring case unless matchCase is set; e.g. foo "bar baz" Foo gives
    /// [foo, bar baz].
    /// </summary>
    public static string[] Terms(string query, bool matchCase = false)
    {
        return Regex.Matches(query ?? "", "\"([^\"]+)\"|([^\\s]+)").Cast<Match>()
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Where(x => x.Length > 0).Distinct(matchCase ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static bool WithinTime(DateTime createdUtc, string range, DateTime nowUtc) // 只显示指定时间范围内的卡片
    {
        if (range == null) return true; // 未设置这一维度时不加时间条件
        // Any range other than the two named ones falls back to the last seven days; items stamped
        // after nowUtc are excluded.
        DateTime start = range == "今天" ? nowUtc.ToLocalTime().Date.ToUniversalTime() : (range == "最近 24 小时" ? nowUtc.AddHours(-24) : nowUtc.AddDays(-7)); // 今天按本地零点折回 UTC 比较；时段按滚动窗口
        return createdUtc >= start && createdUtc <= nowUtc;
    }

    public static bool Matches(Clip item, string query)
    {
        return MatchesTerms(item, Terms(query));
    }

    internal static bool HasHit(string text, string query, DeveloperSearchFlags flags) // defaults preserve ordinary term search
    {
        // Without flags a single term suffices, unlike MatchesTerms which needs every term; an
        // empty query gives false. A malformed developer query or regex timeout also gives false.
        if (flags == DeveloperSearchFlags.None) return Terms(query).Any(x => (text ?? "").IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        try { return new DeveloperQuery(query, flags).Ranges(text ?? "").Length > 0; }
        catch (ArgumentException) { return false; }
        catch (RegexMatchTimeoutException) { return false; }
    }

    // 逐字段匹配，结果按条目缓存
    internal static bool MatchesTerms(Clip item, string[] terms)
    {
        return SearchMatchCache.Matches(item, terms);
    }

    // 每个词须在内容中拼写相近：按字母、数字和 _ 之外的分隔符切词，长度差≤1且替换或漏字符最多1处的词视为相近
    internal static bool Approximate(Clip item, string query) // 词项贴近但不相同的候选
    {
        var terms = Terms(query);
        // Rejects an empty query, more than eight terms, or any term under three or over 64
        // characters; only the first 8000 characters of the joined fields are searched.
        if (terms.Length == 0 || terms.Length > 8 || terms.Any(t => t.Length < 3 || t.Length > 64)) return false;
        string content = (item.Alias + " " + item.Text + " " + item.OcrSearchText + " " + item.Note + " " + string.Join(" ", item.Tags ?? new string[0]) + " " + item.Source).ToLowerInvariant();
        if (content.Length > 8000) content = content.Substring(0, 8000);
        return terms.All(term => Near(content, term.ToLowerInvariant()));
    }

    // 子串命中，或与内容中任一词相差至多一处即视为相近
    internal static bool Near(string content, string term)
    {
        if (content.Contains(term)) return true;
        foreach (var word in Regex.Split(content, @"[^\p{L}\p{N}_]+"))
            if (Math.Abs(word.Length - term.Length) <= 1)
            {
                // One-pass edit check: on a mismatch it advances the longer string, or both when
                // equal in length, allowing one such step. Example word "color", term "colour":
                // after "colo" the mismatch skips the term's u, r then matches, leaving e = 1, so
                // they are near.
                int a = 0, b = 0, e = 0;
                while (a < word.Length && b < term.Length)
                {
                    if (word[a] == term[b]) { a++; b++; }
                    else if (++e > 1) break;
                    else { if (word.Length >= term.Length) a++; if (term.Length >= word.Length) b++; }
                }
                if (e + (word.Length - a) + (term.Length - b) <= 1) return true;
            }
        return false;
    }

    // 从最早的命中向前回溯≤60个字符截取卡片可见片段；端点落在代理项对中间时调整以保证配对
    public static string Snippet(string text, string query, DeveloperSearchFlags flags = DeveloperSearchFlags.None, int maxLength = 1200)
    {
        text = text ?? "";
        int[] hits = Terms(query).Select(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).ToArray();
        if (flags != DeveloperSearchFlags.None)
        {
            try { hits = new DeveloperQuery(query, flags).Ranges(text).Select(x => x.Item1).ToArray(); }
            catch (ArgumentException) { hits = new int[0]; }
            catch (RegexMatchTimeoutException) { hits = new int[0]; }
        }
        // Starts up to 60 characters before the earliest hit, or at 0 when nothing hits; e.g. a
        // hit at 100 starts at 40.
        int start = hits.Length == 0 ? 0 : Math.Max(0, hits.Min() - 60);
        if (start > 0 && char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1])) start--;
        int length = Math.Min(maxLength, text.Length - start);
        if (length > 0 && start + length < text.Length && char.IsHighSurrogate(text[start + length - 1]) && char.IsLowSurrogate(text[start + length])) length--;
        // An ellipsis marks each cut side: the front when start is past 0, the back when text
        // remains after the excerpt.
        return (start > 0 ? "…" : "") + text.Substring(start, length) + (text.Length - start > length ? "…" : "");
    }

    /// <summary>
    /// A change to any of the three attached properties calls Changed, so the TextBlock re-renders
    /// when query, content or flags change.
    /// </summary>
    public static readonly DependencyProperty QueryProperty = DependencyProperty.RegisterAttached("Query", typeof(string), typeof(SearchTools), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty ContentProperty = DependencyProperty.RegisterAttached("Content", typeof(string), typeof(SearchTools), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty FlagsProperty = DependencyProperty.RegisterAttached("Flags", typeof(DeveloperSearchFlags), typeof(SearchTools), new PropertyMetadata(DeveloperSearchFlags.None, Changed));

    public static DeveloperSearchFlags GetFlags(DependencyObject d) { return (DeveloperSearchFlags)d.GetValue(FlagsProperty); }

    public static void SetFlags(DependencyObject d, DeveloperSearchFlags value) { d.SetValue(FlagsProperty, value); }

    public static string GetQuery(DependencyObject d) { return (string)d.GetValue(QueryProperty); }
    public static void SetQuery(DependencyObject d, string value) { d.SetValue(QueryProperty, value); }
    public static string GetContent(DependencyObject d) { return (string)d.GetValue(ContentProperty); }
    public static void SetContent(DependencyObject d, string value) { d.SetValue(ContentProperty, value); }

    private static readonly DependencyProperty PendingHighlightProperty = DependencyProperty.RegisterAttached("PendingHighlight", typeof(bool), typeof(SearchTools), new PropertyMetadata(false));

    // 每个控件只保留至多一次排队的渲染：执行时读取最新的 Query/Content/Flags，所以合并请求不会留下过时状态。
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TextBlock tb = d as TextBlock;
        if (tb == null || (bool)tb.GetValue(PendingHighlightProperty)) return;
        tb.SetValue(PendingHighlightProperty, true); // 入队之前即标记，后续变化不再重复入队
        tb.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)delegate
        {
            tb.SetValue(PendingHighlightProperty, false); // 渲染前先清标记，之后的变化会重新排队
            RenderHighlight(tb);
        });
    }

    private static void RenderHighlight(DependencyObject d)
    {
        TextBlock tb = d as TextBlock;
        if (tb == null) return;
        string content = GetContent(tb) ?? "";
        var terms = Terms(GetQuery(tb));
        tb.Inlines.Clear();
        if (GetFlags(tb) != DeveloperSearchFlags.None)
        {
            Tuple<int,int>[] ranges;
            try { ranges = new DeveloperQuery(GetQuery(tb), GetFlags(tb)).Ranges(content); }
            catch (ArgumentException) { ranges = new Tuple<int,int>[0]; }
            catch (RegexMatchTimeoutException) { ranges = new Tuple<int,int>[0]; }
            // Each range is (start, length); text between ranges is added unstyled and the tail
            // after the last range is appended.
            int last = 0; foreach (var range in ranges)
            {
                if (range.Item1 > last) tb.Inlines.Add(new Run(content.Substring(last, range.Item1 - last)));
                tb.Inlines.Add(new Run(content.Substring(range.Item1, range.Item2)) { Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xD0, 0x74)), Foreground = Brushes.Black });
                last = range.Item1 + range.Item2;
            }
            if (last < content.Length) tb.Inlines.Add(new Run(content.Substring(last)));
            return;
        }
        // Example: content "abcab" with terms ab and abc highlights abc at 0, the longer one at
        // the same start, then ab at 3.
        int pos = 0;
        while (pos < content.Length)
        {
            // 选最早出现的命中词；同一位置有多个命中时取最长的
            int found = content.Length, flen = 0;
            foreach (string t in terms)
            {
                int i = content.IndexOf(t, pos, StringComparison.OrdinalIgnoreCase);
                if (i >= 0 && (i < found || (i == found && t.Length > flen))) { found = i; flen = t.Length; }
            }
            // found stays at content.Length when no term occurs, so the rest is added as plain
            // text and the loop stops; with no terms the whole content is one run.
            if (found > pos) tb.Inlines.Add(new Run(content.Substring(pos, found - pos)));
            if (flen == 0) break;
            tb.Inlines.Add(new Run(content.Substring(found, flen)) { Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xD0, 0x74)), Foreground = Brushes.Black });
            pos = found + flen;
        }
    }
}
