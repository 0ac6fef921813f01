/*
 * Checks source-icon lookup: resolving a process image path, rejecting non-local or bare paths,
 * keeping the icon when history merges a duplicate capture, clearing it when the source
 * application changes, letting queue snapshots keep their own icon, and invalidating the cache on
 * clear. The history and queue steps run in order on the same record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelvoFen
{
    internal static class SourceIconChecks
    {
        internal static void Run(Action<bool, string> check, string root)
        {
            using (var current = Process.GetCurrentProcess())
            {
                var expected = Native.ProcessImagePath((uint)current.Id);
                // The image path's file name must equal the running process name, ignoring case.
                check(!string.IsNullOrEmpty(expected) && string.Equals(Path.GetFileNameWithoutExtension(expected), current.ProcessName, StringComparison.OrdinalIgnoreCase), "Source icon lookup uses limited process query for executable identity");
            }
            check(Native.ProcessImagePath(0) == null, "Invalid source process has no executable identity");
            // "C:app.exe" is drive-relative: its root "C:" has length 2, so LocalExecutable
            // rejects it.
            check(!SourceIcons.LocalExecutable(@"\\server\share\app.exe") && !SourceIcons.LocalExecutable("app.exe") && !SourceIcons.LocalExecutable(@"C:app.exe"), "Source icons never query network or relative executable paths");
            check(SourceIcons.ReadForSource(@"C:\synthetic\app.exe") == null && SourceIcons.ReadForSource(" ") == null, "Legacy source lookup rejects paths and empty names");

            var history = new History(new Vault(root), new Preferences());
            var icon = EcoUpgradeChecks.IconFixture();
            var first = new Clip { Text = "source icon duplicate fixture", Source = "SyntheticIcons", Temporary = true, SourceIconPng = icon };
            history.Add(first);
            var fingerprint = first.Fingerprint();
            // A lower-case source still counts as the same application, so the duplicate merges
            // into first and its icon is kept.
            history.Add(new Clip { Text = first.Text, Source = "syntheticicons", Temporary = true });
            check(history.Items.Count == 1 && first.SourceIconPng.SequenceEqual(icon), "Repeated capture from the same application retains a known icon");
            check(first.Fingerprint() == fingerprint && first.Text == "source icon duplicate fixture", "Icon retention does not change content or fingerprint");

            var queue = new PasteQueue();
            // The queue snapshot is taken now, while first still holds the icon and the source
            // text from the second capture.
            queue.Add(first);
            history.Add(new Clip { Text = first.Text, Source = "DifferentSyntheticApplication", Temporary = true });
            check(first.SourceIconPng == null && first.Source == "DifferentSyntheticApplication", "Changed source cannot inherit the previous application's icon");
            queue.SyncMetadata(first);
            check(queue.Items.Single().Source == "syntheticicons" && queue.Items.Single().SourceIconPng.SequenceEqual(icon), "Queued snapshot keeps its own source icon when duplicate history changes application");

            // Revision changes on Clear, so a ReadFile that started before it will neither cache
            // nor return its result.
            var revision = SourceIcons.Revision;
            SourceIcons.Clear();
            check(SourceIcons.Revision != revision, "Privacy clear invalidates in-flight source icon updates");
        }
    }
}
