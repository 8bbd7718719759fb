/*
 * Starts the built console programs as separate Mono processes and checks the files they leave. It
 * covers gsclient converting, splitting and merging PDFs and logging a bad command, TaskScheduler
 * writing and removing its task, and PSGenerator storing a job read from standard input. Two tests
 * call Ghostscript.WritePDF in the test process instead. TwoPageJob and NewDir are also used by
 * the other test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using WelneMex.Helper;
using WelneMex.PrinterLib;
using Xunit;

namespace WelneMex.Tests
{
    public class ConsoleProgramsTests
    {
        /// <summary>
        /// Page 1 carries one tagged address and page 2 carries two, so a run yields three
        /// addresses. The title Invoice_42 is the job name that other tests match to the Invoice
        /// template and look for in the cancel message.
        /// </summary>
        internal const string TwoPageJob = "%!PS-Adobe-3.0\n%%Title: Invoice_42\n%%Pages: 2\n%%EndComments\n/Helvetica findfont 14 scalefont setfont\n"
            + "%%Page: 1 1\n72 700 moveto ({tcswelnemex a@example.com}) show\nshowpage\n"
            + "%%Page: 2 2\n72 700 moveto ({tcswelnemex b@example.com; c@example.com}) show\nshowpage\n%%EOF\n";

        internal static string NewDir()
        {
            // Each call makes a new folder under the temp path, named by a hyphen-free GUID, so
            // tests do not share files.
            var dir = Path.Combine(Path.GetTempPath(), "wmx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs one of the output folder's programs under Mono, as the README's start commands do.</summary>
        static string Run(string exe, string args, string stdin = null, string dataHome = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all lets Mono map Windows-style paths to the real files, and MONO_PATH
            // lets the program find the assemblies beside it.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(exe);
            // The programs keep their data under HOME/.local/share/WelneMex, which is where the
            // tests below look, so each test gets its own data folder.
            if (dataHome != null)
                info.EnvironmentVariables["HOME"] = dataHome;
            using (var p = Process.Start(info))
            {
                if (stdin != null)
                    p.StandardInput.Write(stdin);
                // Closing standard input, even when nothing was written, gives the program end of
                // input instead of a read that waits.
                p.StandardInput.Close();
                // All output is read before WaitForExit, so the program cannot stall on a full
                // output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void GsClientConvertsSplitsAndMerges()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "job.ps"), TwoPageJob);
            string gs = Utils.AppDir + "gsclient.exe";
            // Each call passes one quoted argument: a command digit followed by fields joined by
            // skrnlwrtr. Command 0 converts job.ps into all.pdf.
            Run(gs, $"\"0skrnlwrtr{dir}/job.psskrnlwrtr{dir}/all.pdf\"");
            Assert.True(File.Exists(dir + "/all.pdf"));
            // Command 1 splits all.pdf into one file per page, with %d taking the page number from
            // 1, so two pages give 1.pdf and 2.pdf and no 3.pdf.
            Run(gs, $"\"1skrnlwrtr{dir}/all.pdfskrnlwrtr{dir}/%d.pdf\"");
            Assert.True(File.Exists(dir + "/1.pdf") && File.Exists(dir + "/2.pdf") && !File.Exists(dir + "/3.pdf"));
            // Command 2 gets the folder, the page list 2,1 and the name m.pdf. The merged file
            // must hold the addresses of both pages.
            Run(gs, $"\"2skrnlwrtr{dir}/skrnlwrtr2,1skrnlwrtrm.pdf\"");
            var text = Utils.GetTextFromPdf(dir + "/m.pdf");
            Assert.Contains("b@example.com", text);
            Assert.Contains("a@example.com", text);
        }

        [Fact]
        public void GsClientLogsANonNumericCommandAsCritical()
        {
            var dataHome = NewDir();
            // x is not a command number. The test expects exactly one GsClient log file, and it
            // must hold a CRITICAL entry.
            Run(Utils.AppDir + "gsclient.exe", "\"xskrnlwrtrayskrnlwrtrb\"", dataHome: dataHome);
            var log = Directory.GetFiles(Path.Combine(dataHome, ".local/share/WelneMex/Log"), "GsClient-*");
            Assert.Contains("CRITICAL", File.ReadAllText(Assert.Single(log)));
        }

        [Fact]
        public void TaskSchedulerAddsAndRemovesTheTask()
        {
            var task = Utils.AppDir + "Tasks/FireWelneMex";
            Run(Utils.AppDir + "TaskScheduler.exe", "--add");
            var lines = File.ReadAllLines(task);
            Assert.Contains("Action=" + Utils.AppDir + "WelneMex.exe -genps", lines);
            Assert.Contains("UserId=SYSTEM", lines);
            Assert.Contains("LogonType=ServiceAccount", lines);
            // A zero time limit, rather than the 72 hours the stub starts with, shows that the
            // program sets the limit itself.
            Assert.Contains("ExecutionTimeLimit=00:00:00", lines);
            Run(Utils.AppDir + "TaskScheduler.exe", "--remove");
            Assert.False(File.Exists(task));
            // Removing a task that is already gone is run as well. Run ignores the exit code, so
            // only the absent file is checked.
            Run(Utils.AppDir + "TaskScheduler.exe", "--remove");
            Assert.False(File.Exists(task));
        }

        [Fact]
        public void PSGeneratorStoresTheJobFromStandardInput()
        {
            // A copy without WelneMex.exe beside it, so that no window is started.
            var app = NewDir();
            foreach (var f in new[] { "PSGenerator.exe", "WelneMexHelper.dll", "WelneMexLog.dll" })
                File.Copy(Utils.AppDir + f, Path.Combine(app, f));
            var dataHome = NewDir();
            Assert.Contains("I have nothing to do!", Run(app + "/PSGenerator.exe", "", dataHome: dataHome));
            Run(app + "/PSGenerator.exe", "-genps", TwoPageJob, dataHome);
            // The job read from standard input must be stored unchanged as NEW_0.ps in the data
            // folder.
            Assert.Equal(TwoPageJob, File.ReadAllText(Path.Combine(dataHome, ".local/share/WelneMex/NEW_0.ps")));
        }

        [Fact]
        public void TextOfAPageThatGhostscriptWroteKeepsTheTag()
        {
            var dir = NewDir();
            File.WriteAllText(dir + "/job.ps", TwoPageJob);
            // An empty string means WritePDF succeeded; on failure it returns a message, as the
            // last test shows.
            Assert.Equal("", Ghostscript.WritePDF(dir + "/job.ps", dir + "/all.pdf"));
            Assert.Contains("{tcswelnemex b@example.com; c@example.com}", Utils.GetTextFromPdf(dir + "/all.pdf"));
        }

        [Fact]
        public void GhostscriptReportsARunThatFailed()
        {
            var dir = NewDir();
            Assert.Equal("Error in gs method gsapi_init_with_args. Error code -100", Ghostscript.WritePDF(dir + "/missing.ps", dir + "/all.pdf"));
        }
    }
}
