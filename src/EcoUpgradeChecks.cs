/*
 * Runs self-checks over clip metadata, backups, vault imports and drag export, reporting each
 * result through the check callback. Run builds one rich text clip with a generated icon, an image
 * clip and a temporary clip. It pushes them through serialization, privacy rules, encrypted backup
 * creation and opening, and merge planning. It then commits the merged items into a vault folder
 * under root and simulates an interrupted import. Finally it exports drag data through temporary
 * files. Cleanup removes the two folders Run writes under root.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BelvoFen {
    internal static class EcoUpgradeChecks {
        /// <summary>
        /// Deletes only the fixed subfolders, and only under a root named SyberioTest- followed by 32
        /// hex digits, so a wrong path cannot remove unrelated folders.
        /// </summary>
        internal static void Cleanup(string root) {
            // The full path is resolved before matching, so relative segments cannot slip a
            // different folder past the name test.
            var resolved = Path.GetFullPath(root);
            if (!Regex.IsMatch(Path.GetFileName(resolved), "^SyberioTest-[a-f0-9]{32}$"))
                throw new InvalidOperationException("Unexpected test cleanup root");
            foreach (var name in new[] { "eco-import", "eco-drag" }) {
                var target = Path.GetFullPath(Path.Combine(resolved, name));
                // The trailing separator in the prefix keeps a sibling such as the root name plus
                // extra characters from passing the containment test.
                if (!target.StartsWith(resolved + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Test cleanup outside root");
                if (Directory.Exists(target)) Directory.Delete(target, true);
            }
        }
        internal static byte[] IconFixture() {
            // A 32 by 32 Bgra32 bitmap needs a stride of 32 × 4 = 128 bytes and 4096 bytes in
            // total, all set to 170. Freezing it lets the image be encoded and shared without
            // thread affinity.
            var image = BitmapSource.Create(32, 32, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                Enumerable.Repeat((byte)170, 32 * 32 * 4).ToArray(), 32 * 4);
            image.Freeze();
            return ImageEdits.Encode(image);
        }
        internal static void Run(Action<bool, string> check, string root) {
            var plain = new Clip { Source = "Synthetic", Text = "ECO_BACKUP_PAYLOAD_CANARY_A", Html = "<b>ECO_BACKUP_PAYLOAD_CANARY_A</b>",
                Note = "品牌主视觉 · 最终稿", Alias = "交付入口", Favorite = true, Pinned = true, FavoriteGroup = "项目资料",
                FavoriteSlot = 3, SourceIconPng = IconFixture() };
            // A record holding only Text and Source stands in for stored data that lacks the newer
            // fields, which must decode as null.
            var legacy = Codec.Decode<Clip>(Encoding.UTF8.GetBytes("{\"Text\":\"legacy\",\"Source\":\"Synthetic\"}"));
            check(legacy.Note == null && legacy.SourceIconPng == null && MainWindow.NormalizeDensity(null) == "紧凑",
                "Legacy records and preferences keep compatible metadata and compact density");
            var roundTrip = ClipRecordReader.Decode(Codec.Encode(plain));
            check(roundTrip.Note == plain.Note && roundTrip.SourceIconPng.SequenceEqual(plain.SourceIconPng),
                "Notes and source icons round trip in encrypted-record-compatible serialization");
            check(plain.HasSourceIcon && plain.SourceIcon.PixelWidth == 32 && !legacy.HasSourceIcon,
                "Source icon decodes at native resolution and old source has safe fallback");
            // Seventy zero bytes are not a decodable image, so HasSourceIcon is expected to report
            // false instead of throwing.
            Clip bad = new Clip { SourceIconPng = new byte[70] };
            check(!bad.HasSourceIcon, "Invalid cached icon safely falls back");
            // The fingerprint is taken before the note change and copy feedback, so equality
            // afterwards shows that neither feeds the identity.
            var signature = plain.Fingerprint();
            plain.Note = "备注可搜索"; plain.ShowCopied();
            check(plain.Fingerprint() == signature && SearchTools.Matches(plain, "备注可搜索"),
                "Note and ephemeral feedback do not alter output identity");
            plain.ClearCopied();
            check(!plain.Copied && plain.CopyIcon == DesignIcons.Copy, "Cleared feedback restores original copy icon");
            // The flag is the second argument. The favorite plain clip needs confirmation when it
            // is false and not when it is true, while the unpinned, non-favorite legacy clip needs
            // none.
            check(MainWindow.NeedsRemovalConfirmation(new[] { plain }, false) && !MainWindow.NeedsRemovalConfirmation(new[] { legacy }, false) &&
                !MainWindow.NeedsRemovalConfirmation(new[] { plain }, true), "Favorite history removal is protected without treating queue removal as history deletion");
            check(MainWindow.NeedsRemovalConfirmation(new[] { new Clip { Pinned = true } }, false) &&
                MainWindow.NeedsRemovalConfirmation(new[] { legacy, legacy }, true), "Pinned records and batch removal require explicit confirmation");
            // Each sample is a known prefix padded with repeated letters to a plausible length, so
            // no real credential appears here.
            check(Privacy.Sensitive("ghp_" + new string('a', 40)) && Privacy.Sensitive("xoxb-" + new string('b', 25)) &&
                Privacy.Sensitive("ASIA" + new string('A', 16)), "Known GitHub Slack and temporary AWS credentials are rejected by default");
            check(!Privacy.Safe(new Clip { Text = "ordinary", Note = "password=synthetic-only-value" }), "Secret protection includes notes");
            var image = new Clip { Kind = "图片", Source = "Synthetic", Png = ImageWorkflowChecks.QrFixture(), Text = "240 × 240", Note = "二维码截图", Favorite = true };
            var temporary = new Clip { Text = "TEMPORARY_CANARY", Source = "Synthetic", Temporary = true };
            var preferences = new Preferences { ResultModifiers = "Alt+Shift", FavoriteModifiers = "Ctrl+Alt" };
            var source = new[] { plain, image, temporary };
            // The source holds three clips, but the temporary one is expected to be left out,
            // which is why the opened backup must contain two items.
            var encrypted = HistoryBackup.Create(source, preferences, "Synthetic backup phrase 2026");
            // The ciphertext is searched as UTF-8 text for the canary strings. Finding either
            // would mean some payload was stored unencrypted.
            check(!Encoding.UTF8.GetString(encrypted).Contains(plain.Text) && !Encoding.UTF8.GetString(encrypted).Contains(plain.Note),
                "Backup ciphertext does not contain plaintext canaries");
            var imported = HistoryBackup.Open(encrypted, "Synthetic backup phrase 2026");
            check(imported.Items.Length == 2 && imported.Items.All(x => x.Text != temporary.Text),
                "Encrypted backup excludes temporary history and does not include queue state");
            var text = imported.Items.Single(x => x.Png == null);
            var png = imported.Items.Single(x => x.Png != null);
            check(text.Note == plain.Note && text.Alias == plain.Alias && text.FavoriteGroup == plain.FavoriteGroup &&
                text.FavoriteSlot == 3 && text.Pinned && text.Html == plain.Html && text.SourceIconPng.SequenceEqual(plain.SourceIconPng),
                "Backup preserves rich content notes groups pinned state fixed slot and source icon");
            check(png.Png.SequenceEqual(image.Png) && imported.Manifest.ResultModifiers == "Alt+Shift" && imported.Manifest.FavoriteModifiers == "Ctrl+Alt",
                "Backup preserves original image bytes and optional modifier metadata");
            bool wrongRejected = false;
            try { HistoryBackup.Open(encrypted, "Incorrect synthetic password"); }
            catch (System.Security.Cryptography.CryptographicException) { wrongRejected = true; }
            check(wrongRejected, "Incorrect backup password is rejected before parsing records");
            var tampered = (byte[])encrypted.Clone();
            // Flipping one bit at offset 50 alters the encrypted body, and opening must fail with
            // CryptographicException rather than return altered records.
            tampered[50] ^= 1;
            wrongRejected = false;
            try { HistoryBackup.Open(tampered, "Synthetic backup phrase 2026"); }
            catch (System.Security.Cryptography.CryptographicException) { wrongRejected = true; }
            check(wrongRejected, "Ciphertext modification fails authentication");
            // Offset 28 is expected to be covered by authentication as well, so this bit flip must
            // also raise CryptographicException.
            tampered = (byte[])encrypted.Clone(); tampered[28] ^= 1;
            wrongRejected = false;
            try { HistoryBackup.Open(tampered, "Synthetic backup phrase 2026"); }
            catch (System.Security.Cryptography.CryptographicException) { wrongRejected = true; }
            check(wrongRejected, "IV header modification also fails authentication");
            // Zeroing offset 8 must raise InvalidDataException, not CryptographicException, so the
            // value is rejected before any key is derived from it.
            tampered = (byte[])encrypted.Clone(); tampered[8] = 0;
            wrongRejected = false;
            try { HistoryBackup.Open(tampered, "Synthetic backup phrase 2026"); }
            catch (InvalidDataException) { wrongRejected = true; }
            check(wrongRejected, "Untrusted KDF parameters are bounded before deriving keys");
            wrongRejected = false;
            // Dropping only the final byte must already count as invalid data.
            try { HistoryBackup.Open(encrypted.Take(encrypted.Length - 1).ToArray(), "Synthetic backup phrase 2026"); }
            catch (InvalidDataException) { wrongRejected = true; }
            check(wrongRejected, "Truncated backup cannot be accepted");
            wrongRejected = false;
            // Creation itself must refuse a short phrase with ArgumentException, so no backup
            // exists to open.
            try { HistoryBackup.Create(source, preferences, "short"); }
            catch (ArgumentException) { wrongRejected = true; }
            check(wrongRejected, "Short backup password cannot create an unprotected export");
            var existing = new Clip { Source = "Synthetic", Text = "existing must remain", Favorite = true, FavoriteSlot = 3, Note = "原备注" };
            // The existing clip and the imported text clip both use FavoriteSlot 3. The plan
            // reports one key conflict, gives the imported copy slot 0 and leaves the existing
            // clip at 3 with its note.
            var merge = HistoryBackup.Plan(new[] { existing }, imported, new Preferences());
            check(merge.Items.Count == 2 && merge.KeyConflicts == 1 && merge.Items.Single(x => x.Png == null).FavoriteSlot == 0 &&
                existing.FavoriteSlot == 3 && existing.Note == "原备注", "Merge clears only an imported conflicting key and preserves existing metadata");
            check(merge.Items.All(x => x.Id != plain.Id && x.Id != image.Id && x.Id != existing.Id),
                "Merge uses fresh IDs and cannot overwrite existing encrypted files");
            // Planning the same import against the already merged items finds both imported clips
            // as duplicates and adds none.
            var duplicate = HistoryBackup.Plan(merge.Items, imported, new Preferences());
            check(duplicate.Items.Count == 0 && duplicate.Duplicates == 2, "Reimport skips duplicate content without mutating metadata");
            // With MaxItems 1 and one existing clip there is no room. Both imports are expected in
            // Capacity rather than the existing clip being pruned.
            var limited = HistoryBackup.Plan(new[] { existing }, imported, new Preferences { MaxItems = 1 });
            check(limited.Items.Count == 0 && limited.Capacity == 2, "Import capacity limits do not prune existing history");
            // The payload matches a secret rule, so restore must drop it under the current rules
            // even though it was exported earlier.
            var filtered = HistoryBackup.Plan(new Clip[0], new BackupContents { Items = new[] { new Clip { Source = "Synthetic", Text = "password=synthetic" } }, Manifest = new BackupManifest() }, new Preferences());
            check(filtered.Filtered == 1, "Restore reapplies current privacy rules rather than trusting old policy");

            var vaultPath = Path.Combine(root, "eco-import");
            var vault = new Vault(vaultPath);
            // The existing clip is saved first, so the import of the two merged items lands in a
            // vault that already holds data.
            check(vault.SaveResult(existing).GetAwaiter().GetResult() && vault.ImportResult(merge.Items.ToArray(), null).GetAwaiter().GetResult(),
                "Encrypted staged merge commits into an isolated vault");
            var reloaded = new Vault(vaultPath).Load(new Preferences(), out _);
            check(reloaded.Count == 3 && reloaded.Single(x => x.Id == existing.Id).Note == "原备注",
                "Committed import survives a fresh vault instance with old metadata intact");
            // Re-importing a clip whose ID is already on disk must fail as a whole, and the
            // original file must survive the failed attempt.
            check(!vault.ImportResult(new[] { existing }, null).GetAwaiter().GetResult() && File.Exists(Path.Combine(vaultPath, existing.Id + ".clip")),
                "ID collision rejects import without deleting the original file");
            var interrupted = new Clip { Source = "Synthetic", Text = "uncommitted synthetic import" };
            // A journal folder and an orphan clip file are written by hand to mimic an import that
            // stopped before committing. A fresh Load must roll back only the IDs listed in the
            // journal's .ids file.
            var journal = Path.Combine(vaultPath, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(journal);
            File.WriteAllBytes(Path.Combine(journal, ".ids"), Vault.Protect(Codec.Encode(new[] { interrupted.Id })));
            // The orphan is protected the same way as real records, so recovery has to rely on the
            // journal and not on the file being unreadable.
            File.WriteAllBytes(Path.Combine(vaultPath, interrupted.Id + ".clip"), Vault.Protect(Codec.Encode(interrupted)));
            reloaded = new Vault(vaultPath).Load(new Preferences(), out _);
            check(reloaded.Count == 3 && !File.Exists(Path.Combine(vaultPath, interrupted.Id + ".clip")) &&
                File.Exists(Path.Combine(vaultPath, existing.Id + ".clip")), "Interrupted import recovery removes only journaled new IDs");

            var drag = new DragTempFiles(Path.Combine(root, "eco-drag"));
            // The false flag gives the image clip a file drop list with one temporary file and a
            // "PNG" payload. The file bytes must equal the stored PNG exactly.
            var imageData = MainWindow.DragData(image, false, drag);
            var files = imageData.GetFileDropList();
            check(files.Count == 1 && File.ReadAllBytes(files[0]).SequenceEqual(image.Png) && imageData.GetDataPresent("PNG", false),
                "Image drag provides a temporary PNG file and original bitmap payload");
            // With the flag set to true, the text clip must offer plain text only and no HTML,
            // even though plain carries HTML content.
            var textData = MainWindow.DragData(plain, true, drag);
            check(textData.GetText() == plain.Text && !textData.GetDataPresent(DataFormats.Html, false),
                "Programmer text drag is plain text without changing the original content");
            // Cleaning after the drag must remove the exported image file listed in the earlier
            // drop list.
            drag.Clean(true);
            check(!File.Exists(files[0]), "Drag cleanup deletes only exported temporary image files");
        }
    }
}
