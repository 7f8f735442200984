/*
 * Each test builds a Session holding two mails (1.eml with notes.txt; 2.eml with a.txt and b.txt),
 * runs an add-in command against the shared server, then checks the files left behind. A file
 * counts as a PDF when it starts with "%PDF" and contains marker text such as "Type: msg" or
 * "Package entry 1 of 1". Most tests run in both background and interactive mode through theory
 * data. Several stop the add-in mid-job with Shutdown and start it again with Start(null), then
 * check the job lists behind Processing.JobsFilePath and Processing.JobsToDeleteFilePath.
 * IClassFixture gives all tests of the class one server process.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BatchProcessing.Tests;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;

namespace Conversion.Tests
{
    /// <summary>
    /// Converting mails and attachments to PDF, merging them, and resuming the jobs left at
    /// start-up, from the add-in's start against the conversion server stand-in, in
    /// background mode (the batch folder and BatchJobsProcessing) and interactive mode (Processing).
    /// Every run is unlicensed: the licence notice, then the first selected item only.
    /// </summary>
    public class ConversionTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ConversionTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Attachments are given as "name=content". Item numbers passed to Run and Start pick mails
        /// in the order they are added here: 1 is "Quarterly report", 2 is "Second mail".
        /// </summary>
        private Session User(bool background, params string[] settings)
        {
            var session = new Session(server, background, settings);
            session.AddMail("1.eml", "Quarterly report", "notes.txt=Line one");
            session.AddMail("2.eml", "Second mail", "a.txt=Text A", "b.txt=Text B");
            return session;
        }

        /// <summary>Nothing of the jobs stays where they waited: the batch folder or the uploads folder.</summary>
        private static void AssertNothingLeft(Session s, bool background)
        {
            // The search covers all subdirectories, so a file left in any job subfolder fails the
            // assertion.
            Assert.Empty(Directory.GetFiles(background ? s["batch"] : Path.Combine(Session.Shared, "Uploads"), "*", SearchOption.AllDirectories));
        }

        private static void AssertPdf(string path, params string[] shown)
        {
            Assert.True(File.Exists(path), path);
            string text = File.ReadAllText(path);
            Assert.StartsWith("%PDF", text);
            foreach (string part in shown)
                Assert.Contains(part, text);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OneMailBecomesThePdfTheUserNamed(bool background)
        {
            using (Session s = User(background))
            {
                s.SaveAs = s["out/report.pdf"];
                s.Run("ConvertSelectionToPDF", false, 1);
                // The licence notice must be the first message, shown before any conversion
                // result.
                AssertPdf(s["out/report.pdf"], "Type: msg");
                Assert.Equal("No valid licence was found.", s.Messages.First());
                AssertNothingLeft(s, background);
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SeveralMailsGoUpAsTheProfileZipAndLandInTheChosenFolder(bool background)
        {
            using (Session s = User(background, "SelectedGfiProfile=Legal"))
            {
                s.Write("settings/Profiles/Legal.gfi", "<PDFMergeSettings description=\"Legal\"/>");
                s.Run("ConvertSelectionToPDF", false, 1, 2);
                // Two selected mails go up as one zip named after the first mail's subject, so
                // only "Quarterly report.PDF" is expected; the unlicensed run drops the second
                // mail.
                AssertPdf(s["out/Quarterly report.PDF"], "Type: zip");
                Assert.False(File.Exists(s["out/Second mail.PDF"]), "unlicensed: the first mail only");
                AssertNothingLeft(s, background);
            }
        }

        [Theory, InlineData(false, 1), InlineData(true, 1), InlineData(false, 2), InlineData(true, 2)]
        public void SelectedAttachmentsBecomePdfs(bool background, int mail)
        {
            using (Session s = User(background))
            {
                s.SaveAs = s["out/chosen.pdf"];
                s.Run("ConvertAttachmentsToPDF", true, mail);
                // Mail 1 has a single attachment, so it takes the SaveAs name; mail 2 has two, so
                // the output is named after its first attachment, a.PDF, and b.txt is skipped.
                if (mail == 1)
                {
                    AssertPdf(s["out/chosen.pdf"], "Type: txt", "Line one");
                }
                else
                {
                    AssertPdf(s["out/a.PDF"], "Text A");
                    Assert.False(File.Exists(s["out/b.PDF"]), "unlicensed: the first attachment only");
                }
                AssertNothingLeft(s, background);
            }
        }

        [Theory, InlineData(false, false), InlineData(true, false), InlineData(false, true), InlineData(true, true)]
        public void MergeMakesOnePdfOfThePackage(bool background, bool attachments)
        {
            using (Session s = User(background))
            {
                s.SaveAs = s["out/merged.pdf"];
                // The selection order is 2 then 1, and the unlicensed run keeps only mail 2. The
                // package therefore holds one entry, showing "Text A" when its attachments are
                // merged and "Type: msg" when the mail itself is.
                s.Run(attachments ? "MergeAttachmentsToPDF" : "MergeToPDF", attachments, 2, 1);
                AssertPdf(s["out/merged.pdf"], "Package entry 1 of 1", attachments ? "Text A" : "Type: msg");
                AssertNothingLeft(s, background);
            }
        }

        [Theory]
        [InlineData("ConvertSelectionToPDFAndEmail", false, "Type: msg")]
        [InlineData("MergeToPDFAndEmail", false, "Package entry 1 of 1")]
        [InlineData("MergeAttachmentsToPDFAndEmail", true, "Line one")]
        public void EmailVariantsAttachTheFinishedPdfToANewMail(string command, bool attachments, string shown)
        {
            using (Session s = User(true))
            {
                s.SaveAs = s["out/sent.pdf"];
                s.Run(command, attachments, 1);
                // Exactly one mail must be displayed, carrying exactly one attachment, and the
                // attachment's name comes from the SaveAs file name.
                Attachment pdf = Assert.Single(Assert.Single(s.Outlook.DisplayedItems).Attachments.Cast<Attachment>());
                Assert.Equal("sent.pdf", pdf.FileName);
                pdf.SaveAsFile(s["attached.pdf"]);
                AssertPdf(s["attached.pdf"], shown);
            }
        }

        [Fact]
        public void InteractiveJobReportsItsStepsAndLeavesTheDownloadForTheCommandLineUntilShutdown()
        {
            // DoNotDeleteTemp keeps the download after the command runs, so the test can see it
            // queued for deletion and removed only at Shutdown.
            using (Session s = User(false, "UseCommandline=True", "DoNotDeleteTemp=True", "ProcessExe={root}/tool.exe", "CommandlineVariables=%PATH%"))
            {
                // The command gets the download's path in Windows form.
                System.Diagnostics.Process.Start("chmod", "+x " + s.Write("tool.exe", "#!/bin/sh\ncp \"$(printf '%s' \"$1\" | tr '\\\\' /)\" '" + s["out/handed.pdf"] + "'\n")).WaitForExit();
                s.SaveAs = s["out/merged.pdf"];
                s.Start("MergeToPDF", false, 1);
                s.WaitFor(() => !s.AddIn.Busy, "the command line");
                Assert.True(File.Exists(s["out/handed.pdf"]), "the command's copy; log:\n" + s.Log);
                AssertPdf(s["out/handed.pdf"], "Package entry 1 of 1");
                Assert.False(File.Exists(s["out/merged.pdf"]), "what the command line takes is not archived");
                // The final event has an empty status and marks the process finished.
                Assert.Equal(new[] { "Loaded", "Uploaded", "Converting", "Converted", "Downloaded", "Processed", "" }, s.Events.Select(e => e.Status));
                Assert.True(s.Events.Last().ProcessFinished);
                // Once done, the job is gone from the jobs file and its download is listed in the
                // jobs-to-delete file instead.
                Assert.Empty(Processing.GetJobIDSFromFile(Processing.JobsFilePath));
                string download = Assert.Single(Processing.GetJobIDSFromFile(Processing.JobsToDeleteFilePath).Values);
                Assert.True(File.Exists(download));

                s.AddIn.Shutdown();
                Assert.False(File.Exists(download), "DeleteTemporaryFiles at Shutdown");
                Assert.Empty(Processing.GetJobIDSFromFile(Processing.JobsToDeleteFilePath));
            }
        }

        /// <summary>
        /// The first case needs the environment variable expanded in ProcessExe. blocked.exe has
        /// the same script text but is never made executable, so running it fails and is reported
        /// as a command line error rather than a missing program.
        /// </summary>
        [Theory]
        [InlineData("%CONVERSION_TESTS_ROOT%/tool.exe", "Processed")]
        [InlineData("{root}/missing.exe", "Error")]
        [InlineData("{root}/blocked.exe", "Command line error")]
        public void ArchiveCommandLineRunsTheProgramItNamesAndOneThatCannotRunIsNoSuccess(string program, string status)
        {
            using (Session s = User(false, "ExportOption=PDF", "UseCommandline=True", "ProcessExe=" + program, "CommandlineVariables=%PATH%"))
            {
                // Set before Run so the add-in can expand %CONVERSION_TESTS_ROOT% when it starts
                // the program.
                System.Environment.SetEnvironmentVariable("CONVERSION_TESTS_ROOT", s.Root);
                System.Diagnostics.Process.Start("chmod", "+x " + s.Write("tool.exe", "#!/bin/sh\ncp \"$(printf '%s' \"$1\" | tr '\\\\' /)\" '" + s["out/handed.pdf"] + "'\n")).WaitForExit();
                s.Write("blocked.exe", File.ReadAllText(s["tool.exe"]));
                s.Run("ArchiveSelection", false, 1);
                Assert.Contains(status, s.Events.Select(e => e.Status));
                Assert.Equal(status == "Processed", File.Exists(s["out/handed.pdf"]));
                if (status != "Processed")
                {
                    // Nothing counts as done: the saved mail is kept, in the uploads or the error folder.
                    Assert.DoesNotContain("Processed", s.Events.Select(e => e.Status));
                    // The saved mail's path is taken from the log entry "…MSG: E-mail saved
                    // locally"; the pattern stops at semicolons and quotes so the path alone is
                    // captured.
                    string saved = Regex.Match(s.Log, @"([^;""]+\.MSG): E-mail saved locally").Groups[1].Value;
                    // After an "Error" the mail is expected in the errors folder under the same
                    // file name; after a command line error it stays where it was saved.
                    Assert.True(File.Exists(status == "Error" ? Path.Combine(s["errors"], Path.GetFileName(saved)) : saved), saved);
                }
                if (status == "Error")
                    Assert.Contains(s.Messages, m => m.Contains("Error running the command") && m.Contains("missing.exe"));
            }
        }

        [Fact]
        public void JobResumedAtStartupLeavesTheTemporaryAttachmentsOfAJobForTheSameFolder()
        {
            using (Session s = User(false, "ExportOption=PDF", "ExtractAttachments=True", "DestinationPathFolder=sub", "MessageArchiveFilename=%SUBJECT%"))
            {
                // Start returns before the job ends; waiting until one job is listed makes sure
                // the upload happened before Shutdown interrupts it.
                s.Start("ArchiveSelection", false, 2);
                s.WaitFor(() => Processing.GetJobIDSFromFile(Processing.JobsFilePath).Count == 1, "the upload");
                s.AddIn.Shutdown();
                s.WaitFor(() => !s.AddIn.Busy, "the stop");

                // The next start resumes that job while the same mail is archived again into the same folder.
                s.Run("ArchiveSelection", false, 2);
                AssertPdf(s["out/sub/Second mail.PDF"], "Type: msg");
                AssertPdf(s["out/sub/Second mail-1.PDF"], "Type: msg");
                Assert.True(File.Exists(s["out/sub/Second mail/a.txt"]), "the resumed job's attachment; log:\n" + s.Log);
                Assert.True(File.Exists(s["out/sub/Second mail-1/a.txt"]), "the new job's attachment; log:\n" + s.Log);
            }
        }

        [Theory, InlineData(true), InlineData(false)]
        public void UploadTheServerRefusesIsShownForTheJob(bool errorFolder)
        {
            // The server refuses this upload because the "Mail" profile does not convert txt
            // files; an empty ErrorFolder setting means no error folder is used.
            using (Session s = User(false, "FCProProfile=Mail", "ErrorFolder=" + (errorFolder ? "{root}/errors" : "")))
            {
                s.SaveAs = s["out/notes.pdf"];
                s.Run("ConvertAttachmentsToPDF", true, 1);
                Assert.Contains(s["out/notes.pdf"] + ": The conversion profile 'Mail' does not convert 'txt' files.", s.Messages);
                Assert.Contains(s.Events, e => e.Status == "Error");
                Assert.False(File.Exists(s["out/notes.pdf"]));
                if (errorFolder)
                {
                    // With an error folder, the failed upload and its CONFIG file are both moved
                    // there, one of each.
                    Assert.Single(Directory.GetFiles(s["errors"], "*.txt"));
                    Assert.Single(Directory.GetFiles(s["errors"], "*.CONFIG"));
                }
                else
                {
                    // Without an error folder, no temporary tmp* file may remain in the working
                    // directory.
                    Assert.Empty(Directory.GetFiles(System.Environment.CurrentDirectory, "tmp*"));
                }
            }
        }

        [Fact]
        public void JobUploadedBeforeARestartIsFinishedAtTheNextStartup()
        {
            using (Session s = User(false))
            {
                // An existing file stands for a target the user agreed to overwrite.
                s.SaveAs = s.Write("out/report.pdf", "old");
                s.Start("ConvertSelectionToPDF", false, 1);
                s.WaitFor(() => Processing.GetJobIDSFromFile(Processing.JobsFilePath).Count == 1, "the upload");
                s.AddIn.Shutdown();
                s.WaitFor(() => !s.AddIn.Busy, "the stop");
                // Unchanged content shows the job stopped before its download was written.
                Assert.Equal("old", File.ReadAllText(s["out/report.pdf"]));

                // Starting with no command only resumes the jobs listed at start-up.
                s.Start(null);
                s.WaitFor(() => !s.AddIn.Busy, "the resumed job");
                s.AddIn.Shutdown();
                // The user agreed to replace the file, and the resumed job still does.
                AssertPdf(s["out/report.pdf"], "Type: msg");
                // Because replacement was agreed, the resumed job overwrites the file rather than
                // writing a "-1" copy.
                Assert.False(File.Exists(s["out/report-1.pdf"]));
                Assert.Contains(".MSG: Archived to " + s["out/report.pdf"], s.Log);
                Assert.Empty(Processing.GetJobIDSFromFile(Processing.JobsFilePath));
            }
        }

        [Fact]
        public void StartupDropsAListedJobWhoseConfigIsGoneAndKeepsTheUploadsFolder()
        {
            using (Session s = User(false))
            {
                string uploads = Path.Combine(Session.Shared, "Uploads");
                Directory.CreateDirectory(uploads);
                File.WriteAllText(Path.Combine(uploads, "other.txt"), "another job's upload");
                // Each jobs file line is "id;upload path"; this job id has no config, so start-up
                // must drop the entry.
                File.WriteAllText(Processing.JobsFilePath, "0b7c1d2e-gone;" + Path.Combine(uploads, "gone.MSG") + "\n");
                s.Start(null);
                s.AddIn.Shutdown();
                Assert.Empty(Processing.GetJobIDSFromFile(Processing.JobsFilePath));
                // Dropping the job must not clear the Uploads folder, which can still hold other
                // jobs' files.
                Assert.True(File.Exists(Path.Combine(uploads, "other.txt")));
            }
        }
    }
}
