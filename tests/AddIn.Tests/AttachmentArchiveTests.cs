using System.Diagnostics;
using System.IO;
using Xunit;
using static AddIn.Tests.AddInRun;

namespace AddIn.Tests
{
    /// <summary>
    /// P5, the selected attachments archived through the add-in's start: the attachment beside its
    /// metadata file, and handed to the external command.
    /// </summary>
    public class AttachmentArchiveTests
    {
        [Theory]
        [InlineData("none")]
        [InlineData("Legal")]
        public void P5_AttachmentOfTheMetadataTypeIsArchivedBesideItsMetadata(string profile)
        {
            using (AddInRun run = new AddInRun())
            {
                run.AddMail("Inbox", "a.eml", Mail("Prices", "Alice <alice@example.com>", TextFile("prices.CSV", "item,price")));
                run.Write("settings/Profiles/Legal.gfi", "<profile description='Legal archive'><files/></profile>");
                run.Settings("SelectedGfiProfile=" + profile);
                run.Run("Inbox", "ArchiveAttachments", new[] { 1 }, true);

                Assert.Equal(new[] { "2026/Inbox/prices.CSV", "2026/Inbox/prices.PDF.CSV" }, run.Files("archive"));
                Assert.Equal("item,price", File.ReadAllText(run["archive/2026/Inbox/prices.CSV"]).TrimEnd());
                Assert.Contains("prices.CSV\",\"Prices\"", File.ReadAllText(run["archive/2026/Inbox/prices.PDF.CSV"]));
            }
        }
    }
}
