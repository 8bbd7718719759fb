/*
 * Turns a spooled PostScript print job into PDF emails, one per recipient, and can also redirect
 * pages to a printer. StartNextJob runs a background worker that converts the PostScript to one
 * PDF, splits it into numbered page files and groups page numbers by the email addresses found in
 * each page's text. Handlers on the UI side may then prompt for a delivery address, a message
 * template and a printer, each step continuing from the previous dialog's FormDead event. A second
 * worker combines each group into one PDF and enqueues the job, and a long-running queue worker
 * sends those emails under an hourly quota and keeps the queue in a JSON file. CurrentJob,
 * CurrentAppData and the page map are shared along this chain, and the job queue is guarded by
 * _syncEmail.
 */
using Newtonsoft.Json;
using WelneMex.Data;
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.Network;
using WelneMex.PrinterLib;
using WelneMex.Win32API;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WelneMex.Core;
using WelneMex.Properties;
using WelneMex.Controls;

namespace WelneMex
{
	public class PrintManager : IPrintManager
	{
		/// <summary>
		/// Long-running worker that drains _jobQueue; InitEmailQueue creates and starts it once.
		/// </summary>
		private BackgroundWorker _workerEmailQueue;

		/// <summary>
		/// Clone of the settings taken in StartNextJob, so every option check of one job reads the
		/// same values even if the live settings change meanwhile.
		/// </summary>
		private AppData CurrentAppData;
		/// <summary>
		/// Worker of the current job's running stage (PDF scan or email combine). Cancellation
		/// checks and the Ghostscript output handler read it, and it is set back to null when a
		/// stage completes.
		/// </summary>
		private BackgroundWorker _backWorker;

		private IPrintingUI _ui;

		/// <summary>
		/// Page-map key that collects pages with no address, or pages marked allow-print; it is
		/// never itself used as a recipient.
		/// </summary>
		const string NO_EMAIL_KEY = "contains-no-email-id";
		/// <summary>
		/// Page-map key with a null page list, added only so that the prebuilt all-in-one PDF is
		/// queued to the prompted address.
		/// </summary>
		const string ALL_IN_ONE_KEY = "all-in-one";

		public PrintManager(IPrintingUI ui)
		{
			_ui = ui;
		}

		/// <summary>
		/// Restores the persisted queue before starting the worker, so restored jobs sit ahead of
		/// any job queued later.
		/// </summary>
		public void InitEmailQueue()
		{
			LoadQueueFile();

			_workerEmailQueue = new BackgroundWorker();
			_workerEmailQueue.WorkerSupportsCancellation = true;
			_workerEmailQueue.WorkerReportsProgress = true;
			_workerEmailQueue.ProgressChanged += OnWorkerProgress;
			_workerEmailQueue.DoWork += OnEmailQueueProcessorDoWork;
			_workerEmailQueue.RunWorkerCompleted += OnEmailQueueProcessorCompleted;
			_workerEmailQueue.RunWorkerAsync();
		}

		/// <summary>
		/// The catch covers a call made before InitEmailQueue, while the worker field is still
		/// null.
		/// </summary>
		public void CancelEmailQueue()
		{
			try
			{
				_workerEmailQueue.CancelAsync();
			}
			catch { }
		}

		private void ReportProgress(BackgroundWorker backWorker, string title, string msg, int progress = -1,
			MessageDest msgDest = MessageDest.Both, MessageType msgType = MessageType.Info)
		{
			_ui.ReportProgress(backWorker, title, msg, progress, msgDest, msgType);
		}
		private void PrintToLogger(BackgroundWorker backWorker, string msg, MessageType msgType = MessageType.Info)
		{
			_ui.PrintToLogger(backWorker, msg, msgType);
		}


		#region Import Job
		public PrintItemJob CurrentJob { get; set; }

		/// <summary>
		/// Jobs whose emails still wait to be sent. The email-combine worker enqueues, the queue
		/// worker peeks and dequeues, and both take _syncEmail around each access.
		/// </summary>
		private Queue<PrintItemJob> _jobQueue = new Queue<PrintItemJob>();
		private object _syncEmail = new object();
		/// <summary>
		/// Maps each found address, or one of the two special keys, to the 1-based page numbers it
		/// appears on. It holds one job's pages at a time: the PDF worker clears and fills it, and
		/// the email worker and the completion handlers read it.
		/// </summary>
		private Dictionary<string, List<int>> _pagesStackByEmail = new Dictionary<string, List<int>>();

		/// <summary>
		/// Entry point for one print job. It runs only the first stage; each later stage is started
		/// from the completion handler of the one before it, ending in CleanCurrentJob.
		/// </summary>
		public void StartNextJob(string psFile)
		{
			CurrentJob = new PrintItemJob();
			CurrentJob.PsFileName = psFile;

			ReportProgress(null, "WelneMex", "Cloning Settings...");
			CurrentAppData = AppDataManager.Me.MakeACloneOfAppData();

			CurrentJob.JobName = Ghostscript.FindJobName(CurrentJob.PsFileName, "OBDAVIO Report");

			ReportProgress(null, "WelneMex", "Starting to print job \"" + CurrentJob.JobName + "\" ...");

			var worker = new BackgroundWorker();
			_backWorker = worker;
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += OnPDFWorkerDoWork;
			worker.ProgressChanged += OnWorkerProgress;
			worker.RunWorkerCompleted += OnPDFWorkerCompleted;
			worker.RunWorkerAsync(CurrentJob.PsFileName);
		}

