/*
 * Runs one Ghostscript PDF job chosen by a numeric command in the first argument field, and logs
 * to a uniquely named log file. Main splits the arguments into fields, dispatches on the command
 * and passes the paths to Ghostscript. For combining, HandleCombiningPDF first builds per-page
 * file paths. Any exception is logged and swallowed, so the process still exits normally.
 */
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.PrinterLib;
using System;
using System.Collections.Generic;

namespace GSClient
{
    internal class Program
    {

        static void Main(string[] arguments)
        {
            try
            {
                // The logger is set up first so that the argument log and the catch block below
                // have somewhere to write.
                Logger.Me.Init(Utils.FindUniqueLogFileName("GsClient"));

                // The joined arguments are split on the marker Utils.ArgsSeparator, not on spaces,
                // so paths containing spaces survive. For example, "1skrnlwrtrC:\a
                // b.docskrnlwrtrC:\out.pdf" gives three fields.
                string[] qArgs = string.Join(" ", arguments).Split(new string[] { Utils.ArgsSeparator }, StringSplitOptions.None);
                Logger.Me.Info($"Got args - Length {qArgs.Length} : {string.Join(" | ", qArgs)}");
                // Too few fields, or a field count that does not match the command, does nothing.
                if (2 <= qArgs.Length)
                {
                    // A non-numeric first field throws FormatException, which is caught below; an
                    // unmatched number falls to default.
                    switch ((GSCommand)Convert.ToInt32(qArgs[0]))
                    {
                        case GSCommand.PS2PDF:
                            if (3 == qArgs.Length)
                                Ghostscript.WritePDF(qArgs[1], qArgs[2]);
                            break;
                        case GSCommand.SplittingPDF:
                            if (3 == qArgs.Length)
                                Ghostscript.SplitOnePdfPageTo(qArgs[1], qArgs[2]);
                            break;
                        case GSCommand.CombiningPDF:
                            if (4 == qArgs.Length)
                                HandleCombiningPDF(qArgs[1], qArgs[2], qArgs[3]);
                            break;
                        default:
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                Logger.Me.Critical(ex.Message);
            }
        }

        /// <summary>
        /// Input and output paths are plain concatenations onto pdfBasePath: base "C:\t\p", pages
        /// "1,3" and output "all.pdf" give C:\t\p1.pdf, C:\t\p3.pdf and C:\t\pall.pdf.
        /// </summary>
        private static void HandleCombiningPDF(string pdfBasePath, string compactPages, string outputPdfName)
        {
            List<string> pPdfFilesToCombine = new List<string>();
            string[] neededPages = compactPages.Split(new char[] { ',' });
            // Paths keep the order of the comma list, including any repeated page.
            foreach (var page in neededPages)
                pPdfFilesToCombine.Add(pdfBasePath + page + ".pdf");

            Logger.Me.Info($"Combining pdf {string.Join(",", neededPages)} pages to {outputPdfName}");

            Ghostscript.CombinePdfPagesToOne(pPdfFilesToCombine, pdfBasePath + outputPdfName);
        }
    }
}
