/*
 * Exercises the on-disk vault, the rules History uses to admit clips, preference saving with
 * clamping, and backup export, planning and import. Each test works in its own temporary folder,
 * which is removed afterwards. Records are planted as protected one-byte files named after the
 * clip Id, so deletion, purge and rollback can be checked by file name alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BelvoFen.Tests
{
    // Under Mono a Clip cannot go through Codec (its serializer reflects over the WPF-typed
    // properties), so these tests reach the vault through the paths that never encode a record.
    public class StorageTests
    {
        const string Secret = "Synthetic backup phrase";
        /// <summary>
        /// Each test gets a fresh unique path, so no test sees another's files; the path is not
        /// created here.
        /// </summary>
        static string Folder() => Path.Combine(Path.GetTempPath(), "StorageTests-" + Guid.NewGuid().ToString("N"));
        static void Drop(string folder) { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        /// <summary>
        /// ageDays backdates Created, which the import plan uses to drop expired clips.
        /// </summary>
        static Clip Text(string text, int ageDays = 0) => new Clip { Text = text, Source = "Synthetic", Created = DateTime.UtcNow.AddDays(-ageDays) };
        static string Record(string folder, Clip clip) => Path.Combine(folder, clip.Id + ".clip");
        /// <summary>
        /// Writes a protected single byte atomically. The content is never read back; only the file
        /// named Id.clip matters.
        /// </summary>
        static void Place(string folder, params Clip[] clips) { foreach (var clip in clips) Vault.Atomic(Record(folder, clip), Vault.Protect(new byte[] { 1 })); }

        [Fact]
        public async Task AddRefusesSecretsExcludedAppsOversizedTextAndAFullHistory()
        {
            var folder = Folder();
            try
            {
                var vault = new Vault(folder);
                // MaxItems = 1 lets a single favourite fill the whole history later in the test.
                var history = new History(vault, new Preferences { MaxItems = 1 });
                // These are refused in turn: text that looks like a secret, a clip from an
                // excluded app, a blank source, and text of MaxItemBytes / 2 + 1 characters, which
                // is over the limit when each character counts as two bytes.
                Assert.False(history.Add(Text("password=hunter2")));
                Assert.False(history.Add(new Clip { Text = "vault entry", Source = "KeePass" }));
                Assert.False(history.Add(new Clip { Text = "no source", Source = " " }));
                Assert.False(history.Add(Text(new string('z', History.MaxItemBytes / 2 + 1))));
                Assert.Empty(history.Items);
                var temporary = new Clip { Text = "temporary", Source = "Synthetic", Temporary = true };
                // A temporary clip is admitted to Items but, as the empty folder after Flush
                // shows, is never written to disk.
                Assert.True(history.Add(temporary));
                Assert.Equal(temporary, history.Items.Single());
                var favorite = Text("favourite"); favorite.Favorite = true;
                // With the only slot held by a favourite, Add has nothing it may evict and
                // refuses.
                history.Items[0] = favorite;
                Assert.False(history.Add(Text("no room beside the favourite")));
                await vault.Flush();
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally { Drop(folder); }
        }

        [Fact]
        public async Task DeletedAndPurgedRecordsLeaveTheFolderButSettingsStay()
        {
            var folder = Folder();
            try
            {
                var vault = new Vault(folder);
                Clip gone = Text("gone"), excluded = Text("excluded"), stays = Text("stays");
                // gone is removed twice, once by the queued Delete and once by DeleteResult, and
                // the second call still reports success. RemoveRecords ignores an Id that has no
                // file.
                Place(folder, gone, excluded, stays);
                vault.Delete(gone.Id);
                Assert.True(await vault.Transaction(() => { vault.RemoveRecords(new[] { excluded.Id, Guid.NewGuid().ToString("N") }); return Task.CompletedTask; }));
                Assert.True(await vault.DeleteResult(gone.Id));
                Assert.Equal(new[] { stays.Id + ".clip" }, Directory.GetFiles(folder).Select(Path.GetFileName));
                // An Id that points outside the folder is rejected.
                Assert.Throws<InvalidDataException>(() => vault.Delete("../settings"));
                // This stray .tmp sits beside a record. PurgeAll must clear it along with the
                // records, while settings.dat, written just before, survives.
                File.WriteAllBytes(Record(folder, gone) + ".tmp", new byte[1]);
                Assert.True(await vault.SavePreferences(new Preferences()));
                vault.PurgeAll(); await vault.Flush();
                Assert.Equal(new[] { "settings.dat" }, Directory.GetFiles(folder).Select(Path.GetFileName));
                Assert.Equal(0, vault.Failures);
            }
            finally { Drop(folder); }
        }

        [Fact]
        public async Task PreferencesRoundTripAndOutOfRangeLimitsAreClamped()
        {
            var folder = Folder();
            try
            {
                var vault = new Vault(folder);
                // An empty folder yields default preferences, with Days 7.
                Assert.Equal(7, vault.LoadPreferences().Days);
                var saved = new Preferences { Days = 30, MaxItems = 500, MaxMegabytes = 256, ExcludedApps = "Keepass", Theme = "深色", SensitiveTextFilter = false,
                    ActionPresets = new System.Collections.Generic.List<TextActionPreset> { new TextActionPreset { Name = "预设", Steps = new[] { "去空行" } } } };
                Assert.True(await vault.SavePreferences(saved));
                // The excluded app name does not appear in settings.dat as UTF-8 text, so the file
                // is not stored in plain form.
                Assert.DoesNotContain("Keepass", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "settings.dat"))));
                var loaded = new Vault(folder).LoadPreferences();
                Assert.Equal((30, 500, 256, "Keepass", "深色", (bool?)false), (loaded.Days, loaded.MaxItems, loaded.MaxMegabytes, loaded.ExcludedApps, loaded.Theme, loaded.SensitiveTextFilter));
                Assert.Equal(new[] { "去空行" }, loaded.ActionPresets.Single().Steps);
                // Below-range limits come back raised: Days 0 to 1, MaxItems 5 to 100 and
                // MaxMegabytes 1 to 16. AdvancedTools true reads back as false, and
                // CompactUiRevision 0 reads back as 1.
                Assert.True(await vault.SavePreferences(new Preferences { Days = 0, MaxItems = 5, MaxMegabytes = 1, AdvancedTools = true, CompactUiRevision = 0 }));
                loaded = vault.LoadPreferences();
                Assert.Equal((1, 100, 16, false, 1), (loaded.Days, loaded.MaxItems, loaded.MaxMegabytes, loaded.AdvancedTools, loaded.CompactUiRevision));
                // Above-range limits come back lowered to 365 days, 1000 items and 2048 megabytes.
                Assert.True(await vault.SavePreferences(new Preferences { Days = 9999, MaxItems = 5000, MaxMegabytes = 99999 }));
                loaded = vault.LoadPreferences();
                Assert.Equal((365, 1000, 2048), (loaded.Days, loaded.MaxItems, loaded.MaxMegabytes));
                // Plain JSON in place of the protected file is refused with an exception rather
                // than replaced by defaults, and the file is kept.
                File.WriteAllBytes(Path.Combine(folder, "settings.dat"), Encoding.UTF8.GetBytes("{\"Days\":3}"));
                Assert.Equal("隐私设置无法解密，已停止启动，原文件保留。", Assert.Throws<InvalidDataException>(() => vault.LoadPreferences()).Message);
                Assert.True(File.Exists(Path.Combine(folder, "settings.dat")));
            }
            finally { Drop(folder); }
        }

        [Fact]
        public async Task AFailedSettingsWriteIsCountedReportedAndTheNextWriteStillRuns()
        {
            var folder = Folder();
            try
            {
                var vault = new Vault(folder);
                string reported = null; vault.Error += message => reported = message;
                // A directory named settings.dat makes the settings write fail.
                var blocker = Directory.CreateDirectory(Path.Combine(folder, "settings.dat"));
                Assert.False(await vault.SavePreferences(new Preferences { Days = 3 }));
                // The failure is counted once and reported through Error with the user-facing
                // message.
                Assert.Equal((1, "本地保存或清理失败，记录已暂停。请检查磁盘和目录权限。"), (vault.Failures, reported));
                blocker.Delete();
                // Once the blocker is gone, the next save runs and leaves no settings.dat.tmp
                // behind.
                Assert.True(await vault.SavePreferences(new Preferences { Days = 3 }));
                Assert.Equal(3, vault.LoadPreferences().Days);
                Assert.False(File.Exists(Path.Combine(folder, "settings.dat.tmp")));
            }
            finally { Drop(folder); }
        }

        [Fact]
        public void BackupExportLeavesOutTemporarySecretAndExcludedRecordsAndKeepsShortcuts()
        {
            var folder = Folder();
            try
            {
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "history.lumabackup");
                var preferences = new Preferences { ResultModifiers = "Alt+Shift", FavoriteModifiers = "Ctrl+Win" };
                // All three clips are left out at export: one is temporary, one looks like a
                // secret and one comes from an excluded app. The backup therefore holds no items
                // and a count of 0.
                var source = new[] { new Clip { Text = "temporary", Source = "Synthetic", Temporary = true }, Text("password=hunter2"), new Clip { Text = "vault entry", Source = "KeePass" } };
                Vault.Atomic(file, HistoryBackup.Create(source.Select(HistoryBackup.Snapshot).ToArray(), preferences, Secret));
                var loaded = HistoryBackup.Open(File.ReadAllBytes(file), Secret);
                Assert.Empty(loaded.Items);
                // ResultModifiers survives the round trip, while FavoriteModifiers Ctrl+Win comes
                // back as Ctrl+Shift.
                Assert.Equal((0, "Alt+Shift", "Ctrl+Shift"), (loaded.Manifest.Count, loaded.Manifest.ResultModifiers, loaded.Manifest.FavoriteModifiers));
                // A passphrase as short as "short" is refused both when creating and when opening
                // a backup.
                Assert.Throws<ArgumentException>(() => HistoryBackup.Create(source, preferences, "short"));
                Assert.Throws<ArgumentException>(() => HistoryBackup.Open(File.ReadAllBytes(file), "short"));
            }
            finally { Drop(folder); }
        }

        [Fact]
        public void DamagedOrWronglyUnlockedBackupsAreRefused()
        {
            var backup = HistoryBackup.Create(new Clip[0], new Preferences(), Secret);
            // A wrong phrase fails decryption. A changed byte at offset 8, a backup one byte
            // short, and bytes that are no backup at all fail as bad data instead.
            Assert.Throws<CryptographicException>(() => HistoryBackup.Open(backup, "Another long phrase"));
            var tampered = (byte[])backup.Clone(); tampered[8] = 0;
            Assert.Throws<InvalidDataException>(() => HistoryBackup.Open(tampered, Secret));
            Assert.Throws<InvalidDataException>(() => HistoryBackup.Open(backup.Take(backup.Length - 1).ToArray(), Secret));
            Assert.Throws<InvalidDataException>(() => HistoryBackup.Open(Encoding.ASCII.GetBytes(new string('x', 200)), Secret));
        }

        [Fact]
        public void ImportPlanSkipsDuplicatesExpiredSecretsAndOverflowAndFreesTakenKeys()
        {
            var existing = Text("existing"); existing.Favorite = true; existing.FavoriteSlot = 2; existing.Note = "原备注";
            var slotted = Text("slotted", 30); slotted.Favorite = true; slotted.FavoriteSlot = 2;
            // Trace with Days 7 and MaxItems 4: the copy of existing and the second fresh are
            // duplicates (2), and the 30-day-old expired clip and api_key=abc are filtered (2).
            // slotted is kept although it is 30 days old, being a favourite. slotted, fresh and
            // overflow then fill the three free places beside existing, so nothing is lost to
            // capacity.
            var backup = new BackupContents { Manifest = new BackupManifest(), Items = new[] { Text("existing"), slotted, Text("fresh"), Text("fresh"), Text("expired", 30), Text("api_key=abc"), Text("overflow", 1) } };
            var plan = HistoryBackup.Plan(new[] { existing }, backup, new Preferences { Days = 7, MaxItems = 4 });
            Assert.Equal(new[] { "slotted", "fresh", "overflow" }, plan.Items.Select(x => x.Text));
            Assert.Equal((2, 2, 0, 1), (plan.Duplicates, plan.Filtered, plan.Capacity, plan.KeyConflicts));
            // slotted wants slot 2, which existing holds, so the imported copy gets slot 0 and one
            // key conflict is counted.
            Assert.Equal(0, plan.Items[0].FavoriteSlot);
            // Planned items are new clips with their own Ids and are never temporary, and the
            // input clips are left unchanged.
            Assert.DoesNotContain(plan.Items, x => backup.Items.Any(b => b.Id == x.Id) || x.Temporary);
            Assert.Equal((2, 2, "原备注"), (slotted.FavoriteSlot, existing.FavoriteSlot, existing.Note));
            // With MaxItems 2 only one place is free beside existing, so slotted takes it and the
            // other two kept candidates count against capacity.
            var full = HistoryBackup.Plan(new[] { existing }, backup, new Preferences { Days = 7, MaxItems = 2 });
            Assert.Equal((1, 2), (full.Items.Count, full.Capacity));
        }

        [Fact]
        public async Task RefusedImportsWriteNothingAndAnInterruptedImportIsRolledBack()
        {
            var folder = Folder();
            try
            {
                var vault = new Vault(folder);
                var existing = Text("existing");
                Place(folder, existing);
                // These are refused in turn: a batch holding an Id already on disk, the same clip
                // twice, a secret-looking text and a temporary clip. Each counts one failure and
                // writes nothing.
                Assert.False(await vault.ImportResult(new[] { Text("new"), existing }));
                var twice = Text("twice");
                Assert.False(await vault.ImportResult(new[] { twice, twice }));
                Assert.False(await vault.ImportResult(new[] { Text("password=hunter2") }));
                Assert.False(await vault.ImportResult(new[] { new Clip { Text = "temporary", Source = "Synthetic", Temporary = true } }));
                Assert.Equal(4, vault.Failures);
                Assert.Equal(new[] { existing.Id + ".clip" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
                var orphan = Text("uncommitted");
                // Simulates an import cut short: a staging folder whose .ids list names orphan,
                // orphan already placed in the main folder, and one staged record.
                var stage = Path.Combine(folder, ".import-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                File.WriteAllBytes(Path.Combine(stage, ".ids"), Vault.Protect(Codec.Encode(new[] { orphan.Id })));
                Place(folder, orphan);
                Place(stage, Text("staged"));
                // Constructing a Vault rolls the leftover import back, deleting the listed record
                // and the staging folder.
                new Vault(folder);
                Assert.Equal(new[] { existing.Id + ".clip" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
            }
            finally { Drop(folder); }
        }
    }
}
