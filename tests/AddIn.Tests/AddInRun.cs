using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using PrepareFilesForProcessing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddIn.Tests
{
    /// <summary>
    /// One run of the add-in as Outlook and its user drive it: a settings root, a mailbox of .eml
    /// files and an archive in a temp folder of their own; Startup, one command on a selection,
    /// waiting while Busy, Shutdown. Message boxes are answered like a user: a timer on the UI
    /// thread finds the open box, notes its text and clicks the button Answer picks. The settings
    /// root files under the common application data folder are put back when the run is disposed.
    /// </summary>
    sealed class AddInRun : IDisposable
    {
        public static readonly string SharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "addin-tests", Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();
        public Func<string, string> Answer = text => text.EndsWith("?") ? "Yes" : "OK";
        public Microsoft.Office.Interop.Outlook.Application Outlook;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<string> made = new List<string>();

        public AddInRun()
        {
            Directory.CreateDirectory(Path.Combine(Root, "mbox", "Inbox"));
            Put(Path.Combine(SharedFolder, "SettingsFolderInfo.xml"), "<SettingsFolderInfo RootFolderPath='" + this["settings"] + "'/>");
        }

        public string this[string relativePath]
        {
            get { return Path.Combine(Root, relativePath); }
        }

        /// <summary>A mail as it arrives: a text part and the given attachment parts.</summary>
        public static string Mail(string subject, string from = "Alice <alice@example.com>", params string[] parts)
        {
            string head = "From: " + from + "\r\nTo: Bob <bob@example.com>\r\nSubject: " + subject + "\r\nDate: Mon, 02 Mar 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\n";
            if (parts.Length == 0)
                return head + "Content-Type: text/plain\r\n\r\nHello.\r\n";
            return head + "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nHello.\r\n"
                + string.Concat(parts.Select(p => "--b\r\n" + p + "\r\n")) + "--b--\r\n";
        }

        public static string TextFile(string name, string text)
        {
            return "Content-Type: text/plain; name=\"" + name + "\"\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n" + text;
        }

        public static string AttachedMail(string mail)
        {
            return "Content-Type: message/rfc822\r\nContent-Disposition: attachment\r\n\r\n" + mail.Replace("boundary=\"b\"", "boundary=\"c\"").Replace("--b", "--c");
        }

        public AddInRun AddMail(string folder, string file, string eml)
        {
            Write(Path.Combine("mbox", folder, file), eml);
            return this;
        }

        public string Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.WriteAllText(this[relativePath], text);
            return this[relativePath];
        }

        /// <summary>
        /// The user's configSettings.XML: archive MSG files under archive\year\folder, attachments
        /// extracted, a CSV metadata file per mail, the "Archived" category, a log; attributes given
        /// as name=value replace or add to these.
        /// </summary>
        public void Settings(params string[] attributes)
        {
            var all = new Dictionary<string, string>
            {
                ["SelectedLoginProfile"] = "default", ["SelectedGfiProfile"] = "none", ["ExportOption"] = "MSG", ["ExportExtension"] = "MSG",
                ["ExtractAttachments"] = "True", ["RootArchiveFolder"] = this["archive"], ["DestinationPathFolder"] = @"%YEAR%\%OL NAME%",
                ["MessageArchiveFilename"] = "%SUBJECT%", ["AttachmentArchiveFilename"] = "%ATT FILENAME%", ["ExportMetadata"] = "True",
                ["MetadataType"] = "CSV", ["CreateSingleMetadata"] = "True", ["DestinationMetadataFolder"] = this["archive"],
                ["DestinationMetadataFilename"] = "meta", ["MetadataVariables"] = "Path (PATH);Subject (SUBJECT);From (FROM)",
                ["CreateLog"] = "True", ["DestinationLogFolder"] = this["log"], ["DestinationLogFilename"] = "log.txt",
                ["MarkArchivedItems"] = "True", ["SelectedCategory"] = "Archived", ["BackgroundProcessing"] = "False"
            };
            foreach (string attribute in attributes)
                all[attribute.Substring(0, attribute.IndexOf('='))] = attribute.Substring(attribute.IndexOf('=') + 1);
            Write(Path.Combine("settings", "Config", Utils.ReplaceInvalidChars(Environment.UserName, false, "_"), "configSettings.XML"),
                "<configSettings " + string.Join(" ", all.Select(a => a.Key + "=\"" + System.Security.SecurityElement.Escape(a.Value) + "\"")) + "/>");
        }

        /// <summary>Writes a file outside the run's folder, keeping what was there (or was not) to put back.</summary>
        public void Put(string path, string text)
        {
            if (!saved.ContainsKey(path))
                saved[path] = File.Exists(path) ? File.ReadAllText(path) : null;
            for (string folder = Path.GetDirectoryName(path); !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
                made.Insert(0, folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string AlfrescoSettingsFile
        {
            get { return Path.Combine(SharedFolder, Utils.ReplaceInvalidChars(Environment.UserName, false), "alfrescoConfigSettings.XML"); }
        }

        /// <summary>
        /// Loads the mailbox, opens the explorer on folder with the chosen mails (1-based) and, with
        /// attachments, all their attachments selected, and runs the command through the add-in.
        /// </summary>
        public void Run(string folder, string command, int[] mails, bool attachments = false)
        {
            Outlook = new Microsoft.Office.Interop.Outlook.Application();
            MAPIFolder current = Outlook.LoadMailbox(this["mbox"], Environment.UserName + "@localhost").GetRootFolder();
            foreach (string name in folder.Split('/'))
                current = current.Folders[name];
            Explorer explorer = Outlook.ActiveExplorer();
            explorer.CurrentFolder = current;
            foreach (int i in mails)
            {
                MailItem mail = (MailItem)current.Items[i];
                explorer.AddToSelection(mail);
                foreach (Attachment attachment in mail.Attachments)
                    if (attachments)
                        explorer.AddToAttachmentSelection(attachment);
            }

            var answered = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToArray())
                    {
                        if (!answered.Add(box))
                            continue;
                        // Mono's message box keeps its text in this field and its buttons as controls.
                        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        Messages.Add(text);
                        string button = Answer(text);
                        box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    }
                };
                timer.Start();
                ThisAddIn addIn = new ThisAddIn();
                addIn.Startup(Outlook);
                typeof(ThisAddIn).GetMethod(command).Invoke(addIn, null);
                for (int waited = 0; addIn.Busy && waited < 600; waited++)
                {
                    Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
                addIn.Shutdown();
            }
        }

        public MAPIFolder Folder(string name)
        {
            return Outlook.ActiveExplorer().CurrentFolder.Store.GetRootFolder().Folders[name];
        }

        public static string[] Subjects(MAPIFolder folder)
        {
            return folder.Items.Cast<MailItem>().Select(m => m.Subject).ToArray();
        }

        /// <summary>The files below a folder of the run, relative to it, with '/' and in order.</summary>
        public string[] Files(string relativeFolder)
        {
            string folder = this[relativeFolder];
            return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public string Log
        {
            get { return File.Exists(this["log/log.txt"]) ? File.ReadAllText(this["log/log.txt"]) : ""; }
        }

        public void Dispose()
        {
            foreach (var file in saved)
            {
                if (file.Value == null)
                    File.Delete(file.Key);
                else
                    File.WriteAllText(file.Key, file.Value);
            }
            foreach (string folder in made.AsEnumerable().Reverse().Where(f => !Directory.EnumerateFileSystemEntries(f).Any()))
                Directory.Delete(folder);
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
