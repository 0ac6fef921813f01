/*
 * Decides how an elevated start is handled and, when allowed, restarts the program without
 * elevation through Explorer. Elevated reports the administrator role, RequireCompatibility checks
 * the saved preference, and Relaunch checks that the desktop shell runs as the same user and
 * unelevated before asking ExplorerLaunch to start this assembly again. The new command line
 * begins with RelaunchMarker, so a second instance that is still elevated stops at the marker
 * check instead of looping. Quote builds each argument so the new process sees the same argument
 * list.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BelvoFen
{
    internal static class StartupPrivileges
    {
        /// <summary>
        /// Relaunch puts this first in the new process's arguments, so seeing it again means a
        /// relaunch already happened and still came up elevated.
        /// </summary>
        internal const string RelaunchMarker = "--shell-user-start";

        [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(IntPtr token, int information, out int value, int size, out int length);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        internal static bool Elevated
        {
            get
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Throws when the stored AdminStartupCompatibility preference is false, so the caller
        /// stops before any relaunch.
        /// </summary>
        internal static void RequireCompatibility(string root)
        {
            if (Vault.ReadPreferences(root).AdminStartupCompatibility == false)
            {
                throw new InvalidOperationException("管理员启动兼容已关闭。请用普通权限打开灵感剪贴板；如需自动切换，请在‘设置 → 界面 → 系统入口’开启‘管理员启动兼容’。");
            }
        }

        /// <summary>
        /// Each failed check throws, so ExplorerLaunch.Start is reached only when the shell window
        /// exists, its token can be opened and read, its user matches Program.Identity and its
        /// elevation value is zero.
        /// </summary>
        internal static void Relaunch(string[] args)
        {
            if (args.Contains(RelaunchMarker))
            {
                throw new InvalidOperationException("无法切换到普通用户权限。请取消程序属性中的‘以管理员身份运行’，并确认资源管理器以普通权限运行，再重新打开。没有修改原有数据。");
            }
            IntPtr shell = GetShellWindow();
            if (shell == IntPtr.Zero)
            {
                throw new InvalidOperationException("未找到资源管理器桌面，请先打开资源管理器再重试。");
            }

            uint shellPid;
            // The returned thread id is ignored; only the owning process id is needed.
            GetWindowThreadProcessId(shell, out shellPid);
            // A zero handle short-circuits the token call below, and the finally closes whatever
            // was opened.
            IntPtr handle = OpenProcess(0x1000, false, shellPid);
            IntPtr token = IntPtr.Zero;
            int elevation;
            int length;
            try
            {
                if (handle == IntPtr.Zero || !OpenProcessToken(handle, 0x00000008, out token))
                {
                    throw new InvalidOperationException("无法检查桌面用户权限，请用普通权限启动灵感剪贴板。");
                }
                using (WindowsIdentity shellIdentity = new WindowsIdentity(token))
                {
                    // Compares the shell user's SID string with Program.Identity, so the relaunch
                    // cannot move the program to a different Windows account.
                    if (shellIdentity.User.Value != Program.Identity)
                    {
                        throw new InvalidOperationException("当前管理员进程与桌面用户不同。请在原来的 Windows 用户中以普通权限启动，以免切换数据账户。");
                    }
                    // Reads four bytes into elevation; a nonzero value means Explorer itself is
                    // elevated and would hand that on to the new process.
                    if (!GetTokenInformation(token, 20, out elevation, 4, out length))
                    {
                        throw new InvalidOperationException("无法读取桌面权限状态，请用普通权限启动。");
                    }
                    if (elevation != 0)
                    {
                        throw new InvalidOperationException("资源管理器也在管理员模式运行，无法切换到普通权限。请恢复普通权限桌面后再试。");
                    }
                }
            }
            finally
            {
                // Both handles are closed on every path, including each throw above.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }

            // Starts this assembly's file again with the marker first, then the original
            // arguments, each quoted and joined by single spaces.
            ExplorerLaunch.Start(typeof(Program).Assembly.Location, string.Join(" ", (new[] { RelaunchMarker }).Concat(args).Select(Quote)));
        }

        /// <summary>
        /// Wraps value in double quotes so standard Windows argument parsing returns it unchanged;
        /// backslashes are counted and written only once the next character is known. Before a
        /// quote they are doubled plus one escape, before the closing quote doubled, elsewhere kept
        /// as is. Example: a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\"; an empty value
        /// gives "".
        /// </summary>
        internal static string Quote(string value)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\') { backslashes++; continue; }
                if (character == '"') result.Append('\\', backslashes * 2 + 1);
                else result.Append('\\', backslashes);
                result.Append(character);
                backslashes = 0;
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Starts a program through the desktop window's own shell view, so the process is created
        /// by Explorer with its token rather than with this elevated one.
        /// </summary>
        private static class ExplorerLaunch
        {
            /// <summary>
            /// The placeholder methods in these interfaces must keep their exact count and order,
            /// because COM calls go by vtable slot; one more or fewer would make the named method
            /// call a different one.
            /// </summary>
            [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
            private interface IShellWindows
            {
                // Count, Item, _NewEnum, Register, RegisterPending, Revoke, OnNavigate, OnActivated
                // come first; only their vtable slots matter.
                void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7();
                [return: MarshalAs(UnmanagedType.IDispatch)] object FindWindowSW(ref object location, ref object root, int kind, out int window, int options);
            }
            [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IServiceProvider { [return: MarshalAs(UnmanagedType.IUnknown)] object QueryService(ref Guid service, ref Guid interfaceId); }
            [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IShellBrowser
            {
                // IOleWindow's two methods and the ten browser methods before QueryActiveShellView.
                void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10(); void _11();
                IShellView QueryActiveShellView();
            }
            [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IShellView
            {
                // IOleWindow's two methods and the ten view methods before GetItemObject.
                void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10(); void _11();
                [return: MarshalAs(UnmanagedType.IDispatch)] object GetItemObject(uint item, ref Guid interfaceId);
            }

            /// <summary>
            /// Finds the desktop window in the shell windows collection, reaches its browser and
            /// active view, then calls ShellExecute on the view's Application object, so the new
            /// process is started from inside Explorer.
            /// </summary>
            internal static void Start(string path, string arguments)
            {
                var windows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
                // Location 0 is CSIDL_DESKTOP, kind 8 is SWC_DESKTOP and option 1 asks for the
                // IDispatch of the window found.
                object location = 0, root = null;
                int window;
                object desktop = windows.FindWindowSW(ref location, ref root, 8, out window, 1);
                if (desktop == null)
                {
                    throw new InvalidOperationException("未找到资源管理器桌面，请先打开资源管理器再重试。");
                }
                Guid browserService = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837"), browserId = typeof(IShellBrowser).GUID, dispatchId = new Guid("00020400-0000-0000-C000-000000000046");
                // The desktop's dispatch object is asked, as a service provider, for the browser;
                // a failed cast or call throws out of Start.
                var browser = (IShellBrowser)((IServiceProvider)desktop).QueryService(ref browserService, ref browserId);
                // Item 0 is SVGIO_BACKGROUND: the folder view object, whose Application is the
                // Shell object living inside Explorer.
                dynamic view = browser.QueryActiveShellView().GetItemObject(0, ref dispatchId);
                // Late-bound call through dynamic; the working directory is the folder holding the
                // started file.
                view.Application.ShellExecute(path, arguments, System.IO.Path.GetDirectoryName(path), "", 1);
            }
        }
    }
}
