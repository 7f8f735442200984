/*
 * Sends a MailMessage either through MAPI.MAPISendMail, with or without a compose dialog, or over
 * SMTP through System.Net.Mail. For MAPI, the recipients and attachments are marshaled into
 * contiguous unmanaged arrays, and a finally block releases them whatever the outcome. The
 * overloads that take strings build a MailMessage and pass it to one of the two core methods.
 * Nothing here catches exceptions, so every failure reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Runtime.InteropServices;

namespace NETCommon.Mail
{
    public static class SendMail
    {
        #region MAPI

        /// <summary>
        /// Send an email with MAPI
        /// http://support.microsoft.com/kb/306258
        /// </summary>
        /// <param name="message"></param>
        /// <param name="withDialog"></param>
        /// <param name="parentWindow"></param>
        public static void SendMAPI(MailMessage message, bool withDialog, IntPtr parentWindow)
        {
            // Each filled struct's pointer is kept so that the finally block can release the
            // strings inside it. Only slots that were actually filled are covered.
            List<IntPtr> recipientList = new List<IntPtr>();
            List<IntPtr> attachmentList = new List<IntPtr>();
            
            MapiMessage mapimessage;
            mapimessage = new MapiMessage();
            mapimessage.lpszNoteText = message.Body;
            mapimessage.lpszSubject = message.Subject;

            try
            {
                mapimessage.nRecipCount = (uint)message.Recipients.Count;
                if (mapimessage.nRecipCount > 0)
                {
                    // One block of Count slots, each the size of the unmanaged struct, and
                    // recipientPtr moves through it one slot at a time. For example, with 3
                    // recipients and a struct size of 24, the slots start at offsets 0, 24 and 48.
                    int size = Marshal.SizeOf(typeof(MapiRecipient));
                    mapimessage.lpRecips = Marshal.AllocHGlobal(size * message.Recipients.Count);

                    // The pointer arithmetic is done in a long so that it holds both 32-bit and
                    // 64-bit addresses.
                    long recipientPtr = (long)mapimessage.lpRecips;
                    for (int i = 0; i < message.Recipients.Count; i++)
                    {
                        MapiRecipient rec = new MapiRecipient();
                        rec.lpszAddress = message.Recipients[i].EmailAddress;
                        rec.lpszName = message.Recipients[i].DisplayName;
                        // The RecipientType value is cast straight to the recipient class, which
                        // the enum mirrors.
                        rec.ulRecipClass = (uint)message.Recipients[i].Type;
                        // fDeleteOld is false because the slot is fresh memory from AllocHGlobal
                        // with nothing in it to free.
                        Marshal.StructureToPtr(rec, (IntPtr)recipientPtr, false);
                        recipientList.Add((IntPtr)recipientPtr);
                        recipientPtr += size;
                    }
                }

                mapimessage.nFileCount = (uint)message.Attachments.Count;
                if (mapimessage.nFileCount > 0)
                {
                    int size = Marshal.SizeOf(typeof(MapiFileDesc));
                    mapimessage.lpFileDesc = Marshal.AllocHGlobal(size * message.Attachments.Count);


                    long attachmentPtr = (long)mapimessage.lpFileDesc;
                    for (int i = 0; i < message.Attachments.Count; i++)
                    {
                        MapiFileDesc fileDesc = new MapiFileDesc();
                        // The attachment's display name goes into lpszFileName and its path into
                        // lpszPathName.
                        fileDesc.lpszFileName = message.Attachments[i].DisplayName;
                        fileDesc.lpszPathName = message.Attachments[i].FilePath;
                        fileDesc.nPosition = 0xFFFFFFFF;
                        Marshal.StructureToPtr(fileDesc, (IntPtr)attachmentPtr, false);

                        attachmentList.Add((IntPtr)attachmentPtr);
                        
                        attachmentPtr += size;
                    }
                }

                // Flag 8 asks the client to show its compose dialog; with 0 it sends without
                // showing it. Any result other than 0 (success) is thrown to the caller.
                int response = MAPI.MAPISendMail(IntPtr.Zero, (uint)(int)parentWindow, ref mapimessage, (uint)((withDialog) ? 8 : 0), 0);
                if (response != 0)
                {
                    throw new InvalidOperationException("MAPISendMail failed, error code: " + response);
                }
            }
            finally
            {
                // DestroyStructure releases the unmanaged strings that StructureToPtr allocated
                // for each filled slot. The arrays are freed only afterwards, because the structs
                // live inside them.
                foreach (IntPtr ptr in recipientList)
                {
                    Marshal.DestroyStructure(ptr, typeof(MapiRecipient));
                }
                foreach (IntPtr ptr in attachmentList)
                {
                    Marshal.DestroyStructure(ptr, typeof(MapiFileDesc));
                }

                if (mapimessage.lpRecips != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(mapimessage.lpRecips);
                }

                if ((mapimessage.lpFileDesc != IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(mapimessage.lpFileDesc);
                }
                
            }
        }
        
        /// <summary>
        /// No dialog and no parent window, so the message is sent without a compose dialog.
        /// </summary>
        public static void SendMAPI(MailMessage message)
        {
            SendMAPI(message, false, IntPtr.Zero);
        }
        
        /// <summary>
        /// Sends with a standard parent window
        /// </summary>
        /// <param name="message"></param>
        /// <param name="parentWindow"></param>
        public static void SendMAPI(MailMessage message, IntPtr parentWindow)
        {
            // This overload always shows the compose dialog, owned by parentWindow.
            SendMAPI(message, true, parentWindow);
        }
        
        /// <summary>
        /// Each address becomes a To recipient whose display name is the address, and each path
        /// becomes an attachment named after its file. Neither to nor attachments may be null,
        /// because foreach reads them, but empty arrays are fine.
        /// </summary>
        public static void SendMAPI(string[] to, string subject, string body, string[] attachments, bool withDialog, IntPtr parentWindow)
        {
            MailMessage message = new MailMessage();
            foreach (string item in to)
            {
                message.Recipients.Add(new MailRecipient(item));
            }

            foreach (string item in attachments)
            {
                message.Attachments.Add(new MailAttachment(item));
            }
            
            message.Subject = subject;
            message.Body = body;
            
            SendMAPI(message, withDialog, parentWindow);
        }
        
        /// <summary>
        /// A single recipient and no attachments.
        /// </summary>
        public static void SendMAPI(string to, string subject, string body, bool withDialog, IntPtr parentWindow)
        {
            SendMAPI(new string[] { to }, subject, body, new string[] { }, withDialog, parentWindow);
        }
        
        public static void SendMAPI(string[] to, string subject, string body, string[] attachments)
        {
            SendMAPI(to, subject, body, attachments, false, IntPtr.Zero);
        }
        
        public static void SendMAPI(string to, string subject, string body)
        {
            SendMAPI(to, subject, body, false, IntPtr.Zero);
        }

        #endregion
        
        #region SMTP

        /// <summary>
        /// Copies the message into a System.Net.Mail message and sends it synchronously through
        /// server. A null credential leaves no credentials set on the client.
        /// </summary>
        public static void SendSMTP(MailMessage message, string server, NetworkCredential credential)
        {
            using SmtpClient client = new SmtpClient(server);
            client.Credentials = credential;
            
            // Disposing the message also closes its attachment files.
            using System.Net.Mail.MailMessage sendMessage = new System.Net.Mail.MailMessage();

            sendMessage.Subject = message.Subject;
            sendMessage.Body = message.Body;
            MailAddress address;
            foreach (MailRecipient recipient in message.Recipients)
            {
                // MailAddress throws FormatException for an address it cannot parse, which ends
                // the call before anything is sent.
                address = new MailAddress(recipient.EmailAddress, recipient.DisplayName);
                switch (recipient.Type)
                {
                    case RecipientType.To:
                        sendMessage.To.Add(address);
                        break;
                    case RecipientType.Cc:
                        sendMessage.CC.Add(address);
                        break;
                    case RecipientType.Bcc:
                        sendMessage.Bcc.Add(address);
                        break;
                    // An Orig recipient becomes the From address. If there are several, the last
                    // one wins.
                    case RecipientType.Orig:
                        sendMessage.From = address;
                        break;
                }
            }
           
            System.Net.Mail.Attachment attachment;

            foreach (MailAttachment item in message.Attachments)
            {
                // Only FilePath is used, so the attachment's name in the mail comes from the file
                // path, not from DisplayName.
                attachment = new System.Net.Mail.Attachment(item.FilePath);
                sendMessage.Attachments.Add(attachment);
            }
            
            client.Send(sendMessage);
        }
        
        public static void SendSMTP(MailMessage message, string server)
        {
            SendSMTP(message, server, null);
        }

        /// <summary>
        /// from is added as the Orig recipient so that SendSMTP sets it as From, and each to
        /// address becomes a To recipient.
        /// </summary>
        public static void SendSMTP(string server, string from, string[] to, string subject, string body, string[] attachments)
        {
            MailMessage message = new MailMessage();
            
            message.Recipients.Add(new MailRecipient(from, RecipientType.Orig));
            
            foreach (string item in to)
            {
                message.Recipients.Add(new MailRecipient(item));
            }

            foreach (string item in attachments)
            {
                message.Attachments.Add(new MailAttachment(item));
            }
            
            message.Subject = subject;
            message.Body = body;
            
            SendSMTP(message, server);
        }

        public static void SendSMTP(string server, string from, string[] to, string subject, string body)
        {
            SendSMTP(server, from, to, subject, body, new string[] { });
        }

        public static void SendSMTP(string server, string from, string to, string subject, string body)
        {
            SendSMTP(server, from, new string[] { to }, subject, body);
        }

        /// <summary>
        /// Works like the overloads above but takes credentials, and this one sends no attachments.
        /// </summary>
        public static void SendSMTP(string server, string from, string[] to, string subject, string body, NetworkCredential credential)
        {
            MailMessage message = new MailMessage();
            
            message.Recipients.Add(new MailRecipient(from, RecipientType.Orig));
            
            foreach (string item in to)
            {
                message.Recipients.Add(new MailRecipient(item));
            }
            
            message.Subject = subject;
            message.Body = body;
            
            SendSMTP(message, server, credential);
        }

        #endregion
        


    }
}
