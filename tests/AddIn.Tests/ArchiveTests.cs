/*
 * Runs the add-in's archive commands through AddInRun against a mailbox built from generated
 * mails, then checks the files under the archive root, the message boxes, the log and the Outlook
 * items. WithReport builds the shared starting point: a mail carrying a text attachment and an
 * attached mail with its own attachment, then a plain second mail, plus an Archived folder for
 * move targets. Each test calls Settings before Run, and Run takes the folder, the command name
 * and the 1-based positions of the selected items. Every run is unlicensed, so the tests expect
 * the licence text as the first message and only the first selected item to be archived, which
 * sets the expected counts.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using NPOI.HSSF.UserModel;
using Xunit;
using static AddIn.Tests.AddInRun;

namespace AddIn.Tests
{
    /// <summary>
    /// The add-in's archive commands run as Outlook calls them (ThisAddIn.Startup, then the
    /// command): selected mails, a folder tree, selected attachments, the Alfresco drop folder, and
    /// the licence gate (every run here is unlicensed).
    /// </summary>
    public class ArchiveTests
    {
        /// <summary>
        /// Exact text every unlicensed run is expected to show as its first message box, compared
        /// by equality.
        /// </summary>
        const string Licence = "No valid licence was found.";
        /// <summary>
        /// Built once for all tests: a mail with one text attachment and one attached mail that
        /// itself carries a text attachment, so archiving it has to save attachments at two levels.
        /// </summary>
        static readonly string Report = Mail("Quarterly report", "Alice <alice@example.com>", TextFile("notes.txt", "Some notes."),
            AttachedMail(Mail("Inner mail", "Carol <carol@example.com>", TextFile("inner.txt", "Inner notes."))));

        /// <summary>
        /// Adds Report first and "Lunch" second, so they are Inbox items 1 and 2 in that order;
        /// tests select by these positions.
        /// </summary>
        static AddInRun WithReport()
        {
            AddInRun run = new AddInRun().AddMail("Inbox", "a.eml", Report).AddMail("Inbox", "b.eml", Mail("Lunch"));
            // Creates the directory that the move test names as its target folder,
            // \\mbox\Archived.
            Directory.CreateDirectory(run["mbox/Archived"]);
            return run;
        }

        /// <summary>
        /// True when the first four bytes match the fixed signature. A file shorter than four bytes
        /// gives a shorter sequence and so false, while a missing file makes ReadAllBytes throw.
        /// </summary>
        static bool IsMsg(string path)
        {
            return File.ReadAllBytes(path).Take(4).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });
        }

        [Fact]
        public void SelectedMailIsArchivedAsMsgWithAttachmentsMetadataAndCategory()
        {
            using (AddInRun run = WithReport())
            {
                run.Settings();
                // Selects item 1 only, so Report is archived and Lunch is left untouched.
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                // Expected layout under the year and folder: the mail and its metadata file side
                // by side, direct attachments in a folder named after the mail, and the attached
                // mail saved as lower-case .msg with its own attachment in a folder named after
                // it.
                Assert.Equal(new[] { "2026/Inbox/Quarterly report.CSV", "2026/Inbox/Quarterly report.MSG", "2026/Inbox/Quarterly report/Inner mail.msg",
                    "2026/Inbox/Quarterly report/Inner mail/inner.txt", "2026/Inbox/Quarterly report/notes.txt" }, run.Files("archive"));
                Assert.True(IsMsg(run["archive/2026/Inbox/Quarterly report.MSG"]));
                Assert.Equal("Some notes.", File.ReadAllText(run["archive/2026/Inbox/Quarterly report/notes.txt"]));
                string csv = File.ReadAllText(run["archive/2026/Inbox/Quarterly report.CSV"]);
                // The CSV row quotes each field: the saved file name, then the subject, then only
                // the sender's address without the display name.
                Assert.Contains("Quarterly report.MSG\",\"Quarterly report\",\"alice@example.com\"", csv);
                // Only the archived mail gets the category; the unselected one keeps Categories
                // null.
                Assert.Equal("Archived", ((MailItem)run.Folder("Inbox").Items[1]).Categories);
                Assert.Null(((MailItem)run.Folder("Inbox").Items[2]).Categories);
                Assert.Equal(Licence, run.Messages[0]);
                // Second message is the summary, compared only by its start because more text may
                // follow.
                Assert.StartsWith("1/1 e-mail(s) copied. Not copied: 0\r\n2/2 attachment(s) copied.", run.Messages[1]);
            }
        }

        /// <summary>
        /// An empty DestinationMetadataFolder puts the metadata file beside the mail, with the
        /// metadata type as its extension.
        /// </summary>
        [Theory]
        [InlineData("CSV")]
        [InlineData("XML")]
        public void PerMailMetadataIsWrittenIntoANewFolderWithNoSharedMetadataFolder(string type)
        {
            using (AddInRun run = WithReport())
            {
                run.Settings("MetadataType=" + type, "DestinationMetadataFolder=");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                // For "XML" this reads Quarterly report.XML, and the content must name the saved
                // mail.
                Assert.Contains("Quarterly report.MSG", File.ReadAllText(run["archive/2026/Inbox/Quarterly report." + type]));
            }
        }

        [Fact]
        public void EmlExportWritesEmlFilesAndRecordsThemNotTheMsg()
        {
            using (AddInRun run = WithReport())
            {
                // Both option and extension set to EML; the attached mail then also ends in
                // upper-case .EML, unlike the lower-case .msg of the default export.
                run.Settings("ExportOption=EML", "ExportExtension=EML", "MetadataType=XML");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                Assert.Equal(new[] { "2026/Inbox/Quarterly report.EML", "2026/Inbox/Quarterly report.XML", "2026/Inbox/Quarterly report/Inner mail.EML",
                    "2026/Inbox/Quarterly report/Inner mail/inner.txt", "2026/Inbox/Quarterly report/notes.txt" }, run.Files("archive"));
                Assert.Contains("Subject: Quarterly report", File.ReadAllText(run["archive/2026/Inbox/Quarterly report.EML"]));
                Assert.Contains("Subject: Inner mail", File.ReadAllText(run["archive/2026/Inbox/Quarterly report/Inner mail.EML"]));
                XmlDocument xml = new XmlDocument();
                xml.Load(run["archive/2026/Inbox/Quarterly report.XML"]);
                // The first file element's path attribute is the mail itself, so the metadata
                // records the EML and not an MSG.
                Assert.EndsWith("Quarterly report.EML", xml.SelectSingleNode("//file/@path").Value);
                Assert.Contains("Inner mail.EML: Attachment saved locally.", run.Log);
                // No .msg name reaches the log, showing the nested mail is not saved in MSG form
                // on the side.
                Assert.DoesNotContain("Inner mail.msg", run.Log);
            }
        }

        [Fact]
        public void ConversionProfileVariantArchivesWithXlsMetadataForMailAndAttachments()
        {
            using (AddInRun run = WithReport())
            {
                // A minimal profile with an empty files element, picked in Settings by its name
                // without the .gfi extension.
                run.Write("settings/Profiles/Legal.gfi", "<profile description='Legal archive'><files/></profile>");
                run.Settings("SelectedGfiProfile=Legal", "MetadataType=XLS");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                Assert.True(IsMsg(run["archive/2026/Inbox/Quarterly report.MSG"]));
                Assert.Contains("2026/Inbox/Quarterly report/notes.txt", run.Files("archive"));
                using (FileStream xls = File.OpenRead(run["archive/2026/Inbox/Quarterly report.XLS"]))
                {
                    // XLS metadata: row 0 holds headers with PATH in column 0, row 1 the mail and
                    // row 2 its attachment.
                    var sheet = new HSSFWorkbook(xls).GetSheetAt(0);
                    Assert.Equal("PATH", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.EndsWith("Quarterly report.MSG", sheet.GetRow(1).GetCell(0).StringCellValue);
                    Assert.EndsWith("notes.txt", sheet.GetRow(2).GetCell(0).StringCellValue);
                }
                Assert.Equal("Archived", ((MailItem)run.Folder("Inbox").Items[1]).Categories);
            }
        }

        [Fact]
        public void ArchivedMailIsMovedToTheChosenFolder()
        {
            using (AddInRun run = WithReport())
            {
                // Target folder written in Outlook path form; it matches the directory made by
                // WithReport.
                run.Settings("MoveToEmailFolder=True", @"ArchiveEmailFolder=\\mbox\Archived");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                // The mail leaves Inbox and appears in Archived; Lunch stays.
                Assert.Equal(new[] { "Quarterly report" }, Subjects(run.Folder("Archived")));
                Assert.Equal(new[] { "Lunch" }, Subjects(run.Folder("Inbox")));
                // The log names the target folder in the same form as the setting.
                Assert.Contains(@"E-mail moved to \\mbox\Archived", run.Log);
            }
        }

        [Fact]
        public void ArchivedMailIsDeletedOnlyWhenTheUserSaysYes()
        {
            using (AddInRun run = WithReport())
            {
                run.Settings("DeleteArchivedEmails=True", "DeleteWithConfirmation=True");
                // Any question, text ending in "?", is answered No; every other message gets OK.
                run.Answer = text => text.EndsWith("?") ? "No" : "OK";
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });
                Assert.Contains("Do you want to delete the archived e-mail?", run.Messages);
                // After No, both mails are still in Inbox although the archive files were written.
                Assert.Equal(new[] { "Quarterly report", "Lunch" }, Subjects(run.Folder("Inbox")));

                run.Answer = text => text.EndsWith("?") ? "Yes" : "OK";
                // Same mail archived again and confirmed; its earlier files are still there, so
                // this copy is numbered.
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });
                Assert.Equal(new[] { "Quarterly report" }, Subjects(run.Folder("Deleted Items")));
                // Both runs left an MSG: the first under the plain name and the second with the -1
                // suffix.
                Assert.Equal(new[] { "2026/Inbox/Quarterly report-1.MSG", "2026/Inbox/Quarterly report.MSG" }, run.Files("archive").Where(f => f.EndsWith(".MSG")));
            }
        }

        [Fact]
        public void ArchivedMailIsDeletedWithoutAQuestion()
        {
            using (AddInRun run = WithReport())
            {
                // Without DeleteWithConfirmation the archived mail goes straight to Deleted Items.
                run.Settings("DeleteArchivedEmails=True");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                Assert.Equal(new[] { "Quarterly report" }, Subjects(run.Folder("Deleted Items")));
                // No message ends in "?", so no question was asked.
                Assert.DoesNotContain(run.Messages, m => m.EndsWith("?"));
            }
        }

        [Fact]
        public void ExternalCommandGetsTheSavedMailInsteadOfTheArchive()
        {
            using (AddInRun run = WithReport())
            {
                // A shell script under a .exe name: it writes each argument on its own line to
                // args.txt and copies the file named by its first argument into out.
                string command = run.Write("bin/handover.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + run["out/args.txt"] + "\ncp \"$1\" " + run["out"] + "/\n");
                Directory.CreateDirectory(run["out"]);
                // Marks the script executable; without this the command cannot be started.
                Process.Start("chmod", "+x \"" + command + "\"").WaitForExit();
                // Arguments in order: the saved file's path, the subject and the file type; a
                // subject with a space must arrive as one argument.
                run.Settings("UseCommandline=True", "ProcessExe=" + command, "CommandlineVariables=%PATH% %SUBJECT% %FILETYPE%");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                string[] args = File.ReadAllLines(run["out/args.txt"]);
                // Arguments after the path: the subject whole and the type in upper case.
                Assert.Equal(new[] { "Quarterly report", "MSG" }, args.Skip(1));
                // The mail handed over is saved in the Uploads folder under SharedFolder, not in
                // the archive.
                Assert.Equal(Path.Combine(SharedFolder, "Uploads"), Path.GetDirectoryName(args[0]));
                Assert.True(IsMsg(run["out/" + Path.GetFileName(args[0])]));
                // With the command in use nothing is written as MSG under the archive root.
                Assert.DoesNotContain(run.Files("archive"), f => f.EndsWith(".MSG"));
                // The mail is still marked as archived after a successful handover.
                Assert.Equal("Archived", ((MailItem)run.Folder("Inbox").Items[1]).Categories);
            }
        }

        [Theory]
        [InlineData("none")]
        [InlineData("Legal")]
        public void ExternalCommandIsFoundThroughAnEnvironmentVariableInItsPath(string profile)
        {
            using (AddInRun run = WithReport())
            {
                run.Write("settings/Profiles/Legal.gfi", "<profile description='Legal archive'><files/></profile>");
                string command = run.Write("bin/handover.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + run["out/args.txt"] + "\n");
                Directory.CreateDirectory(run["out"]);
                Process.Start("chmod", "+x \"" + command + "\"").WaitForExit();
                // Sets the variable for the whole test process, so ProcessExe can name the script
                // through it.
                System.Environment.SetEnvironmentVariable("ADDIN_TEST_TOOLS", run["bin"]);
                // The variable stays unexpanded in the setting; the command must still be found,
                // with and without a profile.
                run.Settings("SelectedGfiProfile=" + profile, "UseCommandline=True", "ProcessExe=%ADDIN_TEST_TOOLS%/handover.exe", "CommandlineVariables=%SUBJECT% %FILETYPE%");
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                Assert.Equal(new[] { "Quarterly report", "MSG" }, File.ReadAllLines(run["out/args.txt"]));
                Assert.Equal("Archived", ((MailItem)run.Folder("Inbox").Items[1]).Categories);
            }
        }

        /// <summary>
        /// Covers both failures, a non-zero exit and a file that cannot run, each with and without
        /// a profile.
        /// </summary>
        [Theory]
        [InlineData("none", "#!/bin/sh\nexit 3\n", true)]
        [InlineData("Legal", "#!/bin/sh\nexit 3\n", true)]
        [InlineData("none", "not a program", false)]
        [InlineData("Legal", "not a program", false)]
        public void MailIsNotDeletedWhenTheExternalCommandFails(string profile, string program, bool executable)
        {
            using (AddInRun run = WithReport())
            {
                run.Write("settings/Profiles/Legal.gfi", "<profile description='Legal archive'><files/></profile>");
                string command = run.Write("bin/handover.exe", program);
                if (executable)
                    Process.Start("chmod", "+x \"" + command + "\"").WaitForExit();
                // Deletion is switched on so the test can show that a failed command keeps the
                // mail in place.
                run.Settings("SelectedGfiProfile=" + profile, "UseCommandline=True", "ProcessExe=" + command, "CommandlineVariables=%PATH%", "DeleteArchivedEmails=True");
                string uploads = Path.Combine(SharedFolder, "Uploads");
                // Snapshot of Uploads before the run, so only files this run left are removed
                // afterwards; the folder may not exist yet.
                string[] before = Directory.Exists(uploads) ? Directory.GetFiles(uploads) : new string[0];
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });
                // The saved mail that was not handed over stays in the shared uploads folder.
                foreach (string left in Directory.GetFiles(uploads).Except(before))
                    File.Delete(left);

                // Both mails stay in Inbox and Deleted Items stays empty despite
                // DeleteArchivedEmails.
                Assert.Equal(new[] { "Quarterly report", "Lunch" }, Subjects(run.Folder("Inbox")));
                Assert.Empty(Subjects(run.Folder("Deleted Items")));
                // Only the licence message appears; a failed command shows no summary box.
                Assert.Equal(new[] { Licence }, run.Messages);
                // The log records the failure as a quoted Error field followed by the quoted
                // subject.
                Assert.Contains("\"Error\";\"Quarterly report\";", run.Log);
            }
        }

        [Fact]
        public void NameClashGetsANumberForTheMailItsAttachmentsAndMetadata()
        {
            using (AddInRun run = WithReport())
            {
                run.Settings();
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });
                // Archiving the same mail a second time makes every name clash with the first
                // run's files.
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                string[] files = run.Files("archive/2026/Inbox");
                Assert.Contains("Quarterly report-1.MSG", files);
                Assert.Contains("Quarterly report-1.CSV", files);
                // The suffix applies to the attachment folder as well, not only to the mail and
                // its metadata.
                Assert.Contains("Quarterly report-1/notes.txt", files);
                Assert.Contains("Quarterly report.MSG", files);
                // The numbered metadata file points at the numbered MSG, with the closing quote
                // ruling out a longer match.
                Assert.Contains("Quarterly report-1.MSG\"", File.ReadAllText(run["archive/2026/Inbox/Quarterly report-1.CSV"]));
            }
        }

        [Fact]
        public void TooLongPathIsShortenedBelowTheArchiveRoot()
        {
            using (AddInRun run = new AddInRun())
            {
                // A subject of 305 characters makes the archive path far too long.
                run.AddMail("Inbox", "long.eml", Mail("Long " + new string('x', 300)));
                run.Settings();
                run.Run("Inbox", "ArchiveSelection", new[] { 1 });

                string msg = run.Files("archive/2026/Inbox").Single(f => f.EndsWith(".MSG"));
                Assert.StartsWith("Long xxx", msg);
                // The full path ends up under 260 characters while the name keeps its beginning.
                Assert.True(Path.Combine(run["archive"], "2026", "Inbox", msg).Length < 260);
                Assert.True(IsMsg(run["archive/2026/Inbox/" + msg]));
            }
        }

        [Fact]
        public void FolderTreeIsGatheredAndItsFirstMailArchivedUnlicensed()
        {
            using (AddInRun run = WithReport())
            {
                // Adds a subfolder holding one mail, so the tree under Inbox holds three mails.
                run.AddMail("Inbox/Projects", "c.eml", Mail("Project plan"));
                // %OL PATH% makes the destination mirror the Outlook folder path instead of year
                // and folder.
                run.Settings(@"DestinationPathFolder=%OL PATH%");
                // Folder command: no items are selected and the folder tree is gathered instead.
                run.Run("Inbox", "ArchiveFolder", new int[0]);

                Assert.Equal(Licence, run.Messages[0]);
                // Three gathered, one archived, two left because the run is unlicensed.
                Assert.StartsWith("1/3 e-mail(s) copied. Not copied: 2", run.Messages[1]);
                Assert.Contains("Inbox/Quarterly report.MSG", run.Files("archive"));
            }
        }

        [Fact]
        public void SelectedAttachmentIsArchivedWithItsMetadata()
        {
            using (AddInRun run = WithReport())
            {
                run.Settings();
                run.Run("Inbox", "ArchiveAttachments", new[] { 1 }, true);

                // The attachment keeps its own name, and its metadata file takes the attachment's
                // base name.
                Assert.Equal(new[] { "2026/Inbox/notes.CSV", "2026/Inbox/notes.txt" }, run.Files("archive"));
                Assert.Equal("Some notes.", File.ReadAllText(run["archive/2026/Inbox/notes.txt"]));
                // The row names the attachment, then the subject of the mail it came from.
                Assert.Contains("notes.txt\",\"Quarterly report\"", File.ReadAllText(run["archive/2026/Inbox/notes.CSV"]));
                // Report has two attachments; the licence limit lets one through.
                Assert.Equal(new[] { Licence, "1/2 attachment(s) copied. Not copied: 1" }, run.Messages);
            }
        }

        [Fact]
        public void AlfrescoExportDropsEmlFilesWithTemplateMetadataAndNumbersClashes()
        {
            using (AddInRun run = WithReport())
            {
                // The template goes into the user's Personal folder, which other runs share, so
                // its name is made unique from this run's root folder name.
                string template = "addin-tests-" + Path.GetFileName(run.Root);
                // The template maps metadata names to placeholders: the sender and a date built
                // from year, month and day parts.
                run.Put(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "EmailArchiver", "Templates", template + ".XML"),
                    "<EMailArchiver_XML_Template><type>cm:content</type><name>Mail</name><metadatas>" +
                    "<metadata name='em:from' type='Text' value='%FROM%'/><metadata name='em:sent' type='Datetime' value='%YEAR%-%MONTH2%-%DAY2%'/>" +
                    "</metadatas></EMailArchiver_XML_Template>");
                // Settings for the export command: EML files are dropped under the batch folder in
                // a year folder named by subject, with a log of their own.
                run.Put(AlfrescoSettingsFile, "<alfrescoConfigSettings CreateAlfrescoBatch='True' ExportOption='MSG' ExportExtension='EML' BatchProcessingFolder='" + run["alf"] +
                    "' RootArchiveFolderMSG='/Sites/mail' DestinationPathFolderMSG='%YEAR%' DestinationPathFilenameMSG='%SUBJECT%' TemplateMSG='" + template +
                    "' CreateLog='True' DestinationLogFolder='" + run["log"] + "' DestinationLogFilename='alf.txt'/>");
                run.Settings();
                run.Run("Inbox", "ExportToAlfresco", new[] { 1, 2 });
                // Items 1 and 2 are selected twice; the unlicensed limit keeps Lunch out both
                // times, and the second run clashes with the first.
                run.Run("Inbox", "ExportToAlfresco", new[] { 1, 2 });

                // Only Report's files appear, once under the plain name and once numbered -1, each
                // with its XML beside it.
                Assert.Equal(new[] { "2026/Quarterly report-1.EML", "2026/Quarterly report-1.XML", "2026/Quarterly report.EML", "2026/Quarterly report.XML" }, run.Files("alf"));
                XmlDocument xml = new XmlDocument();
                xml.Load(run["alf/2026/Quarterly report-1.XML"]);
                // FILE_PATH holds the full path of the dropped EML.
                Assert.Equal(run["alf/2026/Quarterly report-1.EML"], xml.SelectSingleNode("/MESSAGE_SETTINGS/FILE_PATH").InnerText);
                Assert.Equal("2026/Quarterly report.EML", xml.SelectSingleNode("/MESSAGE_SETTINGS/MSG_FILE_PATH").InnerText);
                // %FROM% became the bare sender address.
                Assert.Equal("alice@example.com", xml.SelectSingleNode("//MSG_METADATA/metadata[@name='em:from']/@value").Value);
                // A Datetime metadata value is written with a time part and milliseconds added to
                // the template's date.
                Assert.Equal("2026-03-02T00:00:00.000", xml.SelectSingleNode("//MSG_METADATA/metadata[@name='em:sent']/@value").Value);
                Assert.Contains("Quarterly report-1.EML\";Saved for Alfresco.", File.ReadAllText(run["log/alf.txt"]));
                // Messages may repeat across the two runs, but the licence text is the only
                // distinct one.
                Assert.Equal(new[] { Licence }, run.Messages.Distinct());
            }
        }

        [Fact]
        public void UnlicensedRunShowsTheMessageAndArchivesOnlyTheFirstMail()
        {
            using (AddInRun run = WithReport())
            {
                run.Settings();
                // Lunch is selected first, so it is the mail the licence limit lets through
                // although it is item 2.
                run.Run("Inbox", "ArchiveSelection", new[] { 2, 1 });

                Assert.Equal(Licence, run.Messages[0]);
                Assert.StartsWith("1/2 e-mail(s) copied. Not copied: 1", run.Messages[1]);
                Assert.Equal(new[] { "2026/Inbox/Lunch.CSV", "2026/Inbox/Lunch.MSG" }, run.Files("archive"));
                // Folder order is unchanged: Report stays unmarked and only Lunch is categorised.
                Assert.Equal(new string[] { null, "Archived" }, run.Folder("Inbox").Items.Cast<MailItem>().Select(m => m.Categories));
            }
        }
    }
}
