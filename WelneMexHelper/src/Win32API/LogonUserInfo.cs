using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using WelneMex.Log;

namespace WelneMex.Win32API
{
    public class LogonUserInfo
    {
        /// <summary>
        /// Gives the local Users group full access to the folder and all below it.
        /// </summary>
        public static void GrantAccess(string dir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                DirectorySecurity ds = di.GetAccessControl();
                ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(ds);
            }
            catch (Exception ex)
            {
                Logger.Me.Warn("GrantAccess to " + dir + " failed -- " + ex.Message);
            }
        }

        /// <summary>
        /// The user's local app-data folder from the user's profile, without a trailing
        /// backslash; empty when the user or the profile is not found.
        /// </summary>
        public static string GetLocalAppDataForUser(string user)
        {
            try
            {
                string sid = new NTAccount(user).Translate(typeof(SecurityIdentifier)).Value;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
                {
                    string profile = key?.GetValue("ProfileImagePath") as string;
                    if (!string.IsNullOrEmpty(profile))
                    {
                        return profile + "\\AppData\\Local";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Warn("GetLocalAppDataForUser " + user + " -- " + ex.Message);
            }
            return string.Empty;
        }
    }
}
