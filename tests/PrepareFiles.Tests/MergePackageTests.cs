/*
 * Builds a merge package the way the merge code does, opens the archive and loads it back. It
 * checks that every file the bookmarks and profile options point to travels inside the package and
 * is unpacked on load. PmtXml writes the bookmark tree and PMSControl.SaveXml adds the profile's
 * options to the same document. A copy of the cover page gets its subject filled in, and PmtX
 * writes the archive and later loads it. The PmtX instance is disposed only after the unpacked
 * files have been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using PDFMergeCli;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>
    /// The PMTX package of a merge: bookmark tree (PmtXml), the profile's merge options
    /// (PMSControl) and the archive (PmtX), built as PrepareFiles.MergePdfAndCommandLine.cs builds it
    /// and read back.
    /// </summary>
    public class MergePackageTests
    {
        // PmtX is internal to the library: its public members are called through reflection.
        static readonly Type PmtX = typeof(PMSControl).Assembly.GetType("PDFMergeCli.PmtX", true);

        /// <summary>
        /// An empty path marks a section that only groups its children.
        /// </summary>
        static Bookmark Mark(string name, string path, params Bookmark[] children)
        {
            return new Bookmark(name, path, children.ToList());
        }

        [Fact]
        public void MergePackageHoldsTheFilesTheBookmarksAndTheProfileOptions()
        {
            using (TempFolder t = new TempFolder())
            {
                string mail = t.Write("saved/1.pdf", "mail"), cover = t.Write("profile/cover.docx", "");
                // The cover must be a real Word document, because Aspose.Words opens it to replace
                // %SUBJECT%.
                using (WordprocessingDocument d = WordprocessingDocument.Create(cover, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    d.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Merged: %SUBJECT%")))));
                ProcessingSettings settings = new ProcessingSettings { PmsControl = new PMSControl() };
                settings.PmsControl.Load(t.Write("profile/Merge.gfi", "<profile description='Merged mails' DateFormat='yyyy-MM-dd' TimeFormat='HH:mm'>" +
                    "<underlay file='" + t.Write("profile/back.pdf", "underlay") + "'/><overlay file='" + t.Write("profile/stamp.pdf", "overlay") + "'/>" +
                    "<CoverPage UseCoverPage='yes' CoverPageFile='" + cover + "' UseCoverPageOverlay='yes' CoverPageOverlayFile='" + t.Write("profile/cover-stamp.pdf", "cover overlay") + "'/>" +
                    "<TOC EnableToc='yes' TocTitle='Contents of %FILENAME% on %DATE%' TocTemplate='" + t.Write("profile/Std.toc", "toc") + "'/></profile>"));
                // The root bookmark is empty, and Offer and Offer again point to the same file.
                Bookmark tree = Mark("", "", Mark("Offer", mail),
                    Mark("Attachments", "", Mark("price.xlsx", t.Write("saved/2.pdf", "first attachment")), Mark("terms.docx", t.Write("saved/3.pdf", "second attachment"))),
                    Mark("Offer again", mail));
                string pmtx = t["Offer.pmtx"], merged = t["out/Offer.pdf"];

                // PrepareFiles.MergePdfAndCommandLine.cs: the tree, the profile's options, the cover page
                // filled in a copy, then the package.
                XmlDocument doc = PmtXml.SaveXml(t["merge.xml"], tree, merged, "Offer and attachments");
                settings.PmsControl.SaveXml(doc.DocumentElement);
                doc.Save(t["merge.xml"]);
                XmlElement coverPage = doc.DocumentElement["CoverPage"];
                string coverCopy = Path.ChangeExtension(Path.GetTempFileName(), ".docx");
                Aspose.Words.Document coverDoc = new Aspose.Words.Document(coverPage.GetAttribute("CoverPageFile"));
                coverDoc.Range.Replace("%SUBJECT%", "Offer", false, false);
                coverDoc.Save(coverCopy);
                // The package must take the filled copy instead of the profile's own cover.
                coverPage.Attributes["CoverPageFile"].Value = coverCopy;
                object pmtX = Activator.CreateInstance(PmtX);
                PmtX.GetMethod("SavePmtX").Invoke(pmtX, new object[] { pmtx, doc, false });
                // The copy is deleted before the archive is read, so a cover found after loading
                // can only come from the package.
                File.Delete(coverCopy);

                using (ZipArchive zip = ZipFile.OpenRead(pmtx))
                {
                    // Underlay 1, overlay 2, the bookmarked files in tree order (a file bookmarked
                    // twice is stored once), the cover overlay; the cover and template by name.
                    Assert.Equal(new[] { "document.pmt", "1.pdf", "2.pdf", "3.pdf", "4.pdf", "5.pdf", "6.pdf", Path.GetFileName(coverCopy), "Std.toc" }.OrderBy(n => n),
                        zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                    // After underlay 1, overlay 2 and the mail 3, price.xlsx's file is the fourth
                    // distinct file, so it is stored as 4.pdf.
                    Assert.Equal("first attachment", new StreamReader(zip.GetEntry("4.pdf").Open()).ReadToEnd());
                }

                XmlDocument loaded = new XmlDocument();
                loaded.LoadXml((string)PmtX.GetMethod("LoadPmtX").Invoke(pmtX, new object[] { pmtx }));
                using ((IDisposable)pmtX)
                {
                    XmlElement root = loaded.DocumentElement;
                    Assert.Equal(("Offer and attachments", merged, "yyyy-MM-dd", "HH:mm"), (root.GetAttribute("Bookmark"), root.GetAttribute("FileName"), root.GetAttribute("DateFormat"), root.GetAttribute("TimeFormat")));
                    // Each bookmark points at its file, unpacked.
                    Assert.Equal(new[] { "Offer|no|mail", "Attachments|yes|", "price.xlsx|no|first attachment", "terms.docx|no|second attachment", "Offer again|no|mail" },
                        root.SelectNodes("//PDF_File[@Section]").Cast<XmlElement>().Select(e => e.GetAttribute("Bookmark") + "|" + e.GetAttribute("Section") + "|" +
                            (e.GetAttribute("FileName").Length > 0 ? File.ReadAllText(e.GetAttribute("FileName")) : "")));
                    foreach (var (element, attribute, text) in new[] {
                        ("underlay", "file", "underlay"), ("overlay", "file", "overlay"), ("CoverPage", "CoverPageOverlayFile", "cover overlay"), ("TOC", "TocTemplate", "toc") })
                        Assert.Equal(text, File.ReadAllText(root[element].GetAttribute(attribute)));
                    string coverFile = root["CoverPage"].GetAttribute("CoverPageFile");
                    Assert.True(File.Exists(coverFile) && coverFile.EndsWith(Path.GetFileName(coverCopy)));
                    // %FILENAME% becomes the merged file's name without extension, here Offer, and
                    // %DATE% becomes today in the profile's DateFormat.
                    Assert.Equal("Contents of Offer on " + DateTime.Now.ToString("yyyy-MM-dd"), root["TOC"].GetAttribute("TocTitle"));
                }
            }
        }
    }
}
