/*
 * Holds one file's job as it passes through a remote client reached via ParentFolder.Client, and
 * moves the file and its outputs through the file system. The constructor fills the fields from an
 * XML config file. DownloadFileJob then writes the first result into the shared download folder,
 * named JobId plus an extension. ArchiveFileJob finds that file by JobId plus the extension of
 * ResultPdfFilePath and copies it to its final place. It also carries over attachments, Outlook
 * settings, command-line parameters and metadata, then clears the attachment folders.
 * ProcessJobError and DeleteFilesJob clean up on failure or cancel, and ArchiveFileJob changes
 * ResultPdfFilePath for every later step.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PrepareFilesForProcessing;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace PrepareFilesForProcessing.Batch
{
    public class Job
    {
        /// <summary>
        /// Length limit for archive paths: attachment targets at or above it go through
        /// ReduceFilePath, and ReduceFilePath shortens until the path is below it.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Static, so every job writes into the same folder under the common application data
        /// folder; file names stay apart only because each is built from its own JobId.
        /// </summary>
        public static string tempDownloadDestinationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver\\Downloads");
        /// <summary>
        /// Not read by the constructor and empty until assigned; it names the download file and is
        /// sent to the client.
        /// </summary>
        public string JobId = "";
        public DateTime LastStatusCheck = DateTime.Now;
        public JobsFolder ParentFolder;
        /// <summary>
        /// Read from TRANSACTIONID and passed to every log write for this job.
        /// </summary>
        public int TransactionId;

        /// <summary>
        /// Cleared only by the constructor, when reading the config throws.
        /// </summary>
        public bool IsValid = true;
        public string OriginalFilename = "";
        public string FilePath = "";
        public string FileExtension = "";
        public string ResultPdfFilePath = "";
        public string MailId = "";
        /// <summary>
        /// Semicolon-separated attachment paths; empty entries are skipped wherever the list is
        /// split.
        /// </summary>
        public string AttachmentPaths = "";
        public string ConversionType = "";
        public int Priority = 5;
        /// <summary>
        /// These defaults stay in place unless the config holds exactly one matching element.
        /// </summary>
        public ProcessingSettings ProcessingSettings = new ProcessingSettings();
        public Metadata CmdParams = new Metadata();
        public List<Metadata> Metadatas = new List<Metadata>();
        public enum JobStatus
        {
            loaded,
            uploaded,
            converted,
            downloaded,
            archived,
            finished,
            error,
            cancelled
        }
        /// <summary>
        /// Starts as loaded, the first member, because an enum field defaults to zero.
        /// </summary>
        public Job.JobStatus Status;
        public bool IsProcessing = false;
        public bool Removed = false;
        public bool Overwrite = false;
        public bool IsAttachment = false;


        /// <summary>
        /// Returns true when name is free: no entry in names has the same file name without
        /// extension, compared in lower case, so the folder and extension are both ignored. For
        /// example, "C:\Out\Report.pdf" against "D:\x\report.msg" gives "report" twice and returns
        /// false. A null list always returns true.
        /// </summary>
        internal bool CheckName(string name, string[] names)
        {
            if (names != null)
            {
                foreach (string str in names)
                {
                    if (Path.GetFileNameWithoutExtension(str.ToLower()) == Path.GetFileNameWithoutExtension(name.ToLower()))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shortens path below root one path segment at a time, starting with the file name (the
        /// last segment) and moving toward root. Within a segment it drops one character per pass
        /// and rebuilds the path from root, the other original segments and the extension. This
        /// goes on while the path is at least MAX_PATH or its name clashes with a file in the
        /// target folder. It stops at the first segment that leaves the path short enough. Any
        /// exception ends the work, and the path as far as it got is returned.
        /// </summary>
        internal string ReduceFilePath(string root, string path)
        {
            string result = path;
            try
            {
                string result_path = result.Substring(root.Length);
                string file_ext = Path.GetExtension(result_path);
                // The extension is cut off here and added back at every rebuild, so only folder
                // and file-name characters are ever removed.
                result_path = result_path.Substring(0, result_path.Length - file_ext.Length);
                string[] result_parts = result_path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                string[] dirFiles = null;
                List<string> dirs = new List<string>();
                for (int i = result_parts.Length - 1; i >= 0; i--)
                {
                    string short_name = result_parts[i];
                    try
                    {
                        // The folder may not exist yet; the exception is ignored and dirFiles
                        // keeps its previous value, null on the first pass, where CheckName treats
                        // the name as free.
                        dirFiles = Directory.GetFiles(Path.GetDirectoryName(result), "*.*");
                    }
                    catch { }

                    // Example: with the file-name segment "LongReport" the passes try "LongRepor",
                    // "LongRepo" and so on, until the full path is below MAX_PATH and no file in
                    // that folder has the same base name.
                    while ((short_name.Length > 1 && result.Length >= MAX_PATH) || (!CheckName(result, dirFiles) && result.Length < MAX_PATH))
                    {
                        short_name = short_name.Substring(0, short_name.Length - 1);

                        result = root + "\\";
                        foreach (string res in result_parts)
                        {
                            if (res != result_parts[i])
                                result += res + "\\";
                            else
                                result += short_name + "\\";
                        }
                        result = result.TrimEnd(new char[] { '\\' }) + file_ext;
                        try
                        {
                            dirFiles = Directory.GetFiles(Path.GetDirectoryName(result), "*.*");
                        }
                        catch { }
                    }
                    // Once the path fits, the remaining higher segments are left untouched.
                    if (result.Length < MAX_PATH)
                        break;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Embedded double quotes are removed rather than escaped, so the value cannot end the
        /// quoted argument early; a KeyVal gives its Value; null becomes "".
        /// </summary>
        private static string QuoteCommandlineValue(object value)
        {
            string text = (value is KeyVal<string, string> pair ? pair.Value : value?.ToString()) ?? "";
            return "\"" + text.Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Replaces each %NAME% placeholder in a command-line template with the matching CmdParams
        /// value, wrapped in quotes by QuoteCommandlineValue. When CmdParams is null the result is
        /// empty. If any step throws, for example on a missing Day, the catch returns the template
        /// with only the placeholders before that point replaced.
        /// </summary>
        public string ReplaceCommandlineParams(string commandlineVariables, bool isAttachment)
        {
            // The %PATH% value is the download's place in the shared folder, built exactly as
            // ArchiveFileJob builds it; ArchiveFileJob deletes that file after copying it.
            string filePath = Path.Combine(tempDownloadDestinationPath, this.JobId + Path.GetExtension(this.ResultPdfFilePath));
            string result = commandlineVariables;
            if (this.CmdParams == null)
                return string.Empty;
            try
            {
                result = result.Replace("%MESSAGE DATE%", QuoteCommandlineValue(this.CmdParams.MessageDate));
                result = result.Replace("%MESSAGE TIME%", QuoteCommandlineValue(this.CmdParams.MessageTime));
                result = result.Replace("%DAY%", QuoteCommandlineValue(this.CmdParams.Day));
                // Pads to two characters: "7" becomes "07", "12" stays, and an empty day becomes
                // "0".
                result = result.Replace("%DAY2%", QuoteCommandlineValue(this.CmdParams.Day.Value.Length == 2 ? this.CmdParams.Day.Value : "0" + this.CmdParams.Day.Value));
                result = result.Replace("%MONTH%", QuoteCommandlineValue(this.CmdParams.Month));
                result = result.Replace("%MONTH2%", QuoteCommandlineValue(this.CmdParams.Month.Value.Length == 2 ? this.CmdParams.Month.Value : "0" + this.CmdParams.Month.Value));
                result = result.Replace("%YEAR%", QuoteCommandlineValue(this.CmdParams.Year));
                // A two-character year stays, an empty year stays empty, and a longer one keeps
                // everything from its third character, so four characters give their last two.
                result = result.Replace("%YEAR2%", QuoteCommandlineValue(this.CmdParams.Year.Value.Length == 2 ? this.CmdParams.Year.Value : (this.CmdParams.Year.Value.Length > 0 ? this.CmdParams.Year.Value.Substring(2) : "")));
                result = result.Replace("%SUBJECT%", QuoteCommandlineValue(this.CmdParams.Subject));
                result = result.Replace("%FROM%", QuoteCommandlineValue(this.CmdParams.From));
                result = result.Replace("%TO ALL%", QuoteCommandlineValue(this.CmdParams.ToAll));
                result = result.Replace("%TO FIRST%", QuoteCommandlineValue(this.CmdParams.ToFirst));
                result = result.Replace("%THREAD ID%", QuoteCommandlineValue(this.CmdParams.ThreadID));
                result = result.Replace("%MESSAGE ID%", QuoteCommandlineValue(this.CmdParams.MessageID));
                result = result.Replace("%ATTACHMENT COUNT%", QuoteCommandlineValue(this.CmdParams.AttachmentCount));
                result = result.Replace("%ATTACHMENT NAMES%", QuoteCommandlineValue(this.CmdParams.AttachmentNames));
                result = result.Replace("%OL NAME%", QuoteCommandlineValue(this.CmdParams.OLName));
                result = result.Replace("%OL PATH%", QuoteCommandlineValue(this.CmdParams.OLPath));
                result = result.Replace("%OL USER%", QuoteCommandlineValue(this.CmdParams.OLUser));
                result = result.Replace("%COUNTER%", QuoteCommandlineValue(this.CmdParams.Counter));
                result = result.Replace("%CONVERSION PROFILE%", QuoteCommandlineValue(this.CmdParams.ConversionProfile));
                result = result.Replace("%USERNAME%", QuoteCommandlineValue(this.CmdParams.Username));
                result = result.Replace("%PATH%", QuoteCommandlineValue(filePath));
                result = result.Replace("%FILENAME%", QuoteCommandlineValue(this.CmdParams.FileName));
                // For MSG or EML exports the mail itself gets that literal type while an
                // attachment uses its own FileType; every other export option gives "PDF".
                if (this.ProcessingSettings.ExportOption == "MSG")
                {
                    if (!isAttachment)
                        result = result.Replace("%FILETYPE%", "\"MSG\"");
                    else
                        result = result.Replace("%FILETYPE%", QuoteCommandlineValue(this.CmdParams.FileType));
                }
                else if (this.ProcessingSettings.ExportOption == "EML")
                {
                    if (!isAttachment)
                        result = result.Replace("%FILETYPE%", "\"EML\"");
                    else
                        result = result.Replace("%FILETYPE%", QuoteCommandlineValue(this.CmdParams.FileType));
                }
                else
                {
                    result = result.Replace("%FILETYPE%", "\"PDF\"");
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Loads the job from its XML config. A missing file or empty path keeps every default and
        /// leaves IsValid true. A load or parse failure sets IsValid false, for example malformed
        /// XML, a non-numeric TRANSACTIONID or an OVERWRITE that is not a boolean. Fields read
        /// before the failure keep their values.
        /// </summary>
        public Job(string configFile, JobsFolder parentFolder)
        {
            try
            {
                this.ParentFolder = parentFolder;
                if (configFile.Length > 0 && File.Exists(configFile))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(configFile);
                    XmlElement rootNode = xmlDoc.DocumentElement;
                    // GetElementsByTagName searches all descendants, not just direct children, so
                    // a same-named tag nested anywhere counts; two matches leave the default.
                    if (rootNode.GetElementsByTagName("TRANSACTIONID") != null && rootNode.GetElementsByTagName("TRANSACTIONID").Count == 1)
                        this.TransactionId = int.Parse(rootNode.GetElementsByTagName("TRANSACTIONID")[0].InnerText.ToString());
                    if (rootNode.GetElementsByTagName("ORIGINAL_FILENAME") != null && rootNode.GetElementsByTagName("ORIGINAL_FILENAME").Count == 1)
                        this.OriginalFilename = rootNode.GetElementsByTagName("ORIGINAL_FILENAME")[0].InnerText;
                    if (rootNode.GetElementsByTagName("FILE_PATH") != null && rootNode.GetElementsByTagName("FILE_PATH").Count == 1)
                        this.FilePath = rootNode.GetElementsByTagName("FILE_PATH")[0].InnerText;
                    if (rootNode.GetElementsByTagName("FILE_EXTENSION") != null && rootNode.GetElementsByTagName("FILE_EXTENSION").Count == 1)
                        this.FileExtension = rootNode.GetElementsByTagName("FILE_EXTENSION")[0].InnerText;
                    if (rootNode.GetElementsByTagName("PDF_PATH") != null && rootNode.GetElementsByTagName("PDF_PATH").Count == 1)
                        this.ResultPdfFilePath = rootNode.GetElementsByTagName("PDF_PATH")[0].InnerText;
                    if (rootNode.GetElementsByTagName("OVERWRITE") != null && rootNode.GetElementsByTagName("OVERWRITE").Count == 1)
                        this.Overwrite = bool.Parse(rootNode.GetElementsByTagName("OVERWRITE")[0].InnerText.ToString());
                    if (rootNode.GetElementsByTagName("MESSAGE_ID") != null && rootNode.GetElementsByTagName("MESSAGE_ID").Count == 1)
                        this.MailId = rootNode.GetElementsByTagName("MESSAGE_ID")[0].InnerText;
                    if (rootNode.GetElementsByTagName("CONFIG_SETTINGS") != null && rootNode.GetElementsByTagName("CONFIG_SETTINGS").Count == 1)
                    {
                        XmlElement settingsXml = (XmlElement)rootNode.GetElementsByTagName("CONFIG_SETTINGS")[0];
                        // The returned settings object replaces the default instance.
                        this.ProcessingSettings = this.ProcessingSettings.GetSettingsFromXml(settingsXml);
                    }
                    if (rootNode.GetElementsByTagName("METADATAS") != null && rootNode.GetElementsByTagName("METADATAS").Count == 1)
                    {
                        XmlElement metadatasXml = (XmlElement)rootNode.GetElementsByTagName("METADATAS")[0];
                        this.Metadatas = Metadata.GetMetadatasFromXml(metadatasXml);
                    }
                    if (rootNode.GetElementsByTagName("CMDPARAMS") != null && rootNode.GetElementsByTagName("CMDPARAMS").Count == 1)
                    {
                        XmlElement cmdParamsXml = (XmlElement)rootNode.GetElementsByTagName("CMDPARAMS")[0];
                        this.CmdParams = Metadata.GetCmdParamsFromXml(cmdParamsXml);
                    }
                    if (rootNode.GetElementsByTagName("ATTACHMENTS_PATH") != null && rootNode.GetElementsByTagName("ATTACHMENTS_PATH").Count == 1)
                        this.AttachmentPaths = rootNode.GetElementsByTagName("ATTACHMENTS_PATH")[0].InnerText;
                    // Convert.ToBoolean accepts "true" or "false" in any case; other text throws
                    // and marks the job invalid.
                    if (rootNode.GetElementsByTagName("IS_ATTACHMENT") != null && rootNode.GetElementsByTagName("IS_ATTACHMENT").Count == 1)
                        this.IsAttachment = Convert.ToBoolean(rootNode.GetElementsByTagName("IS_ATTACHMENT")[0].InnerText);
                    if (rootNode.GetElementsByTagName("CONVERSION_TYPE") != null && rootNode.GetElementsByTagName("CONVERSION_TYPE").Count == 1)
                        this.ConversionType = rootNode.GetElementsByTagName("CONVERSION_TYPE")[0].InnerText;

                }
            }
            catch
            {
                this.IsValid = false;
            }
        }


        /// <summary>
        /// Runs when a job fails and adds one to the shared error count. The source file and its
        /// config go to ParentFolder.ErrorFolder, and the metadata-suffixed result goes to
        /// ProcessingSettings.ErrorFolder. Attachments are copied there under a folder named after
        /// the source, a log line is written, and the attachment folders are deleted. Each step
        /// catches its own failure, so later steps still run. It returns the intended error path of
        /// the source file whether or not the move worked.
        /// </summary>
        public string ProcessJobError(string messageError)
        {
            BatchJobsProcessing.ErrorsCount++;
            string fileMoveName = this.FilePath;
            // Example: ResultPdfFilePath "C:\Out\Mail.pdf" with MetadataType "XML" gives
            // "C:\Out\Mail.pdf.XML".
            string pdfMoveName = this.ResultPdfFilePath + "." + this.ProcessingSettings.MetadataType;
            // The config sits beside the source with only the extension swapped:
            // "C:\Work\Mail.msg" gives "C:\Work\Mail.CONFIG".
            string configMoveName = Path.ChangeExtension(fileMoveName, ".CONFIG");
            string errorFilePath = Path.Combine(this.ParentFolder.ErrorFolder, Path.GetFileName(fileMoveName));
            string errorConfigFilePath = Path.Combine(this.ParentFolder.ErrorFolder, Path.GetFileName(configMoveName));
            string errorPdfFilePath = Path.Combine(this.ProcessingSettings.ErrorFolder, Path.GetFileName(pdfMoveName));

            if (this.ParentFolder.ErrorFolder.Length > 0 && !Directory.Exists(this.ParentFolder.ErrorFolder))
            {
                try
                {
                    Directory.CreateDirectory(this.ParentFolder.ErrorFolder);
                }
                catch { }
            }
            try
            {
                if (File.Exists(fileMoveName))
                {
                    try
                    {
                        File.Move(fileMoveName, errorFilePath);
                    }
                    catch { }
                }
                if (File.Exists(configMoveName))
                {
                    try
                    {
                        // The config gets ERROR_MESSAGE and ERROR_FILE appended and is saved in
                        // place before the move, so the moved copy records the reason and where
                        // the source went. If loading or saving throws, the config stays where it
                        // was.
                        XmlDocument configDocument = new XmlDocument();
                        configDocument.Load(configMoveName);
                        XmlElement rootNode = configDocument.DocumentElement;
                        XmlElement errorMessageNode = configDocument.CreateElement("ERROR_MESSAGE");
                        errorMessageNode.InnerText = messageError;
                        rootNode.AppendChild(errorMessageNode);
                        XmlElement errorFileNode = configDocument.CreateElement("ERROR_FILE");
                        errorFileNode.InnerText = errorFilePath;
                        rootNode.AppendChild(errorFileNode);
                        configDocument.Save(configMoveName);
                        File.Move(configMoveName, errorConfigFilePath);
                    }
                    catch { }
                }
                if (File.Exists(pdfMoveName))
                {
                    try
                    {
                        File.Move(pdfMoveName, errorPdfFilePath);
                    }
                    catch { }
                }
                if (this.AttachmentPaths != null && this.AttachmentPaths.Length > 0)
                {
                    string[] attachs = this.AttachmentPaths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (attachs != null && attachs.Length > 0)
                    {
                        foreach (string attach in attachs)
                        {
                            string subFolder = "";
                            // Finds the source base name in the attachment's folder to keep any
                            // deeper sub-folders. Example: source "C:\Work\Mail.msg" and
                            // attachment "C:\Bg\Mail\inner\a.txt" give index 6 and subFolder
                            // "inner", so the copy goes to ErrorFolder\Mail\inner\a.txt. No match,
                            // or a match at position 0, leaves subFolder empty.
                            int index = Path.GetDirectoryName(attach).IndexOf(Path.GetFileNameWithoutExtension(this.FilePath));
                            if (index > 0 && index < attach.Length)
                                subFolder = Path.GetDirectoryName(attach).Substring(index + Path.GetFileNameWithoutExtension(this.FilePath).Length).TrimStart(Path.DirectorySeparatorChar);
                            string errorAttachPath = Path.Combine(Path.Combine(this.ProcessingSettings.ErrorFolder, Path.GetFileNameWithoutExtension(this.FilePath)), subFolder);
                            if (File.Exists(attach))
                            {
                                try
                                {
                                    Directory.CreateDirectory(errorAttachPath);
                                    // Copied rather than moved; the originals are removed with
                                    // their folder in the finally block.
                                    File.Copy(attach, Path.Combine(errorAttachPath, Path.GetFileName(attach)));
                                }
                                catch { }
                            }
                        }
                    }
                }

                // The log line holds the quoted original file name, the source path carrying
                // FileExtension, and the message.
                Utils.WriteLog(this.TransactionId, false, "\"" + this.OriginalFilename + "\";" + Path.ChangeExtension(this.FilePath, this.FileExtension) + ": " + messageError, this.ParentFolder.DestinationLogFolder, this.ParentFolder.DestinationLogFilename, this.ParentFolder.CreateLog);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // Runs even when an earlier step threw, and only after the attachments were
                    // copied above.
                    DeleteAttachmentsJob();
                }
                catch { }
            }
            return errorFilePath;
        }

        /// <summary>
        /// Downloads the first result of the job into the common download folder as JobId plus the
        /// server's extension, written as the result path writes it when they name the same type
        /// (ArchiveFileJob looks for that name). Returns the file path and a message; an empty path
        /// means failure.
        /// </summary>
        public KeyValuePair<string, string> DownloadFileJob()
        {
            string messageError = "";
            string filePath = "";
            try
            {
                string ext = this.ParentFolder.Client.GetResultExt(this.JobId, 0);
                // Normalises the server's extension: " .pdf " becomes "pdf".
                ext = ext.Trim().Trim(new char[] { '.' }).Trim();
                // Only result index 0 is fetched, the same index used for the extension.
                byte[] sourceBytes = this.ParentFolder.Client.DownloadResult(this.JobId, 0, true);
                if (!Directory.Exists(tempDownloadDestinationPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempDownloadDestinationPath);
                    }
                    catch (Exception ex)
                    {
                        messageError = ex.Message;
                        filePath = "";
                        // Returns early with the folder-creation error and an empty path.
                        return new KeyValuePair<string, string>(filePath, messageError);
                    }
                }
                // The comparison ignores case. ResultPdfFilePath "X.PDF" with server extension
                // "pdf" gives "JobId.PDF"; with "msg" it gives "JobId.msg".
                filePath = Path.Combine(tempDownloadDestinationPath, this.JobId + (string.Equals(Path.GetExtension(this.ResultPdfFilePath), "." + ext, StringComparison.OrdinalIgnoreCase) ? Path.GetExtension(this.ResultPdfFilePath) : "." + ext));
                File.WriteAllBytes(filePath, sourceBytes);
                messageError = PrepareFilesForProcessing.Properties.Resources.downloadedTo + " " + filePath;
            }
            catch (Exception ex)
            {
                messageError = ex.Message;
                filePath = "";
            }
            return new KeyValuePair<string, string>(filePath, messageError);
        }

        /// <summary>
        /// Copies the downloaded result to ResultPdfFilePath, or to the first free numbered name
        /// when Overwrite is off, and stores that name back in ResultPdfFilePath. It then copies
        /// the source and attachments beside it, applies Outlook after-archive settings, repoints
        /// the paths in CmdParams and Metadatas, and writes the metadata file. Returns the archived
        /// path and a message; an empty path means failure. When no download exists both strings
        /// are empty.
        /// </summary>
        public KeyValuePair<string, string> ArchiveFileJob()
        {
            // The download is found by the extension of ResultPdfFilePath, which DownloadFileJob
            // gives it when the server delivered that type.
            string filePath = Path.Combine(tempDownloadDestinationPath, this.JobId + Path.GetExtension(this.ResultPdfFilePath));
            string messageError = "";
            string archivedFile = "";
            string newPath = "";
            if (File.Exists(filePath))
            {
                string filenameOnly = Path.GetFileNameWithoutExtension(this.ResultPdfFilePath);
                string destinationFolder = Path.GetDirectoryName(this.ResultPdfFilePath);
                string ext = Path.GetExtension(this.ResultPdfFilePath);
                try
                {
                    // An empty folder (a bare file name) skips creation; the GetFiles call below
                    // then throws into the catch.
                    if (destinationFolder.Length > 0 && !Directory.Exists(destinationFolder))
                        Directory.CreateDirectory(destinationFolder);

                    // Set before the name search, so if the search throws, the copy below still
                    // runs to this path, and the success message later replaces the error.
                    newPath = this.ResultPdfFilePath;
                    if (!Overwrite)
                    {
                        // Only files with the same extension are listed, so CheckName, which
                        // ignores extensions, compares against files of this type only.
                        string[] files = Directory.GetFiles(destinationFolder, "*" + ext);
                        if (files.Length > 0)
                        {
                            if (!CheckName(newPath, files))
                            {
                                int i = 1;
                                while (true)
                                {
                                    // Example: with "Report.pdf" taken, tries "Report-1.pdf", then
                                    // "Report-2.pdf", until one is free.
                                    newPath = Path.Combine(destinationFolder, filenameOnly + "-" + i.ToString() + ext);
                                    if (CheckName(newPath, files))
                                    {
                                        break;
                                    }
                                    i++;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    messageError = ex.Message;
                    archivedFile = "";
                }
                if (newPath.Length > 0)
                {
                    try
                    {

                        if (File.Exists(filePath))
                        {
                            // Overwriting is allowed here because newPath is either free or
                            // Overwrite was chosen. ResultPdfFilePath is updated so the metadata
                            // file and any later error handling use the final name.
                            File.Copy(filePath, newPath, true);
                            this.ResultPdfFilePath = newPath;
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch { }
                        }
                        archivedFile = newPath;
                        if (this.ProcessingSettings.ExportOption != "PDF" && this.ConversionType == "ARCHIVE")
                        {
                            // The source copy takes the archived name with the source's own
                            // extension, so a result renamed to "Mail-1" gives "Mail-1" plus
                            // FileExtension.
                            string originalFileCopy = Path.ChangeExtension(newPath, this.FileExtension);
                            try
                            {
                                if (File.Exists(this.FilePath))
                                {                                    
                                    File.Copy(this.FilePath, originalFileCopy, Overwrite);
                                }
                            }
                            catch (Exception ex)
                            {
                                messageError = ex.Message;
                                archivedFile = "";
                                // Returns from inside the try; the finally block still runs but,
                                // with archivedFile empty, keeps the attachment folders.
                                return new KeyValuePair<string, string>(archivedFile, messageError);
                            }
                        }


                        if (this.AttachmentPaths != null && this.AttachmentPaths.Length > 0)
                        {
                            string[] attachs = this.AttachmentPaths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string attach in attachs)
                            {
                                if (File.Exists(attach))
                                {
                                    // Moves the attachment's folder from the background folder to
                                    // the archive root and swaps the source base name for the
                                    // archived one. Example: "C:\Bg\Mail\a.txt" with root
                                    // "D:\Arch" and result "Mail-1" gives "D:\Arch\Mail-1\a.txt".
                                    // Both replacements act on every matching substring.
                                    string sameDir = Path.GetDirectoryName(attach).Replace(this.ProcessingSettings.BackgroundProcessingFolder, this.ProcessingSettings.RootArchiveFolder).Replace(Path.GetFileNameWithoutExtension(this.FilePath), Path.GetFileNameWithoutExtension(newPath));
                                    string sameAttach = Path.Combine(sameDir, Path.GetFileName(attach));
                                    if (sameAttach.Length >= MAX_PATH)
                                    {
                                        // Shortening starts below RootArchiveFolder, so the
                                        // archive root itself is never cut.
                                        string newPathChecked = ReduceFilePath(this.ProcessingSettings.RootArchiveFolder, sameAttach);
                                        if (newPathChecked.Length >= MAX_PATH)
                                        {
                                            messageError = PrepareFilesForProcessing.Properties.Resources.pathTooLong;
                                            Utils.WriteLog(this.TransactionId, false, this.OriginalFilename + ";" + sameAttach + ": " + messageError, this.ProcessingSettings.DestinationLogFolder, this.ProcessingSettings.DestinationLogFilename, this.ProcessingSettings.CreateLog);
                                            archivedFile = "";
                                            // Attachments copied before this one stay in the
                                            // archive; the job is reported as failed.
                                            return new KeyValuePair<string, string>(archivedFile, messageError);
                                        }
                                        else
                                        {
                                            sameAttach = newPathChecked;
                                            if (!Directory.Exists(Path.GetDirectoryName(sameAttach)))
                                                Directory.CreateDirectory(Path.GetDirectoryName(sameAttach));
                                        }
                                    }
                                    string directoryAttach = Path.GetDirectoryName(sameAttach);
                                    if (directoryAttach.Length > 0 && !Directory.Exists(directoryAttach))
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(directoryAttach);
                                        }
                                        catch (Exception ex)
                                        {
                                            messageError = ex.Message;
                                            // The loop goes on, and the copy below then throws
                                            // into the outer catch, whose message replaces this
                                            // one.
                                            archivedFile = "";
                                        }
                                    }
                                    // Without Overwrite, copying throws if the attachment already
                                    // exists, which fails the whole archive step.
                                    File.Copy(attach, sameAttach, Overwrite);
                                }
                            }
                        }


                        string configPath = Path.ChangeExtension(this.FilePath, ".CONFIG");
                        if (this.ConversionType == "ARCHIVE")
                        {
                            // Saved before Outlook is touched and removed only after
                            // ApplySettingsAfterArchive succeeds, so a failed step leaves the
                            // settings saved.
                            BatchJobsProcessing.AddEmailSettingsToFolder(this.MailId, configPath);
                            Application outlookApp = GetOutlookApplication();
                            MailItem mail = null;
                            MAPIFolder deletedFolder = null;
                            Folder currentMailFolder = null;
                            if (outlookApp != null && outlookApp.Session != null)
                            {
                                try
                                {
                                    // Outlook is used only when the add-in was given it; without
                                    // it the mail is left unchanged and its saved settings stay in
                                    // the folder.
                                    mail = outlookApp.Session.GetItemFromID(this.MailId, Type.Missing) as MailItem;
                                    currentMailFolder = outlookApp.ActiveExplorer().CurrentFolder as Folder;
                                    // ActiveExplorer may have no open window; the resulting
                                    // exception is swallowed and the folders stay null, which
                                    // skips the settings step.
                                    deletedFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                                }
                                catch { }
                                if (mail != null && deletedFolder != null && currentMailFolder != null)
                                {
                                    try
                                    {
                                        PrepareFiles.ApplySettingsAfterArchive(this.ProcessingSettings, mail, deletedFolder, currentMailFolder, this.TransactionId);
                                        BatchJobsProcessing.DeleteEmailSettingsFromFolder(this.MailId, configPath);
                                    }
                                    catch { }
                                }
                            }
                        }



                        // Points the command-line path at the archived copy, chosen by the
                        // Extension tag: MSG and EML take newPath with ExportExtension, PDF takes
                        // newPath, ATT takes the attachment's new folder, and ATTARCHIVED takes
                        // the source copy written above.
                        if (this.CmdParams != null)
                        {
                            if (this.CmdParams.Extension.Value == "MSG" || this.CmdParams.Extension.Value == "EML")
                            {
                                this.CmdParams.Path.Value = Path.ChangeExtension(newPath, "." + this.ProcessingSettings.ExportExtension);
                            }
                            if (this.CmdParams.Extension.Value == "PDF")
                                this.CmdParams.Path.Value = newPath;
                            if (this.CmdParams.Extension.Value == "ATT")
                            {
                                string sameDir = Path.Combine(Path.GetDirectoryName(newPath), Path.GetFileNameWithoutExtension(newPath));
                                // Takes the stored folder below the result's folder and drops its
                                // first segment, the old per-mail folder. Example: newPath
                                // "D:\Arch\Mail-1.pdf" and stored path "D:\Arch\Mail\sub\a.txt"
                                // give "Mail\sub", then "sub", then "D:\Arch\Mail-1\sub\a.txt". A
                                // single segment gives "" and "D:\Arch\Mail-1\a.txt".
                                string subFoldersPart = Path.GetDirectoryName(this.CmdParams.Path.Value).Substring(Path.GetDirectoryName(newPath).Length).TrimStart('\\');
                                if (subFoldersPart.Contains('\\'))
                                {
                                    subFoldersPart = subFoldersPart.Substring(subFoldersPart.IndexOf('\\') + 1);
                                }
                                else
                                {
                                    subFoldersPart = "";
                                }
                                string sameAttach = Path.Combine(Path.Combine(sameDir, subFoldersPart), Path.GetFileName(this.CmdParams.Path.Value));
                                this.CmdParams.Path.Value = sameAttach;
                            }
                            if (this.CmdParams.Extension.Value == "ATTARCHIVED")
                                this.CmdParams.Path.Value = Path.ChangeExtension(newPath, this.FileExtension);
                        }
                        // Uses the same path rules as for CmdParams, but only for ARCHIVE jobs and
                        // only when the metadata variables include PATH. Any failure here is
                        // swallowed and the archive still counts as successful.
                        if (this.ConversionType == "ARCHIVE" && this.Metadatas != null && this.Metadatas.Count > 0)
                        {
                            try
                            {
                                foreach (Metadata metadata in this.Metadatas)
                                {
                                    if (this.ProcessingSettings.MetadataVariables.Contains("PATH"))
                                    {
                                        if (metadata.Extension.Value == "MSG" || metadata.Extension.Value == "EML")
                                            metadata.Path.Value = Path.ChangeExtension(newPath, "." + this.ProcessingSettings.ExportExtension);
                                        if (metadata.Extension.Value == "PDF")
                                            metadata.Path.Value = newPath;
                                        if (metadata.Extension.Value == "ATT")
                                        {
                                            string sameDir = Path.Combine(Path.GetDirectoryName(newPath), Path.GetFileNameWithoutExtension(newPath));
                                            string subFoldersPart = Path.GetDirectoryName(metadata.Path.Value).Substring(Path.GetDirectoryName(newPath).Length).TrimStart('\\');
                                            if (subFoldersPart.Contains('\\'))
                                            {
                                                subFoldersPart = subFoldersPart.Substring(subFoldersPart.IndexOf('\\') + 1);
                                            }
                                            else
                                            {
                                                subFoldersPart = "";
                                            }
                                            string sameAttach = Path.Combine(Path.Combine(sameDir, subFoldersPart), Path.GetFileName(metadata.Path.Value));
                                            metadata.Path.Value = sameAttach;
                                        }
                                    }
                                }
                                if (this.ProcessingSettings.ExportMetadata)
                                {
                                    // The metadata file goes next to the result with the
                                    // upper-cased type, such as "D:\Arch\Mail-1.XML". If that name
                                    // is taken, the type is appended to the full result name
                                    // instead: "D:\Arch\Mail-1.pdf.XML".
                                    string metadataFilePath = Path.Combine(Path.GetDirectoryName(this.ResultPdfFilePath), Path.GetFileNameWithoutExtension(this.ResultPdfFilePath) + "." + this.ProcessingSettings.MetadataType.ToUpper());
                                    if (File.Exists(metadataFilePath))
                                        metadataFilePath = this.ResultPdfFilePath + "." + this.ProcessingSettings.MetadataType.ToUpper();
                                    // XLS and CSV share the Excel exporter, told apart by its last
                                    // argument; any other MetadataType writes nothing.
                                    if (this.ProcessingSettings.MetadataType == "XLS")
                                    {
                                        PrepareFiles.ExportMetadataAsExcelFile(this.ProcessingSettings, this.Metadatas, metadataFilePath, false);
                                    }
                                    else if (this.ProcessingSettings.MetadataType == "CSV")
                                    {
                                        PrepareFiles.ExportMetadataAsExcelFile(this.ProcessingSettings, this.Metadatas, metadataFilePath, true);
                                    }
                                    else if (this.ProcessingSettings.MetadataType == "XML")
                                    {
                                        PrepareFiles.ExportMetadataFileAsXml(this.ProcessingSettings, this.Metadatas, metadataFilePath);
                                    }
                                }
                            }
                            catch { }
                        }

                        messageError = PrepareFilesForProcessing.Properties.Resources.archivedTo + " " + archivedFile;

                    }
                    catch (Exception ex)
                    {
                        // Any failure past the copy replaces the message and empties the path,
                        // which also keeps the attachment folders in the finally block.
                        messageError = ex.Message;
                        archivedFile = "";
                    }
                    finally
                    {
                        try
                        {
                            // Attachment folders are removed once archived; on failure
                            // ProcessJobError copies them to the error folder first.
                            if (archivedFile.Length > 0)
                                DeleteAttachmentsJob();
                        }
                        catch { }
                    }
                }
            }
            return new KeyValuePair<string, string>(archivedFile, messageError);
        }

        /// <summary>
        /// Returns the running Outlook that the add-in was given at its start, or null when there
        /// is none; never starts Outlook.
        /// </summary>
        private Application GetOutlookApplication()
        {
            return (InteractiveJobsProcessing.Processing.outlookApp ?? PrepareFiles.OutlookApp) as Application;
        }

        /// <summary>
        /// Delete attachments
        /// </summary>
        private void DeleteAttachmentsJob()
        {
            if (this.AttachmentPaths != null && this.AttachmentPaths.Length > 0)
            {
                string[] attachs = this.AttachmentPaths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (attachs != null && attachs.Length > 0)
                {
                    // Only the first attachment locates the folder: its directory is cut right
                    // after the source base name. With source "Mail.msg", "C:\Bg\Mail\sub\a.txt"
                    // gives "C:\Bg\Mail". That folder is deleted with all its contents unless it
                    // equals BackgroundProcessingFolder.
                    string att1 = attachs[0];
                    int index = Path.GetDirectoryName(att1).IndexOf(Path.GetFileNameWithoutExtension(this.FilePath));
                    // No match, or a match at position 0, deletes nothing.
                    if (index > 0 && index < att1.Length)
                    {
                        string subFolder = Path.GetDirectoryName(att1).Substring(0, index + Path.GetFileNameWithoutExtension(this.FilePath).Length).TrimEnd('\\');
                        if (Directory.Exists(subFolder) && subFolder != this.ProcessingSettings.BackgroundProcessingFolder)
                        {
                            try
                            {
                                Directory.Delete(subFolder, true);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the files related to the job
        /// </summary>
        public string DeleteFilesJob()
        {
            // Deletes the source file, its .CONFIG and the attachment folder. The first exception
            // stops the remaining steps, and its message is returned; an empty string means
            // everything ran.
            string errorMessage = "";
            string configPath = Path.ChangeExtension(this.FilePath, ".CONFIG");
            try
            {
                if (File.Exists(this.FilePath))
                    File.Delete(this.FilePath);
                if (File.Exists(configPath))
                    File.Delete(configPath);
                DeleteAttachmentsJob();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return errorMessage;
        }
    }
}
