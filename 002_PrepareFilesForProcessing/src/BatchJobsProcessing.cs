/*
 * Runs the background side of a document conversion service: one loop keeps a single jobs folder
 * in step with its configuration file, and a second loop walks that folder's jobs through upload,
 * conversion polling, download, and then either an external program or archiving.
 * FoldersProcessing calls UpdateFolders about every ten seconds. ProcessJobs wakes every second,
 * picks one folder and moves one job one step through its status. Both loops share userFolders,
 * locked by each of them, and they stop when the public stopping flag is set. Status changes reach
 * a user interface through UpdateStatusEvent, with queue and error counts kept in static fields.
 * The constructor must run first, since it installs the certificate check and loads the
 * spreadsheet library license used elsewhere.
 */
using PrepareFilesForProcessing.ServiceReference1;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using Microsoft.Win32;
using System.Threading;
using System.Globalization;
using System.Diagnostics.Eventing.Reader;

using Aspose.Cells;
using PrepareFilesForProcessing.Properties;

namespace PrepareFilesForProcessing.Batch
{
    /// <summary>
    /// One instance drives one configuration file; the counters, the license and the process lock
    /// are static, so they are shared by every instance in the process.
    /// </summary>
    public class BatchJobsProcessing
    {
        /// <summary>
        /// Fixed subfolder of the common application data folder where AddEmailSettingsToFolder
        /// keeps copies of settings files named "&lt;emailID&gt;.CONFIG", and from which
        /// DeleteEmailSettingsFromFolder removes them.
        /// </summary>
        private static string refreshFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "EmailArchiver\\Refresh");
        public static List<string> emailIds = new List<string>();
        /// <summary>
        /// FoldersProcessing and ProcessJobs each add one on entry and take one away on exit, so
        /// this counts the loops running on this instance.
        /// </summary>
        private int processingCount = 0;
        //threads for backgroud processing
        public bool stopping = false;
        /// <summary>
        /// While true, jobs in loaded status are not uploaded; they keep that status and are tried
        /// again on later passes of ProcessJobs.
        /// </summary>
        public bool CriticalSection = false;

        /// <summary>
        /// Each constructor resets this to zero, and every status event carries its current value.
        /// </summary>
        public static int ErrorsCount = 0;
        /// <summary>
        /// Recounted before most status events as the number of files matching "*.CONFIG*" under a
        /// settings folder; when the count throws, the previous value is sent again.
        /// </summary>
        public static int QueueFiles = 0;

        /// <summary>
        /// Null until the first call to InitAsposeLicense; after that it is non-null and later
        /// calls return early.
        /// </summary>
        private static License cellsLicense = null;
        /// <summary>
        /// Static, so RunExternalExeSequential serializes external runs across every instance and
        /// thread in the process, not only within one object.
        /// </summary>
        private static object lockObject = new object();

        //for CERTs
        private static bool RemoteCertValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when the platform reported no policy errors at
            // all; a name mismatch or broken chain makes the HTTPS call fail.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static Stream GetLicStream()
        {
            // Builds a fresh memory stream over the license bytes embedded in the project
            // resources on each call.
            return new MemoryStream(global::PrepareFilesForProcessing.Properties.Resources.Aspose_Total);
        }

        private static void InitAsposeLicense()
        {
            try
            {
                // The null check makes the license load once per process, even though every
                // constructor calls this method.
                if (cellsLicense != null)
                    return;
                // The field is assigned before SetLicense runs, so if SetLicense throws, the field
                // is still non-null and no later call loads the license again.
                cellsLicense = new Aspose.Cells.License();
                cellsLicense.SetLicense(GetLicStream());
            }
            catch
            {
                //eat the exception
            }
        }

        /// <summary>
        /// Keyed by configuration file path; UpdateFolders adds only the entry keyed by
        /// userConfigFile. Both loops lock this dictionary itself, so a folder is never picked by
        /// ProcessJobs while UpdateFolders is changing it.
        /// </summary>
        public Dictionary<string, JobsFolder> userFolders = new Dictionary<string, JobsFolder>();
        /// <summary>
        /// Path given to the constructor; it serves both as the dictionary key and as the file
        /// whose last write time decides whether settings are reloaded.
        /// </summary>
        private string userConfigFile = "";

        /// <summary>
        /// Resetting the static counters here means a second instance also clears the figures
        /// reported by the first.
        /// </summary>
        public BatchJobsProcessing(String configFile)
        {
            ErrorsCount = 0;
            QueueFiles = 0;
            userConfigFile = configFile;
            // ServicePointManager is process-wide, so this callback applies to every HTTPS
            // connection the process makes through it, and each new instance installs it again.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertValidation);

            // Loads the license before any loop starts.
            InitAsposeLicense();
        }

