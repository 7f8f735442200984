/*
 * Saves one Outlook mail item to a local MSG file through a Redemption session, converting it to
 * EML when an EML archive export is set. It then works out a unique target PDF path under the
 * archive root that fits within MAX_PATH. It builds metadata for the message, the PDF and any
 * extracted attachments. When PDF output is involved it builds a Job and writes a .CONFIG file for
 * batch processing. For pure MSG/EML archive exports it moves the saved file and its attachments
 * into the archive, or hands them to an external command, and then applies the post-archive
 * settings. Errors are logged and give null, and the finally block deletes the temp file and
 * releases the COM objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Office.Interop.Outlook;

using static PrepareFilesForProcessing.InteractiveJobsProcessing;
using Aspose.Cells;

using System.Runtime.InteropServices;
using Exception = System.Exception;

using System.IO;
using Redemption;
using Aspose.Email.Mail;

using Aspose.Words;

namespace PrepareFilesForProcessing {
    public partial class PrepareFiles {
        private static Job SaveEmail(string pdfFilename, string localEmailFolder, Microsoft.Office.Interop.Outlook.MailItem email, Folder currentFolder, MAPIFolder outlookDeleteFolder, ProcessingSettings settings, string conversionType, bool emailResult) {
            // A null mail returns before any temp file or Redemption session is created, so the
            // finally block has nothing to clean up.
            if (email == null) return null;

            string origFilename = "";
            string pdfFile = "";            
            string logString = "", filePath = "";
            string attFilePaths = "";

            int transactionId = GetCurrentTransactionId();
            List<Metadata> xmlMetas = new List<Metadata>();
            Job job = null;

            // GetTempFileName creates an empty file on disk; only its base name is used, as a
            // unique name for the saved message, and the finally block deletes that file.
            string tempFilename = Path.GetTempFileName();
            MAPIFolder sentItemsFolder = null;

            // For example, a temp file "tmp1A2B.tmp" gives "<localEmailFolder>\tmp1A2B.MSG".
            string filenameFullDest = Path.Combine(localEmailFolder, Path.ChangeExtension(Path.GetFileNameWithoutExtension(tempFilename), ".MSG"));

            RDOSession rdoSession = new Redemption.RDOSession();

            RDOMail rdoMail = null;
            try {
                // Logon and the Outlook-to-Redemption lookup fail silently; rdoMail then stays
                // null, SaveAs below throws, and the outer catch logs the mail as not saved.
                rdoSession.Logon(null, null, null, null, null, null);
                rdoMail = (Redemption.RDOMail)rdoSession.GetRDOObjectFromOutlookObject(email);
            }
            catch { }

            try {
                rdoMail.SaveAs(filenameFullDest, Type: OlSaveAsType.olMSG);

                // EML is produced by saving as MSG first and converting with Aspose.Email. If
                // conversion fails, the outer catch logs the mail as not saved.
                if (conversionType == "ARCHIVE" && settings.ExportExtension == "EML") {
                    try {
                        //load msg file
                        MailMessage mailMsg = MailMessage.Load(filenameFullDest, new MsgLoadOptions());

                        //save it to eml format
                        var emlFilename = Path.ChangeExtension(filenameFullDest, ".EML");
                        // After this point filenameFullDest names the EML file, so every later
                        // step that uses the local file works on the EML copy.
                        mailMsg.Save(emlFilename, Aspose.Email.Mail.SaveOptions.DefaultEml);

                        try {
                            // Removing the intermediate MSG is best effort; a failed delete leaves
                            // it on disk but does not stop the export.
                            if (File.Exists(filenameFullDest)) {
                                File.Delete(filenameFullDest);
                            }
                        }
                        catch {
                        }

                        //update filename
                        filenameFullDest = emlFilename;
                    }
                    catch {
                        throw;
                    }
                }

                // filePath holds the local saved file until the archive-only branch reassigns it
                // to its destination in the archive.
                filePath = filenameFullDest;
                // && binds tighter than ||, so this reads as (ARCHIVE and ExportOption contains
                // PDF) or any conversion type other than ARCHIVE. The same test gates job creation
                // and the config file below.
                if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE") {
                    logString = "\"" + email.Subject + "\";" + filenameFullDest + ": " + Properties.Resources.msgSavedLocal;
                    Utils.WriteLog(transactionId, true, logString, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                }

                string baseFolder = localEmailFolder;
                string subFolder = "";

                try {
                    // The Sent Items folder is taken from the store of the active explorer's
                    // current folder; if this fails it stays null and the normal archive filename
                    // pattern is used.
                    sentItemsFolder = OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                }
                catch { }

                // The Sent Items pattern is used only when the mail's folder is that Sent Items
                // folder and ConvertMSGFilenameForSentItems is non-empty. Otherwise
                // MessageArchiveFilename is used.
                string filename = (sentItemsFolder != null && currentFolder.EntryID == sentItemsFolder.EntryID && settings.ConvertMSGFilenameForSentItems.Length > 0 ? settings.ConvertMSGFilenameForSentItems : settings.MessageArchiveFilename);

                // With no caller-supplied PDF name, both the filename and the relative folder are
                // expanded from variables. For example, root "D:\Archive", path "Clients\Inbox"
                // and name "Invoice" give "D:\Archive\Clients\Inbox\Invoice.PDF".
                if (pdfFilename.Length == 0) {
                    String fullFileName = Utils.FilenameFromVariables(filename, email, false, currentFolder, null, settings).Trim();
                    string path = Utils.FilenameFromVariables(settings.DestinationPathFolder, email, true, currentFolder, null, settings).Trim();

                    // baseFolder mirrors the archive sub-path under the local folder, but only
                    // when the expanded path is non-empty. When a PDF name is supplied it stays
                    // localEmailFolder.
                    if (path.Length > 0) {
                        baseFolder = Path.Combine(localEmailFolder, path);
                    }

                    pdfFile = Path.Combine(Path.Combine(settings.RootArchiveFolder, path), fullFileName + ".PDF");
                }
                else {
                    pdfFile = pdfFilename;
                }

                // Over-long paths are shortened relative to RootArchiveFolder. If the result is
                // still MAX_PATH or longer, the mail is logged as failed and null is returned
                // after the MSG was already saved locally.
                if (pdfFile.Length >= MAX_PATH) {
                    string pdfFilenameNew = Utils.ReduceFilePath(settings.RootArchiveFolder, pdfFile);
                    //still too long, return
                    if (pdfFilenameNew.Length >= MAX_PATH) {
                        string msg = Properties.Resources.pathTooLong;
                        logString = "\"" + email.Subject + "\";" + pdfFilenameNew + ": " + msg;
                        Utils.WriteLog(transactionId, false, logString, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return null;
                    }
                    pdfFile = pdfFilenameNew;

                    // The target directory is created only on this shortened-path branch; on the
                    // normal branch the directory may not exist yet.
                    if (!Directory.Exists(Path.GetDirectoryName(pdfFile)))
                        Directory.CreateDirectory(Path.GetDirectoryName(pdfFile));
                }

                origFilename = pdfFile;
                // Unless overrideFilename is set, a name that CheckName rejects gets a numeric
                // suffix until CheckName accepts one. For example, "Invoice.PDF", then
                // "Invoice-1.PDF", "Invoice-2.PDF" and so on. The suffixed name always ends in
                // .PDF, and the loop stops only when CheckName returns true.
                if (!overrideFilename && Directory.Exists(Path.GetDirectoryName(pdfFile))) {
                    string[] existingFiles = Directory.GetFiles(Path.GetDirectoryName(pdfFile), "*.*");
                    if (existingFiles.Length > 0 && !Utils.CheckName(origFilename, existingFiles)) {
                        int i = 1;
                        while (true) {
                            origFilename = Path.Combine(Path.GetDirectoryName(pdfFile), Path.GetFileNameWithoutExtension(pdfFile) + "-" + i + ".PDF");
                            if (Utils.CheckName(origFilename, existingFiles)) break;
                            i++;
                        }
                    }
                }

                pdfFile = origFilename;

                // The EntryID is read once here and passed to both the Job and the config file, so
                // the mail can be found again later.
                string mailId = email.EntryID;

                // MetadataForMessage may return null; the command-line step then takes the file
                // type from the export extension.
                Metadata xmlMeta = MetadataForMessage(null, email, currentFolder, settings);
                if (xmlMeta != null) {
                    // The export extension overrides the extension and file type that
                    // MetadataForMessage filled in; any other extension leaves them as returned.
                    if (settings.ExportExtension == "MSG") {
                        xmlMeta.Extension.Value = "MSG";
                        xmlMeta.FileType.Value = "MSG";
                    } else if (settings.ExportExtension == "EML") {
                        xmlMeta.Extension.Value = "EML";
                        xmlMeta.FileType.Value = "EML";
                    }
                    xmlMeta.Counter.Value = settings.Counter.ToString();
                    xmlMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                    xmlMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filename, email, false, currentFolder, null, settings).Trim(), false, "_");
                    // For a pure MSG or EML export, the recorded path is the final archive name
                    // with the export extension. For example, "...\Invoice-1.PDF" becomes
                    // "...\Invoice-1.EML".
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                        xmlMeta.Path.Value = Path.ChangeExtension(pdfFile, "." + settings.ExportExtension);
                }

                string metadataFile = "";

                if (conversionType == "ARCHIVE") {
                    if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML")) {

                        // This record is built from the configured MetadataVariables, unlike
                        // xmlMeta above. It is the one that goes into xmlMetas and so into the
                        // exported metadata file and the job.
                        Metadata msgMeta = MetadataFromVariables(settings.MetadataVariables, null, email, currentFolder, settings);
                        if (msgMeta != null) {
                            if (settings.ExportExtension == "MSG") {
                                msgMeta.Extension.Value = "MSG";
                                msgMeta.FileType.Value = "MSG";
                            } else if (settings.ExportExtension == "EML") {
                                msgMeta.Extension.Value = "EML";
                                msgMeta.FileType.Value = "EML";
                            }

                            if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                                msgMeta.Path.Value = Path.ChangeExtension(pdfFile, "." + settings.ExportExtension);
                            msgMeta.Counter.Value = settings.Counter.ToString();
                            msgMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                            msgMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filename, email, false, currentFolder, null, settings).Trim(), false, "_");
                            xmlMetas.Add(msgMeta);
                        }

                        //If export option is MSG and export metadata is true create metadata file
                        if (settings.ExportMetadata) {
                            if (settings.ExportOption == "MSG" || settings.ExportOption == "EML") {
                                // The metadata file sits beside the archived message, e.g.
                                // "Invoice-1.XML". If that file exists it becomes
                                // "Invoice-1.PDF.XML" instead. At this point xmlMetas holds only
                                // the message record, because the PDF and attachment records are
                                // added later.
                                metadataFile = Path.Combine(Path.GetDirectoryName(pdfFile), Path.GetFileNameWithoutExtension(pdfFile) + "." + settings.MetadataType.ToUpper());
                                if (File.Exists(metadataFile)) {
                                    metadataFile = pdfFile + "." + settings.MetadataType.ToUpper();
                                }

                                // These comparisons are case-sensitive, so a MetadataType outside
                                // the three listed values writes no file, and metadataFile keeps a
                                // name that the later delete finds absent.
                                if (settings.MetadataType == "XLS")
                                    ExportMetadataAsExcelFile(settings, xmlMetas, metadataFile, false);
                                else if (settings.MetadataType == "CSV")
                                    ExportMetadataAsExcelFile(settings, xmlMetas, metadataFile, true);
                                else if (settings.MetadataType == "XML")
                                    ExportMetadataFileAsXml(settings, xmlMetas, metadataFile);
                            }
                        }
                    }

                    if (settings.ExportOption.Contains("PDF")) {
                        // A second record with PDF as extension and file type describes the
                        // rendered PDF; it does not set Path.
                        Metadata pdfMeta = MetadataFromVariables(settings.MetadataVariables, null, email, currentFolder, settings);
                        if (pdfMeta != null) {
                            pdfMeta.Extension.Value = "PDF";
                            pdfMeta.FileType.Value = "PDF";

                            pdfMeta.Counter.Value = settings.Counter.ToString();
                            pdfMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                            pdfMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filename, email, false, currentFolder, null, settings).Trim(), false, "_");

                            xmlMetas.Add(pdfMeta);
                        }

                    }

                    // Attachments for this mail go in a subfolder named after the temp-based
                    // message name. For example, "<baseFolder>\tmp1A2B" for "tmp1A2B.MSG".
                    subFolder = Path.Combine(baseFolder, Path.GetFileNameWithoutExtension(filePath));
                    // attachFilename is the target PDF path without its extension. For example,
                    // "D:\Archive\Clients\Inbox\Invoice-1".
                    string attachFilename = Path.Combine(Path.GetDirectoryName(pdfFile), Path.GetFileNameWithoutExtension(pdfFile));

                    if (settings.ExtractAttachments) {
                        try {
                            // attMetas is a shared field. It is reset before ExtractAttachments
                            // and read right after it, so the attachment records reach xmlMetas
                            // only through this field.
                            attMetas = new List<Metadata>();
                            ExtractAttachments (null, email, currentFolder, subFolder, attachFilename, settings, false, transactionId);
                            xmlMetas.AddRange(attMetas);

                            if (conversionType == "ARCHIVE") {
                                try {
                                    if (Directory.Exists(subFolder)) {
                                        // All files under the attachment subfolder, nested ones
                                        // included, are joined with ";" into one list for the job
                                        // and the config file. For example, "a.pdf;b.docx".
                                        var files = Directory.GetFiles(subFolder, "*.*", System.IO.SearchOption.AllDirectories);
                                        if (files != null && files.Length > 0) {
                                            foreach (var file in files) {
                                                attFilePaths = attFilePaths + file + ";";
                                            }
                                            attFilePaths = attFilePaths.TrimEnd(';');
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch {
                            logString = "\"" + email.Subject + "\";" + filePath + ": " + Properties.Resources.savingAttMail + " - " + Properties.Resources.failed + ".";
                            Utils.WriteLog(transactionId, false, logString, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        }
                    }

                }
                // A Job is returned only when processing runs in the foreground or emailResult is
                // set. Otherwise the caller gets null, and only the config file below carries the
                // work.
                if (!settings.BackgroundProcessing || emailResult) {
                    if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE") {
                        job = new Job(settings, xmlMetas);
                        job.TransactionId = transactionId;
                        job.OriginalFilename = email.Subject;
                        job.FilePath = filePath;
                        // Trim('.') lets ExportExtension be given as ".MSG" or "MSG".
                        job.FileExtension = settings.ExportExtension.Trim('.');
                        job.ResultPdfFilePath = pdfFile;
                        job.Override = overrideFilename;
                        job.ConversionType = conversionType;
                        job.AttachmentPaths = attFilePaths;
                        job.MailId = mailId;

                        job.InternalGuid = Guid.NewGuid().ToString();
                    }
                }

                if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE") {                    
                    // The config file sits beside the local saved message with the same base name.
                    // For example, "tmp1A2B.CONFIG" next to "tmp1A2B.MSG". It is written whether
                    // or not a Job was built.
                    string configFilename = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".CONFIG");
                    WriteConfigFileForBachProcessing(transactionId, configFilename, mailId, conversionType, filePath, settings.ExportExtension.Trim('.'), pdfFile, overrideFilename, attFilePaths, email.Subject, false, settings, xmlMetas, xmlMeta);
                }

                // The counter is raised before the archive-only steps; their catch lowers it again
                // if moving or the external command fails.
                msgCopiedLocal++;

                if (conversionType == "ARCHIVE") {
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML") {
                        if (File.Exists(filenameFullDest)) {

                            // From here on filePath is the archive destination. For example,
                            // "D:\Archive\Clients\Inbox\Invoice-1.EML" for "...\Invoice-1.PDF".
                            filePath = Path.ChangeExtension(pdfFile, "." + settings.ExportExtension);
                            string messageArchiveFolder = Path.GetDirectoryName(filePath);
                            // path is the PDF folder relative to the archive root. For example,
                            // "Clients\Inbox" for "D:\Archive\Clients\Inbox".
                            string path = Path.GetDirectoryName(pdfFile).Replace(settings.RootArchiveFolder, "").TrimStart('\\', '/');

                            if (!Directory.Exists(messageArchiveFolder))
                                Directory.CreateDirectory(messageArchiveFolder);

                            if (Directory.Exists(subFolder)) {
                                var files = Directory.GetFiles(subFolder, "*.*", System.IO.SearchOption.AllDirectories);
                                if (files != null && files.Length > 0) {
                                    foreach (var file in files) {
                                        // Each attachment's relative name is found by stripping
                                        // tempUploadsFolder, then the archive sub-path, then the
                                        // temp message name. For example,
                                        // "C:\Up\Clients\Inbox\tmp1A2B\doc.pdf" gives "doc.pdf",
                                        // which is moved to
                                        // "D:\Archive\Clients\Inbox\Invoice-1\doc.pdf".
                                        string newFile = Path.GetFullPath(file).Replace(Path.GetFullPath(tempUploadsFolder), "").TrimStart('\\', '/');
                                        if (path.Length > 0)
                                            newFile = newFile.Replace(path, "").TrimStart('\\', '/');
                                        newFile = newFile.Replace(Path.GetFileNameWithoutExtension(filenameFullDest), "").TrimStart('\\', '/');
                                        //return relative filename
                                        string fileAttachUploadedFile = Path.Combine(Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)), newFile);
                                        try {
                                            if (!Directory.Exists(Path.GetDirectoryName(fileAttachUploadedFile))) {
                                                Directory.CreateDirectory(Path.GetDirectoryName(fileAttachUploadedFile));
                                            }

                                            if (File.Exists(file)) {
                                                // Each move is best effort; a failed attachment
                                                // stays in the temp folder and the loop goes on.
                                                File.Move(file, fileAttachUploadedFile);
                                            }
                                        }
                                        catch { }
                                    }

                                    // The folder is deleted only if it holds no files at its top
                                    // level; the recursive delete then also removes emptied
                                    // subfolders such as the attachment folder.
                                    if (Directory.GetFiles(Path.Combine(tempUploadsFolder, path), "*").Length == 0) {
                                        Directory.Delete(Path.Combine(tempUploadsFolder, path), true);
                                    }
                                }
                            }

                           
                            try {
                                if (settings.UseCommandline) {
                                    // The external command runs only when the variable-expanded
                                    // ProcessExe exists and ends in .exe. A command that does not
                                    // end with code 0 leaves the mail not archived.
                                    string exepath = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(settings.ProcessExe));
                                    if (File.Exists(exepath) && Path.GetExtension(exepath).ToLower() == ".exe") {
                                        //run commandline prior process
                                        string commandline = ReplaceCommandlineParams(settings.Commandline, filenameFullDest, xmlMeta != null ? xmlMeta.FileType.Value : settings.ExportExtension, false, email, currentFolder, settings);

                                        if (exepath.Length > 0 && File.Exists(exepath))
                                        {
                                            if (RunExternalExe(transactionId, exepath, email.Subject, settings, commandline) != 0)
                                                throw new Exception(Properties.Resources.errorCommandline);
                                        }
                                    }

                                    // With DoNotDeleteTemp set, the local file is recorded for
                                    // deletion after the command runs, keyed by its base name.
                                    // Otherwise the local file and the metadata file are removed
                                    // at once; an empty metadataFile simply matches no file.
                                    if (settings.DoNotDeleteTemp) {                                        
                                        Processing.AddJobIDToList(Processing.JobIdsToDeleteAfterCommandline, Processing.JobsToDeleteFilePath, Path.GetFileNameWithoutExtension(filenameFullDest), filenameFullDest);
                                    }
                                    else {
                                        if (File.Exists(filenameFullDest))
                                            File.Delete(filenameFullDest);
                                        if (File.Exists(metadataFile))
                                            File.Delete(metadataFile);
                                    }
                                }

                                //move files
                                if (!settings.UseCommandline)
                                    File.Move(filenameFullDest, filePath);

                            }
                            catch {
                                // Nothing was archived: the mail is not counted, and the outer
                                // catch logs it and skips the post-archive settings.
                                msgCopiedLocal--;
                                throw;
                            }
                        }

                        logString = "\"" + email.Subject + "\";" + filePath + ": " + Properties.Resources.msgSavedLocal;

                        // When a command line is used, the success entry is not logged here.
                        if (!settings.UseCommandline)
                            Utils.WriteLog(transactionId, true, logString, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);

                        // This block is reached without an exception after any archive step; if
                        // filenameFullDest was missing, the move is skipped but the post-archive
                        // settings still apply.
                        if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML")) {
                            ApplySettingsAfterArchive(settings, email, outlookDeleteFolder, currentFolder, transactionId);
                        }
                    }
                }

            }
            catch (Exception ex) {
                // Any failure on the way is logged with the mail subject and the current filePath,
                // and the mail gives null. A MSG, metadata or attachment file already written may
                // remain on disk.
                string msg = Properties.Resources.msgSaving;
                logString = "\"" + email.Subject + "\";" + filePath + msg + " - " + ex.Message + ".";
                Utils.WriteLog(transactionId, false, logString, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally {
                // The empty temp file from GetTempFileName is deleted on every exit path,
                // including the early null returns.
                if (File.Exists(tempFilename)) {
                    try {
                        File.Delete(tempFilename);
                    }
                    catch {
                    }
                }
                //Disconnect from Outlook
                try {
                    // Logoff and the COM releases share one try, so a failing Logoff skips the
                    // releases that follow it.
                    rdoSession.Logoff();
                    // rdoMail stays null when logon or the lookup failed; the session and
                    // sentItemsFolder are released all the same.
                    if (rdoMail != null)
                        Marshal.ReleaseComObject(rdoMail);
                    Marshal.ReleaseComObject(rdoSession);
                    if (sentItemsFolder != null)
                        Marshal.ReleaseComObject(sentItemsFolder);
                }
                catch { }
            }

            // job is null whenever the job block above was skipped, for example for background
            // processing without emailResult, or for an archive without PDF output.
            return job;
        }
    }
}
