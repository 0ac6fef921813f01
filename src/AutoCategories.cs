/*
 * Sorts clipboard clips into filter categories from their content, not from their stored Kind.
 * Primary gives each clip one main category: files, image, text, color or link, in a fixed order
 * of precedence. Rich and Code add detail categories on top of that. Matches maps a filter name to
 * these tests, and SceneFilter and MenuFilters choose which detail filter each scene promotes.
 * AutoCategoryChecks drives all of this through a callback and, at the end, through
 * History.Search. It also checks that classifying a clip never changes the clip's encoded bytes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelvoFen
{
    internal static class AutoCategories
    {
        /// <summary>
        /// AutoCategoryChecks asserts the exact order of both arrays.
        /// </summary>
        internal static readonly string[] PrimaryFilters = { "全部", "文字", "图片", "文件", "链接", "历史", "收藏" };
        internal static readonly string[] DetailFilters = { "富文本", "代码", "颜色" };

        /// <summary>
        /// Any scene other than the two named falls back to 文字, which is not in DetailFilters.
        /// </summary>
        internal static string SceneFilter(string scene)
        {
            if (scene == "设计师") return "颜色";
            if (scene == "程序员") return "代码";
            return "文字";
        }

        /// <summary>
        /// Leaves out the scene's promoted filter: two entries for 设计师 or 程序员, and all three for
        /// any other scene, whose fallback 文字 is not a detail filter.
        /// </summary>
        internal static string[] MenuFilters(string scene)
        {
            return DetailFilters.Where(x => x != SceneFilter(scene)).ToArray();
        }

        /// <summary>
        /// The first test that passes wins, so files beat an image, an image beats color text, and
        /// color beats link detection. An empty Files array doesn't count as files.
        /// </summary>
        internal static string Primary(Clip item)
        {
            if (item.Files != null && item.Files.Length != 0) return "文件";
            if (item.Png != null) return "图片";
            if (item.IsCodeSnippet && DeveloperTools.IsText(item)) return "文字";
            if (item.HasColor) return "颜色";
            // Texts longer than 65519 characters skip ContentOpen.Read and stay 文字.
            if ((item.Text ?? "").Length <= 65519)
            {
                ContentTarget target = ContentOpen.Read(item);
                // A target that is not web counts as a file. The checks expect this for local and
                // UNC paths, even when they don't exist.
                if (target != null) return target.Web ? "链接" : "文件";
            }
            return "文字";
        }

        /// <summary>
        /// Files must be null, not just empty. Whitespace-only Html and Rtf don't count.
        /// </summary>
        internal static bool Rich(Clip item)
        {
            return item.Png == null && item.Files == null &&
                (!string.IsNullOrWhiteSpace(item.Html) || !string.IsNullOrWhiteSpace(item.Rtf));
        }

        /// <summary>
        /// Only clips whose primary category is 文字 and that are not colors can be code. This keeps
        /// paths, links, images and colors out.
        /// </summary>
        internal static bool Code(Clip item)
        {
            if (Primary(item) != "文字" || item.HasColor) return false;
            if (item.IsCodeSnippet && DeveloperTools.IsText(item)) return true;

            string text = (item.Text ?? "").Trim();
            // Because && binds tighter than ||, this accepts text wrapped in either {} or []. The
            // check runs before truncation, so JSON with a 6000-character value still passes.
            if (text.StartsWith("{") && text.EndsWith("}") || text.StartsWith("[") && text.EndsWith("]")) return true;
            // Caps the text for the two regexes, which each have a 40 ms timeout.
            if (text.Length > 4096) text = text.Substring(0, 4096);

            text = Regex.Replace(text, "^\\s*(?:(?://[^\\r\\n]*(?:\\r?\\n|$))|/\\*[\\s\\S]*?\\*/\\s*)+", "",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(40)).TrimStart();
            // Needs a listed keyword at the very start with a word boundary after it, in any
            // letter case, or a leading #include or #!.
            return Regex.IsMatch(text,
                "^(?:(?:function|const|let|var|class|public|private|protected|def|import|from|using|namespace|interface|enum|async|export|package|SELECT|INSERT|UPDATE|DELETE|CREATE)\\b|#include\\b|#!)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(40));
        }

        /// <summary>
        /// Any filter name not listed falls through to an exact match against the clip's stored
        /// Kind.
        /// </summary>
        internal static bool Matches(Clip item, string filter)
        {
            switch (filter)
            {
                case "全部":
                    return true;
                case "收藏":
                    return item.Favorite;
                case "历史":
                    // The total is compared as a long. The checks rely on this, since two
                    // int.MaxValue counts must not wrap.
                    return OperationOptions.TotalUses(item) >= 2L;
                case "文字":
                case "图片":
                case "文件":
                case "链接":
                    return Primary(item) == filter;
                case "富文本":
                    return Rich(item);
                case "代码":
                    return Code(item);
                case "颜色":
                    return item.HasColor;
                default:
                    return item.Kind == filter;
            }
        }
    }

    /// <summary>
    /// Checks the categorisation through a callback that takes a pass flag and a description. root
    /// is only used to build the Vault behind the History used near the end.
    /// </summary>
    internal static class AutoCategoryChecks
    {
        internal static void Run(Action<bool, string> check, string root)
        {
            Clip favorite = new Clip { Text = "普通说明", Kind = "文字", Favorite = true, FavoriteSlot = 3 };
            Clip code = new Clip { Text = "function alpha() {\n  return 1;\n}", Kind = "文字" };
            Clip rich = new Clip { Text = "加粗文字", Html = "<b>加粗文字</b>", Rtf = "{\\rtf1 text}" };
            Clip color = new Clip { Text = "#176229" };
            Clip path = new Clip { Text = "C:\\分类验收\\missing.txt", Kind = "文字" };
            Clip files = new Clip { Files = new[] { "C:\\分类验收\\a.png", "C:\\分类验收\\b.png" }, Kind = "文字" };
            Clip link = new Clip { Text = "https://example.test/alpha", Kind = "文字", Html = "<a>alpha</a>" };
            Clip image = new Clip { Png = ImageWorkflowChecks.QrFixture(), Kind = "文字", Text = "240 × 240", Html = "<img>" };
            Clip[] all = { favorite, code, rich, color, path, files, link, image };
            // Encodes every fixture before any check, so the last check can prove that classifying
            // left each clip byte-for-byte unchanged.
            byte[][] before = all.Select(x => Codec.Encode<Clip>(x)).ToArray();

            check(AutoCategories.PrimaryFilters.SequenceEqual(new[] { "全部", "文字", "图片", "文件", "链接", "历史", "收藏" }) &&
                AutoCategories.DetailFilters.SequenceEqual(new[] { "富文本", "代码", "颜色" }),
                "Primary and detailed category order is fixed");
            check(AutoCategories.SceneFilter("设计师") == "颜色" && AutoCategories.SceneFilter("程序员") == "代码" && AutoCategories.SceneFilter("日常办公") == "文字",
                "Daily mode reuses text while design and programming retain their promoted categories");
            check(new[] { "设计师", "程序员", "日常办公" }.All(x =>
                    AutoCategories.MenuFilters(x).Length == (x == "日常办公" ? 3 : 2) && !AutoCategories.MenuFilters(x).Contains(AutoCategories.SceneFilter(x))),
                "Promoted category is not duplicated in the filter menu");
            check(new[] { "设计师", "程序员", "日常办公" }.All(x => AutoCategories.MenuFilters(x).Contains("富文本")),
                "Rich text remains in the search-row filter menu for every scene");
            check(AutoCategories.Primary(path) == "文件" && AutoCategories.Primary(files) == "文件",
                "Text paths and file references share the file category without requiring file existence");
            check(AutoCategories.Primary(link) == "链接" && AutoCategories.Primary(image) == "图片",
                "Legacy kind fields do not prevent content-based URL or image classification");
            check(new[] { favorite, code, rich }.All(x => AutoCategories.Matches(x, "文字")) && !AutoCategories.Matches(color, "文字"),
                "Text category includes ordinary, code and rich text while excluding independent colors");
            // Every fixture must match exactly one of the five content filters, colors included.
            check(all.All(x => new[] { "文字", "图片", "文件", "链接", "颜色" }.Count(f => AutoCategories.Matches(x, f)) == 1),
                "Each record belongs to exactly one primary content category including colors");
            check(AutoCategories.Rich(rich) && AutoCategories.Rich(link) && !AutoCategories.Rich(image) && !AutoCategories.Rich(files),
                "Rich text is a textual format attribute and excludes images and file drops");
            check(!AutoCategories.Rich(new Clip { Text = "plain", Html = " ", Rtf = "" }), "Empty format metadata is not rich text");
            check(AutoCategories.Code(code) && code.ListType == "代码" && rich.ListType == "富文本", "Filter classification and row type labels agree");

            foreach (string fixture in new[] { "def alpha():\n  return 1", "SELECT name FROM entries", "#include <stdio.h>", "{\"name\":1}", "[1,2,3]" })
                check(AutoCategories.Code(new Clip { Text = fixture }), "Local code recognition supports fixture: " + fixture.Split('\n')[0]);

            check(AutoCategories.Code(new Clip { Text = "{\"payload\":\"" + new string('x', 6000) + "\"}" }),
                "Long JSON remains code when prefix inspection is bounded");
            check(!AutoCategories.Code(favorite) && !AutoCategories.Code(color) && !AutoCategories.Code(path) && !AutoCategories.Code(link) && !AutoCategories.Code(image),
                "Code filter does not absorb ordinary text colors paths URLs or images");
            check(AutoCategories.Matches(color, "颜色") && !AutoCategories.Matches(new Clip { Text = "#176229 is a color" }, "颜色"),
                "Color classification requires a complete valid color value");

            // Each valid color value must land in 颜色 and not 文字, even with Kind, Html and Rtf set.
            // It must also keep its favorite flag and encoded bytes.
            foreach (string value in new[] { "rgb(23, 67, 254)", "rgb(0, 0, 0)", "#176229", "#fff", "hsl(240, 100%, 50%)", "  rgb(23, 67, 254)  " })
            {
                Clip sample = new Clip { Text = value, Kind = "文字", Html = "<span>" + value + "</span>", Rtf = "{\\rtf1 color}", Favorite = true };
                byte[] encoded = Codec.Encode<Clip>(sample);
                check(AutoCategories.Primary(sample) == "颜色" && sample.ListType == "颜色" && AutoCategories.Matches(sample, "颜色") && !AutoCategories.Matches(sample, "文字"),
                    "Recognized color is excluded from text even with legacy kind and rich formats: " + value);
                check(AutoCategories.Matches(sample, "全部") && AutoCategories.Matches(sample, "收藏") && Codec.Encode<Clip>(sample).SequenceEqual(encoded),
                    "Independent color retains original content, formats and favorite membership: " + value);
            }

            // Color text inside a sentence, and out-of-range rgb or hsl values, stay plain text.
            foreach (string value in new[] { "颜色为 rgb(23, 67, 254)", "#176229 is a color", "rgb(256, 0, 0)", "hsl(240, 101%, 50%)" })
                check(AutoCategories.Matches(new Clip { Text = value }, "文字") && !AutoCategories.Matches(new Clip { Text = value }, "颜色"),
                    "Descriptions and invalid color values remain text: " + value);

            check(!AutoCategories.Matches(new Clip { Png = image.Png, Text = "rgb(0, 0, 0)" }, "颜色") &&
                !AutoCategories.Matches(new Clip { Files = files.Files, Text = "#fff" }, "颜色"),
                "Image and file payloads retain precedence over incidental color text");
            check(AutoCategories.Primary(new Clip { Text = "javascript:alert(1)", Kind = "链接" }) == "文字",
                "Unsupported protocol text is not promoted to the website category");
            check(AutoCategories.Primary(new Clip { Text = "\\\\unavailable-server\\share\\a.txt" }) == "文件",
                "UNC classification is lexical and does not need a reachable server");
            check(!AutoCategories.Matches(new Clip { UseCount = 0 }, "历史") && !AutoCategories.Matches(new Clip { CopyCount = 1 }, "历史"),
                "History excludes fewer than two uses");
            check(AutoCategories.Matches(new Clip { UseCount = 2 }, "历史") && AutoCategories.Matches(new Clip { CopyCount = 2 }, "历史") &&
                AutoCategories.Matches(new Clip { UseCount = 1, CopyCount = 1 }, "历史"),
                "History counts copy and paste together at the two-use boundary");
            check(AutoCategories.Matches(new Clip { UseCount = int.MaxValue, CopyCount = int.MaxValue }, "历史"), "History count does not overflow");

            // Runs the same rules through History.Search on the fixtures, covering the category
            // filter combined with a keyword.
            History history = new History(new Vault(root), new Preferences());
            history.Items.AddRange(all);
            check(!history.Search("", "文字").Contains(color) && ReferenceEquals(history.Search("", "颜色").Single(), color) && history.Search("", "全部").Contains(color),
                "Actual history search separates color from text without losing the record");
            check(history.Search("", "富文本").Count() == 2 && history.Search("", "富文本").Select(x => x.Id).Distinct().Count() == 2,
                "Multiple rich formats never duplicate a record in search results");
            check(history.Search("alpha", "文件").Count() == 0 && ReferenceEquals(history.Search("alpha", "代码").Single(), code),
                "Keyword search stays inside the selected automatic category");
            check(ReferenceEquals(history.Search("", "收藏").Single(), favorite) && favorite.FavoriteSlot == 3,
                "Favorites and fixed slots remain independent of automatic categories");
            check(all.Select((x, i) => Codec.Encode<Clip>(x).SequenceEqual(before[i])).All(x => x),
                "Classification does not alter saved content formats or original kind fields");
        }
    }
}
