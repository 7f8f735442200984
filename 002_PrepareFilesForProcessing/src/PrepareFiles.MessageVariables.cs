/*
 * Turns an Outlook mail item into named values, either as a Metadata object or by expanding
 * %TOKEN% placeholders in a string or in every attribute of an XML element tree. Both
 * MetadataForMessage and ReplaceVariablesWithinString gather the same fields the same way: the
 * address in the From header, with a Sent-folder fallback to the configured or session address;
 * the To addresses, with a fallback to the recipients' PR_SMTP_ADDRESS; the folder name and path;
 * Message-ID and Thread-Index of the mail and its parent; and the non-embedded attachments. Each
 * field lookup swallows its own exception, so a failed lookup leaves that value empty rather than
 * stopping the rest. Both depend on the class-level outlookApp to find the default Sent folder,
 * and they release that folder's COM object before returning.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using PrepareFilesForProcessing;
using System.IO;
using System.Xml;
    
namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Return meta data for a given message
        /// </summary>
        static Metadata MetadataForMessage(MailItem parentMail, MailItem mail, Folder folder, ProcessingSettings settings)
        {
            #region Metadata & variables
            // metadata starts as null, and null is what the caller receives if mail is null or if
            // any step outside the per-field try blocks throws.
            Metadata metadata = null;
            // A null mail returns before any Outlook object is touched, so DefaultSent is never
            // created on this path.
            if (mail == null) return null;
            string from = "";
            string login = "";
            string to = "";
            string firstToAddress = "";
            string msgId = "";
            string conversationId = "";
            string parentMsgId = "";
            string parentConvId = "";
            string olPath = "";
            string olName = "";
            MAPIFolder DefaultSent = null;
            #endregion
            try
            {
                metadata = new Metadata();
                #region FROM
                {
                    try
                    {  
                        string[] headers = mail.Headers("From");
                        if (headers.Length == 1)
                        {
                            from = headers[0];
                            if (from.Length > 0)
                            {
                                // Keeps only the text between the first '<' and the first '>', so
                                // "Name <a@x>" gives "a@x". With a bare "a@x" both IndexOf calls
                                // return -1, the length becomes -1, Substring throws, and from
                                // keeps the raw header value.
                                from = from.Substring(from.IndexOf('<') + 1, from.IndexOf('>') - from.IndexOf('<') - 1);
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The default Sent folder comes from the store of the explorer's current
                        // folder. The fallback address is used only when no From address was
                        // parsed and the message's folder has the same EntryID as that Sent
                        // folder.
                        DefaultSent = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                        if (from.Length == 0 && (folder != null) && (DefaultSent != null) && (folder.EntryID == DefaultSent.EntryID))
                        {
                            // The configured CurrentFromAddress wins, and the session's current
                            // user address is used only when that setting is empty.
                            from = settings.CurrentFromAddress;
                            if (from.Length == 0)
                            {
                                from = outlookApp.ActiveExplorer().Session.CurrentUser.Address;
                            }
                        }
                    }
                    catch
                    { 
                    }
                }
                #endregion
                #region TO ALL
                {
                    try
                    {
                        string[] headers = mail.Headers("To");
                        if (headers.Length == 1)
                        {
                            to = headers[0];
                            if (to.Length > 0)
                            {
                                // The first To address is parsed like From. A header without angle
                                // brackets throws here, which leaves login empty and sends control
                                // to the Recipients fallback below.
                                firstToAddress = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
                                // Each pass takes the next <...> address and drops everything up
                                // to its '>'. "A <a@x>, B <b@y>" gives "a@x;b@y". The loop ends
                                // when no '<' follows the last '>', so trailing text such as a
                                // group's ';' is dropped.
                                while (to.IndexOf('<') >= 0)
                                {
                                    string toSingle = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
                                    login += toSingle + ";";
                                    to = to.Substring(to.IndexOf('>') + 1);
                                }
                                login = login.TrimEnd(new char[] { ';' });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // The recipient list is read only when the To header yielded no bracketed address,
                // for example when it is missing, occurs more than once or holds bare addresses.
                if (login.Length == 0)
                {
                    try
                    {
                        Recipients Recip1 = mail.Recipients;
                        if (Recip1.Count > 0)
                        {
                            // Outlook collections are 1-based, so Recip1[1] is the first
                            // recipient. Its SMTP address becomes ToFirst, and the loop then joins
                            // every recipient's address with ';'.
                            Microsoft.Office.Interop.Outlook.PropertyAccessor prop1 = Recip1[1].PropertyAccessor;
                            firstToAddress = prop1.GetProperty(PR_SMTP_ADDRESS).ToString();
                            foreach(Microsoft.Office.Interop.Outlook.Recipient Recip1x in Recip1)
                            {
                                prop1 = Recip1x.PropertyAccessor;
                                string loginx = prop1.GetProperty(PR_SMTP_ADDRESS).ToString();
                                login += loginx + ";";
                            }
                            login = login.TrimEnd(new char[] { ';' });
                        }
                    }
                    catch
                    {
                    }
                }
                #endregion
                #region FOLDER AND MSGID
                {
                    try
                    {
                        if (folder != null)
                        {
                            // Drops the leading backslashes and then the first path segment.
                            // "\\Store\Inbox\Sub" becomes "Store\Inbox\Sub" and then "Inbox\Sub".
                            // A path with no further backslash has IndexOf -1, so Substring(0)
                            // keeps it whole.
                            olPath = folder.FolderPath.TrimStart(new char[] { '\\' });
                            olPath = olPath.Substring(olPath.IndexOf('\\') + 1);
                            olName = folder.Name;
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Message-ID and Thread-Index are each taken only when the Headers result
                        // has exactly one entry. Otherwise they stay empty.
                        String[] messageID = mail.Headers("Message-ID");
                        String[] messageIndex = mail.Headers("Thread-Index");
                        if (messageID.Length == 1)
                        {
                            msgId = messageID[0];
                        }
                        if (messageIndex.Length == 1)
                        {
                            conversationId = messageIndex[0];
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The parent fields are filled only when a parent mail is given, for
                        // example when mail came from inside another message. Without a parent
                        // they stay empty.
                        if (parentMail != null)
                        {
                            String[] parentMsgIDx = parentMail.Headers("Message-ID");
                            String[] parentConvIDx = parentMail.Headers("Thread-Index");
                            if (parentMsgIDx.Length == 1)
                            {
                                parentMsgId = parentMsgIDx[0];
                            }
                            if (parentConvIDx.Length == 1)
                            {
                                parentConvId = parentConvIDx[0];
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                #endregion 
                #region ATTACHMENTS 
                string attachnames = "";
                int attachCount = 0;
                {
                    // This block has no try of its own. An exception while reading attachments
                    // reaches the outer catch and turns the whole result into null.
                    if (mail.Attachments.Count > 0)
                    {
                        foreach (Attachment attach in mail.Attachments)
                        {
                            // Only attachments that Utils.IsEmbbededAtt rejects are counted and
                            // named. Names are joined with ';', so two files give "a.pdf;b.doc"
                            // and an AttachmentCount of "2".
                            if (!Utils.IsEmbbededAtt(attach)) 
                            {
                                attachnames += attach.FileName + ";";
                                attachCount++;
                            }
                        }
                        attachnames = attachnames.TrimEnd(new char[] { ';' });
                    }
                }
                #endregion
                // All date parts come from ReceivedTime. The short date and time strings follow
                // the current culture. For day 5 of month 3, Day is "5", Day2 "05", Month "3" and
                // Month2 "03".
                metadata.MessageDate.Value = mail.ReceivedTime.Date.ToShortDateString();
                metadata.MessageTime.Value = mail.ReceivedTime.ToShortTimeString();
                metadata.Day.Value = mail.ReceivedTime.Day.ToString();
                metadata.Day2.Value = mail.ReceivedTime.ToString("dd");
                metadata.Month.Value = mail.ReceivedTime.Month.ToString();
                metadata.Month2.Value = mail.ReceivedTime.ToString("MM");
                metadata.Year.Value = mail.ReceivedTime.Year.ToString();
                metadata.Year2.Value = mail.ReceivedTime.ToString("yy");                
                metadata.Subject.Value = mail.Subject != null ? mail.Subject : "";
                metadata.From.Value = from;
                metadata.ToAll.Value = login;
                metadata.ToFirst.Value = firstToAddress;
                metadata.OLName.Value = olName;
                metadata.OLPath.Value = olPath;
                // OLUser comes straight from settings. Unlike the %OL USER% replacement, it has no
                // null check on settings.
                metadata.OLUser.Value = settings.CurrentUser;
                metadata.ThreadID.Value = conversationId;
                metadata.MessageID.Value = msgId;
                metadata.ParentThreadID.Value = parentConvId;
                metadata.ParentMessageID.Value = parentMsgId;
                // Counter is stored as settings.Counter minus one, so a Counter of 4 gives "3".
                // The %COUNTER% token below uses the value unchanged.
                metadata.Counter.Value = (settings.Counter - 1).ToString();
                metadata.AttachmentCount.Value = attachCount.ToString() ;
                metadata.AttachmentNames.Value = attachnames;
                // An empty ConversionProfile is reported as "default".
                metadata.ConversionProfile.Value = settings.ConversionProfile.Length > 0 ? settings.ConversionProfile : "default";
            }
            catch 
            {
                // Any failure in the unguarded steps discards the partly filled object, so callers
                // receive either a complete Metadata or null.
                metadata = null;
            }
            try
            {
                // DefaultSent is released after the outer try, so the COM reference is freed
                // whether metadata was built or not. A failed release is ignored.
                if (DefaultSent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(DefaultSent);
                }
            }
            catch
            {
            }
            return metadata;
        }


        /// <summary>
        /// Walks an XML element tree depth-first and rewrites every attribute value through
        /// ReplaceVariablesWithinString. Text content is left unchanged. Each attribute triggers a
        /// full re-read of the mail's headers, recipients and attachments.
        /// </summary>
        public static void ReplaceVariablesWithinLANDETROProfile(XmlElement element, MailItem parentMail, MailItem mail, Folder folder, ProcessingSettings settings, string pdfFilePath, string filetype)
        {
            if ((element != null) && (element.Attributes != null) && (element.Attributes.Count > 0))
            {
                foreach (XmlAttribute attrib in element.Attributes)
                {
                    // Only the attribute's value is reassigned and the collection itself is not
                    // changed, so enumerating Attributes while writing is permitted.
                    attrib.Value = ReplaceVariablesWithinString(attrib.Value, parentMail, mail, folder, settings, pdfFilePath, filetype);
                }
            }
            // Child elements are handled after the element's own attributes, which gives a
            // pre-order traversal.
            if ((element.ChildNodes != null) && (element.ChildNodes.Count > 0))
            {
                foreach (XmlNode nodes in element.ChildNodes)
                {
                    // Text, comment and other non-element nodes fail the cast and are skipped.
                    XmlElement childElement = nodes as XmlElement;
                    if (childElement != null)
                    {
                        ReplaceVariablesWithinLANDETROProfile(childElement, parentMail, mail, folder, settings, pdfFilePath, filetype);
                    }
                }
            }
        }

        /// <summary>
        /// Expands %NAME% tokens in stringVariables and returns the new string. Mail-based tokens
        /// are replaced only when mail is not null, while the counter, profile, file, date and
        /// system tokens are always replaced. On an unexpected exception the input is returned
        /// unchanged.
        /// </summary>
        public static string ReplaceVariablesWithinString(string stringVariables, MailItem parentMail, MailItem mail, Folder folder, ProcessingSettings settings, string pdfFilePath, string filetype)
        {
            // retval is rewritten step by step. Each Replace sees the output of the earlier ones,
            // so text inserted by an earlier token, such as a subject that contains %DATE%, is
            // rewritten again by a later step.
            string retval = stringVariables;
            #region Variables
            string from = "";
            string login = "";
            string to = "";
            string firstToAddress = "";
            string msgId = "";
            string conversationId = "";
            string parentMsgId = "";
            string parentConvId = "";
            string olPath = "";
            string olName = "";            
            MAPIFolder DefaultSent = null;
            #endregion
            try
            {
                // With a null mail this block is skipped, so %SUBJECT%, %FROM% and the other mail
                // tokens stay in the text exactly as written.
                if (mail != null)
                {
                    #region FROM
                    {
                        try
                        {
                            string[] headers = mail.Headers("From");
                            if (headers.Length == 1)
                            {
                                from = headers[0];
                                if (from.Length > 0)
                                {
                                    from = from.Substring(from.IndexOf('<') + 1, from.IndexOf('>') - from.IndexOf('<') - 1);
                                }
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The same Sent-folder fallback as in MetadataForMessage is used. Here
                            // a null settings makes the property access throw, and the surrounding
                            // catch leaves from empty.
                            DefaultSent = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                            if (from.Length == 0 && (folder != null) && (DefaultSent != null) && (folder.EntryID == DefaultSent.EntryID))
                            {
                                from = settings.CurrentFromAddress;
                                if (from.Length == 0)
                                {
                                    from = outlookApp.ActiveExplorer().Session.CurrentUser.Address;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    #endregion
                    #region TO ALL
                    {
                        try
                        {
                            string[] headers = mail.Headers("To");
                            if (headers.Length == 1)
                            {
                                to = headers[0];
                                if (to.Length > 0)
                                {
                                    // The parsing matches MetadataForMessage. A To header without
                                    // '<' and '>' throws here, which hands the work to the
                                    // recipient fallback below.
                                    firstToAddress = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
                                    while (to.IndexOf('<') >= 0)
                                    {
                                        string toSingle = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
                                        login += toSingle + ";";
                                        to = to.Substring(to.IndexOf('>') + 1);
                                    }
                                    login = login.TrimEnd(new char[] { ';' });
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The fallback runs only when the To header yielded no address list. Any
                    // exception, including one from a single recipient, is swallowed inside this
                    // try.
                    if (login.Length == 0)
                    {
                        try
                        {
                            Recipients Recip1 = mail.Recipients;
                            if (Recip1.Count > 0)
                            {
                                Microsoft.Office.Interop.Outlook.PropertyAccessor prop1 = Recip1[1].PropertyAccessor;
                                firstToAddress = prop1.GetProperty(PR_SMTP_ADDRESS).ToString();
                                foreach(Microsoft.Office.Interop.Outlook.Recipient Recip1x in Recip1)
                                {
                                    prop1 = Recip1x.PropertyAccessor;
                                    string loginx = prop1.GetProperty(PR_SMTP_ADDRESS).ToString();
                                    login += loginx + ";";
                                }
                                login = login.TrimEnd(new char[] { ';' });
                            }
                        }
                        catch
                        {
                        }
                    }
                    #endregion
                    #region FOLDER
                    {
                        try
                        {
                            if (folder != null)
                            {
                                olName = folder.Name;
                                // The path is trimmed the same way as in MetadataForMessage, so
                                // "\\Store\Inbox" yields "Inbox".
                                olPath = folder.FolderPath.TrimStart(new char[] { '\\' });
                                olPath = olPath.Substring(olPath.IndexOf('\\') + 1);
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            String[] messageID = mail.Headers("Message-ID");
                            String[] messageIndex = mail.Headers("Thread-Index");
                            if (messageID.Length == 1)
                            {
                                msgId = messageID[0];
                            }
                            if (messageIndex.Length == 1)
                            {
                                conversationId = messageIndex[0];
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            if (parentMail != null)
                            {
                                String[] parentMsgIDx = parentMail.Headers("Message-ID");
                                String[] parentConvIDx = parentMail.Headers("Thread-Index");
                                if (parentMsgIDx.Length == 1)
                                {
                                    parentMsgId = parentMsgIDx[0];
                                }
                                if (parentConvIDx.Length == 1)
                                {
                                    parentConvId = parentConvIDx[0];
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    #endregion
                    #region ATTACHMENTS 
                    string attachnames = "";
                    int attachCount = 0;
                    {
                        // As in MetadataForMessage, this attachment block has no try of its own.
                        // An exception here reaches the outer catch, and the whole input string is
                        // returned untouched.
                        if (mail.Attachments.Count > 0)
                        {
                            foreach (Attachment attach in mail.Attachments)
                            {
                                if (!Utils.IsEmbbededAtt(attach))
                                {
                                    attachnames += attach.FileName + ";";
                                    attachCount++;
                                }
                            }
                            attachnames = attachnames.TrimEnd(new char[] { ';' });
                        }
                    }
                    #endregion
                    #region REPLACEMENT
                    // Each mail-derived value goes through Utils.ReplaceInvalidChars with "_" as
                    // the third argument before insertion. The date parts follow the same rules as
                    // in MetadataForMessage, so day 5 gives "5" for %DAY% and "05" for %DAY2%.
                    retval = retval.Replace("%MESSAGE DATE%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Date.ToShortDateString(),false,"_"));
                    retval = retval.Replace("%MESSAGE TIME%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToShortTimeString(),false,"_"));
                    // %DAY% cannot match inside "%DAY2%", because there the '%' comes after "2".
                    // That lets the two-digit forms be replaced after the short ones without any
                    // clash.
                    retval = retval.Replace("%DAY%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Day.ToString(),false,"_"));
                    retval = retval.Replace("%DAY2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("dd"),false,"_"));
                    retval = retval.Replace("%MONTH%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Month.ToString(),false,"_"));
                    retval = retval.Replace("%MONTH2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("MM"),false,"_"));
                    retval = retval.Replace("%YEAR%", Utils.ReplaceInvalidChars(mail.ReceivedTime.Year.ToString(),false,"_"));
                    retval = retval.Replace("%YEAR2%", Utils.ReplaceInvalidChars(mail.ReceivedTime.ToString("yy"),false,"_"));
                    retval = retval.Replace("%SUBJECT%", Utils.ReplaceInvalidChars(mail.Subject != null ? mail.Subject : "",false,"_"));
                    retval = retval.Replace("%FROM%", Utils.ReplaceInvalidChars(from,false,"_"));
                    retval = retval.Replace("%TO ALL%", Utils.ReplaceInvalidChars(login,false,"_"));
                    retval = retval.Replace("%TO FIRST%", Utils.ReplaceInvalidChars(firstToAddress,false,"_"));
                    retval = retval.Replace("%OL NAME%", Utils.ReplaceInvalidChars(olName,false,"_"));
                    // OL PATH is the only value passed with true as the second argument, which
                    // sets it apart from all other fields here.
                    retval = retval.Replace("%OL PATH%", Utils.ReplaceInvalidChars(olPath,true,"_"));
                    // %OL USER% is inserted without ReplaceInvalidChars, and an empty string is
                    // used when settings is null.
                    retval = retval.Replace("%OL USER%", settings != null ? settings.CurrentUser : "");
                    retval = retval.Replace("%THREAD ID%", Utils.ReplaceInvalidChars(conversationId,false,"_"));
                    retval = retval.Replace("%MESSAGE ID%", Utils.ReplaceInvalidChars(msgId,false,"_"));
                    retval = retval.Replace("%PARENT THREAD ID%", Utils.ReplaceInvalidChars(parentConvId,false,"_"));
                    retval = retval.Replace("%PARENT MESSAGE ID%", Utils.ReplaceInvalidChars(parentMsgId,false,"_"));
                    // The attachment count and names go in as built. The names, joined by ';', are
                    // not passed through ReplaceInvalidChars.
                    retval = retval.Replace("%ATTACHMENT COUNT%", attachCount.ToString());
                    retval = retval.Replace("%ATTACHMENT NAMES%", attachnames);
                    #endregion
                }

                #region General
                // These general tokens are replaced even when mail is null. %COUNTER% takes
                // settings.Counter as is, one more than the Counter stored by MetadataForMessage.
                retval = retval.Replace("%COUNTER%", settings != null ? settings.Counter.ToString() : "");
                // An empty ConversionProfile or a null settings gives "default".
                retval = retval.Replace("%CONVERSION PROFILE%", settings != null && settings.ConversionProfile.Length > 0 ? settings.ConversionProfile : "default");
                retval = retval.Replace("%FILETYPE%", filetype);
                // %OL PATH% is already replaced when mail is present, and "%OL PATH%" has no '%'
                // directly before "PATH", so this Replace touches only the plain %PATH% token.
                retval = retval.Replace("%PATH%", pdfFilePath);

                #endregion
                #region DATATIME & SYSTEM
                {
                    // The current clock and machine values are read once, and each is reused for
                    // its long and short token forms, such as %DATE% and %D%.
                    string _d = DateTime.Now.ToShortDateString();
                    string _t = DateTime.Now.ToShortTimeString();
                    string _wsname = Environment.MachineName;
                    string _un = Environment.UserName;
                    string _at = Utils.AppTitle;
                    retval = retval.Replace("%DATE%", _d);
                    retval = retval.Replace("%D%", _d);
                    retval = retval.Replace("%TIME%", _t);
                    retval = retval.Replace("%T%", _t);
                    retval = retval.Replace("%WSNAME%", _wsname);
                    retval = retval.Replace("%W%", _wsname);
                    retval = retval.Replace("%USER%", _un);
                    retval = retval.Replace("%NTUSER%", _un);
                    retval = retval.Replace("%U%", _un);
                    // %FILENAME% and %F% get only the last path segment of pdfFilePath, so
                    // "C:\out\a.pdf" gives "a.pdf".
                    retval = retval.Replace("%FILENAME%", System.IO.Path.GetFileName(pdfFilePath));
                    retval = retval.Replace("%F%", System.IO.Path.GetFileName(pdfFilePath));
                    retval = retval.Replace("%APPLICATION%", _at);
                    retval = retval.Replace("%CREATEDFROM%", _at);
                }
                #endregion
            }
            catch
            {
                // Any exception outside the per-field try blocks discards every replacement done
                // so far, and the caller gets the original string.
                retval = stringVariables;
            }
            try
            {
                // DefaultSent is released whether or not the replacement succeeded. It can be set
                // only when mail was not null, because the From block runs only then.
                if (DefaultSent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(DefaultSent);
                }
            }
            catch
            {
            }
            // The result is either the fully replaced string or the original input. This method
            // never returns a partly replaced string.
            return retval;
        }


    }
}
