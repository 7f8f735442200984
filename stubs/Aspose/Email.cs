// Stand-in for Aspose.Email (a paid library that is not used here). The archive code
// (PrepareFiles.VariablesFoldersAndExtraction.cs, .SaveEmail.cs, .SaveEmailsLocal.cs,
// AlfrescoExport.cs) only turns a saved .msg into an .eml: MailMessage.Load reads the .msg with
// MsgReader, Save writes the .eml with MimeKit.
using System;
using System.IO;
using System.Text;
using MimeKit;
using MsgReader.Outlook;

namespace Aspose.Email.Mail
{
    public class MsgLoadOptions
    {
    }

    public class SaveOptions
    {
        private SaveOptions()
        {
        }

        // Save as an RFC 822 (.eml) message.
        public static SaveOptions DefaultEml { get; } = new SaveOptions();
    }

    public class MailMessage
    {
        private readonly MimeMessage message;

        private MailMessage(MimeMessage message)
        {
            this.message = message;
        }

        /// <summary>
        /// The options argument is ignored in this stub, and the .msg is read through MsgReader and
        /// rebuilt as a MimeKit message rather than parsed by Aspose.Email itself.
        /// </summary>
        public static MailMessage Load(string filePath, MsgLoadOptions options)
        {
            using (Storage.Message msg = new Storage.Message(filePath, FileAccess.Read))
            {
                return new MailMessage(ToMime(msg));
            }
        }

        /// <summary>
        /// The options argument is ignored in this stub: the message is always written as MIME
        /// (.eml), while Aspose.Email writes whichever format the given SaveOptions selects.
        /// </summary>
        public void Save(string filePath, SaveOptions options)
        {
            message.WriteTo(FormatOptions.Default, filePath);
        }

        private static MimeMessage ToMime(Storage.Message msg)
        {
            MimeMessage mime = new MimeMessage();

            // A message that came over the internet keeps its transport headers (Received,
            // Message-Id, From, To, Date ...); its MIME headers are made anew for the body below.
            HeaderList transport = null;
            if (!string.IsNullOrWhiteSpace(msg.TransportMessageHeaders))
            {
                try
                {
                    byte[] raw = Encoding.UTF8.GetBytes(msg.TransportMessageHeaders.TrimEnd() + "\r\n\r\n");
                    transport = HeaderList.Load(new MemoryStream(raw));
                }
                catch (FormatException)
                {
                    transport = null;
                }
            }

            if (transport != null)
            {
                // A new MimeMessage comes with its own From, Date, Subject and Message-Id.
                mime.Headers.Clear();
                foreach (Header header in transport)
                {
                    if (header.Field.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) ||
                        header.Field.Equals("MIME-Version", StringComparison.OrdinalIgnoreCase))
                        continue;
                    mime.Headers.Add(header);
                }
            }
            else
            {
                if (msg.Sender != null && !string.IsNullOrEmpty(msg.Sender.Email))
                    mime.From.Add(new MailboxAddress(msg.Sender.DisplayName ?? "", msg.Sender.Email));
                foreach (Storage.Recipient recipient in msg.Recipients)
                {
                    if (string.IsNullOrEmpty(recipient.Email))
                        continue;
                    MailboxAddress address = new MailboxAddress(recipient.DisplayName ?? "", recipient.Email);
                    if (recipient.Type == RecipientType.Cc)
                        mime.Cc.Add(address);
                    else if (recipient.Type == RecipientType.Bcc)
                        mime.Bcc.Add(address);
                    else
                        mime.To.Add(address);
                }
                mime.Subject = msg.Subject ?? "";
                if (msg.SentOn.HasValue)
                    mime.Date = msg.SentOn.Value;
                if (!string.IsNullOrEmpty(msg.Id))
                    mime.MessageId = msg.Id.Trim('<', '>');
            }

            BodyBuilder body = new BodyBuilder();
            body.TextBody = msg.BodyText;
            body.HtmlBody = msg.BodyHtml;
            foreach (object attachment in msg.Attachments)
            {
                Storage.Attachment file = attachment as Storage.Attachment;
                Storage.Message embedded = attachment as Storage.Message;
                if (file != null && file.Data != null)
                {
                    string name = string.IsNullOrEmpty(file.FileName) ? "attachment" : file.FileName;
                    if (file.IsInline && !string.IsNullOrEmpty(file.ContentId))
                        body.LinkedResources.Add(name, file.Data).ContentId = file.ContentId.Trim('<', '>');
                    else
                        body.Attachments.Add(name, file.Data);
                }
                else if (embedded != null)
                {
                    MessagePart part = new MessagePart("rfc822");
                    part.Message = ToMime(embedded);
                    part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
                    part.ContentDisposition.FileName = (string.IsNullOrEmpty(embedded.Subject) ? "message" : embedded.Subject) + ".eml";
                    body.Attachments.Add(part);
                }
            }
            mime.Body = body.ToMessageBody();
            return mime;
        }
    }
}
