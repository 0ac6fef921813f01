/*
 * Text tools for tab-separated tables, tags, line cleanup and color themes. TableTools.Parse reads
 * tab-separated text with quoted cells and requires a rectangular grid of at least two columns;
 * IsTable, TryPreviewRows, Transpose and TryClean all go through it, and Escape with SerializeRow
 * write rows back in a form Parse reads. TextTools.Clean tries the table path first and falls back
 * to cleaning line by line. ThemeCatalog holds the fixed theme families and maps unknown keys to
 * the first.
 */
using Markdig;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ZXing;
using ZXing.Rendering;

namespace BelvoFen
{
    internal static class TableTools
    {
        /// <summary>
        /// Tab ends a cell and CR, LF or CRLF ends a row; a quote at the start of a cell opens a
        /// quoted field where a doubled quote stands for one and tabs and line breaks are literal.
        /// Every failure, including the 1 MB, 200-column and 200-row limits, is an
        /// ArgumentException, which the callers catch.
        /// </summary>
        private static List<List<string>> Parse(string input)
        {
            input = input ?? "";
            if (input.Length > 1024 * 1024) throw new ArgumentException("表格最多支持1 MB文字。");
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            // closedQuoted marks a cell whose closing quote was read, so any later character other
            // than a tab or line break is rejected.
            bool quoted = false, closedQuoted = false;
            Action finishCell = () =>
            {
                row.Add(cell.ToString());
                cell.Clear();
                closedQuoted = false;
                if (row.Count > 200) throw new ArgumentException("表格最多200列。");
            };
            Action finishRow = () =>
            {
                finishCell();
                rows.Add(row);
                row = new List<string>();
                if (rows.Count > 200) throw new ArgumentException("表格最多200行。");
            };

            for (int index = 0; index < input.Length; index++)
            {
                char character = input[index];
                if (quoted)
                {
                    if (character == '"')
                    {
                        if (index + 1 < input.Length && input[index + 1] == '"') { cell.Append('"'); index++; }
                        else { quoted = false; closedQuoted = true; }
                    }
                    else cell.Append(character);
                    continue;
                }
                if (character == '\t') finishCell();
                else if (character == '\r' || character == '\n')
                {
                    // A CR directly followed by LF is consumed as one break, so CRLF ends only one
                    // row.
                    if (character == '\r' && index + 1 < input.Length && input[index + 1] == '\n') index++;
                    finishRow();
                }
                else
                {
                    if (closedQuoted) throw new ArgumentException("单元格引号后存在多余字符。");
                    // A quote in the middle of a cell is kept as an ordinary character.
                    if (character == '"' && cell.Length == 0) quoted = true;
                    else cell.Append(character);
                }
            }
            if (quoted) throw new ArgumentException("单元格引号未闭合。");
            // A trailing line break already finished its row, so no empty extra row is added.
            // Example: "a\tb\n" gives one row of two cells. Empty input yields one one-cell row,
            // which the width check rejects.
            if (cell.Length > 0 || row.Count > 0 || closedQuoted || rows.Count == 0) finishRow();

            int width = rows.Max(x => x.Count);
            // Unequal widths throw, so later code can index every row by the first row's columns.
            if (width < 2 || rows.Any(x => x.Count != width)) throw new ArgumentException("请选择至少两列、各行列数一致的制表符表格。");
            return rows;
        }

