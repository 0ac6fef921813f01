/*
 * Supports the grouped and ordered favorites list and its settings. FavoriteListGroup objects are
 * shared between the view and FavoriteListGrouping, which maps each clip to its group object by
 * FavoriteGroup, with null treated as the empty key. FavoriteOrdering turns a saved ID order into
 * a display order and computes the new ID order after a drag. The file also holds width
 * self-checks, validation of global number paste shortcuts against other shortcuts, and a
 * serializable catalog of saved group names and order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace BelvoFen {
    internal sealed class FavoriteListGroup : INotifyPropertyChanged {
        bool expanded;
        internal string Key;
        /// <summary>
        /// The empty key is the bucket for clips with no FavoriteGroup, and it shows a fixed title.
        /// </summary>
        public string Title { get { return Key.Length == 0 ? "未分组" : Key; } }
        public bool IsExpanded {
            get { return expanded; }
            set {
                if (expanded == value) return;
                expanded = value;
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("IsExpanded"));
                // Changed fires only for changes made through this setter. Reset updates the
                // binding without invoking it, so state restored in code is not reported back to
                // the listener.
                if (Changed != null) Changed(this);
            }
        }
        internal void Reset(bool value) {
            if (expanded == value) return;
            expanded = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs("IsExpanded"));
        }
        internal Action<FavoriteListGroup> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
    }
    internal sealed class FavoriteListGrouping : GroupDescription {
        readonly Dictionary<string, FavoriteListGroup> groups;
        internal FavoriteListGrouping(Dictionary<string, FavoriteListGroup> values, System.Collections.Generic.IEnumerable<string> keys) {
            groups = values;
            // Every key must already be in the dictionary, or the indexer throws. GroupNames is
            // filled in the order of keys, which sets the order the groups appear in.
            foreach (var key in keys) GroupNames.Add(groups[key]);
        }
        public override object GroupNameFromItem(object item, int level, CultureInfo culture) {
            // A clip whose group has no entry in the dictionary makes this lookup throw, so the
            // dictionary must cover every group in the list.
            return groups[((Clip)item).FavoriteGroup ?? ""];
        }
    }
    internal static class FavoriteOrdering {
        internal static Clip[] Apply(System.Collections.Generic.IEnumerable<Clip> items, string[] order) {
            // ToDictionary throws if the saved order lists the same ID twice.
            var positions = (order ?? new string[0]).Select((id, index) => new { id, index })
                .ToDictionary(x => x.id, x => x.index);
            // Clips missing from the saved order sort first, in their incoming order, because
            // OrderBy is stable. Listed clips then follow by position. Example: items A, B, C with
            // order [C, A] give B, C, A.
            return items.OrderBy(x => positions.ContainsKey(x.Id) ? 1 : 0)
                .ThenBy(x => positions.ContainsKey(x.Id) ? positions[x.Id] : 0).ToArray();
        }
        internal static string[] Move(Clip[] items, string[] ids, string group, string anchor, bool after) {
            var chosen = new HashSet<string>(ids);
            // The dragged clips keep their current relative order, not the order of ids.
            var dragged = items.Where(x => chosen.Contains(x.Id)).ToArray();
            if (dragged.Length != chosen.Count) throw new ArgumentException("所选收藏已变化，请重新选择。");
            // Dropping onto one of the dragged clips is a no-op, and the current order is returned
            // unchanged.
            if (anchor != null && chosen.Contains(anchor)) return items.Select(x => x.Id).ToArray();
            var result = items.Where(x => !chosen.Contains(x.Id)).ToList();
            int index;
            if (anchor != null) {
                // The anchor must still sit in the target group. If it moved or vanished, the drag
                // is rejected rather than inserted at the wrong place.
                index = result.FindIndex(x => x.Id == anchor && (x.FavoriteGroup ?? "") == group);
                if (index < 0) throw new ArgumentException("目标条目已变化，请重新拖动。");
                if (after) index++;
            } else {
                // With no anchor, the clips go after the last clip of the group, or at the end if
                // the group is empty. Example: [A(g1), B(g1), C(g2)] moving A into g2 gives [B, C,
                // A].
                index = result.FindLastIndex(x => (x.FavoriteGroup ?? "") == group);
                index = index < 0 ? result.Count : index + 1;
            }
            result.InsertRange(index, dragged);
            // Only IDs are returned. The clips' FavoriteGroup fields are left as they were.
            return result.Select(x => x.Id).ToArray();
        }
    }
    internal static class FavoriteWidthChecks {
        internal static void Run(Action<bool, string> check, string root) {
            // The expected values fix the clamp rules: 310 is the default, 300 is the minimum, and
            // the maximum is the content width less 340, so 900 gives 560. Non-finite input falls
            // back to 310.
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(310, 1200) - 310) < 0.001,
                "default favorite list width is 310 DIP");
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(310, 1800) - 310) < 0.001,
                "wider window keeps favorite list width fixed");
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(280, 1200) - 300) < 0.001,
                "favorite list width clamps to 300 DIP minimum");
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(900, 900) - 560) < 0.001,
                "favorite list width clamps to content minus 340 DIP");
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(double.NaN, 1200) - 310) < 0.001,
                "NaN favorite list width falls back to default");
            check(Math.Abs(MainWindow.ClampFavoriteListWidth(double.PositiveInfinity, 1200) - 310) < 0.001,
                "invalid favorite list width uses the default");
            check(Math.Abs(MainWindow.NormalizeFavoritePreviewWidth(double.NaN) - 1000) < 0.001,
                "NaN favorite window width falls back to 1000 DIP");
            check(Math.Abs(MainWindow.NormalizeFavoritePreviewWidth(double.PositiveInfinity) - 1000) < 0.001,
                "infinite favorite window width falls back to 1000 DIP");
            check(Math.Abs(MainWindow.NormalizeFavoritePreviewWidth(960) - 960) < 0.001,
                "favorite window width can shrink below its initial default");
        }
    }
    internal static class GlobalNumberKeys {
        internal static readonly string[] Groups = { "Ctrl+Alt", "Ctrl+Shift", "Ctrl+Alt+Shift" };
        internal static string Group(Preferences p) {
            // Any value outside the three listed groups, including null, falls back to
            // Ctrl+Alt+Shift.
            return Groups.Contains(p.GlobalNumberModifiers) ? p.GlobalNumberModifiers : "Ctrl+Alt+Shift";
        }
        /// <summary>
        /// Number paste is on unless the preference is explicitly false.
        /// </summary>
        internal static bool Enabled(Preferences p) { return p.GlobalNumberPaste != false; }
        internal static string Validate(Preferences p) {
            if (!Enabled(p)) return null;
            uint numberModifiers, numberKey;
            // Parsing the group plus "+1" yields the modifier bits the number keys register with.
            // Only those bits are used below.
            ShortcutSpec.TryParse(Group(p) + "+1", out numberModifiers, out numberKey);
            foreach (var item in new[] { ShortcutSpec.Effective(p.ShowShortcut, "Ctrl+Alt+V"),
                ShortcutSpec.Effective(p.QueueShortcut, "Ctrl+Alt+N") }) {
                uint modifiers, key;
                // Codes 49 to 57 are the characters 1 to 9. A show or queue shortcut with the same
                // modifiers on any of them would clash with a number key, so the message text is
                // returned. Null means no conflict.
                if (ShortcutSpec.TryParse(item, out modifiers, out key) && modifiers == numberModifiers && key >= 49 && key <= 57)
                    return item + " 与全局数字粘贴重复，请更换组合，原设置保留。";
            }
            return null;
        }
    }
    [DataContract]
    internal sealed class SavedGroupCatalog {
        [DataMember] public string[] Names = new string[0];
        /// <summary>
        /// Order is omitted from the serialized output when it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string[] Order;
    }
}
