/*
 * Runs self-checks on how History handles a clip whose text duplicates one already stored,
 * reporting each outcome through the check callback. The checks use a throwaway vault folder. They
 * confirm that a successful duplicate updates the live item's metadata in place and on disk. A
 * failed save must leave both unchanged. When overlapping or out-of-order completions finish, the
 * version that was actually written must win. The last part calls History's non-public BeginAdd
 * and CompleteAdd through reflection, so the test can decide which of two pending captures fails
 * to save.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BelvoFen {
    internal static class DuplicateSaveChecks {
        internal static void Run(Action<bool, string> check) {
            // A fresh GUID in "N" form gives each run its own folder, so leftovers from earlier
            // runs cannot satisfy a Load check.
            var root = Path.Combine(Path.GetTempPath(), "syberio-duplicate-save-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                var vault = new Vault(root);
                var history = new History(vault, new Preferences());
                // The fixture carries alias, note, tags and favorite grouping, so later checks can
                // tell whether a duplicate overwrote organization fields or only source and time.
                var original = new Clip { Text = "duplicate", Alias = "keep", Note = "note", Tags = new[] { "tag" }, Favorite = true, FavoriteGroup = "group", FavoriteSlot = 2, Created = DateTime.UtcNow.AddMinutes(-1), Source = "first" };
                check(history.AddResult(original).GetAwaiter().GetResult(), "initial duplicate fixture saves");
                var successful = new Clip { Text = original.Text, Created = DateTime.UtcNow, Source = "second" };
                // Single() == original compares references: the duplicate must fold into the
                // existing object rather than add or replace an item.
                check(history.AddResult(successful).GetAwaiter().GetResult() && history.Items.Single() == original,
                    "successful duplicate keeps live identity");
                check(original.Source == "second" && original.Alias == "keep" && original.Note == "note" &&
                    original.Tags.SequenceEqual(new[] { "tag" }) && original.FavoriteGroup == "group",
                    "successful duplicate commits metadata only");
                // A new Vault instance reads from disk, so this checks what was persisted rather
                // than what is cached in memory.
                var disk = new Vault(root).Load(new Preferences(), out _).Single(x => x.Id == original.Id);
                check(disk.Source == "second" && disk.Alias == "keep" && disk.FavoriteGroup == "group",
                    "successful duplicate persists metadata and organization");
                var originalCreated = original.Created;
                var path = Path.Combine(root, original.Id + ".clip");
                // The disk state is captured before the failing save, so the later comparison has
                // a baseline that the failure must not move.
                var snapshot = new Vault(root).Load(new Preferences(), out _).Single(x => x.Id == original.Id);
                // Opening the clip file for reading with FileShare.Read denies other writers, so
                // any save of this clip inside the block is expected to fail.
                using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var failed = new Clip { Text = original.Text, Created = DateTime.UtcNow.AddHours(1), Source = "failed" };
                    // The failed clip is dated one hour ahead. If its metadata leaked in, Created
                    // or Source would differ, so this checks that History applied nothing.
                    var memoryKept = !history.AddResult(failed).GetAwaiter().GetResult() &&
                        original.Created == originalCreated && original.Source == "second";
                    check(memoryKept, "failed duplicate leaves live metadata unchanged");
                }
                var afterFailure = new Vault(root).Load(new Preferences(), out _).Single(x => x.Id == original.Id);
                check(afterFailure.Created == snapshot.Created && afterFailure.Source == snapshot.Source,
                    "failed duplicate leaves disk metadata unchanged");
                var olderSuccess = new Clip { Text = original.Text, Created = DateTime.UtcNow.AddMinutes(1), Source = "overlap-first" };
                var newerSuccess = new Clip { Text = original.Text, Created = DateTime.UtcNow.AddMinutes(2), Source = "overlap-second" };
                // Both adds start before either is awaited. The newer Created must prevail
                // whichever save finishes last.
                var firstTask = history.AddResult(olderSuccess);
                var secondTask = history.AddResult(newerSuccess);
                check(firstTask.GetAwaiter().GetResult() && secondTask.GetAwaiter().GetResult() && original.Source == "overlap-second",
                    "overlapping successful duplicates keep newest metadata");
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var begin = typeof(History).GetMethod("BeginAdd", flags);
                var complete = typeof(History).GetMethod("CompleteAdd", flags);
                Func<string, Clip> beginCapture = source => (Clip)begin.Invoke(history, new object[] {
                    new Clip { Text = original.Text, Source = source, Created = DateTime.UtcNow } });
                Func<Clip, bool, bool> finish = (capture, saved) => (bool)complete.Invoke(history, new object[] { capture, saved });
                // Each pass begins two captures and saves them in the opposite order to their
                // completion. With newerFails true, latest is written while the file is held and
                // fails, and previous then succeeds, so "mixed-older" must win. With newerFails
                // false, the roles swap and "mixed-newer" must win.
                foreach (var newerFails in new[] { true, false }) {
                    var previous = beginCapture("mixed-older");
                    var latest = beginCapture("mixed-newer");
                    var finishFirst = newerFails ? previous : latest;
                    var finishSecond = newerFails ? latest : previous;
                    bool firstSaved;
                    using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        // firstSaved is the result for finishSecond, the write made under the file
                        // lock, so it is always expected to be false.
                        firstSaved = vault.SaveResult(finishSecond).GetAwaiter().GetResult();
                    }
                    var secondSaved = vault.SaveResult(finishFirst).GetAwaiter().GetResult();
                    check(!firstSaved && secondSaved, "mixed duplicate writes report failure and success: newerFails=" + newerFails);
                    // CompleteAdd always runs for latest first and previous second. The saved flag
                    // is routed back to whichever capture it belongs to.
                    var firstCurrent = finish(latest, newerFails ? firstSaved : secondSaved);
                    var secondCurrent = finish(previous, newerFails ? secondSaved : firstSaved);
                    var durable = new Vault(root).Load(new Preferences(), out _).Single(x => x.Id == original.Id);
                    // The two completions must return different values, and both memory and a
                    // fresh disk load must hold the capture whose write succeeded.
                    check(firstCurrent != secondCurrent && original.Source == finishFirst.Source && durable.Source == finishFirst.Source,
                        "mixed duplicate completion keeps successful version in memory and disk: newerFails=" + newerFails);
                    check(original.Favorite && original.Alias == "keep" && original.Note == "note" &&
                        original.Tags.SequenceEqual(new[] { "tag" }),
                        "mixed duplicate completion preserves organization: newerFails=" + newerFails);
                }
            } finally {
                // Cleanup errors are swallowed so that a lingering file handle cannot turn passed
                // checks into an exception.
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
