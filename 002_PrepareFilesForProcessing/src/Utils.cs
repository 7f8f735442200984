/*
 * Helpers for turning Outlook mails and attachments into files. They build file and folder names
 * from placeholder templates filled with mail data, shorten paths to fit the Windows limit without
 * clashing with existing files, and keep a start folder in an XML settings file. They also map
 * drive letters to network paths, show message boxes under AppTitle and append to a log file.
 * FilenameFromVariables cleans every value through ReplaceInvalidChars and reads internet headers
 * through the Headers extension. The two log methods share syncLock, so within this process their
 * reads and writes of the log file never interleave.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Office.Interop.Outlook;
using System.Security.Cryptography;
using System.Xml;

namespace PrepareFilesForProcessing
{
    public class Utils
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName, [MarshalAs(UnmanagedType.LPTStr)]  StringBuilder remoteName, ref int length);

        /// <summary>
        /// The classic Windows path length limit; ReduceFilePath shortens paths until they are
        /// below it.
        /// </summary>
        private const Int32 MAX_PATH = 260;
        /// <summary>
        /// Shared by WriteLog and ReplaceLastLineLog so that only one thread at a time touches the
        /// log file.
        /// </summary>
        private static object syncLock = new object();

        public static string AppTitle { get; set; } = "";

        /// <summary>
        /// Starts from true and returns false only when the attachment flags property is not 4 and
        /// the attachment is not an OLE object. If reading the property or the type throws, the
        /// attachment still counts as embedded.
        /// </summary>
        public static bool IsEmbbededAtt(Microsoft.Office.Interop.Outlook.Attachment att)
        {
            bool res = true;
            try
            {
                int attachFlags = (int)att.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37140003");
                if (attachFlags != 4 && att.Type != Microsoft.Office.Interop.Outlook.OlAttachmentType.olOLE) 
                {
                    res = false;
                }
            }
            catch 
            { 
            }
            return res;
        }

        public static bool IsValidFileName(string fileName)
        {
            // Invalid path character in Windows, can be more in Unix systems
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            // Find first occurance of any invalid character.
            return (-1 == fileName.IndexOfAny(invalidFileNameChars));
        }

        /// <summary>
        /// Returns false when any existing name has the same file name as the new one, ignoring
        /// folder, extension and case; for example, report.docx matches a new Report.PDF. A null
        /// list counts as no clash.
        /// </summary>
        public static bool CheckName(string name, string[] names)
        {
            if (names != null)
            {
                foreach (string existingName in names)
                {
                    if (Path.GetFileNameWithoutExtension(existingName.ToLower()) == Path.GetFileNameWithoutExtension(name.ToLower()))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Forward slashes become backslashes first, so a folder name split by / keeps its levels.
        /// Each character invalid in a file name, plus the Windows set, is then replaced, but for
        /// folders the backslash is spared. Example: a/b:c gives a\b_c as a folder and a_b_c as a
        /// file. An empty string is returned unchanged.
        /// </summary>
        public static string ReplaceInvalidChars(string systemFileName, bool isFolder, string replacement = "_")
        {
            if (systemFileName != "")
            {
                systemFileName = systemFileName.Replace('/', '\\');
                // Windows' invalid characters count on every system, so names come out as there.
                var invalidChars = Path.GetInvalidFileNameChars().Union("\\:*?\"<>|");
                foreach (char c in invalidChars)
                {
                    if (!isFolder || (isFolder && c != '\\'))
                        systemFileName = systemFileName.Replace(c.ToString(), replacement);
                }
            }

            return systemFileName;
        }

        /// <summary>
        /// XORs each character with the key character at the same position modulo the key length,
        /// so calling it again with the same key restores the text. An empty key with non-empty
        /// text throws a DivideByZeroException from the modulo.
        /// </summary>
        public static string Crypt(string text, string key)
        {
            string res = "";
            int keyLenght = key.Length;
            for (int c = 0; c < text.Length; c++)
                res += (char)(text[c] ^ key[c % keyLenght]);

            return res;
        }

        /// <summary>
        /// Opens the picker at initialFolder only when that folder exists. Returns an empty string
        /// on cancel; otherwise returns the chosen folder, converted to a network path when its
        /// drive is mapped.
        /// </summary>
        private static string SelectFolder(string initialFolder)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder))
                {
                    folderBrowserDialog.SelectedPath = initialFolder;
                }

                if (folderBrowserDialog.ShowDialog() != DialogResult.OK)
                {
                    return "";
                }

                return GetUNCPath(folderBrowserDialog.SelectedPath);
            }
        }

        /// <summary>
        /// The box's text may hold %USERNAME%, which is expanded before the text is used as the
        /// start folder; the text changes only when a folder is actually chosen.
        /// </summary>
        public static void ProcessSelectedFolder(System.Windows.Forms.TextBox tx)
        {
            string selectedFolder = SelectFolder(FolderPathFromVariables(tx.Text));
            if (String.IsNullOrEmpty(selectedFolder)) { return; }
            tx.Text = selectedFolder;
        }

        /// <summary>
        /// Does nothing when the settings file is missing and never creates one. Otherwise it sets
        /// or adds the root attribute ConvertPDFFolder and saves the file in place. Any failure is
        /// swallowed, so the caller gets no sign that saving failed.
        /// </summary>
        public static void SaveInitialFolder(string folderPath, string xmlConfigSettings)
        {
            try
            {
                if (File.Exists(xmlConfigSettings))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlConfigSettings);
                    XmlElement rootElement = xmlDoc.DocumentElement;

                    bool isFileFolderDefined = false;
                    foreach (XmlAttribute attribute in rootElement.Attributes)
                    {
                        if (attribute.Name == "ConvertPDFFolder")
                        {
                            attribute.Value = folderPath;
                            isFileFolderDefined = true;
                            break;
                        }
                    }
                    if (!isFileFolderDefined)
                    {
                        XmlAttribute attribute = xmlDoc.CreateAttribute("ConvertPDFFolder");
                        attribute.Value = folderPath;
                        rootElement.Attributes.Append(attribute);
                    }
                    if (!Directory.Exists(Path.GetDirectoryName(xmlConfigSettings)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(xmlConfigSettings));
                    }
                    xmlDoc.Save(xmlConfigSettings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers ConvertPDFFolder and falls back to RootArchiveFolder when the first is missing
        /// or empty. Returns an empty string when the file is missing, when neither attribute has a
        /// value or when loading fails.
        /// </summary>
        public static string SelectInitialFolder(string xmlConfigSettings)
        {
            string rootFolder = "";
            try
            {
                if (File.Exists(xmlConfigSettings))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlConfigSettings);
                    XmlElement rootElement = xmlDoc.DocumentElement;

                    if (rootElement.HasAttribute("ConvertPDFFolder"))
                    {
                        rootFolder = rootElement.Attributes["ConvertPDFFolder"].Value;
                        if (rootFolder == null)
                        {
                            rootFolder = "";
                        }
                    }
                    // A null RootArchiveFolder value falls back to the user's Personal folder.
                    if (rootFolder.Length == 0 && rootElement.HasAttribute("RootArchiveFolder"))
                    {
                        rootFolder = rootElement.Attributes["RootArchiveFolder"].Value;
                        if (rootFolder == null)
                        {
                            rootFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                    }
                }
            }
            catch
            {
            }
            return rootFolder;
        }

        public static void DisplayMessage(string message)
        {
            MessageBox.Show(message, AppTitle);
        }

        public static void DisplayError(string error)
        {
            DisplayError(error, null);
        }

        /// <summary>
        /// Appends the message and stack trace of the exception and then of each inner exception,
        /// outermost first and each on new lines. It then shows everything with an error icon.
        /// </summary>
        public static void DisplayError(string error, System.Exception ex)
        {
			string message = error;

			while (ex != null)
			{
				System.Exception innerException = ex.InnerException;
				message = message + "\r\n" + ex.Message + "\r\n" + ex.StackTrace;
				ex = innerException;
			}

			MessageBox.Show(message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public static bool AskYesNo(string question, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(question, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton) == DialogResult.Yes;
        }

        /// <summary>
        /// Only %USERNAME% is expanded, with the Windows user name made safe as a folder name; any
        /// other placeholder stays as written.
        /// </summary>
        public static string FolderPathFromVariables(string definedPath)
        {
            String res = definedPath;
            res = res.Replace("%USERNAME%", ReplaceInvalidChars(Environment.UserName, true, "_"));
            return res;
        }

        /// <summary>
        /// Fills a name template with values from the mail, its folder and the attachment, then
        /// makes the whole result safe as a file name, or as a folder path when isFolder is true.
        /// Each value is gathered in its own try block, so a value that cannot be read is left
        /// empty while the others still fill in.
        /// </summary>
        public static string FilenameFromVariables(string definedPath, MailItem mail, bool isFolder, Folder folder, Attachment att, ProcessingSettings settings)
        {
            string res = definedPath;
            string fromAddress = "";
            string allTo = "";
            string toHeader = "";
            string firstTo = "";
            string messageID = "";
            string threadID = "";
            string outlookPath = "";
            string outlookName = "";

            MAPIFolder folderDefault = null;
            try
            {
                // Only a single From header is used, and the address is the text between the first
                // < and >. When the header has neither bracket, the Substring call throws and
                // fromAddress keeps the raw header text.
                string[] hFromAddresses = mail.Headers("From");
                if (hFromAddresses.Length == 1)
                {
                    fromAddress = hFromAddresses[0];
                    if (fromAddress.Length > 0)
                    {
                        fromAddress = fromAddress.Substring(fromAddress.IndexOf('<') + 1, fromAddress.IndexOf('>') - fromAddress.IndexOf('<') - 1);
                    }
                }
            }
            catch
            {
            }
            try
            {
                // Mails in the store's Sent Mail folder, matched by EntryID, may lack a From
                // header. For those, the address comes from the settings and, if that is empty,
                // from the current Outlook user.
                folderDefault = PrepareFiles.OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                if (fromAddress.Length == 0 && folder != null && folderDefault != null && folder.EntryID == folderDefault.EntryID)
                {
                    fromAddress = settings.CurrentFromAddress;
                    if (fromAddress.Length == 0)
                    {
                        fromAddress = PrepareFiles.OutlookApp.ActiveExplorer().Session.CurrentUser.Address;
                    }
                }
            }
            catch
            {
            }
            try
            {
                string[] hToAddresses = mail.Headers("To");
                if (hToAddresses.Length == 1)
                {
                    toHeader = hToAddresses[0];
                    if (toHeader.Length > 0)
                    {
                        // firstTo takes the first bracketed address. The loop then collects each
                        // <...> address in turn, cutting the header after each >, and joins them
                        // with semicolons. A To header without brackets fails the first Substring
                        // and leaves both values empty.
                        firstTo = toHeader.Substring(toHeader.IndexOf('<') + 1, toHeader.IndexOf('>') - toHeader.IndexOf('<') - 1);
                        while (toHeader.IndexOf('<') >= 0)
                        {
                            string address = toHeader.Substring(toHeader.IndexOf('<') + 1, toHeader.IndexOf('>') - toHeader.IndexOf('<') - 1);
                            allTo += address + ";";
                            toHeader = toHeader.Substring(toHeader.IndexOf('>') + 1);
                        }
                        allTo = allTo.TrimEnd(new char[] { ';' });
                    }
                }
            }
            catch
            {
            }
            // When the headers gave no To list, the SMTP addresses of the Recipients collection
            // are used instead. That collection starts at index 1, so [1] is the first recipient.
            if (allTo.Length == 0)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.Recipients hToAddresses = mail.Recipients;
                    if (hToAddresses.Count > 0)
                    {
                        Microsoft.Office.Interop.Outlook.PropertyAccessor pa = hToAddresses[1].PropertyAccessor;
                        firstTo = pa.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                        foreach (Microsoft.Office.Interop.Outlook.Recipient recip in hToAddresses)
                        {
                            pa = recip.PropertyAccessor;
                            string to = pa.GetProperty(PrepareFiles.PR_SMTP_ADDRESS).ToString();
                            allTo += to + ";";
                        }
                        allTo = allTo.TrimEnd(new char[] { ';' });
                    }
                }
                catch
                {
                }
            }
            try
            {
                string[] hMessageID = mail.Headers("Message-ID");
                string[] hThreadIndex = mail.Headers("Thread-Index");
                if (hMessageID.Length == 1)
                {
                    messageID = hMessageID[0];
                }
                if (hThreadIndex.Length == 1)
                {
                    threadID = hThreadIndex[0];
                }
            }
            catch
            {
            }
            try
            {
                // Leading backslashes and the first path segment are removed, so a path
                // \\Store\Inbox\Sub becomes Inbox\Sub.
                if (folder != null)
                {
                    outlookPath = folder.FolderPath.TrimStart(new char[] { '\\' });
                    outlookPath = outlookPath.Substring(outlookPath.IndexOf('\\') + 1);
                    outlookName = folder.Name;
                }
            }
            catch
            {
            }

            // Each value is cleaned as a file name, so the slashes in a short date or a backslash
            // in a subject become _; only %OL PATH% keeps its backslashes here. %OL USER% is
            // inserted as is, and %COUNTER% as a number.
            res = res.Replace("%ATT FILENAME%", Utils.ReplaceInvalidChars(att != null && att.FileName != null ? Path.GetFileNameWithoutExtension(att.FileName) : "", false, "_"));
            res = res.Replace("%MESSAGE DATE%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Date.ToShortDateString(), false, "_")); 
            res = res.Replace("%MESSAGE TIME%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToShortTimeString(), false, "_"));
            res = res.Replace("%DAY%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Day.ToString(), false, "_"));
            res = res.Replace("%DAY2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("dd"), false, "_"));
            res = res.Replace("%MONTH%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Month.ToString(), false, "_"));
            res = res.Replace("%MONTH2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("MM"), false, "_"));
            res = res.Replace("%YEAR%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Year.ToString(), false, "_"));
            res = res.Replace("%YEAR2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("yy"), false, "_"));
            res = res.Replace("%SUBJECT%", Utils.ReplaceInvalidChars(mail.Subject != null ? mail.Subject : "", false, "_"));
            res = res.Replace("%FROM%", Utils.ReplaceInvalidChars(fromAddress, false, "_"));
            res = res.Replace("%TO ALL%", Utils.ReplaceInvalidChars(allTo, false, "_"));
            res = res.Replace("%TO FIRST%", Utils.ReplaceInvalidChars(firstTo, false, "_"));
            res = res.Replace("%OL NAME%", Utils.ReplaceInvalidChars(outlookName, false, "_"));
            res = res.Replace("%OL PATH%", Utils.ReplaceInvalidChars(outlookPath, true, "_"));
            res = res.Replace("%OL USER%", settings != null ? settings.CurrentUser : "");
            res = res.Replace("%THREAD ID%", Utils.ReplaceInvalidChars(threadID, false, "_"));
            res = res.Replace("%MESSAGE ID%", Utils.ReplaceInvalidChars(messageID, false, "_"));
            res = res.Replace("%COUNTER%", settings.Counter.ToString());
            try
            {
                // The Sent Mail folder object was obtained in this method and is released here so
                // its COM reference does not linger.
                if (folderDefault != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folderDefault);
                }
            }
            catch
            {
            }
            // This final pass cleans the whole name again; with isFolder false it also turns the
            // backslashes from %OL PATH% into _.
            return Utils.ReplaceInvalidChars(res, isFolder, "_");
        }

        /// <summary>
        /// Shortens path, which must start with root, until it is below MAX_PATH and its name
        /// clashes with no file already in its folder. Levels are cut one character at a time,
        /// starting with the file name and moving up a level only while the path is still too long.
        /// Example: with root C:\r, path C:\r\ab\report.pdf and report.txt present, the file level
        /// is cut to repor, giving C:\r\ab\repor.pdf. On any error, the path is returned as far as
        /// it was shortened.
        /// </summary>
        public static string ReduceFilePath(string root, string path)
        {
            string res = path;
            try
            {
                string relativePath = res.Substring(root.Length);
                string extension = Path.GetExtension(relativePath);
                // The extension is split off before the levels are taken, so it is never cut and
                // is added back after each rebuild.
                relativePath = relativePath.Substring(0, relativePath.Length - extension.Length);
                string[] levels = relativePath.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                string[] existingFiles = null;
                for (int i = levels.Length - 1; i >= 0; i--)
                {
                    string level = levels[i];
                    try
                    {
                        existingFiles = Directory.GetFiles(Path.GetDirectoryName(res), "*.*");
                    }
                    catch
                    {
                    }
                    // A level keeps shrinking while the path is too long and the level has more
                    // than one character, or while the path fits but its name clashes.
                    while (
                        (level.Length > 1 && (res.Length >= MAX_PATH)) ||
                         ((!Utils.CheckName(res, existingFiles)) && (res.Length < MAX_PATH))
                           )
                    {
                        level = level.Substring(0, level.Length - 1);
                        // The path is rebuilt from root and every level, with the level being cut
                        // replaced by its shorter form.
                        res = root + "\\";
                        for (int j = 0; j < levels.Length; j++)
                        {
                            if (levels[j] != levels[i])
                            {
                                res = res + levels[j] + "\\";
                            }
                            else
                            {
                                res = res + level + "\\";
                            }
                        }
                        res = res.TrimEnd(new char[] { '\\' }) + extension;
                        try
                        {
                            existingFiles = Directory.GetFiles(Path.GetDirectoryName(res), "*.*");
                        }
                        catch
                        {
                        }
                    }
                    // The shortened level stays shortened while earlier levels are cut.
                    levels[i] = level;
                    if (res.Length < MAX_PATH)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Appends one line: the quoted transaction id, the quoted current time, a quoted OK or
        /// Error, then the message with leading and trailing CR and LF removed, ending in CRLF.
        /// Nothing is written unless logging is on and both the folder and the file name are set.
        /// The folder is created when missing, a name without an extension gets .txt, and errors
        /// are swallowed.
        /// </summary>
        public static void WriteLog(int transactionID, bool statusOK, string message, string destinationLogFolder, string destinationLogFilename, bool createLog)
        {
            if (destinationLogFolder.Length == 0 || destinationLogFilename.Length == 0 || !createLog)
            {
                return;
            }
			lock (syncLock)
			{
				try
				{
					string extLog = Path.GetExtension(destinationLogFilename).ToLower();
                    string pathLog = Path.Combine(destinationLogFolder,
                        destinationLogFilename + (extLog != "" ? "" : ".txt"));
					if (!System.IO.Directory.Exists(destinationLogFolder))
					{
						System.IO.Directory.CreateDirectory(destinationLogFolder);
					}
					System.IO.File.AppendAllText(pathLog, "\"" + transactionID + "\";\"" + System.DateTime.Now + "\";\"" + (statusOK ? "OK" : "Error") + "\";" + message.Trim(new char[] { '\r', '\n' }) + "\r\n", Encoding.UTF8);
				}
				catch
				{
				}
			}
        }

        /// <summary>
        /// If the last line has the connectFailed text as a field, quoted or not, that line is rewritten
        /// with the current time instead of adding a new one, so repeated connection failures leave
        /// a single line. Returns true only when it did so.
        /// </summary>
        public static bool ReplaceLastLineLog(string destinationLogFolder, string destinationLogFilename, bool createLog)
        {
            bool res = false;
            if (destinationLogFolder.Length == 0 || destinationLogFilename.Length == 0 || !createLog)
            {
                return res;
            }
			lock (syncLock)
			{
				try
				{
					string extLog = Path.GetExtension(destinationLogFilename).ToLower();
					string pathLog = Path.Combine(destinationLogFolder, 
                        destinationLogFilename + (extLog != "" ? "" : ".txt"));
					string[] lines = new string[0];
					if (!System.IO.Directory.Exists(destinationLogFolder))
					{
						System.IO.Directory.CreateDirectory(destinationLogFolder);
					}
					if (System.IO.File.Exists(pathLog))
					{
						lines = System.IO.File.ReadAllLines(pathLog);
						if (lines != null && lines.Length > 0)
						{
							string[] lastLineFields = lines[lines.Length - 1].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
							foreach (string field in lastLineFields)
							{
								if (field.Trim('"') == PrepareFilesForProcessing.Properties.Resources.connectFailed)
								{
									// The new line holds only the time and the text, with no
									// transaction id or status, and the file is written back
									// whole.
									lines[lines.Length - 1] = "\"" + System.DateTime.Now + "\";\"" + PrepareFilesForProcessing.Properties.Resources.connectFailed + "\"";
									res = true;
									System.IO.File.WriteAllLines(pathLog, lines);
								}
							}
						}
					}
				}
				catch
				{
				}
			}
            return res;
        }

        /// <summary>
        /// For a path like Z:\docs\a on a mapped network drive, asks Windows for the drive's remote
        /// name and joins it with the part after the root. With Z: mapped to \\srv\share, the
        /// result is \\srv\share\docs\a. A path of two characters or fewer, a non-letter drive or
        /// an unmapped drive returns the input unchanged.
        /// </summary>
        public static string GetUNCPath(string originalPath)
        {
            StringBuilder sb = new StringBuilder(512);
            // size starts as the buffer capacity and is passed by reference, telling the API how
            // many characters sb can hold.
            int size = sb.Capacity;
            // look for the {LETTER}: combination ...
            if (originalPath.Length > 2 && originalPath[1] == ':')
            {
                // don't use char.IsLetter here - as that can be misleading
                // the only valid drive letters are a-z && A-Z.
                char c = originalPath[0];
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')
                {
                    int error = WNetGetConnection(originalPath.Substring(0, 2), sb, ref size);
                    if (error == 0)
                    {
                        string path = Path.GetFullPath(originalPath)
                            .Substring(Path.GetPathRoot(originalPath).Length);
                        return Path.Combine(sb.ToString().TrimEnd(), path);
                    }
                }
            }
            return originalPath;
        }
    }

    /// <summary>
    /// Transaction ids for log lines that belong to no job.
    /// </summary>
    public static class LoggingLevel
    {
        public const int None = 0;
    }

    public static class MailItemHeaders
    {
        const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        /// <summary>
        /// The values of one internet header of the mail, in their order; empty when the mail has
        /// no transport headers or no such header. Folded lines are joined.
        /// </summary>
        public static string[] Headers(this MailItem mail, string name)
        {
            // A null or non-string property value becomes an empty string, so the result is then
            // empty.
            string headers = mail.PropertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS) as string ?? "";
            // A line break followed by spaces or tabs continues the previous header line; joining
            // these first lets a folded header be read as one line.
            headers = System.Text.RegularExpressions.Regex.Replace(headers, @"\r?\n[ \t]+", " ");
            List<string> values = new List<string>();
            foreach (string line in headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                // The text before the first colon is the header name, compared to name ignoring
                // case; a line that starts with a colon or has none is skipped.
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    values.Add(line.Substring(colon + 1).Trim());
                }
            }
            return values.ToArray();
        }
    }
}