        /// <summary>
        /// Quotes only values holding a tab, line break or quote, doubling inner quotes, so Parse
        /// reads the same value back.
        /// </summary>
        private static string Escape(string value)
        {
            return value.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0
                ? value
                : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string SerializeRow(IEnumerable<string> row)
        {
            return string.Join("\t", row.Select(Escape));
        }

        internal static bool IsTable(string input)
        {
            if (string.IsNullOrEmpty(input) || input.IndexOf('\t') < 0) return false;
            try { Parse(input); return true; }
            catch (ArgumentException) { return false; }
        }

        internal static bool TryPreviewRows(string input, out List<List<string>> rows)
        {
            rows = null;
            if (string.IsNullOrEmpty(input) || input.IndexOf('\t') < 0) return false;
            try { rows = Parse(input); return true; }
            catch (ArgumentException) { return false; }
        }

        internal static string Transpose(string input)
        {
            List<List<string>> rows = Parse(input);
            // Each output line is one column taken across all rows; Parse has already guaranteed
            // equal widths.
            return string.Join(Environment.NewLine, Enumerable.Range(0, rows[0].Count)
                .Select(column => SerializeRow(rows.Select(line => line[column]))));
        }

        /// <summary>
        /// Returns false for text without tabs, an unknown operation or text that is not a valid
        /// table, letting TextTools.Clean fall back to line cleanup.
        /// </summary>
        internal static bool TryClean(string input, string operation, out string output)
        {
            output = null;
            if (string.IsNullOrEmpty(input) || input.IndexOf('\t') < 0 ||
                (operation != "trim" && operation != "empty" && operation != "unique")) return false;
            List<List<string>> rows;
            try { rows = Parse(input); }
            catch (ArgumentException) { return false; }

            IEnumerable<List<string>> cleaned = rows;
            if (operation == "trim") cleaned = rows.Select(row => row.Select(value => value.Trim()).ToList());
            else if (operation == "empty") cleaned = rows.Where(row => !row.All(string.IsNullOrWhiteSpace));
            else
            {
                // Rows are compared by serialized form, keeping only the first of identical rows;
                // the filter is lazy and depends on being enumerated exactly once by ToList below.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                cleaned = rows.Where(row => seen.Add(SerializeRow(row)));
            }
            List<List<string>> materialized = cleaned.ToList();
            bool unchanged = materialized.Count == rows.Count &&
                materialized.Select((row, index) => row.SequenceEqual(rows[index])).All(x => x);
            // An unchanged table is returned as the exact input, keeping its original line breaks
            // and quoting; otherwise rows are rewritten joined by Environment.NewLine.
            output = unchanged ? input : string.Join(Environment.NewLine, materialized.Select(SerializeRow));
            return true;
        }
    }

    internal static class TagCatalog
    {
        /// <summary>
        /// Trims each tag, drops empty ones and removes case-insensitive duplicates keeping the
        /// first, then throws if the rest break Valid's limits.
        /// </summary>
        internal static string[] Normalize(IEnumerable<string> tags)
        {
            string[] normalized = (tags ?? Enumerable.Empty<string>()).Select(x => (x ?? "").Trim())
                .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (!Valid(normalized)) throw new ArgumentException("每个标签最多 32 字，每条内容最多 24 个标签，不能包含换行。草稿保留。");
            return normalized;
        }

        internal static bool Valid(string[] tags)
        {
            // Null counts as valid; otherwise at most 24 tags, each nonblank, at most 32
            // characters and free of control characters such as line breaks.
            return tags == null || (tags.Length <= 24 && tags.All(x =>
                !string.IsNullOrWhiteSpace(x) && x.Length <= 32 && !x.Any(char.IsControl)));
        }

        internal static bool Same(IEnumerable<string> left, IEnumerable<string> right)
        {
            // Order and case both matter, and null equals an empty sequence.
            return (left ?? Enumerable.Empty<string>()).SequenceEqual(right ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        }
    }

    internal static class TextTools
    {
        internal static string Clean(string text, string operation)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string table;
            if (TableTools.TryClean(text, operation, out table)) return table;
            // The capturing group keeps each break in the result, so lines sit at even indexes and
            // the break after each at the next odd index.
            string[] parts = Regex.Split(text, @"(\r\n|\n|\r)");
            List<string> lines = new List<string>();
            List<string> delimiters = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < parts.Length; index += 2)
            {
                string line = parts[index];
                if (operation == "trim") line = line.Trim();
                else if (operation == "empty" && string.IsNullOrWhiteSpace(line)) continue;
                else if (operation == "unique" && !seen.Add(line)) continue;
                lines.Add(line);
                // Each kept line stores its own following break, so a dropped line takes its break
                // with it.
                delimiters.Add(index + 1 < parts.Length ? parts[index + 1] : "");
            }
            // The last kept line gets no break. Example: "a\r\n\r\nb" with "empty" gives "a\r\nb",
            // and "a\nb\n" with "empty" gives "a\nb".
            return string.Concat(lines.Select((line, i) => line + (i < lines.Count - 1 ? delimiters[i] : "")));
        }
    }
    // User-selectable color families; keywords are search aliases.
    internal sealed class ThemePalette
    {
        /// <summary>
        /// Each color is held as a "#RRGGBB" string.
        /// </summary>
        internal readonly string Background, Top, Card, Control, Selected, Text, Secondary, Border, Focus, Accent, Action, Ink;
        internal ThemePalette(string background, string top, string card, string control, string selected,
            string text, string secondary, string border, string focus, string accent, string action, string ink)
        { Background = background; Top = top; Card = card; Control = control; Selected = selected; Text = text; Secondary = secondary; Border = border; Focus = focus; Accent = accent; Action = action; Ink = ink; }
    }

    internal sealed class ThemeFamily
    {
        internal readonly string Key, Name, Keywords;
        internal readonly ThemePalette Light, Dark;
        internal ThemeFamily(string key, string name, string keywords, ThemePalette light, ThemePalette dark)
        { Key = key; Name = name; Keywords = keywords; Light = light; Dark = dark; }
        internal ThemePalette Palette(bool dark) { return dark ? Dark : Light; }
    }

