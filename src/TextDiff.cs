/*
 * Line-based diff between two texts, plus {{field}} template filling. Compare builds a
 * longest-common-subsequence table and walks it into DiffLine rows marked "=", "−" or "+", whose
 * Display gives a fixed-width view with both line numbers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Markdig;

namespace BelvoFen
{
    internal sealed class DiffLine
    {
        internal int Left, Right;
        internal string Text;
        public string Kind { get; set; }
        /// <summary>
        /// Line numbers are 1-based; 0 means the line is absent on that side and shows as a dash,
        /// padded to four characters.
        /// </summary>
        public string Display { get { return Kind + "  " + (Left == 0 ? "—" : Left.ToString()).PadLeft(4) + "  " + (Right == 0 ? "—" : Right.ToString()).PadLeft(4) + "  " + Text; } }
    }

    internal static class TextDiff
    {
        internal static List<DiffLine> Compare(string left, string right)
        {
            left = left ?? ""; right = right ?? "";
            if (left.Length + right.Length > 1024 * 1024) throw new ArgumentException("两段文字合计最多1 MB字符。");
            string[] a = left.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string[] b = right.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (a.Length > 2000 || b.Length > 2000) throw new ArgumentException("每段文字最多2000行。");
            int[,] lcs = new int[a.Length + 1, b.Length + 1];
            // lcs[i, j] holds the LCS length of the suffixes a[i..] and b[j..]; the extra last row
            // and column stay 0 as the empty-suffix base case.
            for (int i = a.Length - 1; i >= 0; i--) for (int j = b.Length - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            List<DiffLine> result = new List<DiffLine>();
            int x = 0, y = 0;
            while (x < a.Length || y < b.Length)
            {
                if (x < a.Length && y < b.Length && a[x] == b[y]) { result.Add(new DiffLine { Kind = "=", Left = x + 1, Right = y + 1, Text = a[x] }); x++; y++; }
                else if (x < a.Length && (y == b.Length || lcs[x + 1, y] >= lcs[x, y + 1])) { result.Add(new DiffLine { Kind = "−", Left = x + 1, Text = a[x] }); x++; }
                else { result.Add(new DiffLine { Kind = "+", Right = y + 1, Text = b[y] }); y++; }
            }
            return result;
        }
    }

    internal static class TemplateTools
    {
        /// <summary>
        /// Matches {{name}} of 1 to 40 characters without braces or line breaks; Fields and Fill
        /// both trim the name, so {{ x }} and {{x}} are one field.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{([^{}\r\n]{1,40})\}\}");
        internal static string[] Fields(string text)
        {
            string[] fields = Placeholder.Matches(text ?? "").Cast<Match>().Select(m => m.Groups[1].Value.Trim())
                .Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
            if (fields.Length > 24) throw new ArgumentException("每次最多填写24个不同字段。");
            return fields;
        }
        internal static string Fill(string text, IDictionary<string, string> values)
        {
            // Names missing from values leave the placeholder text as is; a null value becomes
            // empty.
            return Placeholder.Replace(text ?? "", m => values.TryGetValue(m.Groups[1].Value.Trim(), out string value) ? value ?? "" : m.Value);
        }
    }
}
