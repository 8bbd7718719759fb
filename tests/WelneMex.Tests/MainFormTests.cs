/*
 * Runs the real MainForm inside the test process against a local test SMTP server. Each test
 * points the update check at a port with no listener, opens the form and saves sending settings.
 * It then drops a PostScript job where PSGenerator would and tells the form to take it, and pumps
 * the message loop until mails, log lines or files appear. Settings, the update-check time, the
 * default web proxy and the data folder are process-wide and outlive a test, so every test sets
 * them again. Dialogs are answered by a timer set up before the job arrives, and Stop runs the
 * form's exit tasks before closing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using WelneMex.Controls;
using WelneMex.Data;
using WelneMex.Helper;
using Xunit;

namespace WelneMex.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// It has no address tag, so the form finds no address and opens the address prompt.
        /// </summary>
        internal const string UntaggedJob = "%!PS-Adobe-3.0\n%%Title: Letter\n%%EndComments\n/Helvetica findfont 14 scalefont setfont\n"
            + "72 700 moveto (No address here) show\nshowpage\n%%EOF\n";

        const string LetterJob = "%!PS-Adobe-3.0\n%%Title: Letter\n%%EndComments\n/Helvetica findfont 14 scalefont setfont\n"
            + "72 700 moveto ({tcswelnemex d@example.com}) show\nshowpage\n%%EOF\n";

        /// <summary>A job that writes far more to Ghostscript's error stream than a pipe holds.</summary>
        const string NoisyJob = "%!PS-Adobe-3.0\n%%Title: Noisy\n%%EndComments\n/err (%stderr) (w) file def\n"
            + "3000 { err (warning: a line that the job writes to the error stream ..........\\n) writestring } repeat\n"
            + "/Helvetica findfont 14 scalefont setfont\n72 700 moveto ({tcswelnemex e@example.com}) show\nshowpage\n%%EOF\n";

        /// <summary>The update server is reached through a setting: here a port where nothing listens, unless a test names another.</summary>
        internal static void UpdateServerAt(int port, bool checkDue)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // DateTime.MinValue makes a check due at once, while DateTime.Now marks one as just
            // done. Save writes this for the form to read.
            AppFactoryInfoManager.Me.Data.LastCheckTime = checkDue ? DateTime.MinValue : DateTime.Now;
            AppFactoryInfoManager.Me.Save();
        }

        internal static MainForm NewForm()
        {
            // Installs a Windows Forms synchronization context on the test thread, so work the
            // form posts back to its thread runs here whenever WaitFor pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // This flag is static, so a value left by an earlier test would carry over to the new
            // form.
            AppDataManager.ShouldExitApp = false;
            var form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>Settings that send through the local server, with an hourly quota, as the settings window saves them.</summary>
        internal static void Configure(int smtpPort, int perHour = 100)
        {
            // Starts from the settings file named with a .new suffix. The edited data then
            // replaces the live settings through Load and is saved.
            var data = AppDataManager.Me.LoadData(AppDataManager.Me.LocalAppSettingsFile + ".new", true);
            data.UseSendGridApi = false;
            data.UseSSL = false;
            data.UseAuthentication = false;
            data.SmtpHost = "127.0.0.1";
            data.SmtpPort = smtpPort;
            data.ReplyToEmailAddress = "office@example.com";
            // A short timeout lets an unanswered prompt give up within the test's wait.
            data.PromptTimeout = 2;
            // A fresh folder for each test, which the address-prompt test counts PDFs in.
            data.PathSavePagesWithNoEmail = ConsoleProgramsTests.NewDir();
            // Sets the hourly quota for host 127.0.0.1. A value of 0 holds every mail back, which
            // the queue tests rely on.
            data.ManageSMTPSettings("127.0.0.1", perHour);
            AppDataManager.Me.Load(data);
            AppDataManager.Me.Save();
        }

        /// <summary>As PSGenerator does: the job lands in the local data folder and WelneMex is told -genps.</summary>
        internal static void Print(MainForm form, string job)
        {
            File.WriteAllText(Utils.LocalAppDataDir + "NEW_0.ps", job);
            // The argument array is shaped as a process start would give it, with the program name
            // first.
            form.HandleArguments(new[] { "WelneMex.exe", Utils.TaskArg }, false);
        }

        internal static bool WaitFor(Func<bool> done, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            // Each pass lets DoEvents run pending messages, timer ticks and posted work, then
            // sleeps 20 ms. With 60 seconds that is at most about 3000 passes. The last call to
            // done() means a condition met at the very end still counts.
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>Acts on a dialog from inside its own modal loop.</summary>
        internal static void WhenOpen<T>(Action<T> act) where T : Form
        {
            // A Windows Forms timer ticks on this thread even while a modal dialog runs its own
            // message loop. So every 200 ms it looks for a visible dialog of type T, and it stops
            // itself before calling act, so act runs once.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog != null)
                {
                    timer.Stop();
                    act(dialog);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// The form's single ListBox holds the progress messages. Single throws unless there is
        /// exactly one.
        /// </summary>
        internal static string[] Messages(MainForm form) => form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray();

        /// <summary>
        /// Joins the log handler's in-memory messages, for WaitFor conditions and for assertion
        /// messages.
        /// </summary>
        internal static string Log => string.Join("\n", FileStorageLogHandler.HandlerInLogger.Messages);

        internal static void Stop(MainForm form)
        {
            // The exit tasks run first. After Stop, the queue test finds the waiting mails in
            // email-queue.json.
            form.DoLastTimeTasks();
            form.Close();
            // The condition is never true, so this only pumps messages for 2 seconds and lets the
            // closing form finish.
            WaitFor(() => false, 2);
        }

        [Fact]
        public void PrintJobBecomesOneMailPerAddress()
        {
            using (var smtp = new SmtpServer())
            {
                // FreePort gives a port with nothing on it. false means no update check is due.
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                Configure(smtp.Port);
                Print(form, ConsoleProgramsTests.TwoPageJob);
                // Three mails, one per address. On a timeout, the form's messages become the
                // failure text.
                Assert.True(WaitFor(() => smtp.Mails.Length == 3), string.Join("\n", Messages(form)));
                Assert.Contains(Messages(form), m => m.Contains("Searching Page 2 of 2"));
                Stop(form);
                foreach (var to in new[] { "a@example.com", "b@example.com", "c@example.com" })
                {
                    // Each address gets exactly one mail, with the configured reply-to address and
                    // its page attached as <address>.pdf.
                    var mail = smtp.Mails.Single(m => m.Contains("To: " + to));
                    Assert.Contains("Subject: Requested Report", mail);
                    Assert.Contains("Reply-To: office@example.com", mail);
                    Assert.Contains(to + ".pdf", mail);
                }
                // No job file may be left in the data folder.
                Assert.Empty(Directory.GetFiles(Utils.LocalAppDataDir, "*.ps"));
            }
        }

        [Fact]
        public void QueueWaitsForTheQuotaIsSavedAtExitAndSentAfterTheNextStart()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                // With a quota of 0, all three mails must wait in the queue.
                Configure(smtp.Port, 0);
                Print(form, ConsoleProgramsTests.TwoPageJob);
                Assert.True(WaitFor(() => Log.Contains("Email-sending-quota/hour = 0 which is filled up")), Log);
                Stop(form);
                Assert.Empty(smtp.Mails);
                // The waiting mails must be on disk after exit.
                Assert.Contains("c@example.com", File.ReadAllText(Utils.AppEmailQueueDir + "email-queue.json"));

                // A new form with a quota of 100 reads the saved queue and sends all three mails.
                // Afterwards the file holds an empty JSON array.
                form = NewForm();
                Configure(smtp.Port, 100);
                Assert.True(WaitFor(() => smtp.Mails.Length == 3), Log);
                Stop(form);
                Assert.Equal("[]", File.ReadAllText(Utils.AppEmailQueueDir + "email-queue.json"));
            }
        }

        [Fact]
        public void EachJobKeepsItsOwnTemplateWhileItsMailsWait()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                Configure(smtp.Port, 0);
                // Two templates and no default. Invoice_42 picks Invoice by name, while Letter
                // matches neither.
                foreach (var name in new[] { "Invoice", "Memo" })
                    AppDataManager.Me.Data.MessageTemplates[name] = new EMailMessageTemplate { Name = name, Subject = name + " subject", Body = "" };
                // Chooses Memo in the template prompt that the Letter job raises.
                WhenOpen<ComboBoxInput>(prompt =>
                {
                    prompt.SelectedIndex = prompt.Items.IndexOf("Memo");
                    ((Button)prompt.AcceptButton).PerformClick();
                });
                Print(form, LetterJob);
                // Both jobs use NEW_0.ps, so the second is written only after the first has been
                // taken from it.
                Assert.True(WaitFor(() => !File.Exists(Utils.LocalAppDataDir + "NEW_0.ps")), Log);
                Print(form, ConsoleProgramsTests.TwoPageJob);
                // With a quota of 0, each job ends at queuing, so two such messages mean both jobs
                // wait.
                Assert.True(WaitFor(() => Messages(form).Count(m => m.Contains("Finished Queuing Emails!")) == 2), Log);
                AppDataManager.Me.Data.CurrentSMTPEmailServiceOption.NumberOfEmailsToSendPerHour = 100;
                Assert.True(WaitFor(() => smtp.Mails.Length == 4), Log);
                Stop(form);
                // Each mail keeps the subject of its own job's template, though all were sent
                // later together.
                Assert.Contains("Subject: Memo subject", smtp.Mails.Single(m => m.Contains("To: d@example.com")));
                Assert.All(smtp.Mails.Where(m => !m.Contains("To: d@example.com")), m => Assert.Contains("Subject: Invoice subject", m));
            }
        }

        [Fact]
        public void AJobThatFillsTheErrorStreamIsStillMailed()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                Configure(smtp.Port);
                Print(form, NoisyJob);
                // One mail shows that the job got through despite the flood on Ghostscript's error
                // stream.
                Assert.True(WaitFor(() => smtp.Mails.Length == 1), string.Join("\n", Messages(form)));
                Stop(form);
                Assert.Contains("To: e@example.com", smtp.Mails[0]);
            }
        }

        [Fact]
        public void PagesAreMergedHereWhenTheHelperIsMissing()
        {
            var helper = Utils.AppDir + "gsclient.exe";
            // Without gsclient.exe the form has to merge the pages itself. The finally block puts
            // the file back even when the test fails, because other tests run it.
            File.Move(helper, helper + ".away");
            try
            {
                using (var smtp = new SmtpServer())
                {
                    UpdateServerAt(SmtpServer.FreePort(), false);
                    var form = NewForm();
                    Configure(smtp.Port);
                    Print(form, ConsoleProgramsTests.TwoPageJob);
                    Assert.True(WaitFor(() => smtp.Mails.Length == 3), Log);
                    Stop(form);
                    Assert.Contains(smtp.Mails, m => m.Contains("b@example.com.pdf"));
                }
            }
            finally
            {
                File.Move(helper + ".away", helper);
            }
        }

        [Fact]
        public void AddressPromptRefusesAWrongAddressThenTimesOutAndTheJobGoesOn()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                Configure(smtp.Port);
                string refusal = null;
                // Enters an invalid address and accepts it. The prompt must stay open and show its
                // refusal, which is kept for the assertion; "closed" is stored if it shut.
                WhenOpen<TextInput>(prompt =>
                {
                    prompt.Controls.OfType<TextBox>().Single().Text = "not-an-address";
                    ((Button)prompt.AcceptButton).PerformClick();
                    refusal = prompt.Visible ? prompt.Controls.OfType<Label>().Single().Text : "closed";
                });
                Print(form, UntaggedJob);
                var saved = AppDataManager.Me.Data.PathSavePagesWithNoEmail;
                // Left unanswered, the prompt times out, the page is saved as a PDF in the
                // no-address folder, and no mail is sent.
                Assert.True(WaitFor(() => Directory.GetFiles(saved, "*.pdf").Length == 1), Log);
                Assert.Equal("'not-an-address' is not valid. Try again:", refusal);
                Assert.Contains("Email Delivery Prompt Timedout/Skipped", Log);
                Stop(form);
                Assert.Empty(smtp.Mails);
            }
        }

        [Fact]
        public void CancelStopsTheRunningJob()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                Configure(smtp.Port);
                Print(form, ConsoleProgramsTests.TwoPageJob);
                // Cancel is clicked once the job has reached the PostScript-to-PDF step.
                Assert.True(WaitFor(() => Messages(form).Any(m => m.Contains("Printing PS to PDF"))));
                form.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
                Assert.True(WaitFor(() => Log.Contains("Print Job 'Invoice_42' Cancelled!")), Log);
                // Three more seconds give any late mail time to arrive before the check that none
                // did.
                WaitFor(() => false, 3);
                Stop(form);
                Assert.Empty(smtp.Mails);
                // The job file is removed on cancel too.
                Assert.Empty(Directory.GetFiles(Utils.LocalAppDataDir, "*.ps"));
            }
        }
    }
}
