using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using PrepareFilesForProcessing;
using Xunit;

namespace AddIn.Tests
{
    /// <summary>P9: the Alfresco drop folder export (AlfrescoExport with AlfProcessingSettings).</summary>
    public class AlfrescoExportTests
    {
        [Fact]
        public void CounterInTheNameTemplateNumbersTheFilesAlsoWithoutASettingsFile()
        {
            using (AddInRun run = new AddInRun().AddMail("Inbox", "a.eml", AddInRun.Mail("Quarterly report")))
            {
                // The settings come from the caller; no alfrescoConfigSettings.XML holds the counters.
                run.Put(AddInRun.AlfrescoSettingsFile, "");
                File.Delete(AddInRun.AlfrescoSettingsFile);
                Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
                outlook.LoadMailbox(run["mbox"], System.Environment.UserName + "@localhost");
                PrepareFiles.OutlookApp = outlook;
                AlfProcessingSettings settings = new AlfProcessingSettings { ExportOption = "MSG", ExportExtension = "MSG", BatchProcessingFolder = run["alf"],
                    RootArchiveFolderMSG = "/Sites/mail", DestinationPathFilenameMSG = "Mail %COUNTER%", TemplateMSG = "Mail" };

                for (int i = 0; i < 2; i++)
                {
                    Folder inbox = (Folder)outlook.ActiveExplorer().CurrentFolder;
                    new AlfrescoExport(settings, inbox.Items.Cast<MailItem>().ToList(), null, inbox, false, false);
                }

                string[] files = run.Files("alf");
                Assert.Equal(4, files.Length);
                Assert.All(files, f => Assert.Matches(new Regex(@"^Mail \d+\.(MSG|XML)$"), f));
            }
        }
    }
}
