// Stand-in for ZipStorer, the single-file ZIP library that the profile import and export
// (PrepareFiles.GfixProfiles.cs) compile in under System.IO.Compression. It is not served, so
// this class offers only the members those callers use and does the work with
// System.IO.Compression.ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public enum Compression
        {
            Store = 0
        }

        public class ZipFileEntry
        {
            // Name inside the archive, with '/' between folders.
            public string FilenameInZip;

            internal ZipArchiveEntry Entry;
        }

        private FileStream stream;
        private ZipArchive archive;

        // A new instance holds no archive; Close and Dispose on it do nothing.
        public ZipStorer()
        {
        }

        // Creates (or overwrites) the file and opens it for adding entries. ZipArchive on .NET
        // Framework keeps no archive comment, so the comment is not written.
        public static ZipStorer Create(string filename, string comment)
        {
            ZipStorer zip = new ZipStorer();
            zip.stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            zip.archive = new ZipArchive(zip.stream, ZipArchiveMode.Create, true);
            return zip;
        }

        // Opens an existing archive. Read access gives a read-only archive; any write access
        // allows entries to be added.
        public static ZipStorer Open(string filename, FileAccess access)
        {
            ZipStorer zip = new ZipStorer();
            zip.stream = new FileStream(filename, FileMode.Open, access, access == FileAccess.Read ? FileShare.Read : FileShare.None);
            try
            {
                zip.archive = new ZipArchive(zip.stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update, true);
            }
            catch
            {
                zip.stream.Dispose();
                throw;
            }
            return zip;
        }

        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            if (archive == null)
                throw new InvalidOperationException("No archive is open.");

            ZipArchiveEntry entry = archive.CreateEntry(NormalizedName(filenameInZip), CompressionLevel.NoCompression);
            entry.LastWriteTime = File.GetLastWriteTime(pathname);
            using (Stream source = new FileStream(pathname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Stream target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            if (archive == null)
                throw new InvalidOperationException("No archive is open.");

            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            }
            return entries;
        }

        // Writes the entry's data to filename. A folder entry creates the folder.
        public bool ExtractFile(ZipFileEntry zfe, string filename)
        {
            if (archive == null)
                throw new InvalidOperationException("No archive is open.");

            ZipArchiveEntry entry = zfe.Entry ?? archive.GetEntry(zfe.FilenameInZip);
            if (entry == null)
                return false;

            if (entry.FullName.EndsWith("/"))
            {
                Directory.CreateDirectory(filename);
                return true;
            }

            using (Stream source = entry.Open())
            using (Stream target = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(target);
            }
            File.SetLastWriteTime(filename, entry.LastWriteTime.DateTime);
            return true;
        }

        // Writes the central directory (for a new or changed archive) and closes the file.
        public void Close()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private static string NormalizedName(string filenameInZip)
        {
            string name = filenameInZip.Replace('\\', '/');
            if (name.Length > 1 && name[1] == ':')
                name = name.Substring(2);
            return name.TrimStart('/');
        }
    }
}
