/*
 * Helpers for the scene feature: an atomic PNG save, scene names mapped to a canonical value and a
 * label, scene-based layout choices, and color text parsed from hex, rgb() or hsl() and formatted
 * back. It also holds a per-clip search-result cache and a check routine that drives that cache
 * through SearchTools.MatchesTerms. The cache keeps one entry per clip, weakly keyed, and
 * recomputes whenever the query or any searched field differs from the stored snapshot.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace BelvoFen;

internal static class SceneTools // 场景系统的工具：场景名称、色值识别与互换、文本合并
{
    /// <summary>
    /// Throws ArgumentException for a null or empty buffer before touching the disk. The temp name
    /// is the target path plus a random GUID suffix, so it sits in the same directory and on the
    /// same volume, which File.Replace requires.
    /// </summary>
    internal static void SavePng(string path, byte[] png)
    {
        if (png == null || png.Length == 0)
        {
            throw new System.ArgumentException("没有可保存的图片。");
        }
        // 先写临时文件，只有写完才替换原文件；写入或替换失败时原图不会落成半截。
        string temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew makes the open fail rather than overwrite if a file with that temp name
            // already exists; the stream is closed before the rename so the file is not held open.
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(png, 0, png.Length);
            }
            // An existing target is swapped with File.Replace, with no backup copy; a missing
            // target is moved into place instead, since File.Replace needs the destination to
            // exist.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // After a successful rename the temp file is gone, so this only removes a leftover
            // from a failed write or replace; delete errors are swallowed so they cannot hide the
            // original exception.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
    }

    /// <summary>
    /// Null or any unknown name falls back to the everyday scene, so callers always get one of
    /// three names.
    /// </summary>
    internal static string Normalize(string scene)
    {
        return scene == "设计师" || scene == "程序员" ? scene : "日常办公";
    }

    internal static string DisplayName(string scene)
    {
        if (scene == "设计师") return "设计模式";
        if (scene == "程序员") return "编程模式";
        return "日常模式";
    }

    /// <summary>
    /// True only in the programmer scene for a non-null clip with neither image data nor a file
    /// list, so image and file clips never default to plain.
    /// </summary>
    internal static bool PlainDefault(string scene, Clip item)
    {
        return scene == "程序员" && item != null && item.Png == null && item.Files == null;
    }

    /// <summary>
    /// A tab forces column layout in every scene; otherwise only the programmer scene keeps
    /// columns, and only with code wrapping off. Null text counts as empty.
    /// </summary>
    internal static bool KeepTextColumns(string scene, string text, bool wrapCode)
    {
        return (text ?? "").IndexOf('\t') >= 0 || (scene == "程序员" && !wrapCode);
    }

    /// <summary>
    /// After trimming, accepts #RGB or #RRGGBB, rgb(r, g, b) and hsl(h, s%, l%), function names
    /// case-insensitive. On failure it returns false with Transparent; alpha is never parsed, so
    /// results are opaque.
    /// </summary>
    internal static bool TryColor(string text, out Color color)
    {
        color = Colors.Transparent;
        string s = (text ?? "").Trim();
        if (s.Length > 128) return false; // 长文本不识别，避免把段落误判为一整个色值
        if (Regex.IsMatch(s, "^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$"))
        {
            color = (Color)ColorConverter.ConvertFromString(s); return true; // 三位简写会按 CSS 扩展成六位
        }
        Match rgb = Regex.Match(s, @"^rgb\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (rgb.Success)
        {
            byte r, g, b;
            // The pattern allows three digits, so a channel such as 300 passes the regex but fails
            // byte.TryParse, and the whole text is rejected.
            if (!byte.TryParse(rgb.Groups[1].Value, out r) || !byte.TryParse(rgb.Groups[2].Value, out g) || !byte.TryParse(rgb.Groups[3].Value, out b)) return false;
            color = Color.FromRgb(r, g, b); return true;
        }
        Match hsl = Regex.Match(s, @"^hsl\(\s*(\d{1,3}(?:\.\d+)?)\s*,\s*(\d{1,3}(?:\.\d+)?)%\s*,\s*(\d{1,3}(?:\.\d+)?)%\s*\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!hsl.Success) return false;
        double h, sat, light;
        if (!double.TryParse(hsl.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out h) || !double.TryParse(hsl.Groups[2].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sat) || !double.TryParse(hsl.Groups[3].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out light) || h > 360 || sat > 100 || light > 100) return false;
        // Hue becomes a sextant 0 to 6 (360 wraps to 0), c is chroma, x the middle component, m
        // the offset added to each channel. Example hsl(120, 100%, 25%): h = 2, c = 0.5, x = 0, m
        // = 0, so the third branch gives (0, 0.5, 0), and 127.5 rounds away from zero to rgb(0,
        // 128, 0).
        h = (h % 360) / 60; sat /= 100; light /= 100;
        double c = (1 - Math.Abs(2 * light - 1)) * sat, x = c * (1 - Math.Abs(h % 2 - 1)), m = light - c / 2;
        byte[] values = (h < 1 ? new[] { c, x, 0d } : h < 2 ? new[] { x, c, 0d } : h < 3 ? new[] { 0d, c, x } : h < 4 ? new[] { 0d, x, c } : h < 5 ? new[] { x, 0d, c } : new[] { c, 0d, x })
            .Select(value => (byte)Math.Max(0, Math.Min(255, Math.Round((value + m) * 255, MidpointRounding.AwayFromZero)))).ToArray();
        color = Color.FromRgb(values[0], values[1], values[2]); return true;
    }

    /// <summary>
    /// "RGB" and "HSL" match exactly and case-sensitively; any other format, null included, gives
    /// uppercase #RRGGBB. Alpha is dropped in every format.
    /// </summary>
    internal static string ColorValue(Color color, string format)
    {
        if (format == "RGB") return string.Format(CultureInfo.InvariantCulture, "rgb({0}, {1}, {2})", color.R, color.G, color.B);
        if (format == "HSL")
        {
            // System.Drawing.Color supplies the HSL parts, where GetBrightness is HSL lightness;
            // each prints with at most one decimal, e.g. pure red gives hsl(0, 100%, 50%).
            var drawingColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            return string.Format(CultureInfo.InvariantCulture, "hsl({0:0.#}, {1:0.#}%, {2:0.#}%)", drawingColor.GetHue(), drawingColor.GetSaturation() * 100, drawingColor.GetBrightness() * 100);
        }
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
    }

    /// <summary>
    /// string.Join treats null elements as empty strings, so a null entry leaves two separators
    /// side by side.
    /// </summary>
    internal static string Merge(string[] texts, string separator)
    {
        return string.Join(separator, texts);
    }
}

/// <summary>
/// Memo of the last search result per clip. An entry is reused only when the terms are equal by
/// ordinal content and each searched field is the same object as when stored, so reassigning a
/// field, even to an equal string, forces a recompute.
/// </summary>
internal static class SearchMatchCache
{
    private sealed class Entry
    {
        internal string[] Terms;
        internal string Source, Text, Alias, OcrSearchText, Note, FavoriteGroup, SnippetLanguage;
        internal bool IsCodeSnippet, Result;
        internal string[] Tags, Files;

        /// <summary>
        /// Strings compare by reference, which is cheap and still catches reassignment; Tags and
        /// Files compare element references against copies taken at store time, so replacing an
        /// element inside the clip's own array is noticed.
        /// </summary>
        internal bool Matches(Clip item, string[] terms)
        {
            return SameTerms(Terms, terms) && IsCodeSnippet == item.IsCodeSnippet && ReferenceEquals(Source, item.Source) && ReferenceEquals(Text, item.Text) && ReferenceEquals(Alias, item.Alias) && ReferenceEquals(OcrSearchText, item.OcrSearchText) && ReferenceEquals(Note, item.Note) && ReferenceEquals(FavoriteGroup, item.FavoriteGroup) && ReferenceEquals(SnippetLanguage, item.SnippetLanguage) && SameArray(Tags, item.Tags) && SameArray(Files, item.Files);
        }
    }
    // 用弱键避免缓存延长 Clip 的生命周期；每个 Clip 只保留最近一次查询的结果。
    private static readonly ConditionalWeakTable<Clip, Entry> entries = new ConditionalWeakTable<Clip, Entry>();

    internal static int Hits { get; private set; }
    internal static int Misses { get; private set; }

    internal static void ResetDiagnostics()
    {
        Hits = 0; Misses = 0;
    }

    /// <summary>
    /// A null clip never matches; a null or empty term list matches any clip.
    /// </summary>
    internal static bool Matches(Clip item, string[] terms)
    {
        if (item == null) return false;
        // 空条件没有计算范围，不能清空上一个搜索的单项缓存。
        if (terms == null || terms.Length == 0) return true;
        Entry entry;
        if (entries.TryGetValue(item, out entry) && entry.Matches(item, terms)) { Hits++; return entry.Result; }

        Misses++;
        bool result = Compute(item, terms ?? new string[0]);
        // The terms array is cloned so a caller editing it in place later cannot make the stored
        // terms look equal to a new query.
        entry = new Entry
        {
            Terms = terms == null ? new string[0] : (string[])terms.Clone(),
            Source = item.Source, Text = item.Text, Alias = item.Alias, OcrSearchText = item.OcrSearchText, Note = item.Note, FavoriteGroup = item.FavoriteGroup, SnippetLanguage = item.SnippetLanguage, IsCodeSnippet = item.IsCodeSnippet, Tags = CloneArray(item.Tags), Files = CloneArray(item.Files), Result = result
        };
        // 字段按引用比较，数组复制一份以识别原地修改。
        entries.Remove(item);
        // Remove comes first because ConditionalWeakTable.Add throws on an existing key; this
        // leaves one entry per clip, so alternating queries on one clip always miss.
        entries.Add(item, entry);
        return result;
    }

    // 缓存未命中时逐字段计算：每个词都须在某一字段中出现。
    private static bool Compute(Clip item, string[] terms)
    {
        // Terms are ANDed and each must be a case-insensitive substring of a single field, so
        // fields are never joined. Favorite group and display language count only for code
        // snippets; file paths are scanned last. An empty list returns true.
        foreach (string term in terms)
        {
            if ((item.Source ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                && (item.Text ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                && (item.Alias ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                && (item.OcrSearchText ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                && (item.Note ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                && !AnyText(item.Tags, term)
                && !(item.IsCodeSnippet && ((item.FavoriteGroup ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    || SnippetCatalog.DisplayLanguage(item).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                bool inFiles = false;
                if (item.Files != null)
                {
                    foreach (string file in item.Files)
                        if ((file ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                        { inFiles = true; break; }
                }
                if (!inFiles) return false;
            }
        }
        return true;
    }

    private static string[] CloneArray(string[] value)
    {
        return value == null ? null : (string[])value.Clone();
    }

    /// <summary>
    /// Ordinal content comparison, so two distinct arrays holding equal terms are the same query;
    /// two nulls are equal, one null is not.
    /// </summary>
    private static bool SameTerms(string[] left, string[] right)
    {
        if (left == null || right == null) return ReferenceEquals(left, right);
        if (left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++)
            if (!string.Equals(left[index], right[index], StringComparison.Ordinal)) return false;
        return true;
    }

    private static bool SameArray(string[] left, string[] right)
    {
        if (left == null || right == null) return ReferenceEquals(left, right);
        if (left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++)
            if (!ReferenceEquals(left[index], right[index])) return false;
        return true;
    }

    private static bool AnyText(string[] values, string term)
    {
        if (values == null) return false;
        foreach (string value in values)
            if ((value ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}

/// <summary>
/// Reports each condition with a label through the callback. Most blocks prime a query, change one
/// field and expect the stale result to be dropped; the last blocks assert the hit and miss
/// counters.
/// </summary>
internal static class SearchMatchCacheChecks
{
    internal static void Run(Action<bool, string> check)
    {
        Clip item = new Clip
        {
            Source = "Browser",
            Text = "Alpha beta",
            Alias = "Prompt",
            OcrSearchText = "ocr text",
            Note = "note",
            Tags = new[] { "tag-only" },
            Files = new[] { @"C:\work.txt" }
        };

        SearchMatchCache.ResetDiagnostics();
        string[] alpha = new[] { "alpha" };
        check(SearchTools.MatchesTerms(item, alpha), "initial match");
        check(SearchTools.MatchesTerms(item, alpha), "same query match");
        check(SearchMatchCache.Hits == 1 && SearchMatchCache.Misses == 1, "same query uses one-item cache");

        string[] browser = new[] { "browser" };
        check(SearchTools.MatchesTerms(item, browser), "source match cached");
        item.Source = "Other";
        check(!SearchTools.MatchesTerms(item, browser), "source mutation invalidates cache");
        item.Source = "Browser";

        string[] prompt = new[] { "prompt" };
        check(SearchTools.MatchesTerms(item, prompt), "alias match cached");
        item.Alias = "Renamed";
        check(!SearchTools.MatchesTerms(item, prompt), "alias mutation invalidates cache");
        item.Alias = "Prompt";

        string[] ocr = new[] { "ocr" };
        check(SearchTools.MatchesTerms(item, ocr), "OCR match cached");
        item.OcrSearchText = "changed";
        check(!SearchTools.MatchesTerms(item, ocr), "OCR mutation invalidates cache");
        item.OcrSearchText = "ocr text";

        string[] note = new[] { "note" };
        check(SearchTools.MatchesTerms(item, note), "note match cached");
        item.Note = "changed";
        check(!SearchTools.MatchesTerms(item, note), "note mutation invalidates cache");
        item.Note = "note";

        string[] tag = new[] { "tag-only" };
        check(SearchTools.MatchesTerms(item, tag), "tag match cached");
        // Changes an element inside the same Tags array, so only the cloned snapshot can reveal
        // the edit.
        item.Tags[0] = "other";
        check(!SearchTools.MatchesTerms(item, tag), "in-place tag mutation invalidates cache");
        item.Tags[0] = "tag-only";

        string[] file = new[] { "work.txt" };
        check(SearchTools.MatchesTerms(item, file), "file match cached");
        item.Files[0] = @"C:\other.txt";
        check(!SearchTools.MatchesTerms(item, file), "in-place file mutation invalidates cache");
        item.Files[0] = @"C:\work.txt";

        item.Text = "Gamma";
        check(!SearchTools.MatchesTerms(item, alpha), "text mutation invalidates cache");

        // 复制出的 Clip 必须有独立的缓存状态，不能借用源项结果。
        Clip copy = item.QueueCopy();
        copy.Text = "Alpha clone";
        check(SearchTools.MatchesTerms(copy, new[] { "alpha" }), "queue clone has independent cache");
        check(!SearchTools.MatchesTerms(item, new[] { "alpha" }), "queue clone does not alter source cache");

        Clip snippet = new Clip
        {
            IsCodeSnippet = true,
            SnippetLanguage = "Python",
            FavoriteGroup = "code-only-group",
            Text = "print(1)"
        };
        string[] snippetLanguage = new[] { SnippetCatalog.DisplayLanguage(snippet) };
        check(SearchTools.MatchesTerms(snippet, snippetLanguage), "snippet language match cached");
        snippet.SnippetLanguage = "JavaScript";
        check(!SearchTools.MatchesTerms(snippet, snippetLanguage), "snippet language change invalidates cache");

        string[] snippetGroup = new[] { "code-only-group" };
        check(SearchTools.MatchesTerms(snippet, snippetGroup), "snippet group match cached");
        snippet.FavoriteGroup = "other-group";
        check(!SearchTools.MatchesTerms(snippet, snippetGroup), "snippet group change invalidates cache");
        snippet.FavoriteGroup = "code-only-group";
        // Re-primes the cache with the restored group so the next check isolates clearing
        // IsCodeSnippet alone.
        SearchTools.MatchesTerms(snippet, snippetGroup);
        snippet.IsCodeSnippet = false;
        check(!SearchTools.MatchesTerms(snippet, snippetGroup), "snippet flag change invalidates cache");

        Clip multi = new Clip { Source = "beta", Text = "Alpha" };
        check(SearchTools.MatchesTerms(multi, new[] { "alpha", "beta" }), "multi-term match across fields");
        check(SearchTools.MatchesTerms(multi, new[] { "ALPHA", "BETA" }), "case-insensitive match");

        Clip separated = new Clip { Text = "Alpha" };
        check(!SearchTools.MatchesTerms(separated, new[] { "alpha", "beta" }), "multi-term search does not cross-field concatenate");

        SearchMatchCache.ResetDiagnostics();
        string[] mutableTerms = new[] { "alpha" };
        SearchTools.MatchesTerms(multi, mutableTerms);
        mutableTerms[0] = "beta";
        // The stored terms are a copy, so editing the caller's array reads as a new query: two
        // misses.
        check(SearchTools.MatchesTerms(multi, mutableTerms), "in-place terms mutation recomputes");
        check(SearchMatchCache.Misses == 2, "terms mutation does not reuse stale result");

        SearchMatchCache.ResetDiagnostics();
        SearchTools.MatchesTerms(multi, SearchTools.Terms("alpha beta"));
        // An equal query built from a distinct string instance still hits, since terms compare by
        // content.
        SearchTools.MatchesTerms(multi, SearchTools.Terms(new string("alpha beta".ToCharArray())));
        check(SearchMatchCache.Hits == 1 && SearchMatchCache.Misses == 1, "equivalent Terms results hit cache");

        SearchMatchCache.ResetDiagnostics();
        SearchTools.MatchesTerms(multi, SearchTools.Terms("cached query"));
        // The empty query returns before the cache, so the third call still finds the first call's
        // entry.
        SearchTools.MatchesTerms(multi, new string[0]);
        SearchTools.MatchesTerms(multi, SearchTools.Terms("cached query"));
        check(SearchMatchCache.Hits == 1 && SearchMatchCache.Misses == 1, "empty scope query does not evict the active search cache");

        SearchMatchCache.ResetDiagnostics();
        SearchTools.MatchesTerms(multi, new[] { "alpha" });
        SearchTools.MatchesTerms(multi, new[] { "beta" });
        SearchTools.MatchesTerms(multi, new[] { "alpha" });
        check(SearchMatchCache.Hits == 0 && SearchMatchCache.Misses == 3, "cache retains only the latest query");
    }
}
