/*
 * Holds the five arguments of IAppUI.ShowInfoMsg so they can travel as a BackgroundWorker progress
 * UserState; UpdateManager.OnWorkerProgress unpacks them.
 */
using WelneMex.Log;
using System;

namespace WelneMex
{
    public class ProgressMessage
    {
        /// <summary>
        /// A progress of -1 is the default, matching IAppUI.ReportProgress.
        /// </summary>
        public ProgressMessage(string title, string msg, int progress = -1, MessageDest msgDest = MessageDest.Both, MessageType type = MessageType.Info)
        {
            this.Title = title;
            this.Msg = msg;
            this.Progress = progress;
            this.MsgDest = msgDest;
            this.MsgType = type;
        }

        /// <summary>
        /// Every property is set only in the constructor, so an instance does not change after it
        /// is built.
        /// </summary>
        public string Title { get; private set; }
        public string Msg { get; private set; }
        public int Progress { get; private set; }
        public MessageDest MsgDest { get; private set; }
        public MessageType MsgType { get; private set; }
    }
}
