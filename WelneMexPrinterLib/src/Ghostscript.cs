/*
 * Drives the native 32-bit Ghostscript library to turn PostScript into PDF, split or merge PDFs,
 * and print files to a Windows printer. Each helper builds a Ghostscript argument array and passes
 * it to run. run creates a native instance, runs those arguments, then exits and deletes the
 * instance. It returns an empty string on success and an error text otherwise. FindJobName and
 * WindowsFontDir only read the file system and never call Ghostscript.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Runtime.InteropServices;
using WelneMex.Log;

namespace WelneMex.PrinterLib
{
    public class Ghostscript
    {
        /// <summary>
        /// Fills a GSVersion whose layout mirrors the native revision struct: two string pointers
        /// followed by two ints.
        /// </summary>
        [DllImport("gsdll32.dll", EntryPoint = "gsapi_revision", 
			 CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]

		//GSDLLAPI int GSDLLCALL gsapi_revision(gsapi_revision_t *pr, int len);
		extern static int gsapi_revision(ref GSVersion version, int len);

		[DllImport("gsdll32.dll", EntryPoint = "gsapi_new_instance",
			CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
								
		// gsapi_new_instance(gs_main_instance**, void*);
		private static extern int gsapi_new_instance(ref IntPtr pinstance, IntPtr handle);

		[DllImport("gsdll32.dll", EntryPoint = "gsapi_init_with_args",
			 CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
								
		// gsapi_init_with_args(gs_main_instance*, int, char**);
		private static extern int gsapi_init_with_args(IntPtr pInstance, int argc, [In, Out] string[] argv);

		[DllImport("gsdll32.dll", EntryPoint = "gsapi_exit", 
			CharSet = CharSet.Ansi,
			CallingConvention = CallingConvention.StdCall)]
		//gsapi_exit(gs_main_instance*);
		private static extern int gsapi_exit(IntPtr instance);


		[DllImport("gsdll32.dll", EntryPoint = "gsapi_delete_instance",
		 CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		//gsapi_delete_instance(gs_main_instance*);
		private static extern void gsapi_delete_instance(IntPtr pinstance);


        /// <summary>
        /// Passes the unmanaged size of the struct, so the native side writes no more than the
        /// fields declared in GSVersion.
        /// </summary>
        public static void getVersion(ref GSVersion version)
        {
			gsapi_revision(ref version, Marshal.SizeOf(version));
        }

		public static string run(string[] argv)
		{
			// Empty means the run finished; a failure to create the instance, an error code from
			// the run or a thrown exception fills this.
			string result = string.Empty;
			// Native Ghostscript takes this system's paths; the callers build them with backslashes.
			argv = Array.ConvertAll(argv, arg => arg.Replace('\\', Path.DirectorySeparatorChar));
			try
			{
				GSVersion version = new GSVersion();
				getVersion(ref version);
				IntPtr minst = IntPtr.Zero;
				// The second argument is a caller handle; zero passes none.
				int code = gsapi_new_instance(ref minst, IntPtr.Zero);

				if (code != 0)
				{
					return "Error in gs method gsapi_new_instance. Error code " + code;
				}
				// Ghostscript ignores argv[0], so the leading "ps2pdf" in every helper acts only
				// as a program name.
				code = gsapi_init_with_args(minst, argv.Length, argv);
				// A negative code is an error, except gs_error_Quit (-101), which a quit gives.
				if (code < 0 && code != -101)
				{
					result = "Error in gs method gsapi_init_with_args. Error code " + code;
				}
				// Exit must come before delete; the instance is only released once both calls have
				// run.
				gsapi_exit(minst);
				gsapi_delete_instance(minst);
			}
			catch (Exception ex)
			{
				result = ex.Message;
			}

			return result;
		}

		public static string PS2PDF(string psFile, string pdfFile)
		{
			string outputFile = string.Format("-sOutputFile={0}", pdfFile);
			// NOPAUSE and BATCH stop Ghostscript from prompting between pages and make it quit
			// after the file. SAFER limits file access from the PostScript, and -f marks the next
			// argument as the input file.
			return run(new string[] { "ps2pdf",
									"-dNOPAUSE", 
									"-dBATCH", 
									"-dSAFER", 
									"-sDEVICE=pdfwrite",
									"-r300",
									outputFile,
									"-f", psFile });
		}

		public static string WritePDF(string psFile, string pdfFile)
		{
			return PS2PDF(psFile, pdfFile);
		}

		public static string PrintToPrinter(string printer, string file)
		{
			// The %printer% prefix tells the mswinpr2 device to send output to the named Windows
			// printer instead of a file. NoCancel suppresses its cancel dialog.
			string outputFile = string.Format("-sOutputFile=%printer%{0}", printer);
			return run(new string[] { "ps2pdf",
									"-dNOPAUSE",
									"-dBATCH",
									"-dSAFER",
									"-r300",
									"-dNoCancel",
									"-sDEVICE=mswinpr2",
									outputFile,
									"-f", file });
		}

        public static string CombinePdfPagesToOne(List<string> pages, string combinedFilename)
        {
			string outputFile = string.Format("-sOutputFile={0}", combinedFilename);
            string[] prefix = new string[] { "ps2pdf",
                                            "-dNOPAUSE",
                                            "-dBATCH",
                                            "-dSAFER",
                                            "-sDEVICE=pdfwrite",
                                            "-r300",
											outputFile,
                                            "-f" };
            // This inserts the switches at the front of the caller's own list, so after the call
            // the caller's list also holds the switches. For pages [a.pdf, b.pdf], Ghostscript
            // receives the switches, then -f, a.pdf, b.pdf, and merges the pages in that order.
            pages.InsertRange(0, prefix);
			return run(pages.ToArray());
        }

        /// <summary>
        /// Output pattern should look something like "fixedpage%d.pdf"
        /// </summary>
        public static string SplitOnePdfPageTo(string singlePdfPage, string outputPattern)
        {
			// A %d in the pattern makes pdfwrite write one file per page. For example,
			// "fixedpage%d.pdf" yields fixedpage1.pdf, fixedpage2.pdf and so on.
			string outputFile = string.Format("-sOutputFile={0}", outputPattern);
			return run(new string[] { "ps2pdf",
									   "-dNOPAUSE",
									   "-dBATCH",
									   "-dSAFER",
									   "-sDEVICE=pdfwrite",
									   "-r300",
									   outputFile,
									   "-f", singlePdfPage });
		}

        public static string FindJobName(string psFile, string defaultValue = "")
        {
            string result = "";
            try
            {
                using StreamReader sr = new StreamReader(File.OpenRead(psFile));
                var keyToken = "%%Title: ";
                // Skips the first line (the PostScript header), so the title is expected on line
                // two.
                sr.ReadLine();
                var titleLine = sr.ReadLine();
                // This drops the first nine characters without checking them. "%%Title: Invoice"
                // gives "Invoice". A missing or shorter second line throws, and the catch below
                // then returns the default.
                result = titleLine.Substring(keyToken.Length, titleLine.Length - keyToken.Length);
                sr.Close();
            }
            catch(Exception ex)
            {
                Logger.Me.Warn("Error in finding job name - " + ex.Message);
            }

            if(string.IsNullOrEmpty(result))
            {
                result = defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Some dependencies use this in their embedded postscript. (also see https://stackoverflow.com/questions/58876616/postscript-reference-font-as-windows-font)
        /// </summary>
        public static string WindowsFontDir
        {
            get
            {
                string windowsFontDir = string.Empty;
                try
                {
                    // Takes the parent of the System folder and appends Fonts. For example,
                    // C:\Windows\System32 becomes C:\Windows\Fonts. If that folder is missing or a
                    // call throws, the property returns an empty string.
                    var fonts = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName, "Fonts");
                    if (Directory.Exists(fonts))
                    {
                        windowsFontDir = fonts;
                    }
                }
                catch (Exception)
                {

                    //no logging == leave empty
                }

                return windowsFontDir;
            }
        }

        /// <summary>
        /// Field order and types must match the native revision struct, because gsapi_revision
        /// writes into it by position.
        /// </summary>
        public struct GSVersion
        {
            public IntPtr product;
            public IntPtr copyright;
            public int revision;
            public int revisionDate;
        }
    }
}