        /// <summary>
        /// Runs entirely under the userFolders lock. It either creates the folder entry on the
        /// first pass, or refreshes the existing one in place so that its Jobs dictionary, and the
        /// jobs already in flight, survive a settings change.
        /// </summary>
        private void UpdateFolders(String xmlConfigFilename)
        {
            lock (userFolders)
            {
                try
                {
                    // Every folder is marked removed first, and the flag is cleared below only on
                    // the entry matching userConfigFile, so any other entry stays marked.
                    foreach (JobsFolder folder in userFolders.Values)
                    {
                        folder.Removed = true;
                    }

                    if (userFolders.ContainsKey(userConfigFile))
                    {
                        JobsFolder folder = userFolders[userConfigFile];

                        // Reconnects on every pass, before the file time is checked, and a second
                        // time below if the connection settings changed.
                        folder.ConnectToFCServer();

                        folder.Removed = false;
                        FileInfo info = new FileInfo(this.userConfigFile);
                        // Any difference from the file's last write time, whether newer or older,
                        // counts as a change and re-reads the settings.
                        if (folder.LastUpdate != info.LastWriteTime)
                        {
                            // A throwaway folder parsed from the same file is used only as a
                            // source of new values; the existing object is kept and copied into
                            // field by field.
                            JobsFolder newFolder = new JobsFolder(userConfigFile);

                            //no need to update if server did not change
                            folder.Priority = newFolder.Priority;
                            folder.ErrorFolder = newFolder.ErrorFolder;
                            folder.CreateLog = newFolder.CreateLog;
                            folder.DestinationLogFilename = newFolder.DestinationLogFilename;
                            folder.DestinationLogFolder = newFolder.DestinationLogFolder;
                            folder.SelectedProfile = newFolder.SelectedProfile;

                            // URL and user are compared case-insensitively, while password and
                            // timeout are compared exactly. For example, changing only the letter
                            // case of the URL does not trigger a reconnect, but changing the
                            // timeout from 30 to 60 does.
                            if (newFolder.URL.ToLower() != folder.URL.ToLower() ||
                                newFolder.User.ToLower() != folder.User.ToLower() ||
                                newFolder.Password != folder.Password ||
                                newFolder.Timeout != folder.Timeout)
                            {
                                folder.URL = newFolder.URL;
                                folder.User = newFolder.User;
                                folder.Password = newFolder.Password;
                                folder.Timeout = newFolder.Timeout;                                
                                folder.ConnectToFCServer();
                            }

                            // When the processing folder changes, only jobs still in loaded status
                            // are dropped, so AddNewJobs can load them again from the new folder.
                            // Jobs already uploaded or further along keep running with their
                            // current state.
                            if (folder.ProcessingFolder.ToLower() != newFolder.ProcessingFolder.ToLower())
                            {
                                folder.ProcessingFolder = newFolder.ProcessingFolder;
                                // Uses the same lock as the AddNewJobs call below, so job removal
                                // and job loading never interleave.
                                lock (folder.Jobs)
                                {
                                    // Keys are collected first because removing entries from a
                                    // Dictionary while enumerating its Keys throws.
                                    List<String> listRemove = new List<string>();

                                    foreach (String jobKey in folder.Jobs.Keys)
                                    {
                                        Job job = folder.Jobs[jobKey];
                                        //if the processing folder is changed loaded jobs
                                        //must be reloaded
                                        if (job.Status == Job.JobStatus.loaded)
                                            listRemove.Add(jobKey);
                                    }

                                    // Removing a key that is no longer present does nothing, so a
                                    // duplicate entry here cannot throw.
                                    foreach (String key in listRemove)
                                        folder.Jobs.Remove(key);
                                }
                            }
                        }

                        // Picks up new job files on every pass, whether or not the settings
                        // changed.
                        lock (folder.Jobs)
                            folder.AddNewJobs();
                    }
                    else
                    {
                        // On the first pass the entry does not exist yet, so it is built from the
                        // file and its jobs are loaded. Later passes take the branch above.
                        userFolders[userConfigFile] = new JobsFolder(userConfigFile);
                        userFolders[userConfigFile].AddNewJobs();
                    }
                }
                catch
                { 
                    //eat the exception
                }
            }
        }

        /// <summary>
        /// Returns true when processingCount is zero, that is, when neither loop is running on this
        /// instance.
        /// </summary>
        public bool IsProcessing()
        {
            return (processingCount == 0);
        }

        /// <summary>
        /// Copies a settings file into refreshFolder as "&lt;emailID&gt;.CONFIG", for example
        /// emailID "a1" gives "...\a1.CONFIG". The copy happens only when the source exists and no
        /// copy is there yet, so an existing copy is never overwritten.
        /// </summary>
        public static void AddEmailSettingsToFolder(String emailID, String configPath)
        {
            String fullPath = Path.Combine(refreshFolder, emailID + ".CONFIG");

            // A failure to create the folder is swallowed; the File.Copy below then throws, that
            // is swallowed too, and nothing is copied.
            if (!Directory.Exists(refreshFolder))
            {
                try
                {
                    Directory.CreateDirectory(refreshFolder);
                }
                catch
                {//eat the exception
                }
            }

            // The File.Exists check on the target is what keeps File.Copy from throwing on an
            // existing file; a copy already in place is left as it was.
            if (File.Exists(configPath) && !File.Exists(fullPath))
            {
                try
                {
                    File.Copy(configPath, fullPath);
                    FileInfo infoConfig = new FileInfo(configPath);
                    FileInfo infoTarget = new FileInfo(fullPath);
                    // The copy receives the source file's access rules.
                    FileSecurity oldFileSecurity = infoConfig.GetAccessControl( );
                    // Passing true, true turns off inheritance from the target folder and keeps
                    // the inherited rules as explicit ones. As a result, the copy keeps exactly
                    // the access of the source file.
                    oldFileSecurity.SetAccessRuleProtection(true, true);
                    infoTarget.SetAccessControl(oldFileSecurity);

                }
                catch
                { 
                    //eat the exception
                }
            }
        }

