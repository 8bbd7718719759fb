using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelneMex.Controls;
using WelneMex.Data;
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.Network;
using WelneMex.Properties;

namespace WelneMex
{
    /// <summary>
    /// The main window: the messages of the print jobs, a status line, a progress bar and a Cancel
    /// button for the current job. It is the UI of one PrintManager and one UpdateManager.
    /// </summary>
    public class MainForm : MainFormBase, IPrintingUI, IUpdateUI
    {
        private readonly ListBox _lstMessages = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly Label _lblStatus = new Label { Dock = DockStyle.Bottom, Height = 20 };
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Bottom, Visible = false };
        private readonly Button _btnCancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
        private readonly Button _btnSettings = new Button { Text = "Settings", Dock = DockStyle.Top };
        private readonly PrintManager _printManager;
        private readonly UpdateManager _updateManager;
        private bool _startJobOnLoad;

        public MainForm()
        {
            Text = Utils.AppName + " " + Utils.AppVersion;
            ClientSize = new Size(640, 400);
            // WinForms docks controls from the end of the collection, so the list, added first,
            // fills the space left by the docked bars and buttons.
            Controls.AddRange(new Control[] { _lstMessages, _lblStatus, _progress, _btnCancel, _btnSettings });
            // Cancel acts only while a job is running.
            _btnCancel.Click += (s, e) => { if (_printManager.CurrentJob != null) _printManager.CancelCurrentJob(); };
            _btnSettings.Click += (s, e) => new SettingsForm().ShowDialog(this);
            Load += OnLoad;

            // The settings are handed over before the log handler is created, because its
            // constructor reads AppDataManager data.
            AppDataManager.Me.SetUserSettings(Settings.Default);
            Logger.Me.AddHandler(new FileStorageLogHandler());
            // The handler keeps the log from here on, so the logger need not cache it.
            Logger.Me.MarkInitDone();
            // The queue worker starts in the constructor, so emails restored from the last run
            // start going out before the form is shown.
            _printManager = new PrintManager(this);
            _updateManager = new UpdateManager(this);
            _printManager.InitEmailQueue();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // The update check runs at most once per APP_UPDATE_INTERVAL_HOURS since the last
            // recorded check.
            if ((DateTime.Now - AppFactoryInfoManager.Me.Data.LastCheckTime).TotalHours >= AppFactoryInfoManager.APP_UPDATE_INTERVAL_HOURS)
            {
                _updateManager.NeedToCheckForUpdate = true;
                _updateManager.NeedToCheckForDownloadable = true;
                _updateManager.GoForAppUpdate();
            }
            if (_startJobOnLoad)
            {
                StartNextWaitingJob();
            }
        }

