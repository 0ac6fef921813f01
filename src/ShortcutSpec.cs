/*
 * Parses shortcut strings like "Ctrl+Shift+F5" into Win32 hotkey modifier flags and a virtual-key
 * code. Effective falls back to a default when the string won't parse.
 */
using System.Linq;

namespace BelvoFen
{
    internal static class ShortcutSpec
    {
        internal static string Effective(string value, string fallback)
        {
            uint mods, key;
            return TryParse(value, out mods, out key) ? value : fallback;
        }

        internal static bool TryParse(string value, out uint mods, out uint key)
        {
            mods = 0;
            key = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string[] parts = value.Split('+');
            if (parts.Length < 2) return false;

            foreach (string part in parts.Take(parts.Length - 1))
            {
                // Uses Alt=1, Ctrl=2, Shift=4, the Win32 hotkey modifier values. Names are
                // case-sensitive, and a repeated modifier fails.
                uint flag = part == "Ctrl" ? 2u : part == "Alt" ? 1u : part == "Shift" ? 4u : 0u;
                if (flag == 0 || (mods & flag) != 0) return false;
                mods |= flag;
            }
            // Ctrl or Alt is required so that a plain or Shift-only key is never grabbed.
            if ((mods & 3u) == 0) return false;

            string last = parts.Last();
            int number;
            // The character codes of A–Z and 0–9 equal their virtual-key codes. F1–F12 map to
            // 112–123, so "Ctrl+Shift+F5" gives mods 6 and key 116.
            if (last.Length == 1 && (last[0] >= 'A' && last[0] <= 'Z' || last[0] >= '0' && last[0] <= '9'))
                key = last[0];
            else if (last.StartsWith("F") && int.TryParse(last.Substring(1), out number) && number >= 1 && number <= 12)
                key = (uint)(111 + number);
            return key != 0;
        }
    }
}
