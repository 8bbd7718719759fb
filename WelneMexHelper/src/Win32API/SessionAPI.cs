/*
 * Finds who is signed in at the physical console. The kernel32 call gives the console's session
 * id, and GetLogonUserSession passes that id to WTSQuerySessionInformationW to read the session's
 * user name. Both public methods catch any exception, log it as a warning and return NO_SESSION or
 * null, so a caller sees a failure only as that value.
 */
using System;
using System.Runtime.InteropServices;
using WelneMex.Log;

namespace WelneMex.Win32API
{
    public class SessionAPI
    {
        public class LogonUserSession
        {
            public string UserName;
        }

        /// <summary>
        /// The id WTSGetActiveConsoleSessionId gives when no session is attached to the console;
        /// GetLogonUserSession then skips the query and returns null.
        /// </summary>
        const uint NO_SESSION = 0xFFFFFFFF;
        /// <summary>
        /// The WTS_INFO_CLASS value WTSUserName, which makes the query return the session's user
        /// name.
        /// </summary>
        const int WTS_USER_NAME = 5;

        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        static extern uint GetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Exposes the kernel call under its native name. A load or call failure, such as a missing
        /// DLL or entry point, is logged and returned as NO_SESSION.
        /// </summary>
        public static uint WTSGetActiveConsoleSessionId()
        {
            try
            {
                return GetActiveConsoleSessionId();
            }
            catch (Exception ex)
            {
                Logger.Me.Warn("WTSGetActiveConsoleSessionId -- " + ex.Message);
            }
            return NO_SESSION;
        }

        /// <summary>
        /// The user signed in at the console, or null when there is none.
        /// </summary>
        public static LogonUserSession GetLogonUserSession()
        {
            try
            {
                uint sessionId = GetActiveConsoleSessionId();
                IntPtr buffer;
                uint length;
                // IntPtr.Zero is the handle of the local server, and the && skips the query when
                // there is no console session.
                if (sessionId != NO_SESSION && WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WTS_USER_NAME, out buffer, out length))
                {
                    string name = Marshal.PtrToStringUni(buffer);
                    // wtsapi32 allocates the buffer, so it is freed with WTSFreeMemory, and only
                    // after the name has been copied into a managed string.
                    WTSFreeMemory(buffer);
                    // An empty name counts as no user and falls through to null.
                    if (!string.IsNullOrEmpty(name))
                    {
                        return new LogonUserSession { UserName = name };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Warn("GetLogonUserSession -- " + ex.Message);
            }
            return null;
        }
    }
}
