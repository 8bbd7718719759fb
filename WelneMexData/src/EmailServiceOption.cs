using System;

namespace WelneMex.Data
{
    /// <summary>
    /// Persisted in data.bin through EmailServerSetup, so field changes alter the stored format.
    /// AppDataBinder accepts this type because it is in WelneMex.Data.
    /// </summary>
    [Serializable]
    public class EmailServiceOption
    {
        /// <summary>
        /// The maximum emails that can be sent per hour
        /// </summary>
        public int NumberOfEmailsToSendPerHour;

        /// <summary>
        /// The number of emails sent in an hour
        /// </summary>
        public int NumberOfEmailsSentLastHour;

        /// <summary>
        /// The time when the first email was sent
        /// If "NumberOfEmailsSentLastHour" == 0. Then "EmailTimeMark" will be the latest time right now and constanly updated.
        /// Otherwise, it will be the time when one email in "NumberOfEmailsSentLastHour"  was sent
        /// </summary>
        public DateTime EmailSendingTimeMark;
    }
}
