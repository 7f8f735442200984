/*
 * Runs the ArchiveAttachments command on a single-mail mailbox built by each test and checks where
 * the attachment and its metadata land, or what the external command receives and what is left
 * after it fails to start.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static AddIn.Tests.AddInRun;

namespace AddIn.Tests
{
    /// <summary>
    /// The selected attachments archived through the add-in's start: the attachment beside its
    /// metadata file, and handed to the external command.
    /// </summary>
    public class AttachmentArchiveTests
    {
        [Theory]
        [InlineData("none")]
        [InlineData("Legal")]
        public void AttachmentOfTheMetadataTypeIsArchivedBesideItsMetadata(string profile)
        {
            using (AddInRun run = new AddInRun())
            {
                // The attachment's CSV extension is the same as the metadata type.
                run.AddMail("Inbox", "a.eml", Mail("Prices", "Alice <alice@example.com>", TextFile("prices.CSV", "item,price")));
                run.Write("settings/Profiles/Legal.gfi", "<profile description='Legal archive'><files/></profile>");
                // "none" means no profile; "Legal" picks the profile file written just above.
                run.Settings("SelectedGfiProfile=" + profile);
                run.Run("Inbox", "ArchiveAttachments", new[] { 1 }, true);

                // The attachment keeps prices.CSV, so the metadata file takes another name,
                // prices.PDF.CSV, and neither overwrites the other.
                Assert.Equal(new[] { "2026/Inbox/prices.CSV", "2026/Inbox/prices.PDF.CSV" }, run.Files("archive"));
                // TrimEnd allows a trailing line break after the saved content.
                Assert.Equal("item,price", File.ReadAllText(run["archive/2026/Inbox/prices.CSV"]).TrimEnd());
                Assert.Contains("prices.CSV\",\"Prices\"", File.ReadAllText(run["archive/2026/Inbox/prices.PDF.CSV"]));
            }
        }

        [Fact]
        public void ExternalCommandGetsTheSubjectAsOneArgumentEvenWithPlaceholdersInIt()
        {
            using (AddInRun run = new AddInRun())
            {
                // The subject contains placeholder names, which must reach the command as plain
                // text.
                run.AddMail("Inbox", "a.eml", Mail("Sign %ATTACHMENT NAMES% by %DAY%", "Alice <alice@example.com>", TextFile("price list.txt", "Prices.")));
                string command = run.Write("bin/handover.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + run["out/args.txt"] + "\n");
                Directory.CreateDirectory(run["out"]);
                Process.Start("chmod", "+x \"" + command + "\"").WaitForExit();
                run.Settings("UseCommandline=True", "ProcessExe=" + command, "CommandlineVariables=%SUBJECT% %FILETYPE%");
                run.Run("Inbox", "ArchiveAttachments", new[] { 1 }, true);

                // The subject arrives as one argument with its placeholders left unexpanded; the
                // type is the attachment's extension in upper case.
                Assert.Equal(new[] { "Sign %ATTACHMENT NAMES% by %DAY%", "TXT" }, File.ReadAllLines(run["out/args.txt"]));
            }
        }

        [Fact]
        public void ExternalCommandThatCannotStartIsLoggedAndTheRunCarriesOn()
        {
            using (AddInRun run = new AddInRun())
            {
                run.AddMail("Inbox", "a.eml", Mail("Prices", "Alice <alice@example.com>", TextFile("notes.txt", "Notes.")));
                // Not made executable: the program cannot be started.
                string command = run.Write("bin/handover.exe", "#!/bin/sh\n");
                // Only the path is passed, but the program never runs because it is not
                // executable.
                run.Settings("UseCommandline=True", "ProcessExe=" + command, "CommandlineVariables=%PATH%");
                run.Run("Inbox", "ArchiveAttachments", new[] { 1 }, true);

                // The log line quotes the attachment name and then gives the error text.
                Assert.Contains("\"notes.txt\";Error running the command;", run.Log);
                // The saved copy and its metadata file are cleared up as after any command.
                Assert.Empty(run.Files("archive"));
            }
        }
    }
}
