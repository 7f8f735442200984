/*
 * Loads one configuration XML that describes a watched processing folder, connects to a conversion
 * web service, and keeps a dictionary of pending jobs built from the config files found in that
 * folder. The constructor finds the settings root, reads the login profile and folder and log
 * settings, then calls ConnectToFCServer, which fills AllowedExtensions from the server, and then
 * AddNewJobs. Jobs are admitted only when their conversion profile names one of the server's
 * settings, so a failed connection means no new jobs. Callers later poll AddNewJobs to rescan the
 * folder and GetNextJob to take work, and both share the Jobs dictionary as their lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Timers;

namespace PrepareFilesForProcessing.Batch
{
    public class JobsFolder
    {
        public bool Removed = false;
        /// <summary>
        /// Holds the service client, or null when not connected; InitClient sets it back to null
        /// whenever building it or the version probe throws.
        /// </summary>
        public ServiceReference1.FileConverterProService2Client Client = null;

        /// <summary>
        /// Mark and sweep: every known job is marked removed, and each config file seen again
        /// clears its mark. Only marked jobs still in the loaded state are then dropped.
        /// </summary>
        public void AddNewJobs()
        {
            try
            {
                // An empty or missing folder skips the scan entirely, so existing jobs keep
                // whatever Removed flags they already had.
                if (ProcessingFolder.Length > 0 && Directory.Exists(ProcessingFolder))
                {
                    foreach (var item in Jobs.Values)
                    {
                        item.Removed = true;
                    }

                    foreach (string fileConfig in Directory.GetFiles(ProcessingFolder, "*.CONFIG", SearchOption.AllDirectories))
                    {
                        if (!Jobs.ContainsKey(fileConfig))
                        {
                            Job newjob = new Job(fileConfig, this);
                            // A known key is skipped below, but a config that fails these checks
                            // is never stored, so it is parsed again on every scan.
                            if (newjob.IsValid && File.Exists(newjob.FilePath))
                            {
                                foreach (var ext in AllowedExtensions.Keys)
                                {
                                    string profile = ext.Name.ToLower();
                                    string conversionProfile = newjob.ProcessingSettings.ConversionProfile.ToLower();
                                    // Profile names compare case-insensitively, so "Default" on
                                    // the server matches "default" in the job. An empty
                                    // AllowedExtensions leaves the job out.
                                    if (profile == conversionProfile)
                                    {
                                        Jobs[fileConfig] = newjob;
                                    }
                                }

                            }
                        }
                        else { Jobs[fileConfig].Removed = false; }
                    }


                    List<string> folderKeys = new List<string>();
                    foreach (string folderKey in Jobs.Keys)
                    {
                        var job = Jobs[folderKey];
                        // Jobs whose config file vanished but which have left the loaded state
                        // stay in the dictionary until GetNextJob purges them as error, finished
                        // or cancelled.
                        if (job.Status == Job.JobStatus.loaded && job.Removed == true)
                        {
                            folderKeys.Add(folderKey);
                        }
                    }

                    // Keys are collected first and removed afterwards because removing from a
                    // Dictionary while enumerating its Keys throws.
                    foreach (string folderKey in folderKeys)
                    {
                        Jobs.Remove(folderKey);
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Purges jobs in a terminal state, then returns the first remaining job that is not
        /// processing, in dictionary enumeration order, or null when none is left.
        /// </summary>
        public Job GetNextJob()
        {
            lock (Jobs)
            {
                List<string> keysToRemove = new List<string>();
                foreach (string key in Jobs.Keys)
                {
                    if (Jobs[key].Status == Job.JobStatus.error || Jobs[key].Status == Job.JobStatus.finished || Jobs[key].Status == Job.JobStatus.cancelled)
                    {
                        keysToRemove.Add(key);
                    }

                }
                foreach (string key in keysToRemove)
                {
                    Jobs.Remove(key);
                }
                foreach (var item in Jobs.Values)
                {
                    if (!item.IsProcessing && item.Status != Job.JobStatus.finished)
                    {
                        return item;
                    }

                }
                return null;
            }


        }

        /// <summary>
        /// Reuses an existing Client and only probes it. A new client takes its binding from the
        /// named configuration endpoint, and the given URL overrides its address. Any exception
        /// leaves Client null, which is how callers detect failure.
        /// </summary>
        private void InitClient(string userName, string password, string url, int timeout)
        {
            try
            {
                if (Client == null)
                {
                    string endpointName = "basicHttpBindingSSL_IFileConverterProService2";
                    bool useAuthentication = true;
                    Client = new ServiceReference1.FileConverterProService2Client(endpointName);
                    Client.Endpoint.Address = new System.ServiceModel.EndpointAddress(url);
                    // The timeout is in seconds: a value of 10 gives a 10-second send and receive
                    // timeout.
                    TimeSpan timeoutTimeSpan = new TimeSpan(0, 0, timeout);
                    Client.Endpoint.Binding.SendTimeout = timeoutTimeSpan;
                    Client.Endpoint.Binding.ReceiveTimeout = timeoutTimeSpan;
                    if (useAuthentication)
                    {
                        Client.ClientCredentials.UserName.UserName = userName;
                        Client.ClientCredentials.UserName.Password = password;
                    }


                }
                // The version call is a round trip that proves the endpoint and credentials work.
                // If it throws, the catch discards the client.
                Client.GetServerVersion();
            }
            catch { Client = null; }
        }

        /// <summary>
        /// Builds the connection from the current fields and then loads the server's settings. It
        /// must run before AddNewJobs for any new job to be accepted.
        /// </summary>
        public void ConnectToFCServer()
        {
            string userName = "", password = "", url = "";
            int timeout = 10;
            // Credentials, URL and timeout are copied only for an https URL. Any other URL leaves
            // the empty strings and the default 10-second timeout.
            if (URL.StartsWith("https://"))
            {
                userName = User;
                password = Password;
                url = URL;
                timeout = Timeout;
            }

            // Missing settings are only logged. The connection attempt still goes ahead.
            if (string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(URL))
            {
                Utils.WriteLog(LoggingLevel.None, false, Properties.Resources.servicesNotConfigured, DestinationLogFolder, DestinationLogFilename, CreateLog);
            }
            // Clearing Client forces InitClient to build a fresh client instead of probing the old
            // one.
            Client = null;

            InitClient(userName, password, url, timeout);

            if (Client == null)
            {
                // The failure message first tries to replace the log's last line and is written as
                // a new line only when that replacement returns false.
                if (!Utils.ReplaceLastLineLog(DestinationLogFolder, DestinationLogFilename, CreateLog))
                    Utils.WriteLog(LoggingLevel.None, false, Properties.Resources.connectFailed, DestinationLogFolder, DestinationLogFilename, CreateLog);
                return;
            }
            else
            {
                GetAllowedExtensions();
            }

        }

        /// <summary>
        /// The list is cleared before the call, so a null client or a thrown call leaves it empty,
        /// and null entries in the result are skipped.
        /// </summary>
        public void GetAllowedExtensions()
        {
            ServiceReference1.EngineSettings[] es = null;

            AllowedExtensions.Clear();
            try
            {
                if (Client != null)
                    es = Client.GetSettingsCollection();
            }
            catch { }
            if (es != null)
            {
                foreach (var item in es)
                {
                    if (item != null)
                        AllowedExtensions[item] = item.InputFormats;

                }
            }

        }

        /// <summary>
        /// Maps each server setting to its input formats. AddNewJobs uses only the keys' Name
        /// values.
        /// </summary>
        private Dictionary<ServiceReference1.EngineSettings, string[]> AllowedExtensions = new Dictionary<ServiceReference1.EngineSettings, string[]>();


        /// <summary>
        /// The constructor sets this to the config file's last write time.
        /// </summary>
        public DateTime LastUpdate = DateTime.Now;
        public string ConfigXmlFilePath = "";
        public string URL = "";
        public string User = "";
        public string Password = "";
        public int Timeout = 10;
        public int Priority = 5;
        public string SelectedProfile = "";

        /*Folders*/
        public string ProcessingFolder = "";
        public string ErrorFolder = "";

        //Logfile
        public bool CreateLog = true;
        public string DestinationLogFolder = "";
        public string DestinationLogFilename = "";

        internal string settingsFolderPath = "";
        string registryKey = @"Software\GalviVel\EmailsArchiver";
        internal string loginProfilesFolder = "";

        /// <summary>
        /// Keyed by the full path of each job's config file, as returned by Directory.GetFiles.
        /// </summary>
        public Dictionary<string, Job> Jobs = new Dictionary<string, Job>();

        /// <summary>
        /// Turns forward slashes into backslashes, then replaces each invalid file-name character.
        /// For folders the backslash is kept. On Windows, "a/b:c" gives "a\b_c" as a folder and
        /// "a_b_c" as a file name. An empty string is returned unchanged.
        /// </summary>
        public static string ReplaceInvalidChars(string systemFileName, bool isFolder, string replacement = "_")
        {
            if (systemFileName != "")
            {
                systemFileName = systemFileName.Replace('/', '\\');
                char[] replaceChars = Path.GetInvalidFileNameChars();
                for (int i = 0; i < replaceChars.Length; i++)
                {
                    if (!isFolder || (isFolder && replaceChars[i] != '\\'))
                        systemFileName = systemFileName.Replace(replaceChars[i].ToString(), replacement);
                }
            }
            return systemFileName;
        }

        public static string FolderPathFromVariables(string definedPath, string userName)
        {
            string newFolder = definedPath;
            newFolder = newFolder.Replace("%USERNAME%", userName);
            return newFolder;
        }

        /// <summary>
        /// Attributes that are absent keep the values the fields already had. Any load or parse
        /// error is swallowed, so the fields may be only partly updated.
        /// </summary>
        public void GetLoginSettingsFromXml(string loginProfilePath)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external entities and DTD references are not fetched while
                // loading.
                xDoc.XmlResolver = null;
                xDoc.Load(loginProfilePath);
                XmlElement config = xDoc.DocumentElement;

                if (config.HasAttribute("FCProServer"))
                {
                    URL = config.Attributes["FCProServer"].Value;
                    if (URL == null)
                        URL = "";

                }

                if (config.HasAttribute("FCProUser"))
                {
                    User = config.Attributes["FCProUser"].Value;
                    if (User == null)
                        User = "";

                }
                if (config.HasAttribute("FCProPass"))
                {
                    // The stored attribute is passed through Utils.Crypt before it becomes the
                    // password.
                    Password = Utils.Crypt(config.Attributes["FCProPass"].Value, "CRYPT_KEY_PLACEHOLDER");
                    if (Password == null)
                        Password = "";
                }
            }
            catch { }

        }

        /// <summary>
        /// Settings are resolved in this order: SettingsFolderInfo.xml under the common application
        /// data folder, then a machine-wide registry value, then the default folder under common
        /// application data.
        /// </summary>
        public JobsFolder(string xmlConfigPath)
        {
            string folderInfoPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver", "SettingsFolderInfo.xml");
            if (File.Exists(folderInfoPath))
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(folderInfoPath);
                    XmlElement config = xDoc.DocumentElement;

                    if (config.HasAttribute("RootFolderPath"))
                    {
                        settingsFolderPath = config.Attributes["RootFolderPath"].Value;
                        if (settingsFolderPath == null)
                            settingsFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver";
                    }
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
                    {
                        // OpenSubKey returns null when the key is absent; the default folder is then taken.
                        settingsFolderPath = key == null ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver" : key.GetValue("SettingsFolderPath", System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver").ToString();
                        key?.Close();
                    }
                }
                catch { }
            }
            // If the info file exists but has no RootFolderPath, settingsFolderPath is still empty
            // here, and this path becomes relative.
            loginProfilesFolder = Path.Combine(settingsFolderPath, "LoginProfiles");
            try
            {
                if (File.Exists(xmlConfigPath))
                {
                    FileInfo f = new FileInfo(xmlConfigPath);
                    LastUpdate = f.LastWriteTime;


                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(xmlConfigPath);
                    XmlElement config = xDoc.DocumentElement;

                    string userName = Path.GetDirectoryName(xmlConfigPath).Replace(Path.Combine(this.settingsFolderPath, "Config"), "").TrimStart('\\');
                    //Get login        
                    string loginSettings = "";
                    // Without this attribute loginSettings stays empty and the lookup below looks
                    // for a file named ".xml".
                    if (config.HasAttribute("SelectedLoginProfile"))
                    {
                        loginSettings = config.Attributes["SelectedLoginProfile"].Value;
                        if (loginSettings == null || loginSettings.Length == 0)
                        {
                            loginSettings = PrepareFilesForProcessing.Properties.Resources.defaultLoginProfile;
                        }
                    }

                    string loginProfilePath = Path.Combine(this.loginProfilesFolder, loginSettings + ".xml");
                    if (File.Exists(loginProfilePath))
                    {
                        GetLoginSettingsFromXml(loginProfilePath);
                    }

                    if (config.HasAttribute("FCProTimeout"))
                    {
                        Timeout = 10;
                        // int.Parse throws on a non-numeric value. The outer catch then skips
                        // every later setting, the connection and the job scan, and
                        // ConfigXmlFilePath stays empty.
                        Timeout = int.Parse(config.Attributes["FCProTimeout"].Value);
                    }
                    if (config.HasAttribute("FCProPriority"))
                    {
                        Priority = 5;
                        Priority = int.Parse(config.Attributes["FCProPriority"].Value);
                    }

                    if (config.HasAttribute("FCProProfile"))
                    {
                        SelectedProfile = config.Attributes["FCProProfile"].Value;
                        if (SelectedProfile == null)
                            SelectedProfile = "default";

                    }
                    if (config.HasAttribute("BackgroundProcessingFolder"))
                    {
                        this.ProcessingFolder = FolderPathFromVariables(config.Attributes["BackgroundProcessingFolder"].Value, userName);
                        if (ProcessingFolder == null)
                            ProcessingFolder = "";

                    }
                    if (config.HasAttribute("ErrorFolder"))
                    {
                        this.ErrorFolder = FolderPathFromVariables(config.Attributes["ErrorFolder"].Value, userName);
                        if (ErrorFolder == null)
                            ErrorFolder = "";

                    }

                    if (config.HasAttribute("CreateLog"))
                    {
                        // bool.Parse accepts only "true" or "false" in any letter case. Anything
                        // else ends the constructor's work through the outer catch, as described
                        // above.
                        this.CreateLog = bool.Parse(config.Attributes["CreateLog"].Value);

                    }
                    if (config.HasAttribute("DestinationLogFolder"))
                    {
                        DestinationLogFolder = FolderPathFromVariables(config.Attributes["DestinationLogFolder"].Value, userName);
                        if (DestinationLogFolder == null)
                            DestinationLogFolder = "";
                    }
                    if (config.HasAttribute("DestinationLogFilename"))
                    {
                        DestinationLogFilename = config.Attributes["DestinationLogFilename"].Value;
                        if (DestinationLogFilename == null)
                            DestinationLogFilename = "";

                    }

                }


                try
                {
                    // A connection failure does not stop construction. AddNewJobs still runs, but
                    // with no allowed profiles it adds nothing.
                    ConnectToFCServer();
                }
                catch { }

                // Locking here matches GetNextJob, which locks the same dictionary.
                lock (Jobs)
                {
                    AddNewJobs();
                }

                this.ConfigXmlFilePath = xmlConfigPath;

            }
            catch
            {
            }

        }


    }
}
