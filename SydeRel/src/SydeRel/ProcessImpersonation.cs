/*
 * Launches a program inside a given Windows session under the identity of the user logged on
 * there. The session's user token is fetched, duplicated into a primary token, given that user's
 * environment block, and handed to CreateProcessAsUser on the interactive desktop. A finally block
 * releases the tokens and the environment block, and the new process's handles are closed once it
 * has started, so only its id leaves the method. Failures surface as Win32Exception carrying the
 * last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SydeRel
{
    /// <summary>
    /// Starts a program in a remote-desktop session as that session's user
    /// </summary>
    internal static class ProcessImpersonation
    {
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateNoWindow = 0x08000000;
        private const int StartfUseShowWindow = 0x00000001;

        /// <summary>
        /// Mirrors the Win32 STARTUPINFOW layout field for field. Sequential layout and Unicode
        /// strings keep the marshalled struct in the shape CreateProcessAsUser reads, so the fields
        /// must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts the program with the token of the user logged on to the session; returns the new process id
        /// </summary>
        public static int StartProcessInSession(int sessionId, string path, string commandLine, string workingDirectory, bool visible)
        {
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                // The calls run in order and stop at the first failure, so the exception reports
                // that call's error, and the finally block still releases whatever was already
                // obtained. WTSQueryUserToken fails unless the caller holds the SE_TCB_NAME
                // privilege, as a LocalSystem service does.
                if (!WTSQueryUserToken((uint)sessionId, out userToken) ||
                    !DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken) ||
                    !CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // winsta0\default is the interactive user's desktop. wShowWindow 5 shows the
                // window and 0 hides it, and it only takes effect because dwFlags sets
                // StartfUseShowWindow; cb is filled in next, before the call reads it.
                var startupInfo = new StartupInfo { lpDesktop = @"winsta0\default", dwFlags = StartfUseShowWindow, wShowWindow = (short)(visible ? 5 : 0) };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                var flags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);
                // With arguments, the quoted path is put first so the program sees its own name as
                // the first argument: path C:\App\x.exe and commandLine -v give "C:\App\x.exe" -v.
                // A null commandLine passes null, so the path is run with no arguments.
                if (!CreateProcessAsUser(primaryToken, path, commandLine == null ? null : "\"" + path + "\" " + commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment, workingDirectory, ref startupInfo, out var processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Closing both handles does not end the process; the caller gets only its id.
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return processInformation.dwProcessId;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
