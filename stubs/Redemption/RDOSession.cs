// Stand-in for Redemption (COM library Interop.Redemption): RDOSession, RDOMail and RDOAttachment
// over the Outlook stand-in's mail items and attachments. The .msg files are written by the
// Outlook stand-in's MailItem.SaveAs and Attachment.SaveAsFile.
using System;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public class RDOSession : IRDOSession
    {
        private bool loggedOn;

        /// <summary>
        /// There is no MAPI profile here: logging on only opens the session.
        /// </summary>
        public void Logon(object ProfileName = null, object Password = null, object ShowDialog = null, object NewSession = null, object ParentWindowHandle = null, object NoMail = null)
        {
            loggedOn = true;
        }

        public void Logoff()
        {
            loggedOn = false;
        }

        /// <summary>
        /// An RDOMail for an Outlook MailItem, an RDOAttachment for an Outlook Attachment; the
        /// session must be logged on.
        /// </summary>
        public dynamic GetRDOObjectFromOutlookObject(object OutlookObject, object Unwrap = null)
        {
            if (!loggedOn)
            {
                throw new InvalidOperationException("The session is not logged on.");
            }
            var mail = OutlookObject as MailItem;
            if (mail != null)
            {
                return new RDOMail(mail);
            }
            var attachment = OutlookObject as Attachment;
            if (attachment != null)
            {
                return new RDOAttachment(attachment);
            }
            throw new ArgumentException("Not an Outlook mail item or attachment.", "OutlookObject");
        }
    }

    public class RDOMail
    {
        private readonly MailItem mail;

        internal RDOMail(MailItem mail)
        {
            this.mail = mail;
        }

        public void SaveAs(string Path, object Type = null)
        {
            mail.SaveAs(Path, Type);
        }
    }

    public class RDOAttachment
    {
        private readonly Attachment attachment;

        internal RDOAttachment(Attachment attachment)
        {
            this.attachment = attachment;
        }

        public void SaveAsFile(string FileName)
        {
            attachment.SaveAsFile(FileName);
        }
    }
}
