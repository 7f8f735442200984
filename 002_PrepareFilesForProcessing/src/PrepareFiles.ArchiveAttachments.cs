/*
 * Saves selected Outlook attachments into a local working folder through a Redemption RDO session,
 * then either prepares them for PDF conversion or files them straight into the archive.
 * SaveAttachmentsLocal chooses the working folder, walks the selection, and calls SaveAtt, or
 * SaveAttWithGfi when a profile other than the "none" resource is selected. Both methods build an
 * archive target from the filename and folder templates in the settings. They shorten the target
 * if it exceeds MAX_PATH, make it unique, and build metadata records. For PDF output they return a
 * Job in interactive mode and write a .CONFIG file. For plain MSG or EML output they move the
 * local copy into the archive or hand it to an external program. Class-level state used here
 * includes overrideFilename, outlookApp, attCopiedLocal, tempUploadsFolder and settingsFolderPath.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Redemption;
using Microsoft.Office.Interop.Outlook;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;


namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Returns a Job only in interactive (non-background) mode when the export option contains
        /// PDF. It returns null on a null attachment, on any exception, and in every other mode. A
        /// path too long even after shortening also ends the method early with the still-null job.
        /// Files the method creates are the zero-byte temp file, which is always removed in
        /// finally, the local copy at newPath, and, when PDF is requested, a .CONFIG file next to
        /// that copy.
        /// </summary>
        static Job SaveAtt(string pdfFilename, string localAttachmentFolder, Attachment att, MailItem parentAtt,
            Folder currentFolder, MAPIFolder outlookDeleteFolder, ProcessingSettings settings)
        {

            // A null attachment returns before any temp file or COM session is created, so finally
            // has nothing to clean up.
            if (att is null)

                return null;

            // Path.GetTempFileName creates a zero-byte file with a unique name. Only that name is
            // reused, and the file itself is deleted in finally.
            string attachmentPath = Path.GetTempFileName();

            // The local copy takes the temp file's unique base name plus the attachment's own
            // extension. For example, temp "tmpA1B2.tmp" and attachment "report.docx" give
            // "<localAttachmentFolder>\tmpA1B2.docx". Two attachments with the same name therefore
            // never overwrite each other locally.
            string newPath = Path.Combine(localAttachmentFolder,
                                          Path.ChangeExtension(Path.GetFileName(attachmentPath),
                                                                Path.GetExtension(att.FileName)));

            // These paths start empty so the catch block and later checks can use them even when a
            // step before their assignment failed.
            string msgPath = "", logMessage = "", attArchivePath = "", destinationPath = "", finalPath = "", metadataPath = "";

            // One transaction id is fetched per attachment and reused for every log line, the Job
            // and the config file, so all entries for this attachment can be matched up.
            int transactionId = GetCurrentTransactionId();
            Metadata singleMeta;
            // Collects the records passed to the Job, the config file and the metadata export. The
            // archived-attachment record, when present, is added before the PDF record.
            List<Metadata> metadataList = new();
            Job job = null;

            Redemption.RDOAttachment rdoAtt = null;
            // If Logon or the lookup fails, rdoAtt
            // stays null and SaveAsFile below throws, which the outer catch logs as a save
            // failure.
            Redemption.RDOSession objSession = new Redemption.RDOSession();

            try
            {
                ((Redemption.IRDOSession)objSession).Logon();
                // Wraps the Outlook attachment as an RDO object so it can be written to disk with
                // SaveAsFile.
                rdoAtt = objSession.GetRDOObjectFromOutlookObject(att);
            }
            catch
            {

            }

            // Stays null when the lookup fails. Then the sent-items filename template is never
            // chosen.
            MAPIFolder sentFolder = null;
            try
            {
                // The sent folder comes from the store of the folder shown in the active explorer
                // window, not from currentFolder's store. It is compared with currentFolder by
                // EntryID below.
                sentFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            }
            catch
            {

            }

            try
            {
                // The sent-items template is used only when currentFolder is that sent folder and
                // the template is non-empty. Otherwise AttachmentArchiveFilename applies. For
                // example, an empty ConvertATTFilenameForSentItems always falls back to the
                // archive template, even in sent items.
                string convertFilename = (sentFolder != null && currentFolder.EntryID == sentFolder.EntryID && settings.ConvertATTFilenameForSentItems.Length > 0) ? settings.ConvertATTFilenameForSentItems : settings.AttachmentArchiveFilename;
                // Expands the template for this attachment, trims it and replaces invalid filename
                // characters with "_". ".PDF" is appended unless the template itself already ends
                // in ".pdf", compared case-insensitively. For example, a template expanding to
                // "Invoice 42" becomes "Invoice 42.PDF".
                string attFileNameStr = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt,
                                                                               false, currentFolder, att, settings).Trim(),
                                                                               false, "_") + (!convertFilename.ToLower().EndsWith(".pdf") ? ".PDF" : "");

                // The folder template is expanded with the folder flag set and without the
                // attachment, so the folder depends only on the mail and folder values.
                string dirPath = Utils.FilenameFromVariables(settings.DestinationPathFolder, parentAtt, true, currentFolder, null, settings).Trim();
                // By Path.Combine rules, a rooted dirPath would replace RootArchiveFolder entirely
                // instead of being appended to it.
                destinationPath = Path.Combine(Path.Combine(settings.RootArchiveFolder, dirPath), attFileNameStr);
                

                rdoAtt.SaveAsFile(newPath);
                // msgPath is set only after SaveAsFile succeeds. If saving throws, the error log
                // in catch shows an empty path after the attachment name.
                msgPath = newPath;
                

                // The "saved locally" message is logged only when PDF output is requested. For
                // plain MSG or EML output, the log entry is the one written after the archive
                // move.
                if (settings.ExportOption.Contains("PDF"))
                {
                    logMessage = "\"" + att.FileName + "\";" + newPath + ": " +
                          PrepareFilesForProcessing.Properties.Resources.attSavedLocal;
                    Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                }


                // A target at or above MAX_PATH characters is first shortened relative to the
                // archive root by Utils.ReduceFilePath.
                if (destinationPath.Length >= MAX_PATH)
                {
                    

                    string fn = Utils.ReduceFilePath(settings.RootArchiveFolder, destinationPath);
                    // When shortening is not enough, the attachment is skipped with a pathTooLong
                    // log entry. The return passes through finally, so the temp file and COM
                    // objects are still released.
                    if (fn.Length >= MAX_PATH)
                    {
                        logMessage = "\"" + att.FileName + "\";" + fn + ": " + PrepareFilesForProcessing.Properties.Resources.pathTooLong;
                        Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return job;
                    }
                    destinationPath = fn;
                    // The target directory is created here only on the shortened path. For an
                    // ordinary path, a missing directory means the uniqueness scan below is
                    // skipped.
                    if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                    }
                }

                finalPath = destinationPath;

                //No listen files for overrideFiner conversion needed, because Option has been selected, file has to replaced
                if (!overrideFilename && Directory.Exists(Path.GetDirectoryName(destinationPath)))
                {
                    // The directory listing is read once. Candidate names are checked against this
                    // snapshot, not against the live folder.
                    string[] files = Directory.GetFiles(Path.GetDirectoryName(destinationPath), "*.*");
                    // Numbering starts only when Utils.CheckName rejects the plain name against
                    // the listing. An empty directory keeps the plain name.
                    if (files.Length > 0 && !Utils.CheckName(finalPath, files))
                    {
                        int idx = 1;
                        while (true)
                        {
                            // Candidates are "<base>-1.PDF", "-2.PDF" and so on, always with
                            // ".PDF". For example, if "Invoice 42.PDF" is rejected, "Invoice
                            // 42-1.PDF" is tried next. The loop has no upper bound and ends at the
                            // first name CheckName accepts.
                            finalPath = Path.Combine(Path.GetDirectoryName(destinationPath), Path.GetFileNameWithoutExtension(destinationPath) + "-" + idx.ToString() + ".PDF");
                            if (Utils.CheckName(finalPath, files))
                                break;
                            idx++;
                        }
                    }
                }

                destinationPath = finalPath;
                // The attachment's archive name shares the chosen base name but keeps its own
                // extension. For example, "...\Invoice 42-1.PDF" with "report.docx" gives
                // "...\Invoice 42-1.docx".
                attArchivePath = Path.ChangeExtension(destinationPath, Path.GetExtension(att.FileName));

                // The message argument is null here. The record is built from the parent mail and
                // folder only.
                singleMeta = MetadataForMessage(null, parentAtt, currentFolder, settings);

                if (singleMeta is not null)
                {
                    // For MSG or EML output, the descriptive data describes the attachment in its
                    // own format at attArchivePath. For PDF output, it describes the PDF at
                    // destinationPath.
                    if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                    {
                        singleMeta.Extension.Value = "ATT";
                        singleMeta.FileType.Value = Path.GetExtension(att.FileName).Trim('.').ToUpper();
                    }
                    else
                    {
                        singleMeta.Extension.Value = "PDF";
                        singleMeta.FileType.Value = "PDF";
                    }
                    if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                    {
                        singleMeta.Path.Value = attArchivePath;
                    }
                    else
                    {
                        singleMeta.Path.Value = destinationPath;
                    }
                    // FileName in the record is the expanded template without the ".PDF" suffix
                    // that attFileNameStr received. For example, the record holds "Invoice 42"
                    // while the target is "Invoice 42.PDF".
                    singleMeta.Counter.Value = settings.Counter.ToString();
                    singleMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                    singleMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");
                }

                // conversionType is always "ARCHIVE" in this method, so the check before the
                // archive move below always passes.
                string conversionType = "ARCHIVE";
                string mailId = "";
                // mailId stays empty when the attachment has no parent mail. It is passed
                // unchanged to the Job and the config file.
                if (parentAtt is not null)
                {
                    mailId = parentAtt.EntryID;
                }
                // Contains matches any option string that includes MSG or EML, including ones that
                // also request PDF. The exact-match checks further down separate the plain cases.
                if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML"))
                {
                    // A separate record for the archived attachment itself. Its Extension,
                    // FileType and Path are set only when the export extension is MSG or EML.
                    // Otherwise it keeps what MetadataFromVariables filled in.
                    Metadata archivedAttMeta = MetadataFromVariables(settings.MetadataVariables,
                              null, parentAtt, currentFolder, settings);
                    if (archivedAttMeta is not null)
                    {
                        if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                        {
                            archivedAttMeta.Extension.Value = "ATTARCHIVED";
                            archivedAttMeta.FileType.Value = Path.GetExtension(att.FileName).Trim('.').ToUpper();
                            archivedAttMeta.Path.Value = attArchivePath;
                        }
                        archivedAttMeta.Counter.Value = settings.Counter.ToString();
                        archivedAttMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                        archivedAttMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");
                        metadataList.Add(archivedAttMeta);
                    }

                    if (settings.ExportMetadata)
                    {
                        // This is an exact match, unlike the Contains check above. Only a plain
                        // MSG or EML setting writes a metadata file here, and a combined option
                        // skips it. If a file with that name already exists, or the attachment
                        // itself goes there (an .xml attachment with XML metadata), the full file
                        // name plus the type is used instead, for example "A.PDF.XML".
                        if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                        {
                            // The metadata file sits beside the target with the metadata type as
                            // extension. For example, "...\Invoice 42.PDF" with XML gives
                            // "...\Invoice 42.XML".
                            metadataPath = Path.Combine(Path.GetDirectoryName(destinationPath),
                                                        Path.GetFileNameWithoutExtension(destinationPath) +
                                                         "." + settings.MetadataType.ToUpper());
                            if (File.Exists(metadataPath) || string.Equals(Path.GetExtension(attArchivePath), "." + settings.MetadataType, StringComparison.OrdinalIgnoreCase))
                            {
                                metadataPath = destinationPath + "." + settings.MetadataType.ToUpper();
                            }

                            // Only the exact upper-case values XLS, CSV and XML write a file. Any
                            // other type writes nothing. The list at this point holds at most the
                            // archived-attachment record, because the PDF record is added
                            // afterwards.
                            if (settings.MetadataType == "XLS")
                            {
                                ExportMetadataAsExcelFile(settings, metadataList, metadataPath, false);
                            }
                            else if (settings.MetadataType == "CSV")
                            {
                                // CSV uses the same exporter as XLS, with its last flag set to
                                // true.
                                ExportMetadataAsExcelFile(settings, metadataList, metadataPath, true);
                            }
                            else if (settings.MetadataType == "XML")
                            {
                                ExportMetadataFileAsXml(settings, metadataList, metadataPath);
                            }
                        }
                    }
                }

                // The PDF record is appended after the archived-attachment record, so when both
                // exist it is second in the list.
                if (settings.ExportOption.Contains("PDF"))
                {
                    Metadata pdfMetadata = MetadataFromVariables(settings.MetadataVariables,
                             null, parentAtt, currentFolder, settings);
                    if (pdfMetadata is not null)
                    {
                        pdfMetadata.Extension.Value = "PDF";
                        pdfMetadata.FileType.Value = "PDF";
                        pdfMetadata.Counter.Value = settings.Counter.ToString();
                        pdfMetadata.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                        pdfMetadata.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");
                        metadataList.Add(pdfMetadata);
                    }
                }

                // In background mode no Job is returned. The .CONFIG file written below is then
                // the only hand-off for the conversion.
                if (!settings.BackgroundProcessing && settings.ExportOption.Contains("PDF"))
                {

                    // The Job reads from the local copy (msgPath), writes to the unique PDF
                    // target, and carries a fresh GUID so each Job is distinct even for repeated
                    // attachments.
                    job = new(settings, metadataList)
                    {
                        TransactionId = transactionId,
                        OriginalFilename = att.FileName,
                        FilePath = msgPath,
                        FileExtension = Path.GetExtension(att.FileName).Trim('.'),
                        ResultPdfFilePath = destinationPath,
                        Override = overrideFilename,
                        ConversionType = conversionType,
                        AttachmentPaths = "",
                        MailId = mailId,

                        InternalGuid = Guid.NewGuid().ToString()
                    };
                }

                if (settings.ExportOption.Contains("PDF"))
                {
                    // The config file takes the local copy's base name. For example,
                    // "tmpA1B2.docx" gives "tmpA1B2.CONFIG" in the same working folder. It is
                    // written in both interactive and background mode whenever PDF is requested.
                    string configFile = Path.Combine(Path.GetDirectoryName(msgPath), Path.GetFileNameWithoutExtension(msgPath) + ".CONFIG");

                    // Receives the same source, target, override flag and metadata as the Job,
                    // plus singleMeta, so a batch run can convert the file without this method.
                    WriteConfigFileForBachProcessing(transactionId, configFile, mailId, conversionType, msgPath,
                                    Path.GetExtension(att.FileName).Trim('.'),
                                    destinationPath, overrideFilename, "", att.FileName, false, settings, metadataList, singleMeta);
                }


                // Counts every attachment that gets this far, whether or not a Job was created.
                attCopiedLocal++;

                if (conversionType == "ARCHIVE")
                {
                    // Only a plain MSG or EML option moves or hands off the local copy. With a
                    // combined option that includes PDF, the copy stays in the working folder as
                    // the conversion source.
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        // When the local copy is missing, the move and command line are skipped,
                        // but the success message below is still built and logged.
                        if (File.Exists(newPath))
                        {
                            string destPath = Path.GetDirectoryName(attArchivePath);

                            string relativeFolderPath = Path.GetDirectoryName(attArchivePath).Replace(settings.RootArchiveFolder, "").TrimStart('\\', '/');

                            // The archive folder is created before the move or the external
                            // program, because File.Move does not create directories.
                            if (!Directory.Exists(destPath))
                            {
                                Directory.CreateDirectory(destPath);
                            }

                            try
                            {
                                if (settings.UseCommandline)
                                {
                                    // The external program runs only if the configured path, its
                                    // variables expanded, exists as a file with an .exe extension.
                                    string exe = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(settings.ProcessExe));
                                    if (File.Exists(exe) && Path.GetExtension(exe).ToLower() == ".exe")
                                    {
                                        // The command line template is filled from the local copy
                                        // path and singleMeta's file type, so the external program
                                        // works on newPath, not on an archived file.
                                        string parameters = ReplaceCommandlineParams(settings.Commandline, newPath, singleMeta.FileType.Value, true, parentAtt, currentFolder, settings);

                                        if (exe.Length > 0 && File.Exists(exe))
                                        {
                                            RunExternalExe(transactionId, exe, att.FileName, settings, parameters);
                                        }
                                    }

                                    // With DoNotDeleteTemp, the local copy is registered by base
                                    // name and path in Processing's deferred-deletion list, to be
                                    // removed after the external program is done with it.
                                    // Otherwise the copy and any metadata file are deleted right
                                    // after RunExternalExe returns.
                                    if (settings.DoNotDeleteTemp)
                                    {
                                        Processing.AddJobIDToList(Processing.JobIdsToDeleteAfterCommandline, Processing.JobsToDeleteFilePath, Path.GetFileNameWithoutExtension(newPath), newPath);
                                    }
                                    else
                                    {
                                        if (File.Exists(newPath))
                                        {
                                            File.Delete(newPath);
                                        }

                                        if (File.Exists(metadataPath))
                                        {
                                            File.Delete(metadataPath);
                                        }
                                    }
                                }

                                if (!settings.UseCommandline)
                                {
                                    // Without the command line option, the local copy is moved
                                    // into the archive under attArchivePath. Any error here, including a
                                    // file that already exists, is swallowed, and the success
                                    // message below is still logged.
                                    File.Move(newPath, attArchivePath);
                                }
                            }
                            catch
                            {

                            }
                        }

                        // The success entry names attArchivePath. It is logged only without the
                        // command line option, even when the move above failed or the local copy
                        // was missing.
                        logMessage = "\"" + att.FileName + "\";" + attArchivePath + ": " + PrepareFilesForProcessing.Properties.Resources.msgSavedLocal;

                        if (!settings.UseCommandline)
                        {
                            Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder,settings.DestinationLogFilename, settings.CreateLog);
                        }
                    }
                }

                return job;
            }
            catch (System.Exception err)
            {
                // Any exception from the save, path handling, metadata or archive steps ends here.
                // Any Job already built is discarded, and null is returned.
                logMessage = "\"" + att.FileName + "\";" + msgPath + ": " + PrepareFilesForProcessing.Properties.Resources.attSaving + " - " + err.Message + ".";

                Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally
            {
                // Only the zero-byte temp file is removed here. The local copy at newPath has a
                // different extension and is left for the conversion, the external program or the
                // move above.
                if (File.Exists(attachmentPath))
                {
                    try
                    {
                        File.Delete(attachmentPath);
                    }
                    catch
                    {

                    }
                }

                try
                {
                    // The session is logged off before its COM objects are released. Errors are
                    // ignored so cleanup never hides the method's result. The attachment itself is
                    // released by SaveAttachmentsLocal, not here.
                    objSession.Logoff();
                    if (rdoAtt is not null)
                    {
                        Marshal.ReleaseComObject(rdoAtt);
                    }
                    Marshal.ReleaseComObject(objSession);

                    if (sentFolder is not null)
                    {
                        Marshal.ReleaseComObject(sentFolder);
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Same flow as SaveAtt, except that for options other than plain MSG or EML the saved
        /// attachment and the selected profile file go to CreateZip. The resulting ZIP is then the
        /// conversion source for the Job and config file. It also deletes the local copy in finally
        /// for plain MSG or EML output without the command line option.
        /// </summary>
        static Job SaveAttWithGfi(string pdfFilename, string localAttachmentFolder, Attachment att, MailItem parentAtt,
                    Folder currentFolder, MAPIFolder outlookDeleteFolder, ProcessingSettings settings)
        {
            if (att is null) return null;

            // settingsFolderPath is a class-level field set again on every call. If it is empty,
            // the method returns null before any temp file or session exists.
            settingsFolderPath = GetRootSettingsFolder();
            if (string.IsNullOrEmpty(settingsFolderPath))
                return null;

            string attachmentPath = Path.GetTempFileName();

            string newPath = Path.Combine(localAttachmentFolder,
                                          Path.ChangeExtension(Path.GetFileName(attachmentPath),
                                                                Path.GetExtension(att.FileName)));

            // The ZIP shares the local copy's unique base name. For example, "tmpA1B2.docx" pairs
            // with "tmpA1B2.ZIP" in the same folder.
            string zipPath = Path.Combine(localAttachmentFolder,
                                          Path.ChangeExtension(Path.GetFileName(attachmentPath),
                                                                ".ZIP"));

            // The profile file is looked up as "<settings
            // root>\Profiles\<SelectedGfiProfile>.gfi".
            string gfiFile = Path.Combine(settingsFolderPath, "Profiles", settings.SelectedGfiProfile + ".gfi");

            string msgPath = "", logMessage = "", attArchivePath = "", destinationPath = "", finalPath = "", metadataPath = "";

            int transactionId = GetCurrentTransactionId();
            Metadata singleMeta;
            List<Metadata> metadataList = new();
            Job job = null;

            // A ZIP attachment would otherwise get the same name as zipPath, because file names
            // compare case-insensitively on Windows. For example, "tmpA1B2.zip" becomes
            // "tmpA1B2_SourceForZip.zip".
            if (Path.GetExtension(att.FileName).ToLower() == ".zip")
            {
                newPath = Path.Combine(Path.GetDirectoryName(newPath), Path.GetFileNameWithoutExtension(newPath) + "_SourceForZip" + Path.GetExtension(newPath));
            }

            Redemption.RDOAttachment rdoAtt = null;
            Redemption.RDOSession objSession = new Redemption.RDOSession();

            try
            {
                ((Redemption.IRDOSession)objSession).Logon();
                // As in SaveAtt, a failed logon or lookup leaves rdoAtt null, and SaveAsFile below
                // throws into the outer catch.
                rdoAtt = objSession.GetRDOObjectFromOutlookObject(att);
            }
            catch
            {

            }

            MAPIFolder sentFolder = null;
            try
            {
                // The sent folder comes from the active explorer's store. Failure leaves it null,
                // and the default archive template is used.
                sentFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            }
            catch
            {

            }

            try
            {
                string convertFilename = (sentFolder != null && currentFolder.EntryID == sentFolder.EntryID && settings.ConvertATTFilenameForSentItems.Length > 0) ? settings.ConvertATTFilenameForSentItems : settings.AttachmentArchiveFilename;
                string attFileNameStr = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt,
                                                                               false, currentFolder, att, settings).Trim(),
                                                                               false, "_") + (!convertFilename.ToLower().EndsWith(".pdf") ? ".PDF" : "");

                string dirPath = Utils.FilenameFromVariables(settings.DestinationPathFolder, parentAtt, true, currentFolder, null, settings).Trim();
                destinationPath = Path.Combine(Path.Combine(settings.RootArchiveFolder, dirPath), attFileNameStr);
                


                // Saves to newPath, which carries the "_SourceForZip" suffix for ZIP attachments.
                rdoAtt.SaveAsFile(newPath);
                msgPath = newPath;
                

                if (settings.ExportOption.Contains("PDF"))
                {
                    logMessage = "\"" + att.FileName + "\";" + newPath + ": " +
                          PrepareFilesForProcessing.Properties.Resources.attSavedLocal;
                    Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                }


                // The same MAX_PATH shortening and early return as in SaveAtt. Returning here
                // happens before any ZIP is created.
                if (destinationPath.Length >= MAX_PATH)
                {
                    

                    string fn = Utils.ReduceFilePath(settings.RootArchiveFolder, destinationPath);
                    if (fn.Length >= MAX_PATH)
                    {
                        logMessage = "\"" + att.FileName + "\";" + fn + ": " + PrepareFilesForProcessing.Properties.Resources.pathTooLong;
                        Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return job;
                    }
                    destinationPath = fn;
                    if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                    }
                }

                finalPath = destinationPath;

                //No listen files for overrideFiner conversion needed, because Option has been selected, file has to replaced
                if (!overrideFilename && Directory.Exists(Path.GetDirectoryName(destinationPath)))
                {
                    string[] files = Directory.GetFiles(Path.GetDirectoryName(destinationPath), "*.*");
                    if (files.Length > 0 && !Utils.CheckName(finalPath, files))
                    {
                        int idx = 1;
                        while (true)
                        {
                            // Numbered candidates always end in ".PDF", as in SaveAtt, and are
                            // checked against a single directory listing.
                            finalPath = Path.Combine(Path.GetDirectoryName(destinationPath), Path.GetFileNameWithoutExtension(destinationPath) + "-" + idx.ToString() + ".PDF");
                            if (Utils.CheckName(finalPath, files))
                                break;
                            idx++;
                        }
                    }
                }

                destinationPath = finalPath;
                // The archive name keeps the attachment's extension on the uniquely chosen base
                // name.
                attArchivePath = Path.ChangeExtension(destinationPath, Path.GetExtension(att.FileName));

                if (settings.ExportOption != "MSG" && settings.ExportOption != "EML")
                {
                    // The name used inside the ZIP is the sanitized original base name plus its
                    // extension. If the attachment has no name, the target's file name is used.
                    // For example, "re:port.docx" becomes "re_port.docx", assuming ":" counts as
                    // invalid.
                    string attFilename = Utils.ReplaceInvalidChars((att.FileName is not null && att.FileName.Length > 0) ? Path.GetFileNameWithoutExtension(att.FileName) : Path.GetFileName(destinationPath), false, "_") + Path.GetExtension(att.FileName);
                    // Runs only for options other than plain MSG or EML, so the ZIP exists only
                    // when some conversion is expected.
                    CreateZip(zipPath, gfiFile, newPath, attFilename, parentAtt, currentFolder, settings, destinationPath);
                }
                

                // The same record setup as in SaveAtt, made after the ZIP is built.
                singleMeta = MetadataForMessage(null, parentAtt, currentFolder, settings);

                if (singleMeta is not null)
                {
                    if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                    {
                        singleMeta.Extension.Value = "ATT";
                        singleMeta.FileType.Value = Path.GetExtension(att.FileName).Trim('.').ToUpper();
                    }
                    else
                    {
                        singleMeta.Extension.Value = "PDF";
                        singleMeta.FileType.Value = "PDF";
                    }
                    if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                    {
                        singleMeta.Path.Value = attArchivePath;
                    }
                    else
                    {
                        singleMeta.Path.Value = destinationPath;
                    }
                    singleMeta.Counter.Value = settings.Counter.ToString();
                    singleMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                    singleMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");

                }

                string conversionType = "ARCHIVE";
                string mailId = "";
                if (parentAtt is not null)
                {
                    mailId = parentAtt.EntryID;
                }
                if (settings.ExportOption.Contains("MSG") || settings.ExportOption.Contains("EML"))
                {
                    // As in SaveAtt, this record describes the archived attachment and is added
                    // before any PDF record.
                    Metadata archivedAttMeta = MetadataFromVariables(settings.MetadataVariables,
                              null, parentAtt, currentFolder, settings);
                    if (archivedAttMeta is not null)
                    {
                        if (settings.ExportExtension == "MSG" || settings.ExportExtension == "EML")
                        {
                            archivedAttMeta.Extension.Value = "ATTARCHIVED";
                            archivedAttMeta.FileType.Value = Path.GetExtension(att.FileName).Trim('.').ToUpper();
                            archivedAttMeta.Path.Value = attArchivePath;
                        }
                        archivedAttMeta.Counter.Value = settings.Counter.ToString();
                        archivedAttMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                        archivedAttMeta.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");
                        metadataList.Add(archivedAttMeta);
                    }

                    if (settings.ExportMetadata)
                    {
                        if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                        {
                            metadataPath = Path.Combine(Path.GetDirectoryName(destinationPath),
                                                        Path.GetFileNameWithoutExtension(destinationPath) +
                                                         "." + settings.MetadataType.ToUpper());
                            // A name clash, or an attachment whose own extension equals the
                            // metadata type, switches to the "<full target name>.<TYPE>" form.
                            if (File.Exists(metadataPath) || string.Equals(Path.GetExtension(attArchivePath), "." + settings.MetadataType, StringComparison.OrdinalIgnoreCase))
                            {
                                metadataPath = destinationPath + "." + settings.MetadataType.ToUpper();
                            }

                            if (settings.MetadataType == "XLS")
                            {
                                ExportMetadataAsExcelFile(settings, metadataList, metadataPath, false);
                            }
                            else if (settings.MetadataType == "CSV")
                            {
                                ExportMetadataAsExcelFile(settings, metadataList, metadataPath, true);
                            }
                            else if (settings.MetadataType == "XML")
                            {
                                ExportMetadataFileAsXml(settings, metadataList, metadataPath);
                            }
                        }
                    }
                }

                if (settings.ExportOption.Contains("PDF"))
                {
                    Metadata pdfMetadata = MetadataFromVariables(settings.MetadataVariables,
                             null, parentAtt, currentFolder, settings);
                    if (pdfMetadata is not null)
                    {
                        pdfMetadata.Extension.Value = "PDF";
                        pdfMetadata.FileType.Value = "PDF";
                        pdfMetadata.Counter.Value = settings.Counter.ToString();
                        pdfMetadata.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
                        pdfMetadata.FileName.Value = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertFilename, parentAtt, false, currentFolder, att, settings).Trim(), false, "_");
                        metadataList.Add(pdfMetadata);
                    }
                }

                if (!settings.BackgroundProcessing && settings.ExportOption.Contains("PDF"))
                {

                    // Unlike SaveAtt, the Job's source is the ZIP, while OriginalFilename and
                    // FileExtension still describe the attachment.
                    job = new(settings, metadataList)
                    {
                        TransactionId = transactionId,
                        OriginalFilename = att.FileName,
                        FilePath = zipPath,
                        FileExtension = Path.GetExtension(att.FileName).Trim('.'),
                        ResultPdfFilePath = destinationPath,
                        Override = overrideFilename,
                        ConversionType = conversionType,
                        AttachmentPaths = "",
                        MailId = mailId,

                        InternalGuid = Guid.NewGuid().ToString()
                    };
                }

                // Inside this block the option contains PDF, so it is never exactly MSG or EML.
                // The config file is named after the ZIP, for example "tmpA1B2.CONFIG".
                if (settings.ExportOption.Contains("PDF"))
                {
                    string configFile = "";
                    if (settings.ExportOption != "MSG" && settings.ExportOption != "EML")
                    {
                        configFile = Path.Combine(Path.GetDirectoryName(zipPath), Path.GetFileNameWithoutExtension(zipPath) + ".CONFIG");
                    }
                    else
                    {
                        configFile = Path.Combine(Path.GetDirectoryName(msgPath), Path.GetFileNameWithoutExtension(msgPath) + ".CONFIG");
                    }
                   
                    // The config file also points at zipPath as the source.
                    WriteConfigFileForBachProcessing(transactionId, configFile, mailId, conversionType, zipPath,
                              Path.GetExtension(att.FileName).Trim('.'),
                              destinationPath, overrideFilename, "", att.FileName, false, settings, metadataList, singleMeta);
                }


                // Counted once per attachment that reaches this point, as in SaveAtt.
                attCopiedLocal++;

                if (conversionType == "ARCHIVE")
                {
                    // For plain MSG or EML no ZIP was created, and the uncompressed local copy is
                    // archived or handed to the external program.
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        if (File.Exists(newPath))
                        {
                            string destPath = Path.GetDirectoryName(attArchivePath);

                            string relativeFolderPath = Path.GetDirectoryName(attArchivePath).Replace(settings.RootArchiveFolder, "").TrimStart('\\', '/');

                            if (!Directory.Exists(destPath))
                            {
                                Directory.CreateDirectory(destPath);
                            }

                            try
                            {
                                if (settings.UseCommandline)
                                {
                                    string exe = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(settings.ProcessExe));
                                    if (File.Exists(exe) && Path.GetExtension(exe).ToLower() == ".exe")
                                    {
                                        // The external program receives the local copy path, and
                                        // singleMeta supplies the file type.
                                        string parameters = ReplaceCommandlineParams(settings.Commandline, newPath, singleMeta.FileType.Value, true, parentAtt, currentFolder, settings);

                                        if (exe.Length > 0 && File.Exists(exe))
                                        {
                                            RunExternalExe(transactionId, exe, att.FileName, settings, parameters);
                                        }
                                    }

                                    // With DoNotDeleteTemp the copy is queued for later deletion.
                                    // Otherwise it and any metadata file are deleted at once.
                                    if (settings.DoNotDeleteTemp)
                                    {
                                        Processing.AddJobIDToList(Processing.JobIdsToDeleteAfterCommandline, Processing.JobsToDeleteFilePath, Path.GetFileNameWithoutExtension(newPath), newPath);
                                    }
                                    else
                                    {
                                        if (File.Exists(newPath))
                                        {
                                            File.Delete(newPath);
                                        }

                                        if (File.Exists(metadataPath))
                                        {
                                            File.Delete(metadataPath);
                                        }
                                    }
                                }

                                if (!settings.UseCommandline)
                                {
                                    // Moves the copy into the archive. A failure is swallowed, and
                                    // finally then deletes the leftover copy.
                                    File.Move(newPath, attArchivePath);
                                }
                            }
                            catch
                            {

                            }
                        }

                        // The success entry is logged only without the command line option, as in
                        // SaveAtt.
                        logMessage = "\"" + att.FileName + "\";" + attArchivePath + ": " + PrepareFilesForProcessing.Properties.Resources.msgSavedLocal;

                        if (!settings.UseCommandline)
                        {
                            Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        }
                    }
                }

                return job;
            }
            catch (System.Exception err)
            {
                // The catch writes the error entry and returns null, as in SaveAtt. msgPath is
                // empty when SaveAsFile did not complete.
                logMessage = "\"" + att.FileName + "\";" + msgPath + ": " + PrepareFilesForProcessing.Properties.Resources.attSaving + " - " + err.Message + ".";

                Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally
            {
                // Removes the zero-byte temp file. The ZIP and, for PDF output, the local copy
                // stay as conversion inputs.
                if (File.Exists(attachmentPath))
                {
                    try
                    {
                        File.Delete(attachmentPath);
                    }
                    catch
                    {

                    }
                }

                // For plain MSG or EML without the command line option, any local copy still
                // present after the move attempt is deleted. After a successful move nothing is
                // left to delete, and after a failed move the copy is removed anyway.
                if (!settings.UseCommandline)
                {
                    if (settings.ExportOption == "MSG" || settings.ExportOption == "EML")
                    {
                        if (File.Exists(newPath))
                        {
                            try
                            {
                                File.Delete(newPath);
                            }
                            catch
                            { }
                        }
                    }
                }



                try
                {
                    // Logs off and releases the session objects. Errors are swallowed, as in
                    // SaveAtt.
                    objSession.Logoff();
                    if (rdoAtt is not null)
                    {
                        Marshal.ReleaseComObject(rdoAtt);
                    }
                    Marshal.ReleaseComObject(objSession);

                    if (sentFolder is not null)
                    {
                        Marshal.ReleaseComObject(sentFolder);
                    }
                }
                catch
                {

                }
            }
        }
        
        /// <summary>
        /// Returns one Job per attachment that produced one. The list is empty in background mode,
        /// on failures and for plain MSG or EML exports. Without a license only the first
        /// attachment is processed. Every attachment in the input list is released as a COM object
        /// on exit, so callers must not use them afterwards.
        /// </summary>
        public static List<Job> SaveAttachmentsLocal(List<Attachment> selectedAttachments,
                Folder currentFolder, MAPIFolder outlookDeleteFolder,
                ProcessingSettings settings, bool isLicense, bool convertPDF)
        {
            List<Job> jobs = new List<Job>();

            // The filename argument is always passed as an empty string.
            string filename = "";

            string localAttachmentFolder = "";

            // Background PDF work is written to the configured background folder. All other work
            // goes to tempUploadsFolder.
            if (settings.BackgroundProcessing && settings.ExportOption.Contains("PDF"))
            {
                localAttachmentFolder = settings.BackgroundProcessingFolder;
            }
            else
            {
                localAttachmentFolder = tempUploadsFolder;
            }

            // An empty folder path skips creation. If creation fails, an empty list is returned
            // before any attachment is touched.
            if (localAttachmentFolder.Length > 0 && !Directory.Exists(localAttachmentFolder))
            {
                try
                {
                    Directory.CreateDirectory(localAttachmentFolder); 
                }
                catch
                {
                    return jobs;
                }
            }


            try
            {
                foreach (Attachment att in selectedAttachments)
                {
                    
                    
                    // SaveCount runs once per attachment before saving, ahead of the save methods
                    // that copy settings.Counter into the metadata.
                    SaveCount(settings);
                    // The parent is cast to MailItem. An attachment of another item type throws
                    // here, and the outer catch ends the whole loop.
                    MailItem mailObj = (MailItem)att.Parent;
                    Job job = null;
                    // The profile is compared with the localized "none" resource string. Any other
                    // value, including an empty one, takes the ZIP path.
                    if (settings.SelectedGfiProfile == PrepareFilesForProcessing.Properties.Resources.none)
                    {
                        job = SaveAtt(filename, localAttachmentFolder, att, mailObj,
                                                                        currentFolder, outlookDeleteFolder, settings);
                    }
                    else
                    {
                        job = SaveAttWithGfi(filename, localAttachmentFolder, att, mailObj,
                                                                        currentFolder, outlookDeleteFolder, settings);
                    }
                    // Null results are skipped, so the list holds only Jobs for interactive PDF
                    // conversions.
                    if (job is not null)
                    {
                        jobs.Add(job);
                    }
                   
                    // Without a license the loop stops after the first attachment, whatever its
                    // result.
                    if (!isLicense)
                        break;
                }
            }
            
            catch { }
            finally
            {
                try
                {
                    // Releases every attachment in the selection, including ones never reached
                    // because of the license limit or an exception.
                    foreach (Attachment att in selectedAttachments)
                    {
                        Marshal.ReleaseComObject(att);
                    }
                }
                catch
                {

                }
            }
            // Returns the Jobs collected before any exception that ended the loop.
            return jobs;
        }

        
        /// <summary>
        /// Returns the name unchanged unless that file already exists. Otherwise it appends "(n)"
        /// before the extension. For example, "Report.pdf" becomes "Report(1).pdf", then
        /// "Report(2).pdf", until Utils.CheckName accepts the name. Only files with the same
        /// extension are listed for the check.
        /// </summary>
        static string GetUniqueFilename(string filename)
        {
            string unique = filename;
            if (File.Exists(filename) && Directory.Exists(Path.GetDirectoryName(filename)))
            {
                string[] files = Directory.GetFiles(Path.GetDirectoryName(filename), "*" + Path.GetExtension(filename));
                if (files.Length > 0 && !Utils.CheckName(unique, files))
                {
                    int idx = 1;
                    while (true)
                    {
                        unique = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "(" + idx.ToString() + ")" + Path.GetExtension(filename));
                        if (Utils.CheckName(unique, files))
                            break;
                        idx++;
                    }
                }
            }

            return unique;
        }
    }
}
