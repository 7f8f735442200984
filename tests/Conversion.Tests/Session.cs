using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BatchProcessing.Tests;
using Microsoft.Office.Interop.Outlook;
using PrepareFilesForProcessing;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Conversion.Tests
{
    /// <summary>
    /// One user of the add-in: a settings root whose login profile points at the stand-in server, a
    /// mailbox and an output folder, in a temp folder of its own. Startup, a command on a selection,
    /// waiting while Busy, Shutdown. Dialogs are answered as the user would: a timer on this thread
    /// finds the open form, types SaveAs into the Save As dialog, takes the folder the folder dialog
    /// offers, notes each message box's text and agrees (Yes or OK). What runs share under the common
    /// application data folder is put back on Dispose.
    /// </summary>
    sealed class Session : IDisposable
    {
        // The key JobsFolder decodes FCProPass with.
        const string CryptKey = "CRYPT_KEY_PLACEHOLDER";
        public static readonly string Shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "conversion-tests", Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();
        public readonly List<JobEventArgs> Events = new List<JobEventArgs>();
        public string SaveAs = "";
        public Microsoft.Office.Interop.Outlook.Application Outlook;
        public ThisAddIn AddIn;
        readonly ServerFixture server;
        readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
        readonly HashSet<string> before;
        readonly HashSet<Form> answered = new HashSet<Form>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>
        /// Forms made on a test's thread must not install their synchronization context: under Mono
        /// a WCF call on a thread that has one may wait for ever (here the second Startup of the
        /// resume test, on the thread that showed the Save As dialog). Outlook's start and the host
        /// call Startup before any form exists.
        /// </summary>
        static Session()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        /// <summary>
        /// Settings: PDFs named by subject or attachment name, the "default" server profile, a log,
        /// the archive root "out" (which the folder dialog offers); name=value pairs replace or add
        /// to these, "{root}" in a value standing for Root.
        /// </summary>
        public Session(ServerFixture server, bool background, params string[] settings)
        {
            this.server = server;
            Directory.CreateDirectory(Shared);
            before = new HashSet<string>(Directory.GetFileSystemEntries(Shared, "*", SearchOption.AllDirectories));
            foreach (string name in new[] { "SettingsFolderInfo.xml", "JobIDS.TXT", "JobIDSToDelete.TXT" })
            {
                string path = Path.Combine(Shared, name);
                saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                File.Delete(path);
            }
            new XElement("SettingsFolderInfo", new XAttribute("RootFolderPath", this["settings"])).Save(Path.Combine(Shared, "SettingsFolderInfo.xml"));
            Directory.CreateDirectory(this["out"]);
            Directory.CreateDirectory(this["mbox/Inbox"]);
            Directory.CreateDirectory(this["settings/LoginProfiles"]);
            new XElement("LoginProfile", new XAttribute("FCProServer", server.Url), new XAttribute("FCProUser", "fcuser"),
                new XAttribute("FCProPass", Utils.Crypt("fcpass", CryptKey))).Save(this["settings/LoginProfiles/Main.xml"]);
            var all = new Dictionary<string, string>
            {
                ["SelectedLoginProfile"] = "Main", ["SelectedGfiProfile"] = "none", ["FCProProfile"] = "default", ["ExportOption"] = "PDF",
                ["ExportExtension"] = "MSG", ["RootArchiveFolder"] = this["out"], ["MessagePDFConversionFilename"] = "%SUBJECT%",
                ["AttachmentPDFConversionFilename"] = "%ATT FILENAME%", ["CreateLog"] = "True", ["DestinationLogFolder"] = this["log"],
                ["DestinationLogFilename"] = "log.txt", ["BackgroundProcessing"] = background.ToString(),
                ["BackgroundProcessingFolder"] = this["batch"], ["ErrorFolder"] = this["errors"]
            };
            foreach (string setting in settings)
                all[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1).Replace("{root}", Root);
            string config = this["settings/Config/" + Utils.ReplaceInvalidChars(Environment.UserName, false, "_") + "/configSettings.XML"];
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            new XElement("configSettings", all.Select(a => new XAttribute(a.Key, a.Value))).Save(config);
            ThisAddIn.StatusChanged += OnStatus;
            timer.Tick += (s, e) =>
            {
                Form[] open;
                try
                {
                    open = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && answered.Add(f)).ToArray();
                }
                catch (InvalidOperationException)
                {
                    return; // another thread opened or closed a form meanwhile: the next tick sees it
                }
                foreach (Form form in open)
                    form.BeginInvoke((System.Action)(() =>
                    {
                        try
                        {
                            Answer(form);
                        }
                        catch (System.Exception ex)
                        {
                            // A form the user would not know how to answer: noted and closed, so that no test hangs.
                            lock (Messages)
                                Messages.Add("Unanswered " + form.Text + ": " + ex.Message);
                            form.Close();
                        }
                    }));
            };
            timer.Start();
        }

        public string this[string relativePath]
        {
            get { return Path.Combine(Root, relativePath); }
        }

        public string Log
        {
            get { return File.Exists(this["log/log.txt"]) ? File.ReadAllText(this["log/log.txt"]) : ""; }
        }

        /// <summary>A mail with a text part and, for each "name=text", a text file attached.</summary>
        public void AddMail(string file, string subject, params string[] textFiles)
        {
            File.WriteAllText(this["mbox/Inbox/" + file], "From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: " + subject
                + "\r\nDate: Mon, 02 Mar 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nHello.\r\n"
                + string.Concat(textFiles.Select(f => f.Split('=')).Select(f => "--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"" + f[0] + "\"\r\n\r\n" + f[1] + "\r\n"))
                + "--b--\r\n");
        }

        public string Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.WriteAllText(this[relativePath], text);
            return this[relativePath];
        }

        /// <summary>Runs a command on the Inbox's mails (1-based), or their attachments, to its end.</summary>
        public void Run(string command, bool attachments, params int[] mails)
        {
            Start(command, attachments, mails);
            WaitFor(() => !AddIn.Busy, "end of " + command);
            AddIn.Shutdown();
        }

        /// <summary>
        /// Outlook starts (the mailbox is loaded once, with the selection) and calls Startup; then the
        /// command, when there is one.
        /// </summary>
        public void Start(string command, bool attachments = false, params int[] mails)
        {
            if (Outlook == null)
            {
                Outlook = new Microsoft.Office.Interop.Outlook.Application();
                Outlook.LoadMailbox(this["mbox"], Environment.UserName + "@localhost");
                Explorer explorer = Outlook.ActiveExplorer();
                foreach (MailItem mail in mails.Select(i => (MailItem)explorer.CurrentFolder.Items[i]))
                {
                    explorer.AddToSelection(mail);
                    foreach (Attachment attachment in mail.Attachments)
                        if (attachments)
                            explorer.AddToAttachmentSelection(attachment);
                }
            }
            AddIn = new ThisAddIn();
            AddIn.Startup(Outlook);
            if (command != null)
                typeof(ThisAddIn).GetMethod(command).Invoke(AddIn, null);
        }

        public void WaitFor(Func<bool> done, string what)
        {
            for (DateTime end = DateTime.Now.AddSeconds(90); !done(); Thread.Sleep(50))
            {
                System.Windows.Forms.Application.DoEvents();
                if (DateTime.Now > end)
                    throw new TimeoutException("No " + what + " in time.\nMessages: " + string.Join(" | ", Messages) + "\nLog:\n" + Log + "\nServer:\n" + server.Output);
            }
        }

        void OnStatus(object sender, JobEventArgs e)
        {
            lock (Events)
                Events.Add(e);
        }

        void Answer(Form form)
        {
            List<Button> buttons = form.Controls.OfType<Button>().ToList();
            if (form.Text == "Save As")
            {
                // The file name box; the other combo boxes choose the folder and the file type.
                form.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = SaveAs;
                buttons.Single(b => b.Text == "Save").PerformClick();
            }
            else if (form.Text == "Browse For Folder")
            {
                buttons.Single(b => b.Text == "OK").PerformClick();
            }
            else if (form.GetType().Name == "MessageBoxForm")
            {
                // Mono's message box keeps its text in this field.
                string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                lock (Messages)
                    Messages.Add(text);
                buttons.First(b => b.Text == "Yes" || b.Text == "OK").PerformClick();
            }
            else
            {
                throw new NotSupportedException(form.GetType().Name);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            ThisAddIn.StatusChanged -= OnStatus;
            if (AddIn != null)
                AddIn.Shutdown();
            foreach (var file in saved)
            {
                if (file.Value == null)
                    File.Delete(file.Key);
                else
                    File.WriteAllBytes(file.Key, file.Value);
            }
            foreach (string entry in Directory.GetFileSystemEntries(Shared, "*", SearchOption.AllDirectories).Where(e => !before.Contains(e)).OrderByDescending(e => e.Length))
            {
                try
                {
                    if (Directory.Exists(entry))
                        Directory.Delete(entry, true);
                    else
                        File.Delete(entry);
                }
                catch (IOException) { }
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
