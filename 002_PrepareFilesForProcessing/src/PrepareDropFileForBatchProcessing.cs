/*
 * Collects mails or attachments from Outlook and hands them to PrepareFiles save routines, whose
 * results go to ThisAddIn.Process; it also writes a per-message XML settings file for batch
 * processing. The public entry points gather items with GetSelectedEmails or
 * GetSelectedAttachments, which refresh the static isLicense flag when they find anything. They
 * then call the archive or convert methods, which may ask for a file or folder first. Shared state
 * lives in PrepareFiles static fields: Outlook application, destination folder and filename,
 * overwrite flag and copy counters. The paths reset these before saving and read the counters
 * afterwards to build status messages. COM references are released in finally blocks, and most
 * exceptions are swallowed, so failures end without an error.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PrepareFilesForProcessing
{
    public class PrepareDropFileForBatchProcessing
    {
        /// <summary>
        /// Holds the result of the most recent check run by ShowNoLicenseMessage, starting as
        /// false. It is refreshed only when a selection lookup finds at least one item, so an empty
        /// lookup leaves the previous value for the next run.
        /// </summary>
        private static bool isLicense = false;

        /// <summary>
        /// Builds a MESSAGE_SETTINGS root with one child per scalar argument in a fixed order,
        /// followed by the settings block and the optional metadata and command-parameter blocks,
        /// and saves it to xmlConfigFile. Booleans are written with bool.ToString, so they read
        /// "True" or "False". Any exception, including one from Save or from a null settings
        /// argument, is swallowed, and the caller gets no sign that the file was not written.
        /// </summary>
        public static void WriteConfigFileForBachProcessing(int transactionID, string xmlConfigFile, string mailID, string filePath, string fileExtension, string pdfResultFilePath, bool overwrite,
            string attachmentsPath, string originalFilename, bool isAttachment, string conversionType, ProcessingSettings settings, List<Metadata> metas, Metadata cmdParam)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                // Establishes the root node
                XmlElement newMessageSettingsElem = xmlDoc.CreateElement("MESSAGE_SETTINGS");
                xmlDoc.AppendChild(newMessageSettingsElem);

                // Establishes the holding node for message id.
                XmlElement messageElem = xmlDoc.CreateElement("MESSAGE_ID");
                messageElem.InnerText = mailID;
                newMessageSettingsElem.AppendChild(messageElem);

                XmlElement conversionTypeElem = xmlDoc.CreateElement("CONVERSION_TYPE");
                conversionTypeElem.InnerText = conversionType;
                newMessageSettingsElem.AppendChild(conversionTypeElem);

                // Establishes the holding node for transactionID.
                XmlElement transactionIDElem = xmlDoc.CreateElement("TRANSACTIONID");
                transactionIDElem.InnerText = transactionID.ToString();
                newMessageSettingsElem.AppendChild(transactionIDElem);

                // Establishes the holding node for original filename
                XmlElement originalFileNameElem = xmlDoc.CreateElement("ORIGINAL_FILENAME");
                originalFileNameElem.InnerText = originalFilename;
                newMessageSettingsElem.AppendChild(originalFileNameElem);

                // Establishes the holding node for filepath
                XmlElement filePathElem = xmlDoc.CreateElement("FILE_PATH");
                filePathElem.InnerText = filePath;
                newMessageSettingsElem.AppendChild(filePathElem);

                // Establishes the holding node for file extension
                XmlElement fileExtensionElem = xmlDoc.CreateElement("FILE_EXTENSION");
                fileExtensionElem.InnerText = fileExtension;
                newMessageSettingsElem.AppendChild(fileExtensionElem);

                // Establishes the result pdf path node
                XmlElement resultPDFPathNode = xmlDoc.CreateElement("PDF_PATH");
                resultPDFPathNode.InnerText = pdfResultFilePath;
                newMessageSettingsElem.AppendChild(resultPDFPathNode);

                // Establishes the overwrite node
                XmlElement overwriteNode = xmlDoc.CreateElement("OVERWRITE");
                overwriteNode.InnerText = overwrite.ToString();
                newMessageSettingsElem.AppendChild(overwriteNode);

                // Establishes the attachments path node
                XmlElement attachmentsPathNode = xmlDoc.CreateElement("ATTACHMENTS_PATH");
                attachmentsPathNode.InnerText = attachmentsPath;
                newMessageSettingsElem.AppendChild(attachmentsPathNode);

                // Establishes the isAttachment node
                XmlElement isAttachmentNode = xmlDoc.CreateElement("IS_ATTACHMENT");
                isAttachmentNode.InnerText = isAttachment.ToString();
                newMessageSettingsElem.AppendChild(isAttachmentNode);

                // Establishes the config settings node.
                XmlElement excCfgSettingsElem = xmlDoc.CreateElement("CONFIG_SETTINGS");
                // SaveSettingsToXml receives the empty CONFIG_SETTINGS element, and the element it
                // returns is what gets appended to the root.
                newMessageSettingsElem.AppendChild(settings.SaveSettingsToXml(xmlDoc, excCfgSettingsElem));


                // METADATAS and CMDPARAMS are written only for non-null arguments. An empty metas
                // list is still passed on to SaveMetadataToXml.
                if (metas != null)
                {
                    XmlElement excMetadatasElem = xmlDoc.CreateElement("METADATAS");
                    newMessageSettingsElem.AppendChild(Metadata.SaveMetadataToXml(xmlDoc, excMetadatasElem, metas));
                }
                
                if (cmdParam != null)
                {
                    XmlElement excCmdParamsElem = xmlDoc.CreateElement("CMDPARAMS");
                    newMessageSettingsElem.AppendChild(Metadata.SaveCmdParamsToXml(xmlDoc, excCmdParamsElem, cmdParam));
                }

                // Save the new settings file.
                xmlDoc.Save(xmlConfigFile);
            }
            catch { }
        }

        /// <summary>
        /// Accumulator filled by the recursion in GetItemsFromFolder. GetSelectedEmails replaces it
        /// with a new list before each walk, so mails from an earlier walk are not carried into the
        /// next result.
        /// </summary>
        private static List<Microsoft.Office.Interop.Outlook.MailItem> emailsFromFolder = new List<Microsoft.Office.Interop.Outlook.MailItem>();
        
        /// <summary>
        /// Walks depth-first: it adds the folder's own MailItems, then recurses into each
        /// subfolder. A parent's mails therefore come before its subfolders' mails. Entries that
        /// are not MailItem are skipped.
        /// </summary>
        private static void GetItemsFromFolder(Microsoft.Office.Interop.Outlook.Folder f)
        {
            Microsoft.Office.Interop.Outlook.Items fItems = f.Items;

            if (fItems.Count > 0)
            {
                foreach (object o in fItems)
                {
                    if (o is Microsoft.Office.Interop.Outlook.MailItem)
                    {
                        emailsFromFolder.Add((Microsoft.Office.Interop.Outlook.MailItem)o);
                    }
                }
            }

            if (f.Folders.Count > 0)
            {
                foreach (Microsoft.Office.Interop.Outlook.Folder fold in f.Folders)
                {
                    GetItemsFromFolder(fold);
                }
            }
        }
        
        /// <summary>
        /// Any exception thrown by the check is turned into false.
        /// </summary>
        private static bool IsLicense()
        {
            bool returnVal = false;
            try
            {
                returnVal = SysInfo.CheckInfo("2OA");
            }
            catch { }

            return returnVal;
        }

        /// <summary>
        /// Stores the check result in isLicense and shows the resource message only when it fails.
        /// Processing is not stopped here; the flag is passed on to the save routines, which decide
        /// what to do with it.
        /// </summary>
        private static void ShowNoLicenseMessage()
        {
            isLicense = IsLicense();

            if (!isLicense)
            {
                Utils.DisplayMessage(Properties.Resources.noLicense);
            }
        }

        /// <summary>
        /// With isFolder, returns every MailItem in currentMailFolder and its subfolders; otherwise
        /// it returns the MailItems in the active explorer's selection. With no active explorer the
        /// list is empty. An exception ends collection early, and whatever was already gathered is
        /// returned. The check runs only when at least one mail was found.
        /// </summary>
        private static List<Microsoft.Office.Interop.Outlook.MailItem> GetSelectedEmails(bool isFolder, Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp)
        {
            List<Microsoft.Office.Interop.Outlook.MailItem> returnVal = new List<Microsoft.Office.Interop.Outlook.MailItem>();
            
            Microsoft.Office.Interop.Outlook.Selection currentSelection = null;

            try 
            {
                if (isFolder)
                {
                    emailsFromFolder = new List<Microsoft.Office.Interop.Outlook.MailItem>();
                    GetItemsFromFolder(currentMailFolder);
                    returnVal.AddRange(emailsFromFolder);
                }
                else if (OutlookApp.ActiveExplorer() != null)
                {
                    //Get selected emails
                    currentSelection = OutlookApp.ActiveExplorer().Selection;
                    if (currentSelection != null && currentSelection.Count > 0)
                    {
                        foreach (object o in currentSelection)
                        {
                            if (o is Microsoft.Office.Interop.Outlook.MailItem)
                            {
                                returnVal.Add((Microsoft.Office.Interop.Outlook.MailItem)o);
                            }
                        }
                    }
                }
            }
            catch { }
            finally 
            {
                try
                {
                    if (currentSelection != null)
                    {
                        // Only the Selection object is released here. The MailItems taken from it
                        // stay referenced in the returned list and are used by the caller.
                        Marshal.ReleaseComObject(currentSelection);
                    }
                }
                catch { }
            }

            if (returnVal.Count > 0)
            {
                ShowNoLicenseMessage();
            }

            return returnVal;
        }

        /// <summary>
        /// Uses the same pattern as GetSelectedEmails but reads the explorer's AttachmentSelection.
        /// There is no folder mode, and the check runs only for a non-empty result.
        /// </summary>
        private static List<Microsoft.Office.Interop.Outlook.Attachment> GetSelectedAttachments(Microsoft.Office.Interop.Outlook.Application OutlookApp)
        {
            List<Microsoft.Office.Interop.Outlook.Attachment> returnVal = new List<Microsoft.Office.Interop.Outlook.Attachment>();

            Microsoft.Office.Interop.Outlook.AttachmentSelection currentSelection = null;

            try
            {
                if (OutlookApp.ActiveExplorer() != null)
                {
                    //Get selected attachments
                    currentSelection = OutlookApp.ActiveExplorer().AttachmentSelection;
                    if (currentSelection != null && currentSelection.Count > 0)
                    {
                        foreach (object o in currentSelection)
                        {
                            if (o is Microsoft.Office.Interop.Outlook.Attachment)
                            {
                                returnVal.Add((Microsoft.Office.Interop.Outlook.Attachment)o);
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    if (currentSelection != null)
                    {
                        Marshal.ReleaseComObject(currentSelection);
                    }
                }
                catch { }
            }

            if (returnVal.Count > 0)
            {
                ShowNoLicenseMessage();
            }

            return returnVal;
        }

        public static void ConvertToPDFAttachmentSelection(Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp, ProcessingSettings processingSettings, string xmlConfigFile)
        {
            List<Microsoft.Office.Interop.Outlook.Attachment> attachments = new List<Microsoft.Office.Interop.Outlook.Attachment>();

            try
            {
                // Must be set before ConvertAttachmentsToPDF runs, because that method reads
                // PrepareFiles.OutlookApp to look up the Sent Items folder.
                PrepareFiles.OutlookApp = OutlookApp;
                attachments = GetSelectedAttachments(OutlookApp);
                ConvertAttachmentsToPDF(attachments, currentMailFolder, processingSettings, xmlConfigFile);
            }
            finally
            {
                try
                {
                    attachments.Clear();
                    if (currentMailFolder != null)
                    {
                        Marshal.ReleaseComObject(currentMailFolder);    
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing when the settings are null or the list is empty. For one attachment, a Save
        /// dialog proposes a name built from the filename template, and the chosen path becomes the
        /// destination file. For several attachments, only a destination folder is chosen. An empty
        /// destination, as after a cancel, returns before anything is saved, and the finally block
        /// still releases the COM objects.
        /// </summary>
        public static void ConvertAttachmentsToPDF(List<Microsoft.Office.Interop.Outlook.Attachment> attachments, Microsoft.Office.Interop.Outlook.Folder currentMailFolder, ProcessingSettings processingSettings, string xmlConfigFile)
        {
            if (processingSettings != null && (attachments != null && attachments.Count > 0))
            {
                Microsoft.Office.Interop.Outlook.Attachment att = null;
                Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
                
                Microsoft.Office.Interop.Outlook.MAPIFolder sentMailFolder = null;

                try
                {
                    // Looks up Sent Items of the store behind the active explorer's current
                    // folder. If the lookup fails, the default template is used.
                    sentMailFolder = PrepareFiles.OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                }
                catch { }

                // The alternate template applies only when the current folder is that Sent
                // Items folder and ConvertATTFilenameForSentItems is not empty.
                string attFilename = sentMailFolder != null && currentMailFolder.EntryID == sentMailFolder.EntryID && processingSettings.ConvertATTFilenameForSentItems.Length > 0 ? 
                                processingSettings.ConvertATTFilenameForSentItems : processingSettings.AttachmentPDFConversionFilename;

                try
                {
                    if (attachments.Count == 1)
                    {

                        att = attachments[0];

                        if (att != null)
                        {
                            // The parent mail is used only to fill template variables for the
                            // proposed file name, and it is released in the finally block.
                            mailItem = (Microsoft.Office.Interop.Outlook.MailItem)att.Parent;
                        }

                        string finalPath = "";
                        bool overwrite = false;
                        
                        // Counter is raised only around building the proposed name and showing the
                        // dialog, and it is lowered again once the dialog has closed.
                        processingSettings.Counter += 1;
                        using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                        {
                            // The template is expanded, trimmed and has invalid characters
                            // replaced by "_". ".PDF" is appended unless the template itself ends
                            // in ".pdf", regardless of case. The test is on the template, not the
                            // expanded name, so a template "x.pdf" adds nothing while "x" adds
                            // ".PDF".
                            saveFileDialog.FileName = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(attFilename, mailItem, false, currentMailFolder, att, processingSettings).Trim(), false, "_") + (!attFilename.ToLower().EndsWith(".pdf") ? ".PDF" : "");
                            
                            // A remembered start folder is used only when RootArchiveFolder is set
                            // and exists. The folder itself is read from xmlConfigFile.
                            if (!string.IsNullOrEmpty(processingSettings.RootArchiveFolder) && System.IO.Directory.Exists(processingSettings.RootArchiveFolder))
                            {
                                saveFileDialog.InitialDirectory = Utils.SelectInitialFolder(xmlConfigFile);
                            }

                            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                finalPath = saveFileDialog.FileName;
                                // OverwritePrompt is the dialog's own setting, not a user answer.
                                // It is true by default and is not changed here, so overwrite is
                                // true whenever the dialog is confirmed.
                                overwrite = saveFileDialog.OverwritePrompt;

                                // The folder of the chosen path is written back to xmlConfigFile,
                                // so the next dialog can open there.
                                Utils.SaveInitialFolder(System.IO.Path.GetDirectoryName(saveFileDialog.FileName), xmlConfigFile);
                            }
                        }

                        processingSettings.Counter -= 1;

                        // A cancelled dialog leaves finalPath empty, so the method returns here
                        // before PrepareFiles is changed.
                        if (finalPath.Length== 0) return;
                        
                        // A name typed without the extension gets one; for example, "C:\Out\mail"
                        // becomes "C:\Out\mail.PDF".
                        if (!finalPath.ToLower().EndsWith(".pdf")) finalPath += ".PDF";

                        PrepareFiles.OverrideFilename = overwrite;
                        PrepareFiles.DestinationFilename = finalPath;
                        PrepareFiles.DestinationFolder = System.IO.Path.GetDirectoryName(finalPath);
                    }
                    else
                    {
                        // With several attachments, no single filename applies, so the name fields
                        // are cleared and only a folder is chosen.
                        PrepareFiles.OverrideFilename = false;
                        PrepareFiles.DestinationFilename = "";

                        //Select the destionation folder.
                        PrepareFiles.DestinationFolder = PrepareFiles.SelectDestinationFolder();
                    }

                    // This check stops the run on either path when no folder was obtained, for
                    // example after a cancelled folder selection.
                    if (PrepareFiles.DestinationFolder.Length == 0) return;

                    // Reset so that the count read after processing reflects only this run's
                    // copies.
                    PrepareFiles.AttCopiedLocal = 0;

                    //Saves the attachments locally
                    ThisAddIn.Process(PrepareFiles.SaveAttachmentsLocal(attachments, currentMailFolder, processingSettings, false, isLicense));

                    int attCopied = PrepareFiles.AttCopiedLocal;
                    // The queue message appears only in background mode and only when something
                    // was copied. For example, 3 copies give "3 " followed by the attAddOueue
                    // text.
                    if (attCopied > 0 && processingSettings.BackgroundProcessing)
                    {
                        Utils.DisplayMessage(attCopied.ToString() + " " + PrepareFilesForProcessing.Properties.Resources.attAddOueue);
                    }
                }
                catch { }
                finally
                {
                    try
                    {
                        // att and mailItem are set only on the single-attachment path, so the null
                        // checks cover the multi-attachment case.
                        if (att != null)
                        {
                            Marshal.ReleaseComObject(att);
                        }

                        if (mailItem != null)
                        {
                            Marshal.ReleaseComObject(mailItem);
                        }

                        if (currentMailFolder != null)
                        {
                            Marshal.ReleaseComObject(currentMailFolder);
                        }

                        if (sentMailFolder != null)
                        {
                            Marshal.ReleaseComObject(sentMailFolder);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// isLicense is read as an argument after GetSelectedEmails has refreshed it, so these two
        /// calls must keep this order. With emailResult the finished PDFs are attached to a new mail.
        /// </summary>
        public static void ArchiveEmailSelection(bool isFolder, Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.MAPIFolder deletedItemsFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp, 
                                                 ProcessingSettings processingSettings, bool convertPDF, string conversionType, string xmlConfigSettings, bool emailResult = false)
        {
            List<MailItem> emails = new List<MailItem>();

            try
            {
                emails = GetSelectedEmails(isFolder, currentMailFolder, OutlookApp);
                // The isLicense argument is read after GetSelectedEmails returns, so it already
                // holds the value refreshed for this selection when that selection was non-empty.
                ArchiveEmails(emails, currentMailFolder, deletedItemsFolder, OutlookApp, processingSettings, conversionType, convertPDF, xmlConfigSettings, isLicense, emailResult);
            }
            finally 
            {
                try
                {
                    emails.Clear();
                    if (currentMailFolder != null)
                    {
                        Marshal.ReleaseComObject(currentMailFolder);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing when settings are null, but it resets the PrepareFiles counters and
        /// destination fields on every other call, even for an empty list. For ARCHIVE it skips any
        /// dialog and only counts attachments; other conversion types first ask for a file (one
        /// mail) or a folder (several). The mails then go to SaveEmailsLocal, and its result and
        /// emailResult are passed to ThisAddIn.Process. The copy counters are then turned into a
        /// status message.
        /// </summary>
        private static void ArchiveEmails(List<Microsoft.Office.Interop.Outlook.MailItem> emails, Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.MAPIFolder deletedItemsFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp, 
                                         ProcessingSettings processingSettings, string conversionType, bool convertPDF, string xmlConfigSettings, bool isLicense, bool emailResult)
        {
            if (processingSettings != null)
            {
                int saved = 0;
                int notSaved = 0;
                int attachmentsToSave = 0;
                int notAttSaved = 0;
                string attStatus = "";

                PrepareFiles.OverrideFilename = false;
                PrepareFiles.DestinationFilename = "";
                PrepareFiles.MsgCopiedLocal = 0;
                PrepareFiles.AttCopiedLocal = 0;
                PrepareFiles.OutlookApp = OutlookApp;

                // The lookup, processing and folder releases below all sit inside this branch, so
                // an empty list returns without touching Outlook folders.
                if (emails.Count > 0)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder sentMailFolder = null;
                    try
                    {
                        sentMailFolder = PrepareFiles.OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                    }
                    catch { }

                    // As with attachments, the Sent Items template is used only when the current
                    // folder is that store's Sent Items folder and the template is not empty;
                    // otherwise MessagePDFConversionFilename is used.
                    string msgFilename = sentMailFolder != null && currentMailFolder.EntryID == sentMailFolder.EntryID && processingSettings.ConvertMSGFilenameForSentItems.Length > 0 ? 
                                         processingSettings.ConvertMSGFilenameForSentItems : processingSettings.MessagePDFConversionFilename;

                    try
                    {
                        // Only ARCHIVE counts attachments. For other types attachmentsToSave stays 0,
                        // so no attachment status is added.
                        if (conversionType == "ARCHIVE")
                        {
                            //Get the number of attachments to save
                            if (processingSettings.ExtractAttachments)
                            {
                                foreach (Microsoft.Office.Interop.Outlook.MailItem email in emails)
                                {
                                    foreach (Microsoft.Office.Interop.Outlook.Attachment att in email.Attachments)
                                    {
                                        // Attachments that Utils.IsEmbbededAtt accepts are left
                                        // out of the total. For example, mails with 2, 0 and 1
                                        // remaining attachments give attachmentsToSave = 3.
                                        if (!Utils.IsEmbbededAtt(att))
                                        {
                                            attachmentsToSave += 1;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (emails.Count == 1)
                            {
                                // The one selected mail supplies the template variables. No
                                // attachment is passed, so attachment-based variables have nothing
                                // to draw on.
                                Microsoft.Office.Interop.Outlook.MailItem selected = emails[0];

                                string finalPath = "";
                                bool overwrite = false;

                                //This is necessary when only msg is selected and is not the foldername needs to be outputed.
                                processingSettings.Counter += 1;

                                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                                {
                                    // The proposed name is built as in ConvertAttachmentsToPDF:
                                    // expand, trim, replace invalid characters with "_", and add
                                    // ".PDF" unless the template ends in ".pdf".
                                    saveFileDialog.FileName = Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(msgFilename, selected, false, currentMailFolder, null, processingSettings).Trim(), false, "_") + (!msgFilename.ToLower().EndsWith(".pdf") ? ".PDF" : "");

                                    if (!string.IsNullOrEmpty(processingSettings.RootArchiveFolder) && System.IO.Directory.Exists(processingSettings.RootArchiveFolder))
                                    {
                                        saveFileDialog.InitialDirectory = Utils.SelectInitialFolder(xmlConfigSettings);
                                    }

                                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                    {
                                        finalPath = saveFileDialog.FileName;
                                        // As in the attachment path, OverwritePrompt is left at
                                        // its default, so a confirmed dialog yields overwrite =
                                        // true.
                                        overwrite = saveFileDialog.OverwritePrompt;

                                        Utils.SaveInitialFolder(System.IO.Path.GetDirectoryName(saveFileDialog.FileName), xmlConfigSettings);
                                    }
                                }

                                processingSettings.Counter -= 1;

                                // A cancel returns here; because this is inside the try, the
                                // finally below still releases the folders.
                                if (finalPath.Length == 0) return;
                                if (!finalPath.ToLower().EndsWith(".pdf")) finalPath += ".PDF";

                                PrepareFiles.OverrideFilename = overwrite;
                                PrepareFiles.DestinationFilename = finalPath;
                                PrepareFiles.DestinationFolder = System.IO.Path.GetDirectoryName(finalPath);
                            }
                            else
                            {
                                PrepareFiles.OverrideFilename = false;
                                PrepareFiles.DestinationFilename = "";

                                //Select the destination folder.
                                PrepareFiles.DestinationFolder = PrepareFiles.SelectDestinationFolder();
                            }

                            if (PrepareFiles.DestinationFolder.Length == 0) return;

                            PrepareFiles.MsgCopiedLocal = 0;
                        }

                        //Saves the emails localy to a temp folder
                        ThisAddIn.Process(PrepareFiles.SaveEmailsLocal(emails, currentMailFolder, deletedItemsFolder, processingSettings, conversionType, isLicense, convertPDF, emailResult), emailResult);

                        // notSaved is the shortfall against the selection. For example, 5 mails
                        // with 4 copied give saved = 4 and notSaved = 1.
                        saved = PrepareFiles.MsgCopiedLocal;
                        notSaved = emails.Count - saved;

                        // Builds a second status line only when attachments were counted. For
                        // example, 3 to save with 2 copied gives "\r\n2/3 " followed by the
                        // attCopied text and " 1".
                        if (processingSettings.ExtractAttachments && attachmentsToSave > 0)
                        {
                            notAttSaved = attachmentsToSave - PrepareFiles.AttCopiedLocal;
                            attStatus = "\r\n" + PrepareFiles.AttCopiedLocal.ToString() + "/" + attachmentsToSave.ToString() + " " + Properties.Resources.attCopied + " " + notAttSaved.ToString();
                        }

                        // MSG and EML exports report "copied/total" plus the failures, but only
                        // when something was saved and UseCommandline is off. Other exports report
                        // a queue count only in background mode and only when the result is not
                        // being emailed. For example, 4 of 5 copied gives "4/5 " followed by the
                        // msgCopied text and " 1".
                        if (processingSettings.ExportOption == "MSG" || processingSettings.ExportOption == "EML")
                        {
                            if (saved > 0 && !processingSettings.UseCommandline)
                            {
                                Utils.DisplayMessage(PrepareFiles.MsgCopiedLocal.ToString() + "/" + emails.Count.ToString() + " " + Properties.Resources.msgCopied + " " + notSaved.ToString() + (processingSettings.ExtractAttachments ? attStatus : ""));
                            }
                        }
                        else if (processingSettings.BackgroundProcessing && !emailResult)
                        {
                            if (saved > 0)
                            {
                                Utils.DisplayMessage(saved.ToString() + " " + Properties.Resources.msgAddQueue);
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            // deletedItemsFolder comes from the caller and sentMailFolder was
                            // looked up here. They are separate references and each is released.
                            if (currentMailFolder != null)
                            {
                                Marshal.ReleaseComObject(currentMailFolder);
                            }

                            if (deletedItemsFolder != null)
                            {
                                Marshal.ReleaseComObject(deletedItemsFolder);
                            }

                            if (sentMailFolder != null)
                            {
                                Marshal.ReleaseComObject(sentMailFolder);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the selected attachments and archives them without any destination dialog.
        /// PrepareFiles.OutlookApp is set inside ArchiveAttachments rather than here.
        /// </summary>
        public static void ArchiveAttachmentSelection(Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.MAPIFolder deletedItemsFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp,
                                                      ProcessingSettings processingSettings)
        {
            List<Microsoft.Office.Interop.Outlook.Attachment> attachments = new List<Microsoft.Office.Interop.Outlook.Attachment>();

            try
            {
                attachments = GetSelectedAttachments(OutlookApp);
                ArchiveAttachments(attachments, currentMailFolder, deletedItemsFolder, OutlookApp, processingSettings);
            }
            finally
            {
                try
                {
                    attachments.Clear();

                    if (currentMailFolder != null)
                    {
                        Marshal.ReleaseComObject(currentMailFolder);
                    }
                }
                catch { }
            }
        }

        private static int attachmentsCount = 0;

        /// <summary>
        /// Resets the shared PrepareFiles state and sends the list directly to the six-argument
        /// SaveAttachmentsLocal overload, passing the isLicense field. It then reports from
        /// AttCopiedLocal. There is no destination prompt, and this method releases no COM objects;
        /// the caller releases currentMailFolder.
        /// </summary>
        private static void ArchiveAttachments(List<Microsoft.Office.Interop.Outlook.Attachment> attachments, Microsoft.Office.Interop.Outlook.Folder currentMailFolder, Microsoft.Office.Interop.Outlook.MAPIFolder deletedItemsFolder, Microsoft.Office.Interop.Outlook.Application OutlookApp, 
                                               ProcessingSettings processingSettings)
        {
            if (processingSettings != null)
            {
                int saved = 0;
                int notSaved = 0;
                int notAttSaved = 0;
                string attStatus = "";
                
                PrepareFiles.OverrideFilename = false;
                PrepareFiles.DestinationFilename = "";
                PrepareFiles.MsgCopiedLocal = 0;
                PrepareFiles.AttCopiedLocal = 0;
                PrepareFiles.OutlookApp = OutlookApp;

                if (attachments.Count > 0)
                {
                    try
                    {
                        //Saves the attachments locally
                        ThisAddIn.Process(PrepareFiles.SaveAttachmentsLocal(attachments, currentMailFolder, deletedItemsFolder, processingSettings, isLicense, false));

                        saved = PrepareFiles.AttCopiedLocal;
                        // For example, 4 selected attachments with 3 copied give saved = 3 and
                        // notSaved = 1.
                        notSaved = attachments.Count - saved;

                        if (processingSettings.ExtractAttachments && attachmentsCount > 0)
                        {
                            notAttSaved = attachmentsCount - PrepareFiles.AttCopiedLocal;
                            attStatus = "\r\n" + PrepareFiles.AttCopiedLocal.ToString() + "/" + attachmentsCount.ToString() + " " + Properties.Resources.attCopied + " " + notAttSaved.ToString();
                        }

                        // Follows the same rules as ArchiveEmails, but counts attachments and
                        // always uses the attAddOueue text for the background case, since there is
                        // no emailResult here.
                        if (processingSettings.ExportOption == "MSG" || processingSettings.ExportOption == "EML")
                        {
                            if (saved > 0 && !processingSettings.UseCommandline)
                            {
                                Utils.DisplayMessage(PrepareFiles.AttCopiedLocal.ToString() + "/" + attachments.Count.ToString() + " " + Properties.Resources.attCopied + " " + notSaved.ToString() + (processingSettings.ExtractAttachments ? attStatus : ""));
                            }
                        }
                        else if (processingSettings.BackgroundProcessing)
                        {
                            if (saved > 0)
                            {
                                Utils.DisplayMessage(saved.ToString() + " " + Properties.Resources.attAddOueue);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
