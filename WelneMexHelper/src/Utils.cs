/*
 * Static helpers that work out and create per-user and machine-wide storage folders, launch
 * processes, and provide small file, text, hashing and parsing routines. Folder properties are
 * built from one another: GlobalAppDataDir underlies AppUsersDir, and, when running as SYSTEM,
 * LocalAppDataDir too, which places each user in a subfolder named by CurrentUserName. Every
 * folder path is returned with a trailing backslash, so callers append file names directly.
 * Reading these properties creates any missing folder as a side effect. Most members catch their
 * own exceptions, log them through Logger.Me, and return an empty or partial result instead of
 * throwing.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.IO;
using System.Linq;

using WelneMex.Log;
using WelneMex.Win32API;

namespace WelneMex.Helper
{
    /// <summary>
    /// Various functions and services used by WelneMex.
    /// </summary>
    public class Utils
    {
        public const string PPPName = "WelneMex";
        /// <summary>
        /// The application name.
        /// </summary>
        public const string AppName = "WelneMex";
        public const string AppVersion = "1.11";
        public const string ArgsSeparator = "skrnlwrtr";
        /// <summary>
        /// Delegate WelneMex launch task name.
        /// </summary>
        public const string TaskNameLaunchPP = "FireWelneMex";
        public const string TaskArg = "-genps";

        /// <summary>
        /// Cache behind CurrentUserName, filled on the first read and then kept for the life of the
        /// process.
        /// </summary>
        private static string _username;
        

        public const string GuiLogFilePrefix = "WelneMexLog-";

        /// <summary>
        /// Folder holding the executing assembly, with a trailing backslash; on failure the error
        /// is logged and an empty string is returned.
        /// </summary>
        public static string AppDir
        {
            get
            {
                string appDir = string.Empty;
                try
                {
                    appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    appDir += "\\";
                }
                catch (Exception ex)
                {
                    Logger.Me.Critical(ex.Message);
                }
                return appDir;
            }
        }


        /// <summary>
        /// Exact, case-sensitive comparison with the account name Windows reports for the local
        /// system account.
        /// </summary>
        public static bool IsRunningAsSystem
        {
            get
            {
                return Environment.UserName == "SYSTEM";
            }
        }

        /// <summary>
        /// Under SYSTEM, names the signed-in user rather than the service account. If no logon
        /// session is found, or it reports SYSTEM too, the active console session id is appended,
        /// so session 1 gives "SYSTEM1". Any non-empty result is cached and never recomputed.
        /// </summary>
        public static string CurrentUserName
        {
            get
            {
                if (string.IsNullOrEmpty(_username))
                {
                    if (IsRunningAsSystem)
                    {
                        string name = SessionAPI.GetLogonUserSession()?.UserName ?? Environment.UserName;
                        if(name == "SYSTEM")
                        {
                            name += SessionAPI.WTSGetActiveConsoleSessionId().ToString();
                        }
                        _username = name;
                    }
                    else
                    {
                        _username = Environment.UserName;
                    }
                }
                return _username;
            }
        }
      

        /// <summary>
        /// Appends dirname to basePath without inserting a separator, so basePath must already end
        /// in a backslash. It creates the folder if absent and returns the path with a backslash
        /// added, e.g. ("C:\\A\\", "Log") gives "C:\\A\\Log\\". The optional one-element array acts
        /// as an out flag that is set only when this call made the folder. On failure it logs and
        /// returns the path built so far.
        /// </summary>
        public static string CreateDir(string basePath, string dirname, bool[] created = null)
        {
            string uniqueDir = basePath;
            try
            {
                if (!string.IsNullOrEmpty(dirname))
                {
                    uniqueDir += dirname;
                }

                if (!Directory.Exists(uniqueDir))
                {
                    Directory.CreateDirectory(uniqueDir);
                    // The flag stays false when the folder already existed, which
                    // MakeUniqueDirectory relies on to tell a fresh folder from an old one.
                    if (created != null && created.Length > 0)
                    {
                        created[0] = true;
                    }
                }

                uniqueDir += "\\";
            }
            catch (Exception ex)
            {
                Logger.Me.Critical(ex.Message);
            }
            return uniqueDir;
        }


        public static string LocalAppDataDir
        {
            get
            {
                string appPath = string.Empty;
                try
                {
                    string dirName = string.Empty;
                    if (IsRunningAsSystem)
                    {
                        // Under SYSTEM the per-user folder sits under the machine-wide folder, at
                        // SLSYS\<user>\, because SYSTEM's own LocalApplicationData is not the
                        // signed-in user's. Otherwise the path becomes <LocalAppData>\WelneMex\.
                        appPath = GlobalAppDataDir + "SLSYS\\";
                        dirName = CurrentUserName;
                    }
                    else
                    {
                        appPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        dirName = "\\WelneMex";
                    }

                    // Non-SYSTEM case: "<LocalAppData>" + "\\WelneMex" + "\\" gives
                    // "<LocalAppData>\\WelneMex\\". Under SYSTEM it gives
                    // "<global>\\SLSYS\\<user>\\", created if missing.
                    appPath = CreateDir(appPath, dirName);
                }
                catch (Exception ex)
                {
                    Logger.Me.Critical(ex.Message);
                }
                return appPath;
            }
        }

        /// <summary>
        /// Same path LocalAppDataDir gives under SYSTEM, but this property does not create the user
        /// folder. Reading it still creates the global folder through GlobalAppDataDir.
        /// </summary>
        public static string GlobalUserAppDataDir => GlobalAppDataDir + "SLSYS\\" + CurrentUserName + "\\";

        /// <summary>
        /// No trailing backslash here; GlobalAppDataDir adds it through CreateDir.
        /// </summary>
        public static string WELNEMEX_GLOBAL_APP_DATA_DIR => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\WelneMex";

        public static string GlobalAppDataDir
        {
            get
            {
                string globalPath = WELNEMEX_GLOBAL_APP_DATA_DIR;
                try
                {
                    // Existence is checked before creation so GrantAccess runs only on the call
                    // that actually made the folder, not on each later read.
                    bool alreadyExists = Directory.Exists(globalPath);
                    globalPath = CreateDir(globalPath, "");
                    if (!alreadyExists)
                    {
                        LogonUserInfo.GrantAccess(globalPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Me.Critical(ex.Message);
                }
                return globalPath;
            }
        }

        private static string CreateLocalDir(string dirname)
        {
            return CreateDir(LocalAppDataDir, dirname);
        }

        private static string CreateGlobalDir(string dirname)
        {
            return CreateDir(GlobalAppDataDir, dirname);
        }


        /// <summary>
        /// Reading this property creates "&lt;global&gt;\\Users\\" if missing, even when the caller
        /// only means to delete.
        /// </summary>
        public static string AppUsersDir
        {
            get
            {
                return CreateGlobalDir("Users");
            }
        }

        // maintanence function:
        public static void DeleteAllAppStuffForAllUsers()
        {
            try
            {
                foreach (string f in Directory.GetFiles(AppUsersDir, "*.txt"))
                {
                    try
                    {
                        string[] flines = File.ReadAllLines(f);
                        if(flines.Length > 0)
                        {
                            try
                            {
                                Directory.Delete(flines[0], true);
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch
                    {
                        
                    }
                }
            }
            catch
            {

            }

            try
            {
                // The GlobalAppDataDir getter recreates the folder, and grants access, if it is
                // missing, just before this deletes it.
                Directory.Delete(GlobalAppDataDir, true);
            }
            catch
            {
            }
        }

        public static string AppLogDir
        {
            get
            {
                return CreateLocalDir("Log");
            }
        }

        public static string AppEmailQueueDir
        {
            get
            {
                return CreateLocalDir("EmailQueue");
            }
        }

        /// <summary>
        /// Pages are numbered from 1 in iTextSharp. Their text is joined with no separator between
        /// pages. If reading fails partway, the pages already extracted are returned; if the file
        /// cannot be opened, the result is empty.
        /// </summary>
        public static string GetTextFromPdf(string pdfFilename)
        {
            string contents = "";
            iTextSharp.text.pdf.PdfReader reader = null;
            try
            {
                reader = new iTextSharp.text.pdf.PdfReader(pdfFilename);
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {

                    // A fresh strategy per page, since a text extraction strategy accumulates the
                    // text it is given.
                    iTextSharp.text.pdf.parser.SimpleTextExtractionStrategy strategy = new iTextSharp.text.pdf.parser.SimpleTextExtractionStrategy();

                    contents += iTextSharp.text.pdf.parser.PdfTextExtractor.GetTextFromPage(reader, i, strategy);
                }
            }
            catch
            {
            }
            finally
            {
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                    catch
                    {

                    }                    
                }
            }
            return contents;
        }


        /// <summary>
        /// Picks a numbered name in the per-user app folder with no prefix, e.g. "0.pdf", then
        /// "1.pdf" and so on.
        /// </summary>
        public static string FindANewFileName(string ext, bool onlyFilename = false)
        {
            return FindANewFileName(LocalAppDataDir, ext, string.Empty, onlyFilename);
        }

        /// <summary>
        /// Tries inDir + prefix + counter + ext from counter 0 upward and returns the first name
        /// not on disk. For example, with prefix "a" and ext ".pdf", where a0.pdf exists, it
        /// returns "a1.pdf". With onlyFilename, the folder part is left off. ext must include its
        /// dot.
        /// </summary>
        public static string FindANewFileName(string inDir, string ext, string prefix = "", bool onlyFilename = false)
        {
            string filename = string.Empty;
            try
            {
                int iter = 0;
                do
                {


                    filename = inDir + prefix + iter.ToString() + ext;
                    if (!File.Exists(filename))
                    {
                        return onlyFilename ? (prefix + iter.ToString() + ext) : filename;
                    }
                    iter++;
                } while (true);



            }
            catch (Exception ex)
            {
                Logger.Me.Critical(ex.Message);
            }
            return filename;
        }

        /// <summary>
        /// Creates numbered subfolders 0, 1, 2 and so on of the per-user app folder and returns the
        /// first one this call created, with a trailing backslash. It returns an empty string on
        /// failure.
        /// </summary>
        public static string MakeUniqueDirectory()
        {
            try
            {
                int iter = 0;
                do
                {
                    bool[] created = new bool[1];
                    string uniqueDir = CreateDir(LocalAppDataDir, iter.ToString(),  created);
                    if (created[0])
                    {
                        return uniqueDir;
                    }
                    // A folder that could not be made ends the search, or it would go on forever.
                    if (!Directory.Exists(uniqueDir))
                    {
                        break;
                    }
                    iter++;
                } while (true);
            }
            catch (Exception ex)
            {
                Logger.Me.Critical(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Deletes numbered subfolders from 0 upward and stops at the first number with no folder.
        /// Any folder after such a gap is left in place. A folder that cannot be deleted is
        /// skipped, and the count goes on.
        /// </summary>
        public static void DeleteAllTempPDFDir()
        {
            try
            {
                int iter = 0;
                do
                {
                    string dir = LocalAppDataDir + iter.ToString();
                    if (Directory.Exists(dir))
                    {

                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        break;
                    }
                    iter++;
                } while (true);
                
            }
            catch
            {
            }
        }


        /// <summary>
        /// waitToFinish below 0 waits until the process exits, above 0 waits at most that many
        /// milliseconds, and 0 returns right after starting. The result is an empty string on
        /// success or the exception message on failure.
        /// </summary>
        public static string LaunchProgram(string path, string args, bool doShellExec, bool makeVisible = true, int waitToFinish = 0)
        {
            string res = string.Empty;
            try
            {
                ProcessStartInfo p = new ProcessStartInfo();
                p.UseShellExecute = doShellExec;
                p.Arguments = args;
                p.FileName = path;
                p.WindowStyle = makeVisible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                using Process proc = new Process();
                proc.StartInfo = p;

                proc.Start();

                if (waitToFinish < 0)
                {
                    proc.WaitForExit();
                }
                else if (waitToFinish > 0)
                {
                    proc.WaitForExit(waitToFinish);
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Error(ex.Message);
                res = ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Starts the program without waiting and without keeping the Process object. A path that
        /// does not exist returns an empty string, the same as success, and nothing is logged.
        /// </summary>
        public static string LaunchProgramDetached(string path, string args)
        {
            string res = string.Empty;
            try
            {
                if(File.Exists(path))
                {
                    Logger.Me.Info("LaunchProgram -- app: " + path + ", args: " + args);
                    ProcessStartInfo startInfo = new ProcessStartInfo()
                    {
                        Arguments = args,
                        FileName = path
                    };
                    Process.Start(startInfo);
                    Logger.Me.Info(path + " has been started");
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Error(ex.Message);
                res = ex.Message;
            }

            return res;
        }

        public static bool IsFileUsedbyAnotherProcess(string filename)
        {
            try
            {
                // Opening with FileShare.None fails with IOException whenever another handle is
                // open on the file. The stream is closed at once, because only the open attempt
                // matters.
                using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (System.IO.IOException)
            {
                //the file is used by another process; ex.Message will be "The process cannot access the file 'filename' because it is being used by another process."
                return true;
            }

            //the file is not used by any process
            return false;
        }


        // MessageDigest CryptoService
        public static String GetMd5Hash(String input)
        {
            string ret = String.Empty;
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var result = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                    var strResult = new System.Text.StringBuilder();
                    for (int i = 0; i < result.Length; i++)
                    {
                        strResult.Append(result[i].ToString("x2"));
                    }
                    ret = strResult.ToString().ToLower();
                }
            }
            catch(Exception ex)
            {
                Logger.Me.Warn(ex.Message);
            }
            return ret;
        }


        // 48 57 65 90 97 122
        public static String RandomAlphaNumString(int len)
        {
            String ret = "";

            using (var rand = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                int count = 1;
                while (count <= len)
                {
                    rand.GetBytes(buffer);
                    // Each random byte is folded into 0..127 and kept only if it is a letter or
                    // digit; for example, 200 becomes 72, which is 'H'. Other bytes are thrown
                    // away and another is drawn. A len of 0 or less returns an empty string.
                    int i = buffer[0] % 128;
                    if ((i >= 48 && i <= 57) || (i >= 65 && i <= 90) || (i >= 97 && i <= 122))
                    {
                        ret = ret + (char)(i);
                        count++;
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Builds the name inside the per-user Log folder, creating that folder if needed.
        /// </summary>
        public static string FindUniqueLogFileName(string prefix)
        {
            return FindUniqueFileName(AppLogDir, prefix, "txt");
        }

        /// <summary>
        /// Name pattern is "&lt;prefix&gt;-yyyy-MM-dd-HH-mm-ss.&lt;ext&gt;", then "-1", "-2" and so
        /// on are inserted before the extension while the name is taken. The clock is read again on
        /// each retry, so the timestamp part can change between attempts. ext is passed without a
        /// dot, and dir must end in a backslash.
        /// </summary>
        public static string FindUniqueFileName(string dir, string fileNamePrefix, string ext)
        {
            int counter = 0;
            string fileName = dir + string.Format("{0}-{1}.{2}", fileNamePrefix, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"), ext);
            while (File.Exists(fileName))
            {
                counter++;
                fileName = dir + string.Format("{0}-{1}-{2}.{3}", fileNamePrefix, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"), counter, ext);
            }

            return fileName;
        }


        /// <summary>
        /// Reads the target path stored inside a Windows shell link file. Any extension other than
        /// .lnk, in any letter case, throws before the file is opened. Read errors propagate to the
        /// caller.
        /// </summary>
        public static string FindShortcutTarget(string file)
        {
            if (Path.GetExtension(file).ToLower() != ".lnk")
            {
                throw new Exception("Supplied file must be a .LNK file");
            }

            FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read);
            // Disposing the BinaryReader also closes fileStream, so no separate using is needed
            // for it.
            using (System.IO.BinaryReader fileReader = new BinaryReader(fileStream))
            {
                fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                uint flags = fileReader.ReadUInt32();        // Read flags
                // Only the lowest flag bit is tested here; no other flag is looked at.
                if ((flags & 1) == 1)
                {                      // Bit 1 set means we have to
                    // skip the shell item ID list
                    fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                    uint offset = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                    fileStream.Seek(offset, SeekOrigin.Current); // Seek past it (to the file locator info)
                }

                // Example: with the info struct at 100, a total length of 80 and a path offset of
                // 30, the path starts at 130 and 180 - 130 - 2 = 48 bytes are read.
                long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                                                             // structure begins
                uint totalStructLength = fileReader.ReadUInt32(); // read the length of the whole struct
                fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                uint fileOffset = fileReader.ReadUInt32(); // read offset to base pathname
                                                           // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                fileStream.Seek((fileInfoStartsAt + fileOffset), SeekOrigin.Begin); // Seek to beginning of
                                                                                    // base pathname (target)

                long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2 ; // read
                                                                                                     // the base pathname. I don't need the 2 terminating nulls.
                // The base path is stored in the system code page, one byte a character.
                return Encoding.Default.GetString(fileReader.ReadBytes((int)pathLength));
            }
        }

        /// <summary>
        /// Finds beforeNumber from startFrom, then afterNumber after it, and converts the text
        /// between them. For example, "id=42;" with "id=" and ";" gives 42 and true. When a marker
        /// is not found or the text is not a valid Int32, it returns false with number left at 0.
        /// </summary>
        public static bool ExtractInteger(string source, string beforeNumber, string afterNumber, out int number, int startFrom = 0)
        {
            number = 0;
            try
            {
                int start = source.IndexOf(beforeNumber, startFrom);
                int end = source.IndexOf(afterNumber, start + beforeNumber.Length);
                if ((start >= 0) && (end >= 0))
                {
                    string numChar = source.Substring(start + beforeNumber.Length, end - (start + beforeNumber.Length));
                    number = Convert.ToInt32(numChar);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }
    }
}
