/*
 * Drives the batch engine, BatchJobsProcessing, on two threads against a temporary settings root,
 * a processing folder and the shared ServerFixture, then reads the archive, error folder, log and
 * status events. The constructor builds a user root with config and login profile, AddJob leaves
 * jobs as the add-in does, and Start points the shared SettingsFolderInfo.xml at the root only
 * until the engine has registered the processing folder. WaitFor polls for results, and Dispose
 * sets stopping, joins the threads and deletes the root. Status events come in on engine threads,
 * so the events list is only touched under its lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;
using PrepareFilesForProcessing;
using PrepareFilesForProcessing.Batch;
using Xunit;

namespace BatchProcessing.Tests
{
    /// <summary>
    /// Background batch conversion: a user's settings root and jobs left in the processing
    /// folder as the add-in leaves them, BatchJobsProcessing with FoldersProcessing and ProcessJobs
    /// on their own threads, and the conversion server stand-in.
    /// </summary>
    public class BatchJobsTests : IClassFixture<ServerFixture>, IDisposable
    {
        // The key JobsFolder decodes FCProPass with.
        private const string CryptKey = "CRYPT_KEY_PLACEHOLDER";
        /// <summary>
        /// Minimal eml text with CRLF line endings; {0} is filled with the subject through
        /// string.Format.
        /// </summary>
        private const string Mail = "From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: {0}\r\nDate: Mon, 7 Oct 2024 10:00:00 +0200\r\n\r\nHello.\r\n";

        private readonly ServerFixture server;
        private readonly string root, processing, errors, archive, configFile, logFile;
        /// <summary>
        /// Filled by UpdateStatusEvent on engine threads; every read and write locks the list.
        /// </summary>
        private readonly List<JobEventArgs> events = new List<JobEventArgs>();
        /// <summary>
        /// Null until Start runs; Dispose checks it before setting stopping.
        /// </summary>
        private BatchJobsProcessing batch;
        /// <summary>
        /// Starts empty so Dispose has nothing to join when Start was never called.
        /// </summary>
        private Thread[] threads = new Thread[0];
        /// <summary>
        /// Passed to every job's .CONFIG by AddJob, so it has to be set before AddJob is called.
        /// </summary>
        private bool overwrite;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own Guid-named root, while
        /// the ServerFixture is shared by the class.
        /// </summary>
        public BatchJobsTests(ServerFixture server)
        {
            this.server = server;
            root = Path.Combine(Path.GetTempPath(), "BatchJobsTests-" + Guid.NewGuid().ToString("N"));
            processing = Path.Combine(root, "Processing");
            errors = Path.Combine(root, "Errors");
            archive = Path.Combine(root, "Archive");
            logFile = Path.Combine(root, "Logs", "batch.log");
            configFile = Path.Combine(root, "Settings", "Config", "user", "configSettings.XML");
            Directory.CreateDirectory(processing);
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            Directory.CreateDirectory(Path.Combine(root, "Settings", "LoginProfiles"));
            // Writes LoginProfiles/Main.xml with the right password; SelectedLoginProfile below
            // names it "Main".
            WriteProfile("fcpass");
            // FCProPriority 3 is what the first test finds in the server output as priority=3.
            new XElement("ConfigSettings",
                new XAttribute("SelectedLoginProfile", "Main"),
                new XAttribute("FCProPriority", "3"),
                new XAttribute("BackgroundProcessingFolder", processing),
                new XAttribute("ErrorFolder", errors),
                new XAttribute("CreateLog", "True"),
                new XAttribute("DestinationLogFolder", Path.GetDirectoryName(logFile)),
                new XAttribute("DestinationLogFilename", Path.GetFileName(logFile))).Save(configFile);
        }

        /// <summary>
        /// Tells the engine to stop, gives each thread up to 30 seconds to end and clears the
        /// static Outlook so the next test does not see this one's mailbox.
        /// </summary>
        public void Dispose()
        {
            if (batch != null)
                batch.stopping = true;
            foreach (Thread thread in threads)
                thread.Join(30000);
            InteractiveJobsProcessing.Processing.outlookApp = null;
            Directory.Delete(root, true);
        }

        [Fact]
        public void MailAndAttachmentJobsEndAsPdfsUnderTheArchiveRoot()
        {
            // The Outlook that the add-in was given holds the mail; archiving marks it.
            string inbox = Path.Combine(root, "Mailbox", "Inbox");
            Directory.CreateDirectory(inbox);
            File.WriteAllText(Path.Combine(inbox, "one.eml"), string.Format(Mail, "Mail one"));
            // The test's Outlook loads the mailbox folder, with the generated mail as the first
            // item of the current folder.
            var outlook = new Application();
            outlook.LoadMailbox(Path.GetDirectoryName(inbox), "bob@example.com");
            var mail = (MailItem)outlook.ActiveExplorer().CurrentFolder.Items[1];
            // The engine reaches Outlook through this static field to mark the mail it archived.
            InteractiveJobsProcessing.Processing.outlookApp = outlook;

            ProcessingSettings mailSettings = Settings();
            // PDF+EML keeps the original EML beside the converted PDF.
            mailSettings.ExportOption = "PDF+EML";
            mailSettings.MarkArchivedItems = true;
            mailSettings.SelectedCategory = "Archived";
            string mailPdf = Path.Combine(archive, "Mail one.PDF");
            string notesPdf = Path.Combine(archive, "notes.PDF");
            // An ARCHIVE job for the mail, tied to it by EntryID, with one attachment.
            AddJob("job1.eml", string.Format(Mail, "Mail one"), "Mail one", "ARCHIVE", mailPdf, mailSettings, mail.EntryID, null, "notes.txt");
            // A plain PDF conversion of a text file, with default settings and no mail.
            AddJob("job2.txt", "Line one\r\nLine two\r\n", "notes.txt", "PDF", notesPdf, Settings());
            Start();

            // Done when the processing folder is empty and the second job's PDF exists.
            WaitFor(() => Directory.GetFileSystemEntries(processing).Length == 0 && File.Exists(notesPdf), "both jobs archived");
            Assert.Contains("Subject: Mail one", File.ReadAllText(mailPdf));
            Assert.StartsWith("%PDF", File.ReadAllText(notesPdf));
            Assert.True(File.Exists(Path.ChangeExtension(mailPdf, ".EML")), "the original beside the PDF");
            Assert.True(File.Exists(Path.Combine(archive, "Mail one", "notes.txt")), "the attachment beside the PDF");
            Assert.False(Directory.Exists(errors));
            Assert.Equal("Archived", mail.Categories);
            // No Refresh .CONFIG for the mail is left beside the download path.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Job.tempDownloadDestinationPath), "Refresh", mail.EntryID + ".CONFIG")));
            string[] log = Log().Split('\n');
            foreach (string name in new[] { "Mail one", "notes.txt" })
            {
                // Each job has an OK log line for each of the four steps.
                foreach (string step in new[] { ": Uploaded", ": Converted", ": Downloaded to ", ": Archived to " })
                    Assert.Contains(log, line => line.Contains("\"OK\";\"" + name + "\";") && line.Contains(step));
                lock (events)
                    Assert.Contains(events, e => e.Filename == name && e.Error == "" && e.CntErrors == 0);
            }
            // The configured priority reached the server.
            Assert.Contains("priority=3", server.Output);
        }

        [Fact]
        public void UploadTheServerRefusesGoesToTheErrorFolder()
        {
            // Content without mail headers, which the server refuses as unreadable.
            AddJob("job3.eml", "No mail headers here.\r\n", "Broken mail", "ARCHIVE", Path.Combine(archive, "Broken mail.PDF"), Settings(), "", null, "part.txt");
            Start();

            // Waits for the log entry and for the processing folder to be emptied.
            WaitFor(() => Log().Contains("\"Error\";\"Broken mail\";") && Directory.GetFileSystemEntries(processing).Length == 0, "the error in the log");
            Assert.Contains("not a readable eml file", Log());
            // The job file, its .CONFIG holding ERROR_MESSAGE and its attachment folder all move
            // to the error folder.
            Assert.True(File.Exists(Path.Combine(errors, "job3.eml")));
            Assert.Contains("not a readable eml file", XElement.Load(Path.Combine(errors, "job3.CONFIG")).Element("ERROR_MESSAGE").Value);
            Assert.True(File.Exists(Path.Combine(errors, "job3", "part.txt")), "the attachment in the error folder");
            // The status event may come after the log line, so it is waited for separately.
            WaitFor(() => { lock (events) return events.Any(e => e.Error.Contains("not a readable eml file") && e.CntErrors == 1); }, "the error's status event");
        }

        [Fact]
        public void JobOfAProfileTheServerDoesNotKnowWaits()
        {
            // No server profile has this name, so the job must stay where it is.
            string waiting = AddJob("job4.txt", "Text", "unknown.txt", "PDF", Path.Combine(archive, "unknown.PDF"), Settings("NoSuchProfile"));
            // Profile names match without regard to case.
            string knownPdf = Path.Combine(archive, "known.PDF");
            // Lower-case "mail" still finds the server's profile.
            AddJob("job5.eml", string.Format(Mail, "Known"), "Known", "PDF", knownPdf, Settings("mail"));
            Start();

            WaitFor(() => File.Exists(knownPdf) && !File.Exists(Path.Combine(processing, "job5.eml")), "the known profile's job");
            // Both the waiting job's file and its .CONFIG are still in the processing folder.
            Assert.True(File.Exists(waiting) && File.Exists(Path.ChangeExtension(waiting, ".CONFIG")));
            // Locks the Jobs dictionary before reading it; the waiting job was never taken in.
            lock (batch.userFolders[configFile].Jobs)
                Assert.DoesNotContain(batch.userFolders[configFile].Jobs.Keys, key => key.Contains("job4"));
            Assert.DoesNotContain("unknown.txt", Log());
            Assert.False(Directory.Exists(errors));
        }

        [Fact]
        public void WrongPasswordLeavesTheJobsAndLogsTheFailedConnection()
        {
            // Overwrites the constructor's profile before Start, so the engine logs in with the
            // wrong password.
            WriteProfile("wrongpass");
            string file = AddJob("job6.txt", "Text", "waiting.txt", "PDF", Path.Combine(archive, "waiting.PDF"), Settings());
            Start();

            WaitFor(() => Log().Contains("\"Error\";Could not connect to the conversion server."), "the failed connection in the log");
            // After a failed connection no client is kept for the user folder.
            Assert.Null(batch.userFolders[configFile].Client);
            // Nothing was moved: the job and its .CONFIG wait in the processing folder.
            Assert.True(File.Exists(file) && File.Exists(Path.ChangeExtension(file, ".CONFIG")));
        }

        [Fact]
        public void FailedExternalCommandIsLoggedWithItsExitCode()
        {
            string arguments = Path.Combine(root, "arguments.txt");
            string exe = Path.Combine(root, "fail.exe");
            // Records each argument on its own line, then exits with code 3.
            File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + arguments + "'\nexit 3\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            ProcessingSettings settings = Settings();
            settings.UseCommandline = true;
            settings.ProcessFilesImmediately = true;
            settings.ProcessExe = exe;
            // %DAY2% is the day in two digits: the Day value "7" becomes "07".
            settings.Commandline = "%SUBJECT% %DAY2% %FILETYPE% %PATH%";
            // Subject and day for the command line come from this Metadata, not from the mail
            // text.
            var cmdParams = new Metadata();
            cmdParams.Subject.Value = "Mail two";
            cmdParams.Day.Value = "7";
            AddJob("job7.eml", string.Format(Mail, "Mail two"), "Mail two", "ARCHIVE", Path.Combine(archive, "Mail two.PDF"), settings, "", cmdParams);
            Start();

            WaitFor(() => Log().Contains("Finished with exit code = 3") && Directory.GetFileSystemEntries(processing).Length == 0, "the command's exit code in the log");
            string[] given = File.ReadAllLines(arguments);
            Assert.Equal(new[] { "Mail two", "07", "PDF" }, given.Take(3));
            // The fourth argument is the path of a file holding the mail text; the test deletes it
            // itself.
            Assert.Contains("Subject: Mail two", File.ReadAllText(given[3]));
            File.Delete(given[3]);
            // With the command in use nothing is archived, so the archive root is never created.
            Assert.False(Directory.Exists(archive), "a command line job is not archived");
        }

        [Fact]
        public void ReArchivingWithOverwriteReplacesTheEarlierCopies()
        {
            string mailId = LoadMail("Mail again");
            ProcessingSettings settings = Settings();
            settings.ExportOption = "PDF+EML";
            string pdf = Path.Combine(archive, "Mail again.PDF");
            string attachment = Path.Combine(archive, "Mail again", "notes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(attachment));
            // Earlier copies stand at all three target paths before the job runs.
            foreach (string earlier in new[] { pdf, Path.ChangeExtension(pdf, ".EML"), attachment })
                File.WriteAllText(earlier, "earlier copy");
            // Set before AddJob, which writes the flag into the job's .CONFIG.
            overwrite = true;
            AddJob("job8.eml", string.Format(Mail, "Mail again"), "Mail again", "ARCHIVE", pdf, settings, mailId, null, "notes.txt");
            Start();

            WaitFor(() => Directory.GetFileSystemEntries(processing).Length == 0, "the job done");
            // On failure the log is shown as the assertion message.
            Assert.False(Directory.Exists(errors), Log());
            Assert.Contains("Subject: Mail again", File.ReadAllText(pdf));
            Assert.Contains("Subject: Mail again", File.ReadAllText(Path.ChangeExtension(pdf, ".EML")));
            // The attachment now holds AddJob's text, so the earlier copy was replaced.
            Assert.Equal("Attachment notes.txt", File.ReadAllText(attachment));
        }

        [Fact]
        public void AttachmentPathTooLongSendsTheJobWithItsAttachmentToTheErrorFolder()
        {
            ProcessingSettings settings = Settings();
            // Folder names of 150 and 110 characters on top of the root make the attachment paths
            // too long.
            settings.RootArchiveFolder = Path.Combine(root, new string('a', 150), new string('b', 110));
            AddJob("job9.eml", string.Format(Mail, "Long"), "Long", "ARCHIVE", Path.Combine(settings.RootArchiveFolder, "Long.PDF"), settings, "", null, "part.txt");
            Start();

            WaitFor(() => Directory.GetFileSystemEntries(processing).Length == 0, "the job done");
            // The .CONFIG in the error folder carries exactly this message.
            Assert.Equal("The path is too long.", XElement.Load(Path.Combine(errors, "job9.CONFIG")).Element("ERROR_MESSAGE").Value);
            Assert.True(File.Exists(Path.Combine(errors, "job9.eml")));
            Assert.True(File.Exists(Path.Combine(errors, "job9", "part.txt")), "the attachment in the error folder");
        }

        [Theory]
        [InlineData(true, "0")]
        [InlineData(false, "-1")]
        public void ExternalCommandNamedWithAVariableRunsOrFails(bool runnable, string exitCode)
        {
            string arguments = Path.Combine(root, "arguments.txt");
            // Writes each argument to arguments.txt, so the file exists only if the script
            // actually ran.
            File.WriteAllText(Path.Combine(root, "tool.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + arguments + "'\n");
            if (runnable)
                Process.Start("chmod", "+x \"" + Path.Combine(root, "tool.exe") + "\"").WaitForExit();
            // Set for the whole test process; ProcessExe refers to it by name.
            Environment.SetEnvironmentVariable("BATCH_TESTS_TOOLS", root);
            ProcessingSettings settings = Settings();
            settings.UseCommandline = true;
            settings.ProcessFilesImmediately = true;
            // Path.Combine leaves %BATCH_TESTS_TOOLS% as it is, so the variable reaches the engine
            // unexpanded.
            settings.ProcessExe = Path.Combine("%BATCH_TESTS_TOOLS%", "tool.exe");
            settings.Commandline = "%PATH%";
            // A program that cannot start takes the job off the job ID list, which is written back.
            string jobIds = InteractiveJobsProcessing.Processing.JobsFilePath;
            // The job ID file's path is shared, so its bytes are kept and restored in finally.
            byte[] previous = File.Exists(jobIds) ? File.ReadAllBytes(jobIds) : null;
            try
            {
                AddJob("job10.eml", string.Format(Mail, "Mail tool"), "Mail tool", "ARCHIVE", Path.Combine(archive, "Mail tool.PDF"), settings);
                Start();

                WaitFor(() => Log().Contains("Finished with exit code = ") && Directory.GetFileSystemEntries(processing).Length == 0, "the command's exit code in the log");
                // The "\r" after the code stops a longer exit code that begins the same way from
                // matching.
                Assert.Contains("Finished with exit code = " + exitCode + "\r", Log());
                Assert.Equal(runnable, File.Exists(arguments));
                // The downloaded PDF is the command's input: deleted once the command ran, kept when it did not.
                string download = Log().Split('\n').Single(line => line.Contains(": Downloaded to ")).Split(new[] { ": Downloaded to " }, StringSplitOptions.None)[1].TrimEnd('\r');
                // The downloaded file is gone when the command ran and still there when it could
                // not start.
                Assert.Equal(!runnable, File.Exists(download));
                File.Delete(download);
            }
            finally
            {
                // Puts the job ID file back as it was, or removes it if it did not exist before.
                if (previous == null)
                    File.Delete(jobIds);
                else
                    File.WriteAllBytes(jobIds, previous);
            }
        }

        [Fact]
        public void ServerTimeoutIsTheConfiguredSeconds()
        {
            XElement config = XElement.Load(configFile);
            // Sets FCProTimeout in the saved config before Start, so the engine reads 90 seconds.
            config.SetAttributeValue("FCProTimeout", "90");
            config.Save(configFile);
            Start();

            // The client is created when the folder is registered, so it is read right after Start
            // returns.
            var binding = batch.userFolders[configFile].Client.Endpoint.Binding;
            Assert.Equal(TimeSpan.FromSeconds(90), binding.SendTimeout);
            Assert.Equal(TimeSpan.FromSeconds(90), binding.ReceiveTimeout);
        }

        /// <summary>
        /// Defaults shared by the jobs; only the conversion profile can be chosen, and it is
        /// "default" unless given.
        /// </summary>
        private ProcessingSettings Settings(string profile = "default")
        {
            return new ProcessingSettings
            {
                ConversionProfile = profile,
                ExportOption = "PDF",
                ExportExtension = "EML",
                RootArchiveFolder = archive,
                BackgroundProcessingFolder = processing,
                ErrorFolder = errors,
                CreateLog = true,
                DestinationLogFolder = Path.GetDirectoryName(logFile),
                DestinationLogFilename = Path.GetFileName(logFile)
            };
        }

        /// <summary>
        /// Loads a one-mail mailbox into a new Outlook, hands it to the engine and returns the
        /// mail's EntryID for a job to refer to.
        /// </summary>
        private string LoadMail(string subject)
        {
            string inbox = Path.Combine(root, "Mailbox", "Inbox");
            Directory.CreateDirectory(inbox);
            File.WriteAllText(Path.Combine(inbox, "one.eml"), string.Format(Mail, subject));
            var outlook = new Application();
            outlook.LoadMailbox(Path.GetDirectoryName(inbox), "bob@example.com");
            InteractiveJobsProcessing.Processing.outlookApp = outlook;
            return ((MailItem)outlook.ActiveExplorer().CurrentFolder.Items[1]).EntryID;
        }

        private void WriteProfile(string password)
        {
            // The password is stored encoded with Utils.Crypt and CryptKey; the server URL comes
            // from the fixture.
            new XElement("LoginProfile",
                new XAttribute("FCProServer", server.Url),
                new XAttribute("FCProUser", "fcuser"),
                new XAttribute("FCProPass", Utils.Crypt(password, CryptKey))).Save(Path.Combine(root, "Settings", "LoginProfiles", "Main.xml"));
        }

        /// <summary>
        /// Leaves a job as the add-in does: the file in the processing folder, its attachments in
        /// the folder named after it, the .CONFIG beside it.
        /// </summary>
        private string AddJob(string name, string content, string original, string conversionType, string pdfPath, ProcessingSettings settings, string mailId = "", Metadata cmdParams = null, params string[] attachments)
        {
            string file = Path.Combine(processing, name);
            File.WriteAllText(file, content);
            var paths = new List<string>();
            foreach (string attachment in attachments)
            {
                // An attachment goes under a folder named after the job without its extension, for
                // example job1.eml gives processing/job1/notes.txt.
                paths.Add(Path.Combine(processing, Path.GetFileNameWithoutExtension(name), attachment));
                Directory.CreateDirectory(Path.GetDirectoryName(paths.Last()));
                File.WriteAllText(paths.Last(), "Attachment " + attachment);
            }
            // An ARCHIVE job takes the export extension from its settings; any other job takes its
            // file's own extension without the dot, so job2.txt gives "txt".
            string extension = conversionType == "ARCHIVE" ? settings.ExportExtension : Path.GetExtension(name).TrimStart('.');
            // Attachment paths are joined with ";", giving an empty string when there are none,
            // and the .CONFIG is written beside the job file.
            PrepareDropFileForBatchProcessing.WriteConfigFileForBachProcessing(7, Path.ChangeExtension(file, ".CONFIG"), mailId, file, extension, pdfPath, overwrite,
                string.Join(";", paths), original, false, conversionType, settings, new List<Metadata>(), cmdParams ?? new Metadata());
            return file;
        }

        /// <summary>
        /// Starts the batch engine with its two threads. The settings root is found as the add-in
        /// finds it, through %ProgramData%\EmailArchiver\SettingsFolderInfo.xml, which other tests
        /// use too: it is put back as it was once the processing folder has been read.
        /// </summary>
        private void Start()
        {
            // The shared SettingsFolderInfo.xml under ProgramData; its earlier bytes are kept so
            // they can be restored.
            string info = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver", "SettingsFolderInfo.xml");
            byte[] previous = File.Exists(info) ? File.ReadAllBytes(info) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(info));
            new XElement("SettingsFolderInfo", new XAttribute("RootFolderPath", Path.Combine(root, "Settings"))).Save(info);
            batch = new BatchJobsProcessing(configFile);
            batch.UpdateStatusEvent += (sender, e) => { lock (events) events.Add(e); };
            // FoldersProcessing and ProcessJobs each get their own thread, which Dispose joins.
            threads = new[] { new Thread(batch.FoldersProcessing), new Thread(batch.ProcessJobs) };
            foreach (Thread thread in threads)
                thread.Start();
            try
            {
                // Locks userFolders as the engine does; the finally puts the info file back even
                // if this wait times out.
                WaitFor(() => { lock (batch.userFolders) return batch.userFolders.Count > 0; }, "processing folder read");
            }
            finally
            {
                if (previous == null)
                    File.Delete(info);
                else
                    File.WriteAllBytes(info, previous);
            }
        }

        private void WaitFor(Func<bool> done, string what)
        {
            // Polls every 200 ms for up to 90 seconds; on timeout the exception carries the log
            // and the server output.
            DateTime end = DateTime.Now.AddSeconds(90);
            while (!done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("No " + what + " in time.\nLog:\n" + Log() + "\nServer:\n" + server.Output);
                Thread.Sleep(200);
            }
        }

        private string Log()
        {
            // Returns an empty string while the engine has not written a log yet, so callers can
            // search it safely.
            return File.Exists(logFile) ? File.ReadAllText(logFile) : "";
        }
    }
}
