/*
 * Wraps the Windows service control manager to delete a service, change the account it runs under,
 * and read that account. The instance holds one manager handle: each operation notes whether the
 * handle was already open, opens it if needed, and closes it afterwards only if it opened it
 * itself. Callers can therefore keep the handle open across calls with OpenSCManager and release
 * it with CloseSCManager or Dispose. Service handles are opened for each call and closed before it
 * returns. Static helpers locate the system directory and the system profile's Desktop folder.
 */
using System;
using System.Runtime.InteropServices;
using NETCommon.UI.Utils;
using System.Security.Principal;
using System.IO;

namespace NETCommon.Services
{
    /// <summary>
    /// A class for interoperation with Windows Service Installation
    /// </summary>
    public class SCM : IDisposable
    {
        public const UInt32 SC_MANAGER_ALL_ACCESS = 0xF003F;
        public const UInt32 SERVICE_ALL_ACCESS = 0xF01FF;
        public const UInt32 SERVICE_NO_CHANGE = 0xFFFFFFFF;
        public const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;
        
        
        /// <summary>
        /// The fields must follow the order of the native QUERY_SERVICE_CONFIG layout, because
        /// PtrToStructure reads them in declaration order.
        /// </summary>
        struct QUERY_SERVICE_CONFIG
        {
            public UInt32 serviceType;
            public UInt32 startType;
            public UInt32 errorControl;
		    public string binaryPath;
		    public string loadGroupOrder;
		    public UInt32 tagId;
		    public string dependencies;
		    public string serviceStartName;
		    public string displayName;             
        }

        [DllImport("advapi32.dll")]
        private static extern IntPtr OpenSCManager(
            string machineName, string databaseName, UInt32 desiredAccess);

        [DllImport("advapi32.dll")]
        private static extern int CloseServiceHandle(IntPtr serviceHandle);

        [DllImport("advapi32.dll")]
        private static extern int DeleteService(
            IntPtr serviceHandle);

        
        [DllImport("advapi32.dll")]
        private static extern int ChangeServiceConfig(
            IntPtr serviceHandle, UInt32 serviceType, UInt32 startType, UInt32 errorControl,
            string binaryPath, string loadGroupOrder, UInt32 tagId, string dependencies, 
            string serviceStartName, string password, string displayName);

        [DllImport("advapi32.dll")]
        private static extern IntPtr OpenService(
            IntPtr scmHandle, string serviceName, UInt32 desiredAccess);

        /// <summary>
        /// SetLastError lets GetServiceAccount read the error with Marshal.GetLastWin32Error after
        /// a failed call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int 
            QueryServiceConfig(IntPtr serviceHandle, IntPtr qsc, UInt32 buffSize, out UInt32 bytesNeeded);

        [DllImport("kernel32.dll")]
        private static extern UInt32 GetLastError();
        
        /// <summary>
        /// Zero means the manager is not open, which IsSCManagerOpen and CloseSCManager both rely
        /// on.
        /// </summary>
        IntPtr scmHandle = IntPtr.Zero;

        public SCM()
        {

        }
        
        public bool IsSCManagerOpen
        {
            get { return this.scmHandle != IntPtr.Zero; }
        }

        /// <summary>
        /// Opens the manager on the local machine with full access. If it is already open, this
        /// just returns true.
        /// </summary>
        public bool OpenSCManager()
        {
            if (IsSCManagerOpen)
            { return true; }
            
            this.scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            return this.scmHandle != IntPtr.Zero;
        }

        /// <summary>
        /// Returns true only if the manager and the service both open and the delete call reports
        /// success.
        /// </summary>
        public bool DeleteService(String serviceName)
        {
            // Remembered so that the finally block closes the manager only if this call opened it.
            bool hadScm = IsSCManagerOpen;
            try
            {
                if (this.OpenSCManager())
                {
                    IntPtr serviceHandle = OpenService(scmHandle, serviceName, SERVICE_ALL_ACCESS);
                    try
                    {
                        if (serviceHandle != IntPtr.Zero)
                        {
                            return DeleteService(serviceHandle) != 0;
                        }
                    }
                    finally
                    {
                        if (serviceHandle != IntPtr.Zero)
                        {
                            CloseServiceHandle(serviceHandle);
                        }
                    }
                }
                

                return false;
            }
            finally
            {
                if (!hadScm)
                {
                    CloseSCManager();
                }
            }

        }
        