        public static void DeleteEmailSettingsFromFolder(String emailID, String configPath)
        {
            // Only emailID decides which file is removed; a missing file means nothing is done.
            String fullPath = Path.Combine(refreshFolder, emailID + ".CONFIG");
            if (File.Exists(fullPath))
            {
                try
                {
                    File.Delete(fullPath);
                }
                catch
                { 
                    //eat the exception
                }
            }
        }

        /// <summary>
        /// Raised from whichever loop thread is processing a job, so handlers run on that thread
        /// and not on a form's thread.
        /// </summary>
        public event EventHandler<JobEventArgs> UpdateStatusEvent;
        /// <summary>
        /// Any exception thrown by a handler is swallowed here, so a failing subscriber cannot
        /// break the job loop that raised the event.
        /// </summary>
        protected virtual void OnUpdateStatusEvent(JobEventArgs e)
        {
            try
            {
                if (UpdateStatusEvent != null)
                {
                    UpdateStatusEvent(this, e);
                }
            }
            catch { }//eat the exception
        }

        /// <summary>
        /// Sets this thread's UI culture from a language value in the registry, so that resource
        /// strings used in logs and events follow that language. Keys are tried for three version
        /// numbers, newest first, and for each one the current user is checked before the local
        /// machine.
        /// </summary>
        private void SetLanguageThread()
        {
            try
            {
                // This starting value is replaced before it is used; if no value is found, the
                // thread culture is left as it was.
                int language = 1033;

                string officeLanguageName = @"Software\Microsoft\Office\15.0\Common\LanguageResources";

                RegistryKey rkCurrentUser = Registry.CurrentUser.OpenSubKey(officeLanguageName);

                // The search stops at the first key that exists. If that key has no UILanguage
                // value, no later key is tried and the culture stays unchanged.
                if (rkCurrentUser == null)
                {
                    // Set registry path value
                    officeLanguageName = @"Software\Microsoft\Office\15.0\Common\LanguageResources";
                    rkCurrentUser = Registry.LocalMachine.OpenSubKey(officeLanguageName);

                    if (rkCurrentUser == null)
                    {
                        // Set registry path value
                        officeLanguageName = @"Software\Microsoft\Office\14.0\Common\LanguageResources";
                        rkCurrentUser = Registry.CurrentUser.OpenSubKey(officeLanguageName);

                        if (rkCurrentUser == null)
                        {
                            // Set registry path value
                            officeLanguageName = @"Software\Microsoft\Office\14.0\Common\LanguageResources";
                            rkCurrentUser = Registry.LocalMachine.OpenSubKey(officeLanguageName);

                            if (rkCurrentUser == null)
                            {
                                // Set registry path value
                                officeLanguageName = @"Software\Microsoft\Office\12.0\Common\LanguageResources";
                                rkCurrentUser = Registry.CurrentUser.OpenSubKey(officeLanguageName);

                                if (rkCurrentUser == null)
                                {
                                    // Set registry path value
                                    officeLanguageName = @"Software\Microsoft\Office\12.0\Common\LanguageResources";
                                    rkCurrentUser = Registry.LocalMachine.OpenSubKey(officeLanguageName);
                                }
                            }
                        }
                    }
                }

                // Both the key and the value must be present before the culture is changed.
                if (rkCurrentUser != null && rkCurrentUser.GetValue("UILanguage") != null)
                {
                    // Get value of language from the registry
                    language = (int)rkCurrentUser.GetValue("UILanguage");
                    rkCurrentUser.Close();

                    // Set value of language
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);

                }
            }
            catch { }//eat the exception
        }

        /// <summary>
        /// Refreshes folders about every ten seconds until stopping is set, running on its own
        /// thread alongside ProcessJobs.
        /// </summary>
        public void FoldersProcessing()
        {
            // Counted before the language lookup, so this loop shows as running from its first
            // instruction.
            processingCount++;
            SetLanguageThread();
            try
            {
                while (true)
                {
                    if (stopping)
                        break;

                    // Each call takes the userFolders lock, so ProcessJobs waits for the refresh
                    // to finish before it picks a folder.
                    UpdateFolders("configSettings.XML");

                    // Ten one-second sleeps, rather than one ten-second sleep, let a stop request
                    // end the loop within about a second.
                    for (int j = 0; j < 10; j++)
                    {
                        if (stopping)
                            break;
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (stopping)
                        break;
                }
            }
            catch
            {}//eat the exception

            // Reached after a normal stop, and also after an exception, since the empty catch lets
            // control fall through; in both cases the count is decremented.
            processingCount--;
        }

        /// <summary>
        /// Builds the command text used in log lines: the process label, a space, the file name and
        /// a semicolon, then the arguments part only when there are arguments. For example,
        /// "run.exe" with "/x" gives "&lt;label&gt; run.exe;&lt;args label&gt; /x", while with no
        /// arguments the text ends at the semicolon.
        /// </summary>
        public String Format(String filename, String arguments)
        {
            return Resources.commandlineProcess + " " + filename + ";" + (String.IsNullOrEmpty(arguments) ? String.Empty : Resources.commandlineArguments + " " + arguments);
        }

        /// <summary>
        /// Starts the program without a window and without the shell, blocks until it exits, and
        /// returns its exit code. WaitForExit has no time limit, so the call returns only when the
        /// child process ends. A child that itself exits with -1 looks the same to callers as a
        /// failed start.
        /// </summary>
        public int RunExternalExe(int transactionID, String filename, String OriginalFilename, ProcessingSettings settings, String arguments = null)
        {

            int ExitCode = 0;

            using (Process proc = new Process())
            {
                
                proc.StartInfo.FileName = filename;
                // With no arguments given, StartInfo.Arguments keeps its default, so the program
                // starts with no command-line arguments.
                if (!String.IsNullOrEmpty(arguments))
                    proc.StartInfo.Arguments = arguments;

                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // With UseShellExecute false, FileName must name an executable rather than a
                // document, and CreateNoWindow only takes effect in this mode.
                proc.StartInfo.UseShellExecute = false;
                
                try
                {
                    proc.Start();
                    proc.WaitForExit();
                    // If Start or WaitForExit throws, the error is logged and -1 is returned, which
                    // callers treat as failure.
                    ExitCode = proc.ExitCode;
                }
                catch (Exception ex)
                {
                    ExitCode = -1;
                    // Logged with the success flag false, using the command text from Format,
                    // followed by the exception message.
                    Utils.WriteLog(transactionID,
                            false,
                            "\"" + OriginalFilename + "\";" + Resources.errorOSExecuting + ";" + Format(filename, arguments) + ": " + ex.Message,
                            settings.DestinationLogFolder,
                            settings.DestinationLogFilename,
                            settings.CreateLog);
                }
            }

            return ExitCode;
        }

        /// <summary>
        /// Holds the static lockObject for the whole run, so at most one program started through
        /// this method runs at a time in the process. Calls made straight to RunExternalExe are not
        /// held back.
        /// </summary>
        public int RunExternalExeSequential(int transactionID, String filename, String OriginalFilename, ProcessingSettings settings, String arguments = null)
        {
            int code = 0;
            lock (lockObject)
            {
                code = RunExternalExe(transactionID, filename, OriginalFilename, settings, arguments);
            }
            return code;
        }

        /// <summary>
        /// Each pass sleeps one second, chooses one folder in turn, and moves at most one job of
        /// that folder forward by one status step. A job therefore needs several passes to go from
        /// loaded to finished.
        /// </summary>
        public void ProcessJobs()
        {
            processingCount++;
            SetLanguageThread();
            // The catch is inside the loop, so an error in one pass does not end the job loop.
            int cnt = 0;
            while (true)
            {
                try
                {
                    if (stopping)
                        break;

                    System.Threading.Thread.Sleep(1000);

                    JobsFolder folder = null;

                    int sel;

                    lock (userFolders)
                    {
                        if (userFolders.Count > 0)
                        {
                            // Wraps the position to the current folder count. For example, with 3
                            // folders and cnt at 4, the pass takes index 1, which is the second
                            // folder in dictionary enumeration order. With one folder the index is
                            // always 0.
                            cnt = cnt % userFolders.Count;
                            sel = cnt;

                            foreach (JobsFolder folderTemp in userFolders.Values)
                            {
                                // sel counts down to zero, so the loop stops at the folder at
                                // position sel in enumeration order.
                                if (sel-- == 0)
                                {
                                    folder = folderTemp;
                                    break;
                                }
                            }
                        }
                    }

                    // Fixed: Ignore error on set processing path selection
                    if (folder != null && folder.Client != null)
                    {
                        // A folder without a client is skipped for this pass. A null job means the
                        // folder has nothing to hand out, and the pass ends without work.
                        Job job = folder.GetNextJob();

                        if (job != null)
                        {
                            int status = 0;
                            String errors = "";
                            //set the flag telling there is a job processing -> need this for batching
                            job.IsProcessing = true;

                            // The status decides the one step taken this pass: loaded uploads,
                            // uploaded polls, converted downloads, downloaded runs a command line
                            // or archives, and archived deletes files. Any failure sets error.
                            // Statuses not listed here fall through untouched.
                            switch (job.Status)
                            {
                                case Job.JobStatus.loaded:
                                    // Leaving the switch here keeps the job in loaded status; the
                                    // IsProcessing flag is still cleared after the switch.
                                    if (CriticalSection == true)
                                        break;

                                    // Fixed: Update current file processing status
                                    String curFileExt = (Path.GetExtension(job.FilePath).ToLower()).TrimStart(new Char[] { '.' });
                                    // The extension above is lower-cased with its dot removed, so
                                    // "C:\in\Report.DOCX" gives "docx". The profile name passes
                                    // through unchanged, and an empty name gives an empty string.
                                    String curProfile = job.ProcessingSettings.ConversionProfile.Length > 0 ? job.ProcessingSettings.ConversionProfile : "";

                                    // Fixed : showing invalid number in queue
                                    try
                                    {
                                        // This count uses the background processing folder, while
                                        // most later counts use the root archive folder, so the
                                        // queue figure can come from either folder depending on
                                        // the step.
                                        QueueFiles = Directory.GetFiles(job.ProcessingSettings.BackgroundProcessingFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                    }
                                    catch { }

                                    // Reports the file as started, with an empty error.
                                    OnUpdateStatusEvent(new JobEventArgs
                                    {
                                        Filename = job.OriginalFilename,
                                        CntQueue = QueueFiles,
                                        Error = "",
                                        CntErrors = ErrorsCount,
                                        CmdFilename = "",
                                        TagCmdFilename = ""
                                    });

                                    // Copy the objects in the job variable to data.
                                    UploadJobData data = new UploadJobData
                                    {
                                        Ext = curFileExt,
                                        SettingsName = curProfile,
                                        MaxPages = 0,
                                        Label = job.ResultPdfFilePath,
                                        FilePath = job.FilePath,
                                        Priority = job.ParentFolder.Priority,
                                        ProcessingSettings = job.ProcessingSettings
                                    };

                                    try
                                    {
                                        JobResult info = null;
                                        // An exception from the upload call is kept only as text
                                        // in errors, so the failure branch below can report it.
                                        try
                                        {
                                            // Need to using UploadJobEx5 because UploadJobEx4 not defined on DocumentFilter target.
                                            info = job.ParentFolder.Client.UploadJobEx5(data.Ext,
                                                                                        data.SettingsName,
                                                                                        data.MaxPages,
                                                                                        data.AdditionalOutput,
                                                                                        data.Label,
                                                                                        data.Priority,
                                                                                        File.ReadAllBytes(data.FilePath));
                                        }
                                        catch (Exception ex)
                                        {
                                            errors = ex.Message;
                                        }

                                        // Success needs a result, a non-empty job GUID and at
                                        // least one page. A result with zero pages is handled as a
                                        // failure, just like a missing result.
                                        if (info != null && !String.IsNullOrEmpty(info.JobGuid) && info.PageCount > 0)
                                        {
                                            // The GUID becomes the key for the later GetStatus,
                                            // GetJob, download and temporary-file naming.
                                            job.JobId = info.JobGuid;

                                            //Log
                                            Utils.WriteLog(job.TransactionId,
                                                true,
                                                "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + Resources.uploaded,
                                                job.ParentFolder.DestinationLogFolder,
                                                job.ParentFolder.DestinationLogFilename,
                                                job.ParentFolder.CreateLog);
                                        }
                                        else
                                        {
                                            // Fixed: Update file processing error
                                            try
                                            {
                                                // The server's error text replaces the exception
                                                // message only when a result came back; with
                                                // neither, errors stays empty.
                                                if (info != null)
                                                {
                                                    errors = info.Errors;
                                                }

                                                job.Status = Job.JobStatus.error;
                                                // ProcessJobError returns a file path. The event
                                                // shows that path plus the reason only when the file
                                                // exists; otherwise the Error field is empty.
                                                String curErrorFileName = job.ProcessJobError(errors);
                                                String curErrFileFullName = "";
                                                if (File.Exists(curErrorFileName))
                                                {
                                                    curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                                }

                                                try
                                                {
                                                    QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                                }
                                                catch { }

                                                OnUpdateStatusEvent(new JobEventArgs
                                                {
                                                    Filename = job.OriginalFilename,
                                                    CntQueue = QueueFiles,
                                                    Error = curErrFileFullName,
                                                    CntErrors = ErrorsCount,
                                                    CmdFilename = "",
                                                    TagCmdFilename = ""
                                                });
                                            }
                                            catch { } //eat the exception

                                            // Clearing the flag here is repeated after the switch
                                            // as well.
                                            job.IsProcessing = false;
                                            // Leaving the switch here skips the assignments below,
                                            // so a failed upload keeps its error status instead of
                                            // becoming uploaded.
                                            break;
                                        }
                                    }
                                    catch
                                    { 
                                    }

                                    // Reached after a successful upload, and also when logging
                                    // after a successful upload throws and the empty catch
                                    // swallows it. This stamp starts the two-second wait used by
                                    // the uploaded case.
                                    job.LastStatusCheck = DateTime.Now;
                                    job.Status = Job.JobStatus.uploaded;
                                    break;

                                case Job.JobStatus.uploaded:
                                    // A job is polled at most once every two seconds; a pass that
                                    // comes sooner does nothing for it.
                                    if ((DateTime.Now - job.LastStatusCheck).TotalMilliseconds > 2000)
                                    {
                                        try
                                        {
                                            // Each poll makes two server calls: one for the
                                            // numeric status and one for the job details, which
                                            // supply the error text.
                                            status = job.ParentFolder.Client.GetStatus(job.JobId);

                                            // Get job resultes information
                                            JobResult jresult = job.ParentFolder.Client.GetJob(job.JobId);
                                            if (jresult != null)
                                            {
                                                errors = jresult.Errors;
                                            }

                                            // Any status above 5 ends the job: 8 marks it
                                            // cancelled, and every other such value marks it an
                                            // error. A status of 5 or below that is not Converted
                                            // leaves it uploaded, to be polled again.
                                            if (status > 5)
                                            {
                                                if (status == 8)
                                                {
                                                    job.Status = Job.JobStatus.cancelled;                                                    
                                                }
                                                else
                                                {
                                                    // Fixed: Update file processing error
                                                    try
                                                    {
                                                        job.Status = Job.JobStatus.error;
                                                        String curErrorFileName = job.ProcessJobError(errors);
                                                        String  curErrFileFullName = "";
                                                        if (File.Exists(curErrorFileName))
                                                        {
                                                            curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                                        }

                                                        try
                                                        {
                                                            QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                                        }
                                                        catch { }

                                                        OnUpdateStatusEvent(new JobEventArgs
                                                        {
                                                            Filename = job.OriginalFilename,
                                                            CntQueue = QueueFiles,
                                                            Error = curErrFileFullName,
                                                            CntErrors = ErrorsCount,
                                                            CmdFilename = "",
                                                            TagCmdFilename = ""
                                                        });
                                                    }
                                                    catch { } //eat the exception
                                                }

                                                job.IsProcessing = false;
                                                // Leaving the switch here skips the time stamp
                                                // below, which does not matter because the job is no
                                                // longer polled.
                                                break;
                                            }

                                            // Only this exact value moves the job on to download.
                                            if (status == (int)InteractiveJobsProcessing.Processing.JobStatuses.Converted)
                                            {
                                                job.Status = Job.JobStatus.converted;

                                                Utils.WriteLog(job.TransactionId,
                                                    true,
                                                    "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + Resources.converted,
                                                    job.ParentFolder.DestinationLogFolder,
                                                    job.ParentFolder.DestinationLogFilename,
                                                    job.ParentFolder.CreateLog);
                                            }
                                        }
                                        catch
                                        {}//eat the exception

                                        // Also reached when either server call throws, so a server
                                        // failure leaves the job uploaded and simply delays the
                                        // next poll by two seconds.
                                        job.LastStatusCheck = DateTime.Now;
                                    }
                                    break;
                                case Job.JobStatus.converted:
                                    // The pair reports success only when both key and value are
                                    // non-empty, with the value being the log text. On failure the
                                    // value carries the error text, for example a key of "" leads
                                    // to the error branch.
                                    KeyValuePair<String, String> valueDown = job.DownloadFileJob();
                                    if (valueDown.Key.Length > 0 && valueDown.Value.Length > 0)
                                    {
                                        job.Status = Job.JobStatus.downloaded;

                                        Utils.WriteLog(job.TransactionId,
                                            true,
                                            "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + valueDown.Value,
                                            job.ParentFolder.DestinationLogFolder,
                                            job.ParentFolder.DestinationLogFilename,
                                            job.ParentFolder.CreateLog);
                                    }
                                    else
                                    {
                                        // Fixed: Update file processing error
                                        try
                                        {
                                            errors = valueDown.Value;

                                            job.Status = Job.JobStatus.error;
                                            String curErrorFileName = job.ProcessJobError(errors);
                                            String curErrFileFullName = "";
                                            if (File.Exists(curErrorFileName))
                                            {
                                                curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                            }

                                            try
                                            {
                                                QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                            }
                                            catch { }

                                            OnUpdateStatusEvent(new JobEventArgs
                                            {
                                                Filename = job.OriginalFilename,
                                                CntQueue = QueueFiles,
                                                Error = curErrFileFullName,
                                                CntErrors = ErrorsCount,
                                                CmdFilename = "",
                                                TagCmdFilename = ""
                                            });
                                        }
                                        catch { } //eat the exception
                                    }

                                    // Cleared whether the download succeeded or failed.
                                    job.IsProcessing = false;
                                    break;
                                case Job.JobStatus.downloaded:
                                    // The "PDF" comparison is case-sensitive, so a conversion type
                                    // of "pdf" would also go down the command-line path.
                                    if (job.ProcessingSettings.UseCommandline && job.ConversionType != "PDF")
                                    {
                                        // Path of the downloaded PDF for this job; for example,
                                        // job id "abc" gives "<temp folder>\abc.PDF".
                                        String tempDownloadDocument = Path.Combine(Job.tempDownloadDestinationPath, job.JobId + ".PDF");

                                        String jobName = job.OriginalFilename + " (" + tempDownloadDocument + ")";
                                        // The configured command line with this job's values
                                        // filled in. It is passed as the program's arguments, or
                                        // handed to subscribers in the event below.
                                        String tagCmdFilename = job.ReplaceCommandlineParams(job.ProcessingSettings.Commandline, job.IsAttachment);
                                        try
                                        {
                                            QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                        }
                                        catch { } 
                                        try
                                        {
                                            // Running now blocks this loop thread until the
                                            // program exits, so no other job of any folder
                                            // advances in the meantime.
                                            if (job.ProcessingSettings.ProcessFilesImmediately)
                                            {
                                                ProcessFileWithCmd(job, tagCmdFilename);
                                            }
                                            else
                                            {
                                                // Instead of running the program, writes "<temp
                                                // PDF>.CONFIG" holding the transaction id and
                                                // original file name. The event below is the only
                                                // one that fills in CmdFilename and TagCmdFilename.
                                                String configFile = tempDownloadDocument + ".CONFIG";
                                                XmlDocument doc = new XmlDocument();
                                                XmlElement root = doc.CreateElement("FILE_SETTINGS");
                                                XmlElement dataId = doc.CreateElement("TRANSACTIONID");
                                                dataId.InnerText = job.TransactionId.ToString();
                                                root.AppendChild(dataId);
                                                XmlElement data1 = doc.CreateElement("ORIGINAL_FILENAME");
                                                data1.InnerText = job.OriginalFilename.ToString();
                                                root.AppendChild(data1);

                                                doc.AppendChild(root);
                                                // XmlDocument.Save replaces any existing file of the
                                                // same name.
                                                doc.Save(configFile);

                                                // Update queue status
                                                OnUpdateStatusEvent(new JobEventArgs
                                                {
                                                    Filename = job.OriginalFilename,
                                                    CntQueue = QueueFiles,
                                                    Error = "",
                                                    CntErrors = ErrorsCount,
                                                    CmdFilename = jobName,
                                                    TagCmdFilename = tagCmdFilename
                                                });
                                            }
                                        }
                                        catch { }//eat the exception
                                    }

                                    // Runs after the command-line step whatever its outcome,
                                    // because exceptions in the block above are swallowed.
                                    // DeleteFilesJob returns an empty string on success and error
                                    // text otherwise.
                                    if (job.ProcessingSettings.UseCommandline && job.ConversionType != "PDF")
                                    {
                                        String value = job.DeleteFilesJob();
                                        if (value.Length > 0)
                                        {
                                            // Fixed: Update file processing error
                                            try
                                            {
                                                errors = value;

                                                job.Status = Job.JobStatus.error;
                                                String curErrorFileName = job.ProcessJobError(errors);
                                                String curErrFileFullName = "";
                                                if (File.Exists(curErrorFileName))
                                                {
                                                    curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                                }

                                                try
                                                {
                                                    QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                                }
                                                catch { }

                                                // Only this event reports the queue as one less than
                                                // the counted files.
                                                OnUpdateStatusEvent(new JobEventArgs
                                                {
                                                    Filename = job.OriginalFilename,
                                                    CntQueue = QueueFiles - 1,
                                                    Error = curErrFileFullName,
                                                    CntErrors = ErrorsCount,
                                                    CmdFilename = "",
                                                    TagCmdFilename = ""
                                                });
                                            }
                                            catch { } //eat the exception

                                            job.IsProcessing = false;
                                            break;
                                        }

                                        try
                                        {
                                            QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                        }
                                        catch { }
                                        OnUpdateStatusEvent(new JobEventArgs
                                        {
                                            Filename = job.OriginalFilename,
                                            CntQueue = QueueFiles,
                                            Error = "",
                                            CntErrors = ErrorsCount,
                                            CmdFilename = "",
                                            TagCmdFilename = ""
                                        });

                                        // Command-line jobs finish here and never go through
                                        // archiving.
                                        job.Status = Job.JobStatus.finished;
                                        break;
                                    }

                                    // Jobs converted to PDF, or any job when the command line is
                                    // turned off, are archived instead of handed to the external
                                    // program.
                                    if ((job.ProcessingSettings.UseCommandline && job.ConversionType == "PDF") || !job.ProcessingSettings.UseCommandline)
                                    {
                                        // Uses the same pair convention as the download step: both
                                        // parts non-empty means success, and the value is the log
                                        // or error text.
                                        KeyValuePair<String, String> valueArchive = job.ArchiveFileJob();
                                        if (valueArchive.Key.Length > 0 && valueArchive.Value.Length > 0)
                                        {
                                            job.Status = Job.JobStatus.archived;

                                            Utils.WriteLog(job.TransactionId,
                                                true,
                                                "\"" + job.OriginalFilename + "\";" + Path.ChangeExtension(job.FilePath, job.FileExtension) + ": " + valueArchive.Value,
                                                job.ParentFolder.DestinationLogFolder,
                                                job.ParentFolder.DestinationLogFilename,
                                                job.ParentFolder.CreateLog);

                                            try
                                            {
                                                // On success the queue is counted under the
                                                // background processing folder, while the failure
                                                // branch counts under the root archive folder.
                                                QueueFiles = Directory.GetFiles(job.ProcessingSettings.BackgroundProcessingFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                            }
                                            catch { }
                                            OnUpdateStatusEvent(new JobEventArgs
                                            {
                                                Filename = job.OriginalFilename,
                                                CntQueue = QueueFiles,
                                                Error = "",
                                                CntErrors = ErrorsCount,
                                                CmdFilename = "",
                                                TagCmdFilename = ""
                                            });
                                        }
                                        else
                                        {
                                            // Fixed: Update file processing error
                                            try
                                            {
                                                errors = valueArchive.Value;

                                                job.Status = Job.JobStatus.error;
                                                String curErrorFileName = job.ProcessJobError(errors);
                                                String curErrFileFullName = "";
                                                if (File.Exists(curErrorFileName))
                                                {
                                                    curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                                }

                                                try
                                                {
                                                    QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                                }
                                                catch { }

                                                OnUpdateStatusEvent(new JobEventArgs
                                                {
                                                    Filename = job.OriginalFilename,
                                                    CntQueue = QueueFiles,
                                                    Error = curErrFileFullName,
                                                    CntErrors = ErrorsCount,
                                                    CmdFilename = "",
                                                    TagCmdFilename = ""
                                                });
                                            }
                                            catch { } //eat the exception
                                        }

                                        // Cleared whether or not archiving succeeded; a successful
                                        // job stays archived and has its files deleted on a later
                                        // pass.
                                        job.IsProcessing = false;
                                        break;
                                    }
                                    break;
                                case Job.JobStatus.archived:
                                    // An empty return means the files were deleted; any text is
                                    // treated as the error message.
                                    String valueDelete = job.DeleteFilesJob();
                                    if (valueDelete.Length > 0)
                                    {
                                        // Fixed: Update file processing error
                                        try
                                        {
                                            errors = valueDelete;

                                            job.Status = Job.JobStatus.error;
                                            String curErrorFileName = job.ProcessJobError(errors);
                                            String curErrFileFullName = "";
                                            if (File.Exists(curErrorFileName))
                                            {
                                                curErrFileFullName = curErrorFileName + " (" + errors + ")";
                                            }

                                            try
                                            {
                                                QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                            }
                                            catch { }

                                            OnUpdateStatusEvent(new JobEventArgs
                                            {
                                                Filename = job.OriginalFilename,
                                                CntQueue = QueueFiles,
                                                Error = curErrFileFullName,
                                                CntErrors = ErrorsCount,
                                                CmdFilename = "",
                                                TagCmdFilename = ""
                                            });
                                        }
                                        catch { } //eat the exception

                                        job.IsProcessing = false;
                                        // Leaving the switch here keeps the error status and skips
                                        // finishing the job.
                                        break;
                                    }

                                    try
                                    {
                                        QueueFiles = Directory.GetFiles(job.ProcessingSettings.RootArchiveFolder, "*.CONFIG*", SearchOption.AllDirectories).Length;
                                    }
                                    catch { }
                                    OnUpdateStatusEvent(new JobEventArgs
                                    {
                                        Filename = job.OriginalFilename,
                                        CntQueue = QueueFiles,
                                        Error = "",
                                        CntErrors = ErrorsCount,
                                        CmdFilename = "",
                                        TagCmdFilename = ""
                                    });

                                    // Final state for archived jobs; later passes find nothing to
                                    // do for it in this switch.
                                    job.Status = Job.JobStatus.finished;
                                    break;
                            }
                            // Cleared after every handled step, including the pass where
                            // CriticalSection held a loaded job back.
                            job.IsProcessing = false;
                        }
                        
                    }

                    // Advancing here moves the next pass on to the next folder.
                    cnt++;
                }
                catch
                {} //eat the exception
            }

            // Reached only through the stopping check, since exceptions are caught inside the
            // loop.
            processingCount--;
        }

        /// <summary>
        /// Resolves the configured program path, first through Utils.FolderPathFromVariables and
        /// then through environment variables such as "%ProgramFiles%". It runs the program only
        /// when the file exists and ends in ".exe", compared case-insensitively; otherwise the job
        /// is left untouched.
        /// </summary>
        private void ProcessFileWithCmd(Job job, string parameters)
        {
            int code = 0;
            
            //the file, its variables expanded, exists and it must be an executable
            String fullPath = Environment.ExpandEnvironmentVariables(Utils.FolderPathFromVariables(job.ProcessingSettings.ProcessExe));
            if (File.Exists(fullPath) && Path.GetExtension(fullPath).ToLower() == ".exe")
            {
                if (fullPath.Length > 0 && File.Exists(fullPath))
                {
                    // SequentialCall makes this run wait for any other serialized run in the
                    // process to finish.
                    if (job.ProcessingSettings.SequentialCall)
                        code = RunExternalExeSequential(job.TransactionId, fullPath, job.OriginalFilename, job.ProcessingSettings, parameters);
                    else
                        code = RunExternalExe(job.TransactionId, fullPath, job.OriginalFilename, job.ProcessingSettings, parameters);

                    // On exit code 0, the temporary PDF is either recorded in the list of files to
                    // delete later, when DoNotDeleteTemp is set, or deleted at once. Job files are
                    // then deleted, and the text DeleteFilesJob returns is not checked here.
                    if (code == 0)
                    {
                        try
                        {
                            String tempDownloadDocument = Path.Combine(Job.tempDownloadDestinationPath, job.JobId + ".PDF");
                            //if it succeeded we need to delete and remove the jobId from the list and delete the pdf and config
                            if(job.ProcessingSettings.DoNotDeleteTemp)
                                InteractiveJobsProcessing.Processing.AddJobIDToList(InteractiveJobsProcessing.Processing.JobIdsToDeleteAfterCommandline, InteractiveJobsProcessing.Processing.JobsToDeleteFilePath, job.JobId, tempDownloadDocument);
                            else
                            {
                                if (File.Exists(tempDownloadDocument))
                                    File.Delete(tempDownloadDocument);
                            }
                            job.DeleteFilesJob();
                        }
                        catch { }//eat the exception
                    }
                    else
                        if (code < 0)
                            InteractiveJobsProcessing.Processing.DeleteJobIDFromList(InteractiveJobsProcessing.Processing.JobIds, InteractiveJobsProcessing.Processing.JobsFilePath, job.JobId);
                        

                    // The caller still runs DeleteFilesJob afterwards and sets either error or
                    // finished itself, so this status lasts only until then.
                    job.Status = Job.JobStatus.finished;

                    // Logged with the success flag true for any exit code; the code itself is
                    // written at the end of the line, for example "... = 2".
                    Utils.WriteLog(job.TransactionId,
                        true,
                        "\"" + job.OriginalFilename + "\";" + Format(fullPath, parameters) + ";" + Resources.finishExitCode + " = " + code,
                        job.ProcessingSettings.DestinationLogFolder,
                        job.ProcessingSettings.DestinationLogFilename,
                        job.ProcessingSettings.CreateLog);
                }
            }
        }
    }
}
