/*
 * Checks and times the encrypted clip store in a throwaway temp folder, and runs the built-in
 * check classes. StorageProbe.Run saves 1000 synthetic clips through a Vault, then verifies that
 * no record file contains the plaintext marker, that every clip loads back with identical text,
 * that preset preferences round-trip and that a temporary clip leaves no file, writing timings and
 * results to the report. Both entry points return 0 on pass and 1 on fail, and each removes its
 * temp folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BelvoFen
{
    internal static class StorageProbe
    {
        internal static int Run(string report)
        {
            // A fresh GUID folder name keeps runs from sharing or counting each other's files.
            string directory = Path.Combine(Path.GetTempPath(), "SyberioStorageProbe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Vault vault = new Vault(directory);
            try
            {
                Dictionary<string, string> expected = new Dictionary<string, string>();
                Stopwatch timer = Stopwatch.StartNew();
                for (int index = 0; index < 1000; index++)
                {
                    Clip clip = new Clip { Text = "SYBERIO_STORAGE_SYNTHETIC_" + index + " " + new string('x', 8192), Source = "SyberioStorageProbe" };
                    // Ids are read before Save, so a duplicate Id makes Add throw and the run
                    // reports FAIL through the catch.
                    expected.Add(clip.Id, clip.Text);
                    vault.Save(clip);
                }
                // Saves are complete only after Flush, so the write time includes it and the file
                // checks below see every record.
                vault.Flush().GetAwaiter().GetResult();
                long writeMs = timer.ElapsedMilliseconds;
                Preferences prefs = new Preferences { ActionPresets = new System.Collections.Generic.List<TextActionPreset> { new TextActionPreset { Name = "存储验收预设", Steps = new[] { "清理首尾空白", "去空行" } } } };
                bool presetsSaved = vault.SavePreferences(prefs).GetAwaiter().GetResult();
                string[] files = Directory.GetFiles(directory, "*.clip");
                long bytes = files.Sum(x => new FileInfo(x).Length);
                // Each record is decoded as UTF-8 and searched for the marker prefix that every
                // synthetic text starts with; any hit fails the probe.
                bool noPlaintextOnDisk = files.All(x => !Encoding.UTF8.GetString(File.ReadAllBytes(x)).Contains("SYBERIO_STORAGE_SYNTHETIC_"));
                timer.Restart();
                int skipped;
                List<Clip> loaded = vault.Load(prefs, out skipped);
                long readMs = timer.ElapsedMilliseconds;
                // Passes only with exactly 1000 loaded, none skipped, and every loaded Id mapping
                // to its original text.
                bool payloads = loaded.Count == 1000 && skipped == 0 && loaded.All(x => expected.ContainsKey(x.Id) && expected[x.Id] == x.Text);
                bool presets = presetsSaved && vault.LoadPreferences().ActionPresets[0].Steps.SequenceEqual(prefs.ActionPresets[0].Steps);
                vault.Save(new Clip { Text = "temporary probe", Source = "SyberioStorageProbe", Temporary = true });
                vault.Flush().GetAwaiter().GetResult();
                // The temporary clip is saved and flushed like the others, so a file count above
                // 1000 means it reached disk.
                bool temporaryAbsent = Directory.GetFiles(directory, "*.clip").Length == 1000;
                bool passed = payloads && presets && temporaryAbsent && noPlaintextOnDisk && vault.Failures == 0;
                File.WriteAllText(
                    report,
                    (passed ? "PASS" : "FAIL") +
                    " encrypted 1000-record roundtrip" + Environment.NewLine +
                    "Write and flush ms: " + writeMs + Environment.NewLine +
                    "Read/decrypt/filter/fingerprint ms: " + readMs + Environment.NewLine +
                    "Encrypted bytes: " + bytes + Environment.NewLine +
                    "Exact payloads: " + payloads + Environment.NewLine +
                    "Skipped: " + skipped + Environment.NewLine +
                    "Plaintext marker absent from all encrypted records: " + noPlaintextOnDisk + Environment.NewLine +
                    "Preset settings roundtrip: " + presets + Environment.NewLine +
                    "Temporary content not written: " + temporaryAbsent + Environment.NewLine +
                    "Storage errors: " + vault.Failures + Environment.NewLine +
                    "Scope: synthetic text; same-session filesystem cache; not cold boot or mixed-image workload.");
                return passed ? 0 : 1;
            }
            catch (Exception error)
            {
                // Any exception replaces the report with FAIL and the full exception text.
                File.WriteAllText(report, "FAIL " + error);
                return 1;
            }
            finally
            {
                // Flushing first lets pending writes land before the files are deleted.
                vault.Flush().GetAwaiter().GetResult();
                foreach (string file in Directory.GetFiles(directory))
                {
                    string fullPath = Path.GetFullPath(file), fullDirectory = Path.GetFullPath(directory);
                    // Appending the separator keeps a sibling folder that shares the name prefix
                    // from passing; the comparison ignores case.
                    if (!fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Unexpected probe path");
                    File.Delete(file);
                }
                // Only top-level files were deleted, so this non-recursive delete succeeds only
                // when the vault created no subfolders.
                Directory.Delete(directory);
            }
        }
    }

    /// <summary>
    /// The --self-test entry: runs every built-in check class, each in its own folder under a fresh
    /// temp root, and writes one PASS or FAIL line per check to the report. A class that throws gets
    /// a FAIL line and the others still run. Returns 0 only when every check passed.
    /// </summary>
    internal static class SelfTest
    {
        internal static int Run(string report)
        {
            // Checks that take no folder are wrapped in lambdas that drop the folder argument, so
            // every entry shares one signature.
            var suites = new (string Name, Action<Action<bool, string>, string> Run)[]
            {
                ("AutoCategoryChecks", AutoCategoryChecks.Run), ("ClipboardWriterChecks", (c, r) => ClipboardWriterChecks.Run(c)),
                ("ContentOpeningChecks", ContentOpeningChecks.Run), ("DeveloperModeChecks", (c, r) => DeveloperModeChecks.Run(c)),
                ("DuplicateSaveChecks", (c, r) => DuplicateSaveChecks.Run(c)), ("EcoUpgradeChecks", EcoUpgradeChecks.Run),
                ("FavoriteWidthChecks", FavoriteWidthChecks.Run), ("ImageWorkflowChecks", (c, r) => ImageWorkflowChecks.Run(c)),
                ("ListPresentationChecks", (c, r) => ListPresentationChecks.Run(c)), ("OperationChecks", OperationChecks.Run),
                ("PopupPositionChecks", (c, r) => PopupPositionChecks.Run(c)), ("QuickWorkflowChecks", QuickWorkflowChecks.Run),
                ("SearchMatchCacheChecks", (c, r) => SearchMatchCacheChecks.Run(c)), ("SnippetChecks", SnippetChecks.Run),
                ("SourceIconChecks", SourceIconChecks.Run), ("ThemeCatalogChecks", (c, r) => ThemeCatalogChecks.Run(c)),
            };
            string root = Path.Combine(Path.GetTempPath(), "SyberioSelfTest-" + Guid.NewGuid().ToString("N"));
            List<string> lines = new List<string>();
            bool passed = true;
            try
            {
                foreach (var suite in suites)
                {
                    string folder = Path.Combine(root, suite.Name);
                    Directory.CreateDirectory(folder);
                    // The callback adds one line per result and clears passed on any false; the
                    // lambda captures this iteration's suite for its name.
                    try { suite.Run((ok, name) => { lines.Add((ok ? "PASS " : "FAIL ") + suite.Name + ": " + name); passed &= ok; }, folder); }
                    catch (Exception error) { lines.Add("FAIL " + suite.Name + ": " + error.GetType().Name + " " + error.Message); passed = false; }
                }
            }
            finally
            {
                // Written in finally, so lines gathered before an unexpected exception still reach
                // the report.
                File.WriteAllLines(report, lines);
                // Leftovers of the synthetic fixtures stay only in this run's own temp root.
                try { Directory.Delete(root, true); } catch { }
            }
            return passed ? 0 : 1;
        }
    }
}
