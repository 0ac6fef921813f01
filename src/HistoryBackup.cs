/*
 * Packs clipboard history items into a password-encrypted backup file, reads such a file back with
 * strict checks, and plans how its items merge into the current history. Create filters and
 * snapshots items, writes a manifest and length-prefixed blobs into a GZip stream, then Encrypt
 * derives AES and HMAC keys from the password with PBKDF2. Open reverses this: Decrypt first
 * checks the HMAC and then decrypts, and the decompressed stream is parsed and every field
 * range-checked. Plan is separate and takes no password: it works on an opened BackupContents
 * against the existing items and preferences and decides what to import.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace BelvoFen
{
	[DataContract]
	internal sealed class BackupManifest
	{
		/// <summary>
		/// Open accepts only version 1, so a new layout needs a new number and a matching reader.
		/// </summary>
		[DataMember] public int Version = 1;
		[DataMember] public DateTime Created = DateTime.UtcNow;
		[DataMember] public int Count;
		[DataMember] public string ResultModifiers;
		[DataMember] public string FavoriteModifiers;
	}
	internal sealed class BackupContents { internal BackupManifest Manifest; internal Clip[] Items; }
	internal sealed class BackupMergePlan {
		internal readonly List<Clip> Items = new List<Clip>();
		/// <summary>
		/// Counters for the items Plan skips, one per reason; KeyConflicts counts imported items
		/// whose shortcut slot was cleared and still imported.
		/// </summary>
		internal int Duplicates, Filtered, Capacity, KeyConflicts;
		internal string Summary => "可导入 " + Items.Count + " 条 · 重复 " + Duplicates + " 条\n隐私或过期规则跳过 " + Filtered + " 条 · 容量不足 " + Capacity + " 条\n固定键位冲突 " + KeyConflicts + " 项（仅清除导入项键位）\n已有记录及其名称、备注、键位均保留。";
	}
	internal static class HistoryBackup
	{
		static readonly byte[] magic = System.Text.Encoding.ASCII.GetBytes("LUMABK01");
		const int Iterations = 600000;
		internal const int MaxBackupBytes = 256 * 1024 * 1024;
		/// <summary>
		/// Both Create and Open call this before any key derivation, so a bad password length fails
		/// fast without running 600,000 iterations.
		/// </summary>
		internal static void CheckPassword(string password) { if (password == null || password.Length < 10 || password.Length > 1024) throw new ArgumentException("备份密码需为 10–1024 个字符，且无法找回。"); }
		internal static Clip Snapshot(Clip item) { return item.BackupSnapshot(); }
		internal static byte[] Create(Clip[] input, Preferences preferences, string password)
		{
			CheckPassword(password);
			// Temporary items and those failing privacy or excluded-app rules never reach the
			// file, and the limits below count only what survives.
			var items = input.Where(x => !x.Temporary && Privacy.Safe(x, preferences) && !Privacy.Excluded(x.Source, preferences.ExcludedApps)).ToArray();
			if (items.Length > 1000 || items.Sum(x => x.Bytes) > 256L * 1024 * 1024) throw new InvalidDataException("备份超出 1,000 条或 256 MiB 限制。");
			var manifest = new BackupManifest { Count = items.Length, ResultModifiers = QuickLookup.Group(preferences.ResultModifiers, "Ctrl"), FavoriteModifiers = QuickLookup.Group(preferences.FavoriteModifiers, "Ctrl+Shift") };
			using (var memory = new MemoryStream())
			{
				byte[] plain;
				// Both streams are opened with leaveOpen true so memory outlives them; the GZip
				// stream must be disposed, which flushes its final block, before memory.ToArray
				// runs below.
				using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, true))
				using (var writer = new BinaryWriter(gzip, System.Text.Encoding.UTF8, true))
				{
					Blob(writer, Codec.Encode(manifest));
					foreach (var source in items)
					{
						// The PNG is nulled in the snapshot so image bytes go into their own blob
						// rather than inside the encoded metadata.
						var item = Snapshot(source); item.Png = null;
						Blob(writer, Codec.Encode(item)); Blob(writer, source.Png);
						// memory holds only compressed bytes flushed so far, so this is an early
						// stop; Encrypt enforces the final bound.
						if (memory.Length > MaxBackupBytes) throw new InvalidDataException("备份文件超过容量限制。");
					}
				}
				plain = memory.ToArray();
				try { return Encrypt(plain, password); }
				finally { Array.Clear(plain, 0, plain.Length); }
			}
		}
		/// <summary>
		/// Layout is a 32-bit length then the bytes, with -1 standing for null; the reader below
		/// mirrors this.
		/// </summary>
		static void Blob(BinaryWriter writer, byte[] bytes) { writer.Write(bytes == null ? -1 : bytes.Length); if (bytes != null) writer.Write(bytes); }
		/// <summary>
		/// Only callers passing nullable accept -1 as null; any other negative length, one above
		/// limit, or a short read at end of stream is rejected.
		/// </summary>
		static byte[] Blob(BinaryReader reader, int limit, bool nullable = false) { var n = reader.ReadInt32(); if (nullable && n == -1) return null; if (n < 0 || n > limit) throw new InvalidDataException("备份记录长度无效。"); var bytes = reader.ReadBytes(n); if (bytes.Length != n) throw new InvalidDataException("备份记录不完整。"); return bytes; }
		internal static BackupContents Open(byte[] file, string password)
		{
			// Decrypt sits outside the try, so a wrong password surfaces as CryptographicException
			// rather than being rewrapped below.
			CheckPassword(password); byte[] plain = Decrypt(file, password);
			try
			{
				using (var memory = new MemoryStream(plain)) using (var gzip = new GZipStream(memory, CompressionMode.Decompress)) using (var reader = new BinaryReader(gzip, System.Text.Encoding.UTF8))
				{
					var manifest = Codec.Decode<BackupManifest>(Blob(reader, 16 * 1024)); if (manifest.Version != 1 || manifest.Count < 0 || manifest.Count > 1000) throw new InvalidDataException("不支持此备份版本或记录数量。");
					var items = new List<Clip>(); long total = 0, observed = 0;
					for (int i = 0; i < manifest.Count; i++)
					{
						// observed totals metadata sizes across items, so 1000 items near the 40
						// MiB per-record limit still stop at 512 MiB.
						var metadata = Blob(reader, 40 * 1024 * 1024); observed += metadata.Length; if (observed > 512L * 1024 * 1024) throw new InvalidDataException("备份解压数据超过限制。");
						var item = Codec.Decode<Clip>(metadata); item.Png = Blob(reader, 8 * 1024 * 1024, true);
						if (!SnippetCatalog.Valid(item)) throw new InvalidDataException("代码片段字段无效。");
						if (!TagCatalog.Valid(item.Tags) || item.Text == null || item.Source == null || item.Source.Length > 1024 || (item.Note ?? "").Length > 512 || (item.Alias ?? "").Length > 80 || (item.FavoriteGroup ?? "").Length > 80 || item.FavoriteSlot < 0 || item.FavoriteSlot > 9 || (item.Files != null && (item.Files.Length == 0 || item.Files.Length > 500 || item.Files.Any(x => x == null || x.Length > 32768)))) throw new InvalidDataException("备份字段无效。");
						if (!new[] { "文字", "链接", "图片", "文件" }.Contains(item.Kind) || item.Bytes > History.MaxItemBytes) throw new InvalidDataException("备份内容类型或大小无效。");
						// The image kind must carry a PNG, PNG and file list are mutually
						// exclusive, and a file list belongs only to the file kind.
						if (item.Kind == "图片" && item.Png == null || item.Png != null && item.Files != null || item.Files != null && item.Kind != "文件") throw new InvalidDataException("备份内容字段不一致。");
						if (item.Png != null && !ClipboardCodec.ValidPngHeader(item.Png)) throw new InvalidDataException("备份图片尺寸无效。");
						// A bad source icon is dropped rather than failing the whole backup.
						if (item.SourceIconPng != null && !SourceIcons.Valid(item.SourceIconPng)) item.SourceIconPng = null;
						total += item.Bytes; if (total > 256L * 1024 * 1024) throw new InvalidDataException("备份内容总大小超过限制。"); items.Add(item);
					}
					// Any byte after the declared item count means the stream does not match its
					// manifest.
					if (gzip.ReadByte() != -1) throw new InvalidDataException("备份包含未识别的附加内容。");
					return new BackupContents { Manifest = manifest, Items = items.ToArray() };
				}
			}
			catch (InvalidDataException) { throw; }
			catch { throw new InvalidDataException("备份结构无效或内容不完整。"); }
			finally { Array.Clear(plain, 0, plain.Length); }
		}
		internal static BackupMergePlan Plan(IEnumerable<Clip> existing, BackupContents backup, Preferences preferences)
		{
			var plan = new BackupMergePlan(); var existingItems = existing.ToArray(); var seen = new HashSet<string>(existingItems.Select(x => x.Fingerprint()));
			var usedKeys = new HashSet<int>(existingItems.Where(x => x.Favorite && x.FavoriteSlot > 0).Select(x => x.FavoriteSlot));
			long total = existingItems.Sum(x => x.Bytes); int count = existingItems.Length;
			// Pinned, then favorite, then newest items go first, so they win when capacity runs
			// out and keep their shortcut slot on conflicts.
			foreach (var item in backup.Items.OrderByDescending(x => x.Pinned).ThenByDescending(x => x.Favorite).ThenByDescending(x => x.Created))
			{
				// Age filtering spares favorites, pinned items and code snippets; filtered items
				// never enter seen, so they cannot mark a later copy as a duplicate.
				if (!Privacy.Safe(item, preferences) || Privacy.Excluded(item.Source, preferences.ExcludedApps) || (!item.Favorite && !item.Pinned && !item.IsCodeSnippet && item.Created < DateTime.UtcNow.AddDays(-preferences.Days))) { plan.Filtered++; continue; }
				// seen starts with existing fingerprints, so this catches both items already in
				// history and repeats inside the backup.
				if (!seen.Add(item.Fingerprint())) { plan.Duplicates++; continue; }
				if (count >= preferences.MaxItems || total + item.Bytes > preferences.MaxMegabytes * 1024L * 1024L) { plan.Capacity++; continue; }
				var copy = Snapshot(item); copy.Id = Guid.NewGuid().ToString("N"); copy.Temporary = false;
				// Slot 0 means no key; e.g. an existing favorite on slot 3 and an imported
				// favorite on slot 3 leave the import with slot 0 and KeyConflicts 1.
				if (copy.Favorite && copy.FavoriteSlot > 0 && !usedKeys.Add(copy.FavoriteSlot)) { copy.FavoriteSlot = 0; plan.KeyConflicts++; }
				plan.Items.Add(copy); total += copy.Bytes; count++;
			}
			return plan;
		}
		static byte[] Encrypt(byte[] plain, string password)
		{
			// The framing adds 76 bytes plus up to 16 bytes of PKCS7 padding, so the 128-byte
			// margin keeps the file within MaxBackupBytes.
			if (plain.Length > MaxBackupBytes - 128) throw new InvalidDataException("备份压缩数据超过限制。");
			byte[] salt = new byte[16], iv = new byte[16]; using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(iv); }
			// File layout is 8-byte magic, 4-byte iteration count, 16-byte salt at offset 12,
			// 16-byte IV at offset 28, ciphertext from offset 44, and a 32-byte HMAC-SHA256 tag
			// over everything before it; of the 64 derived bytes the first 32 are the AES key and
			// the last 32 the HMAC key.
			byte[] derived = null; try { using (var pbkdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) derived = pbkdf.GetBytes(64); using (var output = new MemoryStream()) { output.Write(magic, 0, magic.Length); var count = BitConverter.GetBytes(Iterations); output.Write(count, 0, 4); output.Write(salt, 0, 16); output.Write(iv, 0, 16); byte[] cipher; using (var aes = Aes.Create()) { aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = derived.Take(32).ToArray(); aes.IV = iv; using (var enc = aes.CreateEncryptor()) using (var crypto = new CryptoStream(output, enc, CryptoStreamMode.Write, true)) { crypto.Write(plain, 0, plain.Length); crypto.FlushFinalBlock(); } } cipher = output.ToArray(); using (var mac = new HMACSHA256(derived.Skip(32).ToArray())) { byte[] tag = mac.ComputeHash(cipher); output.Write(tag, 0, tag.Length); } return output.ToArray(); } }
			finally { if (derived != null) Array.Clear(derived, 0, derived.Length); }
		}
		static byte[] Decrypt(byte[] file, string password)
		{
			// 92 bytes is the header, one 16-byte cipher block and the tag; the ciphertext length
			// must be a whole number of AES blocks.
			if (file == null || file.Length < 8 + 4 + 16 + 16 + 16 + 32 || file.Length > MaxBackupBytes || !file.Take(8).SequenceEqual(magic) || BitConverter.ToInt32(file, 8) != Iterations || (file.Length - 8 - 4 - 16 - 16 - 32) % 16 != 0) throw new InvalidDataException("不是有效的灵感剪贴板加密备份。");
			// The tag is compared by OR-ing byte differences over all 32 bytes, and nothing is
			// decrypted until it matches.
			byte[] derived = null; try { using (var pbkdf = new Rfc2898DeriveBytes(password, file.Skip(12).Take(16).ToArray(), Iterations, HashAlgorithmName.SHA256)) derived = pbkdf.GetBytes(64); using (var mac = new HMACSHA256(derived.Skip(32).ToArray())) { byte[] expected = mac.ComputeHash(file, 0, file.Length - 32); int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ file[file.Length - 32 + i]; if (diff != 0) throw new CryptographicException("密码错误或备份文件已损坏。"); }
				// The ciphertext runs from offset 44 to just before the tag, hence length minus
				// 76.
				using (var aes = Aes.Create()) { aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = derived.Take(32).ToArray(); aes.IV = file.Skip(28).Take(16).ToArray(); using (var dec = aes.CreateDecryptor()) return dec.TransformFinalBlock(file, 44, file.Length - 76); } }
			finally { if (derived != null) Array.Clear(derived, 0, derived.Length); }
		}
	}
}
