/*
 * Drives the licence check, the registration prompt and the settings form end to end. Each test
 * calls UpdateServerAt with a port, registers dialog handlers with WhenOpen before NewForm opens
 * the main form, and polls with WaitFor. It then calls Stop on the form and reloads state from
 * AppFactoryInfoManager or AppDataManager so that assertions see what was persisted. Set and Click
 * look up controls by name anywhere in a form's control tree.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WelneMex.Controls;
using WelneMex.Data;
using WelneMex.Helper;
using Xunit;
using static WelneMex.Tests.MainFormTests;

namespace WelneMex.Tests
{
    public class UpdateAndSettingsTests
    {
        [Fact]
        public void LicenceServerStandInRefusesAndThePromptShowsIt()
        {
            int port = SmtpServer.FreePort();
            var requests = new StringBuilder();
            // Runs UpdateServer.exe under mono on the chosen port, with its standard output
            // redirected so the test can record the requests it prints.
            var info = new ProcessStartInfo("mono", $"\"{Utils.AppDir}UpdateServer.exe\" {port}") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var server = Process.Start(info))
            {
                // OutputDataReceived fires on another thread, so every append and every read of
                // the buffer happens under the same lock.
                server.OutputDataReceived += (s, e) => { lock (requests) requests.AppendLine(e.Data); };
                server.BeginOutputReadLine();
                // The app is only started once the server reports it is listening, so the first
                // request does not hit a port that is still closed.
                Assert.True(WaitFor(() => requests.ToString().Contains("listening"), 10));

                UpdateServerAt(port, true);
                string prompt = null;
                // The handler records the dialog title, enters a licence key and accepts the
                // dialog, so the register request carries that key.
                WhenOpen<TextInput>(dlg =>
                {
                    prompt = dlg.Text;
                    dlg.Controls.OfType<TextBox>().Single().Text = "ABC-123";
                    ((Button)dlg.AcceptButton).PerformClick();
                });
                var form = NewForm();
                Assert.True(WaitFor(() => Messages(form).Any(m => m.Contains("This license is not valid."))), string.Join("\n", Messages(form)));
                Assert.Equal("WelneMex: Register", prompt);
                Assert.Contains(Messages(form), m => m.Contains("Registration Expired!"));
                Stop(form);
                server.Kill();
                lock (requests)
                {
                    Assert.Contains("POST /index.php?a=update", requests.ToString());
                    Assert.Contains("POST /index.php?a=register", requests.ToString());
                    Assert.Contains("license = ABC-123", requests.ToString());
                }
                // Reloads from storage so the check reads the persisted flag rather than in-memory
                // state.
                AppFactoryInfoManager.Me.Load();
                Assert.False(AppFactoryInfoManager.Me.Data.IsRegistered);
            }
        }

        [Fact]
        public void ThirdFailedCheckMarksTheProgramUnregistered()
        {
            // Nothing listens on a port that FreePort has just released, so every check in this
            // test fails.
            UpdateServerAt(SmtpServer.FreePort(), true);
            AppFactoryInfoManager.Me.Data.IsRegistered = true;
            // Seeding the count at 1 means the first run raises it to 2 and keeps the
            // registration, and the second run reaches 3 and clears it.
            AppFactoryInfoManager.Me.Data.LastFailedCheckCount = 1;
            AppFactoryInfoManager.Me.Save();
            var form = NewForm();
            Assert.True(WaitFor(() => AppFactoryInfoManager.Me.Data.LastFailedCheckCount == 2));
            Assert.True(AppFactoryInfoManager.Me.Data.IsRegistered);
            Stop(form);

            UpdateServerAt(SmtpServer.FreePort(), true);
            bool prompted = false;
            // The prompt that follows the third failure is dismissed with Skip, which records that
            // it appeared.
            WhenOpen<TextInput>(dlg => { prompted = true; dlg.Controls.OfType<Button>().Single(b => b.Text == "Skip").PerformClick(); });
            form = NewForm();
            Assert.True(WaitFor(() => Messages(form).Any(m => m.Contains("Failed to get synced with server 3 times"))));
            Assert.True(WaitFor(() => prompted, 5));
            Stop(form);
            AppFactoryInfoManager.Me.Load();
            Assert.Equal(3, AppFactoryInfoManager.Me.Data.LastFailedCheckCount);
            Assert.False(AppFactoryInfoManager.Me.Data.IsRegistered);
        }

        /// <summary>
        /// The value must match the control: bool for a CheckBox, int for a NumericUpDown and
        /// string otherwise; any other type throws on the cast. Single throws unless exactly one
        /// control in the tree has the name.
        /// </summary>
        static void Set(Form form, string name, object value)
        {
            var control = form.Controls.Find(name, true).Single();
            if (control is CheckBox box)
                box.Checked = (bool)value;
            else if (control is NumericUpDown number)
                number.Value = (int)value;
            else
                control.Text = (string)value;
        }

        static void Click(Form form, string name) => ((Button)form.Controls.Find(name, true).Single()).PerformClick();

        [Fact]
        public void SettingsAreSavedWithTheQuotaAndATemplateNamedAfterTheJobIsUsed()
        {
            using (var smtp = new SmtpServer())
            {
                UpdateServerAt(SmtpServer.FreePort(), false);
                var form = NewForm();
                var settings = new SettingsForm();
                settings.Show();
                Set(settings, "UseSendGridApi", false);
                Set(settings, "SmtpHost", "127.0.0.1");
                Set(settings, "SmtpPort", smtp.Port);
                Set(settings, "UseSSL", false);
                Set(settings, "UseAuthentication", false);
                Set(settings, "ReplyToEmailAddress", "office@example.com");
                Set(settings, "NumberOfEmailsToSendPerHour", 40);
                Click(settings, "btnAddTemplate");
                Set(settings, "TemplateName", "Invoice");
                Set(settings, "TemplateSubject", "Your invoice");
                Click(settings, "btnSave");
                // A successful save hides the form, whereas failed validation leaves it visible.
                Assert.False(settings.Visible);

                // Reads the settings file from disk, so the asserts confirm the values were
                // written rather than only held in memory.
                var saved = AppDataManager.Me.LoadData(AppDataManager.Me.LocalAppSettingsFile, true);
                Assert.Equal(smtp.Port, saved.SmtpPort);
                Assert.Equal(40, saved.CurrentSMTPEmailServiceOption.NumberOfEmailsToSendPerHour);
                Assert.Equal("Your invoice", saved.GetTemplate("Invoice").Subject);

                Print(form, ConsoleProgramsTests.TwoPageJob);
                // The log is passed as the failure message; the two-page job must produce three
                // mails, and each must use the subject of the template named Invoice.
                Assert.True(WaitFor(() => smtp.Mails.Length == 3), MainFormTests.Log);
                Stop(form);
                Assert.All(smtp.Mails, m => Assert.Contains("Subject: Your invoice", m));
            }
        }

        [Fact]
        public void SettingsWithoutAReplyToAddressAreNotSaved()
        {
            UpdateServerAt(SmtpServer.FreePort(), false);
            var form = NewForm();
            // The raw bytes are captured so the test can show the rejected save left the file
            // unchanged.
            var before = File.ReadAllBytes(AppDataManager.Me.LocalAppSettingsFile);
            var settings = new SettingsForm();
            settings.Show();
            Set(settings, "SmtpHost", "smtp.example.com");
            Set(settings, "ReplyToEmailAddress", "");
            Click(settings, "btnSave");
            Assert.True(settings.Visible);
            // The validation message is expected in a label that is a direct child of the form,
            // since OfType does not search nested controls.
            Assert.Contains(settings.Controls.OfType<Label>(), l => l.Text == "From/Reply to Eamil address must not be empty!");
            Assert.Equal(before, File.ReadAllBytes(AppDataManager.Me.LocalAppSettingsFile));
            settings.Close();
            Stop(form);
        }
    }
}
