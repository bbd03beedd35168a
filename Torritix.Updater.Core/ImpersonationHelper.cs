using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using log4net;

namespace Torritix.Updater.Core
{
    public static class ImpersonationHelper
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// The tray's command-line switch for a start by the service: no intro balloon.
        public const string HideIntroBalloonSwitch = "/hideIntroBalloon";

        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_IMPERSONATE = 0x0004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// Starts the tray app from the service's folder in the session of the user at the console.
        public static void LaunchDefaultTrayApp()
        {
            string trayApp = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), AppConstants.File.TrayAppExe);
            IntPtr token;
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
            {
                Log.WarnFormat("No user token for the active session (error {0}); tray app not started.", Marshal.GetLastWin32Error());
                return;
            }
            try
            {
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                PROCESS_INFORMATION processInfo;
                if (!CreateProcessAsUser(token, trayApp, string.Format("\"{0}\" {1}", trayApp, HideIntroBalloonSwitch), IntPtr.Zero, IntPtr.Zero,
                        false, 0, IntPtr.Zero, Path.GetDirectoryName(trayApp), ref startupInfo, out processInfo))
                {
                    Log.ErrorFormat("Could not start {0} (error {1}).", trayApp, Marshal.GetLastWin32Error());
                    return;
                }
                Log.InfoFormat("Started {0} (Process ID: {1}).", trayApp, processInfo.dwProcessId);
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        public static WindowsIdentity GetIdentityOfProcess(int processId)
        {
            IntPtr token;
            using (Process process = Process.GetProcessById(processId))
            {
                if (!OpenProcessToken(process.Handle, TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE, out token))
                    throw new InvalidOperationException(string.Format("Cannot open the token of process {0} (error {1}).", processId, Marshal.GetLastWin32Error()));
            }
            try
            {
                return new WindowsIdentity(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
