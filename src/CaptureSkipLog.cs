/*
 * Keeps an in-memory list of the reasons clipboard captures were skipped, newest first and capped
 * at 50. It also turns free-text reasons into categories and categories into messages for the
 * user. Classify only ever returns Protected, ShortNumber, Sensitive or Unsupported. Other
 * categories are passed to Add directly.
 */
using System;
using System.Collections.Generic;

namespace BelvoFen
{
    internal enum CaptureSkip { None, Protected, ShortNumber, Sensitive, UnknownSource, Excluded, Rejected, Unreadable, Busy, Unsupported }

    internal sealed class CaptureSkipLog
    {
        readonly List<Entry> entries = new List<Entry>();

        internal sealed class Entry
        {
            internal DateTime Time;
            internal CaptureSkip Reason;
        }

        internal Entry[] Snapshot()
        {
            // Returns an array copy, so callers can't change the log through it.
            return entries.ToArray();
        }

        internal void Add(CaptureSkip reason)
        {
            // New entries go at the front. Once there are more than 50, the oldest, at the end, is
            // dropped.
            entries.Insert(0, new Entry { Time = DateTime.Now, Reason = reason });
            if (entries.Count > 50) entries.RemoveAt(entries.Count - 1);
        }

        internal void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// Matches keywords in a fixed order, and the first hit wins. Null or unmatched text
        /// becomes Unsupported.
        /// </summary>
        internal static CaptureSkip Classify(string reason)
        {
            if (reason != null && reason.Contains("保密")) return CaptureSkip.Protected;
            if (reason != null && reason.Contains("短数字")) return CaptureSkip.ShortNumber;
            if (reason != null && reason.Contains("敏感")) return CaptureSkip.Sensitive;
            return CaptureSkip.Unsupported;
        }

        internal static string Describe(CaptureSkip reason)
        {
            switch (reason)
            {
                case CaptureSkip.Protected:
                    return "来源应用标记为保密，未读取内容。请保留来源应用的保护。";
                case CaptureSkip.ShortNumber:
                    return "短数字可能是验证码。若确为普通编号，可添加名称后重新复制，例如：编号 1234。";
                case CaptureSkip.Sensitive:
                    return "疑似密码、密钥或敏感号码，未保存原文。";
                case CaptureSkip.UnknownSource:
                    return "无法确认来源应用。请回到来源软件重新复制。";
                case CaptureSkip.Excluded:
                    return "来源位于排除列表。请在设置中核对来源排除规则。";
                case CaptureSkip.Rejected:
                    return "内容被隐私规则或容量限制拦截。";
                case CaptureSkip.Busy:
                    return "剪贴板暂时被其他程序占用，重试后仍未读取。请重新复制。";
                case CaptureSkip.Unreadable:
                    return "内容无法安全读取。可尝试在来源软件复制为普通文字或图片。";
                // This covers Unsupported, and also None.
                default:
                    return "内容为空、超过容量限制或格式不支持。单条上限为 8 MiB，可缩小内容后重新复制。";
            }
        }
    }
}
