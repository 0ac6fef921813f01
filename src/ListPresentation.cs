/*
 * Derives list-row presentation from a clip: it detects whether a clip holds a local path and
 * splits it into leaf and parent names, builds a relative age line with flag labels, and picks a
 * type label that also selects the icon. The checks reach these through the Clip list properties
 * and also confirm that presenting a clip leaves its serialized bytes and fingerprint unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BelvoFen
{
    internal static class ListPresentation
    {
        internal static string PathValue(Clip item)
        {
            // File references carry the selected folder first, while plain text
            // may contain a path sentence. Only inspect the text fallback when
            // no file list is present to avoid JSON parsing on every list bind.
            if (item.Png != null) return null;
            // Uses the first file reference when one exists; otherwise the whole trimmed text is
            // the candidate.
            string value = item.Files != null ? item.Files.FirstOrDefault() : (item.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Strips one pair of surrounding quotes, as copied paths often carry them.
            if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
            // Control characters mean multi-line or tabbed text, which is never treated as a path.
            if (value.IndexOfAny(new[] { '\r', '\n', '\t', '\0' }) >= 0) return null;
            // Accepts a drive form such as C:\ or C:/ and paths starting with a slash or
            // backslash, which includes UNC paths; a URL matches neither and yields null.
            bool drive = value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/');
            bool rooted = value.StartsWith("\\") || value.StartsWith("/");
            return drive || rooted ? value : null;
        }

        /// <summary>
        /// For \\server\share\folder\ it trims to …folder and returns "folder"; a bare root such as
        /// C:\ or \ trims to "C:" or empty, so the original value is returned.
        /// </summary>
        internal static string PathName(string value)
        {
            string trimmed = value.TrimEnd('\\', '/');
            int i = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            if (trimmed.Length == 0 || (trimmed.Length == 2 && trimmed[1] == ':')) return value;
            return trimmed.Substring(i + 1);
        }
        /// <summary>
        /// C:\a gives C:\, \a gives \, and a value with no separator is returned unchanged.
        /// </summary>
        internal static string Parent(string value)
        {
            string trimmed = value.TrimEnd('\\', '/');
            int i = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            if (i < 0) return value;
            if (i == 0) return trimmed.Substring(0, 1);
            if (i == 2 && trimmed[1] == ':') return trimmed.Substring(0, 3);
            return trimmed.Substring(0, i);
        }
        internal static string CompactMeta(Clip item, DateTime now)
        {
            // Expects now in UTC; a future creation time clamps to zero minutes and shows the
            // "just now" text.
            double age = Math.Max(0, (now - item.Created.ToUniversalTime()).TotalMinutes);
            // The cut-offs are 60 minutes, 1440 minutes (one day) and 10080 minutes (one week);
            // older items show a local month-day date, and 8 minutes gives "8 分钟前".
            string when = age < 1 ? "刚刚" : age < 60 ? ((int)age) + " 分钟前" : age < 1440 ? ((int)(age / 60)) + " 小时前" : age < 10080 ? ((int)(age / 1440)) + " 天前" : item.Created.ToLocalTime().ToString("MM-dd");
            return item.Source + " · " + when + Flags(item);
        }
        /// <summary>
        /// The shortcut slot label appears only on a favorite whose slot is above zero.
        /// </summary>
        internal static string Flags(Clip item) => (item.Temporary ? " · 临时" : "") + (item.Favorite ? " · 收藏" : "") + (item.Pinned ? " · 置顶" : "") + (item.Favorite && item.FavoriteSlot > 0 ? " · 固定 " + item.FavoriteSlot : "");
        internal static string Type(Clip item)
        {
            // The order decides ties: a code snippet wins over everything, and a color wins over
            // file, link and code.
            if (item.IsCodeSnippet) return "代码片段";
            string category = AutoCategories.Primary(item);
            if (category == "图片") return "图片";
            if (item.HasColor) return "颜色";
            // A file category with a file list gets the file label; one derived from text gets the
            // path label.
            if (category == "文件") return item.Files != null ? "文件" : "路径";
            if (category == "链接") return "链接";
            if (AutoCategories.Code(item)) return "代码";
            return AutoCategories.Rich(item) ? "富文本" : "文字";
        }
        internal static Geometry Icon(Clip item)
        {
            switch (Type(item))
            {
                // Colors get an empty geometry; both code labels share one icon, and any unknown
                // label falls back to the text icon.
                case "颜色": return Geometry.Empty;
                case "路径": return DesignIcons.Folder;
                case "文件": return DesignIcons.File;
                case "链接": return DesignIcons.Link;
                case "代码": case "代码片段": return DesignIcons.Code;
                case "图片": return DesignIcons.Photo;
                default: return DesignIcons.Text;
            }
        }
    }
    internal static class ListPresentationChecks
    {
        internal static void Run(Action<bool, string> check)
        {
            var now = DateTime.UtcNow;
            var path = new Clip { Text = @"C:\Users\Synthetic\Downloads\Compressed\WindowTop-App-5.32", Source = "Synthetic", Created = now.AddMinutes(-8) };
            var encoded = Codec.Encode(path);
            var fingerprint = path.Fingerprint();
            check(path.ListTitle == "WindowTop-App-5.32" && path.ListSubtitle == "Downloads › Compressed", "Path summary foregrounds leaf and nearby parent");
            path.SearchQuery = "Synthetic"; check(path.ListSubtitle.Contains("Synthetic"), "Ancestor search exposes matching path context");
            path.SearchQuery = "";
            var icon = path.ListIcon; check(icon.IsFrozen && path.ListType == "路径", "Path icon is a cached frozen vector");
            check(Codec.Encode(path).SequenceEqual(encoded) && path.Fingerprint() == fingerprint, "Presentation does not alter serialized content or identity");
            path.Favorite = true; path.FavoriteSlot = 4; check(path.ListSubtitle.Contains("固定 4"), "Path presentation retains stable favorite shortcut label");
            path.Favorite = false; path.FavoriteSlot = 0;
            check(ListPresentation.PathName(@"C:\") == @"C:\" && ListPresentation.PathName(@"\\server\share\folder\") == "folder", "Root and UNC trailing separators retain meaningful names");
            check(new Clip { Text = "\"D:\\交付 素材\\最终稿.fig\"" }.ListTitle == "最终稿.fig", "Quoted Unicode path displays filename");
            check(new Clip { Text = "https://example.invalid/a/b" }.ListType == "链接", "URL is not mistaken for local path");
            check(new Clip { Text = "C:\\folder\nnext" }.ListType == "文字", "Multiline content is not truncated as a path");
            var refs = new Clip { Files = new[] { @"C:\素材\封面.png", @"C:\素材\图标.svg" }, Kind = "文件" };
            check(refs.ListTitle == "封面.png 等 2 项" && refs.Files.Length == 2, "Multi-file reference keeps original files and visible count");
            // A creation time one hour in the future must still read as "just now", not as a
            // negative age.
            check(ListPresentation.CompactMeta(path, now).Contains("8 分钟前") && ListPresentation.CompactMeta(new Clip { Created = now.AddHours(1) }, now).Contains("刚刚"), "Relative time handles age and future clock safely");
            path.Alias = "窗口工具"; check(path.ListTitle == "窗口工具" && path.Text.EndsWith("5.32"), "Favorite alias does not rewrite output");
            path.SearchQuery = "Synthetic"; check(path.ListDetail.Contains("Synthetic"), "Selected search result retains matching ancestor or source");
            var original = new Clip { Text = "original invoice details", Alias = "常用回复", SearchQuery = "invoice" }; check(original.ListTitle.Contains("invoice"), "Searching original content is visible behind a favorite alias");
            check(new Clip { Text = "function run() {\n  return 1;\n}" }.ListType == "代码", "Code icon is distinct without normalizing code");
        }
    }
}
