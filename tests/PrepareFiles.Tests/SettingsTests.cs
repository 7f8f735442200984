/*
 * Round-trips ProcessingSettings and AlfProcessingSettings through XML, using reflection over
 * their writable string, bool and int properties. WithEveryOptionSet moves each such option off
 * its default. The settings are saved with SaveSettingsToXml and read back with
 * GetSettingsFromXml, and AssertSameOptions compares them property by property. Login values are
 * not saved with the rest: they come from a login profile under the settings root, which
 * NewSettings points the constructor at by briefly rewriting a machine-wide info file. Reading is
 * also checked for the default login profile, user-name expansion and metadata variable keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Xml;
using PDFMergeCli;
using Xunit;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>ProcessingSettings and AlfProcessingSettings written to and read from XML, with a login profile.</summary>
    public class SettingsTests
    {
        /// <summary>The key ProcessingSettings.GetLoginSettingsFromXml decodes the password with.</summary>
        const string CryptKey = "CRYPT_KEY_PLACEHOLDER";

        // Not written by SaveSettingsToXml: the login comes from the profile the settings file names.
        static readonly string[] Login = { "URL", "User", "Password", "SelectedLoginProfile", "Priority", "Timeout" };

        /// <summary>
        /// Constructs the settings as the program does, the root found through
        /// %ProgramData%\EmailArchiver\SettingsFolderInfo.xml; that file is put back as it was at once.
        /// </summary>
        static ProcessingSettings NewSettings(TempFolder t)
        {
            // The folder is in machine-wide CommonApplicationData, so its earlier state is
            // recorded first and put back in finally.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver");
            string info = Path.Combine(folder, "SettingsFolderInfo.xml");
            bool hadFolder = Directory.Exists(folder);
            // null means the file did not exist, so afterwards it is deleted rather than
            // rewritten.
            byte[] previous = File.Exists(info) ? File.ReadAllBytes(info) : null;
            Directory.CreateDirectory(folder);
            // SecurityElement.Escape also escapes apostrophes, which keeps a root path containing
            // one from ending the single-quoted attribute.
            File.WriteAllText(info, "<SettingsFolderInfo RootFolderPath='" + SecurityElement.Escape(t.Root) + "'/>");
            try
            {
                // Only construction reads the info file, so it is restored as soon as the
                // constructor returns or throws.
                return new ProcessingSettings(new PMSControl());
            }
            finally
            {
                if (previous != null) File.WriteAllBytes(info, previous);
                else File.Delete(info);
                // The folder is removed only if this method created it; Directory.Delete without
                // recursion throws if anything else was put inside.
                if (!hadFolder) Directory.Delete(folder);
            }
        }

        static void WriteLoginProfile(TempFolder t, string name, string server, string user, string password)
        {
            // The password is stored encrypted with CryptKey and escaped for its quoted attribute,
            // so reading must decrypt it back to the plain text.
            t.Write("LoginProfiles/" + name + ".xml", "<LoginProfile FCProServer='" + server + "' FCProUser='" + user +
                "' FCProPass='" + SecurityElement.Escape(Utils.Crypt(password, CryptKey)) + "'/>");
        }

        /// <summary>The string, bool and int options.</summary>
        static IEnumerable<PropertyInfo> Options(Type type, string[] except)
        {
            // Only writable properties of these three types take part; lists such as
            // MetadataVariables are compared separately by the tests.
            return type.GetProperties().Where(p => p.CanWrite && !except.Contains(p.Name) && new[] { typeof(string), typeof(bool), typeof(int) }.Contains(p.PropertyType));
        }

        /// <summary>Gives each option a value other than its default.</summary>
        static T WithEveryOptionSet<T>(T settings, params string[] except)
        {
            // Strings become "v-" plus the property name, bools are flipped and ints become 7; for
            // example, ExportOption becomes "v-ExportOption", which the last test checks.
            foreach (PropertyInfo p in Options(typeof(T), except))
                p.SetValue(settings, p.PropertyType == typeof(string) ? "v-" + p.Name : p.PropertyType == typeof(bool) ? !(bool)p.GetValue(settings) : (object)7);
            return settings;
        }

        static void AssertSameOptions(object expected, object actual, params string[] except)
        {
            foreach (PropertyInfo p in Options(expected.GetType(), except))
                Assert.True(Equals(p.GetValue(expected), p.GetValue(actual)), p.Name + ": " + p.GetValue(expected) + " <> " + p.GetValue(actual));
        }

        [Fact]
        public void SettingsRoundTripKeepsEveryOptionAndTakesTheLoginFromTheProfile()
        {
            using (TempFolder t = new TempFolder())
            {
                WriteLoginProfile(t, "Main", "https://127.0.0.1:8443/", "archiver", "secretpw");
                // Login properties keep their defaults because the reader takes them from the
                // login profile instead.
                ProcessingSettings chosen = WithEveryOptionSet(new ProcessingSettings(), Login);
                chosen.MetadataVariables = new List<string> { "SUBJECT", "FROM", "TO ALL" };
                XmlDocument file = new XmlDocument();
                XmlElement saved = (XmlElement)file.AppendChild(chosen.SaveSettingsToXml(file, file.CreateElement("Settings")));
                // The profile name, priority and timeout are added by hand under the names the
                // reader looks for: FCProPriority and FCProTimeout feed Priority and Timeout.
                saved.SetAttribute("SelectedLoginProfile", "Main");
                saved.SetAttribute("FCProPriority", "3");
                saved.SetAttribute("FCProTimeout", "30");
                file.Save(t["settings.xml"]);

                // Constructed settings are used for reading so that the login profile is found
                // under t.Root.
                ProcessingSettings read = NewSettings(t).GetSettingsFromXml(TempFolder.LoadXml(t["settings.xml"]));

                AssertSameOptions(chosen, read, Login);
                Assert.Equal(chosen.MetadataVariables, read.MetadataVariables);
                Assert.Equal(("https://127.0.0.1:8443/", "archiver", "secretpw", 3, 30), (read.URL, read.User, read.Password, read.Priority, read.Timeout));

                // A job's CONFIG_SETTINGS, written from the settings read and read back as Job does.
                XmlDocument job = new XmlDocument();
                // A plain ProcessingSettings reads the job element, and the comparison leaves out
                // Login because those values are not written.
                ProcessingSettings jobSettings = new ProcessingSettings().GetSettingsFromXml(read.SaveSettingsToXml(job, job.CreateElement("CONFIG_SETTINGS")));
                AssertSameOptions(read, jobSettings, Login);
                Assert.Equal(chosen.MetadataVariables, jobSettings.MetadataVariables);
            }
        }

        [Fact]
        public void ReadingFillsDefaultsExpandsTheUserNameAndKeepsVariableKeys()
        {
            using (TempFolder t = new TempFolder())
            {
                WriteLoginProfile(t, "default", "https://127.0.0.1:9443/", "fallback", "otherpw");
                XmlDocument doc = new XmlDocument();
                // Empty profile names and a %USERNAME% token test what the reader falls back to.
                doc.LoadXml("<Settings SelectedLoginProfile='' SelectedGfiProfile='' RootArchiveFolder='/archive/%USERNAME%/mail' MetadataVariables='Subject (SUBJECT);Sender (FROM);COUNTER'/>");

                ProcessingSettings read = NewSettings(t).GetSettingsFromXml(doc.DocumentElement);

                // An empty login profile selects the one named default, and an empty Gfi profile
                // becomes "none".
                Assert.Equal(("default", "https://127.0.0.1:9443/", "fallback", "otherpw", "none"), (read.SelectedLoginProfile, read.URL, read.User, read.Password, read.SelectedGfiProfile));
                // The token is replaced by the user name after Utils.ReplaceInvalidChars with "_".
                Assert.Equal("/archive/" + Utils.ReplaceInvalidChars(Environment.UserName, true, "_") + "/mail", read.RootArchiveFolder);
                // Each entry keeps only its key: "Subject (SUBJECT)" gives SUBJECT, and a bare
                // COUNTER stays as it is.
                Assert.Equal(new[] { "SUBJECT", "FROM", "COUNTER" }, read.MetadataVariables);
            }
        }

        [Fact]
        public void AlfrescoSettingsRoundTripKeepsEveryOption()
        {
            // No exclusions here: every writable string, bool and int option takes part, including
            // the five checked by attribute below.
            AlfProcessingSettings chosen = WithEveryOptionSet(new AlfProcessingSettings());
            XmlDocument doc = new XmlDocument();
            XmlElement saved = chosen.SaveSettingsToXml(doc, doc.CreateElement("CONFIG"));

            AssertSameOptions(chosen, new AlfProcessingSettings().GetSettingsFromXml(saved));
            // Written under the names the reader reads.
            foreach (string name in new[] { "ExportOption", "ExportExtension", "TemplatePDF", "TemplateMSG", "CurrentFromAddress" })
                Assert.Equal("v-" + name, saved.GetAttribute(name));
        }
    }
}
