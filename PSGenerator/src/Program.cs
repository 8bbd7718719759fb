/*
 * Copies data piped on standard input into a new .ps file, then starts a companion executable, but
 * only when the first argument matches Utils.TaskArg. The target folder is the logged-on user's
 * local app-data subfolder, with the file name prefixed "NEW_". If that lookup throws, the file
 * goes to Utils.LocalAppDataDir with no prefix, after granting access to that folder. The
 * companion program starts only if the whole copy succeeded.
 */
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.Win32API;
using System;
using System.IO;
using System.Reflection;

namespace PSGenerator {
    class Program {
        static void Main() {
            // The logger is set up before anything else because every later step writes to it.
            Logger.Me.Init(Utils.FindUniqueLogFileName("PSGeneratorLog"));
            Logger.Me.Info(string.Format("Running under user '{0}'", Environment.UserName));

            string[] args = Environment.GetCommandLineArgs();
            Logger.Me.Info("args: " + string.Join(",", args));
            if (args.Length > 1) {
                try {
                    if( args[1].ToLower() == "-install" ) {
                        String installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    } else if( args[1].ToLower() == "-uninstall" ) {
                    }
                } catch (Exception ex) {
                    Logger.Me.Critical("Printer installation failed -- " + ex.Message);
                }
            }

            // The argument is lowercased before comparing, so this matches only if Utils.TaskArg
            // is itself lowercase.
            if (args.Length > 1 && args[1].ToLower() == Utils.TaskArg) {
                String lad = Utils.LocalAppDataDir;
                String newPrefix = String.Empty;
                try {

                    String currentLogonUser = Utils.CurrentUserName;
                    Logger.Me.Info("Current Logon user " + currentLogonUser);
                    String userProfilePath = LogonUserInfo.GetLocalAppDataForUser(currentLogonUser);
                    if (!String.IsNullOrEmpty(userProfilePath)) {
                        lad = Utils.CreateDir(userProfilePath, "\\WelneMex");
                    }

                    Logger.Me.Info("Logon user Local AppData: " + lad);
                    // Set only after the per-user lookup finishes without throwing, so fallback
                    // files carry no prefix.
                    newPrefix = "NEW_";
                } 
                catch(Exception ex) {
                    Logger.Me.Error("LogonUserInfoTest: " + ex.Message + ", $: " + ex.StackTrace);

                    // Reset here because the exception may come after lad already points to the
                    // per-user folder.
                    lad = Utils.LocalAppDataDir;
                    LogonUserInfo.GrantAccess(lad);
                }

                bool ok = true;
                String newPsFile = Utils.FindANewFileName(lad, ".ps", newPrefix, true);
                Logger.Me.Info("Got new ps file - " + newPsFile);
                try {
                    byte[] bytes = new byte[16384];
                    int n = 0;
                    using FileStream outputPsFile = File.Open(lad + newPsFile, FileMode.Create);
                    Stream stdin = Console.OpenStandardInput();

                    // Copies in 16 KB chunks until Read returns 0 at end of input, writing only
                    // the n bytes each pass read.
                    while ((n = stdin.Read(bytes, 0, bytes.Length)) > 0) {
                        outputPsFile.Write(bytes, 0, n);
                    }

                    outputPsFile.Close();
                } catch (Exception e) {
                    Logger.Me.Critical(e.Message);
                    // A failed copy leaves ok false, so the companion program is not started.
                    ok = false;
                }

                if (ok) {
                    Utils.LaunchProgram(Utils.AppDir + "WelneMex.exe", Utils.TaskArg, true, true);
                }
            } else {
                Console.WriteLine("I have nothing to do!");
            }
        }
    }
}
