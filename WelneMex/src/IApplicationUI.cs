/*
 * Declares the contracts between the application's windows and its background managers: IAppUI
 * covers showing, hiding and message or progress output, IUpdateUI and IPrintingUI add update- and
 * print-specific callbacks, and IUpdateManager and IPrintManager expose the state and commands the
 * windows drive. MessageDest chooses whether a message reaches the UI, the logger or both.
 */
using WelneMex.Log;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace WelneMex
{
    /// <summary>
    /// Same parameters as IAppUI.ShowInfoMsg, so that method can be bound to it.
    /// </summary>
    public delegate void DeleShowInfoMsg(string title, string msg, int progress, MessageDest destType, MessageType msgType);

    public interface IAppUI
    {
        void ShowTheApp();
        void HideTheApp();
        void ShowProgress(bool yes);
        void ShowInfoMsg(string title, string msg, int progress, MessageDest destType, MessageType msgType);
        void PrintToLogger(BackgroundWorker backWorker, string msg, MessageType msgType = MessageType.Info);
        /// <summary>
        /// By default a progress of -1 is passed and the message goes to both the UI and the
        /// logger.
        /// </summary>
        void ReportProgress(BackgroundWorker backWorker, string title, string msg, int progress = -1, MessageDest msgDest = MessageDest.Both, MessageType msgType = MessageType.Info);
        Form GetWindow();
    }

    public interface IUpdateUI : IAppUI
    {
        /// <summary>
        /// UpdateManager calls this when registration is found to be missing or revoked.
        /// </summary>
        void ShowLicenseDlg();
        void CleanupBeforeExit();
        /// <summary>
        /// UpdateManager calls this last, after its update check state has been cleared and saved.
        /// </summary>
        void UpdateDone();
    }

    public interface IUpdateManager
    {
        string CurrentVersion { get; }
        string AssemblyFileVersion { get; }
        bool NeedToCheckForUpdate { get; set; }
        bool NeedToCheckForDownloadable { get; set; }
        bool IsUpdatingApplication { get; set; }

        void GoForAppUpdate();
    }

    public interface IPrintingUI : IAppUI
    {
        void CleanForNextPrint();
    }

    public interface IPrintManager
    {
        PrintItemJob CurrentJob { get; set; }
        bool IsJobCancelClicked { get; }
        void CancelCurrentJob();
        void CancelEmailQueue();
        void CleanCurrentJob();
        bool CloseAnyPopup();
        void InitEmailQueue();
        void LoadQueueFile();
        void SaveQueueFile();
        void StartNextJob(string psFile);
    }

    public enum MessageDest
    { 
        OnlyToUI,
        OnlyToLogger,
        Both
    }
}
