/*
 * Turns a clipboard output exception into a user message, naming the other process that holds the
 * clipboard open when that process can be found.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace BelvoFen
{
    internal static class ClipboardFailure
    {
        private const int CannotOpen = unchecked((int)0x800401D0);

        internal static string Describe(Exception error, string owner)
        {
            if (error is IOException)
            {
                return "源文件已移动或删除，请重新复制；本次未输出。";
            }
            var native = error as COMException;
            // Only the CannotOpen code, which ClipboardWriter.Write raises when OpenClipboard
            // fails, gets the busy wording that says queue progress is kept.
            if (native != null && native.ErrorCode == CannotOpen)
            {
                return string.IsNullOrWhiteSpace(owner)
                    ? "无法将内容复制到系统剪贴板，可能暂时被占用；未发送粘贴，队列进度保留，请稍后重试。"
                    : "剪贴板正被 " + owner + " 占用，请稍后重试或退出该软件；未发送粘贴，队列进度保留。";
            }
            return "内容无法输出，请检查格式或源文件后重试；本次未输出。";
        }

        internal static string Current(Exception error)
        {
            string owner = null;
            if (error is COMException && ((COMException)error).ErrorCode == CannotOpen)
            {
                var windowHandle = Native.GetOpenClipboardWindow();
                // The owner is reported only when the open-clipboard window belongs to another
                // process; otherwise owner stays null and the generic busy message is used.
                if (Native.Pid(windowHandle) != (uint)System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    owner = Native.ProcessName(windowHandle);
                }
            }
            return Describe(error, owner);
        }
    }
}
