using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace BelvoFen
{
    internal sealed class CodeToken
    {
        internal readonly string Text, Kind;
        internal CodeToken(string text, string kind) { Text = text; Kind = kind; }
    }

    internal static class CodeSyntax
    {
        /// <summary>
        /// Guesses a language by ordered regex checks; the first match wins, so order settles
        /// overlaps.
        /// </summary>
        internal static string Language(string text)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0) return "文本";
            // Only the first 16000 characters are inspected to bound regex cost.
            if (value.Length > 16000) value = value.Substring(0, 16000);
            if ((value.StartsWith("{") || value.StartsWith("[")) &&
                (ContentTools.Detect(value) == "JSON" || Regex.IsMatch(value, @"[""\]]\s*[:},\]]"))) return "JSON";
            if (Regex.IsMatch(value, @"(?im)^\s*(?:SELECT\s|INSERT\s+INTO\b|UPDATE\s+\w+\s+SET\b|DELETE\s+FROM\b|CREATE\s+TABLE\b|WITH\s+\w+\s+AS\s*\()")) return "SQL";
            // Strong Python grammar first, so differently indented def/class cannot resemble C#.
            if (Regex.IsMatch(value, @"(?m)^\s*(?:def\s+\w+\s*\(|from\s+\w+\s+import\b|class\s+\w+[^\r\n]*:\s*$|import\s+\w+\s*$)")) return "Python";
            if (Regex.IsMatch(value, @"(?m)^\s*(?:package\s+[\w.]+;|import\s+java\.)")) return "Java";
            // C# comes after Python, so a Python class line ending in a colon is classed as Python
            // first.
            if (Regex.IsMatch(value, @"(?m)^\s*(?:using\s+[\w.]+\s*;|namespace\s+\w+|(?:public|private|internal)\s+(?:static\s+)?(?:class|void|Task|int|string)\b)")) return "C#";
            if (Regex.IsMatch(value, @"(?im)^\s*(?:<!doctype\s+html|<html\b|<div\b|<script\b|<template\b|<\?xml\b)")) return "HTML / XML";
            if (Regex.IsMatch(value, @"(?m)^\s*(?:interface\s+\w+|type\s+\w+\s*=)|(?:const|let)\s+\w+\s*:\s*(?:string|number|boolean)\b")) return "TypeScript";
            // JavaScript follows TypeScript because its keywords also appear in typed code.
            if (Regex.IsMatch(value, @"(?m)\b(?:const|let|function|export|require)\b|=>")) return "JavaScript";
            if (Regex.IsMatch(value, @"(?im)^\s*(?:\$[\w]+\s*=|Get-[\w]+\b|Set-[\w]+\b|Write-Host\b|param\s*\()")) return "PowerShell";
            if (value.StartsWith("#!") || Regex.IsMatch(value, @"(?m)^\s*(?:git|npm|pnpm|yarn|dotnet|pip|docker|curl)\s")) return "Shell";
            if (Regex.IsMatch(value, @"[.#]?[\w-]+\s*\{\s*[\w-]+\s*:")) return "CSS";
            if (Regex.IsMatch(value, @"(?m)^\s*(?:#include\b|int\s+main\s*\(|std::)")) return "C / C++";
            return "代码 / 文本";
        }

        /// <summary>
        /// Splits text into highlight tokens; gaps between matches become Plain tokens, so joining
        /// all Text values gives back the input.
        /// </summary>
        internal static CodeToken[] Tokens(string text, string language)
        {
            text = text ?? "";
            if (language == "纯文本" || language == "Markdown") return new[] { new CodeToken(text, "Plain") };
            // Text over 128 KiB or 4000 lines is returned as one Plain token to keep highlighting
            // fast.
            if (text.Length > 131072 || text.Count(x => x == '\n') > 4000) return new[] { new CodeToken(text, "Plain") };
            // Comment syntax depends on language; JSON has no comment group, so slashes there stay
            // Plain.
            string comment = language == "Python" || language == "PowerShell" || language == "Shell" ? @"(?<Comment>\#[^\r\n]*)|" :
                language == "SQL" ? @"(?<Comment>--[^\r\n]*|/\*[\s\S]*?\*/)|" : language == "JSON" ? "" : @"(?<Comment>//[^\r\n]*|/\*[\s\S]*?\*/|<!--[\s\S]*?-->)|";
            string pattern = comment + @"(?<String>""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'|`(?:\\.|[^`\\])*`)|(?<Number>\b(?:0x[0-9a-fA-F]+|[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)\b)|(?<Word>[\p{L}_$][\p{L}\p{M}\p{N}_$]*)";
            var result = new List<CodeToken>(); int position = 0;
            try
            {
                // A 60 ms match timeout makes a pathological input fall back to a single Plain
                // token instead of stalling.
                foreach (Match match in Regex.Matches(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(60)))
                {
                    if (match.Index > position) result.Add(new CodeToken(text.Substring(position, match.Index - position), "Plain"));
                    string kind = match.Groups["Comment"].Success ? "Comment" :
                        match.Groups["String"].Success ? "String" : match.Groups["Number"].Success ? "Number" :
                        Keywords.Contains(match.Value) ? "Keyword" : "Plain";
                    int next = match.Index + match.Length;
                    while (kind == "String" && language == "JSON" && next < text.Length && char.IsWhiteSpace(text[next])) next++;
                    if (kind == "String" && language == "JSON" && next < text.Length && text[next] == ':') kind = "Property";
                    result.Add(new CodeToken(match.Value, kind));
                    position = match.Index + match.Length;
                }
            }
            catch (RegexMatchTimeoutException) { return new[] { new CodeToken(text, "Plain") }; }
            if (position < text.Length) result.Add(new CodeToken(text.Substring(position), "Plain"));
            return result.ToArray();
        }

        /// <summary>
        /// One keyword set shared across languages, compared case-insensitively so SQL words match
        /// in any case.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(
            ("public private protected internal static readonly class struct interface enum namespace using void string int bool double decimal var new return if else for foreach while do switch case break continue try catch finally throw async await Task null true false this base const let function export default import from as typeof instanceof extends implements package def lambda pass elif None True False with yield except raise self print select from where join left right inner outer on group order by having insert into values update set delete create table drop alter limit and or not is in distinct union all null")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rules and queries for saved code snippets: a snippet is a Clip flagged IsCodeSnippet, with
    /// its title in Alias and its project in FavoriteGroup. No WPF types, so it runs in unit tests.
    /// </summary>
    internal static class SnippetCatalog
    {
        /// <summary>
        /// Explicit tags share the names CodeSyntax.Language guesses, so tagged and detected
        /// snippets meet in one language filter.
        /// </summary>
        internal static readonly string[] Languages = { "自动识别", "纯文本", "Markdown", "C#", "C / C++", "CSS", "HTML / XML", "Java", "JavaScript", "JSON", "PowerShell", "Python", "Shell", "SQL", "TypeScript" };

        /// <summary>A missing or unknown tag means automatic detection.</summary>
        internal static string Language(string tag) => Array.IndexOf(Languages, tag) >= 0 ? tag : "自动识别";

        internal static string DisplayLanguage(Clip item)
        {
            string tag = Language(item.SnippetLanguage);
            return tag == "自动识别" ? CodeSyntax.Language(item.Text) : tag;
        }

        /// <summary>The reason trimmed fields are refused, or null when they are acceptable.</summary>
        private static string Problem(string title, string project, string text)
        {
            if (title.Length == 0 || title.Length > 80 || title.Any(char.IsControl)) return "标题需为 1–80 个字符，不能包含换行。";
            // Same limit as MainWindow.NormalizeFavoriteGroup, repeated so no window type is needed.
            if (project.Length > 32 || project.Any(char.IsControl)) return "项目名称最多32个字符，不能包含换行或控制字符。";
            if (string.IsNullOrWhiteSpace(text) || text.Length > 1024 * 1024) return "代码不能为空，且不能超过 1 MiB。";
            return null;
        }

        /// <summary>
        /// Builds the record to store and never changes original or source. With an original the
        /// result is a revision with the same id and timestamps; otherwise a new favorite that takes
        /// only the source's application, not its rich formats. Code is kept exactly.
        /// </summary>
        internal static Clip Draft(Clip original, Clip source, string title, string project, string language, string text, bool temporary)
        {
            title = (title ?? "").Trim(); project = (project ?? "").Trim();
            string problem = Problem(title, project, text);
            if (problem != null) throw new ArgumentException(problem);
            // TextNoteRevision copies the record and drops its cached fingerprint.
            var snippet = original?.TextNoteRevision(title, text) ?? new Clip { Text = text, Alias = title, Favorite = true };
            if (original == null && source != null) { snippet.Source = source.Source; snippet.SourceIconPng = source.SourceIconPng; }
            snippet.IsCodeSnippet = true; snippet.FavoriteGroup = project; snippet.SnippetLanguage = Language(language);
            snippet.Temporary = temporary || (original ?? source)?.Temporary == true;
            return snippet;
        }

        /// <summary>Ordinary records are valid; a loaded snippet must still meet the draft rules.</summary>
        internal static bool Valid(Clip item) => !item.IsCodeSnippet || Problem((item.Alias ?? "").Trim(), (item.FavoriteGroup ?? "").Trim(), item.Text) == null
            && (item.SnippetLanguage == null || Languages.Contains(item.SnippetLanguage));

        /// <summary>
        /// Ordinary records can be reclaimed, so only important ones and keep (the record a snippet
        /// is saved from) must leave room. The record the candidate replaces, same id, is not counted.
        /// </summary>
        internal static bool Fits(Clip candidate, IEnumerable<Clip> items, Preferences preferences, Clip keep = null)
        {
            var kept = items.Where(x => x.Id != candidate.Id && (x == keep || OperationOptions.Important(x))).ToArray();
            return kept.Length < preferences.MaxItems && kept.Sum(x => x.Bytes) + candidate.Bytes <= preferences.MaxMegabytes * 1048576L;
        }

        /// <summary>
        /// Snippets of a project ("" ungrouped, null all) and displayed language (null all) that
        /// hold every search term, matched like the main history search.
        /// </summary>
        internal static IEnumerable<Clip> Search(IEnumerable<Clip> items, string project, string language, string query)
        {
            var terms = SearchTools.Terms(query);
            return items.Where(x => x.IsCodeSnippet && (project == null || (x.FavoriteGroup ?? "") == project)
                && (language == null || DisplayLanguage(x) == language) && SearchTools.MatchesTerms(x, terms));
        }
    }
}
