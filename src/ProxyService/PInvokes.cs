/*
 * Declares Win32 entry points for Terminal Services messaging, user logon and process creation
 * under a token, with the structs they marshal. ShowDesktopMessage chains two of them: it looks up
 * the session attached to the physical console and sends it a message box through the local server
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ProxyService
{
    class PInvokes
    {
        [DllImport("kernel32.dll")]
        static extern int WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSSendMessage(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.I4)] int SessionId,
            String pTitle,
            [MarshalAs(UnmanagedType.U4)] int TitleLength,
            String pMessage,
            [MarshalAs(UnmanagedType.U4)] int MessageLength,
            [MarshalAs(UnmanagedType.U4)] int Style,
            [MarshalAs(UnmanagedType.U4)] int Timeout,
            [MarshalAs(UnmanagedType.U4)] out int pResponse,
            bool bWait);
        /// <summary>
        /// Zero stands for the local server in WTS calls.
        /// </summary>
        internal static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// Values for WTSSendMessage's Style argument; a button value and an icon value can be
        /// combined with OR. MB_ICONEXCLAMATION and MB_ICONWARNING share 0x30, so they are the same
        /// style.
        /// </summary>
        public enum MessageBoxStyle : uint
        {
            MB_OK = 0x00000000,
            MB_OKCANCEL = 0x00000001,
            MB_RETRYCANCEL = 0x00000005,
            MB_YESNO = 0x00000004,
            MB_YESNOCANCEL = 0x00000003,
            MB_ICONEXCLAMATION = 0x00000030,
            MB_ICONWARNING = 0x00000030,
            MB_ICONINFORMATION = 0x00000040
        }
        public bool ShowDesktopMessage(string messageText, string messageTitle)
        {
            int resp = 0;
            int sessionID = WTSGetActiveConsoleSessionId();
            // Timeout 0 with bWait true makes the call block until the user closes the box, and
            // resp receives the button pressed. A false return is a failure whose code
            // Marshal.GetLastWin32Error can read, since SetLastError is set.
            return WTSSendMessage(WTS_CURRENT_SERVER_HANDLE, sessionID, messageTitle, messageTitle.Length, messageText, messageText.Length, (int)MessageBoxStyle.MB_OK, 0, out resp, true);
        }
        /// <summary>
        /// On success phToken receives a token handle for the given credentials, which the caller
        /// must close with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
             String lpszUsername,
             String lpszDomain,
             String lpszPassword,
             int dwLogonType,
             int dwLogonProvider,
             out IntPtr phToken
        );
        /// <summary>
        /// CharSet.Auto marshals the strings as Unicode on Windows NT systems, which matches the
        /// Unicode layout declared for STARTUPINFO.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation
        );
        /// <summary>
        /// nLength must hold the struct's size before it is passed.
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            /// <summary>
            /// cb must hold the marshalled size of this struct before the call.
            /// </summary>
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
        /// <summary>
        /// Filled by CreateProcessAsUser with handles to the new process and its primary thread,
        /// which the caller must close.
        /// </summary>
        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;
        }
    }
}
