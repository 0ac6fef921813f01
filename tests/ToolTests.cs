/*
 * Checks the snippet catalog, language detection, text presets and developer conversions, link and
 * path opening, per-kind row actions, image size limits and the self-test report. Each test calls
 * the static helpers directly with hand-built clips and preferences, so no window or clipboard is
 * involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelvoFen.Tests
{
    public class ToolTests
    {
        [Fact]
        public void SnippetDraftTrimsFieldsKeepsCodeAndRefusesBadFields()
        {
            var source = new Clip { Text = "  const x = 1;\r\n", Source = "VS Code", Html = "<pre>x</pre>", Temporary = true };
            // Draft trims the alias and group and swaps the unlisted language Rust for 自动识别. It
            // keeps the text exactly, takes Source and Temporary from the source clip, drops Html
            // and gives a new Id.
            var snippet = SnippetCatalog.Draft(null, source, "  工具  ", " Qu ", "Rust", source.Text, false);
            Assert.True(snippet.IsCodeSnippet && snippet.Favorite && snippet.Temporary);
            Assert.Equal(("工具", "Qu", "自动识别", "VS Code", source.Text), (snippet.Alias, snippet.FavoriteGroup, snippet.SnippetLanguage, snippet.Source, snippet.Text));
            Assert.Null(snippet.Html);
            Assert.NotEqual(source.Id, snippet.Id);
            // Revising an existing snippet keeps its Id and Temporary flag and leaves the earlier
            // object's Text as it was.
            var revised = SnippetCatalog.Draft(snippet, null, "改名", "", "Python", "def f():\n    pass", false);
            Assert.Equal(snippet.Id, revised.Id);
            Assert.Equal("  const x = 1;\r\n", snippet.Text);
            Assert.True(revised.Temporary);
            // A newline in the alias or a tab in the group is refused.
            var refused = Assert.Throws<ArgumentException>(() => SnippetCatalog.Draft(null, null, "a\nb", "", "SQL", "x", false));
            Assert.Equal("标题需为 1–80 个字符，不能包含换行。", refused.Message);
            Assert.Throws<ArgumentException>(() => SnippetCatalog.Draft(null, null, "ok", "a\tb", "SQL", "x", false));
        }

        [Fact]
        public void LoadedSnippetsMustStillMeetTheDraftRules()
        {
            var good = SnippetCatalog.Draft(null, null, "ok", "", "SQL", "SELECT 1", false);
            Assert.True(SnippetCatalog.Valid(good));
            // A clip that is not a snippet passes even with empty fields. A snippet fails on an
            // unlisted language, a blank alias or null text.
            Assert.True(SnippetCatalog.Valid(new Clip { Text = "", Alias = "" }));
            Assert.False(SnippetCatalog.Valid(new Clip { IsCodeSnippet = true, Alias = "ok", Text = "x", SnippetLanguage = "Rust" }));
            Assert.False(SnippetCatalog.Valid(new Clip { IsCodeSnippet = true, Alias = " ", Text = "x" }));
            Assert.False(SnippetCatalog.Valid(new Clip { IsCodeSnippet = true, Alias = "ok", Text = null }));
        }

        [Fact]
        public void SnippetSearchFiltersProjectDisplayedLanguageAndEveryTerm()
        {
            var sql = SnippetCatalog.Draft(null, null, "查询用户", "", "自动识别", "SELECT id FROM users;", false);
            var tagged = SnippetCatalog.Draft(null, null, "查询订单", "后端", "SQL", "orders", false);
            var python = SnippetCatalog.Draft(null, null, "查询脚本", "后端", "Python", "print(1)", false);
            var items = new[] { new Clip { Text = "SELECT id FROM users;" }, sql, tagged, python };
            // The plain clip with the same SQL text is never found, because it is not a snippet.
            // sql, drafted as 自动识别, matches the SQL filter through the language shown for it, and
            // python is dropped by language.
            Assert.Equal(new[] { sql, tagged }, SnippetCatalog.Search(items, null, "SQL", "查询").ToArray());
            // An empty group selects only ungrouped snippets, while a null group or language
            // applies no filter.
            Assert.Equal(new[] { sql }, SnippetCatalog.Search(items, "", null, "").ToArray());
            // Terms split on spaces must all match, and only tagged has 订单.
            Assert.Equal(new[] { tagged }, SnippetCatalog.Search(items, "后端", null, "查询 订单").ToArray());
            Assert.Equal("SQL", SnippetCatalog.DisplayLanguage(sql));
        }

        [Fact]
        public void SnippetFitsCountsOnlyImportantRecordsTheKeptSourceAndBytes()
        {
            var settings = new Preferences { MaxItems = 2, MaxMegabytes = 1 };
            var candidate = new Clip { Text = "new", IsCodeSnippet = true };
            var ordinary = new Clip { Text = "a" }; var pinned = new Clip { Text = "b", Pinned = true };
            // Only the pinned clip counts toward MaxItems 2, so adding the candidate makes two.
            Assert.True(SnippetCatalog.Fits(candidate, new[] { ordinary, pinned, new Clip { Text = "c" } }, settings));
            // Passing ordinary as the kept source counts it too, making three.
            Assert.False(SnippetCatalog.Fits(candidate, new[] { ordinary, pinned }, settings, ordinary));
            var replaced = new Clip { Id = candidate.Id, Text = "old", Favorite = true };
            // replaced shares the candidate's Id, so it is replaced rather than added and the
            // count stays at two.
            Assert.True(SnippetCatalog.Fits(candidate, new[] { replaced, pinned }, settings, replaced));
            // 524288 characters is 1 MiB at two bytes each, which together with the pinned record
            // goes over MaxMegabytes 1.
            Assert.False(SnippetCatalog.Fits(new Clip { Text = new string('x', 524288) }, new[] { pinned }, settings));
        }

        [Fact]
        public void LanguageDetectionResolvesOverlapsInOrder()
        {
            // Blank text gives 文本, and text with no code markers, the last case, gives the mixed
            // fallback.
            Assert.Equal("文本", CodeSyntax.Language("  \n"));
            // Overlaps are settled by order. A Python class header beats C#, a WITH query is SQL,
            // and a type annotation makes TypeScript rather than JavaScript. package, with or
            // without a public class, stays Java.
            Assert.Equal("Python", CodeSyntax.Language("class Foo(Base):\n    pass"));
            Assert.Equal("C#", CodeSyntax.Language("public class Foo { }"));
            Assert.Equal("SQL", CodeSyntax.Language("with t as (select 1) select * from t"));
            Assert.Equal("TypeScript", CodeSyntax.Language("const name: string = 'a';"));
            Assert.Equal("JavaScript", CodeSyntax.Language("const f = () => 1;"));
            Assert.Equal("PowerShell", CodeSyntax.Language("$path = Get-Location"));
            Assert.Equal("Shell", CodeSyntax.Language("git status"));
            Assert.Equal("CSS", CodeSyntax.Language(".card { color: red; }"));
            Assert.Equal("C / C++", CodeSyntax.Language("#include <stdio.h>"));
            Assert.Equal("Java", CodeSyntax.Language("package demo.app;"));
            Assert.Equal("Java", CodeSyntax.Language("package demo.app;\n\npublic class Main { }"));
            Assert.Equal("代码 / 文本", CodeSyntax.Language("今天天气不错"));
        }

        [Fact]
        public void PresetRunsStepsInOrderAndNamesTheFailingStep()
        {
            var clean = new TextActionPreset { Name = "整理", Steps = new[] { "清理首尾空白", "去空行", "逐行去重", "Base64 编码" } };
            // Trace: trimming each line gives a, empty, a, b. Dropping the empty line and the
            // repeated a leaves a\nb, which is then Base64-encoded.
            Assert.Equal(DeveloperTools.Base64("a\nb", true), PresetTools.Apply(" a \n\n a\nb ", clean));
            var broken = new TextActionPreset { Name = "坏", Steps = new[] { "清理首尾空白", "JSON 格式化" } };
            var failure = Assert.Throws<PresetStepException>(() => PresetTools.Apply(" not json ", broken));
            // StepIndex counts from 0, while the message numbers the step from 1.
            Assert.Equal(1, failure.StepIndex);
            Assert.Equal("第2步“JSON 格式化”不适用于当前内容或格式无效，原文未改变。", failure.Message);
            // An unknown step name fails at index 0, and a null text with a null preset gives an
            // empty string.
            Assert.Equal(0, Assert.Throws<PresetStepException>(() => PresetTools.Apply("x", new TextActionPreset { Steps = new[] { "删除一切" } })).StepIndex);
            Assert.Equal("", PresetTools.Apply(null, null));
        }

        [Fact]
        public void DeveloperConversionsRoundTripAndRefuseBadInput()
        {
            // Compacting removes whitespace between tokens but keeps it inside strings.
            Assert.Equal("{\"a\":[1,\" x \"]}", DeveloperTools.Apply("{ \"a\" : [ 1, \" x \" ] }", "jsoncompact"));
            // URL encoding percent-encodes the space and the UTF-8 bytes of 你 but leaves ~ as it
            // is.
            Assert.Equal("a%20%E4%BD%A0~", DeveloperTools.Apply("a 你~", "urlencode"));
            Assert.Equal("a 你~", DeveloperTools.Apply("a%20%E4%BD%A0~", "urldecode"));
            // A Base64 round trip keeps both the CRLF and the non-ASCII text.
            Assert.Equal("你好\r\n", DeveloperTools.Apply(DeveloperTools.Apply("你好\r\n", "base64encode"), "base64decode"));
            // A truncated escape and a byte that is not valid UTF-8 are both refused with the same
            // message.
            foreach (var bad in new[] { "%4", "%FF" })
                Assert.Equal("无效的百分号编码。", Assert.Throws<ArgumentException>(() => DeveloperTools.Apply(bad, "urldecode")).Message);
            // A lone surrogate cannot be encoded, and an unknown operation name is refused.
            Assert.Throws<ArgumentException>(() => DeveloperTools.Apply("\ud800", "base64encode"));
            Assert.Throws<ArgumentException>(() => DeveloperTools.Apply("x", "rot13"));
        }

        [Fact]
        public void ContentOpeningChecksPass()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Run reports each check's result and name, and a false result fails this test under
            // that name.
            try { ContentOpeningChecks.Run((ok, name) => Assert.True(ok, name), root); }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void OpeningRefusesSnippetsSpacedUrlsAndAMissingTarget()
        {
            // Snippets are never opened, and a URL containing a space is refused.
            Assert.Null(ContentOpen.Read(new Clip { Text = "https://example.test", IsCodeSnippet = true }));
            Assert.Null(ContentOpen.Read(new Clip { Text = "https://example.test/a b" }));
            // A file clip gives a local target, not a web one.
            Assert.False(ContentOpen.Read(new Clip { Files = new[] { "C:\\a.txt" } }).Web);
            // A file URI is percent-decoded once, so %2520 becomes a literal %20 in the path.
            Assert.Equal("C:\\a%20b.txt", ContentOpen.Read(new Clip { Text = "file:///C:/a%2520b.txt" }).Value);
            // A local .bat needs confirmation even with a trailing dot and space, while a web link
            // to an .exe does not.
            Assert.True(ContentOpen.NeedsConfirmation(new ContentTarget(false, "C:\\run.bat . ")));
            Assert.False(ContentOpen.NeedsConfirmation(new ContentTarget(true, "https://example.test/run.exe")));
            // A null target gives null and an error message for the user.
            Assert.Null(ContentOpen.Prepare(null, false, out var error));
            Assert.Equal("所选内容不是可打开的链接或路径。", error);
        }

        [Fact]
        public void RowActionsFollowSceneDefaultsUntilAKindIsCustomised()
        {
            var p = new Preferences();
            // With nothing customised, actions come from the scene and the kind, and an unknown
            // scene gets a fallback set.
            Assert.Equal(new[] { "copy", "snippet", "queue", "favorite" }, OperationOptions.RowActions(p, "程序员", "文字"));
            Assert.Equal(new[] { "copy", "preview", "reference", "favorite" }, OperationOptions.RowActions(p, "设计师", "图片"));
            Assert.Equal(new[] { "copy", "preview", "ocr", "favorite" }, OperationOptions.RowActions(p, "未知", "图片"));
            // Trace of the saved list: open and ocr are not allowed for text, and the second
            // delete and unknown are dropped. After delete, copy, pin and plain the list is full
            // at four, so queue is left out.
            OperationOptions.SetActions(p, "文字", new List<string> { "open", "delete", "delete", "ocr", "unknown", "copy", "pin", "plain", "queue" });
            // An empty list is kept as a customisation, so files get no row actions whatever the
            // scene.
            OperationOptions.SetActions(p, "文件", new List<string>());
            Assert.Equal(new[] { "delete", "copy", "pin", "plain" }, OperationOptions.RowActions(p, "程序员", "文字"));
            // Links were not customised, so they still follow the scene defaults.
            Assert.Equal(new[] { "open", "copy", "queue", "favorite" }, OperationOptions.RowActions(p, "程序员", "链接"));
            Assert.Empty(OperationOptions.RowActions(p, null, "文件"));
            // Setting null removes the customisation, and the scene default returns.
            OperationOptions.SetActions(p, "文字", null);
            Assert.Equal(new[] { "copy", "plain", "queue", "favorite" }, OperationOptions.RowActions(p, "日常办公", "文字"));
        }

        [Fact]
        public void EachKindAllowsOnlyItsOwnActions()
        {
            // A Png makes the clip an image even when its text is a URL.
            Assert.Equal("图片", OperationOptions.Kind(new Clip { Text = "https://example.test", Png = new byte[] { 1 } }));
            Assert.DoesNotContain("open", OperationOptions.Allowed("文字"));
            Assert.Contains("open", OperationOptions.Allowed("链接"));
            Assert.Equal(new[] { "copy", "preview", "ocr", "reference", "queue", "favorite", "pin", "delete" }, OperationOptions.Allowed("图片"));
            Assert.Equal(new[] { "copy", "plain", "open", "preview", "queue", "favorite", "pin", "delete" }, OperationOptions.Allowed("文件"));
            // Every scene's defaults must be a subset of what their kind allows.
            foreach (var scene in new[] { "设计师", "程序员" })
                Assert.All(new[] { "文字", "图片", "文件", "链接" }, kind => Assert.Subset(new HashSet<string>(OperationOptions.Allowed(kind)), new HashSet<string>(OperationOptions.Defaults(kind, scene))));
        }

        [Fact]
        public void ImageSizeIsBoundedPerSideAndByArea()
        {
            // 8192 × 1953 = 15,998,976 is within 16 million, while 8192 × 1954 = 16,007,168 is
            // over. Sides of 0 or 8193 are out of range.
            ImageExportTools.ValidateSize(8192, 1953);
            foreach (var size in new[] { (0, 10), (8193, 1), (8192, 1954) })
                Assert.Equal("宽高需为1–8192像素，总像素不超过1600万。", Assert.Throws<ArgumentException>(() => ImageExportTools.ValidateSize(size.Item1, size.Item2)).Message);
        }

        [Fact]
        public void SelfTestWritesALineForEveryCheckAndFailsWhenOneFails()
        {
            var report = Path.GetTempFileName();
            try
            {
                int result = SelfTest.Run(report);
                var lines = File.ReadAllLines(report);
                // Each line is PASS or FAIL, then a space, then a name ending in Checks, then a
                // colon.
                Assert.All(lines, line => Assert.Matches(@"^(PASS|FAIL) \w+Checks: ", line));
                // A suite that throws still leaves its FAIL line, so all sixteen suites report.
                Assert.Equal(16, lines.Select(x => x.Split(':')[0].Substring(5)).Distinct().Count());
                // Substring(5) above strips the PASS or FAIL prefix to get the suite name. The
                // return value must be 1 when any line is FAIL and 0 otherwise.
                Assert.Equal(lines.Any(x => x.StartsWith("FAIL")) ? 1 : 0, result);
            }
            finally { File.Delete(report); }
        }
    }
}