    internal static class ThemeCatalog
    {
        internal const string Default = "native";
        internal static readonly ThemeFamily[] Families = new[]
        {
            new ThemeFamily("native", "原生", "经典 默认 EcoPaste classic native",
                new ThemePalette("#F5F5F5", "#FFFFFF", "#FFFFFF", "#EAEAEA", "#EEEEEE", "#262626", "#595959", "#DDDDDD", "#999999", "#1677FF", "#0958D9", "#FFFFFF"),
                new ThemePalette("#141414", "#1F1F1F", "#1B1B1B", "#292929", "#252525", "#E6E6E6", "#AAAAAA", "#363636", "#626262", "#3B82F6", "#1668DC", "#FFFFFF")),
            new ThemeFamily("ink", "墨影", "暗黑 极简 纯黑 黑白 monochrome ink",
                new ThemePalette("#F4F4F4", "#FFFFFF", "#FFFFFF", "#E7E7E7", "#E6E6E6", "#202020", "#606060", "#D8D8D8", "#707070", "#404040", "#404040", "#FFFFFF"),
                new ThemePalette("#050505", "#101010", "#131313", "#252525", "#272727", "#EEEEEE", "#AEAEAE", "#303030", "#888888", "#D4D4D4", "#D4D4D4", "#141414")),
            new ThemeFamily("aurora", "极光", "科技 蓝色 青蓝 aurora tech",
                new ThemePalette("#F0F5FA", "#E6EEF6", "#FFFFFF", "#DFE9F1", "#DFEEF6", "#21334A", "#53687C", "#D0DDE9", "#0E7490", "#0E7490", "#0E7490", "#FFFFFF"),
                new ThemePalette("#101722", "#15202E", "#182332", "#233246", "#223A50", "#E8F1FA", "#A8BCD0", "#304459", "#58D2EF", "#58D2EF", "#58D2EF", "#102330")),
            new ThemeFamily("ember", "余晖", "橙光 暖橘 橙色 暖色 amber orange ember",
                new ThemePalette("#FBF7F0", "#F5EDE1", "#FFFDF8", "#EEE2D1", "#FBE9D3", "#382A22", "#79604D", "#E7D8C4", "#B45309", "#B45309", "#B45309", "#FFFFFF"),
                new ThemePalette("#1B1714", "#211B17", "#29211B", "#382C22", "#432D1D", "#F4E8DB", "#C2AC96", "#4A382A", "#F5A45A", "#F5A45A", "#F5A45A", "#2B1706")),
            new ThemeFamily("sprint", "青锋", "运动绿 绿色 青绿 活力 lime green sprint",
                new ThemePalette("#F1F6EF", "#E6F0E1", "#FFFFFF", "#DEECD7", "#E3EFDA", "#213323", "#516A4E", "#D0DFCB", "#3E772E", "#3E772E", "#3E772E", "#FFFFFF"),
                new ThemePalette("#111A16", "#152019", "#1A2720", "#26392C", "#29432E", "#E5F0E5", "#A7BEA6", "#354D3B", "#9CDE72", "#9CDE72", "#9CDE72", "#14200F")),
            new ThemeFamily("gold", "黑金", "黑金色 金色 香槟金 暖金 black gold champagne",
                new ThemePalette("#F8F6F0", "#F0EDE4", "#FFFEFA", "#EAE5D8", "#F0E5CA", "#2C2921", "#6F6550", "#DDD4BF", "#87620F", "#87620F", "#87620F", "#FFFFFF"),
                new ThemePalette("#050505", "#0C0C0C", "#131313", "#1C1C1C", "#242424", "#ECECEC", "#AAAAAA", "#303030", "#D7B66C", "#D7B66C", "#D7B66C", "#111111"))
        };

        internal static ThemeFamily Family(string key)
        {
            // Unknown or null keys fall back to the first family, "native", which is also Default;
            // Normalize and Palette inherit this.
            return Families.FirstOrDefault(x => x.Key == key) ?? Families[0];
        }

        internal static string Normalize(string key) { return Family(key).Key; }
        internal static ThemePalette Palette(string key, bool dark) { return Family(key).Palette(dark); }

        internal static bool Matches(ThemeFamily family, string query)
        {
            // Every space-separated term must occur, ignoring case, in the joined name, key and
            // keywords; an empty query matches every family. Example: "gold 金" matches the gold
            // family.
            return (query ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(term => (family.Name + " " + family.Key + " " + family.Keywords)
                    .IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

}
