/*
 * Runs the update and license check on a BackgroundWorker. GoForAppUpdate starts the worker;
 * OnUpdateWorkerDoWork posts the serial key and version, reads the server's JSON reply and may
 * download an installer. The results travel through fields that are read in
 * OnUpdateWorkerCompleted: it persists registration state, launches the installer and exits, or it
 * falls through to the bookkeeping that counts failed checks. The persisted record in
 * AppFactoryInfoManager.Me.Data is the shared state, and _ui.UpdateDone is called at the end of
 * the normal path.
 */
using WelneMex.Data;
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.Win32API;
using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace WelneMex
{
    public class UpdateManager : IUpdateManager
    {
        private BackgroundWorker _workerUpdate;
        private IUpdateUI _ui;
        /// <summary>
        /// Stays true unless the worker sees an unregistered reply; the completion handler resets
        /// it to true once it has acted on it.
        /// </summary>
        private bool _isServerReturnedRegistered = true;
        /// <summary>
        /// Holds the path of a downloaded installer, or empty; it is set on the worker thread and
        /// consumed in the completion handler.
        /// </summary>
        private string _installFromDownloadedInstaller = string.Empty;

        public UpdateManager(IUpdateUI ui)
        {
            _ui = ui;
        }

        public string CurrentVersion
        {
            get
            {
                // This fallback is returned only if reading the assembly version throws.
                var ver = "1.11";
                try
                {
                    var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    ver = version.Major.ToString() + "." + version.Minor.ToString();
                }
                catch { }

                return ver;
            }
        }

        public string AssemblyFileVersion
        {
            get
            {
                try
                {
                    System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // Major.minor.build of the file version, for example 1.11.300; "_" is returned
                    // if it cannot be read.
                    return fvi.FileMajorPart.ToString() + "." + fvi.FileMinorPart.ToString() + "." + fvi.FileBuildPart.ToString();
                }
                catch { }

                return "_";
            }
        }

        public bool NeedToCheckForUpdate { get; set; }
        public bool IsUpdatingApplication { get; set; }
        public bool NeedToCheckForDownloadable { get; set; }

        public void GoForAppUpdate()
        {
            _ui.ReportProgress(null, "WelneMex", WindowsAPI.IsTheLoginUserAdmin ? "Checking for update..." : "Going to check registration...");

            // Stays true until UpateFactoryInfoAndExitUpdateProcess clears it; the installer path
            // returns earlier and leaves it set.
            IsUpdatingApplication = true;
            _workerUpdate = new BackgroundWorker();
            var worker = _workerUpdate;
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(OnUpdateWorkerDoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(OnWorkerProgress);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnUpdateWorkerCompleted);

            // DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted are
            // raised on the starting thread's synchronization context.
            worker.RunWorkerAsync();
        }

        private void OnUpdateWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            string retData = string.Empty;
            NameValueCollection data = new NameValueCollection();
            data.Add("secret-key", "YOUR-SECRET-KEY");
            data.Add("license", AppFactoryInfoManager.Me.Data.SerialKey);
            data.Add("version", this.CurrentVersion);

            // The returned string is the error text; empty means the request succeeded and retData
            // holds the response body.
            var ret = Network.HTTPClient.PostFake("http://update-server.example/index.php?a=update", data, out retData, "", "", "");
            if (!string.IsNullOrEmpty(ret))
            {
                _ui.PrintToLogger(worker, string.IsNullOrEmpty(ret) ? "Got response - " + retData : "Got error - " + ret);
            }

            if (string.IsNullOrEmpty(ret))
            {
                // The registration decision is only recorded here; the persisted data is changed
                // later, in the completion handler.
                var factoryData = FactoryServerResponse.FromJSON(retData);
                if (!factoryData.IsRegistered)
                {
                    _isServerReturnedRegistered = false;
                }
                else if (factoryData.IsRegistered && !string.IsNullOrEmpty(factoryData.DownloadUrl) && WindowsAPI.IsTheLoginUserAdmin && NeedToCheckForDownloadable)
                {
                    _ui.PrintToLogger(worker, "Going to download file# http://update-server.example" + factoryData.DownloadUrl);

                    // The local file name is the last path segment of the download URL, so
                    // "/files/setup.exe" is saved as GlobalAppDataDir + "setup.exe".
                    var temp = factoryData.DownloadUrl.Split('/');
                    var file = Utils.GlobalAppDataDir + temp[temp.Length - 1];
                    ret = Network.HTTPClient.DownloadFile("http://update-server.example" + factoryData.DownloadUrl, file);
                    _ui.PrintToLogger(worker, string.IsNullOrEmpty(ret) ? "File downloaded - " + file : "Got error - " + ret);
                    // The path is kept only when the download succeeded, so a failed download
                    // never triggers an install.
                    _installFromDownloadedInstaller = string.IsNullOrEmpty(ret) ? file : string.Empty;
                }
            }

            // An empty result means success; a download error here makes the check count as
            // failed.
            e.Result = ret;
        }

        private void OnWorkerProgress(object sender, ProgressChangedEventArgs e)
        {
            // Progress reports that do not carry a ProgressMessage are ignored.
            var data = e.UserState as ProgressMessage;
            if (data != null)
            {
                _ui.ShowInfoMsg(data.Title, data.Msg, data.Progress, data.MsgDest, data.MsgType);
            }
        }

        private void OnUpdateWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _workerUpdate = null;

            if (!_isServerReturnedRegistered)
            {
                // Resetting the flag lets a later check start from "registered" again.
                _isServerReturnedRegistered = true;
                AppFactoryInfoManager.Me.Data.IsRegistered = false;
                AppFactoryInfoManager.Me.Data.LastFailedCheckCount = 0;
                AppFactoryInfoManager.Me.Save();
            }

            // A downloaded installer takes priority: the record is marked as updated and saved
            // before launching it, then the method returns without calling UpdateDone or clearing
            // IsUpdatingApplication.
            if (!string.IsNullOrEmpty(_installFromDownloadedInstaller))
            {
                var file = _installFromDownloadedInstaller;
                _installFromDownloadedInstaller = string.Empty;
                AppFactoryInfoManager.Me.Data.LastCheckTime = DateTime.Now;
                AppFactoryInfoManager.Me.Data.LastUpdateTime = DateTime.Now;
                AppFactoryInfoManager.Me.Data.LastFailedCheckCount = 0;
                AppFactoryInfoManager.Me.Data.UpdatedLastTime = true;
                AppFactoryInfoManager.Me.Data.LastInstallerFile = file;
                AppFactoryInfoManager.Me.Save();
                _ui.PrintToLogger(null, "Going to exit and Launch installer...");
                AppDataManager.ShouldExitApp = true;
                _ui.CleanupBeforeExit();
                // The switches ask the installer to run silently, suppress message boxes and close
                // running applications.
                Utils.LaunchProgram(file, "/VERYSILENT /SP- /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS", true, false, 0);
                System.Windows.Forms.Application.Exit();
                return;
            }

            if (!AppFactoryInfoManager.Me.Data.IsRegistered)
            {
                _ui.ReportProgress(null, "WelneMex: Registration Expired!",
                    "Please register WelneMex first with a valid license key.",
                    -1, MessageDest.OnlyToUI, MessageType.Error);
                _ui.ShowLicenseDlg();
            }

            // A null or empty result counts as success and resets the failure count.
            UpateFactoryInfoAndExitUpdateProcess(e.Result == null || string.IsNullOrEmpty(e.Result.ToString()));
        }

        private void UpateFactoryInfoAndExitUpdateProcess(bool success)
        {
            // The gap must be measured before LastCheckTime is overwritten on the next line.
            var ts = DateTime.Now - AppFactoryInfoManager.Me.Data.LastCheckTime;
            AppFactoryInfoManager.Me.Data.LastCheckTime = DateTime.Now;

            if (success)
            {
                AppFactoryInfoManager.Me.Data.LastUpdateTime = DateTime.Now;
                AppFactoryInfoManager.Me.Data.LastFailedCheckCount = 0;
                _ui.PrintToLogger(null, "Update check success, v" + this.CurrentVersion + " is the latest version");
            }
            else
            {
                // Whole days, truncated: a gap of 53 hours gives 2.
                var days = (int)(ts.TotalHours / 24.0);
                _ui.PrintToLogger(null, days.ToString() + " day(s) passed since last check. Checking to server failed.", MessageType.Warn);
                days = days <= 0 ? 1 : days;
                // The count only grows on failure and returns to 0 on success, so it counts
                // consecutive failed checks.
                AppFactoryInfoManager.Me.Data.LastFailedCheckCount++;
            }

            AppFactoryInfoManager.Me.Save();

            // On the third consecutive failure the registration is revoked and saved, and the
            // license dialog is shown.
            if (AppFactoryInfoManager.Me.Data.LastFailedCheckCount >= 3)
            {
                AppFactoryInfoManager.Me.Data.IsRegistered = false;
                AppFactoryInfoManager.Me.Save();
                _ui.ReportProgress(null, "WelneMex: Registration Expired!",
                    "Failed to get synced with server 3 times. Please register WelneMex first with a valid license key.",
                    -1, MessageDest.OnlyToUI, MessageType.Error);
                _ui.ShowLicenseDlg();
            }
            IsUpdatingApplication = false;
            NeedToCheckForUpdate = false;

            // Called last, after the flags are cleared, so the UI sees the update as finished.
            _ui.UpdateDone();
        }
    }
}
