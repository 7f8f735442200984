/*
 * Holds process-wide application state: the executable's configuration file with its "AppConfig"
 * section, the parsed command line and the application name, plus helpers for auto-start
 * registration and single-instance detection. The static constructor loads the configuration
 * before first use, and Init then has to be called, since CommandLine and the name used for
 * registry values stay null until it runs. OneInstance finds a running copy through a per-session
 * named event or by process name, while OneInstance2 uses a per-process named event and a
 * background waiter so that a second launch can notify the first.
 */
using System;
using System.Text;
using System.Configuration;
using System.Reflection;
using Microsoft.Win32;
using NETCommon.UI.Forms;
using System.IO;
using NETCommon.Shell;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NETCommon.App;
using NETCommon.UI.Utils;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using System.Windows.Forms.VisualStyles;
namespace NETCommon.App
{
    public class NETApplication
    {
        /// <summary>
        /// Both fields stay null when the file can't be opened or the section can't be read; the
        /// section is tested for null before it is used.
        /// </summary>
        static Configuration config;
        static AppConfigSection appConfigSection;
        static CommandLine commandLine;
        static string applicationName;
        
        static NETApplication()
        {
            try
            {
                // OpenExeConfiguration adds ".config" to the given executable path, so the
                // settings come from that file next to the entry assembly.
                config = ConfigurationManager.OpenExeConfiguration(Folders.GetEntryAssemblyPath());
                appConfigSection = config.GetSection("AppConfig") as AppConfigSection;
            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns false only when the section exists with an empty folder and the user cancels the
        /// folder dialog; in every other case it returns true.
        /// </summary>
        public static bool Init(string[] args, string appTitle, string appName)
        {
            commandLine = new CommandLine(args);

            AppMessageBox.Caption = appTitle;
            applicationName = appName;

            // First check for the configuration section
            if (appConfigSection != null)
            {
                // An empty value triggers the prompt; the chosen folder is saved right away, so
                // later starts skip the dialog.
                if (appConfigSection.ConfigFolder == "")
                {
                    using (ConfigFolderForm form = new ConfigFolderForm(""))
                    {
                        if (form.ShowDialog() != DialogResult.OK)
                        {
                            return false;
                        }
                        appConfigSection.ConfigFolder = form.Folder;
                    }
                    NETApplication.Configuration.Save();
                }
            }
            
            return true;
        }

        public static string ApplicationName
        {
            get { return applicationName; }
            set { applicationName = value; }
        }

        public static System.Configuration.Configuration Configuration
        {
            get { return config; }
        }

        public static AppConfigSection AppConfigSection
        {
            get { return appConfigSection; }
        }

        public static CommandLine CommandLine
        {
            get { return commandLine; }
        }

        public static string ConfigFolder
        {
            get
            {
                if (appConfigSection != null)
                {
                    return appConfigSection.ConfigFolder;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (appConfigSection != null)
                {
                    appConfigSection.ConfigFolder = value;
                }
            }
        }

        public static string ExpandedConfigFolder
        {
            get
            {                
                // The literal token %APPNAME% is replaced after Folders.ReplaceFolderVars runs:
                // with ApplicationName "Viewer", a folder ending in "\%APPNAME%" ends in
                // "\Viewer".
                return Folders.ReplaceFolderVars(ConfigFolder).Replace("%APPNAME%", applicationName);
            }
        }

        public static void SaveConfiguration()
        {
            if (config != null)
            {
                config.Save();
            }
        }

        /// <summary>
        /// Activate another instance of the current application. Global event name should be specified
        /// </summary>
        /// <param name="eventName">Global event name used to identify another app. instance.</param>
        /// <param name="hwnd">The handle of the window to activate</param>
        /// <param name="showWindow">The windows should be activated</param>
        /// <returns>If there is an already running instance, true; otherwise, false.</returns>
        public static bool ActivateAnotherInstance(string eventName, IntPtr hwnd, bool showWindow)
        {
            return OneInstance.ActivateAnotherInstance(eventName, hwnd, showWindow);
        }

        public static string GetConfigFolder(bool expand, bool create)
        {
            string s = expand ? ExpandedConfigFolder : ConfigFolder;
            // CreateDirectory also makes missing parent folders and does nothing when the folder
            // already exists.
            if (create)
            {
                Directory.CreateDirectory(s);
            }

            return s;
        }

        /// <summary>
        /// The return value tells whether the Run key could be read, and autoStart tells whether
        /// the entry named after the application points at this executable. When the key is
        /// missing, Registry.GetValue returns null, the Trim throws, and the result is false.
        /// </summary>
        public static bool GetAutoStart(bool localMachine, out bool autoStart)
        {
            autoStart = false;
            
            try
            {
                if (localMachine)
                {
                    string v = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", applicationName, "");
                    // A missing value reads as "", which matches no path, so autoStart stays false
                    // while the method still returns true.
                    v = v.Trim(new char[] { '"' });

                    // The test is a case-insensitive prefix match after quotes are trimmed from
                    // both ends, so trailing arguments still count: "\"X\app.exe\" /min" loses
                    // only its leading quote and still starts with "X\app.exe".
                    autoStart = v.ToLower().StartsWith(Folders.GetCurrentProcessPath().ToLower());

                    return true;
                }
                else
                {
                    string v = (string)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", applicationName, "");

                    v = v.Trim(new char[] { '"' });
                    autoStart = v.ToLower().StartsWith(Folders.GetCurrentProcessPath().ToLower());

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set the auto-start for this application
        /// </summary>
        /// <param name="localMachine"></param>
        /// <param name="autoStart"></param>
        public static bool SetAutoStart(bool localMachine, bool autoStart, string param)
        {            
            try
            {
                // Enabling writes the quoted executable path plus the optional parameter, e.g.
                // "\"X\app.exe\" /min". Writing under HKEY_LOCAL_MACHINE normally needs
                // administrator rights, and a refusal ends in the catch that returns false.
                if (autoStart)
                {
                    if (localMachine)
                    {
                        string v = Folders.GetCurrentProcessPath();
                        // The quotes keep a path that contains spaces as a single token, and
                        // GetAutoStart strips them again.
                        v = "\"" + v + "\"";
                        if (!String.IsNullOrEmpty(param))
                        {
                            v += " " +  param;
                        }

                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", applicationName, v);
                    }
                    else
                    {
                        string v = Folders.GetCurrentProcessPath();
                        v = "\"" + v + "\"";
                        if (!String.IsNullOrEmpty(param))
                        {
                            v += " " + param;
                        }

                        Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", applicationName, v);
                    }
                }
                else
                {
                    if (localMachine)
                    {
                        RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                        try
                        {
                            // DeleteValue throws when the value is absent; the empty catch ignores
                            // that, so turning auto-start off twice still returns true.
                            k.DeleteValue(applicationName);
                        }
                        catch { }
                        k.Close();
                    }
                    else
                    {
                        RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                        try
                        {
                            k.DeleteValue(applicationName);
                        }
                        catch { }
                        k.Close();
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetVersion()
        {
            try
            {
                return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            }
            catch
            {
                return "";
            }
        }

        public static string GetAppTitleWithVersion()
        {
            // Example: caption "Editor" and version "2.1.5" give "Editor (v2.1.5)".
            return AppMessageBox.Caption + " (v" + GetVersion() + ")";
        }
    }

    /// <summary>
    /// Maps the "AppConfig" element. ConfigFolder is required, so reading a section that lacks it
    /// throws, and the static constructor then leaves the section null.
    /// </summary>
    public class AppConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("ConfigFolder", IsRequired=true)]
        public string ConfigFolder
        {
            get { return (string)base["ConfigFolder"]; }
            set { base["ConfigFolder"] = value; }
        }
        public AppConfigSection()
        { }
    }

    /// <summary>
    /// Detects another running copy through native window and event calls. The static constructor,
    /// which runs on first use, records one other process with the same executable name in the same
    /// session and the first top-level window owned by that process. ActivateAnotherInstance then
    /// decides through a session-scoped named event, or through that recorded process when no event
    /// name is given.
    /// </summary>
    public static class OneInstance
    {
        [DllImport("User32.dll")]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern int SendMessage(IntPtr hwnd, uint msg, int wparam, int lparam);

        [DllImport("User32.dll")]
        static extern int SetActiveWindow(IntPtr hwnd);

        [DllImport("User32.dll")]
        static extern int SetForegroundWindow(IntPtr hwnd);

        [DllImport("User32.dll")]
        static extern int EnumWindows(EnumProc proc, int lParam);

        [DllImport("User32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hwnd, ref int processId);

        [DllImport("User32.dll")]
        static extern int ShowWindow(IntPtr hwnd, int show);

        [DllImport("User32.dll")]
        static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        [DllImport("User32.dll")]
        static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("Kernel32.dll")]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, int bManualReset, int bIntialState, string lpName);

        [DllImport("Kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenEvent(UInt32 dwDesiredAccess, bool bInheritHandle, string lpName);

        /// <summary>
        /// Set by the window enumeration or by SetAnotherWindowHandle; zero when no window was
        /// found.
        /// </summary>
        static IntPtr anotherWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Zero means no other copy was found.
        /// </summary>
        static int anotherProcessId = 0;
        delegate int EnumProc(IntPtr hwnd, int lParam);

        static string GetProcessName()
        {
            return System.IO.Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static OneInstance()
        {
            // Find another instance of the current process (same process name)
            Process[] processes = Process.GetProcessesByName(GetProcessName());
            Process current = Process.GetCurrentProcess();

            foreach (Process p in processes)
            {
                // Copies in other sessions are skipped, and the loop stops at the first match.
                if (p.Id != current.Id && p.SessionId == current.SessionId)
                {
                    anotherProcessId = p.Id;
                    break;
                }
            }

            // The target process id is passed as lParam so the callback can compare each window's
            // owner against it.
            EnumWindows(EnumProcCallback, anotherProcessId);
        }

        public static void SetAnotherWindowHandle(string title)
        {
            // Replaces the enumerated handle with the top-level window that has this title, or
            // with zero when FindWindow finds none.
            anotherWindowHandle = FindWindow(null, title);
        }

        private static int GetSessionID()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    return p.SessionId;
                }
            }
            catch
            {
                // When the session can't be read, 0 is used, so the event name still gets a
                // suffix.
                return 0;
            }
        }

        private static string FormatEventName(string eventName)
        {
            // Example: "MyApp" in session 1 becomes "MyApp_1"; the suffix keeps copies running in
            // different sessions apart.
            return eventName + "_" + GetSessionID();
        }

        public static bool ActivateAnotherInstance(string eventName, IntPtr windowHandle, bool showWindow)
        {
            if (!String.IsNullOrEmpty(eventName))
            {
                eventName = FormatEventName(eventName);

                // Opening succeeds only when some process already created the event, which marks a
                // running instance.
                IntPtr evt = OpenEvent(/*EVENT_ALL_ACCESS*/0x1F0003, false, eventName);

                if (evt != IntPtr.Zero)
                {
                    CloseHandle(evt);
                    
                    // A handle passed by the caller takes priority when showing is requested;
                    // otherwise the enumerated handle is used. SW_SHOWNORMAL restores a minimized
                    // window before it is brought to the front.
                    if (windowHandle != IntPtr.Zero && showWindow != false)
                    {
                        ShowWindow(windowHandle, /*SW_SHOWNORMAL*/1);
                        SetForegroundWindow(windowHandle);
                        SetActiveWindow(windowHandle);        
                    }
                    else if (anotherWindowHandle != IntPtr.Zero)
                    {
                        if (showWindow)
                        {
                            ShowWindow(anotherWindowHandle, 1);
                            SetForegroundWindow(anotherWindowHandle);
                            SetActiveWindow(anotherWindowHandle);
                        }
                    }
                    // True means another instance exists, whether or not a window was shown.
                    return true;
                }
                else
                {
                    // The returned handle is neither stored nor closed, so the event exists for
                    // the rest of this process's life and later launches will find it.
                    CreateEvent(IntPtr.Zero, 0, 0, eventName);
                }
            }
            else
            {
                // Without an event name, the answer rests on the process-name scan done by the
                // static constructor.
                if (anotherProcessId != 0)
                {
                    if (anotherWindowHandle != IntPtr.Zero)
                    {
                        if (showWindow)
                        {
                            ShowWindow(anotherWindowHandle, 1);
                            SetForegroundWindow(anotherWindowHandle);
                            SetActiveWindow(anotherWindowHandle);
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returning 0 stops EnumWindows at the first window owned by the target process; returning
        /// 1 continues the enumeration.
        /// </summary>
        private static int EnumProcCallback(IntPtr hwnd, int lParam)
        {
            int processId = 0;
            
            GetWindowThreadProcessId(hwnd, ref processId);

            if (processId == lParam)
            {
                anotherWindowHandle = hwnd;
                return 0;
            }
            
            return 1;
        }
    }

    /// <summary>
    /// Works per instance: the constructor takes a snapshot of the current process and looks for
    /// another process of the same name in the same session. ProcessOneInstance then either signals
    /// that process's named event and returns true, or creates this process's own event and a
    /// background thread that raises Notified each time a later copy signals it. Dispose stops that
    /// thread.
    /// </summary>
    public class OneInstance2 : IDisposable
    {
        public string ProcessName { get; private set; }
        public int SessionId { get; private set; }
        public int ProcessId { get; private set; }
        public string RunningEventName { get; private set; }
        public Process CurrentProcess { get; private set; }
        public Process AnotherProcess { get; private set; }
        
        EventWaitHandle waitHandle;
        Thread waitThread;
        /// <summary>
        /// volatile so the wait thread reads the value Dispose wrote rather than a cached one.
        /// </summary>
        volatile bool disposed;
        
        public OneInstance2(string eventName)
	    {
            RunningEventName = eventName;
            Init();
	    }

        public void Dispose()
        {
            try
            {
                if (waitHandle != null)
                {
                    // Setting the event wakes the wait thread once more, which raises no Notified
                    // once disposed is set; the Close that follows makes its next wait throw
                    // ObjectDisposedException, which ends the loop.
                    disposed = true;
                    waitHandle.Set();
                    try
                    {
                        waitHandle.Close();
                    }
                    catch { }
                }
            }
            catch { }
        }

        string FormatRunningEvent(int processId, int sessionId)
        {
            // Example: "MyApp" with process 1234 in session 1 gives "MyApp_1234_1". Because the
            // process id is part of the name, each copy's event is distinct, and Notify needs the
            // target's id.
            return RunningEventName + "_" + processId + "_" + sessionId;
        }

        public bool IsRunning
        {
            get { return AnotherProcess != null; }
        }

        public void Notify()
        {
            try
            {
                // Fails quietly when no other process was found, when it has not yet called Setup,
                // or when it has exited, since OpenExisting then throws.
                string eventName = FormatRunningEvent(AnotherProcess.Id, AnotherProcess.SessionId);
                using (EventWaitHandle evt = EventWaitHandle.OpenExisting(eventName))
                {
                    evt.Set();
                }
            }
            catch
            {                
            }
        }

        /// <summary>
        /// Setup the another insance wait handles and thread
        /// </summary>
        public void Setup()
        {
            // Auto-reset means each Set releases one wait, so one notification produces one
            // Notified.
            waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, FormatRunningEvent(ProcessId, SessionId));
            
            waitThread = new Thread(new ParameterizedThreadStart(WaitThreadProc));
            // As a background thread it doesn't keep the process alive at exit.
            waitThread.IsBackground = true;
            waitThread.Start(null);
        }

        public bool ProcessOneInstance()
        {
            if (IsRunning)
            {
                Notify();
                return true;
            }
            else
            {
                Setup();

                return false;
            }
        }

        public event EventHandler Notified;

        void WaitThreadProc(object data)
        {
            while (true)
            {
                try
                {
                    // The 10 ms timeout turns the wait into a polling loop. Notified is raised on
                    // this thread, not on the UI thread, so handlers that touch forms have to
                    // marshal the call themselves.
                    if (waitHandle.WaitOne(10) && !disposed)
                    {
                        EventHandler h = Notified;
                        if (h!= null)
                        {
                            h(this, EventArgs.Empty);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    //ignore this exception, disposed by Dispose
                    break;
                }
                catch
                {
                }
            }
        }

        void Init()
        {
            CurrentProcess = Process.GetCurrentProcess();
            SessionId = CurrentProcess.SessionId;
            ProcessId = CurrentProcess.Id;
            ProcessName = CurrentProcess.ProcessName;

            // Matching uses ProcessName, which is the executable name without its extension.
            Process[] process = Process.GetProcessesByName(CurrentProcess.ProcessName);

            foreach (Process p in process)
            {
                if (p.SessionId == SessionId)
                {
                    if (p.Id != ProcessId)
                    {
                        // The loop has no break, so when several copies run, the last one listed
                        // is kept.
                        AnotherProcess = p;
                    }
                }
            }
        }
    }
}
