using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>
    /// P3/P4: the PDF name offered for one mail or attachment; names shortened to fit MAX_PATH. In
    /// the collection of the other tests with dialogs, since a timer looks through all open forms.
    /// </summary>
    [Collection("Dialogs")]
    public class FileNameTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancellingTheSaveAsDialogLeavesTheCounterAsItWas(bool attachment)
        {
            using (TempFolder t = new TempFolder())
            {
                t.Write("mbox/Inbox/01.eml", "From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Offer\r\nDate: Mon, 02 Mar 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\n" +
                    "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nHello.\r\n--b\r\nContent-Type: text/plain; name=\"notes.txt\"\r\n" +
                    "Content-Disposition: attachment; filename=\"notes.txt\"\r\n\r\nSome notes.\r\n--b--\r\n");
                Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
                outlook.LoadMailbox(t["mbox"], Environment.UserName + "@localhost");
                Folder inbox = (Folder)outlook.ActiveExplorer().CurrentFolder;
                MailItem mail = (MailItem)inbox.Items[1];
                outlook.ActiveExplorer().AddToSelection(mail);
                PrepareFiles.OutlookApp = outlook;
                ProcessingSettings settings = new ProcessingSettings { Counter = 5, MessagePDFConversionFilename = "%SUBJECT% %COUNTER%", AttachmentPDFConversionFilename = "%ATT FILENAME% %COUNTER%" };
                bool asked = false;
                using (Timer timer = new Timer { Interval = 50 })
                {
                    // The user cancels the Save As dialog and agrees to any message.
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray())
                        {
                            asked |= form.Text == "Save As";
                            form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == (form.Text == "Save As" ? "Cancel" : "OK"))?.PerformClick();
                        }
                    };
                    timer.Start();
                    if (attachment)
                        PrepareDropFileForBatchProcessing.ConvertAttachmentsToPDF(new List<Attachment> { mail.Attachments[1] }, inbox, settings, t["config.xml"]);
                    else
                        PrepareDropFileForBatchProcessing.ArchiveEmailSelection(false, inbox, null, outlook, settings, true, "PDF", t["config.xml"]);
                }

                Assert.True(asked);
                Assert.Equal(5, settings.Counter);
            }
        }

        /// <summary>Three levels of 200 characters: the last cut to one character is not enough, so the one before it is cut too.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ALevelCutShortStaysShortWhileTheLevelBeforeItIsCut(bool alfresco)
        {
            string root = "/r", a = new string('a', 200), b = new string('b', 200), c = new string('c', 200);
            string path = root + "\\" + a + "\\" + b + "\\" + c + ".pdf";

            string reduced = alfresco ? AlfrescoExport.ReduceFilePath(root, path) : Utils.ReduceFilePath(root, path);

            Assert.Equal(root + "\\" + a + "\\" + b.Substring(0, 49) + "\\c.pdf", reduced);
        }
    }
}
