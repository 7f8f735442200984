/*
 * Plain data types that describe an outgoing mail: recipients with a display name, an address and
 * a recipient class; attachment files with a display name; and a message holding subject, body and
 * both lists. SendMail turns these into Simple MAPI structures or System.Net.Mail objects.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace NETCommon.Mail
{
    /// <summary>
    /// The Simple MAPI recipient classes (MAPI_ORIG, MAPI_TO, MAPI_CC, MAPI_BCC).
    /// </summary>
    public enum RecipientType
    {
        Orig = 0,
        To = 1,
        Cc = 2,
        Bcc = 3
    }

    /// <summary>
    /// One recipient. Its Type is To unless a constructor or the setter changes it.
    /// </summary>
    public class MailRecipient
    {
        string displayName;
        string emailAddress;
        RecipientType type = RecipientType.To;

        public MailRecipient()
        {
        }

        /// <summary>
        /// The address is used as the display name as well.
        /// </summary>
        public MailRecipient(string emailAddress)
        {
            this.emailAddress = emailAddress;
            this.displayName = this.emailAddress;
        }

        public MailRecipient(string displayName, string emailAddress)
        {
            this.emailAddress = emailAddress;
            this.displayName = displayName;
        }

        public MailRecipient(string displayName, string emailAddress, RecipientType type)
        {
            this.displayName = displayName;
            this.type = type;
            this.emailAddress = emailAddress;
        }

        /// <summary>
        /// Chains to the address-only constructor, so the display name is the address here too.
        /// </summary>
        public MailRecipient(string emailAddress, RecipientType type)
            : this(emailAddress)
        { this.type = type; }
        
        public RecipientType Type
        {
            get { return type; }
            set { type = value; }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        
        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }
    }
    
    /// <summary>
    /// An attachment file. Both fields start as empty strings rather than null.
    /// </summary>
    public class MailAttachment
    {
        private string displayName = "";
        private string filePath = "";

        public MailAttachment()
        {
        }
        
        public MailAttachment(string displayName, string filePath)
        {
            this.displayName = displayName;
            this.filePath = filePath;
        }
        
        /// <summary>
        /// The display name is the file name part of the path, so a path such as C:\temp\report.txt
        /// gives report.txt.
        /// </summary>
        public MailAttachment(string filePath)
            : this(System.IO.Path.GetFileName(filePath), filePath)
        { }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

    }
    
    /// <summary>
    /// This library's own message type, separate from System.Net.Mail.MailMessage. SendSMTP copies
    /// it into that type before sending.
    /// </summary>
    public class MailMessage
    {
        List<MailRecipient> recipients = new List<MailRecipient>();

        List<MailAttachment> attachments = new List<MailAttachment>();
        
        string subject = "";

        string body = "";

        public MailMessage()
        {
        }
        
        /// <summary>
        /// Returns the live list with no setter, so callers add recipients by calling Add on it.
        /// Attachments works the same way.
        /// </summary>
        public IList<MailRecipient> Recipients
        {
            get { return recipients; }
        }
        
        public IList<MailAttachment> Attachments
        {
            get { return attachments; }
        }
        
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }
        
        public string Body
        {
            get { return body; }
            set { body = value; }
        }
    }
    

}
