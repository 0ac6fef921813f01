/*
 * Models one clipboard record and its display state. Fields marked [DataMember] are the persisted
 * content and metadata, while unmarked fields (Temporary, QueueKey, the source-history ids,
 * preview and copy state) exist only for the session. The many computed properties build list,
 * card and search text on every get. Setting SearchQuery, or calling NotifyPresentation, raises
 * PropertyChanged for those properties so bound views refresh. Fingerprint hashes the content
 * fields once and caches the result, so methods that change those fields on a copy must clear the
 * cache. Image previews are decoded through PreviewCache under keys made from Id plus a suffix, so
 * clones that keep the Id share those entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
    /// <summary>
    /// Only [DataMember] members round-trip through DataContractSerializer. That serializer does
    /// not run field initializers on deserialization, so persisted values, not the defaults below,
    /// fill a loaded record.
    /// </summary>
    [DataContract]
    public sealed class Clip : INotifyPropertyChanged
    {
        /// <summary>
        /// ContentOpen.Read returns null when the record has no openable target, and it is
        /// re-evaluated on every get.
        /// </summary>
        public bool CanOpenContent => ContentOpen.Read(this) != null;
        public Geometry OpenContentIcon => ContentOpen.Icon;
        /// <summary>
        /// The `== true` comparison treats a null target like a non-web one, so the path label is
        /// the fallback.
        /// </summary>
        public string OpenContentLabel => ContentOpen.Read(this)?.Web == true
            ? "用默认浏览器打开 · Ctrl+O"
            : "打开路径 · Ctrl+O";

        private object inlinePreview;
        public object InlinePreview
        {
            get => inlinePreview;
            set
            {
                // There is no equality guard, so every assignment notifies, including null to
                // null. InlineLabel is raised too because it is derived from this field.
                inlinePreview = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InlinePreview)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InlineLabel)));
            }
        }
        public string InlineLabel => inlinePreview == null ? "展开" : "收起";
        public event PropertyChangedEventHandler PropertyChanged;

        private string quickHint;
        public string QuickHint
        {
            get => quickHint;
            set
            {
                // The guard skips notifications when the hint is unchanged.
                if (quickHint == value) return;
                quickHint = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QuickHint)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QuickNumber)));
            }
        }
        public string QuickNumber
        {
            // Returns the text after the last '+', for example "Ctrl+Alt+3" gives "3". A null hint
            // or a hint without '+' gives "".
            get { var value = QuickHint ?? ""; var i = value.LastIndexOf('+'); return i < 0 ? "" : value.Substring(i + 1); }
        }
        private string queueOrderHint;
        public string QueueOrderHint
        {
            get => queueOrderHint;
            set
            {
                if (queueOrderHint == value) return;
                queueOrderHint = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QueueOrderHint)));
                // HasQueueOrder is computed from this value, so it is re-raised with it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasQueueOrder)));
            }
        }
        /// <summary>
        /// Temporary and QueueKey have no [DataMember], so they are lost on save and reload.
        /// </summary>
        public bool Temporary;
        public string QueueKey;

        /// <summary>
        /// A fresh 32-hex-digit GUID without hyphens for every constructed record. Preview cache
        /// keys are built from it.
        /// </summary>
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Kind = "文字";
        [DataMember] public string Text = "";
        [DataMember] public string Html, Rtf;
        [DataMember] public byte[] Png;
        [DataMember] public string[] Files;
        [DataMember] public bool Favorite;
        [DataMember] public string FavoriteGroup;
        [DataMember] public bool Pinned;
        [DataMember] public string Alias;
        [DataMember] public bool IsCodeSnippet;
        [DataMember] public string SnippetLanguage;
        [DataMember] public int FavoriteSlot;
        /// <summary>
        /// Neither source-history field is persisted; both are set by TextOutput for derived
        /// temporary records.
        /// </summary>
        public string SourceHistoryId;
        internal string[] SourceHistoryIds;
        [DataMember] public string OcrSearchText;
        [DataMember] public string Note;
        /// <summary>
        /// With EmitDefaultValue=false, a null Tags array is left out of the serialized data.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string[] Tags;
        [DataMember] public byte[] SourceIconPng;
        [DataMember] public string Source = "未知应用";
        [DataMember] public DateTime Created = DateTime.UtcNow;
        [DataMember] public int UseCount;
        [DataMember] public int CopyCount;
        /// <summary>
        /// An unset timestamp stays default(DateTime) and is omitted from the data; UsageDetails
        /// and RecentActivityUtc treat it as never used.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public DateTime LastCopiedUtc;
        [DataMember(EmitDefaultValue = false)] public DateTime LastSentUtc;
        /// <summary>
        /// The history ids this record stands for: the explicit list if present, else the single
        /// source id, else the record's own Id.
        /// </summary>
        internal IEnumerable<string> OriginIds => SourceHistoryIds ?? new[] { SourceHistoryId ?? Id };
        internal bool HasSources(IEnumerable<Clip> history)
        {
            // HasSources is true only when every origin id exists among the given history records'
            // Ids.
            var ids = new HashSet<string>(history.Select(x => x.Id));
            return OriginIds.All(ids.Contains);
        }
        public string ViewKey => QueueKey ?? Id;
        /// <summary>
        /// The longest text a record holds; capture refuses longer clipboard text.
        /// </summary>
        internal const int MaximumTextCharacters = 1000000;
        internal static Clip TextOutput(Clip source, string text)
            => TextOutput(new[] { source }, text);
        /// <summary>
        /// Builds a temporary text record derived from one or more sources. It throws on blank text
        /// or an empty source list. Origins are flattened and de-duplicated: sources with origins
        /// [A] and [A, C] give [A, C], and SourceHistoryId becomes A. One source keeps its Source
        /// name; several get the merged label.
        /// </summary>
        internal static Clip TextOutput(IEnumerable<Clip> sources, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("输出文字不能为空。");
            var items = sources.ToArray();
            if (items.Length == 0) throw new ArgumentException("缺少来源记录。");
            var origins = items.SelectMany(x => x.OriginIds).Distinct().ToArray();
            return new Clip { Text = text, Source = items.Length == 1 ? items[0].Source : "合并文字",
                Temporary = true, SourceHistoryId = origins[0], SourceHistoryIds = origins };
        }
        public Clip QueueCopy()
        {
            // MemberwiseClone is shallow, so Png, Files and Tags arrays, and any cached
            // fingerprint, are shared with the original.
            var copy = (Clip)MemberwiseClone();
            copy.inlinePreview = null; copy.copied = false; copy.copyRevision = 0;
            // Dropping the subscribers keeps the clone's notifications off the original's
            // bindings. The new QueueKey gives the clone its own ViewKey while the Id stays the
            // same.
            copy.PropertyChanged = null; copy.QueueKey = Guid.NewGuid().ToString("N");
            return copy;
        }

        /// <summary>
        /// Decoded within 128×128 and cached under Id plus ":small".
        /// </summary>
        public BitmapSource Thumbnail => Png != null
            ? PreviewCache.Get(Id + ":small", () => PreviewCache.Decode(Png, 128, 128)) : null;
        public string Title
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Alias)) return Alias;
                if (Kind == "图片") return "图片 · " + Text;
                // A file record shows the first file name, plus a count suffix when there are
                // several.
                if (Kind == "文件") return Files != null ? Path.GetFileName(Files[0]) + (Files.Length > 1 ? $" 等 {Files.Length} 项" : "") : "文件引用";
                return Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            }
        }
        /// <summary>
        /// The favorite slot is shown only when the record is a favorite and the slot is above
        /// zero.
        /// </summary>
        public string Subtitle => Source + "  ·  " + Created.ToLocalTime().ToString("MM-dd HH:mm")
                                  + (Temporary ? "  ·  临时" : "")
                                  + (Favorite ? "  ·  " + (string.IsNullOrWhiteSpace(FavoriteGroup) ? "已收藏" : FavoriteGroup) : "")
                                  + (Pinned ? "  ·  置顶" : "")
                                  + ((Favorite && FavoriteSlot > 0) ? $" · 固定键位 {FavoriteSlot}" : "");
        /// <summary>
        /// Compares the decoded thumbnail's proportions. An image 100 wide counts as long only when
        /// it is more than 160 tall.
        /// </summary>
        public bool IsLongImage => Png != null && Thumbnail.PixelHeight > Thumbnail.PixelWidth * 1.6;
        public string ImageInfo => Png == null ? "" : (IsLongImage ? "长图 · 顶部预览 · " : "") + Text;
        public bool HasImage => Png != null;
        /// <summary>
        /// Only plain, non-snippet text that SceneTools.TryColor parses counts as a colour.
        /// </summary>
        public bool HasColor => !IsCodeSnippet && Png == null && Files == null
                                && SceneTools.TryColor(Text, out _);

        private string searchQuery;
        public string SearchQuery
        {
            get => searchQuery;
            set
            {
                // No equality guard: NotifyPresentation reassigns the same value to force these
                // notifications.
                searchQuery = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Summary)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(OrganizerSummary)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ListTitle)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ListSubtitle)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ListDetail)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CompactMeta)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(SearchQuery)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(SourceLabel)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(HeaderLabel)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ContentParent)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ContentSpecs)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsPinned)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(NoteLabel)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(HasNote)));
                }
            }
        }
        public void NotifyPresentation()
        {
            // The self-assignment fires every search-dependent notification before the remaining
            // names below.
            SearchQuery = SearchQuery;
            foreach (var name in new[] { "OrganizerTitle", "RowTags", "HasTagOverflow", "TagOverflowLabel",
                "HasOrganization", "UsageDetails", "HasSourceIcon", "SourceIcon", "NoteLabel", "HasNote",
                "ListIcon", "HeaderLabel", "ShortTimestamp", "ActivityTimeHint", "SourceGlyph", "HasInlineGlyph",
                "CanOpenContent", "OpenContentLabel" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public string Summary
        {
            get
            {
                // An alias replaces the summary only while no search is active, so a search can
                // still show the matching content.
                if (!string.IsNullOrWhiteSpace(Alias) && string.IsNullOrWhiteSpace(SearchQuery))
                    return Alias;
                // During a search, an image uses its OCR text when there is any, so the snippet
                // can show a hit inside the picture. Files are joined one per line.
                string candidate = Png != null
                    ? (!string.IsNullOrEmpty(SearchQuery) && !string.IsNullOrEmpty(OcrSearchText)
                        ? OcrSearchText : Title)
                    : Files != null ? string.Join("\n", Files)
                    : Text ?? "";
                return SearchTools.Snippet(candidate, SearchQuery, SearchFlags, 1200);
            }
        }
        /// <summary>
        /// Colour text gets an empty glyph; the other kinds map to a symbol, with "T" as the text
        /// fallback.
        /// </summary>
        public string Glyph => SceneTools.TryColor(Text, out _) ? "" : Kind == "图片" ? "▧" : Kind == "链接" ? "↗" : Kind == "文件" ? "▱" : "T";
        public Brush ColorPreview => new SolidColorBrush(SceneTools.TryColor(Text, out var c) ? c : Colors.Transparent);
        /// <summary>
        /// An estimate: byte arrays count at their length and strings at 2 bytes per UTF-16 char. A
        /// record with only Text "abc" gives 6.
        /// </summary>
        public long Bytes => (Png?.Length ?? 0) + (SourceIconPng?.Length ?? 0)
            + 2 * ((SnippetLanguage ?? "").Length + (Alias ?? "").Length + (Note ?? "").Length
                + (Tags?.Sum(x => (x ?? "").Length) ?? 0)
                + (OcrSearchText ?? "").Length + (Text ?? "").Length + (Html ?? "").Length + (Rtf ?? "").Length + (Files?.Sum(x => x.Length) ?? 0));
        /// <summary>
        /// Cached hash. Direct writes to public content fields do not clear it; AssignSavedGroup
        /// and TextNoteRevision reset it explicitly.
        /// </summary>
        string fingerprint;
        public string Fingerprint()
        {
            if (fingerprint != null) return fingerprint;
            using var sha = SHA256.Create();
            // Stream hashing keeps large image paste operations from duplicating PNG bytes.
            using (var crypto = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (var bytes = new BufferedStream(crypto))
            using (var writer = new BinaryWriter(bytes, Encoding.UTF8))
            {
                WriteFingerprintText(writer, Kind);
                WriteFingerprintText(writer, Text);
                WriteFingerprintText(writer, Html);
                WriteFingerprintText(writer, Rtf);
                // Writing -1 for null keeps a missing image distinct from a zero-length one.
                writer.Write(Png == null ? -1 : Png.Length);
                if (Png != null) writer.Write(Png);
                writer.Write(Files == null ? -1 : Files.Length);
                if (Files != null) foreach (var file in Files) WriteFingerprintText(writer, file);
                // Saved snippets are first-class user records even when Kind is "文字".
                // Their identity and classification are part of their fingerprint.
                if (IsCodeSnippet) { WriteFingerprintText(writer, "Syberio.CodeSnippet"); WriteFingerprintText(writer, Alias); WriteFingerprintText(writer, FavoriteGroup); WriteFingerprintText(writer, SnippetLanguage); }
                // Flush order runs outward: writer, then buffer, then FlushFinalBlock. Only after
                // the final block is sha.Hash complete and readable.
                writer.Flush();
                bytes.Flush();
                crypto.FlushFinalBlock();
                // A 32-byte SHA-256 digest encodes to 44 Base64 characters.
                return fingerprint = Convert.ToBase64String(sha.Hash);
            }
        }
        // A length prevents separator/empty-value ambiguity while the per-character bytes avoid
        // materializing another UTF-8 string for a potentially huge HTML or RTF value.
        private static void WriteFingerprintText(BinaryWriter writer, string value)
        {
            // The length is in UTF-16 chars, and each char is written as two bytes. "ab" writes 2
            // then two ushorts; null writes only -1.
            writer.Write(value == null ? -1 : value.Length);
            if (value == null) return;
            foreach (var character in value) writer.Write((ushort)character);
        }
        public bool HasQueueOrder => !string.IsNullOrEmpty(QueueOrderHint);
        /// <summary>
        /// copyRevision counts ShowCopied and ClearCopied calls so a stale delayed reset can tell
        /// that it has been superseded.
        /// </summary>
        bool copied;
        int copyRevision;
        public bool Copied => copied;
        public Geometry CopyIcon => copied ? DesignIcons.Check : DesignIcons.Copy;
        public string CopyLabel => copied ? "已复制" : "复制此条";
        void NotifyCopy()
        {
            foreach (var name in new[] { nameof(Copied), nameof(CopyIcon), nameof(CopyLabel) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Shows the copied state for 1.1 s. A call at t=0 takes revision 1 and a second call at
        /// t=0.5 takes revision 2. The first wake-up sees 2≠1 and returns, so the reset happens at
        /// t=1.6.
        /// </summary>
        public async void ShowCopied()
        {
            copied = true; var revision = ++copyRevision; NotifyCopy();
            await System.Threading.Tasks.Task.Delay(1100);
            if (revision != copyRevision) return;
            copied = false; NotifyCopy();
        }
        /// <summary>
        /// Bumping the revision cancels any pending reset from ShowCopied.
        /// </summary>
        public void ClearCopied() { ++copyRevision; copied = false; NotifyCopy(); }
        // Session-only: persisted clips remain unchanged until their own query is typed.
        DeveloperSearchFlags searchFlags;
        public DeveloperSearchFlags SearchFlags
        {
            get => searchFlags;
            set
            {
                if (searchFlags == value) return;
                searchFlags = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchFlags)));
            }
        }
        internal void AssignSavedGroup(string name)
        {
            // FavoriteGroup is hashed for code snippets, so the cached fingerprint is cleared.
            FavoriteGroup = name;
            fingerprint = null;
            NotifyPresentation();
        }
        internal Clip BackupSnapshot()
        {
            // Like QueueCopy, but QueueKey is cleared so ViewKey falls back to Id. The fingerprint
            // cache is kept.
            var copy = (Clip)MemberwiseClone();
            copy.PropertyChanged = null; copy.inlinePreview = null; copy.QueueKey = null;
            copy.copyRevision = 0; copy.copied = false; return copy;
        }
        /// <summary>
        /// listPreviewBytes records which Png array the layout was computed from. The check is by
        /// reference, so assigning a new array recomputes the layout but changing bytes in place
        /// does not.
        /// </summary>
        byte[] listPreviewBytes; ListImageLayout listImageLayout;
        internal ListImageLayout ListImageLayout
        {
            get
            {
                // A record without an image gets a fresh default layout on each call.
                if (Png == null) return new ListImageLayout();
                if (!ReferenceEquals(Png, listPreviewBytes))
                {
                    // Once a layout exists for an older array, PreviewCache.Remove is asked to
                    // drop this Id's entries before the layout is recomputed.
                    if (listPreviewBytes != null) PreviewCache.Remove(Id);
                    listImageLayout = ListImageLayout.FromBytes(Png);
                    listPreviewBytes = Png;
                }
                return listImageLayout;
            }
        }
        public string ListImageLabel => Png == null ? "" : ListImageLayout.Label;
        public string ListImageHint
        {
            get
            {
                if (Png == null) return "";
                var layout = ListImageLayout;
                return "原图 " + layout.Width + " × " + layout.Height + (layout.Cropped ? " · 当前仅显示顶部局部" : " · 完整预览") + "\n空格查看完整图片";
            }
        }
        public BitmapSource ListPreviewImage
        {
            get
            {
                if (Png == null) return null;
                var layout = ListImageLayout;
                // The layout is captured so the cached decode under ":list" uses the same crop
                // decision as the labels.
                return PreviewCache.Get(Id + ":list", () => layout.Decode(Png));
            }
        }
        /// <summary>
        /// The card preview decodes within 640×640 and is cached separately under ":card".
        /// </summary>
        public BitmapSource CardPreviewImage => Png != null ? PreviewCache.Get(Id + ":card", () => PreviewCache.Decode(Png, 640, 640)) : null;
        public string OrganizerTitle => Favorite && !string.IsNullOrWhiteSpace(Alias) ? Alias : ListType;
        public string OrganizerSummary
        {
            get
            {
                var raw = Favorite && !string.IsNullOrWhiteSpace(Alias) ? Text : ListTitle;
                // Snippet length is the query length plus 60, clamped to 320–1200. A 10-char query
                // gives 320, a 500-char query 560, and a 2000-char query 1200.
                var candidate = SearchTools.Snippet(raw, SearchQuery, SearchFlags, Math.Min(1200, Math.Max(320, (SearchQuery ?? "").Length + 60)));
                return candidate.Replace('\r', ' ').Replace('\n', ' ');
            }
        }
        /// <summary>
        /// Rows show at most three tags. Five tags give an overflow label of "＋2".
        /// </summary>
        public string[] RowTags => (Tags ?? new string[0]).Take(3).ToArray();
        public bool HasTagOverflow => (Tags?.Length ?? 0) > 3;
        public string TagOverflowLabel => "＋" + Math.Max(0, (Tags?.Length ?? 0) - 3);
        public bool HasOrganization => HasNote || (Tags?.Length ?? 0) > 0;
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);
        public string NoteLabel => HasNote
            ? "备注 · " + SearchTools.Snippet(Note, SearchQuery, DeveloperSearchFlags.None, 1200) : "";
        public string SourceLabel => CompactMeta;
        public bool HasInlineGlyph => HasColor || HasImage;
        public Geometry SourceGlyph => ListIcon != Geometry.Empty ? ListIcon : DesignIcons.Paste;
        public string HeaderLabel
        {
            get
            {
                // Keep the neutral row recognizable; expose source only when it actually matched.
                bool sourceHit = !string.IsNullOrWhiteSpace(SearchQuery) && SearchTools.HasHit(Source, SearchQuery, SearchFlags);
                // Snippets show their display language; other records show their list type.
                string kind = IsCodeSnippet ? "片段 · " + SnippetCatalog.DisplayLanguage(this) : ListType;
                return kind + (sourceHit ? " · " + Source : "") + ListPresentation.Flags(this);
            }
        }
        public string ActivityTimeHint => "采集：" + Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            + "\n" + UsageDetails + "\n此处显示最近活动时间；原采集时间保留。";
        public string ShortTimestamp
        {
            get
            {
                var time = RecentActivityUtc.ToLocalTime();
                // Activity today shows only the time; earlier activity adds month and day.
                return time.Date == DateTime.Now.Date ? time.ToString("HH:mm") : time.ToString("MM-dd HH:mm");
            }
        }
        public string ContentParent => ListPresentation.PathValue(this) != null ? ListSubtitle : "";
        /// <summary>
        /// Size shows one decimal of KB, so 1536 bytes gives "1.5 KB". Text length counts text
        /// elements, so a base letter with a combining mark counts as one.
        /// </summary>
        public string ContentSpecs => Png != null
            ? (IsLongImage ? "长图 · 顶部预览 · " : "") + Text + " · " + (Png.Length / 1024d).ToString("0.#") + " KB"
            : Files != null ? Files.Length + " 个文件"
            : new System.Globalization.StringInfo(Text ?? "").LengthInTextElements + " 字符";
        public bool IsPinned => Pinned;
        public bool IsFavorite => Favorite;
        public Geometry ContextIcon => Png != null ? DesignIcons.Ocr : Files != null ? DesignIcons.File : DesignIcons.Edit;
        /// <summary>
        /// QueueKey is checked before snippet and favorite, so queued copies always offer output
        /// editing.
        /// </summary>
        public string ContextLabel => Png != null ? "识别图片文字 · 本地 OCR" : Files != null ? "查看文件格式详情" : QueueKey != null ? "编辑本次输出 · 原文保留" : IsCodeSnippet ? "编辑代码片段 · 语言与分组" : Favorite ? "编辑收藏 · 修改名称与正文" : "编辑本次输出 · 原文保留";
        public string ListTitle
        {
            get
            {
                // A query can legitimately match the user's display name rather than source text.
                if (!string.IsNullOrWhiteSpace(Alias) &&
                    (string.IsNullOrWhiteSpace(SearchQuery) || SearchTools.HasHit(Alias, SearchQuery, SearchFlags)))
                    return Alias;
                var path = ListPresentation.PathValue(this);
                // A path-like record shows the name from PathName, with a count suffix for several
                // files.
                if (path != null) return ListPresentation.PathName(path) + (Files?.Length > 1 ? $" 等 {Files.Length} 项" : "");
                return Summary.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            }
        }
        public string ListSubtitle
        {
            get
            {
                var path = ListPresentation.PathValue(this);
                if (path != null)
                {
                    var parent = ListPresentation.Parent(path);
                    // Reveal the match inside the parent path itself rather than beside Source.
                    if (!string.IsNullOrWhiteSpace(SearchQuery))
                        return SearchTools.Snippet(parent + " · " + Source, SearchQuery, SearchFlags, 1200) + ListPresentation.Flags(this);
                    // Without a query, only the last two folders are kept: "C:\a\b\c" gives "b ›
                    // c".
                    var parts = parent.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    return (parts.Length > 2 ? string.Join(" › ", parts.Skip(parts.Length - 2)) : parent) + ListPresentation.Flags(this);
                }
                // The compact meta is recomputed against the current time on every get.
                return ListPresentation.CompactMeta(this, DateTime.UtcNow);
            }
        }
        public string CompactMeta => ListPresentation.CompactMeta(this, DateTime.UtcNow);
        // Keeping only one supporting line by default reduces scanning load while retaining the source in the title.
        public string ListDetail => !string.IsNullOrWhiteSpace(SearchQuery) ? ListSubtitle : Subtitle;
        public Geometry ListIcon => ListPresentation.Icon(this);
        public string ListType => ListPresentation.Type(this);
        public DateTime RecentActivityUtc
        {
            get
            {
                // The latest of the capture, copy and send times. Default timestamps never beat
                // Created.
                var latest = Created > LastCopiedUtc ? Created : LastCopiedUtc;
                return latest > LastSentUtc ? latest : LastSentUtc;
            }
        }
        public string UsageDetails
        {
            get
            {
                var lastUsed = LastCopiedUtc > LastSentUtc ? LastCopiedUtc : LastSentUtc;
                // The "recently used" part is omitted when neither copy nor send time was ever
                // set.
                return "复制 " + CopyCount + " 次 · 已发送 " + UseCount + " 次" + (lastUsed == default ? "" : " · 最近使用 " + lastUsed.ToLocalTime().ToString("MM-dd HH:mm"));
            }
        }
        public string SnippetMeta => SnippetCatalog.DisplayLanguage(this) + " · " + (string.IsNullOrEmpty(FavoriteGroup) ? "未分组" : FavoriteGroup) + (Temporary ? " · 临时" : "");
        public bool HasSourceIcon => SourceIcon != null;
        public BitmapSource SourceIcon
        {
            get
            {
                try
                {
                    // Any exception from validating or decoding gives null, which also makes
                    // HasSourceIcon false.
                    return SourceIcons.Valid(SourceIconPng)
                        ? PreviewCache.Get(Id + ":source", () => PreviewCache.Decode(SourceIconPng, 32, 32)) : null;
                }
                catch { return null; }
            }
        }

        internal Clip TextNoteRevision(string title, string text)
        {
            // The revision starts from a detached snapshot, so the stored record is untouched.
            var copy = BackupSnapshot();
            copy.Text = text; copy.Alias = title;
            // Changed text drops HTML and RTF, which would no longer match it, and makes the
            // record plain text. Unchanged text keeps them.
            if (text != Text) { copy.Html = copy.Rtf = null; copy.Kind = "文字"; }
            copy.fingerprint = null; return copy;
        }
    }
}
