/*
 * Turns starting with Windows on or off through a value named BelvoFen under the current user's
 * Run registry key. The value holds the quoted executable path plus --autostart. In test mode the
 * key is a fresh unique subkey, which Dispose deletes.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BelvoFen
{
    internal sealed class AutoStart : IDisposable
    {
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string Name = "BelvoFen";
        readonly string keyPath;
        readonly bool isolated;

        internal AutoStart(bool test = false)
        {
            isolated = test;
            // A new Guid per test instance keeps parallel or leftover test runs apart.
            keyPath = test ? "Software\\BelvoFen\\Tests\\Startup\\" + Guid.NewGuid().ToString("N") : RunKey;
        }

        internal string Command
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                    return key?.GetValue(Name) as string;
            }
        }

        internal bool Enabled { get { return !string.IsNullOrEmpty(Command); } }

        internal void Set(bool enabled, string executable)
        {
            if (enabled)
            {
                string path = Path.GetFullPath(executable);
                if (!File.Exists(path)) throw new FileNotFoundException("程序路径不存在，无法设置开机自启。", path);
                string command = StartupPrivileges.Quote(path) + " --autostart";
                // Refuses commands longer than 260 characters before anything is written.
                if (command.Length > 260) throw new InvalidOperationException("程序路径太长，请移到较短路径后再开启自启。");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                    key.SetValue(Name, command, RegistryValueKind.String);
            }
            else
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true))
                {
                    if (key == null) return;
                    // The false argument makes deletion of a missing value a no-op.
                    key.DeleteValue(Name, false);
                }
            }
        }

        internal void RefreshPath(string executable)
        {
            // Rewrites the value only when startup is on and the stored command differs from the
            // current path, for example after the executable has moved.
            if (Enabled && Command != StartupPrivileges.Quote(Path.GetFullPath(executable)) + " --autostart")
                Set(true, executable);
        }

        public void Dispose()
        {
            if (isolated) Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
        }
    }
}
