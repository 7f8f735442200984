// Stand-in for the Outlook host program as seen through its object model
// (Microsoft.Office.Interop.Outlook): Application, Explorer, NameSpace and the explorer's
// selections. A plain in-memory Outlook: the host program loads a mailbox (a folder of .eml files
// with subfolders) with LoadMailbox and chooses the explorer's current folder and selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Application
    {
        NameSpace Session { get; }
        Explorer ActiveExplorer();
        object CreateItem(OlItemType ItemType);
        object CreateItemFromTemplate(string TemplatePath, object InFolder = null);
    }

    public class Application : _Application
    {
        private readonly NameSpace session;
        private readonly Explorer explorer;

        public Application()
        {
            session = new NameSpace();
            explorer = new Explorer(session);
        }

        public NameSpace Session
        {
            get { return session; }
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        /// <summary>
        /// Not part of Outlook: the mails shown with Display (their windows), oldest first.
        /// </summary>
        public MailItem[] DisplayedItems
        {
            get { lock (session.Displayed) return session.Displayed.ToArray(); }
        }

        /// <summary>
        /// Not part of Outlook: builds the mailbox from a folder of .eml files and its subfolders
        /// (one Outlook folder each). Inbox, Sent Items and Deleted Items are the subfolders of
        /// those names, made empty when absent. The explorer shows the Inbox with nothing selected.
        /// </summary>
        public Store LoadMailbox(string rootFolder, string userAddress)
        {
            var store = new Store(session, rootFolder);
            session.Load(store, userAddress);
            explorer.CurrentFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            explorer.ClearSelection();
            return store;
        }

        /// <summary>
        /// Only mail items: a new, empty mail that no folder holds until it is sent.
        /// </summary>
        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem(session, new MimeMessage(), "", false);
        }

        /// <summary>
        /// Opens a .msg or .oft file as a new mail item that no folder holds.
        /// </summary>
        public object CreateItemFromTemplate(string TemplatePath, object InFolder = null)
        {
            return new MailItem(session, MsgFile.Read(TemplatePath), "");
        }
    }

    public interface _Explorer
    {
        MAPIFolder CurrentFolder { get; set; }
        NameSpace Session { get; }
    }

    public class Explorer : _Explorer
    {
        private readonly NameSpace session;
        private readonly Selection selection = new Selection();
        private readonly AttachmentSelection attachmentSelection = new AttachmentSelection();

        internal Explorer(NameSpace session)
        {
            this.session = session;
        }

        public MAPIFolder CurrentFolder { get; set; }

        public NameSpace Session
        {
            get { return session; }
        }

        public Selection Selection
        {
            get { return selection; }
        }

        public AttachmentSelection AttachmentSelection
        {
            get { return attachmentSelection; }
        }

        public void AddToSelection(object Item)
        {
            selection.List.Add(Item);
        }

        /// <summary>
        /// Clears both the selected items and the selected attachments.
        /// </summary>
        public void ClearSelection()
        {
            selection.List.Clear();
            attachmentSelection.List.Clear();
        }

        /// <summary>
        /// Not part of Outlook: selects an attachment as the user does in the reading pane.
        /// </summary>
        public void AddToAttachmentSelection(Attachment attachment)
        {
            attachmentSelection.List.Add(attachment);
        }
    }

    public class NameSpace
    {
        private Store store;
        private Recipient currentUser;
        internal readonly List<MailItem> Displayed = new List<MailItem>();

        internal Store Store
        {
            get { return store; }
        }

        internal void Load(Store store, string userAddress)
        {
            this.store = store;
            currentUser = new Recipient(userAddress);
        }

        public Recipient CurrentUser
        {
            get { return currentUser; }
        }

        /// <summary>
        /// Looks through every folder of the mailbox; fails as Outlook does when no item has the ID.
        /// </summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            MailItem item = store == null ? null : store.Root.FindItem(EntryIDItem);
            if (item == null)
            {
                throw new COMException("The item with the ID " + EntryIDItem + " cannot be found.", unchecked((int)0x8004010F));
            }
            return item;
        }
    }

    public class Selection : IEnumerable
    {
        internal readonly List<object> List = new List<object>();

        public int Count
        {
            get { return List.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToArray().GetEnumerator();
        }
    }

    public class AttachmentSelection : IEnumerable
    {
        internal readonly List<Attachment> List = new List<Attachment>();

        public int Count
        {
            get { return List.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToArray().GetEnumerator();
        }
    }
}
