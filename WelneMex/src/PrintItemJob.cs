/*
 * Groups the queued email items of one print job with its name, file and folder names, prompted
 * address and message template; IsDone flags completion. Items is created in the constructor and
 * cannot be replaced.
 */
using System.Collections.Generic;
using WelneMex.Data;

namespace WelneMex
{
  public class PrintItemJob
  {
    public PrintItemJob()
    {
      IsDone = false;
      Items = new List<EmailQueueItem>();
    }

    public bool IsDone { get; set; }
    public List<EmailQueueItem> Items { get; private set; }
    public string JobName { get; set; }
    public string PsFileName { get; set; }
    public string PdfFolderName { get; set; }
    public string PromptedEmailAddress { get; set; }

    public string NoEmailCombinedPdfPage { get; set; }
    public EMailMessageTemplate MessageTemplate { get; set; }
  }
}
