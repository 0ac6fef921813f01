/*
 * Builds the catalog of sidebar tools and turns a stored list of tool keys into a sidebar the
 * catalog can serve. Each SidebarTool pairs a lookup key with display text, a group label and an
 * icon, and the Tools array holds the full set of keys that Normalize accepts. Normalize filters
 * stored actions against that catalog. IntegratePrivacy runs Normalize once per settings object to
 * append the privacy tools, then records that the merge has happened.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace BelvoFen
{
    /// <summary>
    /// Immutable entry. Key is what stored preferences hold and what Normalize compares; the other
    /// fields are display data.
    /// </summary>
    internal sealed class SidebarTool
    {
        /// <summary>
        /// Normalize matches Key with ordinal string equality, so a stored key must match its case
        /// exactly.
        /// </summary>
        internal readonly string Key; internal readonly string Name, Group, Description;
        internal readonly Geometry Icon;
        internal SidebarTool(string key, string name, string group, string description, Geometry icon)
        {
            Key = key; Name = name; Group = group; Description = description; Icon = icon;
        }
    }
    internal static class SidebarLayout
    {
        /// <summary>
        /// These are the keys that IntegratePrivacy appends. Each one is also in Defaults and in
        /// Tools, so a settings object with no stored actions gains nothing extra.
        /// </summary>
        internal static readonly string[] PrivacyKeys = { "pause", "ignore", "temporary" };
        /// <summary>
        /// Used only when the stored action list is null; an empty stored list stays empty.
        /// </summary>
        internal static readonly string[] Defaults = { "paste", "plain", "queue", "pause", "ignore", "temporary" };
        /// <summary>
        /// Array order does not affect Normalize, which keeps the caller's order instead. Several
        /// tools share an icon, and one icon is parsed inline from path markup.
        /// </summary>
        internal static readonly SidebarTool[] Tools =
        {
            new SidebarTool("paste", "粘贴", "粘贴与复制", "将选中的内容粘贴到目标应用", DesignIcons.Paste),
            new SidebarTool("plain", "纯文本粘贴", "粘贴与复制", "去除格式，粘贴文字或文件路径", DesignIcons.Plain),
            new SidebarTool("copy", "仅复制", "粘贴与复制", "复制选中内容，不自动粘贴", DesignIcons.Copy),
            new SidebarTool("originalpaste", "原格式粘贴", "粘贴与复制", "保留 HTML / RTF 或文件引用，不受默认纯文本设置影响", DesignIcons.Paste),
            new SidebarTool("originalcopy", "原格式复制", "粘贴与复制", "复制原始富文本或文件引用，不自动粘贴", DesignIcons.Copy),
            new SidebarTool("repeatpaste", "重贴上次内容", "粘贴与复制", "向已确认的目标重贴上次发送内容，不推进队列", DesignIcons.History),
            new SidebarTool("preview", "内容预览", "内容工具", "展开查看完整文字或图片", DesignIcons.Expand),
            new SidebarTool("edit", "编辑与合并", "内容工具", "编辑文字，或合并多条文字", DesignIcons.Edit),
            new SidebarTool("process", "内容处理", "内容工具", "文字转换、动作预设或本地 OCR", DesignIcons.Process),
            new SidebarTool("formats", "格式详情", "内容工具", "查看内容格式与大小信息", DesignIcons.Info),
            new SidebarTool("largepreview", "放大预览", "内容工具", "放大查看选中图片，保留原有缩放操作", DesignIcons.App),
            new SidebarTool("textnote", "固定文字便签", "内容工具", "将文字放入独立便签，共用现有编辑草稿", Geometry.Parse("M4,3 H20 V15 L14,21 H4 Z M14,21 V15 H20 M8,8 H16 M8,12 H14")),
            new SidebarTool("template", "填写模板", "文字工具", "填写 {{字段}} 后预览，需启用高级工具", DesignIcons.Edit),
            new SidebarTool("empty", "去空行", "文字工具", "在统一编辑器中移除空行，可撤销，原记录保留", DesignIcons.Text),
            new SidebarTool("unique", "逐行去重", "文字工具", "相同行保留首次出现，可撤销，原记录保留", DesignIcons.Text),
            new SidebarTool("trim", "清理首尾空白", "文字工具", "清理每行两端空白，可撤销，原记录保留", DesignIcons.Text),
            new SidebarTool("transpose", "表格行列转置", "文字工具", "在编辑器中交换制表符表格行列，需启用高级工具", DesignIcons.Queue),
            new SidebarTool("opencontent", "打开链接或路径", "链接与路径", "用默认浏览器打开网址，或用系统应用打开完整路径", ContentOpen.Icon),
            new SidebarTool("locate", "在文件夹中定位", "链接与路径", "在资源管理器中定位选中的本地文件或文件夹", DesignIcons.Folder),
            new SidebarTool("copypath", "复制路径", "链接与路径", "仅复制文件引用或完整路径的文字，不自动粘贴", DesignIcons.Copy),
            new SidebarTool("ocr", "识别图片文字", "图片工具", "本地识别，校对后再输出", DesignIcons.Ocr),
            new SidebarTool("saveimage", "保存图片", "图片工具", "将选中的原始图片另存为 PNG", DesignIcons.Photo),
            new SidebarTool("reference", "图片参考窗", "图片工具", "将图片放在独立窗口中参考", DesignIcons.App),
            new SidebarTool("editimage", "裁剪、遮盖与标注", "图片工具", "编辑图片副本，原图保留，需启用高级工具", DesignIcons.Edit),
            new SidebarTool("resizeimage", "按尺寸导出 PNG", "图片工具", "设置像素尺寸后导出副本，需启用高级工具", DesignIcons.Photo),
            new SidebarTool("qrcode", "识别二维码", "图片工具", "离线识别，校对后再使用，需启用高级工具", DesignIcons.Ocr),
            new SidebarTool("imagecompare", "两图对照", "图片工具", "选择两张图片并排比较，需启用高级工具", DesignIcons.App),
            new SidebarTool("colorhex", "复制 HEX 色值", "颜色工具", "将选中的颜色文字转换为 HEX 后复制", DesignIcons.Copy),
            new SidebarTool("colorrgb", "复制 RGB 色值", "颜色工具", "将选中的颜色文字转换为 RGB 后复制", DesignIcons.Copy),
            new SidebarTool("colorhsl", "复制 HSL 色值", "颜色工具", "将选中的颜色文字转换为 HSL 后复制", DesignIcons.Copy),
            new SidebarTool("favorite", "收藏条目", "整理与队列", "收藏或取消收藏当前历史条目", DesignIcons.Favorite),
            new SidebarTool("pin", "置顶条目", "整理与队列", "将当前历史条目置顶或取消置顶", DesignIcons.Pin),
            new SidebarTool("note", "添加备注", "整理与队列", "为当前历史条目添加说明", DesignIcons.Text),
            new SidebarTool("favoritegroup", "调整收藏分组", "整理与队列", "为单条或多选历史内容调整收藏分组", DesignIcons.Folder),
            new SidebarTool("favoriteidentity", "收藏名称与快捷键", "整理与队列", "编辑收藏名称、备注与固定快捷键，文字共用编辑草稿", DesignIcons.Keyboard),
            new SidebarTool("managegroups", "管理收藏分组", "整理与队列", "管理分组名称、顺序及分组内容，无需选择条目", DesignIcons.Folder),
            new SidebarTool("addqueue", "加入队列", "整理与队列", "将选中内容按当前顺序加入队列", DesignIcons.AddQueue),
            new SidebarTool("queue", "连续粘贴队列", "整理与队列", "展开队列，调整并连续粘贴", DesignIcons.Queue),
            new SidebarTool("pause", "暂停／恢复记录", "隐私与记录", "暂停自动记录，再次点击恢复采集", DesignIcons.Pause),
            new SidebarTool("ignore", "忽略下一次复制", "隐私与记录", "跳过下一次外部复制后自动恢复", DesignIcons.IgnoreClipboard),
            new SidebarTool("temporary", "临时模式", "隐私与记录", "新内容仅存内存，已有历史保持不变", DesignIcons.Temporary),
            new SidebarTool("jsonformat", "JSON 格式化", "开发工具", "展开 JSON 缩进，确认后再输出", DesignIcons.Code),
            new SidebarTool("jsoncompact", "JSON 压缩", "开发工具", "去掉字符串外空白，保留原始值", DesignIcons.Code),
            new SidebarTool("urlencode", "URL 参数编码", "开发工具", "将文字编码为 URL 参数值", DesignIcons.Link),
            new SidebarTool("urldecode", "URL 解码（UTF-8）", "开发工具", "解码百分号编码，保留原始加号", DesignIcons.Link),
            new SidebarTool("pathforward", "路径转正斜杠", "开发工具", "将路径分隔符转换为 /", DesignIcons.Folder),
            new SidebarTool("pathbackward", "路径转反斜杠", "开发工具", "将路径分隔符转换为 Windows 格式", DesignIcons.Folder),
            new SidebarTool("base64encode", "Base64 编码", "开发工具", "将 UTF-8 文字编码并预览", DesignIcons.Code),
            new SidebarTool("base64decode", "Base64 解码（UTF-8）", "开发工具", "解码为文字，不处理二进制内容", DesignIcons.Code),
            new SidebarTool("textdiff", "文字差异对比", "开发工具", "选择两条文字，逐行查看差异", DesignIcons.App),
            new SidebarTool("snippets", "代码片段库", "代码片段", "按项目整理常用代码，设置标题与语言", DesignIcons.Code),
            new SidebarTool("savesnippet", "另存为代码片段", "代码片段", "将文字在统一编辑器中另存为片段，原记录保留", DesignIcons.Code)
        };
        /// <summary>
        /// Returns the input keys in their original order, keeping only keys found in Tools and
        /// dropping later repeats. Example: {"queue", "bogus", "queue", "paste"} yields {"queue",
        /// "paste"}, and null yields the contents of Defaults. Each key is checked by a linear scan
        /// of Tools.
        /// </summary>
        internal static string[] Normalize(IEnumerable<string> actions)
        {
            return (actions ?? Defaults).Where(x => Tools.Any(t => t.Key == x)).Distinct().ToArray();
        }

        /// <summary>
        /// settings must be non-null because its flag is read first. A null SidebarActions is
        /// handled by Normalize falling back to Defaults.
        /// </summary>
        internal static void IntegratePrivacy(Preferences settings)
        {
            // The flag makes the merge one-time, so if the user later removes a privacy tool,
            // later calls leave the list alone.
            if (settings.SidebarPrivacyIntegrated) return;
            // Existing valid keys keep their order and missing privacy keys go at the end;
            // Distinct stops a key that is already present from appearing twice. Example:
            // {"paste", "ignore"} becomes {"paste", "ignore", "pause", "temporary"}.
            settings.SidebarActions = Normalize(settings.SidebarActions).Concat(PrivacyKeys).Distinct().ToList();
            settings.SidebarPrivacyIntegrated = true;
        }
    }
}
