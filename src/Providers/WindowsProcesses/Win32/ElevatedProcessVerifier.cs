using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WindowsProcessesProvider.Win32
{
    /// <summary>
    /// Tells whether a process runs elevated, from its access token.
    /// </summary>
    public static class ElevatedProcessVerifier
    {
        /// <summary>
        /// TOKEN_QUERY is the only access GetTokenInformation needs, and 20 is TokenElevation in
        /// TOKEN_INFORMATION_CLASS.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenElevation = 20;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns whether the process's token is elevated. Throws a Win32Exception when the token
        /// can't be read.
        /// </summary>
        public static bool IsProcessElevated(Process process)
        {
            IntPtr token;
            // process.Handle can itself throw, for example for a process that has already exited.
            if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                int elevation;
                int returnLength;
                // TOKEN_ELEVATION holds one DWORD, so a 4-byte int out parameter is the whole
                // structure.
                if (!GetTokenInformation(token, TokenElevation, out elevation, sizeof(int), out returnLength))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return elevation != 0;
            }
            finally
            {
                // This runs after both the return and either throw, so the opened token handle is
                // always closed.
                CloseHandle(token);
            }
        }
    }
}