        /// <summary>
        /// Called both for the first instance's own arguments and for arguments forwarded by later
        /// instances, possibly off the UI thread.
        /// </summary>
        public override void HandleArguments(string[] args, bool fromFirstInstance)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => HandleArguments(args, fromFirstInstance)));
                return;
            }
            if (Array.IndexOf(args, Utils.TaskArg) < 0)
            {
                return;
            }
            // The first instance waits until Load, so the update check there starts first and can
            // hold the job back.
            if (fromFirstInstance)
            {
                _startJobOnLoad = true;
            }
            else
            {
                StartNextWaitingJob();
            }
        }

        /// <summary>
        /// Starts the oldest print job waiting in the local data folder, unless a job or the
        /// update check is running.
        /// </summary>
        private void StartNextWaitingJob()
        {
            // Only one job runs at a time. UpdateDone and CleanForNextPrint call this again, so
            // waiting files are picked up later.
            if (_printManager.CurrentJob != null || _updateManager.IsUpdatingApplication)
            {
                return;
            }
            // CleanCurrentJob deletes the .ps file of a finished job, so the next call finds the
            // next-oldest file.
            var psFile = new DirectoryInfo(Utils.LocalAppDataDir).GetFiles("*.ps").OrderBy(f => f.LastWriteTime).FirstOrDefault();
            if (psFile != null)
            {
                ShowProgress(true);
                _printManager.StartNextJob(psFile.FullName);
            }
        }

        /// <summary>
        /// Cleanup must come first, because StartNextWaitingJob returns while CurrentJob is still
        /// set.
        /// </summary>
        public void CleanForNextPrint()
        {
            _printManager.CleanCurrentJob();
            ShowProgress(false);
            StartNextWaitingJob();
        }

        public void ShowTheApp()
        {
            Show();
            Activate();
        }

        public void HideTheApp()
        {
            Hide();
        }

        public void ShowProgress(bool yes)
        {
            _progress.Visible = yes;
        }

        public void ShowInfoMsg(string title, string msg, int progress, MessageDest destType, MessageType msgType)
        {
            if (InvokeRequired)
            {
                // Marshalled asynchronously, so worker threads never block on the UI.
                BeginInvoke(new DeleShowInfoMsg(ShowInfoMsg), title, msg, progress, destType, msgType);
                return;
            }
            if (destType != MessageDest.OnlyToLogger)
            {
                _lstMessages.Items.Add(msgType.ToString().ToUpper() + ": " + title + " - " + msg);
                _lstMessages.TopIndex = _lstMessages.Items.Count - 1;
                _lblStatus.Text = msg;
                // Values outside 0 to 100, such as -1, leave the bar unchanged; ProgressBar throws
                // on them.
                if (progress >= 0 && progress <= 100)
                {
                    _progress.Value = progress;
                }
            }
            if (destType != MessageDest.OnlyToUI)
            {
                Logger.Me.PrintLine(msgType, title + " - " + msg);
            }
        }

        public void PrintToLogger(BackgroundWorker backWorker, string msg, MessageType msgType = MessageType.Info)
        {
            Logger.Me.PrintLine(msgType, msg);
        }

        /// <summary>
        /// With a worker, the message goes through ProgressChanged, which PrintManager forwards
        /// back here with no worker.
        /// </summary>
        public void ReportProgress(BackgroundWorker backWorker, string title, string msg, int progress = -1, MessageDest msgDest = MessageDest.Both, MessageType msgType = MessageType.Info)
        {
            if (backWorker != null)
            {
                backWorker.ReportProgress(progress, new ProgressMessage(title, msg, progress, msgDest, msgType));
            }
            else
            {
                ShowInfoMsg(title, msg, progress, msgDest, msgType);
            }
        }

        public Form GetWindow()
        {
            return this;
        }

        /// <summary>
        /// Registration is saved only when the post succeeded and the server reported it
        /// registered. Otherwise the transport error, or else the server's message, is shown.
        /// </summary>
        public void ShowLicenseDlg()
        {
            var dlg = new TextInput { Text = "WelneMex: Register", InputLabel = "License Key:" };
            dlg.ValidateInput += key => !string.IsNullOrEmpty(key);
            dlg.SetOwnerForm(this);
            dlg.ShowDialog(this);
            if (string.IsNullOrEmpty(dlg.Input))
            {
                return;
            }

            var data = new NameValueCollection();
            data.Add("secret-key", AppFactoryInfoManager.APP_SECRET_KEY);
            data.Add("license", dlg.Input);
            data.Add("version", _updateManager.CurrentVersion);
            string response;
            var err = HTTPClient.PostFake(AppFactoryInfoManager.URL_REGISTER, data, out response, "", "", "");
            var answer = FactoryServerResponse.FromJSON(response);
            if (string.IsNullOrEmpty(err) && answer.IsRegistered)
            {
                AppFactoryInfoManager.Me.Data.IsRegistered = true;
                AppFactoryInfoManager.Me.Data.SerialKey = dlg.Input;
                AppFactoryInfoManager.Me.Save();
                ShowInfoMsg("WelneMex", "Registered!", -1, MessageDest.Both, MessageType.Success);
            }
            else
            {
                ShowInfoMsg("WelneMex: Registration Failed!", string.IsNullOrEmpty(err) ? answer.ErrMsg : err, -1, MessageDest.Both, MessageType.Error);
            }
        }

        /// <summary>
        /// The queue is saved here as well as by the cancelled worker, so it is written even if the
        /// worker has not yet reached its cancel check.
        /// </summary>
        public void CleanupBeforeExit()
        {
            _printManager.CancelEmailQueue();
            _printManager.SaveQueueFile();
            FileStorageLogHandler.HandlerInLogger?.SaveLogsToFile();
        }

        public void UpdateDone()
        {
            StartNextWaitingJob();
        }

        public override void DoLastTimeTasks()
        {
            // Set first, so the queue worker's loop ends on its next pass.
            AppDataManager.ShouldExitApp = true;
            CleanupBeforeExit();
            Settings.Default.Save();
        }
    }
}
