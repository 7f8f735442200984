/*
 * Runs a program's first start end to end. FirstRunProgram is that program, and StartupTests
 * starts it in separate AppDomains over a copied application folder with its own configuration
 * file. Other tests cover command-line parsing, the single-instance signal and autostart
 * registration. Data crosses the domain boundary only through SetData and GetData: the test sets
 * "folder", the dialog answerer sets "asked" and Main sets "title". The answerer must be installed
 * with DoCallBack before ExecuteAssembly, so its timer is already running when the program shows
 * the dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using NETCommon.App;
using NETCommon.UI.Forms;
using Xunit;

namespace NETCommon.Tests
{
    /// <summary>
    /// A program's start: Init with its configuration file. StartupTests runs it as the entry
    /// assembly of a fresh AppDomain, as the runtime starts an application.
    /// </summary>
    public static class FirstRunProgram
    {
        public static int Main(string[] args)
        {
            // Init returns false when the program should not go on, and the test sees that as exit
            // code 1.
            bool go = NETApplication.Init(args, "NETCommon Tests", "NETCommonTests");
            AppDomain.CurrentDomain.SetData("title", NETApplication.GetAppTitleWithVersion());
            return go ? 0 : 1;
        }

        /// <summary>
        /// Runs in the program's AppDomain before Main: a timer on the thread that will show the
        /// dialog plays the user, typing the folder kept in the domain data (or pressing Cancel).
        /// </summary>
        public static void AnswerConfigFolderDialog()
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The timer keeps ticking until the dialog exists, then stops, so it answers only
                // once.
                ConfigFolderForm form = Application.OpenForms.OfType<ConfigFolderForm>().FirstOrDefault();
                if (form == null) return;
                timer.Stop();
                AppDomain.CurrentDomain.SetData("asked", true);
                string folder = (string)AppDomain.CurrentDomain.GetData("folder");
                if (folder != null) form.Controls.OfType<TextBox>().Single().Text = folder;
                // A null folder presses Cancel; otherwise the single text box is filled and OK is
                // pressed.
                form.Controls.OfType<Button>().Single(b => b.Text == (folder != null ? "OK" : "Cancel")).PerformClick();
            };
            timer.Start();
        }
    }

    [Collection("Windows Forms")]
    public class StartupTests
    {
        static (int exitCode, bool asked, string title) RunProgram(string appFolder, string typedFolder)
        {
            // ApplicationBase makes the copied folder, with its own config file, the base of the
            // new domain.
            AppDomain domain = AppDomain.CreateDomain("FirstRun", null, new AppDomainSetup { ApplicationBase = appFolder });
            try
            {
                domain.SetData("folder", typedFolder);
                domain.DoCallBack(FirstRunProgram.AnswerConfigFolderDialog);
                int code = domain.ExecuteAssembly(Path.Combine(appFolder, "NETCommon.Tests.exe"));
                return (code, domain.GetData("asked") != null, (string)domain.GetData("title"));
            }
            finally
            {
                // Unloading in finally discards the domain even when the program throws, so the
                // next run reads the configuration afresh.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void FirstRunAsksForTheConfigFolderOnceAndSavesIt()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string app = Temp.NewFolder();
            foreach (string f in new[] { "NETCommon.Tests.exe", "NETCommon.dll" }) File.Copy(Path.Combine(bin, f), Path.Combine(app, f));
            string config = Path.Combine(app, "NETCommon.Tests.exe.config");
            // The empty ConfigFolder is what makes Init ask for a folder.
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"AppConfig\" type=\"NETCommon.App.AppConfigSection, NETCommon\"/></configSections>" +
                "<AppConfig ConfigFolder=\"\"/></configuration>");

            const string title = "NETCommon Tests (v1.0.0)";
            // Cancel gives exit code 1 and leaves the folder empty. A typed folder is saved
            // unexpanded with exit code 0. The third run finds it set and never shows the dialog.
            Assert.Equal((1, true, title), RunProgram(app, null));
            Assert.Contains("ConfigFolder=\"\"", File.ReadAllText(config));
            Assert.Equal((0, true, title), RunProgram(app, @"%APPDATA%\%APPNAME%"));
            Assert.Contains(@"ConfigFolder=""%APPDATA%\%APPNAME%""", File.ReadAllText(config));
            Assert.Equal((0, false, title), RunProgram(app, null));
        }

        [Fact]
        public void CommandLineReadsSlashNameValueOptions()
        {
            // A repeated option takes its last value, so Port is 25. Quotes are removed and names
            // match in any case. An option with no value exists but gives the default to GetInt32.
            NETApplication.Init(new[] { "/Port=2525", "/to=\"ops@example.com\"", "/verbose", "/Port=25", "/ratio=1.5", "/day=2024-05-01", "/level=high", "/expr=a=b" }, "T", "N");
            CommandLine cl = NETApplication.CommandLine;
            Assert.Equal(25, cl.GetInt32("port", 0));
            Assert.Equal("ops@example.com", cl.GetString("TO", ""));
            Assert.True(cl.IsOptionExists("verbose"));
            Assert.False(cl.IsOptionExists("quiet"));
            Assert.Equal(7, cl.GetInt32("verbose", 7));
            Assert.Equal(1.5f, cl.GetFloat("ratio", 0));
            Assert.Equal(new DateTime(2024, 5, 1), cl.GetDateTime("day", DateTime.MinValue));
            Assert.Equal(DayOfWeek.Friday, cl.GetEnum("when", DayOfWeek.Friday));
            Assert.Throws<ArgumentException>(() => cl.GetEnum("level", DayOfWeek.Friday));
            // expr=a=b yields "a", so only the text up to the next equals sign is kept as the
            // value.
            Assert.Equal("a", cl.GetString("expr", ""));
            // The second constructor argument sets the character that starts an option.
            Assert.Equal("x", new CommandLine(new[] { "-out=x" }, '-').GetString("out", ""));
        }

        [Fact]
        public void FirstInstanceHearsALaterOneAndAutostartIsRegistered()
        {
            using (OneInstance2 first = new OneInstance2("NETCommonTests"))
            {
                ManualResetEvent notified = new ManualResetEvent(false);
                first.Notified += (s, e) => notified.Set();
                // Setup makes the first instance listen on a named event built from its name,
                // process id and session id.
                first.Setup();
                // What a later instance's Notify does: set the event named after the first one.
                EventWaitHandle.OpenExisting("NETCommonTests_" + first.ProcessId + "_" + first.SessionId).Set();
                Assert.True(notified.WaitOne(5000));
            }

            NETApplication.ApplicationName = "NETCommonTests";
            // Registering with /minimized and then unregistering must each be read back by
            // GetAutoStart.
            Assert.True(NETApplication.SetAutoStart(false, true, "/minimized"));
            Assert.True(NETApplication.GetAutoStart(false, out bool autoStart) && autoStart);
            Assert.True(NETApplication.SetAutoStart(false, false, null));
            Assert.True(NETApplication.GetAutoStart(false, out autoStart) && !autoStart);
        }
    }
}
