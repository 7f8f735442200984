/*
 * Asks the Windows shell for a file name's type description and its small and large icons.
 * SHGFI_USEFILEATTRIBUTES with FILE_ATTRIBUTE_NORMAL makes the shell work from the name and
 * extension rather than opening the file. The constructor does both shell calls at once, and the
 * properties return the cached results. Dispose destroys both icon handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace NETCommon.Shell
{
    public class FileInformation : IDisposable
	{
        internal struct SHFILEINFO
        {
          public IntPtr hIcon;         // icon
          public int iIcon;             // icon index
          public int dwAttributes;     // SFGAO_ flags
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] 
          public string szDisplayName;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)] 
          public string szTypeName;
        };

        [DllImport("shell32.dll")]
		static extern int SHGetFileInfoA(
			string path, 
			uint attributes,
			ref SHFILEINFO shfi, 
			uint fileInfoSize, 
			uint flags);

		private const uint SHGFI_TYPENAME		= 0x0000000400;
		private const uint SHGFI_ICON			= 0x000000100;
		/// <summary>
		/// Zero, so the large icon is what the shell returns whenever SHGFI_SMALLICON is not set.
		/// </summary>
		private const uint SHGFI_LARGEICON		= 0x000000000;
		private const uint SHGFI_SMALLICON		= 0x000000001;
		private const uint SHGFI_USEFILEATTRIBUTES = 0x00000010;

		private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

		private string typeName;
		private Icon smallIcon;
		private Icon largeIcon;

		private void Init(string fileName)
		{
			SHFILEINFO shfi = new SHFILEINFO();
			// The first call fetches the type name and the small icon together. typeName is copied
			// before the struct is reused for the large-icon call.
			SHGetFileInfoA(fileName, FILE_ATTRIBUTE_NORMAL,
				ref shfi, (uint)Marshal.SizeOf(shfi),
				SHGFI_USEFILEATTRIBUTES | SHGFI_TYPENAME | SHGFI_ICON | SHGFI_SMALLICON);

			this.smallIcon = Icon.FromHandle(shfi.hIcon);
			this.typeName = shfi.szTypeName;
			SHGetFileInfoA(fileName, FILE_ATTRIBUTE_NORMAL,
				ref shfi, (uint)Marshal.SizeOf(shfi),
				SHGFI_USEFILEATTRIBUTES | SHGFI_ICON | SHGFI_LARGEICON);

			this.largeIcon = Icon.FromHandle(shfi.hIcon);
		}

		public FileInformation(string fileName)
		{
			this.Init(fileName);
		}

		public Icon SmallIcon
		{
			get
			{
				return this.smallIcon;
			}
		}

		public Icon LargeIcon
		{
			get
			{
				return this.largeIcon;
			}
		}

		public string FileTypeName
		{
			get
			{
				return this.typeName;
			}
		}

		public void Dispose()
		{
			// An Icon made by Icon.FromHandle does not own its handle, so DestroyIcon is called
			// explicitly. Setting the fields to null makes a repeated Dispose do nothing.
			if (largeIcon != null)
			{
				DestroyIcon(largeIcon.Handle);
				largeIcon.Dispose();
				largeIcon = null;
			}
			if (smallIcon != null)
			{
				DestroyIcon(smallIcon.Handle);
				smallIcon.Dispose();
				smallIcon = null;
			}
		}

		[DllImport("user32.dll")]
		static extern int DestroyIcon(IntPtr iconHandle);
	}
}
