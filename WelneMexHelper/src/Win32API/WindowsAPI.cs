/*
 * Tells whether the running process's Windows identity belongs to the built-in Administrators
 * group, and reports false when the check throws.
 */
using System;
using System.Security.Principal;
using WelneMex.Log;

namespace WelneMex.Win32API
{
    public class WindowsAPI
    {
        public static bool IsTheLoginUserAdmin
        {
            get
            {
                try
                {
                    // Checks the account this process runs as, not whoever is signed in at the
                    // console.
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    Logger.Me.Warn("IsTheLoginUserAdmin -- " + ex.Message);
                }
                return false;
            }
        }
    }
}
