/*
 * Connects the add-in's Outlook commands to the processing engines. Startup stores the Outlook
 * application in shared statics of PrepareFiles and Processing and loads the per-user settings. It
 * can also start two batch threads, resume unfinished interactive jobs and apply left-over
 * post-archive actions. Each command reads the active explorer's folder and selection and hands
 * them, with the settings, to PrepareDropFileForBatchProcessing, PrepareFiles or AlfrescoExport.
 * Interactive jobs end in Process, which runs them on a background thread tracked in a shared
 * list. Shutdown only sets stop flags and deletes temporary files, and Busy reports whether work
 * is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using PDFMergeCli;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;

namespace PrepareFilesForProcessing
{
    /// <summary>
    /// The add-in class that Outlook calls: Startup creates the engines with the user's settings and
    /// sets them going, one method per command runs it on the explorer's current folder and
    /// selection, and Shutdown stops the background work.
    /// </summary>
    public class ThisAddIn
    {
        /// <summary>
        /// Processing instances still running. Worker threads share this list, so every access
        /// locks on it. Shutdown flags each entry, and each worker removes its own entry when it is
        /// done.
        /// </summary>
        static readonly List<Processing> running = new List<Processing>();
        /// <summary>
        /// Set by Startup. The static Process uses it to create result mails, so Process must not
        /// run before Startup.
        /// </summary>
        static Microsoft.Office.Interop.Outlook.Application outlook;
        /// <summary>
        /// Null unless background processing was on at Startup; Busy and Shutdown read null as "no
        /// batch engine".
        /// </summary>
        Batch.BatchJobsProcessing batch;
        /// <summary>
        /// Path of the per-user configSettings.XML. LoadSettings sets it even when the file does
        /// not exist, and it is passed to the batch engine and to the commands.
        /// </summary>
        string configFile = "";
        ProcessingSettings settings;

        public static bool IsLicense()
        {
            return SysInfo.CheckInfo("2OA");
        }

        public void Startup(Microsoft.Office.Interop.Outlook.Application application)
        {
            // The same application object goes into PrepareFiles and Processing statics, which the
            // commands and jobs use later.
            outlook = application;
            PrepareFiles.OutlookApp = application;
            Processing.outlookApp = application;
            Utils.AppTitle = "Email Archiver";
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            PrepareFiles.TocTemplateFolder = Path.Combine(commonData, "PDFMerge", "Toc") + "\\";

            // Must come before the check below, because settings stays null until LoadSettings
            // creates it.
            LoadSettings();
            if (settings.BackgroundProcessing)
            {
                batch = new Batch.BatchJobsProcessing(configFile);
                // Shutdown only sets batch.stopping. Because these are background threads, they do
                // not keep the process alive after that.
                new Thread(batch.FoldersProcessing) { IsBackground = true }.Start();
                new Thread(batch.ProcessJobs) { IsBackground = true }.Start();
            }

            // The saved job ID lists are read into Processing's statics before any job is resumed
            // below.
            Processing.JobIds = Processing.GetJobIDSFromFile(Processing.JobsFilePath);
            Processing.JobIdsToDeleteAfterCommandline = Processing.GetJobIDSFromFile(Processing.JobsToDeleteFilePath);
            // Process returns at once on a null or empty list, so no thread starts when no job is
            // left.
            Process(PrepareFiles.GetUnprocessedJobIds(settings, IsLicense()));
            // Runs last, once the settings exist. It reads the active explorer's folder through
            // CurrentFolder.
            ApplyRefreshSettings(Path.Combine(commonData, "EmailArchiver", "Refresh"));
        }

        public void Shutdown()
        {
            // batch is null when background processing was off at Startup.
            if (batch != null)
            {
                batch.stopping = true;
            }
            // Locked because worker threads remove entries from the same list.
            lock (running)
            {
                running.ForEach(p => p.stopping = true);
            }
            PrepareFiles.DeleteTemporaryFiles();
        }

        /// <summary>
        /// Reads the user's configSettings.XML under the settings root, with the PDF merge options
        /// of the selected conversion profile, and connects to the conversion server the way the
        /// batch engine does.
        /// </summary>
        void LoadSettings()
        {
            string root = PrepareFiles.GetRootSettingsFolder();
            // One configuration file per Windows user, under Config and a folder named after the
            // cleaned user name.
            configFile = Path.Combine(root, "Config", Utils.ReplaceInvalidChars(Environment.UserName, false, "_"), "configSettings.XML");
            // When the file is missing, settings keeps whatever the constructor gave it and no
            // server client is set.
            settings = new ProcessingSettings(new PMSControl());
            if (File.Exists(configFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(configFile);
                settings.GetSettingsFromXml(doc.DocumentElement);
                // A JobsFolder built from the same file makes the server connection, and its
                // client is shared with the interactive settings.
                Batch.JobsFolder folder = new Batch.JobsFolder(configFile);
                folder.ConnectToFCServer();
                settings.Client = folder.Client;
            }
            // The profile loads even without a config file, using the SelectedGfiProfile the
            // constructor left.
            settings.PmsControl.Load(Path.Combine(root, "Profiles", settings.SelectedGfiProfile + ".gfi"));
        }

        /// <summary>
        /// Applies the post-archive actions that the batch engine left for mails it could not reach,
        /// one .CONFIG per mail named after its entry ID.
        /// </summary>
        void ApplyRefreshSettings(string refreshFolder)
        {
            if (!Directory.Exists(refreshFolder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(refreshFolder, "*.CONFIG"))
            {
                try
                {
                    // The file name without its extension is taken as the mail's entry ID. The
                    // "as" cast gives null for an item that is not a mail.
                    string mailId = Path.GetFileNameWithoutExtension(file);
                    MailItem mail = outlook.Session.GetItemFromID(mailId) as MailItem;
                    // The .CONFIG is read as a batch job to get the processing settings and
                    // transaction ID for the post-archive actions.
                    Batch.Job job = new Batch.Job(file, null);
                    PrepareFiles.ApplySettingsAfterArchive(job.ProcessingSettings, mail, CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems), CurrentFolder, job.TransactionId);
                    // Reached only when nothing above threw. Otherwise the empty catch skips this
                    // file and moves on to the next one.
                    Batch.BatchJobsProcessing.DeleteEmailSettingsFromFolder(mailId, file);
                }
                catch { }
            }
        }

        /// <summary>
        /// Hands jobs that came back for interactive processing to Processing on a background
        /// thread; its status events go to StatusChanged, the jobs' errors are shown once they are
        /// done, and with emailResult the finished PDFs are attached to a new mail.
        /// </summary>
        public static Thread Process(List<Job> jobs, bool emailResult = false)
        {
            // Callers pass null for "no job" (Merge does). Both null and empty return null without
            // starting a thread.
            if (jobs == null || jobs.Count == 0)
            {
                return null;
            }
            Processing processing = new Processing(jobs);
            // Filled from the worker's events and shown once after all jobs end, as one "label:
            // message" line per failed job.
            List<string> errors = new List<string>();
            processing.UpdateStatusEvent += (sender, e) =>
            {
                if (e.Status == "Error")
                {
                    errors.Add(e.Label + ": " + e.MessageError);
                }
                // Every event, errors included, is forwarded to StatusChanged subscribers.
                StatusChanged?.Invoke(sender, e);
            };
            lock (running)
            {
                // Added before the thread starts, so Busy is already true when Process returns.
                running.Add(processing);
            }
            Thread thread = new Thread(() =>
            {
                processing.ProcessJobs();
                // Each entry of pdfResults becomes an attachment of a new mail, which is displayed
                // but not sent.
                if (emailResult && processing.pdfResults.Count > 0)
                {
                    MailItem mail = (MailItem)outlook.CreateItem(OlItemType.olMailItem);
                    processing.pdfResults.ForEach(pdf => mail.Attachments.Add(pdf));
                    mail.Display();
                }
                if (errors.Count > 0)
                {
                    Utils.DisplayError(string.Join("\r\n", errors));
                }
                // Removed only after the error display returns, so Busy stays true until then.
                lock (running)
                {
                    running.Remove(processing);
                }
            }) { IsBackground = true };
            // Marked background, so unfinished jobs do not keep the process alive.
            thread.Start();
            // Returned so a caller may wait on it; Startup and Merge ignore it.
            return thread;
        }

        /// <summary>
        /// True while interactive jobs run or the background processing folder still holds jobs.
        /// </summary>
        public bool Busy
        {
            get
            {
                lock (running)
                {
                    // && binds tighter than ||, so the result is true if any interactive job runs,
                    // or if a batch engine exists and a .CONFIG remains anywhere under the
                    // background folder. With no running jobs and batch null it is false without
                    // touching the disk.
                    return running.Count > 0 || batch != null && Directory.Exists(settings.BackgroundProcessingFolder)
                        && Directory.GetFiles(settings.BackgroundProcessingFolder, "*.CONFIG", SearchOption.AllDirectories).Length > 0;
                }
            }
        }

        Folder CurrentFolder
        {
            // Each read also refreshes Processing's static current and deleted-items folders.
            // Arguments are evaluated left to right, so a command that passes CurrentFolder before
            // Processing.outlookDeleteFolder gets the deleted items of the same store.
            get
            {
                Processing.outlookCurrentFolder = outlook.ActiveExplorer().CurrentFolder as Folder;
                Processing.outlookDeleteFolder = Processing.outlookCurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                return Processing.outlookCurrentFolder;
            }
        }

        public void ArchiveSelection()
        {
            PrepareDropFileForBatchProcessing.ArchiveEmailSelection(false, CurrentFolder, Processing.outlookDeleteFolder, outlook, settings, false, "ARCHIVE", configFile);
        }

        public void ArchiveFolder()
        {
            PrepareDropFileForBatchProcessing.ArchiveEmailSelection(true, CurrentFolder, Processing.outlookDeleteFolder, outlook, settings, false, "ARCHIVE", configFile);
        }

        public void ConvertSelectionToPDF()
        {
            PrepareDropFileForBatchProcessing.ArchiveEmailSelection(false, CurrentFolder, Processing.outlookDeleteFolder, outlook, settings, true, "PDF", configFile);
        }

        public void ConvertAttachmentsToPDF()
        {
            PrepareDropFileForBatchProcessing.ConvertToPDFAttachmentSelection(CurrentFolder, outlook, settings, configFile);
        }

        public void ArchiveAttachments()
        {
            PrepareDropFileForBatchProcessing.ArchiveAttachmentSelection(CurrentFolder, Processing.outlookDeleteFolder, outlook, settings);
        }

        public void ExportToAlfresco()
        {
            AlfProcessingSettings alfSettings = new AlfProcessingSettings();
            // Unlike configSettings.XML, this file sits under CommonApplicationData, EmailArchiver
            // and the cleaned user name, and no replacement string is passed for the cleaning.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver", Utils.ReplaceInvalidChars(Environment.UserName, false), "alfrescoConfigSettings.XML");
            if (File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                alfSettings.GetSettingsFromXml(doc.DocumentElement);
            }
            bool license = IsLicense();
            // A missing licence only shows a message; the export still runs, with license false
            // passed on.
            if (!license)
            {
                Utils.DisplayMessage(Properties.Resources.noLicense);
            }
            List<MailItem> mails = new List<MailItem>();
            // Only MailItem entries are kept; other selected item types are skipped without
            // notice.
            foreach (object item in outlook.ActiveExplorer().Selection)
            {
                if (item is MailItem)
                {
                    mails.Add((MailItem)item);
                }
            }
            // The constructor is called only for its effect, and the object is not kept.
            new AlfrescoExport(alfSettings, mails, null, CurrentFolder, false, license);
        }

        /// <summary>
        /// The status events of interactive processing (a status window's feed): loaded, uploaded,
        /// converting, converted, downloaded, archived or processed, "Error", and the end.
        /// </summary>
        public static event EventHandler<JobEventArgs> StatusChanged;

        public void ConvertSelectionToPDFAndEmail()
        {
            PrepareDropFileForBatchProcessing.ArchiveEmailSelection(false, CurrentFolder, Processing.outlookDeleteFolder, outlook, settings, true, "PDF", configFile, true);
        }

        public void MergeToPDF()
        {
            Merge(false, false);
        }

        public void MergeToPDFAndEmail()
        {
            Merge(false, true);
        }

        public void MergeAttachmentsToPDF()
        {
            Merge(true, false);
        }

        public void MergeAttachmentsToPDFAndEmail()
        {
            Merge(true, true);
        }

        /// <summary>
        /// Merges the selected mails, or the selected attachments, into one PDF through a PMTX
        /// package; the Save As dialog asks for its name as the other commands do.
        /// </summary>
        void Merge(bool attachments, bool emailResult)
        {
            Folder folder = CurrentFolder;
            // Both selections are read up front, and only the one chosen by attachments is used.
            // If that one is empty, the method returns without a message.
            List<MailItem> mails = outlook.ActiveExplorer().Selection.OfType<MailItem>().ToList();
            List<Attachment> selected = outlook.ActiveExplorer().AttachmentSelection.OfType<Attachment>().ToList();
            if (attachments ? selected.Count == 0 : mails.Count == 0)
            {
                return;
            }
            bool license = IsLicense();
            // As in ExportToAlfresco, a missing licence only warns, and the flag goes on to
            // PrepareFiles.
            if (!license)
            {
                Utils.DisplayMessage(Properties.Resources.noLicense);
            }
            string pdf;
            bool overwrite;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // The suggested name is the first attachment's name without its extension, or the
                // first mail's subject, cleaned and given .PDF.
                dialog.FileName = Utils.ReplaceInvalidChars(attachments ? Path.GetFileNameWithoutExtension(selected[0].FileName) : mails[0].Subject, false, "_") + ".PDF";
                // A remembered initial folder is offered only when the root archive folder exists.
                if (Directory.Exists(settings.RootArchiveFolder))
                {
                    dialog.InitialDirectory = Utils.SelectInitialFolder(configFile);
                }
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // The extension test ignores case: "Report.pdf" stays as typed, while "Report"
                // becomes "Report.PDF".
                pdf = dialog.FileName.ToLower().EndsWith(".pdf") ? dialog.FileName : dialog.FileName + ".PDF";
                // OverwritePrompt is the dialog's own setting, true by default, not an answer from
                // the user; it is passed on as the overwrite flag.
                overwrite = dialog.OverwritePrompt;
                // The chosen folder is stored through configFile for the next Save As dialog.
                Utils.SaveInitialFolder(Path.GetDirectoryName(pdf), configFile);
            }
            // A null job means nothing was prepared, and Process then returns without starting a
            // thread.
            Job job = attachments ? PrepareFiles.SaveAttachmentsForMergePDF(pdf, overwrite, selected, folder, settings, emailResult, license)
                : PrepareFiles.SaveEmailsForMergePDF(pdf, overwrite, mails, folder, settings, emailResult, license);
            // emailResult is passed on so that Process attaches the merged PDF to a new mail when
            // it is done.
            Process(job == null ? null : new List<Job> { job }, emailResult);
        }
    }
}
