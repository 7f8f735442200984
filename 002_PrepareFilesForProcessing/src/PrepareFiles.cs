/*
 * Static helpers that turn Outlook mail into conversion jobs and clean up after them, sharing
 * process-wide state through static fields and the properties that wrap them. A per-user
 * transaction counter is kept in the registry, and a usage counter in an XML config file whose
 * value MetadataFromVariables later reports. After a mail is archived, ApplySettingsAfterArchive
 * tags, moves or deletes it and writes log lines keyed by the transaction id. Job bookkeeping
 * reads id-to-file lists through Processing, asks the client for each job's status, and removes
 * stale files, configs and output folders. Most steps have their own try/catch that discards
 * errors, so one failing step does not stop the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;
using Microsoft.Win32;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Folder = Microsoft.Office.Interop.Outlook.Folder;


namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Property tag URL passed to PropertyAccessor.GetProperty to read each recipient's address
        /// string when the To header cannot be parsed.
        /// </summary>
        public const string PR_SMTP_ADDRESS =
            "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        private const int MAX_PATH = 260;  //255 is directory length, 5 is for eventual "(1)" and 4 for extension
        //
        public static _Application OutlookApp
        {
            // The static properties below read and write shared static fields, so a value set
            // anywhere in the process is what every later caller sees.
            get { return outlookApp; }
            set { outlookApp = value; }
        }
        public static string DestinationFolder
        {
            get { return destinationFolder; }
            set { destinationFolder = value; }
        }

        public static string DestinationFilename
        {
            get { return destinationFilename; }
            set { destinationFilename = value; }
        }

        public static bool OverrideFilename
        {
            get { return overrideFilename; }
            set { overrideFilename = value; }
        }

        /// <summary>
        /// The three counters below are plain settable integers; nothing in this class increments
        /// them.
        /// </summary>
        public static int MsgCopiedLocal
        {
            get { return msgCopiedLocal; }
            set { msgCopiedLocal = value; }
        }

        public static int AttCopiedLocal
        {
            get { return attCopiedLocal; }
            set { attCopiedLocal = value; }
        }

        public static int MergedFiles
        {
            get { return mergedFiles; }
            set { mergedFiles = value; }
        }

        //
        public static int GetCurrentTransactionId()
        {
            // Stays 0 when the registry key or value is missing, or when the stored text is not an
            // integer. In those cases OpenSubKey returns null or int.Parse throws, and the empty
            // catch keeps the default.
            int transactionID = 0;
            try
            {
                // OpenSubKey opens the key read-only and returns null when the key does not exist.
                // The null dereference on the next line then lands in the catch.
                using (var regKey = Registry.CurrentUser.OpenSubKey(registryKey))
                {
                    transactionID =
                        int.Parse(regKey.GetValue("TransactionCount", "0").ToString());
                    regKey.Close();
                }
            }
            catch
            {

            }
            // Incremented before the write. A stored "41" gives 42, and "42" is written back; a
            // missing value gives 1.
            transactionID++;
            try
            {
                // CreateSubKey opens the key for writing and creates it when it is missing. If
                // this write fails, the incremented id is still returned, and the next call reads
                // the old value and hands out the same id again.
                using (var regKey = Registry.CurrentUser.CreateSubKey(registryKey))
                {
                    regKey.SetValue("TransactionCount", transactionID.ToString());
                    regKey.Close();
                }
            }
            catch
            {
            }

            return transactionID;
        }

        /// <summary>
        /// Runs after one mail has been archived. Unless deletion is configured, it optionally adds
        /// a category and optionally moves the mail to a configured folder, each in its own try so
        /// a failed tag does not block the move. When deletion is configured, it moves the mail to
        /// deletedFolder instead. A null settings does nothing.
        /// </summary>
        public static void ApplySettingsAfterArchive(ProcessingSettings settings,
                                                     MailItem mailItem,
                                                     MAPIFolder deletedFolder,
                                                     Folder currentMailFolder,
                                                     int transactionID)
        {
            if (settings == null)
                return;
            //apply specific settings
            if (!settings.DeleteArchivedEmails)
            {
                try
                {
                    //mark this email with the selected category
                    if (settings.MarkArchivedItems && settings.SelectedCategory.Length > 0)
                    {

                        // The existing Categories string is tested with a substring Contains, so a
                        // selected name contained in an existing one counts as already present.
                        // With "Red" present and "Archived" selected, the result is "Archived,
                        // Red".
                        if (mailItem.Categories == null)
                            mailItem.Categories = settings.SelectedCategory;
                        else if (!mailItem.Categories.Contains(settings.SelectedCategory))
                            mailItem.Categories = string.Format("{0}, {1}",
                                                                settings.SelectedCategory,
                                                                mailItem.Categories);
                        // The archive log line is written only after Save succeeds. A Save
                        // exception skips the log through the outer empty catch.
                        mailItem.Save();
                        //write in log
                        Utils.WriteLog(transactionID, true,
                                       "\"" + mailItem.Subject + "\";" +
                                       PrepareFilesForProcessing.Properties.Resources.msgArchived,
                                       settings.DestinationLogFolder, settings.DestinationLogFilename,
                                       settings.CreateLog);
                    }
                }
                catch
                {
                }
                try
                {
                    //...move mail to "Archived email" folder if default is not what user wants
                    if (settings.MoveToEmailFolder && settings.ArchiveEmailFolder.Length > 0)
                    {
                        // Splits the configured path on backslashes and drops empty pieces, so
                        // "\\Inbox\\Done\\2020" gives ["Inbox","Done","2020"]. The walk starts at
                        // index 1 from the folder GetDefaultFolder returns, so index 0 is never
                        // matched by name.
                        string[] folderList = settings.ArchiveEmailFolder.Split(
                            new[] {"\\"}, StringSplitOptions.RemoveEmptyEntries);

                        MAPIFolder destinationFolder = null;

                        Folder rootFolder = settings.GetDefaultFolder(currentMailFolder);
                        if (folderList.Length > 0)
                        {
                            // Each segment is searched only among the direct children of the
                            // current folder. When no child matches, the folder stays where it was
                            // and the next segment is searched there. For ["Inbox","Done","X"]
                            // with no "Done" child but an "X" child, the mail lands in root\X.
                            for (int i = 1; i < folderList.Length; i++)
                            {
                                Folders childFolder = rootFolder.Folders;

                                if (childFolder.Count > 0)
                                {
                                    foreach (Folder folder1 in childFolder)
                                    {
                                        if (folder1.Name == folderList[i])
                                        {
                                            rootFolder = folder1;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Ends at the deepest folder matched. It is null only if GetDefaultFolder
                        // returned null.
                        destinationFolder = rootFolder;

                        if (destinationFolder != null)
                        {
                            // The move is logged only when it happened; a failed move is logged
                            // as an error.
                            try
                            {
                                // The move and its log line share one try. Success logs the
                                // destination FolderPath, and failure logs the exception message
                                // with a false flag.
                                mailItem.Move(destinationFolder);
                                Utils.WriteLog(transactionID, true,
                                              "\"" + mailItem.Subject + "\";" +
                                              PrepareFilesForProcessing.Properties.Resources.msgMoved + " " +
                                              destinationFolder.FolderPath,
                                              settings.DestinationLogFolder, settings.DestinationLogFilename,
                                              settings.CreateLog);
                            }
                            catch (Exception ex)
                            {
                                Utils.WriteLog(transactionID, false, "\"" + mailItem.Subject + "\";" + ex.Message,
                                              settings.DestinationLogFolder, settings.DestinationLogFilename,
                                              settings.CreateLog);
                            }
                        }

                    }
                }
                catch
                {
                }
            }
            try
            {
                // This branch and the one above exclude each other, because the earlier block runs
                // only when DeleteArchivedEmails is false.
                if (settings.DeleteArchivedEmails)
                {
                    if (settings.DeleteWithConfirmation)
                    {
                        // The question is asked only while the shared counter
                        // deletedWithConfirmation is 0. After a Yes the counter grows, so later
                        // mails reuse the stored answer without asking. After a No the counter
                        // stays 0, and the next mail asks again.
                        if (deletedWithConfirmation == 0)
                            deleteWithConfirmation =
                                Utils.AskYesNo(PrepareFilesForProcessing.Properties.Resources.deleteArchivedMail,
                                               MessageBoxDefaultButton.Button1);

                        if (deleteWithConfirmation == true)
                        {
                            // Raising the counter before the move means a failed move still
                            // suppresses further prompts.
                            deletedWithConfirmation = deletedWithConfirmation + 1;
                            try
                            {
                                // The item is saved before Move so that category changes and other
                                // edits are not lost. The deletion is logged only when it happened.
                                mailItem.Save();
                                // The mail is moved into the folder passed as deletedFolder rather
                                // than removed outright.
                                mailItem.Move(deletedFolder);
                                Utils.WriteLog(transactionID, true,
                                                  "\"" + mailItem.Subject + "\";" +
                                                  PrepareFilesForProcessing.Properties.Resources.msgDeleted,
                                                  settings.DestinationLogFolder, settings.DestinationLogFilename,
                                                  settings.CreateLog);
                            }
                            catch (Exception ex)
                            {
                                Utils.WriteLog(transactionID, false, "\"" + mailItem.Subject + "\";" + ex.Message,
                                                  settings.DestinationLogFolder, settings.DestinationLogFilename,
                                                  settings.CreateLog);
                            }
                        }
                        
                    }
                    else
                    {
                        // Unconfirmed deletion shows errors to the user, while the confirmed path
                        // logs them.
                        try
                        {
                            mailItem.Save();
                            mailItem.Move(deletedFolder);

                        }
                        catch (Exception ex)
                        {
                            Utils.DisplayError("", ex);
                        }

                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Two folders match when their Name is equal and their Parent objects compare equal with
        /// ==. EntryID is not compared.
        /// </summary>
        public static bool IsRootFolder(Folder currentFolder, Folder rootFolder)
        {
            return (rootFolder.Name == currentFolder.Name &&
                    rootFolder.Parent == currentFolder.Parent);
        }
        

        /// <summary>
        /// Raises settings.Counter in memory before touching the file. The in-memory value
        /// therefore grows even when the file is missing or the write fails.
        /// </summary>
        public static void SaveCount(ProcessingSettings settings)
        {
            if (settings == null)
                return;
            settings.Counter = settings.Counter + 1;
            try
            {
                // Also stores the root path in the shared settingsFolderPath field. The file path
                // is root\Config\<user name with invalid characters replaced by
                // "_">\configSettings.XML.
                settingsFolderPath = GetRootSettingsFolder();
                string xmlConfigFile = Path.Combine(settingsFolderPath,
                                                    "Config",
                                                    Utils.ReplaceInvalidChars(Environment.UserName, false, "_"),
                                                    "configSettings.XML");

                // Nothing is created when the file is absent; only an existing file is rewritten.
                if (File.Exists(xmlConfigFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlConfigFile);

                    XmlElement configSettings = doc.DocumentElement;

                    // Only a Counter attribute on the document element is updated. Without one,
                    // the document is saved back unchanged.
                    foreach (XmlAttribute configSetting in configSettings.Attributes)
                    {

                        if (configSetting.Name == "Counter")
                        {
                            configSetting.Value = settings.Counter.ToString();
                            break;
                        }
                    }
                    if (!Directory.Exists(Path.GetDirectoryName(xmlConfigFile)))
                        Directory.CreateDirectory(Path.GetDirectoryName(xmlConfigFile));
                    doc.Save(xmlConfigFile);
                }
            }
            catch
            {
            }
        }

        public static void DeleteTemporaryFiles()
        {
            try
            {
                // Reads the id-to-file map of jobs queued for deletion from
                // Processing.JobsToDeleteFilePath.
                Dictionary<string, string> JobIdsAndFiles = Processing.GetJobIDSFromFile(Processing.JobsToDeleteFilePath);
                if (JobIdsAndFiles.Count > 0)
                {
                    foreach (var idAndFile in JobIdsAndFiles)
                    {

                        if (File.Exists(idAndFile.Value))
                        {
                            try
                            {
                                // A file that cannot be deleted, for example because it is locked,
                                // is skipped silently.
                                File.Delete(idAndFile.Value);
                            }
                            catch
                            { }
                        }
                        // The id is removed from the list whether or not its file was deleted, so
                        // a file that failed to delete is not retried on a later call.
                        Processing.DeleteJobIDFromList(Processing.JobIdsToDeleteAfterCommandline, Processing.JobsToDeleteFilePath, idAndFile.Key);

                    }
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Builds the jobs still worth resuming from the saved job list. For each id it asks
        /// settings.Client for a status code, loads the job from the .CONFIG file beside the job
        /// file, and maps the code to a Job.JobStatus. Invalid jobs, and jobs with Pending,
        /// NotExitError or Error codes, are collected and cleaned up in a second pass. Exceptions
        /// are swallowed, so the result may be empty.
        /// </summary>
        public static List<Job> GetUnprocessedJobIds(ProcessingSettings settings, bool isLicense)
        {
            List<Job> ret = new List<Job>();
            try
            {
                Dictionary<string, string> JobIdsAndFiles = Processing.GetJobIDSFromFile(Processing.JobsFilePath);
                if (JobIdsAndFiles.Count > 0)
                {
                    Dictionary<string, string> jobsToRemove = new Dictionary<string, string>();
                    foreach (var jobId in JobIdsAndFiles.Keys)
                    {
                        try
                        {
                            // With no client, every id is skipped. The continue also bypasses the
                            // isLicense break below, so the loop runs through all ids and adds
                            // nothing.
                            if (settings.Client == null)
                                continue;
                            int statusCode = settings.Client.GetStatus(jobId);
                            string configFilePath = "";
                            if (JobIdsAndFiles[jobId].Length > 0)
                            {
                                // The config sits beside the job file with its extension swapped,
                                // so "C:\\tmp\\job1.pdf" gives "C:\\tmp\\job1.CONFIG". An empty
                                // file path leaves configFilePath as "".
                                configFilePath = Path.ChangeExtension(JobIdsAndFiles[jobId], ".CONFIG");
                            }
                            Job job = new Job(configFilePath);

                            job.JobId = jobId;
                            // Each call assigns a fresh InternalGuid, so the same job id gets a
                            // different guid every time this runs.
                            job.InternalGuid = Guid.NewGuid().ToString();
                            // Only valid jobs with a Loaded, Queued1, Queued2, Converted or
                            // Downloaded code are returned. A valid job with any other code that
                            // is not in the removal set below is neither returned nor removed, so
                            // it stays listed for a later call.
                            if (job.IsValid)
                            {
                                //set client info to job processing settings
                                job.ProcessingSettings.Client = settings.Client;

                                //add jobs with additional info(needed for download) to list of current parent's jobs
                                if (statusCode == (int)Processing.JobStatuses.Loaded)
                                {
                                    job.Status = Job.JobStatus.loaded;
                                    ret.Add(job);
                                }
                                else if (statusCode == (int)Processing.JobStatuses.Queued1
                                        || statusCode == (int)Processing.JobStatuses.Queued2)
                                {
                                    job.Status = Job.JobStatus.uploaded;
                                    ret.Add(job);
                                }
                                else if (statusCode == (int)Processing.JobStatuses.Converted)
                                {
                                    job.Status = Job.JobStatus.converted;
                                    ret.Add(job);
                                }
                                else if (statusCode == (int)Processing.JobStatuses.Downloaded)
                                {
                                    job.Status = Job.JobStatus.downloaded;
                                    ret.Add(job);
                                }
                            }
                            //jobs no longer available, or whose config is gone, are removed from the list together with their file and config
                            if (!job.IsValid || statusCode == (int)Processing.JobStatuses.Pending ||
                                statusCode == (int)Processing.JobStatuses.NotExitError ||
                                      statusCode == (int)Processing.JobStatuses.Error)
                            {

                                // Keyed by job id, so a repeated id keeps only the last file path.
                                // The actual deletion waits for the second pass.
                                jobsToRemove[jobId] = job.FilePath;
                            }
                        }
                        catch
                        {
                        }
                        // Without a license only the first id is examined, both for resuming and
                        // for cleanup. The break runs even when that id's try failed.
                        if (!isLicense)
                            break;
                    }
                    if (jobsToRemove.Count > 0)
                    {
                        foreach (var jobId in jobsToRemove.Keys)
                        {
                            try
                            {

                                string filePath = jobsToRemove[jobId];
                                string configFilePath = Path.ChangeExtension(filePath, ".CONFIG");
                                string outputFolderPath = Path.Combine(tempUploadsFolder,
                                          Path.GetFileNameWithoutExtension(filePath));

                                // The id leaves the list before any file is touched, so a later
                                // failing delete cannot leave the id listed.
                                Processing.DeleteJobIDFromList(Processing.JobIds, Processing.JobsFilePath, jobId);


                                if (File.Exists(filePath))
                                {

                                    // Job file and config are deleted separately, and a missing
                                    // one is simply skipped. An exception from either abandons the
                                    // rest of this id's cleanup through the catch.
                                    File.Delete(filePath);
                                }
                                if (File.Exists(configFilePath))
                                {
                                    File.Delete(configFilePath);
                                }
                                // The output folder is named after the job file without its
                                // extension, under the temp uploads folder, and it is removed
                                // recursively; without a file path there is none.
                                if (filePath.Length > 0
                                    && Directory.Exists(outputFolderPath))
                                {
                                    Directory.Delete(outputFolderPath, true);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            { }
            return ret;
        }

        /// <summary>
        /// Writes one job's settings as an XML file: a MESSAGE_SETTINGS root with child elements in
        /// fixed order, then the serialized settings and the optional metadata and command
        /// parameters. Save overwrites any existing file at xmlConfigFile. Exceptions are
        /// discarded, so the caller gets no sign that the file was not written.
        /// </summary>
        private static void WriteConfigFileForBachProcessing(int transactionID, string xmlConfigFile
                                          , string mailID
                    , string conversionType
                    , string filePath
                    , string fileExtension
                    , string pdfResultFilePath
                    , bool overwrite

                    , string attachmentsPath
                    , string originalFilename
                    , bool isAttachment
                    , ProcessingSettings settings
                    , List<Metadata> metas
                                          , Metadata cmdParam)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                //Create the first node message settings and write in it
                XmlElement root = xmlDoc.CreateElement("MESSAGE_SETTINGS");
                // The root must be appended to the document before the children, because every
                // later element hangs under it.
                xmlDoc.AppendChild(root);


                XmlElement childmailID = xmlDoc.CreateElement("MESSAGE_ID");
                childmailID.InnerText = mailID;
                root.AppendChild(childmailID);

                XmlElement childconversionType = xmlDoc.CreateElement("CONVERSION_TYPE");
                childconversionType.InnerText = conversionType;
                root.AppendChild(childconversionType);


                XmlElement childtransactionID = xmlDoc.CreateElement("TRANSACTIONID");
                childtransactionID.InnerText = transactionID.ToString();
                root.AppendChild(childtransactionID);

                XmlElement childoriginalFilename = xmlDoc.CreateElement("ORIGINAL_FILENAME");
                childoriginalFilename.InnerText = originalFilename;
                root.AppendChild(childoriginalFilename);


                XmlElement childfilePath = xmlDoc.CreateElement("FILE_PATH");
                childfilePath.InnerText = filePath;
                root.AppendChild(childfilePath);


                XmlElement childfileExtension = xmlDoc.CreateElement("FILE_EXTENSION");
                childfileExtension.InnerText = fileExtension;
                root.AppendChild(childfileExtension);


                XmlElement childpdfResultFilePath = xmlDoc.CreateElement("PDF_PATH");
                childpdfResultFilePath.InnerText = pdfResultFilePath;
                root.AppendChild(childpdfResultFilePath);

                XmlElement childOverwrite = xmlDoc.CreateElement("OVERWRITE");
                // Written as lowercase "true" or "false".
                childOverwrite.InnerText = overwrite.ToString().ToLower();
                root.AppendChild(childOverwrite);


                XmlElement childattachmentsPath = xmlDoc.CreateElement("ATTACHMENTS_PATH");
                childattachmentsPath.InnerText = attachmentsPath;
                root.AppendChild(childattachmentsPath);


                XmlElement childIsAttachment = xmlDoc.CreateElement("IS_ATTACHMENT");
                // Unlike OVERWRITE, this uses bool.ToString casing, "True" or "False".
                childIsAttachment.InnerText = isAttachment.ToString();
                root.AppendChild(childIsAttachment);

                XmlElement childConfigSettings = xmlDoc.CreateElement("CONFIG_SETTINGS");
                // SaveSettingsToXml receives the empty CONFIG_SETTINGS element, and whatever
                // element it returns is appended to the root.
                root.AppendChild(settings.SaveSettingsToXml(xmlDoc, childConfigSettings));




                // METADATAS and CMDPARAMS are written only when their arguments are non-null, so
                // readers must expect them to be absent.
                if (metas != null)
                {
                    XmlElement childMetadatas = xmlDoc.CreateElement("METADATAS");
                    root.AppendChild(Metadata.SaveMetadataToXml(xmlDoc, childMetadatas, metas));

                }
                if (cmdParam != null)
                {
                    XmlElement childCmdParams = xmlDoc.CreateElement("CMDPARAMS");
                    root.AppendChild(Metadata.SaveCmdParamsToXml(xmlDoc, childCmdParams, cmdParam));

                }

                xmlDoc.Save(xmlConfigFile);
            }
            catch
            { }

        }

        /// <summary>
        /// Builds a Metadata object holding only the variables named in the list. Values come from
        /// mail headers, recipients, the folder and settings. Each source is read in its own try,
        /// so a failure leaves that value "" instead of failing the whole call. COUNTER reports
        /// settings.Counter minus one; SaveCount raises Counter by one, so after a SaveCount call
        /// this is the value before the increment.
        /// </summary>
        private static Metadata MetadataFromVariables(List<string> variables, MailItem parentMail, MailItem mail,
                                                      Folder folder, ProcessingSettings settings)
        {
            /*
              * "MESSAGE DATE" - date when email message is received
              * "MESSAGE TIME" - time when email message is received 
              * "DAY" - day when email message is received, format=1, 2...31 
              * "DAY2" - day when email message is received, format=01, 02...31 
              * "MONTH" - month when email message is received, format=1, 2...12 
              * "MONTH2" - month when email message is received, format=01, 02...12 
              * "YEAR"- year when email message is received, format=2013 
              * "YEAR2"- year when email message is received, format=13
              * "SUBJECT" - email message subject 
              * "FROM" - first address from field Sender 
              * "TO ALL" - all addresses from field To, separated by ';' char 
              * "TO FIRST" - first address from field To 
              * "OL USER" - outlook user for currently open outlook main window 
              * "OL NAME" - name of current folder 
              * "OL PATH" - outlook path for folder where message is
              * "THREAD ID" - Message-ID for current message 
              * "MESSAGE ID" - Key. Unique number for each message. 
              * "PARENT THREAD ID" - Message-ID for parent message 
              * "PARENT MESSAGE ID" - Key. Unique number for parent message
              * "COUNTER" - counter number 
              * "ATTACHMENT COUNT" - total attachments in message (embedded excluded) 
              * "ATTACHMENT NAMES" - all attachments names, separated by ';' char 
              * "CONVERSION PROFILE" - current conversion profile
              */
            Metadata ret = null;
            // A null mail gives null without building anything.
            if (mail == null)
                return null;

            string msgFrom = "";
            string msgToAll = "";
            string sAll = "";
            string msgToFirst = "";
            string folderName = "";
            string folderPath = "";
            string msgId = "";
            string threadId = "";
            string parentMsgId = "";
            string parentThreadId = "";
            MAPIFolder sentFolder = null;

            try
            {

                ret = new Metadata();

                //FROM
                try
                {
                    // Header values are used only when exactly one is present. Zero or several
                    // From values leave msgFrom empty.
                    string[] senders = mail.Headers("From");
                    if (senders.Length == 1)
                    {
                        msgFrom = senders[0];
                        if (msgFrom.Length > 0)
                        {
                            msgFrom = msgFrom.Substring(msgFrom.IndexOf('<') + 1,
                                                        (msgFrom.IndexOf('>') - msgFrom.IndexOf('<')) - 1);
                        }
                    }
                }
                catch
                {

                }
                try
                {
                    // The Sent Items folder is looked up in the store of the active explorer's
                    // current folder and matched to the mail's folder by EntryID. Sent mail with
                    // no parsable From then takes settings.CurrentFromAddress, or failing that the
                    // session user's Address.
                    sentFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(
                                            OlDefaultFolders.olFolderSentMail);

                    if (msgFrom.Length == 0 && folder != null &&
                        sentFolder != null && folder.EntryID == sentFolder.EntryID)
                    {
                        msgFrom = settings.CurrentFromAddress;
                        if (msgFrom.Length == 0)
                            msgFrom = outlookApp.ActiveExplorer().Session.CurrentUser.Address;
                    }
                }
                catch
                { }

                //To all
                try
                {
                    string[] tos = mail.Headers("To");
                    if (tos.Length == 1)
                    {
                        msgToAll = tos[0];
                        if (msgToAll.Length > 0)
                        {
                            // The first bracketed address becomes TO FIRST. "A <a@x>, B <b@y>"
                            // gives "a@x" here and "a@x;b@y" from the loop. An unbracketed header
                            // throws in this Substring, which leaves both values empty and
                            // triggers the Recipients fallback.
                            msgToFirst = msgToAll.Substring(msgToAll.IndexOf('<') + 1,
                                                        (msgToAll.IndexOf('>') - msgToAll.IndexOf('<')) - 1);
                            // Each pass takes the next "<...>" address and then drops everything
                            // up to and including its '>', until no '<' is left; trailing text
                            // with no brackets is dropped.
                            while (msgToAll.IndexOf('<') >= 0)
                            {
                                string tmpTo = msgToAll.Substring(msgToAll.IndexOf('<') + 1,
                                                          (msgToAll.IndexOf('>') - msgToAll.IndexOf('<')) - 1);
                                sAll += tmpTo + ";";

                                msgToAll = msgToAll.Substring(msgToAll.IndexOf('>') + 1);
                            }
                            sAll = sAll.TrimEnd(';');
                        }
                    }

                }
                catch
                {
                }
                //To all if empty
                if (sAll.Length == 0)
                {
                    // Runs only when header parsing gave no TO ALL value. Recipients is 1-based,
                    // so recips[1] is the first entry. The loop takes every recipient in the
                    // collection with no filter on recipient type.
                    try
                    {
                        //get TO addresses
                        Microsoft.Office.Interop.Outlook.Recipients recips = mail.Recipients;

                        if (recips.Count > 0)
                        {
                            Microsoft.Office.Interop.Outlook.PropertyAccessor pa = recips[1].PropertyAccessor;
                            msgToFirst = pa.GetProperty(PR_SMTP_ADDRESS).ToString();
                            foreach (Microsoft.Office.Interop.Outlook.Recipient rec in recips)
                            {
                                pa = rec.PropertyAccessor;
                                string email = pa.GetProperty(PR_SMTP_ADDRESS).ToString();
                                sAll += email + ";";
                            }
                            sAll = sAll.TrimEnd(';');

                        }
                    }
                    catch
                    {
                    }
                }



                try
                {
                    if (folder != null)
                    {
                        folderName = folder.Name;
                        // Drops the leading backslashes and then the store segment.
                        // "\\\\Store\\Inbox\\Projects" gives "Inbox\\Projects". A path with no
                        // further backslash keeps the whole trimmed text, because IndexOf returns
                        // -1 and Substring(0) copies everything.
                        folderPath = folder.FolderPath.TrimStart('\\');
                        folderPath = folderPath.Substring(folderPath.IndexOf('\\') + 1);
                    }
                }
                catch
                {
                }



                try
                {
                    // Message-ID and Thread-Index are each taken only when the header has exactly
                    // one value; otherwise they stay "".
                    string[] msgIds = mail.Headers("Message-ID");
                    string[] msgThreadIds = mail.Headers("Thread-Index");
                    if (msgIds.Length == 1)
                        msgId = msgIds[0];
                    if (msgThreadIds.Length == 1)
                        threadId = msgThreadIds[0];
                }
                catch
                {
                }
                try
                {
                    // Parent ids are filled only for a non-null parentMail; otherwise the PARENT
                    // values stay "".
                    if (parentMail != null)
                    {
                        string[] parentMsgIds = parentMail.Headers("Message-ID");
                        string[] parentMsgThreadIds = parentMail.Headers("Thread-Index");
                        if (parentMsgIds.Length == 1)
                            parentMsgId = parentMsgIds[0];
                        if (parentMsgThreadIds.Length == 1)
                            parentThreadId = parentMsgThreadIds[0];
                    }
                }
                catch
                {
                }

                string attachmentNames = "";
                int count = 0;
                // Embedded attachments, as judged by Utils.IsEmbbededAtt, are left out of both the
                // count and the ';'-joined name list. This block has no inner try, so an exception
                // here sends the whole call to the outer catch.
                if (mail.Attachments.Count > 0)
                {
                    foreach (Attachment att in mail.Attachments)
                    {
                        if (att != null && !Utils.IsEmbbededAtt(att))
                        {
                            attachmentNames += att.FileName + ";";
                            count = count + 1;
                        }
                    }
                    attachmentNames = attachmentNames.TrimEnd(';');
                }



                //date value
                if (variables.Contains("MESSAGE DATE"))
                    ret.MessageDate.Value = mail.ReceivedTime.Date.ToShortDateString();
                //time value
                if (variables.Contains("MESSAGE TIME"))
                    ret.MessageTime.Value = mail.ReceivedTime.ToShortTimeString();
                //number value
                if (variables.Contains("DAY"))
                    ret.Day.Value = mail.ReceivedTime.Day.ToString();
                //number value
                if (variables.Contains("DAY2"))
                    ret.Day2.Value = mail.ReceivedTime.ToString("dd");
                //number value
                if (variables.Contains("MONTH"))
                    ret.Month.Value = mail.ReceivedTime.Month.ToString();
                //number value
                if (variables.Contains("MONTH2"))
                    ret.Month2.Value = mail.ReceivedTime.ToString("MM");
                //number value
                if (variables.Contains("YEAR"))
                    ret.Year.Value = mail.ReceivedTime.Year.ToString();
                //number value
                if (variables.Contains("YEAR2"))
                    ret.Year2.Value = mail.ReceivedTime.ToString("yy");
                //subject value
                if (variables.Contains("SUBJECT"))
                    ret.Subject.Value = mail.Subject != null ? mail.Subject : "";
                //from value
                if (variables.Contains("FROM"))
                    ret.From.Value = msgFrom;
                //to all value
                if (variables.Contains("TO ALL"))
                    ret.ToAll.Value = sAll;
                //to first value
                if (variables.Contains("TO FIRST"))
                    ret.ToFirst.Value = msgToFirst;
                //outlook folder name value
                if (variables.Contains("OL NAME"))
                    ret.OLName.Value = folderName;
                //outlook store path
                if (variables.Contains("OL PATH"))
                    ret.OLPath.Value = folderPath;
                //outlook user value
                if (variables.Contains("OL USER") && settings != null)
                    ret.OLUser.Value = settings.CurrentUser;
                //message with thread ID value
                if (variables.Contains("THREAD ID"))
                    ret.ThreadID.Value = threadId;
                //message ID number value
                if (variables.Contains("MESSAGE ID"))
                    ret.MessageID.Value = msgId;
                //parent thread ID number value
                if (variables.Contains("PARENT THREAD ID"))
                    ret.ParentThreadID.Value = parentThreadId;
                //parent message ID number value
                if (variables.Contains("PARENT MESSAGE ID"))
                    ret.ParentMessageID.Value = parentMsgId;
                //counter number value
                if (variables.Contains("COUNTER"))
                    ret.Counter.Value = (settings.Counter - 1).ToString();
                //attachments count number value
                if (variables.Contains("ATTACHMENT COUNT"))
                    ret.AttachmentCount.Value = count.ToString();
                //attachments names value
                if (variables.Contains("ATTACHMENT NAMES"))
                    ret.AttachmentNames.Value = attachmentNames;

                // An empty ConversionProfile is reported as "default". Unlike OL USER, COUNTER and
                // this entry do not check settings for null. A null settings with either requested
                // throws, and the method returns null.
                if (variables.Contains("CONVERSION PROFILE"))
                    ret.ConversionProfile.Value = settings.ConversionProfile.Length > 0
                                                      ? settings.ConversionProfile
                                                      : "default";


            }
            catch
            {
                // Any error that escapes the inner tries discards the partly filled object, so
                // callers get either complete metadata or null.
                ret = null;
            }
            try
            {
                // Releases the COM wrapper for the Sent Items folder. It sits outside the main try
                // so it runs whether building the metadata succeeded or not.
                if (sentFolder != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sentFolder);
            }
            catch
            {
            }


            return ret;
        }
    }
}
