/*
 * Exercises export of a conversion profile to a .gfix archive and its import under a new name.
 * WriteProfile builds a profile whose roles name ids in its <files> list. CreateGfixProfile packs
 * the profile with each file it names. Import runs OpenGfixProfile while a WinForms timer answers
 * any CustomAsk question, and returns the imported profile root. The tests then check where each
 * component lands, how a clash of names is settled, that an older profile of the same name is
 * replaced, that packing leaves no temporary files, and that entries with parent-folder paths are
 * not written into the profiles folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// One test at a time: PackingAFileWithItsProfileLeavesNoTemporaryFiles looks at the whole temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>A conversion profile exported with its components as a .gfix and imported under a new name.</summary>
    public class ProfileTests
    {
        /// <summary>
        /// Folder that holds the components, both inside the archive and next to the imported
        /// profile; every expected component path below is built from it.
        /// </summary>
        const string Components = "$gfi_components$";

        /// <summary>A profile as the profile editor keeps it: each role names the id of a &lt;files&gt; entry.</summary>
        static string WriteProfile(TempFolder t, string roles, params (string id, string path)[] files)
        {
            return t.Write("src/Legal.gfi", "<profile description='Legal archive' DateFormat='yyyy-MM-dd'>" + roles + "<files>" +
                string.Concat(files.Select(f => "<file id='" + f.id + "' path='" + f.path + "'/>")) + "</files></profile>");
        }

        /// <summary>
        /// Imports while a timer on this thread plays the user: when CustomAsk shows, it clicks the
        /// named button, or closes the form from its title bar (button null).
        /// </summary>
        static (XmlElement profile, bool asked) Import(string profiles, string gfix, string newName, string button)
        {
            // Set only inside the tick handler. A WinForms timer ticks on this thread only while
            // messages are pumped, such as while a modal CustomAsk is shown, so if OpenGfixProfile
            // never shows one the flag stays false.
            bool asked = false;
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Only a visible CustomAsk counts, so a form that is still being created or is
                    // already closed is skipped until a later tick.
                    CustomAsk ask = Application.OpenForms.OfType<CustomAsk>().FirstOrDefault(f => f.Visible);
                    if (ask == null) return;
                    // Stopping first means the timer answers only the first question of an import;
                    // a later question in the same import gets no answer from it.
                    timer.Stop();
                    asked = true;
                    // Close() from code acts like the title-bar close. Otherwise the button is
                    // looked up by name among the form's direct controls and must exist exactly
                    // once, or Single() throws.
                    if (button == null) ask.Close();
                    else ((Button)ask.Controls.Find(button, false).Single()).PerformClick();
                };
                timer.Start();
                // The timer is started before this call so its ticks can reach a question shown
                // during the import.
                string gfi = PrepareFiles.OpenGfixProfile(profiles, gfix, newName);
                // The imported profile must land directly in the profiles folder as newName.gfi,
                // whatever the archive entry is called.
                Assert.Equal(Path.Combine(profiles, newName + ".gfi"), gfi);
                return (TempFolder.LoadXml(gfi), asked);
            }
        }

        [Fact]
        public void ExportedProfileImportsUnderANewNameWithItsComponents()
        {
            using (TempFolder t = new TempFolder())
            {
                // Seven roles name seven ids. c3 points at a path that is never written, to cover
                // a component that is missing at export.
                string gfi = WriteProfile(t, "<underlay file='u1'/><overlay file='o1'/>" +
                    "<CoverPage UseCoverPage='yes' CoverPageFile='c1' CoverPageOverlayFile='c2' CoverPageUnderlayFile='c3'/><TOC TocTitle='Contents' TocTemplate='t1' TocUnderlayFile='t2'/>",
                    ("u1", t.Write("parts/letterhead.pdf", "underlay")), ("o1", t.Write("parts/stamp.pdf", "overlay")),
                    ("c1", t.Write("parts/cover.docx", "cover")), ("c2", t.Write("parts/cover-stamp.pdf", "cover overlay")),
                    ("c3", t["parts/gone.pdf"]), ("t1", t.Write("toc/Std.toc", "toc template")), ("t2", t.Write("parts/toc-back.pdf", "toc underlay")));

                PrepareFiles.CreateGfixProfile(t["Legal.gfix"], gfi);

                // Entries are named by id plus the component's extension, not by file name.
                // Sorting them ordinally puts "$gfi_components$/..." before "Legal.gfi", since '$'
                // sorts before 'L'. That leaves six components, with c3 absent, and then the
                // profile.
                using (ZipArchive zip = ZipFile.OpenRead(t["Legal.gfix"]))
                    Assert.Equal(new[] { "c1.docx", "c2.pdf", "o1.pdf", "t1.toc", "t2.pdf", "u1.pdf" }.Select(n => Components + "/" + n).Concat(new[] { "Legal.gfi" }),
                        zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));

                // Set before the import because the TOC template is copied into this folder, not
                // into the component folder.
                PrepareFiles.TocTemplateFolder = t["tocs"];
                // No two components share a name here, so the button is never used and asked must
                // stay false.
                var (p, asked) = Import(t.Root, t["Legal.gfix"], "Imported", "btnAnswer1");

                Assert.False(asked);
                Assert.Equal(("Legal archive", "yyyy-MM-dd", "yes", "Contents"), (p.GetAttribute("description"), p.GetAttribute("DateFormat"), p["CoverPage"].GetAttribute("UseCoverPage"), p["TOC"].GetAttribute("TocTitle")));
                // Components of the imported profile go to <profiles>/<new name>/$gfi_components$
                // under their original file names.
                string comp = Path.Combine(t.Root, "Imported", Components);
                foreach (var (element, attribute, name, text) in new[] {
                    ("underlay", "file", "letterhead.pdf", "underlay"), ("overlay", "file", "stamp.pdf", "overlay"), ("CoverPage", "CoverPageFile", "cover.docx", "cover"),
                    ("CoverPage", "CoverPageOverlayFile", "cover-stamp.pdf", "cover overlay"), ("TOC", "TocUnderlayFile", "toc-back.pdf", "toc underlay") })
                {
                    // Each role attribute now holds a full path instead of an id, and the copied
                    // file keeps its content.
                    Assert.Equal(Path.Combine(comp, name), p[element].GetAttribute(attribute));
                    Assert.Equal(text, File.ReadAllText(Path.Combine(comp, name)));
                }
                // The TOC template goes to the template folder, named without ".toc"; a component
                // missing at export is cleared.
                Assert.Equal(("Std", "toc template"), (p["TOC"].GetAttribute("TocTemplate"), File.ReadAllText(t["tocs/Std.toc"])));
                // c3 had no file to pack, so its attribute ends up empty rather than keeping the
                // id.
                Assert.Equal("", p["CoverPage"].GetAttribute("CoverPageUnderlayFile"));
            }
        }

        [Theory]
        [InlineData("btnAnswer1")]
        [InlineData("btnAnswer2")]
        [InlineData(null)]
        public void DuplicateComponentNamesAskWhetherToOverwriteOrKeepBoth(string button)
        {
            using (TempFolder t = new TempFolder())
            {
                // Two components from different folders share the name logo.pdf, so copying the
                // second clashes with the first.
                string gfi = WriteProfile(t, "<underlay file='u1'/><overlay file='o1'/>", ("u1", t.Write("a/logo.pdf", "first")), ("o1", t.Write("b/logo.pdf", "second")));
                PrepareFiles.CreateGfixProfile(t["Legal.gfix"], gfi);

                // Each run answers the clash with btnAnswer1 (Overwrite), btnAnswer2 (Keep both)
                // or by closing the form (null), as the branches below expect.
                var (p, asked) = Import(t.Root, t["Legal.gfix"], "Logos", button);

                Assert.True(asked);
                string comp = Path.Combine(t.Root, "Logos", Components), logo = Path.Combine(comp, "logo.pdf"), logo1 = Path.Combine(comp, "logo(1).pdf");
                // The underlay is copied first and keeps logo.pdf whatever the answer; only the
                // overlay's name depends on it.
                Assert.Equal(logo, p["underlay"].GetAttribute("file"));
                if (button == "btnAnswer2")
                {
                    // Keep both: the second file gets a unique name.
                    Assert.Equal(logo1, p["overlay"].GetAttribute("file"));
                    // For example logo.pdf becomes logo(1).pdf: the number goes before the
                    // extension.
                    Assert.Equal(("first", "second"), (File.ReadAllText(logo), File.ReadAllText(logo1)));
                }
                else
                {
                    // Overwrite (closing the question counts as Overwrite): one file, the later one.
                    Assert.Equal(logo, p["overlay"].GetAttribute("file"));
                    Assert.Equal(("second", false), (File.ReadAllText(logo), File.Exists(logo1)));
                }
            }
        }

        [Fact]
        public void ImportUnderTheNameOfAnOlderProfileReplacesIt()
        {
            using (TempFolder t = new TempFolder())
            {
                // An older profile already sits at Imported.gfi, with a different description and
                // no components.
                t.Write("Imported.gfi", "<profile description='Older'><files/></profile>");
                PrepareFiles.CreateGfixProfile(t["Legal.gfix"], WriteProfile(t, "<underlay file='u1'/>", ("u1", t.Write("parts/letterhead.pdf", "underlay"))));

                var (p, _) = Import(t.Root, t["Legal.gfix"], "Imported", "btnAnswer1");

                // The description comes from the archive, so the old profile was replaced rather
                // than kept.
                Assert.Equal("Legal archive", p.GetAttribute("description"));
                Assert.Equal(Path.Combine(t.Root, "Imported", Components, "letterhead.pdf"), p["underlay"].GetAttribute("file"));
            }
        }

        [Fact]
        public void PackingAFileWithItsProfileLeavesNoTemporaryFiles()
        {
            using (TempFolder t = new TempFolder())
            {
                string gfi = WriteProfile(t, "<underlay file='u1'/>", ("u1", t.Write("parts/letterhead.pdf", "underlay")));
                // A snapshot of the system temp folder. Another test writing there at the same
                // time would break the comparison, which is why the assembly turns off parallel
                // tests.
                string[] before = Directory.GetFiles(Path.GetTempPath());

                // The profile is passed by path, and the zip must hold it under its file name,
                // Legal.gfi.
                PrepareFiles.CreateZip(t["Offer.zip"], gfi, t.Write("Offer.msg", "mail"), "Offer.msg", null, null, new ProcessingSettings(), t["Offer.pdf"]);

                using (ZipArchive zip = ZipFile.OpenRead(t["Offer.zip"]))
                    Assert.Contains("Legal.gfi", zip.Entries.Select(e => e.FullName));
                // Any temp file not in the snapshot is one that CreateZip left behind; Except
                // looks only one way, so files removed meanwhile do not count.
                Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(before));
            }
        }

        [Fact]
        public void EntriesPointingOutsideTheProfileFolderAreNotWritten()
        {
            using (TempFolder t = new TempFolder())
            {
                // The archive is built by hand: one entry's name climbs out of the folder, and the
                // profile gives o1 a path that climbs two folders up.
                using (ZipArchive zip = ZipFile.Open(t["Evil.gfix"], ZipArchiveMode.Create))
                    foreach (var (name, text) in new[] { ("../escaped.txt", "x"), (Components + "/u1.pdf", "underlay"), (Components + "/o1.pdf", "overlay"),
                        ("Evil.gfi", "<profile><underlay file='u1'/><overlay file='o1'/><files><file id='u1' path='logo.pdf'/><file id='o1' path='../../stolen.pdf'/></files></profile>") })
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
                Directory.CreateDirectory(t["profiles"]);

                // The import goes into a separate profiles folder under the temp root, and the
                // checks below look there.
                var (p, _) = Import(t["profiles"], t["Evil.gfix"], "Evil", "btnAnswer1");

                Assert.False(File.Exists(t["profiles/escaped.txt"]));
                Assert.False(File.Exists(t["profiles/stolen.pdf"]));
                // The overlay whose stored path climbs out is left as its id, o1. The underlay
                // still resolves to a copied file with the packed content.
                Assert.Equal("o1", p["overlay"].GetAttribute("file"));
                Assert.Equal("underlay", File.ReadAllText(p["underlay"].GetAttribute("file")));
            }
        }
    }
}
