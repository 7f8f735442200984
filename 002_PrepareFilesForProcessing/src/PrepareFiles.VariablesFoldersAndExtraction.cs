/*
 * Builds a table of %NAME% placeholders and their values for a mail item, reads and writes
 * attributes on XML elements, lets the user pick a destination folder that is remembered in a
 * per-user XML config file, and saves a mail's attachments to disk. GetVariablesAndValues collects
 * the sender, recipients, Outlook folder, header IDs, parts of the received date and machine
 * details into one dictionary. SelectDestinationFolder reads the stored folder and passes it to
 * SelectFolder, which shows the dialog and writes the choice back. Both of these set the shared
 * settingsFolderPath field first. ExtractAttachments saves each attachment through Redemption and
 * adds metadata entries to the shared attMetas list. It converts attached .msg files to EML when
 * configured, calls itself for mails attached inside mails, and counts only top-level attachments
 * in attCopiedLocal.
 */
using System;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using StreamWriter = System.IO.StreamWriter;
using Metadata = PrepareFilesForProcessing.Metadata;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;

namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Returns a dictionary keyed by placeholder names that include their % signs, such as
        /// "%SUBJECT%". Mail keys are added only when mail is not null, while %COUNTER%, %PATH%,
        /// %DATE% and the other non-mail keys are attempted either way. Most lookups sit in their
        /// own try with an empty catch, so a failing header or COM call leaves that value as "" and
        /// the build goes on. An exception outside those blocks ends the build, and the keys added
        /// so far are returned.
        /// </summary>
        public static Dictionary<string, string> GetVariablesAndValues(MailItem parentMail, MailItem mail, Folder folder, ProcessingSettings settings, string pdfFilePath, string filetype)
        {
            // Create a dictionary which will help us exchange the special variable names with the actual data
            var dictionary = new Dictionary<string, string>(); // Variables dictionary

            // Every text value starts as "", so a key whose lookup fails still receives an empty
            // value instead of being left out.
            string emailFrom = "";
            string emailToHeader = "";
            string emailTo = "";
            string emailAllTo = "";
            string smptaddress = "";
            string emailMessageId = "";
            string emailThreadId = "";
            string parentMessageId = "";
            string parentThreadId = "";
            MAPIFolder defaultOutlookFolder = null;
            // The Sent Items folder of the active explorer's store is fetched so that a mail in
            // that folder can be recognised below. If there is no active explorer, the call
            // throws, the catch leaves the folder null, and that fallback is skipped. The folder
            // is released at the end of the method.
            try { defaultOutlookFolder = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail); } catch { }
            try
            {
                // Email variables are only available when there is a message item
                if (mail != null)
                {
                    try
                    {
                        // Only a From header with exactly one value is used. The address is the
                        // text between the first '<' and the first '>', so a header like Name
                        // <box> gives box. With no angle brackets the Substring length works out
                        // to -1 and the call throws, the catch swallows it, and emailFrom keeps
                        // the whole raw header value.
                        var emailHeaders = mail.Headers("From");
                        if (emailHeaders.Length == 1)
                        {
                            emailFrom = emailHeaders[0];
                            if (emailFrom.Length > 0)
                            {
                                emailFrom = emailFrom.Substring(emailFrom.IndexOf('<') + 1, emailFrom.IndexOf('>') - emailFrom.IndexOf('<') - 1);
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // Runs only when no From value was read and the mail's folder is Sent
                        // Items, matched by EntryID. The sender then comes from
                        // settings.CurrentFromAddress, or from the session's current user address
                        // when that is empty. A null settings throws here and is swallowed.
                        if (emailFrom.Length == 0 && folder != null && defaultOutlookFolder != null && folder.EntryID == defaultOutlookFolder.EntryID)
                        {
                            emailFrom = settings.CurrentFromAddress;
                            if (emailFrom.Length == 0)
                            {
                                emailFrom = outlookApp.ActiveExplorer().Session.CurrentUser.Address;
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // emailTo takes the first bracketed address of the To header. The loop
                        // then takes each '<...>' pair in turn, cuts the header after each '>',
                        // and joins the addresses with ';'. For example, "A <x>, B <y>" gives
                        // emailTo "x", the passes append "x;" and then "y;", and the trimmed
                        // result is "x;y".
                        var emailHeaders = mail.Headers("To");
                        if (emailHeaders.Length == 1)
                        {
                            emailToHeader = emailHeaders[0];
                            if (emailToHeader.Length > 0)
                            {
                                emailTo = emailToHeader.Substring(emailToHeader.IndexOf('<') + 1, emailToHeader.IndexOf('>') - emailToHeader.IndexOf('<') - 1);
                                while (emailToHeader.IndexOf('<') >= 0)
                                {
                                    var emailToAppend = emailToHeader.Substring(emailToHeader.IndexOf('<') + 1, emailToHeader.IndexOf('>') - emailToHeader.IndexOf('<') - 1);
                                    emailToHeader = emailToHeader.Substring(emailToHeader.IndexOf('>') + 1);
                                    emailAllTo = emailAllTo + emailToAppend + ";";
                                }
                                emailAllTo = emailAllTo.TrimEnd(';');
                            }
                        }
                    }
                    catch { }

                    // Without a usable To header, the recipients collection is read instead.
                    // Outlook collections start at 1, so recipients[1] is the first recipient, and
                    // each address comes from the PR_SMTP_ADDRESS property through its
                    // PropertyAccessor. If a recipient throws, the addresses gathered before it
                    // stay in emailAllTo.
                    if (emailAllTo.Length == 0)
                    {
                        try
                        {
                            var recipients = mail.Recipients;
                            if (recipients.Count > 0)
                            {
                                var tmpAccessor = recipients[1].PropertyAccessor;
                                emailTo = tmpAccessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                                foreach (Recipient recipient in recipients)
                                {
                                    tmpAccessor = recipient.PropertyAccessor;
                                    smptaddress = tmpAccessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                                    emailAllTo = emailAllTo + smptaddress + ";";
                                }
                                emailAllTo = emailAllTo.TrimEnd(';');
                            }
                        }
                        catch { }
                    }

                    // The Outlook folder where the e-mail was generated last
                    string outlookFolderPath = "";
                    string outlookFolderName = "";
                    try
                    {
                        if (folder != null)
                        {
                            // TrimStart removes the leading backslashes, and the Substring then
                            // drops everything up to the first remaining backslash, which is the
                            // store segment. So \\Store\Inbox\Sub becomes Inbox\Sub. A path with
                            // no further backslash is kept whole, because IndexOf returns -1 and
                            // the start index becomes 0.
                            outlookFolderName = folder.Name;
                            outlookFolderPath = folder.FolderPath.TrimStart('\\');
                            outlookFolderPath = outlookFolderPath.Substring(outlookFolderPath.IndexOf('\\') + 1);
                        }
                    }
                    catch { }

                    try // From the item we obtain:
                    {   // MessageId, ThreadId

                        // Message-ID and Thread-Index are kept only when the header has exactly
                        // one value. Otherwise they stay "", and %MESSAGE ID% and %THREAD ID%
                        // carry that empty text.
                        var messageId = mail.Headers("Message-ID");
                        var threadId = mail.Headers("Thread-Index");

                        if (messageId.Length == 1)
                        {
                            emailMessageId = messageId[0];
                        }
                        if (threadId.Length == 1)
                        {
                            emailThreadId = threadId[0];
                        }
                    }
                    catch { }

                    try // Information related to the eventual parent message - if this email is an attachment from another email
                    {   // From the parent item we obtain:
                        // MessageId, ThreadId

                        if (parentMail != null)
                        {
                            // Both parent values stay "" when parentMail is null or when a header
                            // does not have exactly one value.
                            var messageId = parentMail.Headers("Message-ID");
                            var threadId = parentMail.Headers("Thread-Index");

                            if (messageId.Length == 1)
                            {
                                parentMessageId = messageId[0];
                            }
                            if (threadId.Length == 1)
                            {
                                parentThreadId = threadId[0];
                            }
                        }
                    }
                    catch { }

                    // The attachment count and names

                    int attCount = 0;
                    string attNames = "";

                    // Counts only attachments that Utils.IsEmbbededAtt reports as not embedded,
                    // the same test ExtractAttachments uses, and joins their file names with ';',
                    // as in a.pdf;b.docx. This block has no try of its own, so a failure here ends
                    // the whole build through the outer catch.
                    if (mail.Attachments.Count > 0)
                    {
                        foreach (Attachment att in mail.Attachments)
                        {
                            if (Utils.IsEmbbededAtt(att) == false)
                            {
                                // Increment the attachment count - irrespective if they have any properties attached
                                attNames = attNames + att.FileName + ";";
                                attCount++;
                            }
                        }
                        attNames = attNames.TrimEnd(';');
                    }


                    // Include the email variables in the dictionary
                    if (!dictionary.ContainsKey("%MESSAGE DATE%")) { dictionary["%MESSAGE DATE%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).Date.ToShortDateString(), false, "_"); }
                    // %MESSAGE DATE% above and the parts below come from ReceivedTime, not from
                    // the current time. Unpadded and padded forms differ: on day 5 of month 3,
                    // %DAY% is "5" and %DAY2% is "05", while %MONTH% is "3" and %MONTH2% is "03".
                    // %YEAR2% holds the last two digits of the year. Short date and time strings
                    // follow the current culture, and each of these values passes through
                    // Utils.ReplaceInvalidChars with "_" as the replacement.
                    if (!dictionary.ContainsKey("%MESSAGE TIME%")) { dictionary["%MESSAGE TIME%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).ToShortTimeString(), false, "_"); }
                    if (!dictionary.ContainsKey("%DAY%")) { dictionary["%DAY%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).Day.ToString(), false, "_"); }
                    if (!dictionary.ContainsKey("%DAY2%")) { dictionary["%DAY2%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).ToString("dd"), false, "_"); }
                    if (!dictionary.ContainsKey("%MONTH%")) { dictionary["%MONTH%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).Month.ToString(), false, "_"); }
                    if (!dictionary.ContainsKey("%MONTH2%")) { dictionary["%MONTH2%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).ToString("MM"), false, "_"); }
                    if (!dictionary.ContainsKey("%YEAR%")) { dictionary["%YEAR%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).Year.ToString(), false, "_"); }
                    if (!dictionary.ContainsKey("%YEAR2%")) { dictionary["%YEAR2%"] = Utils.ReplaceInvalidChars((mail.ReceivedTime).ToString("yy"), false, "_"); }
                    // A null Subject becomes "" before it is passed to ReplaceInvalidChars.
                    if (!dictionary.ContainsKey("%SUBJECT%")) { dictionary["%SUBJECT%"] = Utils.ReplaceInvalidChars(mail.Subject != null ? mail.Subject : "", false, "_"); }
                    if (!dictionary.ContainsKey("%FROM%")) { dictionary["%FROM%"] = Utils.ReplaceInvalidChars(emailFrom, false, "_"); }
                    if (!dictionary.ContainsKey("%TO ALL%")) { dictionary["%TO ALL%"] = Utils.ReplaceInvalidChars(emailAllTo, false, "_"); }
                    if (!dictionary.ContainsKey("%TO FIRST%")) { dictionary["%TO FIRST%"] = Utils.ReplaceInvalidChars(emailTo, false, "_"); }
                    if (!dictionary.ContainsKey("%OL NAME%")) { dictionary["%OL NAME%"] = Utils.ReplaceInvalidChars(outlookFolderName, false, "_"); }
                    if (!dictionary.ContainsKey("%OL PATH%")) { dictionary["%OL PATH%"] = Utils.ReplaceInvalidChars(outlookFolderPath, false, "_"); }
                    // %OL USER% is stored without ReplaceInvalidChars and is "" when settings is
                    // null. %ATTACHMENT COUNT% and %ATTACHMENT NAMES% below are also stored
                    // exactly as built.
                    if (!dictionary.ContainsKey("%OL USER%")) { dictionary["%OL USER%"] = settings != null ? settings.CurrentUser : ""; }
                    if (!dictionary.ContainsKey("%THREAD ID%")) { dictionary["%THREAD ID%"] = Utils.ReplaceInvalidChars(emailThreadId, false, "_"); }
                    if (!dictionary.ContainsKey("%MESSAGE ID%")) { dictionary["%MESSAGE ID%"] = Utils.ReplaceInvalidChars(emailMessageId, false, "_"); }
                    if (!dictionary.ContainsKey("%PARENT THREAD ID%")) { dictionary["%PARENT THREAD ID%"] = Utils.ReplaceInvalidChars(parentThreadId, false, "_"); }
                    if (!dictionary.ContainsKey("%PARENT MESSAGE ID%")) { dictionary["%PARENT MESSAGE ID%"] = Utils.ReplaceInvalidChars(parentMessageId, false, "_"); }
                    if (!dictionary.ContainsKey("%ATTACHMENT COUNT%")) { dictionary["%ATTACHMENT COUNT%"] = attCount.ToString(); }
                    if (!dictionary.ContainsKey("%ATTACHMENT NAMES%")) { dictionary["%ATTACHMENT NAMES%"] = attNames; }
                }
                // Not email variables

                // Include counter
                if (!dictionary.ContainsKey("%COUNTER%")) { dictionary["%COUNTER%"] = settings != null ? settings.Counter.ToString() : ""; }
                // Null settings or an empty profile name yields "default".
                if (!dictionary.ContainsKey("%CONVERSION PROFILE%")) { dictionary["%CONVERSION PROFILE%"] = (settings != null && settings.ConversionProfile.Length > 0) ? settings.ConversionProfile : "default"; }
                // %FILETYPE% and %PATH% hold the caller's arguments unchanged, and %FILENAME%
                // below is the last segment of pdfFilePath.
                if (!dictionary.ContainsKey("%FILETYPE%")) { dictionary["%FILETYPE%"] = filetype; }
                if (!dictionary.ContainsKey("%PATH%")) { dictionary["%PATH%"] = pdfFilePath; }

                // Include others
                var strDate = DateTime.Now.ToShortDateString();
                var strTime = DateTime.Now.ToShortTimeString();
                var machineName = Environment.MachineName;
                var userName = Environment.UserName;
                var appName = Utils.AppTitle;

                // These values describe the moment and machine of processing. The date and time
                // are read once, so each alias pair such as %DATE% and %D% carries the same text.
                // %USER%, %NTUSER% and %U% all hold Environment.UserName, and %APPLICATION% and
                // %CREATEDFROM% both hold Utils.AppTitle.
                if (!dictionary.ContainsKey("%DATE%")) { dictionary["%DATE%"] = strDate; }
                if (!dictionary.ContainsKey("%D%")) { dictionary["%D%"] = strDate; }
                if (!dictionary.ContainsKey("%TIME%")) { dictionary["%TIME%"] = strTime; }
                if (!dictionary.ContainsKey("%T%")) { dictionary["%T%"] = strTime; }
                if (!dictionary.ContainsKey("%WSNAME%")) { dictionary["%WSNAME%"] = machineName; }
                if (!dictionary.ContainsKey("%W%")) { dictionary["%W%"] = machineName; }
                if (!dictionary.ContainsKey("%USER%")) { dictionary["%USER%"] = userName; }
                if (!dictionary.ContainsKey("%NTUSER%")) { dictionary["%NTUSER%"] = userName; }
                if (!dictionary.ContainsKey("%U%")) { dictionary["%U%"] = userName; }
                // For example, GetFileName of C:\out\doc.pdf gives doc.pdf, and a null pdfFilePath
                // gives null.
                if (!dictionary.ContainsKey("%FILENAME%")) { dictionary["%FILENAME%"] = System.IO.Path.GetFileName(pdfFilePath); }
                if (!dictionary.ContainsKey("%F%")) { dictionary["%F%"] = System.IO.Path.GetFileName(pdfFilePath); }
                if (!dictionary.ContainsKey("%APPLICATION%")) { dictionary["%APPLICATION%"] = appName; }
                if (!dictionary.ContainsKey("%CREATEDFROM%")) { dictionary["%CREATEDFROM%"] = appName; }
            }
            catch
            {
            }
            // The Sent Items folder is released here, after its last use, whether or not the build
            // above failed, because the outer catch swallows exceptions.
            try { if (defaultOutlookFolder != null) Marshal.ReleaseComObject(defaultOutlookFolder); } catch { }
            return dictionary;
        }

        /// <summary>
        /// Traverse the specified XMLElement the attributes of the XMLElement. 
        /// The first attribute having the specified name is returned.
        /// </summary>
        /// <param name="element">elements that will be traversed</param>
        /// <param name="attributeName">as a string, the name for the attribute that we are looking for</param>
        /// <returns>returns in the specified XMLElement element, the first attribute having the specified name</returns>
        public static string GetPathFromAttributeValue(XmlElement element, string attributeName)
        {
            // Stays "" when the element is null, has no attributes, or has none with that name.
            // Names are compared with ==, so the case must match exactly.
            var attributePath = "";

            if (element != null && element.Attributes != null && element.Attributes.Count > 0)
            {
                // Traverse all the child attribute
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    if (attribute.Name == attributeName)
                    {
                        attributePath = attribute.Value;
                        break;
                    }
                }
            }

            return attributePath;
        }

        /// <summary>
        /// Overwrites the value of the first attribute named attributeName. When no such attribute
        /// exists, or the element is null or has no attributes, nothing is changed or added.
        /// </summary>
        public static void SetValueToAttribute(System.Xml.XmlElement element, string attributeName, string attributeValue)
        {
            if (element != null && element.Attributes != null && element.Attributes.Count > 0)
            {
                // Traverse all the child attribute
                foreach (System.Xml.XmlAttribute attribute in element.Attributes)
                {
                    if (attribute.Name == attributeName)
                    {
                        attribute.Value = attributeValue;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a folder dialog and returns the chosen path through Utils.GetUNCPath, or "" when
        /// the dialog is not confirmed. On confirmation the choice is written to the
        /// ConvertPDFFolder attribute of configSettings.XML under the root settings folder, then
        /// Config, then the user name with invalid characters replaced. The file is updated only if
        /// it already exists, and any save error is swallowed, so the returned path does not depend
        /// on the save.
        /// </summary>
        private static string SelectFolder(string initialFolder)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                // The start folder is applied only when it exists on disk, so a stale stored path
                // leaves the dialog at its default location.
                if (!string.IsNullOrEmpty(initialFolder) && System.IO.Directory.Exists(initialFolder))
                {
                    folderBrowserDialog.SelectedPath = initialFolder;
                }

                // Store the selection in the user's config file
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    var mainConfigFileName = "configSettings.XML";

                    try
                    {
                        // The basic directory for settings
                        settingsFolderPath = GetRootSettingsFolder();

                        // User specific config file holding the conversion folder
                        var configFilePath = System.IO.Path.Combine(settingsFolderPath, "Config", Utils.ReplaceInvalidChars(Environment.UserName, false, "_"), mainConfigFileName);

                        // settingsFolderPath is a shared static field that is overwritten on each
                        // call, both here and in SelectDestinationFolder. No config file is
                        // created when none exists.
                        if (System.IO.File.Exists(configFilePath))
                        {
                            // Load XML document
                            XmlDocument xmlDoc = new XmlDocument();
                            // A null XmlResolver keeps Load from fetching external DTDs or
                            // entities that the file references.
                            xmlDoc.XmlResolver = null;
                            xmlDoc.Load(configFilePath);

                            // Write in the new attribute
                            XmlElement xmlRootItem = xmlDoc.DocumentElement;

                            // isSet records whether an existing ConvertPDFFolder attribute was
                            // updated. If none was, a new one is appended to the root element, so
                            // the attribute ends up there once.
                            var isSet = false;
                            // Check for existing attribute and update it
                            foreach (XmlAttribute xmlAttribute in xmlRootItem.Attributes)
                            {
                                if (xmlAttribute.Name == "ConvertPDFFolder")
                                {
                                    xmlAttribute.Value = folderBrowserDialog.SelectedPath;
                                    isSet = true;
                                    break;
                                }
                            }

                            if (!isSet)
                            {
                                // Add new attribute for conversion folder 
                                XmlAttribute xmlAttribute = xmlDoc.CreateAttribute("ConvertPDFFolder");
                                xmlAttribute.Value = folderBrowserDialog.SelectedPath;
                                xmlRootItem.Attributes.Append(xmlAttribute);
                            }

                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(configFilePath)))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configFilePath));
                            }

                            // Save XML document
                            xmlDoc.Save(configFilePath);
                        }
                    }
                    catch { }

                    // This return is reached after the config step whether that step succeeded or
                    // not.
                    return Utils.GetUNCPath(folderBrowserDialog.SelectedPath);
                }
            }
            return "";
        }

        /// <summary>
        /// Finds the start folder for the dialog in the same per-user config file, preferring
        /// ConvertPDFFolder and using RootArchiveFolder only when the first is absent or empty. It
        /// then lets the user choose and returns what SelectFolder returns: a UNC-converted path,
        /// or "" on cancel. Errors while reading the config are swallowed, and the dialog still
        /// opens.
        /// </summary>
        public static string SelectDestinationFolder()
        {
            var destinationFolder = "";
            // Try to get the user settings
            try
            {
                // The basic directory for settings
                settingsFolderPath = GetRootSettingsFolder();

                var configFilePath = System.IO.Path.Combine(settingsFolderPath, "Config", Utils.ReplaceInvalidChars(Environment.UserName, false, "_"), "configSettings.XML");

                if (System.IO.File.Exists(configFilePath))
                {
                    var document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(configFilePath);
                    var element = document.DocumentElement;
                    if (element.HasAttribute("ConvertPDFFolder"))
                    {
                        destinationFolder = element.Attributes["ConvertPDFFolder"].Value;
                        if (destinationFolder == null)
                        {
                            destinationFolder = "";
                        }
                    }
                    if (destinationFolder.Length == 0)
                    {
                        // If previous details are not found, check the old values
                        if (element.HasAttribute("RootArchiveFolder"))
                        {
                            destinationFolder = element.Attributes["RootArchiveFolder"].Value;
                            if (destinationFolder == null)
                            {
                                // A null RootArchiveFolder value falls back to the user's Personal
                                // folder. When neither attribute exists, destinationFolder stays
                                // "".
                                destinationFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            }
                        }
                    }
                }
            }
            catch { }

            // Utils.FolderPathFromVariables expands the stored text before SelectFolder checks
            // that it exists. The value returned is the dialog's choice, not the stored value.
            destinationFolder = SelectFolder(Utils.FolderPathFromVariables(destinationFolder));

            return destinationFolder;
        }

        /// <summary>
		/// Extracts result on file
		/// </summary>
		/// <param name="mailItem">MailItem object, email that contains attachments</param>
        /// <param name="currentFolder">Outlook folder containing the mail item</param>
		/// <param name="destinationPath">Path to folder, where will be put results</param>
        /// <param name="settings">Object containing processing settings</param>
		public static void ExtractAttachments(MailItem parentItem, MailItem mailItem, Folder currentFolder, string destinationPath, string attFolderForMetadata, ProcessingSettings settings, bool noCount, int transactionID)
        {
            // Go through all the attachments within that email
            if (mailItem != null && mailItem.Attachments.Count > 0)
            {
                // Each attachment is handled inside its own try, so a failure is logged and the
                // loop moves on to the next one. Attachments that Utils.IsEmbbededAtt reports as
                // embedded are skipped, not saved and not counted.
                foreach (Attachment att in mailItem.Attachments)
                {
                    if (!Utils.IsEmbbededAtt(att))
                    {
                        var attFilePath = "";
                        try
                        {
                            // The attachment's file name passes through Utils.ReplaceInvalidChars
                            // before it is joined to destinationPath.
                            var destFileFull = Path.Combine(destinationPath, Utils.ReplaceInvalidChars(att.FileName, false, "_"));
                            attFilePath = destFileFull;
                            if (Directory.Exists(destinationPath))
                            {
                                // When Utils.CheckName rejects the plain name against the files
                                // already in the folder, -1, -2 and so on are inserted before the
                                // extension until CheckName accepts a candidate. For example,
                                // report.pdf is tried as report-1.pdf, then report-2.pdf. An empty
                                // or missing folder keeps the plain name.
                                var matchFiles = Directory.GetFiles(destinationPath, "*.*");
                                if (matchFiles.Length > 0 && !Utils.CheckName(destFileFull, matchFiles))
                                {
                                    var iii = 1;
                                    while (true)
                                    {
                                        attFilePath = Path.Combine(Path.GetDirectoryName(destFileFull), Path.GetFileNameWithoutExtension(destFileFull) + "-" + iii.ToString() + Path.GetExtension(destFileFull));

                                        if (Utils.CheckName(attFilePath, matchFiles))
                                            break;
                                        else
                                            iii++;
                                    }
                                }
                            }

                            // A path of MAX_PATH characters or more is shortened by
                            // Utils.ReduceFilePath relative to settings.RootArchiveFolder. If it
                            // is still too long, the attachment is logged as a failure and skipped
                            // with continue, so it is not saved, not counted and given no
                            // metadata.
                            if (attFilePath.Length >= MAX_PATH)
                            {
                                var reducedPath = Utils.ReduceFilePath(settings.RootArchiveFolder, attFilePath);
                                if (reducedPath.Length >= MAX_PATH)
                                {
                                    var pathMessage = "\"" + att.FileName + "\";" + reducedPath + ": " + Properties.Resources.pathTooLong;
                                    Utils.WriteLog(transactionID, false, pathMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                                    continue;
                                }
                                attFilePath = reducedPath;
                            }

                            // Create the destination folder if it does not exist
                            if (!Directory.Exists(Path.GetDirectoryName(attFilePath)))
                            {
                                // Creates the folder of the final path, which covers a
                                // destinationPath that did not exist; in that case no numbering
                                // was attempted above.
                                Directory.CreateDirectory(Path.GetDirectoryName(attFilePath));
                            }

                            Redemption.RDOAttachment rdoAtt = null; 
                            
                            // Each attachment gets its own Redemption session: Logon is called
                            // with all arguments null, the Outlook attachment is wrapped as an
                            // RDOAttachment, and SaveAsFile writes it. If the logon or the
                            // wrapping throws, rdoAtt stays null and nothing is written here. The
                            // .msg steps below check File.Exists before opening the file.
                            var rdoSes = new Redemption.RDOSession();
                            try
                            {
                                rdoSes.Logon(null, null, null, null, null, null);
                                rdoAtt = (Redemption.RDOAttachment)rdoSes.GetRDOObjectFromOutlookObject(att);
                            }
                            catch
                            {
                            }

                            if (rdoAtt != null)
                            {
                                rdoAtt.SaveAsFile(attFilePath);
                            }

                            try
                            {
                                // After each attachment the session is logged off and both COM
                                // objects are released, whether or not a save happened. Errors
                                // during this cleanup are ignored.
                                rdoSes.Logoff();
                                if (rdoAtt != null)
                                    Marshal.ReleaseComObject(rdoAtt);
                                Marshal.ReleaseComObject(rdoSes);
                            }
                            catch
                            { }

                            // Create copies of E-mails that are attachments
                            MailItem attM = null;
                            // A saved .msg file is reopened as a MailItem through
                            // outlookApp.CreateItemFromTemplate. attM feeds the metadata below and
                            // the recursion into the attached mail's own attachments. ToLower
                            // makes the extension test ignore case.
                            if (att.FileName.ToLower().EndsWith(".msg") && File.Exists(attFilePath))
                            {
                                try
                                {
                                    attM = outlookApp.CreateItemFromTemplate(attFilePath) as MailItem;
                                }
                                catch { }
                            }

                            // An attached mail exported as EML is recorded under the .EML name made below.
                            var savedFilePath = att.FileName.ToLower().EndsWith(".msg") && settings.ExportExtension == "EML" ? Path.ChangeExtension(attFilePath, ".EML") : attFilePath;
                            // Metadata is built before the EML conversion below, which is why
                            // savedFilePath already holds the final name. An attached mail gets
                            // metadata from its own item, with mailItem as the parent, while any
                            // other attachment uses mailItem for both.
                            if (settings.ExportMetadata == true)
                            {
                                Metadata attMeta = null;
                                if (att.FileName.ToLower().EndsWith(".msg") && File.Exists(attFilePath))
                                {
                                    attMeta = PrepareFiles.MetadataFromVariables(settings.MetadataVariables, mailItem, attM, currentFolder, settings);
                                }
                                else
                                {
                                    attMeta = PrepareFiles.MetadataFromVariables(settings.MetadataVariables, mailItem, mailItem, currentFolder, settings);
                                }

                                if (attMeta != null)
                                {
                                    // These fields override what MetadataFromVariables set, each
                                    // one only when settings.MetadataVariables names it.
                                    // AttachmentCount becomes "Y" and AttachmentNames holds this
                                    // single file name.
                                    if (settings.MetadataVariables.Contains("ATTACHMENT COUNT") == true)
                                    {
                                        attMeta.AttachmentCount.Value = "Y";
                                    }
                                    if (settings.MetadataVariables.Contains("ATTACHMENT NAMES") == true)
                                    {
                                        attMeta.AttachmentNames.Value = att.FileName;
                                    }
                                    if (settings.MetadataVariables.Contains("PATH") == true)
                                    {
                                        // The stored Path is relative to attFolderForMetadata. For
                                        // example, "sub" with report-1.pdf gives sub\report-1.pdf.
                                        attMeta.Path.Value = System.IO.Path.Combine(attFolderForMetadata, Path.GetFileName(savedFilePath));
                                    }

                                    // FileType is the upper-case extension without its dot, so
                                    // report.pdf gives "PDF" and an attached mail exported as EML
                                    // gives "EML". Extension is always "ATT" for these entries,
                                    // which go into the shared attMetas list.
                                    attMeta.FileType.Value = Path.GetExtension(savedFilePath).Trim('.').ToUpper();
                                    attMeta.Extension.Value = "ATT";

                                    // Add attachment metadata to list
                                    attMetas.Add(attMeta);
                                }
                            }

                            // Export to Eml
                            if (att.FileName.ToLower().EndsWith(".msg") && settings.ExportExtension == "EML")
                            {
                                // Change extension from Msg to Eml
                                var emlFilePath = Path.ChangeExtension(attFilePath, ".EML");

                                // Save Msg as Eml
                                var mailmessage = Aspose.Email.Mail.MailMessage.Load(attFilePath, new Aspose.Email.Mail.MsgLoadOptions());

                                // Save as Eml
                                mailmessage.Save(emlFilePath, Aspose.Email.Mail.SaveOptions.DefaultEml);

                                // Delete temp Msg
                                try
                                {
                                    // Aspose.Email above loads the saved .msg and writes an .EML
                                    // file beside it. If that throws, the outer catch logs the
                                    // failure, and the metadata entry added above stays in
                                    // attMetas. The .msg file is deleted only after a successful
                                    // save, and a failed delete is ignored.
                                    if (File.Exists(attFilePath))
                                    {
                                        File.Delete(attFilePath);
                                    }
                                }
                                catch { }
                                // From here on attFilePath names the .EML file, so the log line
                                // and the sub-folder name below use that name.
                                attFilePath = emlFilePath;
                            }

                            // Log this
                            var attSaved = "\"" + mailItem.Subject + "\";" + attFilePath + ": " + Properties.Resources.attSavedLocal;
                            // Success is logged with true as the second argument, while both
                            // failure paths pass false.
                            Utils.WriteLog(transactionID, true, attSaved, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);

                            // Check and extract items within embedded emails
                            if (attM != null && attM.Attachments.Count > 0)
                            {
                                // Each Msg attachment is put into its own separate folder

                                // The sub folder where the email's attachments will be placed
                                var subFolder = Path.Combine(destinationPath, Path.GetFileNameWithoutExtension(attFilePath));

                                // An attached mail that has attachments of its own gets a
                                // sub-folder named after its saved file without the extension, so
                                // mail-1.msg or mail-1.EML gives mail-1. The metadata path gains
                                // the same segment. The recursive call passes mailItem as the
                                // parent and noCount as true.
                                var attFolderForMetaSub = Path.Combine(attFolderForMetadata, Path.GetFileNameWithoutExtension(attFilePath));
                                if (!Directory.Exists(subFolder))
                                {
                                    Directory.CreateDirectory(subFolder);
                                }

                                // Parent mail item is mailItem
                                ExtractAttachments(mailItem, attM, currentFolder, subFolder, attFolderForMetaSub, settings, true, transactionID);
                            }

                            // Attachments of embedded emails are not counted
                            if (!noCount)
                            {
                                // Only calls with noCount false increment the shared
                                // attCopiedLocal counter. Attachments of attached mails are saved
                                // and logged but not counted.
                                attCopiedLocal++;
                            }
                        }
                        catch (System.Exception errorExtractAttachment)
                        {
                            // Log this
                            var attNotSaved = "\"" + mailItem.Subject + "\";" + attFilePath + ": " + Properties.Resources.attSaving + " - " + errorExtractAttachment.Message + ".";
                            // An exception from naming, saving, building metadata or converting
                            // lands here. The failure is logged with the mail subject and the path
                            // reached so far, and the loop continues with the next attachment.
                            Utils.WriteLog(transactionID, false, attNotSaved, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        }
                    }

                }
            }
        }
    }
}
