/*
 * Holds the mail-delivery configuration: SMTP or SendGrid credentials, reply-to address, per-job
 * email templates and per-server hourly send limits. DeepClone copies it with a binary
 * serialization round trip, and IsDataOK checks the required fields. The template lookups match by
 * job-name substring, by a single configured template, by the default flag or by exact key.
 * ManageSMTPSettings and CurrentSMTPEmailServiceOption share the EmailServerData dictionary, keyed
 * by server name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WelneMex.Data
{
    [Serializable]
    public class AppData : INotifyPropertyChanged
    {
        public int AppDataVersion = -1;
        
        public Options PrinterRedirectionOption;
        public Options DeliveryEmailAddressOption;
        public Options PromptTemplateOption;

        public string SmtpHost;
        public int SmtpPort;
        public string Username;
        public string Password;
        public bool UseAuthentication = true;
        public bool UseSSL = true;
        public bool UseSendGridApi = true;
        
        public string ReplyToEmailAddress;
        public List<string> EmailsToFilter;
        public int NumberOfRetryInCaseMailSendingFailed;
        public Dictionary<string, EMailMessageTemplate> MessageTemplates;

        public int PromptTimeout;

        public bool ShouldSavePagesWithNoEmail;
        public string PathSavePagesWithNoEmail;
        public bool DisableUseOfLocalSettings;
        public bool RedirectNonEmailPages;

        public EmailServerSetup EmailServerData;

        public DateTime LogClearedTime;
        public double AutoLogClearDurationDays;

        /// <summary>
        /// The backing field is excluded from serialization, so clones and saved copies start with
        /// no subscribers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// If serializing or deserializing throws, the exception is swallowed and a fresh default
        /// AppData is returned.
        /// </summary>
        public AppData DeepClone()
        {
            AppData appDataCopy = new AppData();
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(ms, this);
                    ms.Position = 0;
                    appDataCopy = formatter.Deserialize(ms) as AppData;
                }
            }
            catch
            {
            }
            return appDataCopy;
        }

        /// <summary>
        /// Returns an empty string when valid. Each later failing check overwrites the message, so
        /// a missing reply-to address is reported over a missing username, and a missing username
        /// over a missing password.
        /// </summary>
        public string IsDataOK()
        {
            string res = string.Empty;
            // Credentials are only required for direct SMTP with authentication. SendGrid mode
            // skips them.
            if (!UseSendGridApi && UseAuthentication)
            {
                if (string.IsNullOrEmpty(Password))
                {
                    res = "SMTP Settings Password must not be empty!";
                }
                if (string.IsNullOrEmpty(Username))
                {
                    res = "SMTP Settings Username must not be empty!";
                }
            }
            if (string.IsNullOrEmpty(ReplyToEmailAddress))
            {
                res = "From/Reply to Eamil address must not be empty!";
            }

            return res;
        }

        /// <summary>
        /// Returns the first template, in dictionary enumeration order, whose key occurs anywhere
        /// in the job name. For example, key "Invoice" matches job "Invoice_1042.pdf". It returns
        /// null for a null or empty job name or when nothing matches.
        /// </summary>
        public EMailMessageTemplate FindTemplateToMatchJobName(string jobName)
        {
            EMailMessageTemplate foundTemplate = null;
            if (!string.IsNullOrEmpty(jobName))
            {
                foreach (KeyValuePair<string, EMailMessageTemplate> kvp in MessageTemplates)
                {
                    if (jobName.Contains(kvp.Key))
                    {
                        foundTemplate = kvp.Value;
                        break;
                    }
                }
            }
            return foundTemplate;
        }

        /// <summary>
        /// Returns null unless exactly one template is configured.
        /// </summary>
        public EMailMessageTemplate GetTheOneTemplateIfItIsOnly()
        {
            EMailMessageTemplate foundTemplate = null;
            if (MessageTemplates.Count == 1)
            {
                foreach (KeyValuePair<string, EMailMessageTemplate> kvp in MessageTemplates)
                {
                    foundTemplate = kvp.Value;
                    break;
                }
            }
            return foundTemplate;
        }

        public EMailMessageTemplate GetDefaultTemplate()
        {
            foreach (EMailMessageTemplate emt in MessageTemplates.Values)
            {
                if (emt.IsDefault)
                {
                    return emt;
                }
            }
            return null;
        }

        public EMailMessageTemplate GetTemplate(string name)
        {
            EMailMessageTemplate theTemplate = null;
            if (MessageTemplates.ContainsKey(name))
            {
                theTemplate = MessageTemplates[name];
            }
            return theTemplate;
        }

        /// <summary>
        /// Returns true when an entry was added or its hourly limit changed, so the caller knows to
        /// save.
        /// </summary>
        public bool ManageSMTPSettings(string serverName, int numberOfEmailsToSendPerHour)
        {
            bool isDirty = false;
            if (!string.IsNullOrEmpty(serverName) && !EmailServerData.EmailServiceOptions.ContainsKey(serverName))
            {
                // New servers start with a zero count and a time mark two hours in the past.
                EmailServerData.EmailServiceOptions.Add(serverName, new EmailServiceOption { NumberOfEmailsSentLastHour = 0, EmailSendingTimeMark = DateTime.Now.AddHours(-2) });
                isDirty = true;
            }
            // This also runs for an entry added just above, so its hourly limit is set in the same
            // call. A null name skips both steps.
            if (serverName != null && EmailServerData.EmailServiceOptions.ContainsKey(serverName))
            {
                if (EmailServerData.EmailServiceOptions[serverName].NumberOfEmailsToSendPerHour != numberOfEmailsToSendPerHour)
                {
                    EmailServerData.EmailServiceOptions[serverName].NumberOfEmailsToSendPerHour = numberOfEmailsToSendPerHour;
                    isDirty = true;
                }
            }
            return isDirty;
        }

        public EmailServiceOption CurrentSMTPEmailServiceOption
        {
            get {
                EmailServiceOption option = null;
                // In SendGrid mode the key is the fixed SendGrid server name; otherwise it is
                // SmtpHost, with null treated as "". Returns null when no entry exists.
                EmailServerData.EmailServiceOptions.TryGetValue(UseSendGridApi ? AppFactoryInfoManager.SG_SMTP_SERVER : SmtpHost ?? "", out option);
                return option;
            }
        }
    }
}
