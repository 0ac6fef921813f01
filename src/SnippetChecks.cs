/*
 * Exercises code-snippet records end to end: drafting from a history record, revising, searching,
 * validation, classification, capacity checks, vault persistence, pruning, backups and preview
 * language. Each expectation goes to the check callback with a description. Later steps reuse the
 * snippet, source and vault built earlier, so the order matters. A persistence subdirectory under
 * root is emptied and removed at the end.
 */
using System;
using System.IO;
using System.Linq;
namespace BelvoFen
{
    internal static class SnippetChecks
    {
        internal static void Run(Action<bool, string> check, string root)
        {
            // The source carries HTML and a note so the checks can show that a snippet keeps only
            // the code text.
            var source = new Clip
            {
                Text = "// original\r\nconst value = '你好';\n", Source = "VS Code",
                Html = "<pre>original</pre>", Note = "keep"
            };
            // Encoded bytes are captured before drafting; comparing them afterwards shows that
            // Draft left the source record untouched.
            var beforeEncoding = Codec.Encode(source);
            // Title and project are padded with spaces, and the next check expects them trimmed.
            var snippet = SnippetCatalog.Draft(null, source, "  常用函数  ", "  Qu  ", "TypeScript", source.Text, false);
            check(snippet.IsCodeSnippet && snippet.Favorite && snippet.Id != source.Id && snippet.Alias == "常用函数" && snippet.FavoriteGroup == "Qu" && snippet.SnippetLanguage == "TypeScript", "Snippet draft creates a distinct titled project record with an explicit language");
            check(snippet.Text == source.Text && snippet.Html == null && snippet.Rtf == null && Codec.Encode(source).SequenceEqual(beforeEncoding), "Saving a snippet preserves exact code and does not mutate the source record");
            check(snippet.Fingerprint() != source.Fingerprint(), "Snippet identity cannot collide with captured clipboard content");
            // Same title, language and code, but under another project. Its fingerprint must
            // differ so that both records can be kept.
            var otherProject = SnippetCatalog.Draft(null, source, "常用函数", "其他项目", "TypeScript", source.Text, false);
            check(otherProject.Fingerprint() != snippet.Fingerprint(), "Equal code can be retained independently in different projects");

            // Each timestamp gets a distinct tick offset, so the revision check fails if any value
            // loses sub-millisecond precision or is swapped with another.
            snippet.Created = new DateTime(2026, 10, 25, 0, 0, 0, DateTimeKind.Utc).AddTicks(4321);
            snippet.LastCopiedUtc = snippet.Created.AddTicks(1234);
            snippet.LastSentUtc = snippet.Created.AddTicks(2345);
            var originalFingerprint = snippet.Fingerprint();
            // Passing the existing snippet and no source is the revise path. The next check
            // confirms that the stored snippet's text is unchanged.
            var revised = SnippetCatalog.Draft(snippet, null, "改名", "接口", "Python", "def helper():\n    return 1", false);
            check(revised.Id == snippet.Id && revised.Alias == "改名" && revised.SnippetLanguage == "Python" && snippet.Text == source.Text, "Editing a snippet stages new title project language and code without changing the stored original");
            check(revised.Created == snippet.Created && revised.LastCopiedUtc == snippet.LastCopiedUtc && revised.LastSentUtc == snippet.LastSentUtc && revised.Fingerprint() != originalFingerprint, "Snippet revisions retain exact timestamps and recompute the changed content fingerprint");
            // Exactly one result is expected, because the space-separated terms must all match and
            // the project filter excludes otherProject.
            check(SnippetCatalog.Search(new[] { source, snippet, otherProject }, "Qu", "TypeScript", "常用 函数").Single() == snippet, "Snippet filters combine project language and AND search terms");
            check(SnippetCatalog.Search(new[] { snippet, otherProject }, null, null, "其他项目").Single() == otherProject, "Project names participate in snippet search");
            check(SearchTools.Matches(snippet, "Qu TypeScript"), "Main history search indexes snippet project and language metadata");
            check(new DeveloperQuery("Qu TypeScript", DeveloperSearchFlags.WholeWord).Matches(snippet), "Advanced developer search indexes snippet project and language metadata");

            var restored = Codec.Decode<Clip>(Codec.Encode(snippet));
            check(restored.IsCodeSnippet && restored.Alias == snippet.Alias && restored.SnippetLanguage == "TypeScript" && restored.FavoriteGroup == "Qu" && restored.Text == source.Text, "Snippet fields survive legacy-compatible record serialization");
            check(!Codec.Decode<Clip>(Codec.Encode(source)).IsCodeSnippet && SnippetCatalog.Valid(source), "Ordinary historical records stay ordinary and valid");
            // Each tuple is the title, project and code for a draft that is expected to throw
            // ArgumentException. The cases are: an empty title, an 81-character title, a title
            // with a line break, a 33-character project, whitespace-only code, and code one
            // character over 1024 * 1024.
            foreach (var invalid in new[] {
                Tuple.Create(string.Empty, "Qu", "x"), Tuple.Create(new string('a', 81), "Qu", "x"), Tuple.Create("a\nb", "Qu", "x"),
                Tuple.Create("ok", new string('x', 33), "x"), Tuple.Create("ok", "Qu", " "), Tuple.Create("ok", "Qu", new string('x', 1024 * 1024 + 1))
            })
            {
                var rejected = false;
                try { SnippetCatalog.Draft(null, null, invalid.Item1, invalid.Item2, "SQL", invalid.Item3, false); }
                catch (ArgumentException) { rejected = true; }
                check(rejected, "Snippet validation rejects an invalid title project or empty oversized code");
            }
            // Language maps an unrecognized name to the automatic-detection label. A snippet
            // drafted with that label is expected to display the language guessed from its
            // content.
            check(SnippetCatalog.Language("unknown") == "自动识别" && SnippetCatalog.DisplayLanguage(SnippetCatalog.Draft(null, null, "SQL", "", "自动识别", "SELECT id FROM users;", false)) == "SQL", "Automatic language detection remains available beside explicit language tags");
            var colorSnippet = SnippetCatalog.Draft(null, null, "色值常量", "", "CSS", "#fff", false);
            check(!colorSnippet.HasColor && AutoCategories.Code(colorSnippet) && ListPresentation.Type(colorSnippet) == "代码片段", "Explicit snippets remain code even when their content looks like a color");
            var hyperlinkSnippet = SnippetCatalog.Draft(null, null, "接口地址", "Qu", "纯文本", "https://example.com/api", false);
            check(AutoCategories.Code(hyperlinkSnippet) && AutoCategories.Primary(hyperlinkSnippet) == "文字" && ContentOpen.Read(hyperlinkSnippet) == null, "Explicit URL snippets remain code text and cannot turn into automatic open targets");
            // MaxItems of 2 is low enough that capacity depends on which records can be reclaimed.
            var settings = new Preferences { MaxItems = 2, MaxMegabytes = 16 };
            check(SnippetCatalog.Fits(snippet, new[] { source, otherProject }, settings), "Ordinary history can be reclaimed after a successful snippet save");
            // otherProject is a snippet, so clearing its favorite flag must not make it
            // reclaimable; with third added, two snippets already fill the limit.
            otherProject.Favorite = false;
            var third = SnippetCatalog.Draft(null, null, "第三项", "其他项目", "JSON", "{}", false);
            check(!SnippetCatalog.Fits(snippet, new[] { otherProject, third }, settings), "Saved snippets remain protected when computing capacity");
            // Passing source as the last argument reserves its slot, so the same history that fit
            // above no longer fits.
            check(!SnippetCatalog.Fits(snippet, new[] { source, otherProject }, settings, source), "Saving from history reserves capacity for its original source record");

            var directory = Path.Combine(root, "snippet-persistence");
            // A fresh Vault on the same directory is later used to check what was actually
            // persisted.
            var vault = new Vault(directory);
            check(vault.SaveResult(snippet).GetAwaiter().GetResult(), "Snippet saves through the existing encrypted record writer");
            var reloaded = new Vault(directory).Load(new Preferences(), out _).Single();
            check(reloaded.IsCodeSnippet && reloaded.SnippetLanguage == "TypeScript" && reloaded.FavoriteGroup == "Qu" && reloaded.Text == source.Text, "Fresh encrypted vault restores snippet title project language and code");

            var history = new History(vault, new Preferences { MaxItems = 3, Days = 1 });
            history.Items.Add(reloaded);
            // Same text as the snippet, but captured as ordinary clipboard content. The check
            // expects a second item and the snippet's source left unchanged.
            history.Add(new Clip { Text = source.Text, Source = "VS Code" });
            check(history.Items.Count == 2 && reloaded.IsCodeSnippet && reloaded.Source == "VS Code", "Recopying code creates a clipboard record without overwriting the saved snippet");
            // The snippet is unfavorited, backdated beyond the one-day retention, and then saved,
            // so only its snippet status can keep it through Prune.
            reloaded.Favorite = false; reloaded.Created = DateTime.UtcNow.AddDays(-30);
            vault.SaveResult(reloaded).GetAwaiter().GetResult();
            history.Prune(null);
            check(history.Items.Contains(reloaded) && new Vault(directory).Load(new Preferences(), out _).Any(x => x.Id == reloaded.Id), "Code snippets survive automatic expiry even if ordinary favorite state changes");

            var temporary = SnippetCatalog.Draft(null, new Clip { Text = "const t = 1;", Source = "VS Code", Temporary = true }, "临时片段", "Qu", "JavaScript", "const t = 1;", false);
            // Expects the save to succeed without writing a .clip file for a draft whose source
            // was temporary.
            check(vault.SaveResult(temporary).GetAwaiter().GetResult() && temporary.Temporary && !File.Exists(Path.Combine(directory, temporary.Id + ".clip")), "Temporary source snippets remain memory-only");
            // The backup is created and reopened with the same passphrase. Plan against a history
            // holding only source is expected to add both project copies.
            var backup = HistoryBackup.Open(HistoryBackup.Create(new[] { snippet, otherProject }, new Preferences(), "snippet-backup-pass"), "snippet-backup-pass");
            check(backup.Items.All(x => x.IsCodeSnippet) && HistoryBackup.Plan(new[] { source }, backup, new Preferences()).Items.Count == 2, "Encrypted backup retains snippet metadata and distinct project copies");
            check(vault.DeleteResult(snippet.Id).GetAwaiter().GetResult() && !new Vault(directory).Load(new Preferences(), out _).Any(x => x.Id == snippet.Id), "Awaited snippet deletion removes the encrypted record");
            var preview = new CodePreviewView("SELECT id FROM users;", false, () => { }, true, "Python");
            check(preview.CodeLanguage == "Python", "Saved language tags override heuristics in actual code preview");

            // Waits for queued vault writes before deleting, because a non-recursive
            // Directory.Delete throws while any file remains.
            vault.Flush().GetAwaiter().GetResult();
            foreach (var file in Directory.GetFiles(directory)) File.Delete(file);
            Directory.Delete(directory);
        }
    }
}
