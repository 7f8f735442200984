// Stand-in for the mail item types of the Outlook object model (Microsoft.Office.Interop.Outlook):
// MailItem, Recipients, Attachments, PropertyAccessor. A mail item is a MIME message read with
// MimeKit; .msg files are written and read through MsgKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;
using MsgKit;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _MailItem
    {
        string Subject { get; set; }
    }

    public class MailItem : _MailItem
    {
        // PR_TRANSPORT_MESSAGE_HEADERS
        private const int TransportMessageHeaders = 0x007D;

        private readonly NameSpace session;
        private readonly MimeMessage message;
        private readonly bool transported;
        private Attachments attachments;
        private string categories;

        internal MailItem(NameSpace session, MimeMessage message, string entryID, bool transported = true)
        {
            this.session = session;
            this.message = message;
            this.transported = transported;
            EntryID = entryID;
            categories = message.Headers[HeaderId.Keywords];
        }

        internal Folder Folder { get; set; }

        public string EntryID { get; private set; }

        public string Subject
        {
            get { return message.Subject ?? ""; }
            set { message.Subject = value; }
        }

        /// <summary>
        /// The Date header in local time; Outlook's "none" date (1 Jan 4501) when there is none.
        /// </summary>
        public DateTime ReceivedTime
        {
            get { return message.Date == DateTimeOffset.MinValue ? new DateTime(4501, 1, 1) : message.Date.LocalDateTime; }
        }

        /// <summary>
        /// The To recipients' names separated by "; "; set with addresses separated by ";".
        /// </summary>
        public string To
        {
            get { return string.Join("; ", message.To.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name)); }
            set
            {
                message.To.Clear();
                message.To.AddRange(InternetAddressList.Parse((value ?? "").Replace(';', ',')));
            }
        }

        /// <summary>
        /// Null when the mail has no category; kept in the Keywords header by Save.
        /// </summary>
        public string Categories
        {
            get { return categories; }
            set { categories = value; }
        }

        public Recipients Recipients
        {
            get { return new Recipients(message); }
        }

        public Attachments Attachments
        {
            get { return attachments ?? (attachments = new Attachments(this)); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(id => id == TransportMessageHeaders && transported ? HeaderText() : null); }
        }

        public bool Sent { get; private set; }

        /// <summary>
        /// Not part of Outlook: true once Display was called.
        /// </summary>
        public bool Displayed { get; private set; }

        internal MimeMessage Message
        {
            get { return message; }
        }

        /// <summary>
        /// Only the in-memory Keywords header is set or removed, and nothing is written back to the
        /// .eml file. Outlook's Save writes the item to its store.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(categories))
            {
                message.Headers.Remove(HeaderId.Keywords);
            }
            else
            {
                message.Headers[HeaderId.Keywords] = categories;
            }
        }

        /// <summary>
        /// Moves the mail to another folder of the mailbox and returns it.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            var destination = (Folder)DestFldr;
            if (Folder != null)
            {
                Folder.Items.List.Remove(this);
            }
            destination.Items.List.Add(this);
            Folder = destination;
            return this;
        }

        public void SaveAs(string Path, object Type = null)
        {
            // Only olMSG, or no type, is accepted, and any other type throws NotSupportedException
            // (olMSGUnicode too). Outlook also saves as text, HTML, RTF, Unicode MSG and other
            // formats.
            if (Type != null && Convert.ToInt32(Type) != (int)OlSaveAsType.olMSG)
            {
                throw new NotSupportedException("Only olMSG is supported: " + Type);
            }
            MsgFile.Write(message, Path);
        }

        public void Display(object Modal = null)
        {
            // No window opens. The item is only marked and listed in the session's Displayed list,
            // while Outlook shows it in an inspector.
            Displayed = true;
            lock (session.Displayed)
            {
                session.Displayed.Add(this);
            }
        }

        /// <summary>
        /// Sends from the current user: the mail gets a date and goes into Sent Items.
        /// </summary>
        public void Send()
        {
            // Nothing is transmitted. The mail gets the current user as sender and the current
            // date and moves at once into Sent Items, and this object stays usable. Outlook hands
            // the mail to the transport, and the sent item object can no longer be read
            // afterwards.
            message.From.Clear();
            message.From.Add(new MailboxAddress(null, session.CurrentUser.Address));
            message.Date = DateTimeOffset.Now;
            Sent = true;
            EntryID = Store.MakeEntryID("item", "Sent Items/" + Guid.NewGuid().ToString("N"));
            Move(session.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
        }

        /// <summary>
        /// The top-level header block as received, with CRLF line ends as in Outlook.
        /// </summary>
        private string HeaderText()
        {
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            var headers = new HeaderList();
            foreach (Header header in message.Body != null ? message.Headers.Concat(message.Body.Headers) : message.Headers)
            {
                headers.Add(header.Clone());
            }
            using (var stream = new MemoryStream())
            {
                headers.WriteTo(options, stream);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// The list is rebuilt from the To, Cc and Bcc headers on each access and has no Add or Remove.
    /// Each recipient carries only its address, while Outlook's Recipients can be changed and keep
    /// names and recipient types.
    /// </summary>
    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> list = new List<Recipient>();

        internal Recipients(MimeMessage message)
        {
            list.AddRange(message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).Select(m => new Recipient(m.Address)));
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Recipient this[object Index]
        {
            get { return list[(int)Index - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class Recipient
    {
        // PR_SMTP_ADDRESS
        private const int SmtpAddress = 0x39FE;

        internal Recipient(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(id => id == SmtpAddress ? Address : null); }
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly MailItem parent;
        private readonly List<Attachment> list = new List<Attachment>();

        /// <summary>
        /// Every body part except the text and HTML body: files, inline images and attached mails.
        /// </summary>
        internal Attachments(MailItem parent)
        {
            this.parent = parent;
            foreach (MimeEntity entity in parent.Message.BodyParts)
            {
                if (entity is MessagePart || (entity is MimePart && (entity.IsAttachment || !(entity is TextPart))))
                {
                    list.Add(new Attachment(parent, entity, list.Count + 1));
                }
            }
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Attachment this[object Index]
        {
            get { return list[(int)Index - 1]; }
        }

        /// <summary>
        /// Attaches a file by its path.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // Source must be a file path, and Type, Position and DisplayName are ignored. Outlook
            // also accepts an Outlook item as Source and uses DisplayName for the shown name.
            string path = (string)Source;
            var part = new MimePart(MimeTypes.GetMimeType(path))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = Path.GetFileName(path)
            };
            var mixed = parent.Message.Body as Multipart;
            if (mixed == null || mixed.ContentType.MediaSubtype != "mixed")
            {
                mixed = new Multipart("mixed");
                if (parent.Message.Body != null)
                {
                    mixed.Add(parent.Message.Body);
                }
                parent.Message.Body = mixed;
            }
            mixed.Add(part);
            var attachment = new Attachment(parent, part, list.Count + 1);
            list.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToArray().GetEnumerator();
        }
    }

    public class Attachment
    {
        // PR_ATTACH_CONTENT_ID, PR_ATTACH_CONTENT_LOCATION, PR_ATTACH_FLAGS
        private const int ContentId = 0x3712;
        private const int ContentLocation = 0x3713;
        private const int Flags = 0x3714;
        // ATT_MHTML_REF: shown inside the HTML body
        private const int MhtmlRef = 4;

        private readonly MailItem parent;
        private readonly MimeEntity entity;
        private readonly string fileName;

        internal Attachment(MailItem parent, MimeEntity entity, int position)
        {
            this.parent = parent;
            this.entity = entity;
            var messagePart = entity as MessagePart;
            if (messagePart != null)
            {
                string subject = messagePart.Message != null ? messagePart.Message.Subject : null;
                fileName = FileNameOf(string.IsNullOrEmpty(subject) ? "Untitled" : subject) + ".msg";
            }
            else
            {
                string extension;
                fileName = ((MimePart)entity).FileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "ATT" + position.ToString("00000") + (MimeTypes.TryGetExtension(entity.ContentType.MimeType, out extension) ? extension : ".dat");
                }
            }
        }

        public string FileName
        {
            get { return fileName; }
        }

        public OlAttachmentType Type
        {
            get { return entity is MessagePart ? OlAttachmentType.olEmbeddeditem : OlAttachmentType.olByValue; }
        }

        /// <summary>
        /// The mail item that holds the attachment.
        /// </summary>
        public object Parent
        {
            get { return parent; }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(GetProperty); }
        }

        /// <summary>
        /// Writes the file's content; an attached mail is written as a .msg file.
        /// </summary>
        public void SaveAsFile(string Path)
        {
            var messagePart = entity as MessagePart;
            if (messagePart != null)
            {
                MsgFile.Write(messagePart.Message, Path);
                return;
            }
            using (var stream = File.Create(Path))
            {
                ((MimePart)entity).Content.DecodeTo(stream);
            }
        }

        private object GetProperty(int id)
        {
            switch (id)
            {
                case ContentId:
                    return entity.ContentId;
                case ContentLocation:
                    return entity.ContentLocation != null ? entity.ContentLocation.ToString() : null;
                case Flags:
                    return !entity.IsAttachment && entity.ContentId != null ? MhtmlRef : 0;
            }
            return null;
        }

        private static string FileNameOf(string subject)
        {
            return new string(subject.Where(c => "\\/:*?\"<>|".IndexOf(c) < 0 && !char.IsControl(c)).ToArray()).Trim();
        }
    }

    /// <summary>
    /// Answers MAPI properties named "http://schemas.microsoft.com/mapi/proptag/0xIIIITTTT"
    /// (property id, then type: 001E/001F string, 0003 integer); an absent property fails as in
    /// Outlook.
    /// </summary>
    public class PropertyAccessor
    {
        private const string Prefix = "http://schemas.microsoft.com/mapi/proptag/0x";

        private readonly Func<int, object> lookup;

        internal PropertyAccessor(Func<int, object> lookup)
        {
            this.lookup = lookup;
        }

        public object GetProperty(string SchemaName)
        {
            int tag;
            object value = null;
            if (SchemaName != null && SchemaName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && SchemaName.Length == Prefix.Length + 8
                && int.TryParse(SchemaName.Substring(Prefix.Length), System.Globalization.NumberStyles.HexNumber, null, out tag))
            {
                int type = tag & 0xFFFF;
                value = lookup(tag >> 16 & 0xFFFF);
                bool fits = type == 0x001E || type == 0x001F ? value is string : type == 0x0003 && value is int;
                value = fits ? value : null;
            }
            if (value == null)
            {
                throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.", unchecked((int)0x8004010F));
            }
            return value;
        }
    }

    /// <summary>
    /// The one .msg writer and reader (also used by the Redemption stand-in through SaveAs and
    /// SaveAsFile).
    /// </summary>
    internal static class MsgFile
    {
        internal static void Write(MimeMessage message, string path)
        {
            using (var eml = new MemoryStream())
            using (var msg = File.Create(path))
            {
                message.WriteTo(eml);
                eml.Position = 0;
                Converter.ConvertEmlToMsg(eml, msg);
            }
        }

        internal static MimeMessage Read(string path)
        {
            using (var msg = File.OpenRead(path))
            using (var eml = new MemoryStream())
            {
                Converter.ConvertMsgToEml(msg, eml);
                eml.Position = 0;
                return MimeMessage.Load(eml);
            }
        }
    }
}
