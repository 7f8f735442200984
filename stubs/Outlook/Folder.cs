// Stand-in for the store and folder types of the Outlook object model
// (Microsoft.Office.Interop.Outlook): Store, MAPIFolder, Folder, Folders, Items. The store is the
// in-memory copy of a folder of .eml files; the files themselves are only read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Store
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    public class Store : _Store
    {
        private readonly Folder root;

        internal Store(NameSpace session, string rootFolder)
        {
            Session = session;
            string name = Path.GetFileName(Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar));
            root = new Folder(this, null, name, "");
            root.Load(rootFolder);
            foreach (string defaultName in new[] { "Inbox", "Sent Items", "Deleted Items" })
            {
                if (root.Folders.Find(defaultName) == null)
                {
                    root.Folders.List.Add(new Folder(this, root, defaultName, defaultName));
                }
            }
        }

        internal NameSpace Session { get; private set; }

        internal Folder Root
        {
            get { return root; }
        }

        public MAPIFolder GetRootFolder()
        {
            return root;
        }

        /// <summary>
        /// Only the Inbox, Sent Items and Deleted Items folders are answered, and any other folder
        /// type throws ArgumentException. Outlook also returns default folders such as Drafts,
        /// Outbox, Calendar and Contacts.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            switch (FolderType)
            {
                case OlDefaultFolders.olFolderInbox:
                    return root.Folders.Find("Inbox");
                case OlDefaultFolders.olFolderSentMail:
                    return root.Folders.Find("Sent Items");
                case OlDefaultFolders.olFolderDeletedItems:
                    return root.Folders.Find("Deleted Items");
            }
            throw new ArgumentException("No such default folder: " + FolderType);
        }

        /// <summary>
        /// A stable ID: the same mailbox folder gives the same IDs each time it is loaded.
        /// </summary>
        internal static string MakeEntryID(string kind, string relativePath)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + relativePath.ToLowerInvariant()));
                return "00000000" + BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }

    public abstract class MAPIFolder
    {
        private readonly Store store;
        private readonly Folder parent;
        private readonly string name;
        private readonly string entryID;
        private readonly Folders folders = new Folders();
        private readonly Items items = new Items();

        internal MAPIFolder(Store store, Folder parent, string name, string relativePath)
        {
            this.store = store;
            this.parent = parent;
            this.name = name;
            entryID = Store.MakeEntryID("folder", relativePath);
        }

        public string Name
        {
            get { return name; }
        }

        public string EntryID
        {
            get { return entryID; }
        }

        /// <summary>
        /// As in Outlook: "\\Store name\Folder\Subfolder".
        /// </summary>
        public string FolderPath
        {
            get { return parent == null ? @"\\" + name : parent.FolderPath + @"\" + name; }
        }

        public Folders Folders
        {
            get { return folders; }
        }

        public Items Items
        {
            get { return items; }
        }

        /// <summary>
        /// The parent folder; for the root folder the session, as in Outlook.
        /// </summary>
        public object Parent
        {
            get { return parent != null ? (object)parent : store.Session; }
        }

        public Store Store
        {
            get { return store; }
        }

        internal MailItem FindItem(string entryID)
        {
            MailItem item = items.List.ToArray().FirstOrDefault(i => i.EntryID == entryID);
            foreach (Folder folder in folders.List.ToArray())
            {
                item = item ?? folder.FindItem(entryID);
            }
            return item;
        }
    }

    public class Folder : MAPIFolder
    {
        private readonly string relativePath;

        internal Folder(Store store, Folder parent, string name, string relativePath)
            : base(store, parent, name, relativePath)
        {
            this.relativePath = relativePath;
        }

        /// <summary>
        /// Reads the .eml files of a directory as this folder's mails and its subdirectories as
        /// subfolders, in name order.
        /// </summary>
        internal void Load(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "*.eml").OrderBy(f => f, StringComparer.Ordinal))
            {
                string id = Store.MakeEntryID("item", Path.Combine(relativePath, Path.GetFileName(file)));
                Items.List.Add(new MailItem(Store.Session, MimeMessage.Load(file), id) { Folder = this });
            }
            foreach (string subdirectory in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(subdirectory);
                var folder = new Folder(Store, this, name, Path.Combine(relativePath, name));
                folder.Load(subdirectory);
                Folders.List.Add(folder);
            }
        }
    }

    /// <summary>
    /// There is no Add or Remove here, so folders cannot be created or deleted through this class
    /// as they can through Outlook's Folders.
    /// </summary>
    public class Folders : IEnumerable
    {
        internal readonly List<Folder> List = new List<Folder>();

        public int Count
        {
            get { return List.Count; }
        }

        /// <summary>
        /// A 1-based position or a folder name.
        /// </summary>
        public MAPIFolder this[object Index]
        {
            get
            {
                // A name that matches no subfolder gives null in this stub, unlike Outlook, which
                // raises an error.
                string name = Index as string;
                return name != null ? Find(name) : List[(int)Index - 1];
            }
        }

        internal Folder Find(string name)
        {
            return List.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToArray().GetEnumerator();
        }
    }

    public class Items : IEnumerable
    {
        internal readonly List<MailItem> List = new List<MailItem>();

        public int Count
        {
            get { return List.Count; }
        }

        public object this[object Index]
        {
            get { return List[(int)Index - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToArray().GetEnumerator();
        }
    }
}