		/// <summary>
		/// The flag is set before any dialog is closed, so a FormDead handler raised by that close
		/// sees it and returns without starting the next stage.
		/// </summary>
		public void CancelCurrentJob()
		{
			IsJobCancelClicked = true;

			// While a prompt is open no worker is running, so closing the prompt and resetting the
			// UI ends the job; otherwise the running worker is asked to stop.
			if (CloseAnyPopup())
			{
				_ui.CleanForNextPrint();
				return;
			}
			else if ((_backWorker != null) && (!_backWorker.CancellationPending))
			{
				_backWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Final step of every job, finished or cancelled: it deletes the source PostScript file,
		/// leaves the PDF folder to the queue worker or deletes it, and resets the per-job state so
		/// StartNextJob can begin again.
		/// </summary>
		public void CleanCurrentJob()
		{
			if (IsJobCancelClicked)
			{
				_ui.ShowProgress(false);
				PrintToLogger(null, "Print Job '" + CurrentJob.JobName + "' Cancelled!");
			}

			try
			{
				if (!string.IsNullOrEmpty(CurrentJob.PsFileName) && File.Exists(CurrentJob.PsFileName))
				{
					File.Delete(CurrentJob.PsFileName);
					CurrentJob.PsFileName = "";
				}
			}
			catch { }

			// The PDF folder is only removed here when nothing was queued. Otherwise the queue
			// worker removes it after sending. IsDone is set first, so a worker that empties the
			// job after this check finds it done and removes the folder itself.
			CurrentJob.IsDone = true;
			if (CurrentJob.Items.Count == 0)
			{
				CleanPDFFolder(CurrentJob.PdfFolderName);
			}

			_backWorker = null;
			IsJobCancelClicked = false;
			CurrentJob = null;
		}

		bool IsCancellationPending(DoWorkEventArgs args = null)
		{
			return IsCancellationPending(_backWorker, args);
		}

		/// <summary>
		/// Returns true when the worker has cancellation pending and, if event args are passed,
		/// marks them Cancelled so RunWorkerCompleted sees e.Cancelled. A null worker counts as not
		/// cancelled.
		/// </summary>
		bool IsCancellationPending(BackgroundWorker worker, DoWorkEventArgs args = null)
		{
			try
			{
				if ((worker != null) && (worker.CancellationPending))
				{
					if (args != null)
					{
						args.Cancel = true;
					}
					return true;
				}
			}
			catch { }

			return false;
		}

		Process _currentGSProcess;
		BackgroundWorker _CurrentBackWorkerToReportTo;
		/// <summary>
		/// Starts at 1 so a page line seen before the total line is divided by 1.
		/// </summary>
		int _currentStepTotalNumberOfPagesToProcess = 1;
		GSCommand _currentGsCommand = GSCommand.None;

		/// <summary>
		/// Runs on a process output thread for each line gsclient writes. Once the current job's
		/// worker is cancelled it kills the process, which lets WaitForExit in UseGhostscriptClient
		/// return; otherwise it turns page lines of the active command into progress messages.
		/// </summary>
		void OnGsClientOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			try
			{
				if (IsCancellationPending())
				{
					try
					{
						if (_currentGSProcess != null)
						{
							_currentGSProcess.Kill();
						}
					}
					catch { }
					return;
				}

				var data = e.Data;
				if (!string.IsNullOrEmpty(data))
				{
					Console.WriteLine("GSClient  - " + data);
					switch (_currentGsCommand)
					{
						case GSCommand.PS2PDF:
							// From a line such as "%%[Page: 7]%%" the number 7 is extracted and
							// reported without a percentage.
							if (data.StartsWith("%%[Page:"))
							{
								int page = 0;
								if (Utils.ExtractInteger(data, "%%[Page: ", "]%%", out page))
								{
									ReportProgress(_CurrentBackWorkerToReportTo, "Printing PS to PDF", "Printing Page " + page + " ...");
								}
							}
							break;
						case GSCommand.SplittingPDF:
							if (data.StartsWith("Processing pages 1 through "))
							{
								// Stores the page total from a line such as "Processing pages 1
								// through 12.", which later page lines divide by.
								Utils.ExtractInteger(data, "Processing pages 1 through ", ".", out _currentStepTotalNumberOfPagesToProcess);
							}
							else if (data.StartsWith("Page "))
							{
								// With a total of 12, the line "Page 3" gives 3 * 100 / 12 = 25
								// percent. A line starting with "Page " but not followed by a
								// number throws here and is swallowed by the outer catch.
								int page = Convert.ToInt32(data.Remove(0, "Page ".Length));
								ReportProgress(_CurrentBackWorkerToReportTo, "Splitting PDF Pages", 
									"Splitting Page " + page + " ...",
									(page * 100) / _currentStepTotalNumberOfPagesToProcess);
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Runs one conversion step in the gsclient.exe found in the application folder and blocks
		/// until it exits. It returns true only for exit code 0; a missing executable, a failed
		/// start or a non-zero exit gives false, and each caller then falls back to the matching
		/// in-process Ghostscript call unless the job was cancelled.
		/// </summary>
		bool UseGhostscriptClient(GSCommand command, string[] args, BackgroundWorker workerToReportTo = null)
		{
			try
			{
				_CurrentBackWorkerToReportTo = workerToReportTo;
				var gsClient = Utils.AppDir + "gsclient.exe";
				if (File.Exists(gsClient))
				{
					// The command line is the numeric GSCommand value followed by the arguments,
					// all joined with Utils.ArgsSeparator.
					string cmd = (int)command + Utils.ArgsSeparator
						+ string.Join(Utils.ArgsSeparator, args);
					// Mono reads a backslash in the arguments as an escape: hand on this system's paths.
					cmd = cmd.Replace('\\', Path.DirectorySeparatorChar);
					var info = new ProcessStartInfo(gsClient, cmd);
					info.UseShellExecute = false;
					info.RedirectStandardInput = true;
					info.RedirectStandardOutput = true;
					info.RedirectStandardError = true;
					info.CreateNoWindow = true;
					info.WindowStyle = ProcessWindowStyle.Hidden;

					// Set before the process starts so the first output lines are parsed for the
					// right command.
					_currentGsCommand = command;
					using var process = Process.Start(info);
					// Kept in a field so the output handler can kill the process on cancellation.
					_currentGSProcess = process;

					process.OutputDataReceived += OnGsClientOutputDataReceived;
					process.BeginOutputReadLine();
					// The error stream is read as well, so a client that fills it does not block.
					process.BeginErrorReadLine();

					// WaitForExit without a timeout also waits for the redirected output to be
					// read to the end, so no progress line arrives after the handler is detached
					// below.
					process.WaitForExit();
					process.OutputDataReceived -= OnGsClientOutputDataReceived;

					_currentGSProcess = null;

					return (process.ExitCode == 0);
				}
			}
			catch { }

			_CurrentBackWorkerToReportTo = null;
			return false;
		}

		/// <summary>
		/// Shared ProgressChanged handler for every worker here; it forwards a ProgressMessage in
		/// UserState to the UI with a null worker and ignores any other UserState.
		/// </summary>
		private void OnWorkerProgress(object sender, ProgressChangedEventArgs e)
		{
			ProgressMessage msg = e.UserState as ProgressMessage;
			if (msg != null)
			{
				ReportProgress(null, msg.Title, msg.Msg, msg.Progress, msg.MsgDest, msg.MsgType);
			}
		}

		/// <summary>
		/// Each entry is the allowprint tag with one space inserted at a different position, so a
		/// page still counts as allowed to print when its extracted text splits the tag once.
		/// </summary>
		string[] _allowPrintGlitches = new string[] {
"{allowprint }",
"{allowprin t}",
"{allowpri nt}",
"{allowpr int}",
"{allowp rint}",
"{allow print}",
"{allo wprint}",
"{all owprint}",
"{al lowprint}",
"{a llowprint}",
"{ allowprint}"
		};

		/// <summary>
		/// First job stage, run on a worker thread with the PostScript path as argument. It
		/// produces all-in-one.pdf and per-page files in a new folder and fills _pagesStackByEmail;
		/// an exception here reaches OnPDFWorkerCompleted as e.Error.
		/// </summary>
		private void OnPDFWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			if (IsCancellationPending(e))
			{
				return;
			}

			// Pages without an address are recorded only when some option will use them later:
			// prompting for an address only when none is found, redirecting to a printer, saving
			// them to a folder, or sending them to the last redirected printer.
			bool shouldStore = ((CurrentAppData.DeliveryEmailAddressOption == Options.OnlyWithoutFoundEmail)
				|| (CurrentAppData.PrinterRedirectionOption == Options.OnlyWithoutFoundEmail)
				|| (CurrentAppData.ShouldSavePagesWithNoEmail)
				|| ((CurrentAppData.PrinterRedirectionOption == Options.Never) && CurrentAppData.RedirectNonEmailPages));

			var backWorker = sender as BackgroundWorker;
			// Paths below are built by appending file names directly, so the folder path must end
			// with a separator. An empty result skips all work and leaves the page map empty.
			var pdfFolderName = Utils.MakeUniqueDirectory();
			CurrentJob.PdfFolderName = pdfFolderName;

			if (!string.IsNullOrEmpty(pdfFolderName))
			{
				ReportProgress(backWorker, "WelneMex", "Printing PS to PDF...");

				// Kept in the folder after splitting, because the Always delivery and printer
				// options send this whole file.
				var combinedFile = pdfFolderName + "all-in-one.pdf";
				if (!UseGhostscriptClient(GSCommand.PS2PDF, new[] { e.Argument.ToString(), combinedFile }, backWorker))
				{
					if (IsCancellationPending(e))
					{
						return;
					}

					Ghostscript.WritePDF(e.Argument.ToString(), combinedFile);
				}

				if (IsCancellationPending(e))
				{
					return;
				}

				ReportProgress(backWorker, "WelneMex", "Splitting PDF Pages...");
				// The %d pattern makes one file per page, numbered from 1: 1.pdf, 2.pdf and so on.
				if (!UseGhostscriptClient(GSCommand.SplittingPDF, new[] { combinedFile, pdfFolderName + "%d.pdf" }, backWorker))
				{
					if (IsCancellationPending(e))
					{
						return;
					}

					Ghostscript.SplitOnePdfPageTo(combinedFile, pdfFolderName + "%d.pdf");
				}

				if (IsCancellationPending(e))
				{
					return;
				}

				_pagesStackByEmail.Clear();

				ReportProgress(backWorker, "WelneMex", "Searching PDF Pages for Emails...", 0);
				int totalPages = 0;
				// Iterate through the PDF pages
				try
				{
					// Counts consecutive page files from 1.pdf up to the first missing number,
					// then drops the last page if its text is blank. With 1.pdf to 5.pdf present
					// and 5.pdf blank, totalPages ends at 4.
					int pageIdx_one_based = 1;
					while (true)
					{
						if (File.Exists(pdfFolderName + pageIdx_one_based + ".pdf"))
						{
							totalPages++;
						}
						else
						{
							if (string.IsNullOrEmpty(Utils.GetTextFromPdf(pdfFolderName + (pageIdx_one_based - 1) + ".pdf").Trim()))
							{
								totalPages--;
							}
							break;
						}
						pageIdx_one_based++;
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}

				// Scans each page in order, checking for cancellation before each page so a long
				// job can stop between pages.
				for (int i = 1; i <= totalPages; ++i)
				{
					if (IsCancellationPending(e))
					{
						return;
					}
					var pageText = Utils.GetTextFromPdf(pdfFolderName + i + ".pdf");
					var allowPrint = pageText.Contains("{allowprint}");
					if(!allowPrint)
                    {
						foreach(var str in _allowPrintGlitches)
                        {
							if(pageText.Contains(str))
                            {
								allowPrint = true;
								break;
                            }
                        }
                    }
					var emails = RegexHelper.ExtractEmailsInTagV2(pageText, "tcswelnemex");

					// Integer percent of pages done: page 5 of 8 gives 500 / 8 = 62.
					int progress = (i * 100 / totalPages);
					ReportProgress(backWorker, "Searching PDF Pages for Emails",
						string.Format("Searching Page {0} of {1} ...", i, totalPages),
						progress);

					// Addresses listed in EmailsToFilter are dropped from the page's matches; a
					// page whose only matches are filtered counts as a page with no address.
					foreach(string emailToFilter in CurrentAppData.EmailsToFilter)
                    {
						if(emails.Contains(emailToFilter))
                        {
							emails.Remove(emailToFilter);
                        }
                    }

					if (emails.Count > 0)
					{
						PrintToLogger(backWorker, string.Format("Email id  found in page {0} : {1}", i, string.Join(",", emails.ToArray())));
						foreach (var email in emails)
						{
							if (!_pagesStackByEmail.ContainsKey(email))
							{
								_pagesStackByEmail[email] = new List<int>();
							}
							_pagesStackByEmail[email].Add(i);
						}
					}

					// An allow-print page is recorded under NO_EMAIL_KEY as well as under any
					// addresses found on it, so it can be sent to both.
					if (allowPrint || (emails.Count <= 0))
					{
						if (allowPrint)
						{
							PrintToLogger(backWorker, string.Format("Page {0} is allowed to print.", i));
						}
						else
						{
							PrintToLogger(backWorker, string.Format("No email id  found in page {0}", i));
						}

						if (shouldStore)
						{
							if (!_pagesStackByEmail.ContainsKey(NO_EMAIL_KEY))
							{
								_pagesStackByEmail.Add(NO_EMAIL_KEY, new List<int>());
							}
							_pagesStackByEmail[NO_EMAIL_KEY].Add(i);
						}
					}
				}
			}
		}
	
		
		/// <summary>
		/// Runs when the scan worker ends. Cancellation or an error ends the job here; otherwise it
		/// decides whether the delivery-address prompt is needed before the template step.
		/// </summary>
		private void OnPDFWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			_backWorker = null;
			if (e.Cancelled || IsJobCancelClicked)
			{
				_ui.CleanForNextPrint();
				return;
			}
			if (e.Error != null)
			{
				ReportProgress(null, "WelneMex", "PDF Creation and Scanning for Email ID Failed! " + e.Error.Message, 100, MessageDest.Both, MessageType.Error);
				_ui.CleanForNextPrint();
				return;
			}
			_ui.ShowProgress(false);

			ReportProgress(null, "WelneMex", "PDF Creation and Scanning for Email ID Completed!", 100, MessageDest.Both, MessageType.Success);

			CurrentJob.PromptedEmailAddress = "";
			_emailInputDlg = null;
			// The prompt appears for the Always option, or for the only-without-found-email option
			// when at least one page was recorded without an address.
			if ((CurrentAppData.DeliveryEmailAddressOption == Options.Always)
				|| ((CurrentAppData.DeliveryEmailAddressOption == Options.OnlyWithoutFoundEmail)
					&& _pagesStackByEmail.ContainsKey(NO_EMAIL_KEY)))
			{
				_ui.ShowTheApp();

				_emailInputDlg = new TextInput();
				_emailInputDlg.Text = "Input A Valid Email To Send Pages With No Emails";
				_emailInputDlg.InputLabel = "Email to Send:";
				_emailInputDlg.ValidateInput += OnValidateEmail;
				// The modal dialog's FormDead event continues the chain in OnPDFWorkerCompleted2,
				// where the entered address is read back.
				_emailInputDlg.FormDead += OnPDFWorkerCompleted2;
				_emailInputDlg.SetOwnerForm(_ui.GetWindow());
				_emailInputDlg.ShowDialog(_ui.GetWindow());
			}
			else
			{
				OnPDFWorkerCompleted2();
			}
		}

		public bool IsJobCancelClicked { get; private set; }

		/// <summary>
		/// Second step on the UI side: it takes the prompted address, unless the prompt timed out
		/// or was skipped, and then picks the message template.
		/// </summary>
		void OnPDFWorkerCompleted2()
		{
			if ((CurrentJob == null) || IsJobCancelClicked || IsCancellationPending())
			{
				return;
			}

			if (_emailInputDlg != null)
			{
				if (_emailInputDlg.IsTimedout || _emailInputDlg.IsSkipped)
				{
					PrintToLogger(null, "Email Delivery Prompt Timedout/Skipped", MessageType.Warn);
				}
				else
				{
					CurrentJob.PromptedEmailAddress = _emailInputDlg.Input;
				}
				_emailInputDlg.FormDead -= OnPDFWorkerCompleted2;
				_emailInputDlg = null;
			}

			// Template order: one matching the job name, else the only template, else the default
			// unless the prompt option is Always. With more than one template and none picked, the
			// user is asked.
			CurrentMessageTemplate = CurrentAppData.FindTemplateToMatchJobName(CurrentJob.JobName);
			if (CurrentMessageTemplate == null)
			{
				CurrentMessageTemplate = CurrentAppData.GetTheOneTemplateIfItIsOnly();
			}

			if ((CurrentMessageTemplate == null)
				&& (AppDataManager.Me.ClonedData.PromptTemplateOption != Options.Always))
			{
				CurrentMessageTemplate = CurrentAppData.GetDefaultTemplate();
			}

			if ((CurrentMessageTemplate == null)
				&& (CurrentAppData.MessageTemplates.Count > 1))
			{
				_ui.ShowTheApp();

				_emailTemplateDlg = new ComboBoxInput();
				_emailTemplateDlg.Text = "WelneMex: Select Message Template";
				_emailTemplateDlg.LblText = "Choose Template:";
				foreach (var item in CurrentAppData.MessageTemplates.Keys)
				{
					_emailTemplateDlg.Items.Add(item);
				}
				// Restores the last chosen index when it is still in range; a saved index of 5
				// with 3 templates falls back to 0.
				_emailTemplateDlg.SelectedIndex = Settings.Default.LastSelectedTemplate < _emailTemplateDlg.Items.Count
					? Settings.Default.LastSelectedTemplate : 0;
				_emailTemplateDlg.FormDead += OnPDFWorkerCompleted3;
				_emailTemplateDlg.SetOwnerForm(_ui.GetWindow());
				// Shown without blocking; FormDead continues the chain in OnPDFWorkerCompleted3.
				_emailTemplateDlg.Show(_ui.GetWindow());
			}
			else
			{
				OnPDFWorkerCompleted3();
			}
		}
		/// <summary>
		/// Third step on the UI side: it settles the template, from the prompt or from the default
		/// when the prompt timed out or was skipped, and starts the email-combine worker.
		/// </summary>
		void OnPDFWorkerCompleted3()
		{
			if (IsJobCancelClicked || IsCancellationPending())
			{
				return;
			}

			if (_emailTemplateDlg != null)
			{
				if (_emailTemplateDlg.IsTimedout || _emailTemplateDlg.IsSkipped)
				{
					PrintToLogger(null, "Template Selection Prompt Timedout/Skipped. Going for the default template to use.", MessageType.Warn);
					CurrentMessageTemplate = CurrentAppData.GetDefaultTemplate();
				}
				else
				{
					Settings.Default.LastSelectedTemplate = _emailTemplateDlg.SelectedIndex;
					CurrentMessageTemplate = CurrentAppData.MessageTemplates[_emailTemplateDlg.SelectedItem.ToString()];
				}
				// Cleared as the address prompt is, so a later job that needs no prompt keeps its
				// own template.
				_emailTemplateDlg.FormDead -= OnPDFWorkerCompleted3;
				_emailTemplateDlg = null;
			}

			// Stored on the job so a queued job, including one saved to and restored from the
			// queue file, keeps the template chosen for it.
			CurrentJob.MessageTemplate = CurrentMessageTemplate;
			ReportProgress(null, "WelneMex", 
				"Going to combine pdf pages and to send emails with email-template " + (CurrentMessageTemplate == null ? "" : CurrentMessageTemplate.Name), 0);

			var worker = new BackgroundWorker();
			_backWorker = worker;
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += OnEmailWorkerDoWork;
			worker.ProgressChanged += OnWorkerProgress;
			worker.RunWorkerCompleted += OnEmailWorkerCompleted;
			worker.RunWorkerAsync();
		}

		bool OnValidateEmail(string txt)
		{
			return RegexHelper.IsEmail(txt);
		}

		/// <summary>
		/// Second job stage, on a worker thread. For every page-map key it writes one combined PDF
		/// named after the recipient, adds a queue item to CurrentJob.Items, and finally enqueues
		/// the whole job for the queue worker.
		/// </summary>
		void OnEmailWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			if (IsCancellationPending(e))
			{
				return;
			}

			CurrentJob.NoEmailCombinedPdfPage = "";

			var backWorker = sender as BackgroundWorker;
			ReportProgress(backWorker, "WelneMex", "Combining PDF and Sending Emails...", 0);

			int processedItems = 0;
			// Under the Always option with every page addressed, the whole document still goes to
			// the prompted address via ALL_IN_ONE_KEY; when no-address pages exist, the
			// NO_EMAIL_KEY entry carries the whole document instead.
			if (((CurrentAppData.DeliveryEmailAddressOption == Options.Always)
				&& !_pagesStackByEmail.ContainsKey(NO_EMAIL_KEY))
				&& (!string.IsNullOrEmpty(CurrentJob.PromptedEmailAddress)))
			{
				_pagesStackByEmail.Add(ALL_IN_ONE_KEY, null);
			}
			CurrentJob.Items.Clear();
			foreach (var kvp in _pagesStackByEmail)
			{
				if (IsCancellationPending(e))
				{
					return;
				}

				bool shouldCombinePdf = true;
				bool shouldQueueEmail = true;
				string combinedPdf = kvp.Key; // will be an email address
				string combinedPdfOut = combinedPdf + ".pdf"; // will be an email address + .pdf
				string getPdfFullPath = CurrentJob.PdfFolderName + combinedPdfOut; // will be an email address + .pdf
				string queuePdfFileName = getPdfFullPath;

				if ((combinedPdf == NO_EMAIL_KEY) || (combinedPdf == ALL_IN_ONE_KEY))
				{
					shouldQueueEmail = (CurrentAppData.DeliveryEmailAddressOption != Options.Never);
					if (combinedPdf == NO_EMAIL_KEY)
					{
						// No-address pages are written as <prompted address>.pdf, or
						// contains-no-email-id.pdf when nothing was entered.
						combinedPdfOut = (string.IsNullOrEmpty(CurrentJob.PromptedEmailAddress)
							? NO_EMAIL_KEY : CurrentJob.PromptedEmailAddress) + ".pdf";
						getPdfFullPath = CurrentJob.PdfFolderName + combinedPdfOut;

						if ((!string.IsNullOrEmpty(CurrentJob.PromptedEmailAddress)) && _pagesStackByEmail.ContainsKey(CurrentJob.PromptedEmailAddress))
						{
							combinedPdfOut = CurrentJob.PromptedEmailAddress + "2.pdf";
							getPdfFullPath = CurrentJob.PdfFolderName + combinedPdfOut;
						}

						queuePdfFileName = getPdfFullPath;
						CurrentJob.NoEmailCombinedPdfPage = getPdfFullPath;
					}

					if (CurrentAppData.DeliveryEmailAddressOption == Options.Always)
					{
						// The ALL_IN_ONE_KEY entry has a null page list and is never combined; it
						// and NO_EMAIL_KEY both send all-in-one.pdf under Always.
						shouldCombinePdf = combinedPdf != ALL_IN_ONE_KEY;

						//And let the queue be processed from the prebuilt 'all-in-one.pdf'
						queuePdfFileName = CurrentJob.PdfFolderName + "all-in-one.pdf";
					}
					// The special keys are sent to the prompted address, so with no address
					// entered nothing is queued for them.
					combinedPdf = CurrentJob.PromptedEmailAddress;
				}

				// Percent of queued items over all keys: 2 queued of 5 keys gives 40.
				int progress = (processedItems * 100 / _pagesStackByEmail.Count);

				if (shouldCombinePdf)
				{
					ReportProgress(backWorker, "Combining PDF and Queuing Emails",
						string.Format("Combining {0} PDF page(s) to single PDF {1}", kvp.Value.Count, combinedPdfOut),
						progress);
					var pageFiles = new List<string>();
					var pageNumbers = "";
					foreach (var i in kvp.Value)
					{
						pageFiles.Add(CurrentJob.PdfFolderName + i + ".pdf");
						pageNumbers += i + ",";
					}

					if (pageFiles.Count > 0)
					{
						// Drops the trailing comma, so pages 1, 3 and 4 become "1,3,4" for the
						// combining command.
						pageNumbers = pageNumbers.Remove(pageNumbers.Length - 1, 1);
						// The client receives the folder and a bare output name, while the
						// fallback needs the full path.
						if (!UseGhostscriptClient(GSCommand.CombiningPDF, new[] { CurrentJob.PdfFolderName, pageNumbers, combinedPdfOut }, backWorker))
						{
							if (IsCancellationPending(e))
							{
								return;
							}

							Ghostscript.CombinePdfPagesToOne(pageFiles, getPdfFullPath);
						}
					}

					if ((kvp.Key == NO_EMAIL_KEY) && (CurrentAppData.ShouldSavePagesWithNoEmail))
					{
						try
						{
							var name = (CurrentMessageTemplate != null) ? CurrentMessageTemplate.Name : CurrentJob.JobName;
							// The saved copy is named after the template, or after the job when no
							// template is set, and FindUniqueFileName picks the final name.
							var fileName = Utils.FindUniqueFileName(CurrentAppData.PathSavePagesWithNoEmail + "\\", name, "pdf");
							File.Copy(getPdfFullPath, fileName);
							PrintToLogger(backWorker, "Saved 'no email pdf pages' as file name " + fileName, MessageType.Info);
						}
						catch (Exception ex)
						{
							PrintToLogger(backWorker, "Error in saving 'no email pdf pages' -- " + ex.Message, MessageType.Error);
						}
					}
				}// end pdf combine

				if (shouldQueueEmail && !string.IsNullOrEmpty(combinedPdf))
				{
					CurrentJob.Items.Add(new EmailQueueItem() { Email = combinedPdf, File = queuePdfFileName });

					ReportProgress(backWorker, "Combining PDF and Queuing Emails",
						string.Format("{0} pushed to email-queue. Queue length {1}.", combinedPdf, GetEmailQueueLength() + CurrentJob.Items.Count),
						progress);

					processedItems++;
				}
			}
			// The job is enqueued only after all its items are added, so the queue worker never
			// sees a partly built job.
			lock (_syncEmail)
			{
				_jobQueue.Enqueue(CurrentJob);
			}
		}

		/// <summary>
		/// Reads email-queue.json and appends its jobs to _jobQueue without taking the lock. Called
		/// from InitEmailQueue, it runs before the queue worker starts. Any read or parse failure
		/// is swallowed and leaves the queue as it was.
		/// </summary>
		public void LoadQueueFile()
		{
			try
			{
				var file = Utils.AppEmailQueueDir + "email-queue.json";
				if (System.IO.File.Exists(file))
				{
					var text = File.ReadAllText(file);
					if (!string.IsNullOrEmpty(text))
					{
						var queue = JsonConvert.DeserializeObject<Queue<PrintItemJob>>(text);
						if (queue.Count > 0)
						{
							PrintToLogger(null, string.Format(""));
						}

						while (queue.Count > 0)
						{
							_jobQueue.Enqueue(queue.Dequeue());
						}
						// Restored jobs that carry no template are sent with the shared
						// CurrentMessageTemplate. It is picked as the template at
						// LastSelectedTemplate in the order the dictionary enumerates its values.
						if((null == CurrentMessageTemplate) && (_jobQueue.Count > 0))
                        {
							if(AppDataManager.Me.Data.MessageTemplates.Count > Settings.Default.LastSelectedTemplate)
                            {
								int idx = 0;
								foreach(var mt in AppDataManager.Me.Data.MessageTemplates.Values)
                                {
									CurrentMessageTemplate = mt;
									if(idx == Settings.Default.LastSelectedTemplate)
                                    {
										break;
                                    }
									idx++;
                                }
                            }
                        }
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Serializes under the lock so the queue cannot change mid-write, then writes the file
		/// outside it. Failures are swallowed, so the file may lag behind the in-memory queue.
		/// </summary>
		public void SaveQueueFile()
		{
			try
			{
				var file = Utils.AppEmailQueueDir + "email-queue.json";
				string content;
				lock (_syncEmail)
				{
					content = JsonConvert.SerializeObject(_jobQueue);
				}
				System.IO.File.WriteAllText(file, content);
			}
			catch { }
		}
		
		/// <summary>
		/// Counts pending emails, not jobs: the sum of the item counts of all queued jobs.
		/// </summary>
		int GetEmailQueueLength()
		{
			int result = 0;
			lock (_syncEmail)
			{
				foreach (var item in _jobQueue)
				{
					result += item.Items.Count;
				}
			}
			return result;
		}

		/// <summary>
		/// Polls once a second until the app exits or the worker is cancelled. It works only on the
		/// head job, sends its items while the hourly quota allows, and dequeues the job once every
		/// item is gone. e.Result tells the completion handler whether the queue was already saved.
		/// </summary>
		void OnEmailQueueProcessorDoWork(object sender, DoWorkEventArgs e)
		{
			e.Result = false;

			bool reportOnce = true;

			while (!AppDataManager.ShouldExitApp)
			{
				try
				{
					if (IsCancellationPending(_workerEmailQueue, e))
					{
						SaveQueueFile();
						e.Result = true;
						break;
					}

					var smtp = AppDataManager.Me.Data.CurrentSMTPEmailServiceOption;

					PrintItemJob printJob = null;
					lock (_syncEmail)
					{
						if (_jobQueue.Count > 0)
						{
							// Peek, not Dequeue: the job stays in the queue, and so in the saved
							// file and the length counts, until all its items are sent.
							printJob = _jobQueue.Peek();
						}
					}

					if ((smtp != null) && (printJob != null))
					{

						// The start message is logged only on a pass that can send, so a full
						// quota does not repeat it every second.
						if ((smtp.NumberOfEmailsSentLastHour < smtp.NumberOfEmailsToSendPerHour)
						|| (smtp.EmailSendingTimeMark < DateTime.Now.AddHours(-1)))
						{
							PrintToLogger(_workerEmailQueue,
								string.Format("EMail Queue: Starting job \"{0}\". This job has {1} email(s) to process.", printJob.JobName, printJob.Items.Count));
						}

						// Iterates over a copy because sent items are removed from the list inside
						// the loop.
						foreach (var item in printJob.Items.ToArray())
						{
							if (IsCancellationPending(_workerEmailQueue, e))
							{
								SaveQueueFile();
								e.Result = true;
								return;
							}

							// Opens a new hourly window once the mark is over an hour old: 61
							// minutes after the mark the count resets to 0 and the mark moves to
							// now.
							if (smtp.EmailSendingTimeMark < DateTime.Now.AddHours(-1))
							{
								smtp.EmailSendingTimeMark = DateTime.Now;
								smtp.NumberOfEmailsSentLastHour = 0;
								AppDataManager.Me.Save();
								reportOnce = true;
							}

							if (smtp.NumberOfEmailsSentLastHour < smtp.NumberOfEmailsToSendPerHour)
							{
								PrintToLogger(_workerEmailQueue,
									string.Format("Sending email to \"{0}\"...", item.Email));

								// The item is removed once SendEmail returns, whether or not
								// sending succeeded, so a failed email is not retried on a later
								// pass.
								SendEmail(item.Email, item.File, printJob.MessageTemplate ?? CurrentMessageTemplate);
								printJob.Items.Remove(item);

								PrintToLogger(_workerEmailQueue,
									string.Format("Email processed for {0}. Queue length {1}.", item.Email, GetEmailQueueLength()));

								smtp.NumberOfEmailsSentLastHour++;
							}
							else if (reportOnce)
							{
								reportOnce = false;
								PrintToLogger(_workerEmailQueue,
									string.Format("Email-sending-quota/hour = {0} which is filled up for server {1}." +
									" With current settings, Email  will  be sending again after {2} minute(s).",
									smtp.NumberOfEmailsToSendPerHour,
									AppDataManager.Me.Data.SmtpHost,
									60 - DateTime.Now.Subtract(smtp.EmailSendingTimeMark).Minutes));
							}
						}

						if (printJob.Items.Count <= 0)
						{
							lock (_syncEmail)
							{
								_jobQueue.Dequeue();
							}

							// A job still being finished keeps its folder; CleanCurrentJob sets
							// IsDone and removes the folder itself when it finds no items.
							if (printJob.IsDone)
							{
								CleanPDFFolder(printJob.PdfFolderName);
							}
							SaveQueueFile();

							PrintToLogger(_workerEmailQueue,
								string.Format("EMail Queue: Job \"{0}\" finished.", printJob.JobName));
						}
					}
				}
				catch { }
				// The catch above and this pause keep the loop alive after any error, trying again
				// a second later.
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Result stays false when the loop ended because the app is exiting; both cancel paths
		/// already saved and set it to true.
		/// </summary>
		void OnEmailQueueProcessorCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (!Convert.ToBoolean(e.Result))
			{
				SaveQueueFile();
			}
		}

		#region Email Sending

		/// <summary>
		/// Tries once plus up to the configured number of retries. With 2 retries, failures log
		/// "Retrying 1 of 2", "Retrying 2 of 2" and then "Retrying done", after 3 attempts; an
		/// empty message from the sender means success. A null template stops at once.
		/// </summary>
		void SendEmail(string email, string fileNameToEmail, EMailMessageTemplate template)
		{
			bool success = false;
			int tries = 0;
			int maxTries = AppDataManager.Me.Data.NumberOfRetryInCaseMailSendingFailed;
			while (!success && tries <= maxTries)
			{
				if (template != null)
				{
					var msg = SMTPMailSender.SendMailTo(email, fileNameToEmail, template);
					success = string.IsNullOrEmpty(msg);
					if (success)
					{
						PrintToLogger(_workerEmailQueue, "Email sent to " + email);
						break;
					}
					tries++;
					if (tries <= maxTries)
					{
						PrintToLogger(_workerEmailQueue,
							string.Format("Failed to send to {0}. Retrying {1} of {2} ...", email, tries, maxTries), MessageType.Error);
					}
					else
					{
						PrintToLogger(_workerEmailQueue,
							string.Format("Failed to send to {0}. Retrying done.", email), MessageType.Error);
					}

					PrintToLogger(_workerEmailQueue, "Error was - " + msg, MessageType.Error);
				}
				else
                {
					PrintToLogger(_workerEmailQueue, "Email sending failed as no template found!", MessageType.Error);
					break;
				}
			}
		}
		#endregion Email Sending

		#endregion Import Job


		#region Printer Redirection
		/// <summary>
		/// Runs when the email-combine worker ends; after a successful run it handles printer
		/// redirection. Every path except the printer prompt resets the UI here; the prompt path
		/// leaves that to OnEmailWorkerCompleted2.
		/// </summary>
		void OnEmailWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			_backWorker = null;
			if ((!e.Cancelled) && (!IsJobCancelClicked))
			{
				ReportProgress(null, "WelneMex", "Finished Queuing Emails!", 100, MessageDest.Both, MessageType.Success);

				// Without a prompt, the no-address pages go to the last printer used, when
				// redirection is set to Never but non-email pages are to be redirected.
				if ((CurrentAppData.PrinterRedirectionOption == Options.Never)
					&& CurrentAppData.RedirectNonEmailPages
					&& !string.IsNullOrEmpty(Settings.Default.LastRedirectedPrinter))
				{
					ReportProgress(null, "WelneMex", "Sending PDF to printer '" + Settings.Default.LastRedirectedPrinter + "' ...", 100);
					var msg = DoPrinterRedirection(Settings.Default.LastRedirectedPrinter, CurrentJob.NoEmailCombinedPdfPage);
					if (string.IsNullOrEmpty(msg))
					{
						ReportProgress(null, "WelneMex", "Data Sent to the Printer '" + Settings.Default.LastRedirectedPrinter + "'", 100, MessageDest.Both, MessageType.Success);
					}
					else
					{
						ReportProgress(null, "WelneMex", "Failed to send data to printer: " + msg, 100, MessageDest.Both, MessageType.Error);
					}
				}

				if ((CurrentAppData.PrinterRedirectionOption == Options.Always)
					|| ((CurrentAppData.PrinterRedirectionOption == Options.OnlyWithoutFoundEmail)
						&& _pagesStackByEmail.ContainsKey(NO_EMAIL_KEY)))
				{
					// With only-without-found-email, an entered address means the no-address pages
					// were already emailed, so nothing is printed.
					if ((CurrentAppData.PrinterRedirectionOption == Options.OnlyWithoutFoundEmail)
						&& (!string.IsNullOrEmpty(CurrentJob.PromptedEmailAddress)))
					{
						PrintToLogger(null, "Skipping Printer Redirection as option is 'Only Without Found Email' and Email address prompted.", MessageType.Warn);
					}
					else
					{
						var printers = Net48Helper.GetPrintersForRedirection();
						if (printers.Count > 0)
						{
							_printerRedirectionDlg = new ComboBoxInput();
							_printerRedirectionDlg.Text = "Select A Printer To Print Pages With No Emails";
							_printerRedirectionDlg.LblText = "Choose Printer:";
							_printerRedirectionDlg.Items.AddRange(printers.ToArray());
							_printerRedirectionDlg.SelectedIndex = Settings.Default.LastSelectedPrinter < _printerRedirectionDlg.Items.Count ? Settings.Default.LastSelectedPrinter : 0;
							_printerRedirectionDlg.FormDead += OnEmailWorkerCompleted2;
							_printerRedirectionDlg.SetOwnerForm(_ui.GetWindow());
							_printerRedirectionDlg.ShowDialog(_ui.GetWindow());
							return;
						}
						else
						{
							ReportProgress(null, "WelneMex", "There is no printer on your machine installed to send the PDF data to!", 100, MessageDest.Both, MessageType.Warn);
						}
					}
				}
			}
			_ui.CleanForNextPrint();
		}

		/// <summary>
		/// Runs when the printer prompt closes. Under Always the whole document is printed,
		/// otherwise only the combined no-address PDF, and the chosen index is saved for the next
		/// prompt.
		/// </summary>
		void OnEmailWorkerCompleted2()
		{
			if (IsJobCancelClicked || IsCancellationPending())
			{
				return;
			}

			if (_printerRedirectionDlg != null)
			{
				var combinedPdfPath = (CurrentAppData.PrinterRedirectionOption == Options.Always)
					? CurrentJob.PdfFolderName + "all-in-one.pdf"
					: CurrentJob.NoEmailCombinedPdfPage;

				if (_printerRedirectionDlg.IsTimedout || _printerRedirectionDlg.IsSkipped)
				{
					PrintToLogger(null, "Printer Redirection Prompt Timedout/Skipped", MessageType.Warn);
				}
				else
				{
					Settings.Default.LastSelectedPrinter = _printerRedirectionDlg.SelectedIndex;

					ReportProgress(null, "WelneMex", "Sending PDF to printer '" + _printerRedirectionDlg.SelectedItem.ToString() + "' ...", 100);
					var msg = DoPrinterRedirection(_printerRedirectionDlg.SelectedItem.ToString(), combinedPdfPath);
					if (string.IsNullOrEmpty(msg))
					{
						ReportProgress(null, "WelneMex", "Data Sent to the Printer '" + _printerRedirectionDlg.SelectedItem.ToString() + "'", 100, MessageDest.Both, MessageType.Success);
					}
					else
					{
						ReportProgress(null, "WelneMex", "Failed to send data to printer: " + msg, 100, MessageDest.Both, MessageType.Error);
					}

				}
				_printerRedirectionDlg.FormDead -= OnEmailWorkerCompleted2;
				_printerRedirectionDlg = null;

				_ui.CleanForNextPrint();
			}
		}

		MessageDlg _dlgRedirection;
		BackgroundWorker _workerRedirection;

		/// <summary>
		/// Prints a file on a worker thread while a modal message dialog blocks this call. The
		/// worker's result ends up in the dialog's Message, which is returned, and an empty string
		/// means success to both callers.
		/// </summary>
		string DoPrinterRedirection(string printer, string filename)
		{
			_workerRedirection = new BackgroundWorker();
			_workerRedirection.WorkerReportsProgress = true;
			_workerRedirection.WorkerSupportsCancellation = true;
			_workerRedirection.DoWork += OnPrinterRedirectionWork;
			_workerRedirection.RunWorkerCompleted += OnPrinterRedirectionCompleted;

			var list = new List<string>();
			list.Add(printer);
			list.Add(filename);
			_dlgRedirection = new MessageDlg();
			_dlgRedirection.Tag = list;
			_dlgRedirection.ControlBox = false;
			_dlgRedirection.btnOk.Visible = false;
			_dlgRedirection.Text = "Printer Redirection";
			_dlgRedirection.Message = "Printing to " + printer;
			_dlgRedirection.MsgIcon = _dlgRedirection.GetImageFromType(MessageType.Info);
			_dlgRedirection.Shown += OnPrinterRedirectionFormShown;
			_dlgRedirection.ShowDialog(_ui.GetWindow());
			var result = _dlgRedirection.Message;
			_workerRedirection = null;
			return result;
		}

		/// <summary>
		/// The print worker starts only once the dialog is shown, so its completion can always find
		/// the dialog to close.
		/// </summary>
		private void OnPrinterRedirectionFormShown(object sender, EventArgs e)
		{
			_workerRedirection.RunWorkerAsync(_dlgRedirection.Tag);
		}

		/// <summary>
		/// The fallback message is set first, so an exception from PrintToPrinter, swallowed here,
		/// still returns a non-empty error instead of success.
		/// </summary>
		void OnPrinterRedirectionWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				e.Result = "Error in PrintFileToPrinter";
				var args = (List<string>)e.Argument;
				e.Result = Ghostscript.PrintToPrinter(args[0], args[1]);
			}
			catch { }
		}

		/// <summary>
		/// Closing the dialog ends ShowDialog in DoPrinterRedirection, which then reads the result
		/// copied into Message.
		/// </summary>
		void OnPrinterRedirectionCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				if (_dlgRedirection != null)
				{
					_dlgRedirection.Message = e.Result.ToString();
					_dlgRedirection.Close();
				}
			}
			catch { }
		}

		#endregion Printer Redirection


		#region Cleanup
		/// <summary>
		/// Deletes a job's PDF folder with all its page and combined files. Errors are logged, not
		/// thrown, so the callers in the queue worker and CleanCurrentJob keep running.
		/// </summary>
		void CleanPDFFolder(string folder)
		{
			try
			{
				if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			catch (Exception ex)
			{
				PrintToLogger(null, "Got error in CleanPDFFolder to remove folder " + folder + " - " + ex.Message,MessageType.Error);
			}
		}


		#endregion Cleanup

		/// <summary>
		/// Closes the first open prompt, in the order address, template, printer, and returns true
		/// if one was open; CancelCurrentJob relies on that result to tell a waiting prompt from a
		/// running worker.
		/// </summary>
		public bool CloseAnyPopup()
		{
			if (_emailInputDlg != null)
			{
				_emailInputDlg.Close();
				_emailInputDlg = null;
				return true;
			}
			else if (_emailTemplateDlg != null)
			{
				_emailTemplateDlg.Close();
				_emailTemplateDlg.FormDead -= OnPDFWorkerCompleted3;
				_emailTemplateDlg = null;
				return true;
			}
			else if (_printerRedirectionDlg != null)
			{
				_printerRedirectionDlg.Close();
				_printerRedirectionDlg = null;
				return true;
			}
			return false;
		}

		private TextInput _emailInputDlg;
		/// <summary>
		/// Shared across jobs: the most recently chosen template. The queue worker also falls back
		/// to it for jobs that carry none.
		/// </summary>
		private EMailMessageTemplate CurrentMessageTemplate;
		private ComboBoxInput _emailTemplateDlg;
		private ComboBoxInput _printerRedirectionDlg;
	}
}
