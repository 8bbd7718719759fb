/*
 * Checks single rules of the helper and data classes directly, without a window or a separate
 * process. It covers reading address tags, choosing a message template, validating settings,
 * loading the data file, quota entries and giving up on the data folder. It also covers reading
 * the server's JSON answer and pulling an integer out of text. Most tests build their own AppData.
 * The folder test changes process-wide state, the logger's handlers and XDG_DATA_HOME, and
 * restores the variable in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using WelneMex.Data;
using WelneMex.Helper;
using WelneMex.Log;
using Xunit;

namespace WelneMex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void EmailTagsAreReadDespiteStraySpaces()
        {
            Assert.Equal(new[] { "a@example.com" }, RegexHelper.ExtractEmailsInTagV2("Dear {tcs welnemex a@exam ple.com } x", "tcswelnemex"));
            Assert.Equal(new[] { "b@example.com", "c@example.com" },
                RegexHelper.ExtractEmailsInTagV2("{tcswelnemex b@example.com; c@example.com,b@example.com}", "tcswelnemex"));
            // An address outside a tag is ignored, and a tag with no valid address yields nothing.
            Assert.Empty(RegexHelper.ExtractEmailsInTagV2("no tag, just d@example.com", "tcswelnemex"));
            Assert.Empty(RegexHelper.ExtractEmailsInTagV2("{tcswelnemex not-an-address}", "tcswelnemex"));
            Assert.True(RegexHelper.IsEmail("john.doe@mail.example.com"));
            Assert.False(RegexHelper.IsEmail("john@"));
        }

        static AppData Templates(params EMailMessageTemplate[] templates)
        {
            // Templates are keyed by name, so a later template with the same name replaces an
            // earlier one.
            var data = new AppData { MessageTemplates = new Dictionary<string, EMailMessageTemplate>() };
            foreach (var t in templates)
                data.MessageTemplates[t.Name] = t;
            return data;
        }

        [Fact]
        public void TemplateIsChosenByJobNameOnlyTemplateOrDefault()
        {
            var invoice = new EMailMessageTemplate { Name = "Invoice" };
            var standard = new EMailMessageTemplate { Name = "default", IsDefault = true };
            var data = Templates(invoice, standard);
            // Invoice_42 selects the template named Invoice, while Letter matches none.
            Assert.Same(invoice, data.FindTemplateToMatchJobName("Invoice_42"));
            Assert.Null(data.FindTemplateToMatchJobName("Letter"));
            // With two templates there is no single one. The default is the template flagged
            // IsDefault, and without such a flag none is returned.
            Assert.Null(data.GetTheOneTemplateIfItIsOnly());
            Assert.Same(standard, data.GetDefaultTemplate());
            Assert.Same(invoice, Templates(invoice).GetTheOneTemplateIfItIsOnly());
            Assert.Null(Templates(invoice).GetDefaultTemplate());
        }

        [Fact]
        public void IsDataOKNamesTheMissingSetting()
        {
            var data = new AppData { UseSendGridApi = false, UseAuthentication = true, Username = "u", ReplyToEmailAddress = "r@example.com" };
            // With authentication on, the first empty required setting is named, here the
            // password. An empty string means the data passes.
            Assert.Equal("SMTP Settings Password must not be empty!", data.IsDataOK());
            data.Password = "p";
            Assert.Equal("", data.IsDataOK());
            data.ReplyToEmailAddress = "";
            Assert.Equal("From/Reply to Eamil address must not be empty!", data.IsDataOK());
        }

        [Fact]
        public void DataFileIsWrittenReadAndDroppedWhenOfAnotherVersion()
        {
            var file = Path.Combine(ConsoleProgramsTests.NewDir(), "data.bin");
            // For a missing file this call creates it, and the new data holds a template named
            // default.
            var created = AppDataManager.Me.LoadData(file, true, true);
            Assert.True(File.Exists(file));
            Assert.Equal("default", created.GetDefaultTemplate().Name);

            created.SmtpHost = "127.0.0.1";
            // Data written with BinaryFormatter loads back with its host.
            Write(file, created);
            Assert.Equal("127.0.0.1", AppDataManager.Me.LoadData(file, true).SmtpHost);

            // Data stamped with version 5 is not used: the load returns data with an empty host
            // and deletes the file.
            created.AppDataVersion = 5;
            Write(file, created);
            Assert.Equal("", AppDataManager.Me.LoadData(file, true).SmtpHost);
            Assert.False(File.Exists(file));
        }

        static void Write(string file, AppData data)
        {
            using (var s = File.Create(file))
                new BinaryFormatter().Serialize(s, data);
        }

        [Fact]
        public void AServerWithoutANameHasNoQuotaEntry()
        {
            var data = new AppData { UseSendGridApi = false, EmailServerData = new EmailServerSetup { EmailServiceOptions = new Dictionary<string, EmailServiceOption>() } };
            // Without a host name, no quota entry is made and no current option is set.
            Assert.False(data.ManageSMTPSettings(null, 10));
            Assert.Null(data.CurrentSMTPEmailServiceOption);
        }

        [Fact]
        public void FolderSearchEndsWhenTheDataFolderCannotBeMade()
        {
            // A file stands where a folder would have to be, so nothing can be created under the
            // XDG_DATA_HOME set below.
            var blocker = Path.Combine(ConsoleProgramsTests.NewDir(), "file");
            File.WriteAllText(blocker, "");
            // Emptied, the log handlers that the window tests left behind save nothing into the missing folder here.
            foreach (var handler in Logger.Me.MsgHandlers.OfType<FileStorageLogHandler>())
                handler.ClearBuffer();
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", blocker + "/share");
            try
            {
                // Runs on another thread, so a search that never ends fails the test after 10
                // seconds instead of hanging it. Giving up must yield an empty string.
                var search = Task.Run(() => Utils.MakeUniqueDirectory());
                Assert.True(search.Wait(10000));
                Assert.Equal("", search.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        [Fact]
        public void ServerResponseIsReadFromJson()
        {
            // licensed, download and error map to IsRegistered, DownloadUrl and ErrMsg. Text that
            // is not JSON gives an unregistered response rather than an exception.
            var res = FactoryServerResponse.FromJSON("{\"licensed\": true, \"download\": \"/setup.exe\"}");
            Assert.True(res.IsRegistered);
            Assert.Equal("/setup.exe", res.DownloadUrl);
            res = FactoryServerResponse.FromJSON("{\"licensed\": false, \"error\": \"Invalid license\"}");
            Assert.False(res.IsRegistered);
            Assert.Equal("Invalid license", res.ErrMsg);
            Assert.False(FactoryServerResponse.FromJSON("not json").IsRegistered);
        }

        [Fact]
        public void IntegerIsExtractedBetweenMarkers()
        {
            // The text between the markers, 12, is parsed. A non-number between them, or a missing
            // start marker, gives false.
            Assert.True(Utils.ExtractInteger("Processing pages 1 through 12.", "Processing pages 1 through ", ".", out int pages));
            Assert.Equal(12, pages);
            Assert.False(Utils.ExtractInteger("%%[Page: x]%%", "%%[Page: ", "]%%", out _));
            Assert.False(Utils.ExtractInteger("Page 3", "through ", ".", out _));
        }
    }
}