        /// <summary>
        /// The handle is set to zero even if closing throws, so IsSCManagerOpen becomes false.
        /// </summary>
        public void CloseSCManager()
        {
            try
            {
                if (scmHandle != IntPtr.Zero)
                { CloseServiceHandle(scmHandle);
                }
            }
            finally
            {
                scmHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Changes the account the service runs under
        /// </summary>
        /// <param name="account">Account that should run the service, "LocalSystem" for Local System</param>
        public bool ChangeServiceAccount(String serviceName, String account, String password)
        {
            bool hadScm = IsSCManagerOpen;
            try
            {
                if (!this.OpenSCManager())
                { return false;}
                IntPtr serviceHandle = OpenService(scmHandle, serviceName, SERVICE_ALL_ACCESS);
                try
                {
                    if (serviceHandle == IntPtr.Zero)
                    { return false; }

                    string strStartNameUser = account;
                   
                    // SERVICE_NO_CHANGE and the null strings leave every setting except the
                    // account and password unchanged.
                    int retChange = ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE,
                            null, null, 0, null, strStartNameUser, password, null);
                    

                    if (retChange != 0)
                    {
                        string sErr = "";
                        // After a successful change, any account other than LocalSystem (compared
                        // case-insensitively) also needs the right to log on as a service. A
                        // leading .\ is removed first, so .\ServiceUser becomes ServiceUser. Any
                        // error text from SetRight is shown to the user, but the return value
                        // still reflects only the configuration change.
                        if (strStartNameUser.ToLower() != "LocalSystem".ToLower())
                        {
                            if (strStartNameUser.StartsWith(@".\"))
                            {
                                strStartNameUser = strStartNameUser.Substring(2);
                            }
                            LSAUtility.SetRight(strStartNameUser, "SeServiceLogonRight", out sErr);
                            if (!String.IsNullOrEmpty(sErr))
                            {
                                AppMessageBox.DisplayError(sErr);
                            }
                        }
                    }

                    return (retChange != 0);

                }
                finally
                {
                    if (serviceHandle != IntPtr.Zero) CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                if (!hadScm)
                {
                    CloseSCManager();
                }
            }
        }

        /// <summary>
        /// Returns the account the service runs under, or null when the manager or service cannot
        /// be opened or the query fails.
        /// </summary>
        public String GetServiceAccount(String serviceName)
        {
            bool hadScm = IsSCManagerOpen;
            try
            {
                if (!this.OpenSCManager())
                { return null; }
                IntPtr serviceHandle = OpenService(scmHandle, serviceName, SERVICE_ALL_ACCESS);
                if (serviceHandle == IntPtr.Zero)
                {
                    return null;
                }
                try
                {
                    IntPtr queryServiceConfig = IntPtr.Zero;
                    
                    UInt32 needed = 0;
                    //query for nedded buffer length
                    int ret = QueryServiceConfig(serviceHandle, IntPtr.Zero, 0, out needed);
                    // The probe with a zero-sized buffer is expected to fail. If it returns
                    // nonzero instead, the code falls through and returns null.
                    if (ret == 0)
                    {
                        // Check for GetLastError to be ERROR_INSUFFICIENT_BUFFER, otherwise the function has really failed
                        if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                        { return null; }

                        // needed holds the byte count for the struct plus the strings it points
                        // to, which are stored in the same buffer.
                        queryServiceConfig = Marshal.AllocHGlobal((int)needed);
                        try
                        {
                            ret = QueryServiceConfig(serviceHandle, queryServiceConfig, needed, out needed);
                            if (ret == 0)
                            { return null; }
                            
                            // serviceStartName is read here, before the finally block frees the
                            // buffer.
                            QUERY_SERVICE_CONFIG conf = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(queryServiceConfig, typeof(QUERY_SERVICE_CONFIG));
                            return conf.serviceStartName;
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(queryServiceConfig);
                        }
                    }
                }
                finally
                {
                    if (serviceHandle != IntPtr.Zero) CloseServiceHandle(serviceHandle);
                }
                return null;
            }
            finally
            {
                if (!hadScm)
                {
                    CloseSCManager();
                }
            }
        }

        /// <summary>
        /// Closes the shared manager handle if it is still open.
        /// </summary>
        public void Dispose()
        {
            CloseSCManager();
        }

        /// <summary>
        /// Returns the system directory, taking into account x64 specifics
        /// </summary>
        /// <returns></returns>
        public static String GetSystemDirectory()
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            
            // A Program Files path containing (x86), such as the one a 32-bit process sees on
            // 64-bit Windows, selects %windir%\SysWOW64. Otherwise the normal system directory is
            // returned.
            if (path.ToLower().IndexOf("(x86)") >= 0) //64 bit machine
            {
                return Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "SysWOW64");
            }
            
            return System.Environment.SystemDirectory; //32 bit machine
        }

        /// <summary>
        /// Appends config\systemprofile to the system directory. Any error gives an empty string.
        /// </summary>
        public static String GetSystemProfilePath()
        {
            try
            {
                string systemDir = GetSystemDirectory();
                systemDir = Path.Combine(systemDir, @"config\systemprofile");
                return systemDir;
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// True only if the system profile's Desktop folder exists. Errors give false.
        /// </summary>
        public static Boolean CheckSystemProfile()
        {
            try
            {
                string systemDir = GetSystemProfilePath();
                if (String.IsNullOrEmpty(systemDir))
                { return false; }
                
                systemDir = Path.Combine(systemDir, @"Desktop");
                return Directory.Exists(systemDir);
            }
            catch
            {
                return false;
            }
            
        }
        
        /// <summary>
        /// Creates the Desktop folder under the system profile path along with any missing parent
        /// folders. An existing folder also gives true, and errors give false.
        /// </summary>
        public static Boolean CreateSystemProfile()
        {
            try
            {
                string systemDir = GetSystemProfilePath();
                systemDir = Path.Combine(systemDir, @"Desktop");
                
                if (String.IsNullOrEmpty(systemDir))
                { return false; }
                
                return Directory.CreateDirectory(systemDir) != null;
            }
            catch
            {
                return false;
            }
        }
        
    }
    
}
