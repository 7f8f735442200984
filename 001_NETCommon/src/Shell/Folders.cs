/*
 * Resolves well-known locations: the entry assembly and process executable paths, per-user and
 * common special folders, a GalviVel folder under the common program files folders, and temp.
 * ReplaceFolderVars substitutes these into %NAME% placeholders in a template string.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;



namespace NETCommon.Shell
{
	public static class Folders
	{
		public static String GetEntryAssemblyPath()
		{
			// CodeBase is a file URI, and LocalPath turns it into a plain path. This throws when
			// GetEntryAssembly returns null.
			return new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
		}

		public static String GetEntryAssemblyFolder()
		{
			return Path.GetDirectoryName(GetEntryAssemblyPath());
		}

		public static String GetCurrentProcessFolder()
		{
			return Path.GetDirectoryName(GetCurrentProcessPath());
		}

		public static String GetCurrentProcessPath()
		{
			return Process.GetCurrentProcess().MainModule.FileName;
		}

		public static string GetAppDataFolder()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		}

		public static string GetCommonAppDataFolder()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		}

		public static string GetMyDocumentsFolder()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		}

		public static string GetDesktopFolder()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		}

		public static string GetGalviVelFolder(bool create)
		{
            // With create false the path is only computed, whether or not it exists.
            string ret = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) +"\\GalviVel";
            if (create && !Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }
            return ret;
		}

		public static string GetGalviVelFolder()
		{
			return GetGalviVelFolder(false);
		}
        private static string CommonFilesx86Folder()
        {
            // A 64-bit process, or a 32-bit process under WOW64 where PROCESSOR_ARCHITEW6432 is
            // set, reads CommonProgramFiles(x86). Otherwise the plain variable is used.
            if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("CommonProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("CommonProgramFiles");
        }

        public static string GetGalviVelFolderX86()
        {
            string ret = Path.Combine(CommonFilesx86Folder(), "GalviVel");
            return ret;
        }


		public static string GetTempFolder()
		{
			return Path.GetTempPath();
		}
		public static string ReplaceFolderVars(string template)
		{
			// Replacement is literal and case-sensitive. Every getter runs even when its
			// placeholder is absent, and the GalviVel folder is never created here.
			return template.Replace("%PROCESS_PATH%", GetCurrentProcessPath())
				.Replace("%PROCESS_FOLDER%", GetCurrentProcessFolder())
				.Replace("%USER_APPDATA_FOLDER%", GetAppDataFolder())
				.Replace("%COMMON_APPDATA_FOLDER%", GetCommonAppDataFolder())
				.Replace("%MYDOCUMENTS_FOLDER%", GetMyDocumentsFolder())
				.Replace("%DESKTOP_FOLDER%", GetDesktopFolder())
				.Replace("%GALVIVEL_FOLDER%", GetGalviVelFolder())
				.Replace("%TEMP_FOLDER%", GetTempFolder())
				.Replace("%PROGRAM_FILES_FOLDER%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
		}


	}
}
