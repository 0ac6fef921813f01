/*
 * Runs self-checks on content opening. Synthetic clips go through ContentOpen.Read, Prepare and
 * NeedsConfirmation, and each expectation is reported through check(passed, description). root
 * must be an existing writable directory, because a real file is created there for the
 * existence-dependent cases.
 */
using System;
using System.IO;

namespace BelvoFen
{
    internal static class ContentOpeningChecks
    {
        internal static void Run(Action<bool, string> check, string root)
        {
            // Each probe wraps the text in a fresh Clip, so only Text takes part.
            Func<string, ContentTarget> read = text => ContentOpen.Read(new Clip { Text = text });
            var query = read("https://example.test/search?q=设计&sort=recent#top");
            check(query != null && query.Web && query.Value.Contains("&sort=recent"), "HTTP URL preserves query and fragment as a single target");
            string error;
            // The error out-parameter is reused across the Prepare calls below and is reassigned
            // by each one.
            var web = ContentOpen.Prepare(query, false, out error);
            check(web.UseShellExecute && web.Arguments == "" && error == null, "Web target uses default association without command arguments");
            check(ContentOpen.Prepare(query, true, out error) == null && error != null, "Web target has no local reveal action");
            // Each of these script schemes, shell or settings URIs, command lines, relative or
            // device paths, streams, wildcards and embedded line breaks must make Read return
            // null.
            foreach (var unsafeTarget in new[] { "javascript:alert(1)", "mailto:user@example.test", "shell:startup",
                "ms-settings:display", "cmd.exe /c echo x", "relative.txt", "C:relative.txt", "\\relative.txt",
                "\\\\?\\C:\\a.txt", "\\\\.\\C:\\a.txt", "C:\\a.txt:stream", "C:\\a\\*.txt", "https://example.test\nextra" })
                check(read(unsafeTarget) == null, "Unsupported or ambiguous opening target is rejected: " + unsafeTarget.Replace('\n', ' '));
            check(ContentOpen.Read(new Clip { Files = new[] { "C:\\a.txt", "C:\\b.txt" } }) == null,
                "Multi-file record does not silently open only its first file");
            check(ContentOpen.Read(new Clip { Text = "https://example.test", Png = new byte[] { 1 } }) == null,
                "Image captions never become launch targets");
            // The name mixes spaces, ';', '&', '%' and non-ASCII text. The file is written so that
            // Prepare's existence check passes.
            var exact = Path.Combine(root, "打开 ; & 100%20,测试.txt");
            File.WriteAllText(exact, "Synthetic open target");
            var quoted = read("\"" + exact + "\"");
            check(quoted != null && quoted.Value == exact, "Quoted path preserves Unicode spaces percent signs and shell metacharacters literally");
            var file = ContentOpen.Prepare(quoted, false, out error);
            check(file.FileName == exact && file.Arguments == "" && file.UseShellExecute && !ContentOpen.NeedsConfirmation(quoted),
                "Document opens by exact filename without invoking a command interpreter");
            var reveal = ContentOpen.Prepare(quoted, true, out error);
            check(Path.GetFileName(reveal.FileName) == "explorer.exe" && reveal.Arguments == "/select,\"" + exact + "\"", "Reveal request quotes one complete literal path");
            var folder = read(root);
            check(ContentOpen.Prepare(folder, false, out error).FileName == root && !ContentOpen.NeedsConfirmation(folder), "Directory opens directly through the default file manager");
            // '%' is escaped before spaces. In the other order, each "%20" would be re-escaped to
            // "%2520" and fail to map back.
            var uri = "file:///" + exact.Replace('\\', '/').Replace("%", "%25").Replace(" ", "%20");
            check(read(uri).Value == exact, "Explicit file URI maps to its original local path");
            check(read("\\\\server\\share\\资料.txt") != null, "UNC paths are recognized without probing the network during list rendering");
            // A path under root that was never written must fail in Prepare with an error naming
            // the missing target.
            check(ContentOpen.Prepare(read(Path.Combine(root, "missing.txt")), false, out error) == null && error.Contains("不存在"), "Missing path returns an actionable error before launching");
            // Confirmation depends on the extension alone, case-insensitively and including a
            // trailing dot, since none of these files exist.
            foreach (var extension in new[] { ".EXE", ".cmd", ".ps1", ".lnk", ".url", ".reg", ".py", ".exe." })
                check(ContentOpen.NeedsConfirmation(read(Path.Combine(root, "synthetic" + extension))),
                    "Executable script or shortcut requires confirmation: " + extension);
            var clip = new Clip { Text = exact, Favorite = true, FavoriteSlot = 3 };
            // The fingerprint is taken before Read so any change to content fields would show as a
            // different hash.
            var hash = clip.Fingerprint();
            ContentOpen.Read(clip);
            check(clip.Text == exact && clip.Fingerprint() == hash && clip.FavoriteSlot == 3,
                "Opening target parsing does not mutate clipboard content or stable favorite key");
        }
    }
}
