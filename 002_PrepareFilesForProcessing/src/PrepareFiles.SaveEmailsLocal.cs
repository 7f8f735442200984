/*
 * Copies selected Outlook mail items to local disk and either prepares them for PDF conversion or
 * archives them as MSG or EML files under the archive root. SaveEmailsLocal picks a working folder
 * from the conversion type and the background settings, works out a PDF target name per mail, and
 * passes each mail to SaveEmail or to SaveEmailWithGfi depending on the selected profile,
 * collecting the jobs that come back. SaveEmailWithGfi saves the mail through a Redemption
 * session. For conversions it packs the mail into a ZIP, writes a .CONFIG file for batch
 * processing and returns a Job. For plain archive exports it moves the mail, its extracted
 * attachments and an optional metadata file into the archive tree, or hands the mail to an
 * external program. Both methods read and change static state of the partial class: outlookApp,
 * tempUploadsFolder, overrideFilename, attMetas, msgCopiedLocal and settingsFolderPath. Mail items
 * and folders are released as COM objects in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.ServiceModel;
using System.Xml.XPath;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using Microsoft.Win32;
using Aspose.Cells;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Net.Security;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;
using ICSharpCode.SharpZipLib;

namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Saves one mail and returns a Job for PDF conversion. It returns null when the mail is
        /// null, when no settings root folder is found, when any step throws, when the path is
        /// still too long after shortening, or when only an archive copy is made. An empty
        /// pdfFilename means the archive target name is built here from the settings variables;
        /// otherwise the given name is the PDF target.
        /// </summary>
        private static Job SaveEmailWithGfi(string pdfFilename, string localEmailFolder, MailItem email, Folder currentFolder, MAPIFolder outlookDeleteFolder, ProcessingSettings settings, string conversionType, bool emailResult)
        {
            if (email == null)
            {
                return null;
            }

            // The root settings folder is stored in a shared static field and is then used to find
            // the profile file under its Profiles subfolder.
            settingsFolderPath = GetRootSettingsFolder();
            if (string.IsNullOrEmpty(settingsFolderPath))
            {
                return null;
            }

            // GetTempFileName creates an empty temp file to reserve a unique base name. The MSG
            // and ZIP names reuse that base inside localEmailFolder; for example, tmp3F2A.tmp
            // gives tmp3F2A.MSG and tmp3F2A.ZIP. The temp file itself is deleted in the finally
            // block.
            string localEmail = Path.GetTempFileName();
            string localMSGEmail = Path.Combine(localEmailFolder, Path.ChangeExtension(Path.GetFileNameWithoutExtension(localEmail), ".MSG"));
            string emailZipFilename = Path.Combine(localEmailFolder, Path.ChangeExtension(Path.GetFileNameWithoutExtension(localEmail), ".ZIP"));
            // The profile file is named after the selected profile with a .gfi extension and is
            // passed to CreateZip together with the mail.
            string configFilename = Path.Combine(settingsFolderPath, "Profiles", settings.SelectedGfiProfile + ".gfi");
            string msgfilename = "";
            string targetPdfFile = "";
            string logMessage = "";
            string metadataFilename = "";
            int transactionId = GetCurrentTransactionId();
            List<Metadata> privateMetas = new List<Metadata>();
            Job job = null;

            MAPIFolder sentItemsFolder = null;
            RDOMail rdoMail = null;
            // Failures to log on or to wrap the Outlook item are swallowed. rdoMail then stays
            // null, the SaveAs call below throws, and the outer catch logs the mail as not saved
            // and returns null.
            RDOSession rdoSession = new RDOSession();
            try
            {
                rdoSession.Logon(null, null, null, null, null, null);
                rdoMail = rdoSession.GetRDOObjectFromOutlookObject(email);
            }
            catch { }

            try
            {
                // save email
                rdoMail.SaveAs(localMSGEmail, OlSaveAsType.olMSG);

                // The message is always saved as MSG first and then converted. If the EML
                // conversion throws, the outer catch logs the mail as not saved.
                if (conversionType == "ARCHIVE" && settings.ExportExtension == "EML")
                {
                    try
                    {
                        // Aspose.Email loads the saved MSG and writes an EML beside it with the
                        // same base name. From here on, localMSGEmail points to the EML file, so
                        // all later steps and the cleanup in the finally block work on the EML.
                        Aspose.Email.Mail.MailMessage eml = Aspose.Email.Mail.MailMessage.Load(localMSGEmail, new Aspose.Email.Mail.MsgLoadOptions());
                        string newEmlPath = Path.ChangeExtension(localMSGEmail, ".EML");
                        eml.Save(newEmlPath, Aspose.Email.Mail.SaveOptions.DefaultEml);
                        try
                        {
                            // A failed delete of the intermediate MSG is ignored, because the EML
                            // has already been written and the rest of the method no longer refers
                            // to the MSG path.
                            if (File.Exists(localMSGEmail))
                            {
                                File.Delete(localMSGEmail);
                            }
                        }
                        catch { }

                        localMSGEmail = newEmlPath;
                    }
                    catch
                    {
                        throw;
                    }
                }

                // msgfilename keeps the local saved path. It is used in log lines and in the MSG
                // metadata, and it is later replaced with the final archive path when a plain MSG
                // or EML export succeeds.
                msgfilename = localMSGEmail;

                // && binds tighter than ||, so this reads: any non-archive conversion, or an
                // archive whose export option includes PDF. The same test decides below whether a
                // Job and a batch config file are produced.
                if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE")
                {
                    logMessage = "\"" + email.Subject + "\";" + localMSGEmail + ": " + Properties.Resources.msgSavedLocal;
                    Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                }

                string attachmentFolder = "";
                string filename = "";
                string savedFolder = localEmailFolder;

                try
                {
                    // A failure here only leaves sentItemsFolder null. Mails are then named with
                    // the normal archive pattern instead of the Sent Items pattern.
                    sentItemsFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                }
                catch { }

                // The Sent Items pattern is used only when the current folder has the same EntryID
                // as the store's default Sent Items folder and a non-empty pattern is configured.
                string filenameVar = (sentItemsFolder != null && currentFolder.EntryID == sentItemsFolder.EntryID && settings.ConvertMSGFilenameForSentItems.Length > 0) ? settings.ConvertMSGFilenameForSentItems : settings.MessageArchiveFilename;
                if (pdfFilename.Length == 0)
                {
                    // The name and the relative folder are both expanded from the mail's
                    // variables. The relative folder also becomes a subfolder of the local working
                    // folder, so the local layout mirrors the archive layout. For example, root
                    // D:\Archive, folder Inbox and name Report give D:\Archive\Inbox\Report.PDF.
                    filename = Utils.FilenameFromVariables(filenameVar, email, false, currentFolder, null, settings).Trim();
                    string folderVar = Utils.FilenameFromVariables(settings.DestinationPathFolder, email, true, currentFolder, null, settings).Trim();
                    if (folderVar.Length > 0)
                    {
                        savedFolder = Path.Combine(localEmailFolder, folderVar);
                    }
                    targetPdfFile = Path.Combine(Path.Combine(settings.RootArchiveFolder, folderVar), filename + ".PDF");
                }
                else
                {
                    targetPdfFile = pdfFilename;
                }

                // MAX_PATH is a class field. Utils.ReduceFilePath gets one chance to shorten the
                // path under the archive root. If the result is still too long, the mail is logged
                // as failed and job, still null at this point, is returned; the finally block
                // still cleans up and releases COM objects.
                if (targetPdfFile.Length >= MAX_PATH)
                {
                    string reducedPath = Utils.ReduceFilePath(settings.RootArchiveFolder, targetPdfFile);
                    if (reducedPath.Length >= MAX_PATH)
                    {
                        logMessage = "\"" + email.Subject + "\";" + reducedPath + ": " + Properties.Resources.pathTooLong;
                        Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return job;
                    }
                    else
                    {
                        targetPdfFile = reducedPath;
                        // The target directory is created only on this shortened-path branch.
                        // Otherwise it is created later, in the MSG/EML move step or by whatever
                        // handles the Job.
                        if (!Directory.Exists(Path.GetDirectoryName(targetPdfFile)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPdfFile));
                        }
                    }
                }

                // A ZIP is built for every case except an archive whose export option is exactly
                // MSG or EML. For example, an archive option that contains both MSG and PDF still
                // gets a ZIP because the PDF is still needed. Inside the ZIP the mail is named
                // after its subject, or after the target file name when the subject is empty, with
                // invalid characters turned into underscores and the export extension added.
                if (!(conversionType == "ARCHIVE") || !(settings.ExportOption == "MSG" || settings.ExportOption == "EML"))
                {
                    string emailName = Utils.ReplaceInvalidChars(email.Subject != null && email.Subject.Length > 0 ? email.Subject : Path.GetFileName(targetPdfFile), false, "_") + "." + settings.ExportExtension;
                    CreateZip(emailZipFilename, configFilename, localMSGEmail, emailName, email, currentFolder, settings, targetPdfFile);
                }
                pdfFilename = targetPdfFile;

                // Unless overwriting is enabled, a clash with any file already in the target
                // directory is resolved by trying numeric suffixes in order. For example,
                // Report.PDF becomes Report-1.PDF, then Report-2.PDF, and so on. The loop ends
                // only when Utils.CheckName accepts a candidate, and each candidate uses the .PDF
                // extension.
                if (!overrideFilename)
                {
                    // check if the file name already exists in the archiving folder
                    if (Directory.Exists(Path.GetDirectoryName(targetPdfFile)))
                    {
                        var existingFiles = Directory.GetFiles(Path.GetDirectoryName(targetPdfFile), "*.*");
                        if (existingFiles.Length > 0)
                        {
                            if (!Utils.CheckName(pdfFilename, existingFiles))
                            {
                                Int32 index = 1;
                                while (true)
                                {
                                    pdfFilename = Path.Combine(Path.GetDirectoryName(targetPdfFile), Path.GetFileNameWithoutExtension(targetPdfFile) + "-" + index.ToString() + ".PDF");
                                    if (Utils.CheckName(pdfFilename, existingFiles))
                                    {
                                        break;
                                    }
                                    index++;
                                }
                            }
                        }
                    }
                }
                // targetPdfFile now holds the de-duplicated name. The Job, the config file, the
                // metadata names and the final MSG/EML name are all derived from it.
                targetPdfFile = pdfFilename;

                string attachmentPaths = "";
                // The Outlook EntryID is carried into the Job and the config file as the mail
                // identifier.
                string longEntryId = email.EntryID;

                // in all cases
                // singleMeta is built in every mode and passed to the batch config. Its Path is
                // only set when exporting plain MSG or EML.
                Metadata singleMeta = MetadataForMessage(null, email, currentFolder, settings);
                // When exporting plain MSG or EML, singleMeta's Path is the de-duplicated target,
                // which still has a .PDF extension. Extension and FileType are set only for MSG or
                // EML export extensions; for any other extension they keep whatever
                // MetadataForMessage set.
                if (singleMeta != null)
                {
                    if (settings.ExportExtension == "MSG")
                    {
                        singleMeta.Extension.Value = "MSG";
                        singleMeta.FileType.Value = "MSG";
                    }
                    else if (settings.ExportExtension == "EML")
                    {
                        singleMeta.Extension.Value = "EML";
                        singleMeta.FileType.Value = "EML";
                    }
                    singleMeta.Counter.Value = settings.Counter.ToString();
                    singleMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                    singleMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filenameVar, email, false, currentFolder, null, settings).Trim(), false, "_");
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        singleMeta.Path.Value = pdfFilename;
                    }
                }

                //in ARCHIVE mode only
                if (conversionType == "ARCHIVE")
                {
                    // add MSG
                    if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML"))
                    {
                        // msgMeta is the first entry added to privateMetas, so it is the entry
                        // that privateMetas[0] updates with the final archive path after a plain
                        // MSG or EML move. If MetadataFromVariables returns null here, the list is
                        // empty at that point, the indexing throws, and the catch around it treats
                        // the mail as not archived.
                        Metadata msgMeta = MetadataFromVariables(settings.MetadataVariables, null, email, currentFolder, settings);
                        if (msgMeta != null)
                        {
                            if (settings.ExportExtension == "MSG")
                            {
                                msgMeta.Extension.Value = "MSG";
                                msgMeta.FileType.Value = "MSG";
                            }
                            else if (settings.ExportExtension == "EML")
                            {
                                msgMeta.Extension.Value = "EML";
                                msgMeta.FileType.Value = "EML";
                            }

                            if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                            {
                                msgMeta.Path.Value = msgfilename;
                            }
                            msgMeta.Counter.Value = settings.Counter.ToString();
                            msgMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                            msgMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filenameVar, email, false, currentFolder, null, settings).Trim(), false, "_");
                            privateMetas.Add(msgMeta);
                        }
                    }

                    // The PDF metadata entry comes after the MSG entry, and the attachment entries
                    // are appended after both. The order in privateMetas is the order passed to
                    // the Job, the config file and the metadata exporters.
                    if (settings.ExportOption.Contains("PDF"))
                    {
                        Metadata pdfMeta = MetadataFromVariables(settings.MetadataVariables, null, email, currentFolder, settings);
                        if (pdfMeta != null)
                        {
                            pdfMeta.Extension.Value = "PDF";
                            pdfMeta.FileType.Value = "PDF";
                            pdfMeta.Counter.Value = settings.Counter.ToString();
                            pdfMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                            pdfMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filenameVar, email, false, currentFolder, null, settings).Trim(), false, "_");
                            privateMetas.Add(pdfMeta);
                        }
                    }

                    // export attachments
                    attachmentFolder = Path.Combine(savedFolder, Path.GetFileNameWithoutExtension(msgfilename));
                    // Attachments are extracted under a local folder named after the saved mail's
                    // base name. The matching archive folder is named after the target PDF, for
                    // example D:\Archive\Inbox\Report for Report.PDF.
                    string pdfAttFolder = Path.Combine(Path.GetDirectoryName(targetPdfFile), Path.GetFileNameWithoutExtension(targetPdfFile));
                    if (settings.ExtractAttachments)
                    {
                        try
                        {
                            // attMetas is a shared field. It is reset before extraction and copied
                            // after it, so entries from an earlier mail are not added to this one.
                            attMetas = new List<Metadata>();
                            ExtractAttachments(null, email, currentFolder, attachmentFolder, pdfAttFolder, settings, false, transactionId);
                            privateMetas.AddRange(attMetas);

                            if (conversionType == "ARCHIVE")
                            {
                                try
                                {
                                    // add attachment path to list
                                    if (Directory.Exists(attachmentFolder))
                                    {
                                        // All files under the local attachment folder, including
                                        // subfolders, are joined with semicolons and the last one
                                        // is trimmed. For example, two files give a.pdf;sub\b.doc.
                                        // The result goes into the Job and the config file.
                                        string[] filesA = Directory.GetFiles(attachmentFolder, "*.*", SearchOption.AllDirectories);
                                        if (filesA != null && filesA.Length > 0)
                                        {
                                            foreach (string fil in filesA)
                                            {
                                                attachmentPaths += fil + ";";
                                            }
                                            attachmentPaths = attachmentPaths.TrimEnd(new char[] { ';' });
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch
                        {
                            // An extraction failure is logged but does not stop the mail. The mail
                            // is still saved and converted, without attachment entries from this
                            // point on.
                            logMessage = "\"" + email.Subject + "\";" + msgfilename + ": " + Properties.Resources.savingAttMail + " - " + Properties.Resources.failed + ".";
                            Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        }
                    }
                }


                //rest of new conversion in 'Archive Save and print as PDF'
                if (!settings.BackgroundProcessing || emailResult)
                {
                    //if print as PDF is selected, create pdf and archive
                    if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE")
                    {
                        // A Job is returned only when processing is not in the background or a
                        // mail result is requested. In background mode without a result, the
                        // .CONFIG file written below is the only record of the conversion.
                        job = new Job(settings, privateMetas);
                        job.TransactionId = transactionId;
                        job.OriginalFilename = email.Subject;
                        job.FilePath = emailZipFilename;
                        // Leading and trailing dots are trimmed, so .MSG becomes MSG. The same
                        // trimmed value goes into the config file.
                        job.FileExtension = settings.ExportExtension.Trim(new char[] { '.' });
                        job.ResultPdfFilePath = targetPdfFile;
                        job.Override = overrideFilename;
                        job.ConversionType = conversionType;
                        job.AttachmentPaths = attachmentPaths;
                        job.MailId = longEntryId;
                        job.InternalGuid = Guid.NewGuid().ToString();
                    }
                }

                if (conversionType == "ARCHIVE" && settings.ExportOption.Contains("PDF") || conversionType != "ARCHIVE")
                {
                    //-- commandline --
                    string fileConfig = Path.Combine(Path.GetDirectoryName(localMSGEmail), Path.GetFileNameWithoutExtension(localMSGEmail) + ".CONFIG");
                    // The config file sits next to the local mail and shares its base name, for
                    // example tmp3F2A.CONFIG. It is written in every conversion case, including
                    // background mode where no Job is created.
                    WriteConfigFileForBachProcessing(transactionId, fileConfig, longEntryId, conversionType, emailZipFilename, settings.ExportExtension.Trim(new char[] { '.' }), targetPdfFile, overrideFilename, attachmentPaths, email.Subject,
                                                        false, settings, privateMetas, singleMeta);
                }

                // The counter goes up before the archive move. The catch below takes it back when
                // the MSG or EML cannot be archived.
                msgCopiedLocal++;

                if (conversionType == "ARCHIVE")
                {
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        if (File.Exists(localMSGEmail))
                        {
                            // The archived mail takes the target's name with the export extension.
                            // For example, D:\Archive\Inbox\Report.PDF becomes
                            // D:\Archive\Inbox\Report.MSG. pathName is the target directory
                            // relative to the archive root, Inbox in this example.
                            msgfilename = Path.ChangeExtension(targetPdfFile, "." + settings.ExportExtension);

                            // move it to archiving folders if exists
                            string pathPart = Path.GetDirectoryName(msgfilename);
                            string pathName = Path.GetDirectoryName(targetPdfFile).Replace(settings.RootArchiveFolder, "").TrimStart(new char[] { '\\', '/' });
                            if (!Directory.Exists(pathPart))
                            {
                                Directory.CreateDirectory(pathPart);
                            }

                            if (Directory.Exists(attachmentFolder))
                            {
                                String[] filesA = Directory.GetFiles(attachmentFolder, "*.*", SearchOption.AllDirectories);
                                if (filesA != null && filesA.Length > 0)
                                {
                                    foreach (string fil in filesA)
                                    {
                                        // Each attachment path is made relative to
                                        // tempUploadsFolder, then the archive subfolder and the
                                        // local mail base name are removed from it. The rest is
                                        // placed in a folder named after the archived mail. For
                                        // example, C:\Temp\Up\Inbox\tmp3F2A\x.pdf becomes
                                        // Inbox\tmp3F2A\x.pdf, then x.pdf, then
                                        // D:\Archive\Inbox\Report\x.pdf. Replace removes every
                                        // occurrence of these texts in the path, not just the
                                        // leading one. A failed move of one file is skipped so the
                                        // others still move.
                                        string destFilePath = Path.GetFullPath(fil).Replace(Path.GetFullPath(tempUploadsFolder), "").TrimStart(new char[] { '\\', '/' });
                                        if (pathName.Length > 0)
                                        {
                                            destFilePath = destFilePath.Replace(pathName, "").TrimStart(new char[] { '\\', '/' });
                                        }
                                        destFilePath = destFilePath.Replace(Path.GetFileNameWithoutExtension(localMSGEmail), "").TrimStart(new char[] { '\\', '/' });
                                        string destAttFile = Path.Combine(Path.Combine(Path.GetDirectoryName(msgfilename), Path.GetFileNameWithoutExtension(msgfilename)), destFilePath);
                                        try
                                        {
                                            if (!Directory.Exists(Path.GetDirectoryName(destAttFile)))
                                            {
                                                Directory.CreateDirectory(Path.GetDirectoryName(destAttFile));
                                            }

                                            if (File.Exists(fil))
                                            {
                                                File.Move(fil, destAttFile);
                                            }
                                        }
                                        catch { }
                                    }

                                    // remove directory
                                    string[] remainingFiles = Directory.GetFiles(Path.Combine(tempUploadsFolder, pathName), "*");
                                    // Only files directly in the local subfolder are counted. When
                                    // there are none, the folder is deleted together with all of
                                    // its subfolders and anything still in them.
                                    if (remainingFiles.Length == 0)
                                    {
                                        Directory.Delete(Path.Combine(tempUploadsFolder, pathName), true);
                                    }
                                }
                            }

                            try
                            {
                                // update metadata path
                                privateMetas[0].Path.Value = msgfilename;

                                // export metadata file
                                if (settings.ExportMetadata)
                                {
                                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                                    {
                                        // The metadata file takes the archived name with the
                                        // metadata type as its extension, for example Report.XML.
                                        // If that file already exists, the full target name is
                                        // used instead, for example Report.PDF.XML. The switch
                                        // compares the type as stored; XLS and CSV both go to the
                                        // Excel exporter, and its last argument is true for CSV.
                                        metadataFilename = Path.Combine(Path.GetDirectoryName(targetPdfFile), Path.GetFileNameWithoutExtension(targetPdfFile) + "." + settings.MetadataType.ToUpper());
                                        if (File.Exists(metadataFilename))
                                        {
                                            metadataFilename = targetPdfFile + "." + settings.MetadataType.ToUpper();
                                        }
                                        switch (settings.MetadataType)
                                        {
                                            case "XLS":
                                                ExportMetadataAsExcelFile(settings, privateMetas, metadataFilename, false);
                                                break;

                                            case "CSV":
                                                ExportMetadataAsExcelFile(settings, privateMetas, metadataFilename, true);
                                                break;

                                            case "XML":
                                                ExportMetadataFileAsXml(settings, privateMetas, metadataFilename);
                                                break;
                                        }
                                    }
                                }

                                if (settings.UseCommandline)
                                {
                                    // The path runs once its variables are expanded and it exists.
                                    // A command that does not end with code 0 leaves the mail not
                                    // archived.
                                    string exe = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(settings.ProcessExe));
                                    if (File.Exists(exe) && Path.GetExtension(exe).ToLower() == ".exe")
                                    {
                                        // The arguments are built from the local mail path, not
                                        // the archive path, because in command-line mode the mail
                                        // is not moved. The file type comes from singleMeta when
                                        // it exists, otherwise from the export extension.
                                        string args = ReplaceCommandlineParams(settings.Commandline, localMSGEmail, singleMeta != null ? singleMeta.FileType.Value : settings.ExportExtension, false, email, currentFolder, settings);

                                        if (exe.Length > 0 && File.Exists(exe))
                                        {
                                            if (RunExternalExe(transactionId, exe, email.Subject, settings, args) != 0)
                                            {
                                                throw new System.Exception(Properties.Resources.errorCommandline);
                                            }
                                        }
                                    }

                                    if (settings.DoNotDeleteTemp)
                                    {
                                        // With DoNotDeleteTemp set, the local mail's base name and
                                        // path are recorded in a shared list for later deletion,
                                        // so the external program can still read the file.
                                        // Otherwise the local mail and any metadata file are
                                        // deleted right after the command returns 0.
                                        InteractiveJobsProcessing.Processing.AddJobIDToList(InteractiveJobsProcessing.Processing.JobIdsToDeleteAfterCommandline, InteractiveJobsProcessing.Processing.JobsToDeleteFilePath, Path.GetFileNameWithoutExtension(localMSGEmail), localMSGEmail);
                                    }
                                    else
                                    {
                                        if (File.Exists(localMSGEmail))
                                        {
                                            File.Delete(localMSGEmail);
                                        }
                                        if (File.Exists(metadataFilename))
                                        {
                                            File.Delete(metadataFilename);
                                        }
                                    }
                                }

                                // File.Move throws if the destination file already exists. The
                                // catch then treats the mail as not archived.
                                if (!settings.UseCommandline)
                                {
                                    // move it only if commandline is not used
                                    File.Move(localMSGEmail, msgfilename);
                                }
                            }
                            catch
                            {
                                // Nothing was archived: the mail is not counted, and the outer
                                // catch logs it and skips the post-archive settings.
                                msgCopiedLocal--;
                                throw;
                            }
                        }

                        logMessage = "\"" + email.Subject + "\";" + msgfilename + ": " + Properties.Resources.msgSavedLocal;
                        // This success line is written only for the move path. In command-line
                        // mode the mail stays local, and this log entry is not written for it.
                        if (!settings.UseCommandline)
                        {
                            Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        }

                        if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML"))
                        {
                            // Post-archive settings, handled in ApplySettingsAfterArchive and
                            // given the delete folder, run only after the move or the command line
                            // has succeeded, because any failure rethrows before this point.
                            ApplySettingsAfterArchive(settings, email, outlookDeleteFolder, currentFolder, transactionId);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A Job created earlier is discarded here, because null is returned. Failures are
                // reported only through the log.
                logMessage = "\"" + email.Subject + "\";" + msgfilename + Properties.Resources.msgSaving + " - " + ex.Message + ".";
                Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally
            {
                // The finally block deletes the temp file from GetTempFileName. For plain archive
                // exports without a command line, it also deletes any MSG or EML left over when
                // the move did not happen; for a conversion the ZIP holds the mail, so the MSG goes.
                if (File.Exists(localEmail))
                {
                    try
                    {
                        File.Delete(localEmail);
                    }
                    catch { }
                }

                if (conversionType != "ARCHIVE" || !settings.UseCommandline)
                {
                    if (conversionType != "ARCHIVE" || settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        if (File.Exists(localMSGEmail))
                        {
                            try
                            {
                                File.Delete(localMSGEmail);
                            }
                            catch { }
                        }
                    }
                }

                // COM objects are released even when saving failed. rdoMail stays null when
                // logon or the lookup failed, and the others are released all the same.
                try
                {
                    // Logoff runs even when Logon failed. Any exception during release is
                    // swallowed so it cannot replace the method's result.
                    rdoSession.Logoff();
                    if (rdoMail != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(rdoMail);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rdoSession);
                    if (sentItemsFolder != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sentItemsFolder);
                    }
                }
                catch { }
            }

            return job;
        }

        /// <summary>
        /// Saves each selected mail and returns the jobs that were created. Mails whose save
        /// returns null are left out. When isLicense is false, only the first mail is processed. An
        /// exception in the loop stops it and keeps the jobs collected so far. If the working
        /// folder cannot be created, an empty list is returned.
        /// </summary>
        public static List<Job> SaveEmailsLocal(List<MailItem> selectedEmails, Folder currentFolder, MAPIFolder outlookDeleteFolder, ProcessingSettings settings, string conversionType, bool isLicense, bool convertPDF, bool emailResult)
        {
            List<Job> jobs = new List<Job>();
            string pdffilename = "";
            string saveFolder = "";
            MAPIFolder sentItemsFolder = null;
            try
            {
                sentItemsFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            }
            catch { }

            // The conversion pattern is used here rather than the archive pattern. As in
            // SaveEmailWithGfi, the Sent Items pattern applies only when the current folder is the
            // default Sent Items folder and the pattern is not empty.
            string filenameVar = (sentItemsFolder != null && currentFolder.EntryID == sentItemsFolder.EntryID && settings.ConvertMSGFilenameForSentItems.Length > 0) ? settings.ConvertMSGFilenameForSentItems : settings.MessagePDFConversionFilename;

            //  set saveFolder according to use cases
            if ((conversionType != "ARCHIVE") && (emailResult != false))
            {
                saveFolder = tempUploadsFolder;
            }
            else if ((conversionType != "ARCHIVE") && (emailResult == false))
            {
                if (settings.BackgroundProcessing)
                {
                    saveFolder = settings.BackgroundProcessingFolder;
                }
                else
                {
                    saveFolder = tempUploadsFolder;
                }
            }
            else if ((settings.BackgroundProcessing) && (settings.ExportOption.Contains("PDF")))
            {
                saveFolder = settings.BackgroundProcessingFolder;
            }
            else
            {
                saveFolder = tempUploadsFolder;
            }

            // The folder is created only when it is missing. An empty folder name skips creation
            // and is passed through as it is.
            if (saveFolder.Length > 0 && !Directory.Exists(saveFolder))
            {
                try
                {
                    Directory.CreateDirectory(saveFolder);
                }
                catch
                {
                    return jobs;
                }
            }

            try
            {
                foreach (MailItem mailItem in selectedEmails)
                {
                    // SaveCount is called once per mail, before that mail is saved.
                    SaveCount(settings);
                    if (conversionType != "ARCHIVE")
                    {
                        if (selectedEmails.Count == 1)
                        {
                            // With a single mail, the user-chosen destination name is used as it
                            // is, and .PDF is appended unless it already ends with .pdf in any
                            // letter case. For example, C:\Out\report becomes C:\Out\report.PDF,
                            // and C:\Out\a.pdf stays unchanged.
                            pdffilename = destinationFilename + (!destinationFilename.ToLower().EndsWith(".pdf") ? ".PDF" : "");
                        }
                        else
                        {
                            // With several mails, each name is expanded from the pattern and
                            // placed in the destination folder when convertPDF is set, or in the
                            // archive root otherwise. The .pdf test checks the pattern, not the
                            // expanded name. In ARCHIVE mode pdffilename stays empty, so the save
                            // method builds the archive name itself.
                            pdffilename = Path.Combine(convertPDF ? destinationFolder : settings.RootArchiveFolder, Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filenameVar, mailItem, false, currentFolder, null, settings).Trim(), false, "_") + (!filenameVar.ToLower().EndsWith(".pdf") ? ".PDF" : ""));
                        }
                    }

                    Job job = null;

                    // Mails go to SaveEmail when the selected profile equals the resource value
                    // for none, and to SaveEmailWithGfi otherwise.
                    if (settings.SelectedGfiProfile == Properties.Resources.none)
                    {
                        job = SaveEmail(pdffilename, saveFolder, mailItem, currentFolder, outlookDeleteFolder, settings, conversionType, emailResult);
                    }
                    else
                    {
                        job = SaveEmailWithGfi(pdffilename, saveFolder, mailItem, currentFolder, outlookDeleteFolder, settings, conversionType, emailResult);
                    }

                    if (job != null)
                    {
                        jobs.Add(job);
                    }

                    if (!isLicense)
                    {
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    foreach (MailItem mailItem in selectedEmails)
                    {
                        // Every mail item in the list is released as a COM object, including any
                        // skipped by the unlicensed break or by an exception. The caller must not
                        // use these items after this method returns.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(mailItem);
                    }
                    if (sentItemsFolder != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sentItemsFolder);
                    }
                }
                catch { }
            }

            return jobs;
        }
    }
}
