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
        static MainFormTests()
        {
            // The update server is reached through a setting: here a port where nothing listens.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + SmtpServer.FreePort());
        }

        /// <summary>Settings that send through the local server, with an hourly quota, as the settings window saves them.</summary>
        static void Configure(int smtpPort, int perHour, Action<AppData> change)
        {
            AppDataManager.ShouldExitApp = false;
            AppFactoryInfoManager.Me.Data.LastCheckTime = DateTime.Now;
            AppFactoryInfoManager.Me.Save();
            foreach (var f in Directory.GetFiles(Utils.LocalAppDataDir, "*.ps").Concat(Directory.GetFiles(Utils.AppEmailQueueDir)))
                File.Delete(f);
            var data = AppDataManager.Me.LoadData(AppDataManager.Me.LocalAppSettingsFile + ".new", true);
            data.UseSendGridApi = false;
            data.UseSSL = false;
            data.UseAuthentication = false;
            data.SmtpHost = "127.0.0.1";
            data.SmtpPort = smtpPort;
            data.ReplyToEmailAddress = "office@example.com";
            data.PromptTimeout = 2;
            data.PathSavePagesWithNoEmail = ConsoleProgramsTests.NewDir();
            data.ManageSMTPSettings("127.0.0.1", perHour);
            change?.Invoke(data);
            AppDataManager.Me.Load(data);
            AppDataManager.Me.Save();
        }

        internal static MainForm StartWithJob(string job, int smtpPort, int perHour = 100, Action<AppData> change = null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            Configure(smtpPort, perHour, change);
            if (job != null)
                File.WriteAllText(Utils.LocalAppDataDir + "NEW_0.ps", job);
            form.HandleArguments(new[] { "WelneMex.exe", Utils.TaskArg }, true);
            form.Show();
            return form;
        }

        internal static bool WaitFor(Func<bool> done, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        internal static string[] Messages(MainForm form) => form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray();

        internal static void Stop(MainForm form)
        {
            form.DoLastTimeTasks();
            form.Close();
            WaitFor(() => false, 2);
        }

        [Fact]
        public void PrintJobBecomesOneMailPerAddress()
        {
            using (var smtp = new SmtpServer())
            {
                var form = StartWithJob(ConsoleProgramsTests.TwoPageJob, smtp.Port);
                Assert.True(WaitFor(() => smtp.Mails.Length == 3), string.Join("\n", Messages(form)));
                Assert.Contains(Messages(form), m => m.Contains("Searching Page 2 of 2"));
                Stop(form);
                foreach (var to in new[] { "a@example.com", "b@example.com", "c@example.com" })
                {
                    var mail = smtp.Mails.Single(m => m.Contains("To: " + to));
                    Assert.Contains("Subject: Requested Report", mail);
                    Assert.Contains("Reply-To: office@example.com", mail);
                    Assert.Contains(to + ".pdf", mail);
                }
                Assert.Empty(Directory.GetFiles(Utils.LocalAppDataDir, "*.ps"));
            }
        }
    }
}
