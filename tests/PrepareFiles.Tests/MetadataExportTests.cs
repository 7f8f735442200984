/*
 * Exports mail metadata to XLS, CSV and XML through PrepareFiles and reads the results back. With
 * CreateSingleMetadata on, each export writes the file it is given and leaves the metadata folder
 * empty. With it off, rows go into a shared file named metadata in DestinationMetadataFolder,
 * which later exports add to. Read turns both spreadsheet formats into rows of '|'-joined cells,
 * so one set of expectations fits XLS and CSV alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>Metadata exported to .xls, .csv and .xml: a file per mail, or a shared file that exports add to.</summary>
    public class MetadataExportTests
    {
        /// <summary>A mail's metadata, filled as PrepareFiles.SaveEmailsLocal.cs fills it for an archived message.</summary>
        static Metadata Mail(string subject, string from, string path, int counter)
        {
            Metadata m = new Metadata();
            m.Subject.Value = subject;
            m.From.Value = from;
            m.Extension.Value = m.FileType.Value = "MSG";
            m.Counter.Value = counter.ToString();
            m.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
            m.FileName.Value = Path.GetFileNameWithoutExtension(path);
            m.Path.Value = path;
            return m;
        }

        static ProcessingSettings Settings(string folder, string type, bool single, params string[] variables)
        {
            return new ProcessingSettings { DestinationMetadataFolder = folder, DestinationMetadataFilename = "metadata", MetadataType = type, CreateSingleMetadata = single, MetadataVariables = variables.ToList() };
        }

        /// <summary>Exports as the archiving code does for the settings' MetadataType.</summary>
        static void Export(ProcessingSettings settings, string singleFile, params Metadata[] metas)
        {
            // XML has its own exporter; XLS and CSV share one, and the last argument chooses CSV.
            if (settings.MetadataType == "XML") PrepareFiles.ExportMetadataFileAsXml(settings, metas.ToList(), singleFile);
            else PrepareFiles.ExportMetadataAsExcelFile(settings, metas.ToList(), singleFile, settings.MetadataType == "CSV");
        }

        /// <summary>The rows of a .xls (first sheet) or .csv file, cells joined with '|', "" for an empty cell.</summary>
        static IEnumerable<string> Read(string path)
        {
            // Each match is a quoted field, with doubled quotes inside, or an empty spot between
            // commas or at a line end. Group 1 is empty for the latter, then the doubling is
            // undone. For example, "x",,"y" reads as x||y.
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllLines(path).Select(l => string.Join("|", Regex.Matches(l, "\"((?:[^\"]|\"\")*)\"|(?<=^|,)(?=,|$)").Cast<Match>()
                    .Select(m => m.Groups[1].Value.Replace("\"\"", "\""))));
            using (FileStream s = File.OpenRead(path))
            {
                ISheet sheet = new HSSFWorkbook(s).GetSheetAt(0);
                IEnumerable<int> rows = Enumerable.Range(0, sheet.LastRowNum + 1);
                // The width is the longest row's cell count, so shorter rows are padded, and a
                // missing row or cell reads as an empty string.
                int width = rows.Max(r => (int)(sheet.GetRow(r)?.LastCellNum ?? 0));
                return rows.Select(r => string.Join("|", Enumerable.Range(0, width).Select(c => sheet.GetRow(r)?.GetCell(c)?.StringCellValue ?? ""))).ToList();
            }
        }

        [Theory]
        [InlineData("XLS", true)]
        [InlineData("CSV", true)]
        [InlineData("XLS", false)]
        public void OneFilePerMailHasAHeaderAndARowPerMetadata(string type, bool header)
        {
            using (TempFolder t = new TempFolder())
            {
                ProcessingSettings settings = Settings(t["shared"], type, true, "SUBJECT", "FROM", "PATH", "TYPE");
                settings.AddColumnHeader = header;
                // The target already exists with other content, so the assertions show it is
                // replaced.
                string file = t.Write("archive/Offer." + type, "old");

                // The first subject holds a comma and quotes, which CSV must quote and escape.
                Export(settings, file, Mail("Offer, \"final\"", "ann@example.com", "/archive/Offer.msg", 1), Mail("Price list", "ann@example.com", "/archive/Offer/price.xlsx", 1));

                // Columns in the order of Metadata's properties; a file already there is replaced.
                Assert.Equal(new[] { "PATH|TYPE|SUBJECT|FROM", "/archive/Offer.msg|MSG|Offer, \"final\"|ann@example.com", "/archive/Offer/price.xlsx|MSG|Price list|ann@example.com" }, Read(file));
                if (type == "XLS")
                    using (FileStream s = File.OpenRead(file)) Assert.Equal(!header, new HSSFWorkbook(s).GetSheetAt(0).GetRow(0).ZeroHeight);
                Assert.Empty(Directory.GetFiles(t["shared"]));
            }
        }

        [Fact]
        public void XmlHoldsADocumentPerExportAndTheSharedFileCollectsThem()
        {
            using (TempFolder t = new TempFolder())
            {
                string single = t.Write("archive/Offer.XML", "");
                Metadata msg = Mail("Offer", "ann@example.com", "/archive/Offer.msg", 4), att = Mail("Offer", "ann@example.com", "/archive/Offer/price.xlsx", 4);
                // The attachment gets a different file type, so the files list shows which entry
                // carries which.
                att.FileType.Value = "ATTACHMENT";

                Export(Settings(t["shared"], "XML", true, "PATH", "FILETYPE", "SUBJECT", "FROM", "COUNTER"), single, msg, att);

                // An export writes one document element, with a file entry per metadata and the
                // first metadata's variables.
                XmlNode document = TempFolder.LoadXml(single).SelectSingleNode("/documents/document");
                Assert.Equal(new[] { "MSG|/archive/Offer.msg", "ATTACHMENT|/archive/Offer/price.xlsx" },
                    document.SelectNodes("files/file").Cast<XmlElement>().Select(f => f.GetAttribute("filetype") + "|" + f.GetAttribute("path")));
                // The first mail's variables, less PATH and FILETYPE, which the files carry.
                Assert.Equal(new[] { "COUNTER=4", "SUBJECT=Offer", "FROM=ann@example.com" },
                    document.SelectNodes("metadata/variable").Cast<XmlElement>().Select(v => v.GetAttribute("name") + "=" + v.GetAttribute("value")));

                ProcessingSettings shared = Settings(t["shared"], "XML", false, "SUBJECT");
                // Two exports with only SUBJECT each add a document to shared/metadata.xml, so the
                // values appear in export order.
                Export(shared, single, msg);
                Export(shared, single, Mail("Reply", "bob@example.com", "/archive/Reply.msg", 5));

                Assert.Equal(new[] { "Offer", "Reply" }, TempFolder.LoadXml(t["shared/metadata.xml"]).SelectNodes("document/metadata/variable/@value").Cast<XmlNode>().Select(a => a.Value));
            }
        }

        /// <summary>Fails with ExportMetadataAsExcelFile as it was: the new column went in before the last existing one.</summary>
        [Theory]
        [InlineData("XLS")]
        [InlineData("CSV")]
        public void SharedFileGetsRowsBelowAndNewVariablesAsColumnsAfterTheExistingOnes(string type)
        {
            using (TempFolder t = new TempFolder())
            {
                Export(Settings(t.Root, type, false, "SUBJECT", "FROM"), t["Offer." + type], Mail("Offer", "ann@example.com", "/a/Offer.msg", 1));
                // The second export also asks for COUNTER, which becomes a third column after
                // SUBJECT and FROM, and the earlier row gets an empty cell there.
                Export(Settings(t.Root, type, false, "SUBJECT", "FROM", "COUNTER"), t["Reply." + type], Mail("Reply", "bob@example.com", "/a/Reply.msg", 2));

                // The shared file's extension is lower case, whatever the case of the type.
                Assert.Equal(new[] { "SUBJECT|FROM|COUNTER", "Offer|ann@example.com|", "Reply|bob@example.com|2" }, Read(t["metadata." + type.ToLower()]));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SharedFileWithOtherColumnsIsBackedUpOrKeepsThem(bool makeBackup)
        {
            using (TempFolder t = new TempFolder())
            {
                Export(Settings(t.Root, "XLS", false, "SUBJECT", "FROM"), t["Offer.XLS"], Mail("Offer", "ann@example.com", "/a/Offer.msg", 1));
                // This export drops FROM and adds COUNTER, so its columns no longer match those of
                // the existing file.
                ProcessingSettings settings = Settings(t.Root, "XLS", false, "SUBJECT", "COUNTER");
                settings.MakeBackupExcel = makeBackup;

                Export(settings, t["Reply.XLS"], Mail("Reply", "bob@example.com", "/a/Reply.msg", 2));

                string[] backups = Directory.GetFiles(t.Root, "metadata.xls_*.bak");
                if (makeBackup)
                {
                    // With backups on, the old content survives whole in one .bak file and
                    // metadata.xls starts over.
                    Assert.Equal(new[] { "SUBJECT|FROM", "Offer|ann@example.com" }, Read(backups.Single()));
                    // A fresh sheet, its columns in Metadata's order as for a new file.
                    Assert.Equal(new[] { "COUNTER|SUBJECT", "2|Reply" }, Read(t["metadata.xls"]));
                }
                else
                {
                    Assert.Empty(backups);
                    // Without a backup the old columns stay, COUNTER is added after them, and the
                    // Reply row leaves FROM empty.
                    Assert.Equal(new[] { "SUBJECT|FROM|COUNTER", "Offer|ann@example.com|", "Reply||2" }, Read(t["metadata.xls"]));
                }
            }
        }
    }
}
