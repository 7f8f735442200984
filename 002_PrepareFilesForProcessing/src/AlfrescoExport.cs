/*
 * Turns Outlook mail messages into a batch of files for later archiving. Each message is saved as
 * MSG, or converted to EML, under a batch processing folder, next to an XML file that records its
 * target paths, the settings in force and metadata built from templates. The constructor stores
 * the settings and licence flag in static fields and loads the saved name counters. It then hands
 * either the chosen messages or a whole folder tree to the matching Save...ForBackground method.
 * Both route every message into SaveMailItemForBackground, which expands name templates through
 * FilenameFromVariables, keeps names unique and short with ReduceFilePath, and fills metadata
 * through SaveMetadatasToXML. Settings and counters are static and shared by all of these methods,
 * so the constructor has to set them before any export runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Xml;
using System.Windows.Forms;
using System.Globalization;
using ICSharpCode.SharpZipLib.Core;
using Aspose.Email.Mail;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace PrepareFilesForProcessing
{
    public class AlfrescoExport
    {
        /// <summary>
        /// Paths of this many characters or more count as too long. Because the checks below use
        /// &gt;=, a full path may hold at most 259 characters.
        /// </summary>
        private const int MAX_PATH = 260;

        /// <summary>
        /// Runs the whole export during construction: it resets MergedFiles, reads the counters,
        /// then exports. Errors in either stage are swallowed, so the caller learns the outcome
        /// only from MergedFiles, the log and any error dialog shown.
        /// </summary>
        public AlfrescoExport(AlfProcessingSettings alfSettings, List<Outlook.MailItem> selectedItems, List<Outlook.Attachment> selectedAttachments, Outlook.Folder currentMailFolder, bool isFolder, bool license)
        {
            isLicense = license;
            alfrescoSettings = alfSettings;
            AlfrescoExport.MergedFiles = 0;
            try
            {
                // The counters persist in a per-user settings file under the common application
                // data folder, with the user name passed through ReplaceInvalidChars before it
                // becomes a folder name. FilenameFromVariables builds the same path when it writes
                // the counters back.
                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver\\" + Utils.ReplaceInvalidChars(Environment.UserName, false), "alfrescoConfigSettings.XML");
                if (File.Exists(fileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fileName);
                    XmlElement settingsElement = doc.DocumentElement;
                    if (settingsElement.HasAttribute("CounterPDF"))
                    {
                        // If parsing throws, counterPDF stays at 1 and CounterMSG is not read
                        // either, because both reads share one try. When the attribute is absent,
                        // the static value from an earlier export in the process is kept.
                        counterPDF = 1;
                        counterPDF = int.Parse(settingsElement.Attributes["CounterPDF"].Value);
                    }
                    if (settingsElement.HasAttribute("CounterMSG"))
                    {
                        // Same pattern for the MSG counter. A missing attribute keeps the current
                        // static value.
                        counterMSG = 1;
                        counterMSG = int.Parse(settingsElement.Attributes["CounterMSG"].Value);
                    }
                }
            }
            catch { }

            try
            {
                // A non-null list means the user picked messages. Otherwise the current folder and
                // all its subfolders are exported.
                if (selectedItems != null)
                {
                    SaveSelectedMessagesForBackground(selectedItems, currentMailFolder);
                }
                else
                {
                    SaveFolderMessagesForBackground(currentMailFolder);
                }
            }
            catch { }
        }
        /// <summary>
        /// Shared by every static method here. FilenameFromVariables reads CurrentFromAddress from
        /// it for sent items, so the constructor must set it before any export runs.
        /// </summary>
        private static AlfProcessingSettings alfrescoSettings = null;
        /// <summary>
        /// Next values for %COUNTER% in PDF and MSG templates. Each starts at 1 and is advanced by
        /// FilenameFromVariables every time a template uses the token.
        /// </summary>
        private static int counterPDF = 1;
        private static int counterMSG = 1;
        /// <summary>
        /// When false, exporting stops after the first message handed to SaveMailItemForBackground
        /// in a list or folder.
        /// </summary>
        public static bool isLicense = false;
        /// <summary>
        /// Metadata templates are looked up here as &lt;template name&gt;.XML, under the user's
        /// Documents folder.
        /// </summary>
        private static string templatesXMLFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"EmailArchiver\Templates");
        /// <summary>
        /// Subkey of HKEY_LOCAL_MACHINE holding TransactionCount, which GetCurrentTransactionId
        /// reads and advances.
        /// </summary>
        private static string registryPath = @"Software\GalviVel\EmailsArchiver";


        /// <summary>
        /// Number of messages saved together with their XML file in the current export. The
        /// constructor resets it to 0, and SaveMailItemForBackground raises it only after the XML
        /// and the success log line are written.
        /// </summary>
        public static int MergedFiles = 0;

        public static string FolderPathFromVariables(string definedPath)
        {
            // Expands only %USERNAME%; any other tokens are left as they are. Used for the root
            // archive folders and the log folder, which do not depend on a message.
            string path = definedPath;         
            path = path.Replace("%USERNAME%", Utils.ReplaceInvalidChars(Environment.UserName, true));
            return path;
        }


        /// <summary>
        /// Expands the %...% tokens in a name, folder or metadata template with values from one
        /// message and its Outlook folder. Headers are parsed first, then the tokens are replaced,
        /// then %COUNTER% is resolved and persisted. Finally the whole result is passed through
        /// Utils.ReplaceInvalidChars with isFolder. isPdf only selects which counter is used.
        /// Unknown tokens stay in the text.
        /// </summary>
        private static string FilenameFromVariables(string definedPath, Outlook.MailItem mail, bool isFolder, Outlook.Folder folder, bool isPdf)
        {
            string path = definedPath;

            string strFrom = "";
            string strTo = "";
            string strToAll = "";
            string strToFirst = "";
            string strBCC = "";
            string strBCCAll = "";
            string strCC = "";
            string strCCAll = "";


            string strMessageID = "";
            string strThreadID = "";

            string[] headers;

            try
            {
                headers = mail.Headers("From");
                if (headers.Length == 1)
                {
                    strFrom = headers[0];
                    if (strFrom.Length > 0)
                    {
                        strFrom = strFrom.Substring(strFrom.IndexOf('<') + 1, strFrom.IndexOf('>') - strFrom.IndexOf('<') - 1);
                    }
                }
            }
            catch { }

            //Verificar se o Folder corresponde aos Itens Enviados
            Microsoft.Office.Interop.Outlook.MAPIFolder sentMailFolder = PrepareFiles.OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
            // Only when no From header was parsed, and the message's folder is the default Sent
            // folder of the store shown in the active explorer (compared by EntryID), is the
            // sender taken from the settings. If that is empty, the current Outlook user's address
            // is used.
            if (strFrom.Length == 0 && folder != null && sentMailFolder != null && folder.EntryID == sentMailFolder.EntryID)
            {
                strFrom = alfrescoSettings.CurrentFromAddress;
                if (strFrom.Length == 0)
                {
                    strFrom = PrepareFiles.OutlookApp.ActiveExplorer().Session.CurrentUser.Address;
                }


            }

            try
            {
                headers = mail.Headers("To");
                if (headers.Length == 1)
                {
                    strTo = headers[0];
                    if (strTo.Length > 0)
                    {
                        strToFirst = strTo.Substring(strTo.IndexOf('<') + 1, strTo.IndexOf('>') - strTo.IndexOf('<') - 1);

                        while (strTo.IndexOf('<') >= 0)
                        {
                            string strAddress = strTo.Substring(strTo.IndexOf('<') + 1, strTo.IndexOf('>') - strTo.IndexOf('<') - 1);
                            strToAll = strToAll + strAddress + ";";
                            strTo = strTo.Substring(strTo.IndexOf('>') + 1);
                        }

                        strToAll = strToAll.TrimEnd(';');
                    }
                }
            }
            catch { }

            // Fallback when the To header gave nothing: the SMTP address property of every entry
            // in mail.Recipients is read. The collection is 1-based, so [1] is the first entry. It
            // holds To, Cc and Bcc recipients alike, so strToAll can list more than the To line.
            if (strToAll.Length == 0)
            {
                try
                {
                    Outlook.Recipients recips = mail.Recipients;
                    if (recips.Count > 0)
                    {
                        Outlook.PropertyAccessor pa = recips[1].PropertyAccessor;
                        strToFirst = pa.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                        foreach (Outlook.Recipient recip in recips)
                        {
                            pa = recip.PropertyAccessor;
                            string strSmtpAddress = pa.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                            strToAll = strToAll + strSmtpAddress + ";";
                        }
                        strToAll = strToAll.TrimEnd(';');
                    }
                }
                catch { }
            }

            try
            {
                // Message-ID and Thread-Index are used as raw header text, and only when exactly
                // one value comes back. If reading Message-ID throws, Thread-Index is not read
                // either.
                headers = mail.Headers("Message-ID");
                string[] threadHeaders = mail.Headers("Thread-Index");
                if (headers.Length == 1)
                {
                    strMessageID = headers[0];
                }
                if (threadHeaders.Length == 1)
                {
                    strThreadID = threadHeaders[0];
                }
            }
            catch { }

            try
            {
                // Bcc and Cc are parsed the same way as To but have no recipient fallback. They
                // stay empty if their header is missing or holds no '<'.
                headers = mail.Headers("Bcc");
                if (headers.Length == 1)
                {
                    strBCC = headers[0];
                    if (strBCC.Length > 0)
                    {
                        while (strBCC.IndexOf('<') >= 0)
                        {
                            string strminiBCC = strBCC.Substring(strBCC.IndexOf('<') + 1, strBCC.IndexOf('>') - strBCC.IndexOf('<') - 1);
                            strBCC = strBCC.Substring(strBCC.IndexOf('>') + 1);
                            strBCCAll = strBCCAll + strminiBCC + ";";
                        }

                        strBCCAll = strBCCAll.TrimEnd(';');
                    }
                }
            }
            catch { }

            try
            {
                headers = mail.Headers("Cc");
                if (headers.Length == 1)
                {
                    strCC = headers[0];
                    if (strCC.Length > 0)
                    {
                        while (strCC.IndexOf('<') >= 0)
                        {
                            string strminiCC = strCC.Substring(strCC.IndexOf('<') + 1, strCC.IndexOf('>') - strCC.IndexOf('<') - 1);
                            strCC = strCC.Substring(strCC.IndexOf('>') + 1);
                            strCCAll = strCCAll + strminiCC + ";";
                        }

                        strCCAll = strCCAll.TrimEnd(';');
                    }
                }
            }
            catch { }

            // Date and time tokens come from ReceivedTime. %MESSAGE DATE% and %MESSAGE TIME% use
            // the current culture's short formats, so their text follows regional settings. %DAY%
            // and %MONTH% have no leading zero and %YEAR% is the full year, while the ...2 forms
            // use the patterns dd, MM and yy.
            path = path.Replace("%MESSAGE DATE%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Date.ToShortDateString(), false));
            path = path.Replace("%MESSAGE TIME%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToShortTimeString(), false));
            path = path.Replace("%DAY%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Day.ToString(), false));
            path = path.Replace("%DAY2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("dd"), false));
            path = path.Replace("%MONTH%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Month.ToString(), false));
            path = path.Replace("%MONTH2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("MM"), false));
            path = path.Replace("%YEAR%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Year.ToString(), false));
            path = path.Replace("%YEAR2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("yy"), false));
            // A null Subject becomes an empty string, so ReplaceInvalidChars always receives text.
            path = path.Replace("%SUBJECT%", Utils.ReplaceInvalidChars(mail.Subject != null ? mail.Subject : "", false));
            path = path.Replace("%FROM%", Utils.ReplaceInvalidChars(strFrom, false));
            path = path.Replace("%BCC ALL%", Utils.ReplaceInvalidChars(strBCCAll, false));
            path = path.Replace("%CC ALL%", Utils.ReplaceInvalidChars(strCCAll, false));
            path = path.Replace("%TO ALL%", Utils.ReplaceInvalidChars(strToAll, false));
            path = path.Replace("%TO FIRST%", Utils.ReplaceInvalidChars(strToFirst, false));

            string folderName = "";
            string folderPath = "";
            try
            {
                if (folder != null)
                {
                    folderName = folder.Name;
                    // The leading backslashes are stripped, then everything up to the first
                    // remaining backslash, which removes the store name. For example,
                    // "\\Mailbox\Inbox\Projects" becomes "Inbox\Projects".
                    folderPath = folder.FolderPath.TrimStart('\\');
                    folderPath = folderPath.Substring(folderPath.IndexOf('\\') + 1);
                }
            }
            catch { }

            path = path.Replace("%OL NAME%", Utils.ReplaceInvalidChars(folderName, false));
            // %OL PATH% is cleaned with true, the same flag SaveMailItemForBackground passes for
            // folder templates. %OL USER% is inserted uncleaned and is cleaned only with the whole
            // result at the end.
            path = path.Replace("%OL PATH%", Utils.ReplaceInvalidChars(folderPath, true));
            path = path.Replace("%OL USER%", alfrescoSettings != null ? alfrescoSettings.CurrentUser : "");

            path = path.Replace("%THREAD ID%", Utils.ReplaceInvalidChars(strThreadID, false));
            path = path.Replace("%MESSAGE ID%", Utils.ReplaceInvalidChars(strMessageID, false));

            bool changeCounter = false;

            // Recorded before any replacement, so the counter advances only when the template
            // really used the token.
            if (path.Contains("%COUNTER%"))
            {
                changeCounter = true;
            }

            // Same per-user settings file that the constructor reads.
            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver\\" + Utils.ReplaceInvalidChars(Environment.UserName, false), "alfrescoConfigSettings.XML");
            try
            {
                // If loading or saving throws, the catch leaves %COUNTER% unreplaced when the
                // failure came before the replacement. When the file exists, it is rewritten on
                // every call, even if no counter changed.
                if (File.Exists(fileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fileName);
                    XmlElement settingsElement = doc.DocumentElement;
                    // Each template containing %COUNTER% takes the current value and then advances
                    // it. So every template in SaveMailItemForBackground, and every metadata
                    // value, that uses the token gets its own number. For example, counterMSG 7
                    // with the token in both the MSG name and the MSG folder gives 7 in the name
                    // and 8 in the folder.
                    if (isPdf)
                    {
                        path = path.Replace("%COUNTER%", counterPDF.ToString());

                        if (changeCounter)
                        {
                            counterPDF++;
                            // The new value is written back only if a CounterPDF attribute already
                            // exists, because the loop never adds one. Without it, the static
                            // field still advances but the value is not kept in the file.
                            foreach (XmlAttribute att in settingsElement.Attributes)
                            {
                                if (att.Name == "CounterPDF")
                                {
                                    att.Value = counterPDF.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        path = path.Replace("%COUNTER%", counterMSG.ToString());

                        if (changeCounter)
                        {
                            counterMSG++;
                            foreach (XmlAttribute att in settingsElement.Attributes)
                            {
                                if (att.Name == "CounterMSG")
                                {
                                    att.Value = counterMSG.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    }

                    doc.Save(fileName);
                }
                else if (changeCounter)
                {
                    // Without the settings file the counters still number the names; they are
                    // only not saved.
                    path = path.Replace("%COUNTER%", (isPdf ? counterPDF++ : counterMSG++).ToString());
                }
            }
            catch { }

            try
            {
                if (sentMailFolder != null)
                {
                    // The Sent folder object was fetched through COM for this call only, so it is
                    // released before returning.
                    Marshal.ReleaseComObject(sentMailFolder);
                }
            }
            catch { }

            // Final cleanup of the whole result with the caller's isFolder flag. Callers pass true
            // for folder templates and false for file names and metadata values.
            return Utils.ReplaceInvalidChars(path, isFolder);
        }

        /// <summary>
        /// Remove palavras do nome do ficheiro para obter um novo nome que respeite o tamanho máximo permitido para nomes de ficheiros
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ReduceFilePath(string root, string path)
        {
            // Shortens the path by trimming characters from its segments below root, starting with
            // the file name (its extension set aside) and moving toward root, until the path is
            // under MAX_PATH. While a segment is being trimmed, it is also trimmed further
            // whenever the candidate gets false from Utils.CheckName against its directory
            // listing. The result can still be MAX_PATH or longer once every segment is down to
            // one character.
            string newPath = path;

            try
            {
                // path must begin with root. The remainder is split into segments, the last being
                // the file name without its extension. For example, root "C:\B" and path
                // "C:\B\Inbox\Report.MSG" give the segments Inbox and Report and the extension
                // ".MSG".
                string relativePath = newPath.Substring(root.Length);
                string ext = System.IO.Path.GetExtension(relativePath);
                relativePath = relativePath.Substring(0, relativePath.Length - ext.Length);

                string[] folders = relativePath.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);

                string[] files = null;

                for (int i = folders.Length - 1; i >= 0; i--)
                {
                    string foldername = folders[i];
                    try
                    {
                        // Listing of the target directory for the CheckName test. If the directory
                        // does not exist yet, the listing throws and the previous list, or null,
                        // is kept.
                        files = System.IO.Directory.GetFiles(Path.GetDirectoryName(newPath), "*.*");
                    }
                    catch { }

                    // Each pass drops one character from segment i, rebuilds the full path from
                    // root, the other segments and the extension, and rereads the directory
                    // listing. For example, a 261-character path with "Report" trimmed to "Repo"
                    // reaches 259, and the loop ends if CheckName accepts Repo.MSG.
                    while ((foldername.Length > 1 && newPath.Length >= MAX_PATH) || (Utils.CheckName(newPath, files) == false && newPath.Length < MAX_PATH))
                    {
                        foldername = foldername.Substring(0, foldername.Length - 1);
                        newPath = root + "\\";

                        foreach (string fold in folders)
                        {
                            if (fold != folders[i])
                            {
                                newPath = newPath + fold + "\\";
                            }
                            else
                            {
                                newPath = newPath + foldername + "\\";
                            }
                        }

                        newPath = newPath.TrimEnd('\\') + ext;

                        try
                        {
                            files = System.IO.Directory.GetFiles(Path.GetDirectoryName(newPath), "*.*");
                        }
                        catch { }
                    }

                    // The shortened segment stays shortened while earlier segments are cut.
                    folders[i] = foldername;

                    // Stops at the first segment whose trimming brings the path under the limit;
                    // otherwise moves on to the segment before it.
                    if (newPath.Length < MAX_PATH)
                    {
                        break;
                    }
                }
            }
            catch { }

            return newPath;
        }
        /// <summary>
        /// Save metadatas on XML
        /// </summary>
        /// <param name="doc">XML with the metadatas file</param>
        /// <param name="metadatasElement">XML Element with the metadatas</param>
        /// <param name="templateXML">Template XML</param>
        /// <param name="mail">Current Mail</param>
        private static XmlElement SaveMetadatasToXML(XmlDocument doc, XmlElement metadatasElement, string templateXML, Outlook.MailItem mail, Outlook.Folder currentFolder, bool isPdf)
        {
            // Returns null only for a null mail. Otherwise it returns metadatasElement filled with
            // <metadata name=... value=...> children built from the template. A template whose
            // root is not EMailArchiver_XML_Template adds nothing, and an unreadable template file
            // makes Load throw to the caller.
            if (mail == null)
            {
                return null;
            }

            XmlDocument templateDocument = new XmlDocument();
            templateDocument.Load(templateXML);

            XmlElement metadata = templateDocument.DocumentElement;

            if (metadata.Name == "EMailArchiver_XML_Template")
            {
                // The template's type text is copied verbatim as the metadata named "type".
                if (metadata["type"] != null)
                {
                    string value = metadata["type"].InnerText.ToString();

                    XmlElement typeElement = doc.CreateElement("metadata");
                    XmlAttribute a = doc.CreateAttribute("name");
                    a.Value = "type";
                    typeElement.Attributes.Append(a);
                    XmlAttribute a1 = doc.CreateAttribute("value");
                    a1.Value = value;
                    typeElement.Attributes.Append(a1);

                    metadatasElement.AppendChild(typeElement);
                }

                if (metadata["name"] != null)
                {
                    // The name and title are copied from the template with invalid characters
                    // replaced by ReplacementChar, which defaults to "_". Unlike the values under
                    // metadatas, %...% tokens in them are not expanded.
                    string replacementChar = "_";
                    if (metadata["ReplacementChar"] != null)
                    {
                        replacementChar = metadata["ReplacementChar"].InnerText.ToString();
                    }

                    string value = Utils.ReplaceInvalidChars(metadata["name"].InnerText.ToString(), false, replacementChar);

                    XmlElement nameElement = doc.CreateElement("metadata");
                    XmlAttribute a2 = doc.CreateAttribute("name");
                    a2.Value = "cm:name";
                    nameElement.Attributes.Append(a2);
                    XmlAttribute a1 = doc.CreateAttribute("value");
                    a1.Value = value;
                    nameElement.Attributes.Append(a1);

                    metadatasElement.AppendChild(nameElement);
                }

                if (metadata["title"] != null)
                {
                    string replacementChar = "_";
                    if (metadata["ReplacementChar"] != null)
                    {
                        replacementChar = metadata["ReplacementChar"].InnerText.ToString();
                    }

                    string value = Utils.ReplaceInvalidChars(metadata["title"].InnerText.ToString(), false, replacementChar);

                    XmlElement titleElement = doc.CreateElement("metadata");
                    XmlAttribute a2 = doc.CreateAttribute("name");
                    a2.Value = "cm:title";
                    titleElement.Attributes.Append(a2);
                    XmlAttribute a1 = doc.CreateAttribute("value");
                    a1.Value = value;
                    titleElement.Attributes.Append(a1);
                    metadatasElement.AppendChild(titleElement);
                }

                if (metadata["metadatas"] != null)
                {
                    XmlElement metadatas = metadata["metadatas"];

                    if (metadatas.ChildNodes != null && metadatas.ChildNodes.Count > 0)
                    {

                        // Only children carrying name, type and value attributes produce output,
                        // one metadata element each. Its value attribute starts empty and stays
                        // empty if the template value is empty or fails to convert.
                        foreach (XmlNode child in metadatas.ChildNodes)//add each child into our element
                        {
                            if (child.Attributes["name"] != null && child.Attributes["type"] != null && child.Attributes["value"] != null)
                            {
                                XmlElement xmlElement = doc.CreateElement("metadata");

                                XmlAttribute a = doc.CreateAttribute("name");
                                a.Value = child.Attributes["name"].Value.ToString();
                                xmlElement.Attributes.Append(a);

                                XmlAttribute a1 = doc.CreateAttribute("value");
                                xmlElement.Attributes.Append(a1);

                                // Datetime values are token-expanded, parsed by Convert.ToDateTime
                                // in the current culture, and rewritten in the invariant pattern
                                // yyyy-MM-ddTHH:mm:ss.fff. A value that fails to parse leaves the
                                // attribute empty instead of stopping the template. The type name
                                // is matched case-sensitively.
                                if (child.Attributes["type"].Value.ToString() == "Datetime")
                                {
                                    try
                                    {
                                        string value = child.Attributes["value"].Value.ToString();
                                        if (value != "")
                                        {
                                            value = FilenameFromVariables(value, mail, false, currentFolder, isPdf);
                                            DateTime convertedDate = System.Convert.ToDateTime(value);

                                            a1.Value = convertedDate.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                    }
                                    catch { }
                                }
                                else
                                {
                                    if (child.Attributes["value"].Value.ToString().Length > 0)
                                    {
                                        // Expanded with isFolder false, as file names are. Each
                                        // expansion runs the counter logic, so a %COUNTER% in a
                                        // metadata value advances the counter too.
                                        a1.Value = FilenameFromVariables(child.Attributes["value"].Value.ToString(), mail, false, currentFolder, isPdf);
                                    }
                                }

                                metadatasElement.AppendChild(xmlElement);
                            }

                        }
                    }
                }
            }

            return metadatasElement;
        }

        /// <summary>
        /// Método para obter uma transactionID que será usada para registo em ficheiros de log
        /// </summary>
        /// <returns></returns>
        static int GetCurrentTransactionId()
        {
            // Reads TransactionCount (default "0") from the HKLM key, adds one, writes it back and
            // returns it, so each saved message gets a fresh id for its log lines. If the key
            // cannot be opened, GetValue is called on null, and the catch returns 0 without
            // writing anything. If only the write fails, the incremented value is still returned
            // but not kept.
            int transactionID = 0;
            try
            {
                using (RegistryKey myKey = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    transactionID = int.Parse((myKey.GetValue("TransactionCount", "0")).ToString());
                    myKey.Close();
                }
                transactionID++;
                using (RegistryKey myKey = Registry.LocalMachine.CreateSubKey(registryPath))
                {
                    myKey.SetValue("TransactionCount", transactionID.ToString());
                    myKey.Close();
                }
            }
            catch { }
            return transactionID;
        }


        private static void SaveMailItemForBackground(Outlook.MailItem mail, Outlook.Folder currentFolder)
        {
            // Saves one message into the batch processing folder and writes its XML description
            // beside it. Failures inside the try are logged with the file path, and the message is
            // skipped. Creating the batch folder happens outside the try, so an error there
            // propagates to the caller.
            int transactionID = GetCurrentTransactionId();

            string backgroundProcessingPath = Utils.FolderPathFromVariables(alfrescoSettings.BatchProcessingFolder);
            if (!Directory.Exists(backgroundProcessingPath))
            {
                Directory.CreateDirectory(backgroundProcessingPath);
            }

            string dest = backgroundProcessingPath;
            string filePath = "";

            try
            {
                // The four templates are expanded in this order, which fixes the counter value
                // each one receives. Folder templates pass isFolder true and names pass false,
                // while isPdf selects the PDF or MSG counter.
                string replacedValueMSG = FilenameFromVariables(alfrescoSettings.DestinationPathFilenameMSG, mail, false, currentFolder, false).Trim();
                string folderpathMSG = FilenameFromVariables(alfrescoSettings.DestinationPathFolderMSG, mail, true, currentFolder, false).Trim();
                string replacedValuePDF = FilenameFromVariables(alfrescoSettings.DestinationPathFilenamePDF, mail, false, currentFolder, true).Trim();
                string folderpathPDF = FilenameFromVariables(alfrescoSettings.DestinationPathFolderPDF, mail, true, currentFolder, true).Trim();

                // Only the MSG folder template shapes the path inside the batch folder; the PDF
                // paths are only recorded in the XML.
                if (folderpathMSG.Length > 0)
                {
                    dest = Path.Combine(dest, Utils.ReplaceInvalidChars(folderpathMSG, true));
                }

                if (dest.Length > 0 && !Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }

                string newPathMSG = Path.Combine(dest, Utils.ReplaceInvalidChars(replacedValueMSG, false) + ".MSG");

                string[] files = Directory.GetFiles(dest, "*.*");

                filePath = newPathMSG;

                // On a clash, "-1", "-2", ... is added before the extension until CheckName
                // accepts the name, always tested against the single listing read above. For
                // example, if Report.MSG is taken the name becomes Report-1.MSG, and if that is
                // also taken, Report-2.MSG. An empty folder skips the test.
                if (files.Length > 0 && !Utils.CheckName(filePath, files))
                {
                    int add = 1;
                    while (true)
                    {
                        filePath = Path.Combine(Path.GetDirectoryName(newPathMSG), Path.GetFileNameWithoutExtension(newPathMSG) + "-" + add + Path.GetExtension(newPathMSG));
                        if (Utils.CheckName(filePath, files))
                        {
                            break;
                        }
                        else
                        {
                            add++;
                        }
                    }
                }

                // A path that is too long is shortened below the batch processing folder.
                // If it still does not fit, the message is only logged as a failure and skipped.
                if (filePath.Length >= MAX_PATH)
                {
                    string newFilePath = ReduceFilePath(backgroundProcessingPath, filePath);

                    // Built from the unshortened path, so the failure log line shows the name that
                    // did not fit.
                    string bigName = "\"" + filePath + "\";" + Properties.Resources.pathTooLong;

                    if (newFilePath.Length >= MAX_PATH)
                    {
                        Utils.WriteLog(transactionID, false, bigName, FolderPathFromVariables(alfrescoSettings.DestinationLogFolder), alfrescoSettings.DestinationLogFilename, alfrescoSettings.CreateLog);
                        return;
                    }
                    else
                    {
                        filePath = newFilePath;
                        // The shortened path may use a trimmed folder name that does not exist
                        // yet, so its directory is created here.
                        if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        }
                    }
                }


                string tempFilePath = "";

                #region Save metadados on XML file

                if (mail != null)
                {
                    // The MSG is always written first. For EML it is loaded back with
                    // Aspose.Email, saved as .EML beside it and then deleted, so only the EML
                    // remains. ExportExtension is compared exactly, so only the upper-case "EML"
                    // triggers this.
                    mail.SaveAs(filePath, Outlook.OlSaveAsType.olMSG);

                    if (alfrescoSettings.ExportExtension == "EML")
                    {
                        tempFilePath = Path.ChangeExtension(filePath, "." + alfrescoSettings.ExportExtension);

                        MailMessage mailMessage = MailMessage.Load(filePath, new MsgLoadOptions());
                        mailMessage.Save(tempFilePath, SaveOptions.DefaultEml);

                        try
                        {
                            if (File.Exists(filePath) == true)
                            {
                                File.Delete(filePath);
                            }
                        }
                        catch { }
                    }

                    // The XML shares the saved file's base name, so X.MSG or X.EML pairs with
                    // X.XML in the same folder.
                    string xmlFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".XML");
                    XmlDocument doc = new XmlDocument();
                    XmlElement metadatasElement = doc.CreateElement("MESSAGE_SETTINGS");
                    doc.AppendChild(metadatasElement);

                    XmlElement pathElement = doc.CreateElement("FILE_PATH");
                    if (alfrescoSettings.ExportExtension == "EML")
                    {
                        // FILE_PATH is where the file actually landed, including any -n suffix or
                        // shortening.
                        pathElement.InnerText = tempFilePath;
                    }
                    else
                    {
                        pathElement.InnerText = filePath;
                    }
                    metadatasElement.AppendChild(pathElement);

                    XmlElement pathPDFElement = doc.CreateElement("PDF_FILE_PATH");
                    // PDF_FILE_PATH and MSG_FILE_PATH come from the expanded folder and name
                    // templates alone, without the batch folder, collision suffix or shortening.
                    // The MSG one takes ExportExtension as its extension.
                    pathPDFElement.InnerText = Path.Combine(Utils.ReplaceInvalidChars(folderpathPDF, true), Utils.ReplaceInvalidChars(replacedValuePDF, false) + ".PDF");
                    metadatasElement.AppendChild(pathPDFElement);

                    XmlElement pathMSGElement = doc.CreateElement("MSG_FILE_PATH");
                    pathMSGElement.InnerText = Path.Combine(Utils.ReplaceInvalidChars(folderpathMSG, true), Utils.ReplaceInvalidChars(replacedValueMSG, false) + "." + alfrescoSettings.ExportExtension);
                    metadatasElement.AppendChild(pathMSGElement);
                    
                    XmlElement ConfigElement = doc.CreateElement("CONFIG_SETTINGS");
                    // Embeds the current settings, so every XML carries the settings used to
                    // produce it.
                    metadatasElement.AppendChild(alfrescoSettings.SaveSettingsToXml(doc, ConfigElement));

                    if (alfrescoSettings != null && alfrescoSettings.TemplatePDF.Length > 0)
                    {
                        // A template name with no matching file in templatesXMLFolderPath is
                        // skipped without error, and the XML then lacks that metadata section.
                        string XMLPath = System.IO.Path.Combine(templatesXMLFolderPath, alfrescoSettings.TemplatePDF + ".XML");
                        if (File.Exists(XMLPath))
                        {
                            XmlElement pdfMetadatasElement = doc.CreateElement("PDF_METADATA");
                            pdfMetadatasElement = SaveMetadatasToXML(doc, pdfMetadatasElement, XMLPath, mail, currentFolder, true);
                            if (pdfMetadatasElement != null)
                            {
                                metadatasElement.AppendChild(pdfMetadatasElement);
                            }
                        }
                    }

                    if (alfrescoSettings != null && alfrescoSettings.TemplateMSG.Length > 0)
                    {
                        string XMLPath = System.IO.Path.Combine(templatesXMLFolderPath, alfrescoSettings.TemplateMSG + ".XML");
                        if (File.Exists(XMLPath))
                        {
                            XmlElement msgMetadatasElement = doc.CreateElement("MSG_METADATA");
                            msgMetadatasElement = SaveMetadatasToXML(doc, msgMetadatasElement, XMLPath, mail, currentFolder, false);
                            if (msgMetadatasElement != null)
                            {
                                metadatasElement.AppendChild(msgMetadatasElement);
                            }
                        }
                    }

                    // Written last. An exception before this point leaves the MSG or EML file
                    // without its XML.
                    doc.Save(xmlFile);
                    #endregion


                    // The success line quotes the saved file path. MergedFiles counts only the
                    // messages that reach this point.
                    string outputMessage = "\"" + pathElement.InnerText + "\";" + Properties.Resources.msgAlfSaved;
                    Utils.WriteLog(transactionID, true, outputMessage, FolderPathFromVariables(alfrescoSettings.DestinationLogFolder), alfrescoSettings.DestinationLogFilename, alfrescoSettings.CreateLog);

                    AlfrescoExport.MergedFiles++;
                }
            }
            catch (Exception ex)
            {
                // filePath is still empty here if the failure came while expanding templates or
                // creating folders.
                string errorMessage = "\"" + filePath + "\";" + Properties.Resources.savingForAlf + " - " + ex.Message;
                Utils.WriteLog(transactionID, false, errorMessage, FolderPathFromVariables(alfrescoSettings.DestinationLogFolder), alfrescoSettings.DestinationLogFilename, alfrescoSettings.CreateLog);
            }
        }

        public static void SaveSelectedMessagesForBackground(List<Outlook.MailItem> selectedItems, Outlook.Folder currentFolder)
        {
            try
            {
                // Validation runs only when settings exist. The export is refused with a message
                // when a root archive folder or template is missing for a chosen format.
                // ExportOption is tested by substring, so an option naming both MSG and PDF needs
                // both folders and both templates.
                if (alfrescoSettings != null)
                {
                    if (FolderPathFromVariables(alfrescoSettings.RootArchiveFolderMSG).Length == 0)
                    {
                        if ((alfrescoSettings.ExportOption).Contains("MSG") || (alfrescoSettings.ExportOption).Contains("EML"))
                        {
                            Utils.DisplayError(Properties.Resources.rootArchiveFolderMSG);
                            return;
                        }
                    }
                    if (FolderPathFromVariables(alfrescoSettings.RootArchiveFolderPDF).Length == 0 && (alfrescoSettings.ExportOption).Contains("PDF"))
                    {
                        Utils.DisplayError(Properties.Resources.rootArchiveFolderPDF);
                        return;
                    }
                    if ((alfrescoSettings.TemplateMSG.Length == 0 && ((alfrescoSettings.ExportOption).Contains("MSG") || (alfrescoSettings.ExportOption).Contains("EML"))) ||
                         (alfrescoSettings.TemplatePDF.Length == 0 && (alfrescoSettings.ExportOption).Contains("PDF")))
                    {
                        Utils.DisplayError(Properties.Resources.templateNotDefined);
                        return;
                    }
                }

                // Messages are saved in list order. Without a licence, the loop returns after the
                // first one, whether or not that save succeeded.
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    SaveMailItemForBackground(selectedItems[i], currentFolder);

                    if (!isLicense)
                    {
                        return;
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    // currentFolder is released here in every case, including validation failures,
                    // so the caller must not use that COM object after this call.
                    Marshal.ReleaseComObject(currentFolder);
                }
                catch { }
            }
        }

        public static void SaveFolderMessagesForBackground(Outlook.Folder currentFolder)
        {
            // Same checks as for selected messages, repeated on every recursive call for a
            // subfolder.
            if (alfrescoSettings != null)
            {
                if (FolderPathFromVariables(alfrescoSettings.RootArchiveFolderMSG).Length == 0)
                {
                    if ((alfrescoSettings.ExportOption).Contains("MSG") || (alfrescoSettings.ExportOption).Contains("EML"))
                    {
                        Utils.DisplayError(Properties.Resources.rootArchiveFolderMSG);
                        return;
                    }
                }
                if (FolderPathFromVariables(alfrescoSettings.RootArchiveFolderPDF).Length == 0 && (alfrescoSettings.ExportOption).Contains("PDF"))
                {
                    Utils.DisplayError(Properties.Resources.rootArchiveFolderPDF);
                    return;
                }
                if ((alfrescoSettings.TemplateMSG.Length == 0 && ((alfrescoSettings.ExportOption).Contains("MSG") || (alfrescoSettings.ExportOption).Contains("EML"))) ||
                     (alfrescoSettings.TemplatePDF.Length == 0 && (alfrescoSettings.ExportOption).Contains("PDF")))
                {
                    Utils.DisplayError(Properties.Resources.templateNotDefined);
                    return;
                }
            }

            Outlook.Items items = null;

            try
            {
                Outlook.Folders subFolders = currentFolder.Folders;
                items = currentFolder.Items;

                // Only MailItem entries are saved; other Outlook item types in the folder are
                // passed over.
                if (items != null && items.Count > 0)
                {
                    foreach (object obj in items)
                    {
                        if (obj is Outlook.MailItem)
                        {
                            SaveMailItemForBackground((Outlook.MailItem)obj, currentFolder);

                            // Without a licence, this return leaves only the current call, so
                            // nothing more from this folder or its subfolders is exported. A
                            // parent that had no mail and is walking its subfolders moves on to
                            // its next subfolder, which can save its own first message.
                            if (!isLicense)
                            {
                                return;
                            }
                        }
                    }
                }

                // Subfolders are visited depth-first after the folder's own messages. Each is
                // passed as currentFolder, so %OL NAME% and %OL PATH% reflect the folder the
                // message is in.
                if (subFolders != null && subFolders.Count > 0)
                {
                    foreach (Outlook.Folder fold in subFolders)
                    {
                        SaveFolderMessagesForBackground(fold);
                    }
                }
            }
            catch { }
        }
    }
}
