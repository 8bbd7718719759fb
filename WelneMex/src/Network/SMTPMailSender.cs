using System;
using System.Net;
using System.Net.Mail;
using WelneMex.Data;

namespace WelneMex.Network
{
    public class SMTPMailSender
    {
        /// <summary>
        /// 587 is the standard mail submission port.
        /// </summary>
        const int SG_SMTP_PORT = 587;

        /// <summary>
        /// Sends the file to the address with the template's subject and body, through the
        /// server that AppData names. Returns "" on success, else the error text.
        /// </summary>
        public static string SendMailTo(string email, string file, EMailMessageTemplate template)
        {
            try
            {
                AppData data = AppDataManager.Me.Data;
                // With the API option, the host and port settings are ignored. SSL and credentials
                // still come from AppData.
                using (var client = data.UseSendGridApi
                    ? new SmtpClient(AppFactoryInfoManager.SG_SMTP_SERVER, SG_SMTP_PORT)
                    : new SmtpClient(data.SmtpHost, data.SmtpPort))
                using (var message = new MailMessage(data.ReplyToEmailAddress, email, template.Subject, template.Body))
                {
                    client.EnableSsl = data.UseSSL;
                    if (data.UseAuthentication)
                    {
                        client.Credentials = new NetworkCredential(data.Username, data.Password);
                    }
                    message.ReplyToList.Add(data.ReplyToEmailAddress);
                    // Disposing the message also disposes the attachment, which releases the file
                    // so its folder can be deleted later.
                    message.Attachments.Add(new Attachment(file));
                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                // Nothing is logged here. The caller logs the returned text.
                return ex.Message;
            }
            return string.Empty;
        }
    }
}
