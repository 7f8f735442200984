// Stands in for the conversion server's own configuration: where it listens, its certificate,
// the one account it accepts and the conversion profiles it offers (read from a JSON file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ConversionServer
{
    /// <summary>
    /// One conversion profile as GetSettingsCollection reports it. The client matches Name
    /// (without regard to case) against a job's conversion profile and reads InputFormats.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string[] InputFormats { get; set; } = new string[0];
        public string[] OutputFormats { get; set; } = new[] { "pdf" };
    }

    /// <summary>
    /// The settings file. Relative file names are taken from the settings file's folder.
    /// </summary>
    public class ServerSettings
    {
        public int Port { get; set; } = 8443;
        /// <summary>PEM certificate, or a PFX file (then CertificateKeyFile stays empty).</summary>
        public string CertificateFile { get; set; } = "";
        /// <summary>PEM private key of CertificateFile.</summary>
        public string CertificateKeyFile { get; set; } = "";
        /// <summary>Password of a PFX file.</summary>
        public string CertificatePassword { get; set; } = "";
        /// <summary>The account the client sends with HTTP Basic authentication.</summary>
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string ServerVersion { get; set; } = "";
        /// <summary>The profile used when an upload names none.</summary>
        public string DefaultProfile { get; set; } = "";
        public List<Profile> Profiles { get; set; } = new List<Profile>();

        public static ServerSettings Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(path), options);
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            settings.CertificateFile = Resolve(folder, settings.CertificateFile);
            settings.CertificateKeyFile = Resolve(folder, settings.CertificateKeyFile);
            if (string.IsNullOrEmpty(settings.CertificateFile))
                throw new InvalidDataException("CertificateFile is not set in " + path);
            if (string.IsNullOrEmpty(settings.UserName) || string.IsNullOrEmpty(settings.Password))
                throw new InvalidDataException("UserName and Password must be set in " + path);
            return settings;
        }

        /// <summary>
        /// The profile of that name (without regard to case); an empty name means DefaultProfile.
        /// Null when there is none.
        /// </summary>
        public Profile FindProfile(string name)
        {
            if (string.IsNullOrEmpty(name))
                name = DefaultProfile;
            foreach (var profile in Profiles)
            {
                if (string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase))
                    return profile;
            }
            return null;
        }

        private static string Resolve(string folder, string file)
        {
            if (string.IsNullOrEmpty(file))
                return "";
            return Path.IsPathRooted(file) ? file : Path.Combine(folder, file);
        }
    }
}
