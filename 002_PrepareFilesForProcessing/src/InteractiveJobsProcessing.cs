/*
 * Moves email archive jobs through a remote conversion service and files the results. Each Job is
 * built either from settings or from a .CONFIG XML file. It is uploaded, polled until converted,
 * and downloaded into a shared downloads folder. It is then either archived at its result path or
 * handed to an external command line. Processing.ProcessJobs runs on worker threads that share one
 * Jobs list. Each pass claims a single job with GetNextJob and advances it by one status step, so
 * a job needs several passes, possibly on different threads. Failures at any step go through
 * Job.ProcessJobError, and the message is kept in errorResults. Uploaded service ids live in
 * static dictionaries mirrored to text files, and the Outlook application and folders live in
 * static fields of Processing that the archive and command-line steps read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using PrepareFilesForProcessing.Properties;
using Exception = System.Exception;



namespace PrepareFilesForProcessing
{
    /// <summary>
    /// Enables the management of Jobs for interactive processing.
    /// </summary>
    public class InteractiveJobsProcessing
    {
        /// <summary>
        /// Length limit that ArchiveFileJob checks attachment destination paths against. At or
        /// above it, the path is first shortened with Utils.ReduceFilePath, and if it is still too
        /// long the archive step stops with the path-too-long message.
        /// </summary>
        private const int MAX_PATH = 260;

        #region  job

        /// <summary>
        /// Represents a conversion job.
        /// </summary>
        public class Job
        {
            /// <summary>
            /// Root of the per-message temporary folders that hold extracted attachments, shared by
            /// every job. ArchiveFileJob maps folders under it onto RootArchiveFolder by string
            /// replacement, and DeleteAttachmentsJob deletes the job's own subfolder under it.
            /// </summary>
            private static string tempUploadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver", "Uploads");
            /// <summary>
            /// Shared folder where DownloadFileJob writes results named JobId plus extension.
            /// ArchiveFileJob, ReplaceCommandlineParams (%PATH%) and ProcessJobs each rebuild that
            /// same name independently, so the naming has to stay identical in all four places. The
            /// field is public and static, so changing it affects every job.
            /// </summary>
            public static string tempDownloadDestinationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"EmailArchiver\Downloads");
            /// <summary>
            /// Static, so one lock is shared by all Job instances. RunExternalExeSequential holds
            /// it for the whole run of the external program, which makes sequential runs from any
            /// worker thread wait for each other.
            /// </summary>
            private static object lockObject = new object();

            /// <summary>
            /// Local pipeline stage, advanced by Processing.ProcessJobs one step per pass: loaded,
            /// uploaded, converted, downloaded, then archived and finished, or finished directly
            /// after a command line. error ends the job, and GetNextJob drops jobs that are in
            /// error or finished.
            /// </summary>
            public enum JobStatus
            {
                loaded,
                uploaded,                
                converted,
                downloaded,
                archived,
                finished,
                error
            }

            /// <summary>
            /// Written into every log line for this job. It is read from TRANSACTIONID in the
            /// config file and is otherwise 0.
            /// </summary>
            public int TransactionId;
            /// <summary>
            /// Reported as GuidJob in every status event so a listener can tell which job an update
            /// belongs to.
            /// </summary>
            public string InternalGuid = "";
            /// <summary>
            /// Service-side job id, set from JobGuid after a successful upload. It is used for
            /// status polling and downloads, as the download file name, and as the key in the
            /// persisted job id lists.
            /// </summary>
            public string JobId = "";
            /// <summary>
            /// Set false by the config-file constructor when the path is empty or null, the file is
            /// missing, or any parse step throws. What to do with an invalid job is left to the
            /// caller.
            /// </summary>
            public bool IsValid = true;
            public JobStatus Status;
            /// <summary>
            /// Claim flag that GetNextJob sets under the Jobs lock so two workers never work on the
            /// same job in one pass. ProcessJobs clears it at the end of each pass or before a
            /// continue, which lets the same job be claimed again on a later pass.
            /// </summary>
            public bool IsProcessing;
            public string MessageError = "";
            /// <summary>
            /// Start of the polling interval. ProcessJobs asks the service about an uploaded job
            /// only when more than 2000 ms have passed since this time.
            /// </summary>
            public DateTime LastStatusCheck = DateTime.Now;
            public string OriginalFilename = "";
            /// <summary>
            /// Path of the prepared input file that is uploaded. Its base name also names the
            /// error-folder attachment subfolder and the temporary attachment folder. Its sibling
            /// with the .CONFIG extension is treated as the job's config file and is moved or
            /// deleted together with it.
            /// </summary>
            public string FilePath = "";
            /// <summary>
            /// Extension of the original message. It is used in every log line and to name the copy
            /// of the message saved next to the archived file.
            /// </summary>
            public string FileExtension = "";
            /// <summary>
            /// Target archive path. ArchiveFileJob may replace it with a numbered variant when the
            /// name is taken, and its extension also names the downloaded file in
            /// tempDownloadDestinationPath.
            /// </summary>
            public string ResultPdfFilePath = "";
            /// <summary>
            /// Outlook EntryID of the source message. It is resolved through
            /// Processing.outlookApp.Session both for the post-archive actions and for the
            /// command-line variables.
            /// </summary>
            public string MailId = "";
            /// <summary>
            /// Semicolon-separated list of extracted attachment files. Empty entries are dropped
            /// whenever it is split.
            /// </summary>
            public string AttachmentPaths = "";
            /// <summary>
            /// Compared with the exact literals ARCHIVE, PDF and MERGED_PDF to choose between
            /// archiving and the external command line. ARCHIVE also enables saving the message
            /// copy, the post-archive Outlook actions and the metadata export.
            /// </summary>
            public string ConversionType = "";
            public bool Removed;
            /// <summary>
            /// Read from the OVERWRITE element. When true, ArchiveFileJob keeps the exact result
            /// path and overwrites an existing file there; when false, it searches for a free
            /// numbered name.
            /// </summary>
            public bool Override;
            public List<Metadata> Metadatas = new List<Metadata>();
            public ProcessingSettings ProcessingSettings = new ProcessingSettings();
            /// <summary>
            /// Set while a step works on the job's files. DeleteAttachmentsJob clears it on return
            /// even when it is called from inside ArchiveFileJob or DeleteFilesJob, so it can read
            /// false shortly before the outer step ends.
            /// </summary>
            public bool IsBusy;
            /// <summary>
            /// Only matters for ConversionType MERGED_PDF, where true routes the job to archiving
            /// instead of the external command line.
            /// </summary>
            public bool SendByEmail;
            /// <summary>
            /// Passed to ReplaceCommandlineParams to pick the attachment filename pattern instead
            /// of the message pattern.
            /// </summary>
            public bool IsAttachment;
            public Attachment att;

            /// <summary>
            /// Default constructor.
            /// </summary>
            /// <param name="settings"></param>
            /// <param name="metadatas"></param>
            public Job(ProcessingSettings settings, List<Metadata> metadatas)
            {
                // The metadata list is stored by reference, so the caller and the job share it,
                // and ArchiveFileJob later rewrites its path values in place.
                ProcessingSettings  = settings;
                Metadatas = metadatas;                
            }

            /// <summary>
            /// Constructor from an xml configuration file.
            /// </summary>
            /// <param name="configFile"></param>
            public Job(string configFile)
            {
                // Each optional element is read only when it appears exactly once; otherwise the
                // field keeps its initializer value. Any exception, such as malformed XML, a
                // TRANSACTIONID that int.Parse rejects or an OVERWRITE value bool.Parse rejects,
                // sets IsValid false but keeps the fields read before it.
                try
                {
                    // configFile.Length throws on null, and the catch below turns that into
                    // IsValid = false. An empty path or a missing file gives the same result
                    // without reading anything.
                    if (configFile.Length > 0 && File.Exists(configFile))
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.Load(configFile);

                        var xmlElement = xmlDocument.DocumentElement;
                        // GetElementsByTagName searches all descendants, not only direct children.
                        // A same-named element nested anywhere, for example inside
                        // CONFIG_SETTINGS, therefore counts toward the exactly-once test and can
                        // make the field be skipped.
                        if (xmlElement.GetElementsByTagName("TRANSACTIONID") != null && xmlElement.GetElementsByTagName("TRANSACTIONID").Count == 1)
                        {
                            // int.Parse uses the current culture. Non-numeric text throws and
                            // marks the whole job invalid.
                            TransactionId = int.Parse(xmlElement.GetElementsByTagName("TRANSACTIONID")[0].InnerText);
                        }

                        if (xmlElement.GetElementsByTagName("ORIGINAL_FILENAME") != null && xmlElement.GetElementsByTagName("ORIGINAL_FILENAME").Count == 1)
                        {
                            OriginalFilename = xmlElement.GetElementsByTagName("ORIGINAL_FILENAME")[0].InnerText;
                        }

                        if (xmlElement.GetElementsByTagName("FILE_PATH") != null && xmlElement.GetElementsByTagName("FILE_PATH").Count == 1)
                        {
                            FilePath = xmlElement.GetElementsByTagName("FILE_PATH")[0].InnerText;
                        }
                        if (xmlElement.GetElementsByTagName("FILE_EXTENSION") != null && xmlElement.GetElementsByTagName("FILE_EXTENSION").Count == 1)
                            FileExtension = xmlElement.GetElementsByTagName("FILE_EXTENSION")[0].InnerText;
                        if (xmlElement.GetElementsByTagName("OVERWRITE") != null && xmlElement.GetElementsByTagName("OVERWRITE").Count == 1)
                            Override = bool.Parse(xmlElement.GetElementsByTagName("OVERWRITE")[0].InnerText);
                        if (xmlElement.GetElementsByTagName("PDF_PATH") != null && xmlElement.GetElementsByTagName("PDF_PATH").Count == 1)
                        {
                            ResultPdfFilePath = xmlElement.GetElementsByTagName("PDF_PATH")[0].InnerText;
                        }
                        if (xmlElement.GetElementsByTagName("MESSAGE_ID") != null && xmlElement.GetElementsByTagName("MESSAGE_ID").Count == 1)
                        {
                            MailId = xmlElement.GetElementsByTagName("MESSAGE_ID")[0].InnerText;
                        }
                        if (xmlElement.GetElementsByTagName("CONFIG_SETTINGS") != null && xmlElement.GetElementsByTagName("CONFIG_SETTINGS").Count == 1)
                        {
                            // The CONFIG_SETTINGS element is parsed by
                            // ProcessingSettings.GetSettingsFromXml and replaces the default
                            // settings instance created by the field initializer.
                            var xmlSettings = (XmlElement)xmlElement.GetElementsByTagName("CONFIG_SETTINGS")[0];
                            ProcessingSettings = ProcessingSettings.GetSettingsFromXml(xmlSettings);
                        }
                        if (xmlElement.GetElementsByTagName("METADATAS") != null && xmlElement.GetElementsByTagName("METADATAS").Count == 1)
                        {
                            var xmlMetadatas = (XmlElement)xmlElement.GetElementsByTagName("METADATAS")[0];
                            // Replaces the empty default list with the entries parsed from
                            // METADATAS.
                            Metadatas = Metadata.GetMetadatasFromXml(xmlMetadatas);
                        }
                        if (xmlElement.GetElementsByTagName("ATTACHMENTS_PATH") != null && xmlElement.GetElementsByTagName("ATTACHMENTS_PATH").Count == 1)
                        {
                            // Kept in its semicolon-separated form. It is split only when
                            // attachments are archived, copied to the error folder or deleted.
                            AttachmentPaths = xmlElement.GetElementsByTagName("ATTACHMENTS_PATH")[0].InnerText;
                        }
                        if (xmlElement.GetElementsByTagName("CONVERSION_TYPE") != null && xmlElement.GetElementsByTagName("CONVERSION_TYPE").Count == 1)
                        {
                            ConversionType = xmlElement.GetElementsByTagName("CONVERSION_TYPE")[0].InnerText;
                        }
                    }
                    else
                    {
                        IsValid = false;
                    }
                }
                catch
                {
                    IsValid = false;
                }
            }

            /// <summary>
            /// Called if the jog couldn't be done when the process finish.
            /// </summary>
            /// <param name="messageError"></param>
            public void ProcessJobError(string messageError)
            {
                var filepath = FilePath;
                // The metadata path is the result path with MetadataType appended as an extra
                // extension. Example: D:\arc\a.pdf with XML gives D:\arc\a.pdf.XML.
                var metadataFilepath = ResultPdfFilePath + "." + ProcessingSettings.MetadataType;
                var configFilepath = Path.ChangeExtension(filepath, ".CONFIG");
                var errorFilepath = Path.Combine(ProcessingSettings.ErrorFolder, Path.GetFileName(filepath));
                var errorConfigPath = Path.Combine(ProcessingSettings.ErrorFolder, Path.GetFileName(configFilepath));
                var errorMetadataPath = Path.Combine(ProcessingSettings.ErrorFolder, Path.GetFileName(metadataFilepath));

                // With an empty ErrorFolder nothing is moved or copied: the files stay where they
                // are. Each move below fails or succeeds on its own, and failures are ignored.
                if (ProcessingSettings.ErrorFolder.Length > 0 && !Directory.Exists(ProcessingSettings.ErrorFolder))
                {
                    // A failed create is ignored. The moves below then fail one by one, their
                    // errors are ignored as well, and the files stay where they were.
                    try
                    {
                        Directory.CreateDirectory(ProcessingSettings.ErrorFolder);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    try
                    {
                        // Moves the files to the error folder                
                        if (ProcessingSettings.ErrorFolder.Length > 0 && File.Exists(filepath))
                        {
                            try
                            {
                                // File.Move does not overwrite. If a file with the same name is
                                // already in ErrorFolder, the move throws and the input file stays
                                // in place.
                                File.Move(filepath, errorFilepath);
                            }
                            catch
                            {
                            }
                        }
                        if (ProcessingSettings.ErrorFolder.Length > 0 && File.Exists(configFilepath))
                        {
                            try
                            {
                                File.Move(configFilepath, errorConfigPath);
                            }
                            catch
                            {
                            }
                                
                        }
                        if (ProcessingSettings.ErrorFolder.Length > 0 && File.Exists(metadataFilepath))
                        {
                            try
                            {
                                File.Move(metadataFilepath, errorMetadataPath);
                            }
                            catch
                            {
                            }                                
                        }

                        // Attachment paths
                        var attachmentpaths = AttachmentPaths.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // Attachments are copied, not moved. The finally block afterwards removes
                        // the job's whole temporary attachment folder.
                        if (ProcessingSettings.ErrorFolder.Length > 0 && attachmentpaths != null && attachmentpaths.Length>0)
                        {                            
                            // Moves the attachment subfolders to the error folder also
                            foreach(var attachmentpath in attachmentpaths)
                            {
                                var subfolder = "";
                                var idx = Path.GetDirectoryName(attachmentpath).IndexOf(Path.GetFileNameWithoutExtension(FilePath));
                                if (idx>0 && idx<attachmentpath.Length)
                                {
                                   subfolder = Path.GetDirectoryName(attachmentpath).Substring(idx + Path.GetFileNameWithoutExtension(FilePath).Length).TrimStart(Path.DirectorySeparatorChar);
                                }
                                // Every attachment of a job lands under ErrorFolder\<input base
                                // name>, next to the moved input file.
                                var errorAttPath = Path.Combine(Path.Combine(ProcessingSettings.ErrorFolder, Path.GetFileNameWithoutExtension(FilePath)), subfolder);
                                if (File.Exists(attachmentpath))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(errorAttPath);
                                        // File.Copy without overwrite throws when the target
                                        // already exists, and that attachment is then skipped
                                        // without a message.
                                        File.Copy(attachmentpath, Path.Combine(errorAttPath, Path.GetFileName(attachmentpath)));
                                    }
                                    catch
                                    {
                                    }                                    
                                }
                            }
                        }
                        // A failure entry is written whether or not the moves worked. It shows the
                        // original file name and the input path with FileExtension in front of the
                        // message.
                        Utils.WriteLog(TransactionId, false, "\"" + OriginalFilename + "\";" + Path.ChangeExtension(FilePath, FileExtension) + ": " + messageError, ProcessingSettings.DestinationLogFolder, ProcessingSettings.DestinationLogFilename, ProcessingSettings.CreateLog);                        
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Delete attachments
                    try
                    {
                        // Runs even if the moves or the logging throw, so the temporary attachment
                        // folder is removed on every error path. DeleteAttachmentsJob also resets
                        // IsBusy.
                        DeleteAttachmentsJob();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Job to download the converted file.
            /// </summary>
            /// <returns></returns>
            public KeyValuePair<string, string> DownloadFileJob()
            {
                // Returns the download path and a message. Success gives a non-empty path and a
                // downloaded-to message; failure gives an empty path and the exception text.
                // ProcessJobs treats the step as done only when both parts are non-empty.
                var downloadPath = "";
                var returnMessage = "";

                IsBusy = true;
                try
                {                    
                    // Download
                    var ext = ProcessingSettings.Client.GetResultExt(JobId, 0);
                    // Asks the service for the extension of result index 0 and strips spaces and
                    // dots from both ends, so " .PDF " becomes "PDF".
                    ext = ext.Trim().Trim(new [] { '.' }).Trim();
                    // The whole result is downloaded into memory before anything is written, so a
                    // service error reaches the catch with nothing on disk.
                    var buffer = ProcessingSettings.Client.DownloadResult(JobId, 0, true);

                    // Create download folder
                    if (!Directory.Exists(tempDownloadDestinationPath))
                    {
                        try
                        {
                            // The folder is created on first use. If creation fails, the method
                            // returns at once with the exception message and an empty path.
                            Directory.CreateDirectory(tempDownloadDestinationPath);
                        }
                        catch (Exception e)
                        {
                            returnMessage = e.Message;                            
                            downloadPath = "";
                            IsBusy = false;
                            return new KeyValuePair<string, string>(downloadPath, returnMessage);
                        }
                    }
                    // The download name uses the extension reported by the service, written as the
                    // result path writes it when they name the same type: later steps look for
                    // JobId plus the PDF's extension.
                    downloadPath = Path.Combine(tempDownloadDestinationPath, JobId + (string.Equals(Path.GetExtension(ResultPdfFilePath), "." + ext, StringComparison.OrdinalIgnoreCase) ? Path.GetExtension(ResultPdfFilePath) : "." + ext));
                    // WriteAllBytes replaces any file already there. Example: a result path ending
                    // in .Pdf with service extension pdf gives <JobId>.Pdf. Service extension tif
                    // gives <JobId>.tif instead, and ArchiveFileJob, which looks only for the
                    // result path's extension, then returns an empty path.
                    File.WriteAllBytes(downloadPath, buffer);                       
                    returnMessage = Resources.downloadedTo + " " + downloadPath;
                }
                catch (Exception e)
                {
                    returnMessage = e.Message;
                    downloadPath = "";
                }
                IsBusy = false;
                return new KeyValuePair<string, string>(downloadPath, returnMessage);
            }

            /// <summary>
            /// Job to archive the pdf file.
            /// </summary>
            /// <returns></returns>
            public KeyValuePair<string, string> ArchiveFileJob()
            {
                // Returns the archive path and a message, both non-empty only on success. If the
                // downloaded file is missing, both stay empty and nothing is copied, deleted or
                // logged. ProcessJobs moves the job to archived only when both are set.
                var returnMessage = "";
                string archivePath = "";
                var pdfFilename = "";
                IsBusy = true;

                // Create archive folder                
                var downloadPath = Path.Combine(tempDownloadDestinationPath, JobId + Path.GetExtension(ResultPdfFilePath));
                if (File.Exists(downloadPath))
                {
                    var filenameWithoutExt = Path.GetFileNameWithoutExtension(ResultPdfFilePath);
                    var folderpath = Path.GetDirectoryName(ResultPdfFilePath);
                    var ext = Path.GetExtension(ResultPdfFilePath);
                    // An exception while creating the folder or choosing a name is stored in
                    // returnMessage. pdfFilename keeps the last name assigned, so the copy below
                    // still runs with it, and a later success overwrites the stored message.
                    try
                    {
                        // The target folder is created only when the result path has a folder part
                        // that does not exist yet.
                        if (folderpath.Length > 0 && !Directory.Exists(folderpath))
                        {
                            Directory.CreateDirectory(folderpath);
                        }

                        pdfFilename = ResultPdfFilePath;
                        // With Override set, an existing file at ResultPdfFilePath is replaced by
                        // the copy below, which overwrites only then.
                        if (!Override)
                        {
                            // The file list is read once, before the loop, so files created by
                            // other threads while the loop runs are not seen: if one of them takes
                            // the chosen name first, the copy below fails instead of replacing
                            // that file.
                            var fss = Directory.GetFiles(folderpath, "*" + ext);
                            // With an empty folder the plain name is kept without calling
                            // CheckName. Otherwise, when CheckName rejects the plain name,
                            // suffixes -1, -2 and so on are tried against the same snapshot until
                            // one is accepted. Example: D:\arc\a.pdf, then D:\arc\a-1.pdf, then
                            // D:\arc\a-2.pdf.
                            if (fss.Length > 0 && !Utils.CheckName(pdfFilename, fss))
                            {
                                int i = 1;
                                while (true)
                                {
                                    pdfFilename = Path.Combine(folderpath, filenameWithoutExt + "-" + i + ext);
                                    if (Utils.CheckName(pdfFilename, fss))
                                    {
                                        break;
                                    }
                                    i++;
                                }
                            }
                        }                        
                    }
                    catch (Exception x)
                    {
                        returnMessage = x.Message;
                        archivePath = "";
                    }
                    // The job now carries the chosen name. The attachment mapping, the metadata
                    // file name, DeleteAttachmentsJob and the pdfResults entry added by
                    // ProcessJobs all use the numbered name.
                    ResultPdfFilePath = pdfFilename;

                    if (pdfFilename.Length > 0)
                    {
                        try
                        {
                            if (File.Exists(downloadPath))
                            {
                                // The download is copied, and then the copy in the downloads
                                // folder is deleted. A failed delete is ignored and leaves the
                                // file there.
                                File.Copy(downloadPath, pdfFilename, Override);                                                                 
                                try
                                {
                                    File.Delete(downloadPath);
                                }
                                catch
                                {

                                }
                            }
                            // Set before the optional steps below. Those steps clear it on
                            // failure, and ProcessJobs reads an empty path as an archive failure.
                            archivePath = pdfFilename;

                            // Save message
                            if (ProcessingSettings.ExportOption != "PDF" && ConversionType == "ARCHIVE")
                            {
                                // The original message file is copied next to the archive under
                                // the same base name. Example: D:\arc\a-1.pdf with FileExtension
                                // msg gives D:\arc\a-1.msg. The copy does not overwrite, so an
                                // existing file there fails the archive step and returns early;
                                // the finally block still removes the temporary attachments.
                                var savepath = Path.ChangeExtension(pdfFilename, "." + FileExtension);
                                try
                                {
                                    if (File.Exists(FilePath))
                                    {
                                        File.Copy(FilePath, savepath);
                                    } 
                                }
                                catch (Exception e)
                                {
                                    returnMessage = e.Message;
                                    archivePath = "";
                                    IsBusy = false;
                                    return new KeyValuePair<string, string>(archivePath, returnMessage);
                                }
                            }

                            // Save Attachments
                            if (AttachmentPaths!=null && AttachmentPaths.Length >0)
                            {
                                // Each attachment keeps its folder layout. The uploads root in its
                                // folder is replaced by RootArchiveFolder, and the input base name
                                // by the archive base name. Example: uploads\m1\x\b.pdf with root
                                // D:\arc and result D:\arc\m1-1.pdf becomes D:\arc\m1-1\x\b.pdf.
                                // String.Replace substitutes every occurrence, wherever the text
                                // appears in the folder path.
                                var paths = AttachmentPaths.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var path in paths)
                                {
                                    if (File.Exists(path))
                                    {
                                        var folderPathFirstPart = Path.GetDirectoryName(path).Replace(tempUploadsPath, ProcessingSettings.RootArchiveFolder).Replace(Path.GetFileNameWithoutExtension(FilePath), Path.GetFileNameWithoutExtension(ResultPdfFilePath));
                                        var attachmetfolderPath = Path.Combine(folderPathFirstPart, Path.GetFileName(path));

                                        // Paths at or above MAX_PATH are shortened relative to
                                        // RootArchiveFolder. If the result is still too long, the
                                        // step logs the error and returns at once. Later
                                        // attachments are then not copied and the metadata step is
                                        // skipped, while the finally block still deletes the
                                        // temporary attachments.
                                        if (attachmetfolderPath.Length >= MAX_PATH)
                                        {
                                            var newPath = Utils.ReduceFilePath(ProcessingSettings.RootArchiveFolder, attachmetfolderPath);
                                            if (newPath.Length >= MAX_PATH )
                                            {                                                                                               
                                                returnMessage = Resources.pathTooLong;
                                                Utils.WriteLog(TransactionId, false, "\"" + OriginalFilename + "\";" + attachmetfolderPath + ": " + returnMessage, ProcessingSettings.DestinationLogFolder, ProcessingSettings.DestinationLogFilename, ProcessingSettings.CreateLog);

                                                IsBusy = false;
                                                return new KeyValuePair<string, string>(archivePath, returnMessage);
                                            }
                                            attachmetfolderPath = newPath;
                                            if (!Directory.Exists(Path.GetDirectoryName(attachmetfolderPath)))
                                            {
                                                Directory.CreateDirectory(Path.GetDirectoryName(attachmetfolderPath));
                                            }
                                        }

                                        // creates the folder if not exists
                                        var attachmentFolder = Path.GetDirectoryName(attachmetfolderPath);
                                        // A failed create is only recorded here. The copy below
                                        // then throws into the outer catch, which clears
                                        // archivePath.
                                        if (attachmentFolder.Length > 0 && !Directory.Exists(attachmentFolder))
                                        {
                                            try
                                            {
                                                Directory.CreateDirectory(attachmentFolder);
                                            }
                                            catch (Exception e)
                                            {
                                                returnMessage = e.Message;
                                                archivePath = "";                                                
                                            }
                                        }

                                        // No overwrite: an attachment already present at the
                                        // target throws, and the outer catch fails the whole
                                        // archive step.
                                        File.Copy(path, attachmetfolderPath);
                                    }
                                }
                            }
                            // Success entry, written after the message copy and all attachments
                            // are in place and before any Outlook action.
                            Utils.WriteLog(TransactionId, true, "\"" + OriginalFilename + "\";" + Path.ChangeExtension(FilePath, FileExtension) + ": " + Resources.archivedTo + " " + archivePath, ProcessingSettings.DestinationLogFolder, ProcessingSettings.DestinationLogFilename, ProcessingSettings.CreateLog);
                            
                            // Update metadatas
                            if (ConversionType == "ARCHIVE")
                            {                                
                                // Post-archive Outlook work for ARCHIVE jobs: the source message
                                // is fetched by EntryID, the mark, move and delete settings are
                                // applied, and metadata paths are rewritten to the archived
                                // locations. Every failure here is swallowed, so it never changes
                                // the returned result.
                                try
                                {
                                    MailItem mailItem = null;
                                    if (Processing.outlookApp != null && Processing.outlookApp.Session != null)
                                    {
                                        try
                                        {
                                            // If Outlook is unavailable or the EntryID no longer
                                            // resolves, mailItem stays null. The settings, the
                                            // metadata rewrite and the export are then all
                                            // skipped.
                                            mailItem = Processing.outlookApp.Session.GetItemFromID(MailId) as MailItem;                                              
                                        }
                                        catch
                                        {
                                            
                                        }
                                    }
                                    if (mailItem != null)
                                    { 
                                        // Apply settings
                                        Processing.ApplySettingsAfterArchive(ProcessingSettings, mailItem, Processing.outlookDeleteFolder, Processing.outlookCurrentFolder, TransactionId);

                                        // Save config file
                                        if (Metadatas.Count>0)
                                        {                                            
                                            try
                                            {
                                                foreach (var meta in Metadatas)
                                                {
                                                    // Paths are rewritten only when MetadataVariables
                                                    // contains PATH. Each entry's Extension value
                                                    // chooses the new path: MSG and EML entries point to
                                                    // the saved message copy, PDF entries to the archive
                                                    // file.
                                                    if (ProcessingSettings.MetadataVariables.Contains("PATH"))
                                                    {
                                                        if (meta.Extension.Value == "MSG" || meta.Extension.Value == "EML")
                                                        {
                                                            meta.Path.Value = Path.ChangeExtension(pdfFilename, "." + FileExtension);
                                                        }
                                                        if (meta.Extension.Value == "PDF")
                                                        {
                                                            meta.Path.Value = pdfFilename;
                                                        }

                                                        if (meta.Extension.Value == "ATT")
                                                        {
                                                            var foldername = Path.Combine(Path.GetDirectoryName(pdfFilename), Path.GetFileNameWithoutExtension(pdfFilename));
                                                            // For attachments, the folder part below the archive
                                                            // folder is kept without its first segment and
                                                            // placed under a folder named after the archive
                                                            // file. Example: D:\arc\m1-1.pdf and a meta path
                                                            // D:\arc\m1\x\b.pdf give "m1\x", then "x", then
                                                            // D:\arc\m1-1\x\b.pdf. A meta folder shorter than
                                                            // the archive folder makes Substring throw, and the
                                                            // catch skips the remaining entries and the export.
                                                            var folderName = Path.GetDirectoryName(meta.Path.Value).Substring(Path.GetDirectoryName(pdfFilename).Length).TrimStart('\\');
                                                            if (folderName.Contains(@"\"))
                                                            {
                                                                folderName = folderName.Substring(folderName.IndexOf('\\')+1);
                                                            }
                                                            else
                                                            {
                                                                folderName = "";
                                                            }
                                                            var attPath = Path.Combine(Path.Combine(foldername, folderName), Path.GetFileName(meta.Path.Value));
                                                            meta.Path.Value = attPath;
                                                        }

                                                        if (meta.Extension.Value == "ATTARCHIVED")
                                                        {
                                                            // ATTARCHIVED entries take the input file's
                                                            // extension as file type, upper case and without the
                                                            // dot, and point to the saved message copy.
                                                            meta.FileType.Value = Path.GetExtension(FilePath).Trim('.').ToUpper();
                                                            meta.Path.Value = Path.ChangeExtension(pdfFilename, FileExtension);
                                                        }
                                                    }
                                                }

                                                // if config file exported
                                                if (ProcessingSettings.ExportMetadata)
                                                {                                            
                                                    // The metadata file normally shares the archive's
                                                    // base name, with MetadataType upper-cased as
                                                    // extension. If that file already exists, the type
                                                    // is appended to the full archive name instead.
                                                    // Example: D:\arc\a.pdf gives D:\arc\a.XML, or
                                                    // D:\arc\a.pdf.XML when a.XML exists.
                                                    var metadataFile = Path.Combine(Path.GetDirectoryName(ResultPdfFilePath), Path.GetFileNameWithoutExtension(ResultPdfFilePath) + "." + ProcessingSettings.MetadataType.ToUpper());
                                                    if (File.Exists(metadataFile))
                                                    {
                                                        metadataFile = ResultPdfFilePath + "." + ProcessingSettings.MetadataType.ToUpper();
                                                    }

                                                    // The type is compared case-sensitively with the
                                                    // setting as stored, while the file name above uses
                                                    // it upper-cased. XLS and CSV both use the Excel
                                                    // exporter, and its last argument selects CSV
                                                    // output. Any other value writes no file.
                                                    if (ProcessingSettings.MetadataType == "XLS")
                                                    {                                                
                                                        PrepareFiles.ExportMetadataAsExcelFile(ProcessingSettings, Metadatas, metadataFile, false);
                                                    }
                                                    else if (ProcessingSettings.MetadataType == "CSV")
                                                    {                                                
                                                        PrepareFiles.ExportMetadataAsExcelFile(ProcessingSettings, Metadatas, metadataFile, true);
                                                    }
                                                    else if (ProcessingSettings.MetadataType == "XML")
                                                    {                                                
                                                        PrepareFiles.ExportMetadataFileAsXml(ProcessingSettings, Metadatas, metadataFile);
                                                    }

                                                }
                                            }
                                            catch
                                            {
                                                
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Reached only when no step above threw. It replaces any message
                            // recorded earlier, for example one from the name-choosing catch.
                            returnMessage = Resources.archivedTo + " " + archivePath;
                        }
                        catch (Exception e)
                        {
                            // Any exception while copying, saving the message or copying
                            // attachments clears archivePath so ProcessJobs fails the job. The log
                            // entry written here therefore shows an empty archive path.
                            returnMessage = e.Message;
                            archivePath= "" ;
                            Utils.WriteLog(TransactionId, false, "\"" + OriginalFilename + "\";" + Path.ChangeExtension(FilePath, FileExtension) + ": " + Resources.archivedTo + " " + archivePath, ProcessingSettings.DestinationLogFolder, ProcessingSettings.DestinationLogFilename, ProcessingSettings.CreateLog);                        
                        }
                        finally
                        {
                            // Delete attachments
                            try
                            {
                                // Runs on success and on failure once a target name was chosen,
                                // removing the job's temporary attachment folder.
                                DeleteAttachmentsJob();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                IsBusy = false;
                return new KeyValuePair<string, string>(archivePath, returnMessage);
            }
            
            /// <summary>
            /// Replaces the commandline parameters.
            /// </summary>
            /// <param name="isAttachment"></param>
            /// <param name="attachment"></param>
            /// <returns></returns>
            public string ReplaceCommandlineParams(bool isAttachment, Attachment attachment, ProcessingSettings settings)
            {
                // The value for %PATH% is the downloaded file, named as DownloadFileJob named it.
                // ProcessJobs deletes that file only after the program has exited.
                var downloadPath = Path.Combine(tempDownloadDestinationPath, JobId + Path.GetExtension(ResultPdfFilePath));
                // Placeholders are replaced with string.Replace in a fixed order. Every occurrence
                // of a token is replaced, and values inserted earlier are scanned by later
                // replacements, so a subject that contains %FROM% is itself changed to the sender.
                var commandline = settings.Commandline;
                    
                // Resolved once through Utils.FolderPathFromVariables and later inserted for
                // %USERNAME%.
                var username = Utils.FolderPathFromVariables("%USERNAME%");                               
                var counter = 0;
                var tempOlFoldername = "";
                MailItem sourceMailItem = null;
                Folder sourceFolder = null;
                string sourceMailItemSender = "";
                string messageRecipientsTo = "";
                string messageRecipientFirstTo = "";
                string messageIDHeader = "";
                string threadIndexHeader = "";
                MAPIFolder sentFolder = null;
                try
                {
                    // The Sent Items folder of the store that holds the active explorer's current
                    // folder. It decides the sender fallback and the sent-items filename pattern.
                    // Any failure, such as a missing explorer, leaves it null.
                    sentFolder = PrepareFiles.OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                }
                catch
                {
                }
                    
                // Every replacement, including the settings-based ones, sits inside this test.
                // Without an Outlook session the configured command line is returned unchanged.
                if (Processing.outlookApp != null && Processing.outlookApp.Session != null)
                {
                    // Gets info and tags from Outlook message                                                                
                    try
                    {                                                    
                        sourceMailItem = Processing.outlookApp.Session.GetItemFromID(MailId) as MailItem;
                        // The folder comes from the static current Outlook folder, not from the
                        // message itself.
                        sourceFolder = Processing.outlookCurrentFolder;
                    }
                    catch 
                    {                            
                    }

                    if (sourceMailItem != null)
                    {
                        try
                        {
                            // Headers is the Utils extension method; a single header value is expected.
                            // The address between < and > is taken. If there are no brackets the
                            // Substring throws, the error is caught, and the whole header value
                            // stays as the sender.
                            var str = sourceMailItem.Headers("From");
                            if (str.Length == 1)
                            {
                                sourceMailItemSender = str[0];
                                if (sourceMailItemSender.Length > 0)
                                {
                                    try
                                    {
                                        // Example: a header value of Name <addr> gives addr.
                                        sourceMailItemSender = sourceMailItemSender.Substring(sourceMailItemSender.IndexOf('<') + 1, sourceMailItemSender.IndexOf('>') - sourceMailItemSender.IndexOf('<') - 1);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                            
                        try
                        {
                            // When no From header was read and the current folder is Sent Items,
                            // the configured CurrentFromAddress is used. If that is empty too, the
                            // current Outlook user's address is used.
                            if (sourceMailItemSender.Length == 0 && sourceFolder != null && sentFolder != null && sourceFolder.EntryID == sentFolder.EntryID)
                            {
                                sourceMailItemSender = settings.CurrentFromAddress;
                                if (sourceMailItemSender.Length == 0)
                                {
                                    sourceMailItemSender = PrepareFiles.OutlookApp.ActiveExplorer().Session.CurrentUser.Address;
                                }
                            }
                        }
                        catch
                        {
                        }
                            

                        try
                        {
                            var str = sourceMailItem.Headers("To");
                            if (str.Length == 1)
                            {
                                var strTo = str[0];
                                if (strTo.Length > 0)
                                {
                                    try
                                    {
                                        // %TO FIRST% gets the first bracketed address, and the
                                        // loop below collects all of them. Example: A <a1>, B <a2>
                                        // gives a1 as first and a1;a2 as the full list.
                                        messageRecipientFirstTo = strTo.Substring(strTo.IndexOf('<') + 1, strTo.IndexOf('>') - strTo.IndexOf('<') - 1);
                                            
                                        // Each pass takes the next <address> and cuts the text
                                        // after its '>', until no '<' is left; trailing text
                                        // without brackets is dropped.
                                        while (strTo.IndexOf('<') >= 0)
                                        {
                                            var email = strTo.Substring(strTo.IndexOf('<') + 1, strTo.IndexOf('>') - strTo.IndexOf('<') - 1);
                                            messageRecipientsTo = messageRecipientsTo + email + ";";
                                            strTo = strTo.Substring(strTo.IndexOf('>') + 1);
                                        }
                                        messageRecipientsTo = messageRecipientsTo.TrimEnd(';');
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                            
                        // Falls back to the Recipients collection when the To header gave nothing.
                        // The collection is 1-based, hence recipients[1], and every recipient in
                        // it, not only To recipients, is joined with semicolons by its SMTP
                        // address property.
                        if (messageRecipientsTo.Length == 0)
                        {                            
                            try
                            {
                                var recipients = sourceMailItem.Recipients;                                    
                                if (recipients.Count > 0)
                                {
                                    messageRecipientFirstTo = recipients[1].PropertyAccessor.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                                    foreach (Recipient recipient in recipients)
                                    {
                                        var email = recipient.PropertyAccessor.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                                        messageRecipientsTo = messageRecipientsTo + email + ";";
                                    }
                                    messageRecipientsTo = messageRecipientsTo.TrimEnd(';');
                                }
                            }
                            catch
                            {
                            }
                        }
                            
                        try
                        {
                            if (sourceFolder != null)
                            {
                                // Removes the leading backslashes and the first path segment.
                                // Example: \\Mailbox\Inbox\Projects gives Inbox\Projects. Without
                                // a further backslash the whole trimmed path is kept.
                                tempOlFoldername = sourceFolder.FolderPath.TrimStart(new char[] { '\\' });
                                tempOlFoldername = tempOlFoldername.Substring(tempOlFoldername.IndexOf('\\') + 1);
                            }
                        }
                        catch
                        {
                        }
                            
                        try
                        {
                            var messageIdHeaders = sourceMailItem.Headers("Message-ID");
                            var threadIndexHeaders = sourceMailItem.Headers("Thread-Index");
                            if (messageIdHeaders.Length == 1)
                            {
                                // A header value is used only when the header occurs exactly once,
                                // and line breaks are trimmed from both ends.
                                messageIDHeader = messageIdHeaders[0].Trim('\r', '\n');
                            }
                            if (threadIndexHeaders.Length == 1)
                            {
                                threadIndexHeader = threadIndexHeaders[0].Trim('\r', '\n');
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            var attNames = "";
                            var attCount = 0;
                            if (sourceMailItem.Attachments.Count > 0)
                            {
                                foreach (Attachment at in sourceMailItem.Attachments)
                                {
                                    // Only attachments that Utils.IsEmbbededAtt does not flag are
                                    // counted and named.
                                    if (!Utils.IsEmbbededAtt(at))
                                    {
                                        attNames = attNames + at.FileName + ";";
                                        attCount += 1;
                                    }
                                }
                                attNames = attNames.TrimEnd(';');
                            }

                            // sets the counter
                            if (ProcessingSettings != null)
                            {
                                try
                                {
                                    // The counter comes from the first metadata entry. An empty
                                    // list or a non-numeric value leaves it at 0.
                                    counter = int.Parse(Metadatas[0].Counter.Value);
                                }
                                catch
                                {
                                }
                            }

                            // replaces global variables
                            commandline = commandline.Replace("%MESSAGE DATE%", "\"" + sourceMailItem.ReceivedTime.Date.ToShortDateString() + "\"");
                            // Dates and times follow the current thread's culture, and each value
                            // is wrapped in double quotes. Any failure in this block, for example
                            // a null sourceFolder at %OL NAME%, stops the remaining replacements
                            // in it.
                            commandline = commandline.Replace("%MESSAGE TIME%", "\"" + sourceMailItem.ReceivedTime.ToShortTimeString() + "\"");
                            commandline = commandline.Replace("%DAY%", "\"" + sourceMailItem.ReceivedTime.Day.ToString() + "\"");
                            commandline = commandline.Replace("%DAY2%", "\"" + sourceMailItem.ReceivedTime.ToString("dd") + "\"");
                            commandline = commandline.Replace("%MONTH%", "\"" + sourceMailItem.ReceivedTime.Month.ToString() + "\"");
                            commandline = commandline.Replace("%MONTH2%", "\"" + sourceMailItem.ReceivedTime.ToString("MM") + "\"");
                            commandline = commandline.Replace("%YEAR%", "\"" + sourceMailItem.ReceivedTime.Year.ToString() + "\"");
                            commandline = commandline.Replace("%YEAR2%", "\"" + sourceMailItem.ReceivedTime.ToString("yy") + "\"");
                            // Free-text values pass through EscapeArgument so that quotes and
                            // backslashes inside them keep the quoted value a single argument.
                            commandline = commandline.Replace("%SUBJECT%", "\"" + EscapeArgument(sourceMailItem.Subject != null ? sourceMailItem.Subject : "") + "\"");
                            commandline = commandline.Replace("%FROM%", "\"" + EscapeArgument(sourceMailItemSender) + "\"");
                            commandline = commandline.Replace("%TO ALL%", "\"" + EscapeArgument(messageRecipientsTo) + "\"");
                            commandline = commandline.Replace("%TO FIRST%", "\"" + EscapeArgument(messageRecipientFirstTo) + "\"");
                            commandline = commandline.Replace("%THREAD ID%", "\"" + EscapeArgument(threadIndexHeader) + "\"");
                            commandline = commandline.Replace("%MESSAGE ID%", "\"" + EscapeArgument(messageIDHeader) + "\"");
                            commandline = commandline.Replace("%ATTACHMENT COUNT%", "\"" + attCount.ToString() + "\"");
                            commandline = commandline.Replace("%ATTACHMENT NAMES%", "\"" + EscapeArgument(attNames) + "\"");
                            commandline = commandline.Replace("%OL NAME%", "\"" + EscapeArgument(sourceFolder.Name) + "\"");
                            commandline = commandline.Replace("%OL PATH%", "\"" + EscapeArgument(tempOlFoldername) + "\"");                                
                        }
                        catch
                        {
                        }
                    }

                    // Outlook User
                    try
                    {
                        // These replacements run whether or not the message was found, but still
                        // only inside the Outlook session test. They read the job's own
                        // ProcessingSettings, which ProcessJobs also passes in as settings.
                        commandline = commandline.Replace("%OL USER%", "\"" + (ProcessingSettings != null ? ProcessingSettings.CurrentUser : "") + "\"");
                        commandline = commandline.Replace("%COUNTER%", "\"" + counter.ToString() + "\"");                        
                        commandline = commandline.Replace("%PATH%", "\"" + downloadPath + "\"");
                        commandline = commandline.Replace("%USERNAME%", "\"" + username + "\"");                        
                        commandline = commandline.Replace("%CONVERSION PROFILE%", "\"" + ProcessingSettings.ConversionProfile + "\"");  

                        // %FILETYPE% follows ExportOption: MSG or EML when set to one of them, PDF
                        // for anything else.
                        if (ProcessingSettings.ExportOption == "MSG")
                        {
                            commandline = commandline.Replace("%FILETYPE%", "\"MSG\"");
                        }
                        else if (ProcessingSettings.ExportOption == "EML")
                        {
                            commandline = commandline.Replace("%FILETYPE%", "\"EML\"");
                        }
                        else
                        {
                            commandline = commandline.Replace("%FILETYPE%", "\"PDF\"");
                        }

                        
                        // In Sent Items the filename pattern for sent items is used when it is
                        // set; in every other case the normal pattern is used. The isAttachment
                        // flag picks the attachment or the message variant. If sourceFolder is
                        // null reading EntryID throws, and %FILENAME% stays unreplaced.
                        var archiveFilename = sentFolder != null && sourceFolder.EntryID == sentFolder.EntryID && 
                            (isAttachment ? ProcessingSettings.ConvertATTFilenameForSentItems : ProcessingSettings.ConvertMSGFilenameForSentItems).Length > 0 ? 
                            (isAttachment ? ProcessingSettings.ConvertATTFilenameForSentItems : ProcessingSettings.ConvertMSGFilenameForSentItems) : isAttachment ? ProcessingSettings.AttachmentArchiveFilename : ProcessingSettings.MessageArchiveFilename;

                        // Filename
                        var fileName = Utils.FilenameFromVariables(archiveFilename, sourceMailItem, false, sourceFolder, null, ProcessingSettings);                                            
                        // The pattern is expanded from the message and folder, trimmed, and
                        // cleared of characters invalid in file names by replacing them with
                        // underscores, then quoted into %FILENAME%.
                        fileName = Utils.ReplaceInvalidChars(fileName.Trim(), false, "_");
                        commandline = commandline.Replace("%FILENAME%", "\"" + fileName + "\"");
                    } 
                    catch
                    {
                    }
                }
                // Releases the Sent Items COM reference taken above whenever one was obtained,
                // whether or not a session was available.
                if (sentFolder != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sentFolder);
                    }
                    catch
                    {
                    }
                }
                return commandline;
            }

            /// <summary>
            /// Runs the external command line in a new process.
            /// </summary>
            /// <param name="filename"></param>
            /// <param name="arguments"></param>
            public int RunExternalExe(string filename, string arguments = null)
            {
                // Blocks the calling worker thread until the program exits and returns its exit
                // code. ProcessJobs counts 0 as success. No output is redirected and no window is
                // shown.
                var exitCode = 0;
                using (var process = new Process())
                {
                    process.StartInfo.FileName = filename;
                    if (!string.IsNullOrEmpty(arguments))
                    {
                        process.StartInfo.Arguments = arguments;
                    }
                    
                    // Run it
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // With UseShellExecute false the file is started directly, which
                    // CreateNoWindow needs in order to take effect.
                    process.StartInfo.UseShellExecute = false;
                    try
                    {
                        process.Start();
                        // There is no timeout. A program that never exits keeps this worker thread
                        // waiting, and with the sequential variant it also keeps every other
                        // sequential caller waiting.
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                    catch( Exception e)
                    {
                        // If the program cannot be started or waited for, the error is logged
                        // and -1 is returned, so the caller does not count it as success.
                        exitCode = -1;
                        Utils.WriteLog(TransactionId, false, "\"" + OriginalFilename + "\";" + Resources.errorOSExecuting + ";" + Format(filename, arguments) + ": " + e.Message, ProcessingSettings.DestinationLogFolder, ProcessingSettings.DestinationLogFilename, ProcessingSettings.CreateLog);    
                    }
                }
                return exitCode;
            }

            /// <summary>
            /// Runs the external command line in a new process.
            /// </summary>
            /// <param name="filename"></param>
            /// <param name="arguments"></param>
            /// <returns></returns>
            public int RunExternalExeSequential(string filename, string arguments = null)
            {
                // lockTaken tells the finally block whether Monitor.Enter acquired the lock, so
                // Exit is called only when the lock is held. Calls made to RunExternalExe directly
                // do not take this lock and do not wait.
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockObject, ref lockTaken);                    
                    return RunExternalExe(filename, arguments);                    
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObject);
                    }
                }                
            }

            /// <summary>
            /// Formats the command line string.
            /// </summary>
            /// <param name="filename"></param>
            /// <param name="arguments"></param>
            /// <returns></returns>
            public string Format(string filename, string arguments)
            {
                // Builds the text used in log lines: the localized process label and path, a
                // semicolon, then the localized arguments label and the arguments when there are
                // any.
                return Resources.commandlineProcess + " " + filename + ";" + (string.IsNullOrEmpty(arguments) ? string.Empty : (Resources.commandlineArguments + " " + arguments));
            }

            /// <summary>
            /// Escapes a value so it stays a single argument inside double quotes.
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            private static string EscapeArgument(string value)
            {
                // Null becomes an empty string, and an empty string is returned unchanged.
                if (string.IsNullOrEmpty(value))
                {
                    return value ?? "";
                }
                var sb = new StringBuilder();
                var backslashes = 0;
                // Backslashes are counted and written out unchanged unless a double quote follows
                // them. Before a quote they are doubled and one more escapes the quote. Example:
                // a\"b becomes a\\\"b, so the value stays one argument inside the surrounding
                // quotes.
                foreach (var c in value)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
                // Trailing backslashes are doubled because the caller writes a closing quote
                // straight after the value. Example: ab\ becomes ab\\.
                sb.Append('\\', backslashes * 2);
                return sb.ToString();
            }

            /// <summary>
            /// Deletes the file, then walks up from its folder and deletes each folder that has no
            /// files, stopping at the first folder with files or at destination. destination has to
            /// be an ancestor spelled exactly as the folder path, because the test is string
            /// equality. A folder holding only subfolders counts as empty, Directory.Delete then
            /// throws, and the catch ends the walk.
            /// </summary>
            private static void DeleteFileAndSubfoldersFromfolder(string fileToDelete, string destination)
            {
                try
                {
                    // First delete file
                    var folder = Path.GetDirectoryName(fileToDelete);
                    if (File.Exists(fileToDelete))
                    {
                        File.Delete(fileToDelete);
                    }
                    var breakForEach = false;
                    while (folder != destination && !breakForEach)
                    {
                        if (Directory.GetFiles(folder).Length == 0)
                        {
                            Directory.Delete(folder);
                        }
                        else
                        {
                            breakForEach = true;
                            break;
                        }
                        folder = folder.Substring(0, folder.LastIndexOf('\\'));
                    }

                }
                catch
                {
                }
            }

            /// <summary>
            /// Removes only the job's own temporary attachment folder, located from the result path
            /// and the input path. When there are no attachment paths, nothing on disk is touched.
            /// </summary>
            private void DeleteAttachmentsJob()
            {
                IsBusy = true;                                                
                if (AttachmentPaths != null && AttachmentPaths.Length > 0)
                {
                    // The job's temporary folder is named after the message base name, inside a
                    // folder that mirrors the PDF's folder relative to the archive root and that
                    // other jobs for the same folder share. When the PDF sits directly in the
                    // root, it is directly in the uploads folder. Only the job's own folder is
                    // deleted recursively.
                    var relativePath = Path.GetDirectoryName(ResultPdfFilePath).Replace(ProcessingSettings.RootArchiveFolder, "").TrimStart('\\', '/');
                    var tempFolderPath = "";
                    if (relativePath.Length > 0)
                    {
                        tempFolderPath = Path.Combine(Path.Combine(tempUploadsPath, relativePath), Path.GetFileNameWithoutExtension(FilePath));
                    }
                    else
                    {
                        tempFolderPath = Path.Combine(tempUploadsPath, Path.GetFileNameWithoutExtension(FilePath));                        
                    }
                    if (Directory.Exists(tempFolderPath))
                    {
                        try
                        {
                            // Recursive delete. A failure, such as a file still open, is ignored
                            // and the folder stays.
                            Directory.Delete(tempFolderPath, true);
                        }
                        catch
                        {
                        }
                    }
                }
                IsBusy = false;
            }

            /// <summary>
            /// Deletes the input file, its .CONFIG sibling and the temporary attachments, and
            /// returns the exception text or an empty string. The first delete that throws ends the
            /// method, so the later deletes are skipped. A non-empty result makes ProcessJobs fail
            /// the job.
            /// </summary>
            public string DeleteFilesJob()
            {
                var returnMessage = "";
                var configFile = Path.ChangeExtension(FilePath, ".CONFIG");
                IsBusy = true;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        File.Delete(FilePath);
                    }
                    if (File.Exists(configFile))
                    {
                        File.Delete(configFile);
                    }
                    // Delete attachments
                    DeleteAttachmentsJob();                    
                }
                catch (Exception e)
                {
                    returnMessage = e.Message;
                }
                IsBusy = false;
                return returnMessage;
            }
                
        }

        #endregion

        #region upload job data        

        /// <summary>
        /// Parameters for the UploadJobEx5 call in ProcessJobs. The file at FilePath is read and
        /// sent as bytes, while ProcessingSettings travels along without being sent.
        /// </summary>
        public class UploadJobData
        {
            public string Ext { get; set; }
            public string SettingsName { get; set; }
            public int MaxPages { get; set; }
            public string AdditionalOutput { get; set; }
            public string Label { get; set; }
            public string FilePath{get;set;}
            public int Priority { get; set; }
            public ProcessingSettings ProcessingSettings { get; set; }

            /// <summary>
            /// The defaults keep the strings non-null. ProcessJobs replaces Priority with the job's
            /// own setting and sets MaxPages to 0.
            /// </summary>
            public UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
            }
        }
        #endregion

        #region job events

        /// <summary>
        /// Payload of UpdateStatusEvent: the job's GuidJob, a label holding its result path, a
        /// status text and an error message. With ProcessFinished true and all strings empty, it
        /// tells listeners that a worker has stopped.
        /// </summary>
        public class JobEventArgs : EventArgs
        {
            public string GuidJob { get; set; }
            public string Label { get; set; }
            public string Status { get; set; }
            public string MessageError { get; set; }
            public bool ProcessFinished;
        }
        #endregion

        #region processing

        /// <summary>
        /// Runs the pipeline over one shared job list. ProcessJobs is entered on each worker
        /// thread, and the workers share Jobs, pdfResults, errorResults and threads, each guarded
        /// by locking the collection itself.
        /// </summary>
        public class Processing
        {
            /// <summary>
            /// Set by GetNextJob only when it finds the list empty, and never reset in this class,
            /// so a Processing instance works through its list once. Once it is set, each worker
            /// leaves its loop.
            /// </summary>
            private bool processingFinished;
            /// <summary>
            /// Counts the worker threads currently inside ProcessJobs: it is raised on entry and
            /// lowered in the finally block.
            /// </summary>
            public int processingCount;
            /// <summary>
            /// Shared Outlook application used to resolve MailId in the archive and command-line
            /// steps. When it is null, those steps skip all Outlook work.
            /// </summary>
            public static Microsoft.Office.Interop.Outlook._Application  outlookApp = null;
            /// <summary>
            /// Folder passed to ApplySettingsAfterArchive as the target for deleting archived
            /// messages.
            /// </summary>
            public static Microsoft.Office.Interop.Outlook.MAPIFolder outlookDeleteFolder = null;
            /// <summary>
            /// Folder the messages come from. It is used as the start for moving archived items,
            /// for the Sent Items comparisons and for the %OL NAME% and %OL PATH% variables.
            /// </summary>
            public static Microsoft.Office.Interop.Outlook.Folder outlookCurrentFolder = null;            
            public List<Job> Jobs = new List<Job>();
            /// <summary>
            /// Result paths of jobs that reached archived, added under the list's own lock.
            /// </summary>
            public List<string> pdfResults = new List<string>();                        
            /// <summary>
            /// Maps an input file path to its error message. The first error for a path is kept and
            /// later ones are dropped.
            /// </summary>
            public Dictionary<string, string> errorResults = new Dictionary<string, string>();
            /// <summary>
            /// Maps each worker thread to a phase: 0 while it runs the loop, 1 while it handles a
            /// downloaded job. The entry is removed when the worker leaves ProcessJobs.
            /// </summary>
            public Dictionary<Thread, int > threads = new Dictionary<Thread, int>();             
            /// <summary>
            /// Uploaded service ids mapped to their input file paths and shared by all Processing
            /// instances. An id is added after upload, removed after the command line or the
            /// archive cleanup, and the file at JobsFilePath is rewritten after every change.
            /// </summary>
            public static Dictionary<string, string> JobIds = new Dictionary<string, string>();
            /// <summary>
            /// Ids whose downloaded file was kept because DoNotDeleteTemp is set, mapped to that
            /// file's path and mirrored to JobsToDeleteFilePath.
            /// </summary>
            public static Dictionary<string, string> JobIdsToDeleteAfterCommandline = new Dictionary<string, string>();
            public static string JobsFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver"), "JobIDS.TXT");
            public static string JobsToDeleteFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver"), "JobIDSToDelete.TXT");

            /// <summary>
            /// Checked at the top of each pass. When set, each worker ends after its current step
            /// and raises a finished event unless Silent is set.
            /// </summary>
            public bool stopping;
            /// <summary>
            /// Suppresses every status event from this instance, including the final finished
            /// event.
            /// </summary>
            public bool Silent;
            /// <summary>
            /// The prompt is asked while deletedWithConfirmation is 0. After a No the count stays 0
            /// and the next message asks again. After a Yes the count rises, and every later
            /// message in the process is deleted without asking.
            /// </summary>
            private static bool deleteWithConfirmation=false;
            private static int deletedWithConfirmation = 0;

            /// <summary>
            /// Keeps the caller's list rather than copying it, so the caller and the workers share
            /// it, and GetNextJob removes finished and failed jobs from it.
            /// </summary>
            public Processing(List<Job> jobs)
            {
                Jobs = jobs;
            }

            /// <summary>
            /// Job status codes that the conversion server's GetStatus returns.
            /// </summary>
            public enum JobStatuses
            {
                Pending = 0,
                Loaded = 1,
                Queued1 = 2,
                Queued2 = 3,
                Converted = 4,
                Downloaded = 5,
                Error = 6,
                NotExitError = 7
            }
           

            /// <summary>
            /// Applies the post-archive settings to an Outlook message, and only when
            /// BackgroundProcessing is off. Without DeleteArchivedEmails the category is added and
            /// the item moved; with it the item is moved to deletedFolder. Each action's failure is
            /// caught on its own.
            /// </summary>
            public static void ApplySettingsAfterArchive(ProcessingSettings settings, MailItem mailItem, MAPIFolder deletedFolder, Folder currentMailFolder, int transactionID)
            {
                if (settings == null)
                {
                    return;
                }

                if (!settings.BackgroundProcessing)
                {
                    if (!settings.DeleteArchivedEmails)
                    {
                        // Marks the item as archived
                        try
                        {
                            // The category is put in front of the existing ones unless the
                            // Categories text already contains it as a substring. Example:
                            // existing Blue with category Archived gives Archived, Blue.
                            if (settings.MarkArchivedItems && settings.SelectedCategory.Length > 0)
                            {
                                if (mailItem.Categories == null)
                                {
                                    mailItem.Categories = settings.SelectedCategory;
                                }
                                else if (!mailItem.Categories.Contains(settings.SelectedCategory))
                                {
                                    mailItem.Categories = string.Format("{0}, {1}", settings.SelectedCategory, mailItem.Categories);
                                }
                                mailItem.Save();

                                Utils.WriteLog(transactionID, true, "\"" + mailItem.Subject + "\";" + Resources.msgArchived, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);

                            }
                        }
                        catch
                        {
                        }

                        // Moves the item
                        try
                        {
                            if (settings.MoveToEmailFolder && settings.ArchiveEmailFolder.Length > 0)
                            {
                                // The folder setting is split on backslashes and its first segment
                                // is skipped. The walk starts at
                                // settings.GetDefaultFolder(currentMailFolder) and descends one
                                // level per remaining segment by exact name. A segment with no
                                // match leaves the current folder unchanged, the next segment is
                                // looked up in it, and the item goes to wherever the walk ends.
                                var folders = settings.ArchiveEmailFolder.Split(new string[] { "\\" },StringSplitOptions.RemoveEmptyEntries);
                                MAPIFolder archiveMailFolder = null;
                                var currentFolder = settings.GetDefaultFolder(currentMailFolder);
                                if (folders.Length > 0)
                                {
                                    for (var x = 1; x < folders.Length; x++)
                                    {
                                        var fold = currentFolder.Folders;
                                        if (fold.Count> 0)
                                        {                                            
                                            foreach (Folder folder in fold)
                                            {
                                                if (folder.Name == folders[x])
                                                {
                                                    currentFolder = folder;
                                                    break;
                                                }                                                
                                            }
                                        }
                                    }
                                }
                                archiveMailFolder = currentFolder;
                                if (archiveMailFolder != null)
                                {
                                    // The move is logged only when it happened; a failed move
                                    // is logged as an error.
                                    try
                                    {
                                        mailItem.Move(archiveMailFolder);
                                        Utils.WriteLog(transactionID, true, "\"" + mailItem.Subject + "\";" + Resources.msgMoved + " " + archiveMailFolder.FolderPath, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.WriteLog(transactionID, false, "\"" + mailItem.Subject + "\";" + ex.Message, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Deletes the item
                    try
                    {
                        // With DeleteWithConfirmation the Yes/No answer applies as described at
                        // deleteWithConfirmation. Without it the item is saved and moved at once,
                        // and an error is shown to the user instead of being logged.
                        if (settings.DeleteArchivedEmails)
                        {
                            if (settings.DeleteWithConfirmation)
                            {
                                if (deletedWithConfirmation == 0)
                                {
                                    deleteWithConfirmation = Utils.AskYesNo(Resources.deleteArchivedMail, MessageBoxDefaultButton.Button1);
                                }
                                if (deleteWithConfirmation)
                                {
                                    deletedWithConfirmation++;
                                    try
                                    {
                                        // The item is saved before it is moved to the deleted
                                        // items folder passed in. The deletion is logged only when
                                        // it happened; a failed move is logged as an error.
                                        mailItem.Save();
                                        mailItem.Move(deletedFolder);
                                        Utils.WriteLog(transactionID, true, "\"" + mailItem.Subject + "\";" + Resources.msgDeleted, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.WriteLog(transactionID, false, "\"" + mailItem.Subject + "\";" + ex.Message, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    mailItem.Save();
                                    mailItem.Move(deletedFolder);
                                }
                                catch(Exception x)
                                {
                                    // Errors on this path go to Utils.DisplayError and are not
                                    // written to the log.
                                    Utils.DisplayError("", x);
                                }                                    
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Reads lines of the form id;path into a new dictionary. Lines that do not split into
            /// exactly two non-empty parts, such as a path containing a semicolon, are skipped, and
            /// for a repeated id the first line wins. A missing file gives an empty dictionary, and
            /// a read error gives the entries read so far.
            /// </summary>
            public static Dictionary<string, string> GetJobIDSFromFile(string jobIDSFilePath)
            {
                var jobIDS = new Dictionary<string, string>();
                var line = "";
                if (File.Exists(jobIDSFilePath))
                {
                    try
                    {
                        using (var sr = new StreamReader(jobIDSFilePath))
                        {
                            while ((line = sr.ReadLine()) != null)
                            {
                                var parts = line.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                if (parts != null && parts.Length == 2 && !jobIDS.ContainsKey(parts[0]))
                                { 
                                    jobIDS.Add(parts[0], parts[1]);
                                }
                            }                                                       
                            sr.Close();
                        }
                    }
                    catch
                    {
                    }
                }
                return jobIDS;
            }

            /// <summary>
            /// Rewrites the whole file from the dictionary under the dictionary's lock, creating
            /// the folder first. Write errors are ignored, so a failure part-way can leave fewer
            /// lines on disk than entries in memory.
            /// </summary>
            private static void WriteJobIDSToFile(Dictionary<string, string> jobIDS, string jobIDSFilePath)
            {
                try
                {
                    lock (jobIDS)
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(jobIDSFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(jobIDSFilePath));
                        }
                        using (var sw = new StreamWriter(jobIDSFilePath))
                        {
                            foreach (var jobID in jobIDS.Keys)
                            {
                                sw.WriteLine(jobID + ";" + jobIDS[jobID]);
                            }
                            sw.Close();
                        }
                    }                                        
                }
                catch
                {
                    
                }
            }

            /// <summary>
            /// Adds the id only when it is absent, so a repeated id keeps its first path. The file
            /// rewrite runs after the lock is released and takes the lock again, so each concurrent
            /// caller writes the full current contents.
            /// </summary>
            public static void AddJobIDToList(Dictionary<string, string> jobIDS, string jobIDSFilePath, string jobID, string jobFilePath)
            {
                try
                {
                    lock (jobIDS) { 
                    if (!jobIDS.ContainsKey(jobID))
                    {
                        jobIDS.Add(jobID, jobFilePath);
                    }
                    }
                    WriteJobIDSToFile(jobIDS, jobIDSFilePath);
                }
                catch
                {

                }
            }

            /// <summary>
            /// Removes the id when present and rewrites the file even when nothing was removed.
            /// </summary>
            public static void DeleteJobIDFromList(Dictionary<string, string> jobIDS, string jobIDSFilePath, string jobID)
            {
                try
                {                    
                    lock (jobIDS)
                    {
                        if (jobIDS.ContainsKey(jobID))
                        {
                            jobIDS.Remove(jobID);
                        }                    
                    }
                    WriteJobIDSToFile(jobIDS, jobIDSFilePath);
                }
                catch
                {

                }
            }
            /// <summary>
            /// Drops finished and failed jobs, then returns the first job not already being
            /// processed, marked as being processed before the lock is released, so no other
            /// thread takes it too. processingFinished is set only when the list is already empty
            /// on entry.
            /// </summary>
            public Job GetNextJob()
            {
                lock (Jobs)
                {
                    if (Jobs.Count == 0)
                    {
                        processingFinished = true;
                        return null;
                    }

                    // removes finished/removed
                    var jobsToRemove = new List<Job>();
                    foreach (var jbRem in Jobs)
                    {
                        if (jbRem.Status == Job.JobStatus.error || jbRem.Status == Job.JobStatus.finished)
                        {
                            jobsToRemove.Add(jbRem);
                        }
                    }
                    foreach (var jbRem2 in jobsToRemove)
                    {
                        Jobs.Remove(jbRem2);
                    }

                    // returns next job
                    foreach (var jb in Jobs)
                    {
                        // Jobs are scanned in list order, so each worker takes the first job
                        // nobody holds. A job waiting for conversion is handed out again on every
                        // pass so its status can be polled.
                        if (!jb.IsProcessing && jb.Status != Job.JobStatus.finished)
                        {
                            jb.IsProcessing = true;
                            return jb;
                        }
                    }
                    return null;
                }
            }


            /// <summary>
            /// Raised on worker threads, not on the UI thread, so handlers that touch forms have to
            /// marshal to the UI thread themselves.
            /// </summary>
            public event EventHandler<JobEventArgs> UpdateStatusEvent;

            /// <summary>
            /// The delegate is copied before the null test, so a handler removed in the meantime
            /// cannot cause a call on null. Exceptions from handlers are swallowed so they cannot
            /// stop a worker.
            /// </summary>
            protected virtual void OnUpdateStatusEvent(JobEventArgs e)
            {
                try
                {
                    EventHandler<JobEventArgs> handler = UpdateStatusEvent;
                    if (handler != null)
                    {
                        handler(this, e);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Sets the worker thread's UI culture from the Office UILanguage registry value, so
            /// localized resource texts in logs and events follow it. The versioned
            /// LanguageResources keys are tried under the current user and then the local machine,
            /// in the listed order. When no key or value is found, the culture is left unchanged.
            /// </summary>
            private void SetLanguageThread()
            {
                try
                { 
                    // Gets the UI culture lang from office
                    var lang = 1033;

                    var key = "Software\\Microsoft\\Office\\15.0\\Common\\LanguageResources";
                    var registryKey = Registry.CurrentUser.OpenSubKey(key);
                    if (registryKey == null)
                    {
                        key = "Software\\Microsoft\\Office\\15.0\\Common\\LanguageResources";
                        registryKey = Registry.LocalMachine.OpenSubKey(key);
                        if (registryKey == null)
                        {
                            key = "Software\\Microsoft\\Office\\14.0\\Common\\LanguageResources";
                            registryKey = Registry.CurrentUser.OpenSubKey(key);
                            if (registryKey == null)
                            {
                                key = "Software\\Microsoft\\Office\\14.0\\Common\\LanguageResources";
                                registryKey = Registry.LocalMachine.OpenSubKey(key);
                                if (registryKey == null)
                                {
                                    key = "Software\\Microsoft\\Office\\12.0\\Common\\LanguageResources";
                                    registryKey = Registry.CurrentUser.OpenSubKey(key);
                                    if (registryKey == null)
                                    {
                                        key = "Software\\Microsoft\\Office\\12.0\\Common\\LanguageResources";
                                        registryKey = Registry.LocalMachine.OpenSubKey(key);
                                    }
                                }
                            }
                        }

                    }

                    if (registryKey != null && registryKey.GetValue("UILanguage") != null)
                    {
                        // The value is cast straight to int, so a value of another registry type
                        // throws, and the catch leaves the culture unchanged.
                        lang = (int)registryKey.GetValue("UILanguage");
                        registryKey.Close();
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                    }
                }
                catch
                {
                    
                }
                
            }

            /// <summary>
            /// Worker loop. Each pass claims one job with GetNextJob, advances it by a single stage
            /// and releases it, so a job takes several passes, possibly on different threads. The
            /// loop ends when GetNextJob finds the list empty or when stopping is set.
            /// </summary>
            public void ProcessJobs()                
            {
                processingCount++;
                lock (threads)
                {
                    // Registers this thread in phase 0 before any job work. The finally block
                    // removes it even when the loop throws.
                    threads[Thread.CurrentThread] = 0;
                }
                try
                {
                    // language for current thread
                    SetLanguageThread();

                    while (!processingFinished)
                    {
                        if (stopping)
                        {
                            if (Silent)
                            {
                                break;
                            }
                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = "", Label = "", Status = "", MessageError = "", ProcessFinished = true });
                            break;
                        }

                        // The one-second pause comes before each claim, so every stage change,
                        // including the first upload, waits at least that long.
                        Thread.Sleep(1000);                        
                        var job = GetNextJob();

                        // Workers that find processingFinished already set at the loop condition
                        // leave without an event. Only a worker that sees it here, right after its
                        // own claim, raises the finished event, unless Silent is set.
                        if (processingFinished)
                        {
                            if (Silent)
                            {
                                break;
                            }
                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = "", Label = "", Status = "", MessageError = "", ProcessFinished = true });
                            break;
                        }

                        if (job != null)
                        {
                            var downloadStatus = 0;
                            var returnMessage = "";

                            // Already set by GetNextJob. It is cleared either at a continue after
                            // a failure or at the end of the pass.
                            job.IsProcessing = true;
                            if (job.Status == Job.JobStatus.loaded)
                            {
                                if (!Silent)
                                {
                                    OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Loaded", MessageError = job.MessageError, ProcessFinished = false });
                                }

                                var ext = Path.GetExtension(job.FilePath).ToLower().TrimStart('.');
                                var settingsName = job.ProcessingSettings.ConversionProfile.Length > 0 ? job.ProcessingSettings.ConversionProfile : "";
                                
                                var data = new UploadJobData() { Ext = ext, SettingsName = settingsName, MaxPages = 0,
                                    Label = job.ResultPdfFilePath, FilePath = job.FilePath, Priority = job.ProcessingSettings.Priority,
                                    ProcessingSettings = job.ProcessingSettings
                                };

                                // Upload job
                                try
                                {
                                    ServiceReference1.JobResult jobResult = null;
                                    job.IsBusy = true;
                                    try
                                    {
                                        // The whole input file is read into memory and sent in one
                                        // call. A read or service error leaves jobResult null, and
                                        // the exception text becomes the message.
                                        jobResult = job.ProcessingSettings.Client.UploadJobEx5(data.Ext, data.SettingsName, data.MaxPages, data.AdditionalOutput, data.Label,data.Priority, File.ReadAllBytes(data.FilePath));                                        
                                    }
                                    catch (Exception ex)
                                    {
                                        returnMessage = ex.Message;
                                    }
                             
                                    // The upload counts only when there is a job GUID and at least
                                    // one page. Otherwise the job fails with the service's Errors
                                    // text, or with the exception text when no result came back.
                                    if (jobResult != null && !string.IsNullOrEmpty(jobResult.JobGuid) && jobResult.PageCount > 0)
                                    {
                                        job.JobId = jobResult.JobGuid;                                        
                                        // The id is stored in JobsFilePath right after the upload,
                                        // so it is on disk for as long as the job is in progress.
                                        AddJobIDToList(JobIds, JobsFilePath, jobResult.JobGuid, job.FilePath);
                                        Utils.WriteLog(job.TransactionId, true, "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + Resources.uploaded, job.ProcessingSettings.DestinationLogFolder, job.ProcessingSettings.DestinationLogFilename, job.ProcessingSettings.CreateLog);
                                        if (!Silent)
                                        {
                                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.uploaded, MessageError = job.MessageError, ProcessFinished = false });
                                        }

                                        Utils.WriteLog(job.TransactionId, true, "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + Resources.startConversion, job.ProcessingSettings.DestinationLogFolder, job.ProcessingSettings.DestinationLogFilename, job.ProcessingSettings.CreateLog);
                                        if (!Silent)
                                        {
                                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.converting, MessageError = "", ProcessFinished = false });
                                        }

                                    }
                                    else
                                    {
                                        try
                                        {
                                            if (jobResult != null)
                                            {
                                                returnMessage = jobResult.Errors;
                                            }
                                            job.MessageError = returnMessage;
                                            job.Status = Job.JobStatus.error;
                                            job.ProcessJobError(returnMessage);
                                            lock (errorResults)
                                            {
                                                if (!errorResults.ContainsKey(job.FilePath))
                                                {
                                                    errorResults.Add(job.FilePath, returnMessage);
                                                }
                                            }
                                            if (!Silent)
                                            { 
                                                OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        // The claim is released and the loop moves on. The job is
                                        // now in error, so the next GetNextJob call drops it.
                                        job.IsProcessing = false;
                                        continue;
                                    }
                                    job.IsBusy = false;
                                }
                                catch
                                {
                                }

                                // Update last time 
                                job.LastStatusCheck = DateTime.Now;
                                // The poll timer starts here, so the first status check happens no
                                // sooner than two seconds later, on a later pass.
                                job.Status = Job.JobStatus.uploaded;
                            }
                            else if (job.Status == Job.JobStatus.uploaded)
                            {
                                // Checks status
                                var elapsed = DateTime.Now - job.LastStatusCheck;
                                // Polls at most once every two seconds per job. A pass that comes
                                // earlier only releases the claim and leaves the job unchanged.
                                if (elapsed.TotalMilliseconds > 2000)
                                {
                                    try
                                    {                                        
                                        // Update job info
                                        downloadStatus = job.ProcessingSettings.Client.GetStatus(job.JobId);
                                        // The job record is fetched too, but it is read only for
                                        // its Errors text when the job fails.
                                        var jobInfo = job.ProcessingSettings.Client.GetJob(job.JobId);
                                        // A status above Downloaded is handled as a failure and Converted as
                                        // conversion done. Any other value keeps the job waiting
                                        // in uploaded.
                                        if (downloadStatus > (int)JobStatuses.Downloaded)
                                        {
                                            try
                                            {
                                                if (jobInfo != null)
                                                {
                                                    returnMessage = jobInfo.Errors;
                                                }
                                                job.MessageError = returnMessage;
                                                job.Status = Job.JobStatus.error;
                                                job.ProcessJobError(returnMessage);
                                                lock (errorResults)
                                                {
                                                    if (!errorResults.ContainsKey(job.FilePath))
                                                    {
                                                        errorResults.Add(job.FilePath, returnMessage);
                                                    }
                                                }
                                                if (!Silent)
                                                {
                                                    OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            job.IsProcessing = false;
                                            continue;
                                        }
                                        if (downloadStatus == (int)JobStatuses.Converted)
                                        {
                                            job.Status = Job.JobStatus.converted;
                                            Utils.WriteLog(job.TransactionId, true, "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + Resources.endConversion, job.ProcessingSettings.DestinationLogFolder, job.ProcessingSettings.DestinationLogFilename, job.ProcessingSettings.CreateLog);
                                            if (!Silent)
                                            {
                                                OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.converted, MessageError = job.MessageError, ProcessFinished = false });
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // The timer is reset after any poll that did not fail the job,
                                    // including one that threw, so a failing service is asked
                                    // again two seconds later.
                                    job.LastStatusCheck = DateTime.Now;
                                }
                            }
                            else if (job.Status == Job.JobStatus.converted)
                            {
                                // Download file
                                var downloadResult = job.DownloadFileJob();
                                // Success needs both a path and a message from DownloadFileJob.
                                // Its failure result has an empty path, which fails the job and
                                // moves its files to the error folder.
                                if (downloadResult.Key.Length>0 && downloadResult.Value.Length > 0)
                                {
                                    job.Status = Job.JobStatus.downloaded;
                                    Utils.WriteLog(job.TransactionId, true, "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": "+ downloadResult.Value, job.ProcessingSettings.DestinationLogFolder, job.ProcessingSettings.DestinationLogFilename, job.ProcessingSettings.CreateLog);
                                    if (!Silent)
                                    {
                                        OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.downloaded, MessageError = job.MessageError, ProcessFinished = false });
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        returnMessage = downloadResult.Value;
                                        job.MessageError = returnMessage;
                                        job.Status = Job.JobStatus.error;
                                        job.ProcessJobError(returnMessage);
                                        lock (errorResults)
                                        {
                                            if (!errorResults.ContainsKey(job.FilePath))
                                            {
                                                errorResults.Add(job.FilePath, returnMessage);
                                            }
                                        }
                                        if (!Silent)
                                        {
                                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    job.IsProcessing = false;
                                    continue;
                                }
                            }
                            else if (job.Status == Job.JobStatus.downloaded)
                            {
                                lock (threads)
                                {
                                    // Marks this thread as handling a downloaded job until the
                                    // stage ends without error.
                                    threads[Thread.CurrentThread] = 1;
                                }
                                var exitCode = 0;
                                // The command-line branch is entered for ARCHIVE whatever
                                // SendByEmail says, and for MERGED_PDF only when SendByEmail is
                                // false, because && binds tighter than ||.
                                try
                                {
                                    // Commandline only apply to "ARCHIVE", or "MERGED_PDF" if don't send the file by mail
                                    if (job.ConversionType == "ARCHIVE" || job.ConversionType == "MERGED_PDF" && !job.SendByEmail)
                                    {
                                        // With the command line in use, the program must exist and
                                        // end in .exe after variable expansion. If not, the job fails
                                        // here: the archive step below does not take these jobs.
                                        var path = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(job.ProcessingSettings.ProcessExe));
                                        // ProcessExe is expanded through
                                        // Utils.FolderPathFromVariables and then through
                                        // environment variables. The .exe test ignores case.
                                        if (job.ProcessingSettings.UseCommandline && File.Exists(path) && Path.GetExtension(path).ToLower() == ".exe")
                                        {
                                            // The placeholders are filled from the Outlook message
                                            // before the program starts.
                                            var commandlineAndArgs = job.ReplaceCommandlineParams(job.IsAttachment, job.att, job.ProcessingSettings);
                                            if (path.Length > 0 && File.Exists(path))
                                            {
                                                if (job.ProcessingSettings.SequentialCall)
                                                {           
                                                    // With SequentialCall, runs from all workers are
                                                    // serialized on the shared Job lock; otherwise they
                                                    // run at the same time.
                                                    exitCode = job.RunExternalExeSequential(path, commandlineAndArgs);
                                                }
                                                else
                                                {
                                                    exitCode = job.RunExternalExe(path, commandlineAndArgs);                                                    
                                                }
                                                // Only exit code 0 deletes the downloaded file and
                                                // the input, config and attachment files. Any other
                                                // code leaves them in place.
                                                if (exitCode == 0)
                                                {
                                                    if (!Silent)
                                                    {
                                                        OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.processed, MessageError = job.MessageError, ProcessFinished = false });
                                                    }

                                                    // Deletes converted file
                                                    try
                                                    {
                                                        // The file is looked up as DownloadFileJob named it.
                                                        // With DoNotDeleteTemp it is recorded in the separate
                                                        // list for later deletion instead of being deleted
                                                        // now.
                                                        var filePathInProgram = Path.Combine(Job.tempDownloadDestinationPath, job.JobId + Path.GetExtension(job.ResultPdfFilePath));
                                                        if (job.ProcessingSettings.DoNotDeleteTemp)
                                                        {
                                                            AddJobIDToList(JobIdsToDeleteAfterCommandline, JobsToDeleteFilePath, job.JobId, filePathInProgram);
                                                        }
                                                        else if(File.Exists(filePathInProgram))
                                                        {
                                                            File.Delete(filePathInProgram);    
                                                        }                                                        
                                                        job.DeleteFilesJob();
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }
                                                // A negative exit code reports a command line error.
                                                // The job is still marked finished and its id leaves
                                                // the ids file whatever the exit code.
                                                DeleteJobIDFromList(JobIds, JobsFilePath, job.JobId);
                                                if (exitCode < 0)
                                                {
                                                    if (!Silent)
                                                    {
                                                        OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.errorCommandline, MessageError = job.MessageError, ProcessFinished = false });
                                                    }
                                                }

                                                // Update status
                                                job.Status = Job.JobStatus.finished;
                                                // Written as a success entry together with the exit
                                                // code, whatever its value.
                                                Utils.WriteLog(job.TransactionId, true, "\"" + job.OriginalFilename + "\";" + job.Format(path, commandlineAndArgs) + ";" + Resources.finishExitCode + " = " + exitCode, job.ProcessingSettings.DestinationLogFolder, job.ProcessingSettings.DestinationLogFilename, job.ProcessingSettings.CreateLog);
                                            }
                                        }
                                        else if (job.ProcessingSettings.UseCommandline)
                                        {
                                            // The message carries the expanded program path
                                            // through Format, and the catch below turns it into
                                            // the job's error message.
                                            throw new FileNotFoundException(Resources.errorOSExecuting + ";" + job.Format(path, null), path);
                                        }
                                    }

                                    // The file doesn't have to be archived if it must be sent by email or if it must be processed by commandline
                                    if (!job.ProcessingSettings.UseCommandline || 
                                        job.ProcessingSettings.UseCommandline && job.ConversionType == "PDF" ||
                                        job.ProcessingSettings.UseCommandline && job.ConversionType == "MERGED_PDF" && job.SendByEmail)
                                    {                                
                                        // Archiving runs when no command line is used, or with one
                                        // for PDF, or for MERGED_PDF sent by email. ARCHIVE jobs
                                        // that ran the command line were already set to finished
                                        // above and do not reach this branch.
                                        var archiveResult = job.ArchiveFileJob();
                                        // Success needs both a path and a message. The job then
                                        // waits in archived until a later pass deletes its input
                                        // files.
                                        if (archiveResult.Key.Length>0 && archiveResult.Value.Length > 0)
                                        {
                                            job.Status = Job.JobStatus.archived;
                                            lock (pdfResults)
                                            {
                                                // Records the result path, which may be the numbered
                                                // variant ArchiveFileJob chose.
                                                pdfResults.Add(job.ResultPdfFilePath);
                                            }
                                            if (!Silent)
                                            {
                                                OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = Resources.archived, MessageError = job.MessageError, ProcessFinished = false });
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                returnMessage = archiveResult.Value;
                                                job.MessageError = returnMessage;
                                                job.Status = Job.JobStatus.error;
                                                job.ProcessJobError(returnMessage);
                                                lock (errorResults)
                                                {
                                                    if (!errorResults.ContainsKey(job.FilePath))
                                                    {
                                                        errorResults.Add(job.FilePath, returnMessage);
                                                    }
                                                }
                                                if (!Silent)
                                                {
                                                    OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            job.IsProcessing = false;
                                            continue;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception in the downloaded stage, including the
                                    // missing-program error, fails the job and moves its files to
                                    // the error folder.
                                    try
                                    {
                                        returnMessage = ex.Message;
                                        job.MessageError = returnMessage;
                                        job.Status = Job.JobStatus.error;
                                        job.ProcessJobError(returnMessage);
                                        lock (errorResults)
                                        {
                                            if (!errorResults.ContainsKey(job.FilePath))
                                            {
                                                errorResults.Add(job.FilePath, returnMessage);
                                            }
                                        }
                                        if (!Silent)
                                        {
                                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    job.IsProcessing = false;
                                    continue;
                                }


                                lock (threads)
                                {
                                    // Back to phase 0 after a downloaded stage that did not end in
                                    // an error.
                                    threads[Thread.CurrentThread] = 0;
                                }
                            }
                            else if (job.Status == Job.JobStatus.archived)
                            {
                                // The id leaves the persisted list before the files are deleted,
                                // so a failed delete still removes it.
                                DeleteJobIDFromList(JobIds, JobsFilePath, job.JobId);                               
                                // A failed delete fails the job even though the archive was
                                // already written. ProcessJobError then moves whatever input files
                                // remain into the error folder.
                                var deleteresult = job.DeleteFilesJob();
                                if (deleteresult.Length>0)
                                {
                                    try
                                    {
                                        returnMessage = deleteresult;
                                        job.MessageError = returnMessage;
                                        job.Status = Job.JobStatus.error;
                                        job.ProcessJobError(returnMessage);
                                        lock (errorResults)
                                        {
                                            if (!errorResults.ContainsKey(job.FilePath))
                                            {
                                                errorResults.Add(job.FilePath, returnMessage);
                                            }
                                        }
                                        if (!Silent)
                                        {
                                            OnUpdateStatusEvent(new JobEventArgs() { GuidJob = job.InternalGuid, Label = job.ResultPdfFilePath, Status = "Error", MessageError = job.MessageError, ProcessFinished = false });
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    job.IsProcessing = false;
                                    continue;
                                }          
                                // The next GetNextJob call removes the finished job from the list.
                                job.Status = Job.JobStatus.finished;                                
                            }
                            // Releases the claim at the end of every pass that did not take a
                            // continue path.
                            job.IsProcessing = false;
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Deregisters the thread and lowers processingCount even after an exception,
                    // which the empty catch above has already swallowed.
                    lock (threads)
                    {
                        threads.Remove(Thread.CurrentThread);
                    }
                    processingCount--;
                }
            }

        }
        #endregion
    }
}
