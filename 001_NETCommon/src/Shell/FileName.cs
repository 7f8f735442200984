/*
 * Static path helpers for Windows: character cleanup, temp file naming, file operations that catch
 * exceptions and report a bool, unique name generation, and conversion to UNC form. The Safe
 * methods build on each other; SafeMoveFile, for example, is SafeFileExists, then SafeCopyFile,
 * then SafeDeleteFile. GetUNCPath first asks WNetGetUniversalNameW, through GetRemoteNameInfo,
 * about mapped drives. If that yields nothing, it looks for a local share whose path is the drive
 * root. The temp naming settings and counter are static, so they apply to the whole process.
 * RemoteNameInfo carries the three strings the network lookup returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using NETCommon.Properties;

namespace NETCommon.Shell
{
	public class FileName
	{
		/// <summary>
		/// Default limit for GetUniquePath, which tries the suffixes 1 through 9999.
		/// </summary>
		public const int MaxIterations = 10000;

		private const int UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;
		private const int REMOTE_NAME_INFO_LEVEL = 0x00000002;
		/// <summary>
		/// Means the buffer was too small in GetRemoteNameInfo's size query, and that more share
		/// entries remain in GetSharePath.
		/// </summary>
		private const int ERROR_MORE_DATA = 234;
		private const int NOERROR = 0;

		// net related constants
		private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
		private const int NERR_Success = 0;

		[StructLayout(LayoutKind.Sequential)]
		private struct REMOTE_NAME_INFO
		{
			public IntPtr lpUniversalName;
			public IntPtr lpConnectionName;
			public IntPtr remainingPath;
		}

		[DllImport("mpr.dll", EntryPoint="WNetGetUniversalNameW", CharSet=CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U4)]
		private static extern int WNetGetUniversalNameW(
			string lpLocalPath, 
			[MarshalAs(UnmanagedType.U4)]int dwInfoLevel, 
			IntPtr lpBuffer, 
			[MarshalAs(UnmanagedType.U4)] ref int lpBufferSize);

		/// <summary>
		/// Mirrors the level-2 share record, so successive entries can be read at a fixed stride of
		/// Marshal.SizeOf.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		private struct SHARE_INFO_2
		{
			public string shi2_netname;
			[MarshalAs(UnmanagedType.U4)]
			public int shi2_type;
			public string shi2_remark;
			[MarshalAs(UnmanagedType.U4)]
			public int shi2_permissions;
			[MarshalAs(UnmanagedType.U4)]
			public int shi2_max_uses;
			[MarshalAs(UnmanagedType.U4)]
			public int shi2_current_uses;
			public string shi2_path;
			public string shi2_passwd;
		}

		[DllImport("Netapi32.dll", SetLastError=true)]
		static extern int NetApiBufferFree(IntPtr Buffer);


		[DllImport("Netapi32.dll", CharSet=CharSet.Unicode)]
		static extern int NetShareEnum(
			 string ServerName,
			 int level,
			 ref IntPtr bufPtr,
			 uint prefmaxlen,
			 ref int entriesread,
			 ref int totalentries,
			 ref int resume_handle
			);


		/*
		 * Reemplaza caracteres no permitidos por <paramref name="replaceWith"/>.
		 * Si esta es "", eliminará los caracteres
		 */
		public static string ReplaceNotAllowed(string fileName, string replaceWith, bool isFile)
		{
			string result = fileName;
            char[] notAllowed = isFile?Path.GetInvalidFileNameChars():Path.GetInvalidPathChars();
			foreach (char c in notAllowed)
			{
                // Dots are never replaced, so extensions survive. For example, "a:b?.txt" with "_"
                // and isFile true gives "a_b_.txt".
                if (c== '.')
                {
                    continue;
                }
				result = result.Replace(c.ToString(), replaceWith);
			}
			return result;
		}
        /// <summary>
        /// Subfolder of the system temp path used by GetTempFile when TmpFolderPath is unset or
        /// missing.
        /// </summary>
        private static String tmpFolderName = "nc";
        public static String TmpFolderName
        {
            get { return tmpFolderName; }
            set { tmpFolderName = value; }
        }
        private static String tmpPrefix = "nc";
        public static String TmpPrefix
        {
            get { return tmpPrefix; }
            set { tmpPrefix = value; }
        }
        public static String TmpFolderPath { get; set; }
        /// <summary>
        /// Shared by all threads. IncCounter's Interlocked.Increment gives every call a distinct
        /// value, and the first call returns 1.
        /// </summary>
        public static long tmpCounter = 0;
        public static Int64 IncCounter()
        {
            return Interlocked.Increment(ref tmpCounter);
        }
        public static String PrefixCounter()
        {
            // Prefix "nc" with counter 7 gives "nc7".
            return String.Format("{0}{1}", tmpPrefix, IncCounter());
        }
        public static String GetTempFile(string ext)
        {
            String tempf = Path.GetTempPath();
            // TmpFolderPath is used only if it already exists and is never created. The fallback
            // subfolder is created on demand.
            if (!String.IsNullOrEmpty(TmpFolderPath) && Directory.Exists(TmpFolderPath))
            {
                tempf = TmpFolderPath;
            }
            else
            {
                tempf = Path.Combine(tempf, TmpFolderName);
                if (!Directory.Exists(tempf))
                {
                    Directory.CreateDirectory(tempf);
                }
            }
            // Stays 0 if querying the current process throws.
            int procid = 0;
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    procid = p.Id;
                }

            }
            catch { }
            DateTime dt = DateTime.Now;

            // Milliseconds are appended without padding, so 5 ms adds "5" and 50 ms adds "50".
            // Uniqueness comes from the pid and the counter.
            string time = dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + dt.Millisecond.ToString();

            string pid = procid.ToString();

            string tmp_count;
            tmp_count = PrefixCounter();
            // The format is time$pid_prefixcounter.ext. Dots are trimmed from both ends of ext, so
            // ".tmp" and "tmp" both give one dot. Only the path is returned; no file is created.
            string filename = String.Concat(time,"$", pid, "_", tmp_count, ".", ext.Trim(new char[] { '.' }));
            tempf = Path.Combine(tempf, filename);
            return tempf;
           
        }

		public static void SafeDeleteFiles(string[] files)
		{
			foreach (string s in files)
			{
				SafeDeleteFile(s);
			}
		}

        /// <summary>
        /// Every failed attempt sleeps 1 second, so N tries can block for up to N seconds. With
        /// zero or a negative value the loop never runs, and SafeDeleteFile returns false without
        /// deleting.
        /// </summary>
        private static int maxDeleteTries = 1;
        public static int MaxDeleteTries
        {
            get
            {
                return FileName.maxDeleteTries;
            }
            set
            {
                FileName.maxDeleteTries = value;
            }
        }
		public static bool SafeDeleteFile(string filePath)
		{
			try
			{
				if (String.IsNullOrEmpty(filePath)) return false;

				// A missing file gives false, the same result as a failed delete.
				if (!File.Exists(filePath)) return false;

				for (int i = MaxDeleteTries; i > 0; i--)
				{
					try
					{
						File.Delete(filePath);
						return true;
					}
					catch
					{
						Thread.Sleep(1000);
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeMoveFile(string src, string dst)
		{
			try
			{
				if (!SafeFileExists(src)) return false;
				// The copy overwrites the destination. If the source then cannot be deleted, the
				// copy stays at dst and the method returns false.
				return SafeCopyFile(src, dst, true) && SafeDeleteFile(src);
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeLaunchFile(string filePath)
		{
			try
			{
				if (!SafeFileExists(filePath)) return false;

				// The Process object is disposed at once, which does not end the started process.
				using (Process p = Process.Start(filePath))
				{
					return true;
				}
			}
			catch
			{
				return false;
			}
		}


		public static bool SafeDeleteFolder(string folder, bool recursive)
		{
			if (String.IsNullOrEmpty(folder)) return false;
			try
			{
				if (!Directory.Exists(folder)) return false;
				// With recursive false a non-empty folder throws, which is reported as false.
				Directory.Delete(folder, recursive);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeClearFolder(string folder)
		{
			try
			{
				if (String.IsNullOrEmpty(folder)) return false;

				if (!Directory.Exists(folder)) return false;

				// Only top-level files are deleted and subfolders are untouched. The method
				// returns true even if some deletes failed.
				string[] files = Directory.GetFiles(folder);
				foreach (string f in files)
				{
					SafeDeleteFile(f);
				}
				return true;
			}
			catch
			{
				return false;
			}

		}

		public static bool SafeCopyFile(string srcFile, string dstFile, bool overwrite)
		{
			try
			{
				// With overwrite false, an existing destination counts as success and nothing is
				// copied.
				if (!overwrite)
					if (File.Exists(dstFile)) return true;

				File.Copy(srcFile, dstFile, overwrite);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static void VerySafeCopyFileThrowOnError(string src, string dst)
		{
			string errorMessage;
			// Hae may tener un error y sin embargo el archivo ha sido copiado sin problemas
			// Esto ocurre, por ej, cuando el proceso no tiene permisos para modificar el 
			// time stamp del archivo destino
			// -------
			if (!VerySafeCopyFile(src, dst, out errorMessage))
				throw new Exception(errorMessage);
		}


		public static bool VerySafeCopyFile(string src, string dst, out string errorMessage)
		{
			Exception exc = null;
			errorMessage = "";
			try
			{
				if (!SafeFileExists(src)) throw new Exception("The source file does not exists");
						  
				// An empty source is treated as an error, as is a missing one.
				if (SafeGetFileSize(src) == 0)
					throw new Exception("The source file does not exists or its length is 0 byte");

				File.Copy(src, dst, true);
				if (SafeGetFileSize(dst) == 0)
					throw new Exception("The file was not copied or the destination file length is 0 byte");

				// Completeness is judged only by equal lengths; contents are not compared.
				if (SafeGetFileSize(src) != SafeGetFileSize(dst))
					throw new Exception("Not all data was copied to the destination file");
			}
			catch (UnauthorizedAccessException uaex)
			{
				exc = uaex;
			}
			catch (IOException ioex)
			{
				exc = ioex;
			}
			catch(Exception ex)
			{
				exc = ex;
			}
			if (exc!=null)
			{
				// Returns true only when none of the checks above threw.
				errorMessage = Utils.GetExceptionMessage(exc);
			}
			return exc == null;
		}

		public static bool SafeRenameFile(string srcFile, string dstFile)
		{
			try
			{
				// File.Move throws if dstFile exists, so that case returns false.
				File.Move(srcFile, dstFile);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeFileExists(string filePath)
		{
			if (String.IsNullOrEmpty(filePath)) return false;
			try
			{
				return File.Exists(filePath);
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeFolderExists(string folderPath)
		{
			if (String.IsNullOrEmpty(folderPath)) return false;
			try
			{
				return Directory.Exists(folderPath);
			}
			catch
			{
				return false;
			}
		}

		public static bool SafeCreateFolder(string folder)
		{
			if (String.IsNullOrEmpty(folder)) return false;
			try
			{
				if (!SafeFolderExists(folder))
					Directory.CreateDirectory(folder);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static long SafeGetFileSize(string filePath)
		{
			try
			{
				if (String.IsNullOrEmpty(filePath)) return 0;
				// A missing file, an empty path and an access error all give 0, the same as an
				// empty file.
				if (!File.Exists(filePath)) return 0;
				FileInfo fi = new FileInfo(filePath);
				return fi.Length;
			}
			catch
			{
				return 0;
			}
		}

		public static String ChangeFolderOfFile(String file, String newFolder)
		{
			return Path.Combine(newFolder, Path.GetFileName(file));
		}

		public static bool IsFileExistsInAnotherFolder(String fileNameOrPath, String anotherFolder)
		{
			String destFile = "";
			// A backslash marks a path, and only its file name is kept. Otherwise the argument is
			// treated as a bare name.
			if (fileNameOrPath.IndexOf('\\') >= 0)
			{
				destFile = ChangeFolderOfFile(fileNameOrPath, anotherFolder);
			}
			else
			{
				destFile = Path.Combine(anotherFolder, fileNameOrPath);
			}
			try
			{
				return File.Exists(destFile);
			}
			catch
			{
				return false;
			}
		}
		
		public static String GetUniquePath(String fileName, int maxIterations)
		{
			try
			{
				if (!File.Exists(fileName))
				{
					return fileName;
				}
				String dir = Path.GetDirectoryName(fileName);
				String pureName = Path.GetFileNameWithoutExtension(fileName);
				String ext = Path.GetExtension(fileName);
				// If "C:\d\a.txt" exists, this tries "C:\d\a (1).txt", then "C:\d\a (2).txt", and
				// so on up to maxIterations - 1.
				for (int i = 1; i < maxIterations; i++)
				{
					String s = String.Format("{0} ({1}){2}", pureName, i, ext);
					String result = Path.Combine(dir, s);
					if (!File.Exists(result))
					{
						return result;
					}
				}
				throw new FileNameException(Resources.strErrUniquePath);
			}
			catch (FileNameException fnex)
			{
				// Rethrown here so the generic catch below does not wrap it a second time.
				throw fnex;
			}
			catch (Exception e)
			{
				throw new FileNameException(Resources.strErrUniquePath, e);
			}
		}

		public static string GetUniquePath(String fileName)
		{
			return GetUniquePath(fileName, MaxIterations);
		}


		public static String GetUNCPath(String path)
		{
			return GetUNCPath(path, false);
		}

		public static String GetUNCPath(String path, bool throwOnError)
		{
			try
			{
				// Leaves exactly one trailing backslash, so "Z:\data" becomes "Z:\data\" and a
				// bare drive becomes "Z:\".
				path = path.TrimEnd(new char[] { '\\' }) + "\\";
				Uri uri = new Uri(path);
				// UNC input is returned with its trailing backslash. The other branches trim it.
				if (uri.IsUnc)
				{
					return path;
				}
				string drive = "";
				int i = path.IndexOf(':');
				// A path with no colon is returned unchanged.
				if (i > 0)
				{
					drive = path.Substring(0, i) + ":\\";
				}
				else
				{
					return path;
				}
				RemoteNameInfo rni =  GetRemoteNameInfo(path,false);
				if (rni==null)
				{
					// Local-drive fallback, which matches only a share of the whole drive root.
					// For "C:\work\" with share "Cdrive" on that root, the result is
					// "\\MACHINE\Cdrive\work".
					string unc = @"\\"+Environment.MachineName + "\\";
					string sh = GetSharePath(drive);
					if (sh != "")
					{
						unc += sh;
					}
					else
						return path;
					return (unc + path.Substring(i+1)).TrimEnd(new char[] { '\\' });
				}
				return rni.UniversalName.TrimEnd(new char[]{'\\'});
			}
			catch(Exception ex)
			{
				// With throwOnError false, every failure returns "".
				if (throwOnError)
					throw ex;
				else 
					return "";
			}
		}
		private static string GetSharePath(string localPath)
		{
			int entriesRead = 0;
			int totalEntries = 0; 
			int iResumeHandle = 0;
			int iReturn = 0;
			do{
				IntPtr bufPtr = IntPtr.Zero;
				try
				{
					// Level 2 with MAX_PREFERRED_LENGTH asks for all entries. The resume handle
					// continues the enumeration when ERROR_MORE_DATA comes back.
					iReturn = NetShareEnum(null, 2, ref bufPtr, MAX_PREFERRED_LENGTH, ref entriesRead, ref totalEntries, ref iResumeHandle);
					if ((iReturn == NERR_Success) || (iReturn == ERROR_MORE_DATA))
					{
						IntPtr pBuff = bufPtr;
						for (int i = 0;i < entriesRead;i++)
						{
							SHARE_INFO_2 shi2 = (SHARE_INFO_2)Marshal.PtrToStructure(pBuff, typeof(SHARE_INFO_2));
							// Compared case-insensitively through ToLower.
							if (shi2.shi2_path.ToLower() == localPath.ToLower())
							{
								return shi2.shi2_netname;
							}
							// Moves to the next record in the returned array.
							pBuff = new IntPtr(pBuff.ToInt64() + Marshal.SizeOf(typeof(SHARE_INFO_2)));
						}
					}
				}
				finally
				{
					// Runs on the early return after a match as well, so the buffer is freed on
					// every exit from the loop body.
					if (bufPtr != IntPtr.Zero)
						NetApiBufferFree(bufPtr);
				}
			}while (iReturn == ERROR_MORE_DATA);
			return "";
		}
		public static RemoteNameInfo GetRemoteNameInfo(String path, bool throwOnError)
		{
			try
			{
				
				int aBufferSize = 0;
				int result;
				// The size query passes a nonzero dummy pointer and size 0 so the API reports
				// ERROR_MORE_DATA and the required size. Any other result, such as a drive that is
				// not mapped, becomes a Win32Exception.
				if ((result = WNetGetUniversalNameW(path, REMOTE_NAME_INFO_LEVEL, (IntPtr)IntPtr.Size, ref aBufferSize)) != ERROR_MORE_DATA)
				{
					throw new System.ComponentModel.Win32Exception(result);
				}
				IntPtr buffer = Marshal.AllocCoTaskMem(aBufferSize);
				try
				{
					if ((result = WNetGetUniversalNameW(path, REMOTE_NAME_INFO_LEVEL,
						buffer, ref aBufferSize)) != NOERROR)
					{
						throw new System.ComponentModel.Win32Exception(result);
					}
					// The struct's pointers point into the same buffer, so the strings are copied
					// out before finally frees it.
					REMOTE_NAME_INFO remoteNameInfo = 
					  (REMOTE_NAME_INFO) Marshal.PtrToStructure(buffer, 
					  typeof(REMOTE_NAME_INFO));
					return new RemoteNameInfo(
						Marshal.PtrToStringAuto(remoteNameInfo.lpUniversalName), 
						Marshal.PtrToStringAuto(remoteNameInfo.lpConnectionName),
						Marshal.PtrToStringAuto(remoteNameInfo.remainingPath));
				}
				finally
				{
					if (buffer != IntPtr.Zero)
						Marshal.FreeCoTaskMem(buffer);
				}
	
			}
			catch(Exception ex)
			{
				// GetUNCPath treats null as "not a mapped drive" and falls back to the share
				// search.
				if (throwOnError)
					throw ex;
				else
					return null;
			}
		}

		public static String ChangeFolderOfFile(String file, String fileRootFolder, String newRootFolder)
		{
			// For file "C:\src\a\b\f.txt", root "C:\src" and new root "D:\dst", the result is
			// "D:\dst\a\b\f.txt". Only the lengths are compared; the root is not checked to be a
			// prefix.
			String fileFolder = Path.GetDirectoryName(file).TrimEnd(new char[] { '\\' });
			fileRootFolder = fileRootFolder.TrimEnd(new char[] { '\\' });
			String subFolder = "";
			if (fileFolder.Length > fileRootFolder.Length)
			{
				subFolder = fileFolder.Substring(fileRootFolder.Length).Trim(new char[] { '\\' }).Trim();
			}
			String result = newRootFolder.TrimEnd(new char[] { '\\' });
			if (!String.IsNullOrEmpty(subFolder))
			{
				result += "\\" + subFolder;
			}
			return result + "\\" + Path.GetFileName(file);
		}

		public static String ChangeFolderOfFile(String file, String fileRootFolder, String newRootFolder, bool createFolder)
		{
			String result = ChangeFolderOfFile(file, fileRootFolder, newRootFolder);
			if (createFolder)
			{
				// Creation failures are ignored and the path is still returned.
				SafeCreateFolder(Path.GetDirectoryName(result));
			}
			return result;
		}

		public static bool IsPathEqual(string p1, string p2)
		{
			// TrimEnd with an empty array trims whitespace. The comparison therefore ignores case,
			// trailing spaces and trailing backslashes, so "C:\A\ " equals "c:\a".
			string s1 = p1.ToLower().TrimEnd(new char[] { }).TrimEnd(new char[] { '\\' }).TrimEnd(new char[] { });
			string s2 = p2.ToLower().TrimEnd(new char[] {}).TrimEnd(new char[] { '\\' }).TrimEnd(new char[] { });
			return s1 == s2;
		}

		public static string GetFolderName(string folderPath)
		{
			if (String.IsNullOrEmpty(folderPath)) return "";
			// "C:\a\b\file.txt" gives "b", and "C:\a\b" gives "a". A root has no directory name
			// and gives "".
			String folder = Path.GetDirectoryName(folderPath) ?? "";
			int i = folder.LastIndexOf('\\');
			if (i < 0)
				return folder;
			else
				return folder.Substring(i + 1);

		}
		
	}

	/// <summary>
	/// Read-only holder for the result of GetRemoteNameInfo. The parameterless constructor sets all
	/// three strings to "".
	/// </summary>
	public class RemoteNameInfo
	{
		private string universalName;
		private string connectionName;
		private string remainingPath;

		public RemoteNameInfo(string universalName, string connectionName, string remainingPath)
		{
			this.universalName = universalName;
			this.connectionName = connectionName;
			this.remainingPath = remainingPath;
		}

		public RemoteNameInfo()
			: this("","","")
		{
			
		}
		
		public String UniversalName
		{
			get
			{
				return this.universalName;
			}
		}

		public String ConnectionName
		{
			get
			{
				return this.connectionName;
			}
		}

		public String RemainingPath
		{
			get
			{
				return this.remainingPath;
			}
		}
	}
}
