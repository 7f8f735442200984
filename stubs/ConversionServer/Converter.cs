// Stands in for the conversion server's job queue and renderer: keeps the uploaded jobs, reads
// each upload (a PMTX package entry by entry) and renders one PDF page per document.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ConversionServer
{
    /// <summary>
    /// The status numbers GetStatus answers. The client reads 4 as converted, above 5 as failed
    /// and 8 as cancelled.
    /// </summary>
    public static class JobStatus
    {
        public const int Queued = 2;
        public const int Converted = 4;
        public const int Downloaded = 5;
        public const int Failed = 6;
        public const int NotFound = 7;
    }

    public class ServerJob
    {
        public int Id;
        public string Guid = "";
        public string Label = "";
        public string UserName = "";
        public int Status = JobStatus.Queued;
        public string Errors;
        public int PageCount;
        public DateTime Created;
        public DateTime Started;
        public DateTime Finished;
        public byte[] Result;
    }

    public class Converter
    {
        private const int TextLines = 40;
        private readonly ServerSettings settings;
        private readonly ConcurrentDictionary<string, ServerJob> jobs = new ConcurrentDictionary<string, ServerJob>(StringComparer.OrdinalIgnoreCase);
        private int lastId;

        // Leading bytes an upload of that type must start with to be readable.
        private static readonly Dictionary<string, byte[][]> Signatures = new Dictionary<string, byte[][]>
        {
            { "pdf", new[] { Encoding.ASCII.GetBytes("%PDF") } },
            { "msg", new[] { new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } } },
            { "doc", new[] { new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } } },
            { "xls", new[] { new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } } },
            { "ppt", new[] { new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } } },
            { "docx", new[] { Encoding.ASCII.GetBytes("PK") } },
            { "xlsx", new[] { Encoding.ASCII.GetBytes("PK") } },
            { "pptx", new[] { Encoding.ASCII.GetBytes("PK") } },
            { "zip", new[] { Encoding.ASCII.GetBytes("PK") } },
            { "rtf", new[] { Encoding.ASCII.GetBytes("{\\rtf") } },
            { "png", new[] { new byte[] { 0x89, 0x50, 0x4E, 0x47 } } },
            { "jpg", new[] { new byte[] { 0xFF, 0xD8 } } },
            { "jpeg", new[] { new byte[] { 0xFF, 0xD8 } } },
            { "gif", new[] { Encoding.ASCII.GetBytes("GIF8") } },
            { "bmp", new[] { Encoding.ASCII.GetBytes("BM") } },
            { "tif", new[] { new byte[] { 0x49, 0x49, 0x2A, 0x00 }, new byte[] { 0x4D, 0x4D, 0x00, 0x2A } } },
            { "tiff", new[] { new byte[] { 0x49, 0x49, 0x2A, 0x00 }, new byte[] { 0x4D, 0x4D, 0x00, 0x2A } } },
        };

        private static readonly string[] TextTypes = { "txt", "csv", "xml", "htm", "html" };
        private static readonly string[] MailHeaders = { "Date", "From", "To", "Cc", "Subject" };

        public Converter(ServerSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Reads the upload and queues its conversion. Throws InvalidDataException with the text
        /// to report when the profile is unknown, does not take the type, or the upload can't be
        /// read.
        /// </summary>
        public ServerJob Upload(string ext, string settingsName, string label, string userName, byte[] data)
        {
            ext = (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();
            Profile profile = settings.FindProfile(settingsName);
            if (profile == null)
                throw new InvalidDataException("Unknown conversion profile '" + settingsName + "'.");
            if (!profile.InputFormats.Any(f => string.Equals(f.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The conversion profile '" + profile.Name + "' does not convert '" + ext + "' files.");

            List<PdfPage> pages;
            if (ext == "pmtx")
                pages = ReadPackage(data);
            else
                pages = new List<PdfPage> { ReadDocument(FileName(label, ext), ext, data) };

            var job = new ServerJob
            {
                Id = Interlocked.Increment(ref lastId),
                Guid = System.Guid.NewGuid().ToString(),
                Label = label ?? "",
                UserName = userName,
                PageCount = pages.Count,
                Created = DateTime.Now
            };
            jobs[job.Guid] = job;
            Task.Run(() => Render(job, pages));
            return job;
        }

        public ServerJob Find(string jobGuid)
        {
            ServerJob job;
            return jobs.TryGetValue(jobGuid ?? "", out job) ? job : null;
        }

        /// <summary>
        /// The result of a converted job (index 0, the PDF). With remove the result is dropped and
        /// the job counts as downloaded.
        /// </summary>
        public byte[] Download(string jobGuid, int index, bool remove)
        {
            ServerJob job = FindConverted(jobGuid, index);
            lock (job)
            {
                byte[] result = job.Result;
                if (remove)
                {
                    job.Result = null;
                    job.Status = JobStatus.Downloaded;
                }
                return result;
            }
        }

        public ServerJob FindConverted(string jobGuid, int index)
        {
            ServerJob job = Find(jobGuid);
            if (job == null)
                throw new InvalidOperationException("No job " + jobGuid + ".");
            if (job.Status != JobStatus.Converted || job.Result == null)
                throw new InvalidOperationException("Job " + jobGuid + " has no result (status " + job.Status + ").");
            if (index != 0)
                throw new InvalidOperationException("Job " + jobGuid + " has no result " + index + ".");
            return job;
        }

        private static void Render(ServerJob job, List<PdfPage> pages)
        {
            job.Started = DateTime.Now;
            try
            {
                byte[] pdf = PdfWriter.Write(FileName(job.Label, "pdf"), pages);
                lock (job)
                {
                    job.Result = pdf;
                    job.Finished = DateTime.Now;
                    job.Status = JobStatus.Converted;
                }
            }
            catch (Exception ex)
            {
                lock (job)
                {
                    job.Errors = ex.Message;
                    job.Finished = DateTime.Now;
                    job.Status = JobStatus.Failed;
                }
            }
        }

        /// <summary>
        /// A PMTX package is a ZIP whose document.pmt holds nested PDF_File elements under the
        /// root one; each with a FileName names an entry of the ZIP and gets one page. Elements
        /// without a file are sections that group their children.
        /// </summary>
        private static List<PdfPage> ReadPackage(byte[] data)
        {
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(data ?? new byte[0]), ZipArchiveMode.Read))
                {
                    ZipArchiveEntry pmt = FindEntry(zip, "document.pmt");
                    if (pmt == null)
                        throw new InvalidDataException("The PMTX package has no document.pmt.");
                    XDocument document;
                    using (Stream stream = pmt.Open())
                        document = XDocument.Load(stream);
                    if (document.Root == null || document.Root.Name.LocalName != "PDF_File")
                        throw new InvalidDataException("document.pmt has no PDF_File root.");

                    var files = document.Root.Descendants("PDF_File").Where(e => ((string)e.Attribute("FileName") ?? "").Length > 0).ToList();
                    if (files.Count == 0)
                        throw new InvalidDataException("document.pmt lists no file.");
                    var pages = new List<PdfPage>();
                    foreach (XElement file in files)
                    {
                        string name = (string)file.Attribute("FileName");
                        ZipArchiveEntry entry = FindEntry(zip, name);
                        if (entry == null)
                            throw new InvalidDataException("The PMTX package has no entry " + name + " that document.pmt lists.");
                        byte[] bytes;
                        using (Stream stream = entry.Open())
                        using (var copy = new MemoryStream())
                        {
                            stream.CopyTo(copy);
                            bytes = copy.ToArray();
                        }
                        string bookmark = (string)file.Attribute("Bookmark");
                        string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                        PdfPage page = ReadDocument(string.IsNullOrEmpty(bookmark) ? name : bookmark, ext, bytes);
                        var sections = file.Ancestors("PDF_File").Where(e => e != document.Root).Select(e => (string)e.Attribute("Bookmark")).Reverse();
                        page.Lines.Insert(0, "Package entry " + (pages.Count + 1) + " of " + files.Count + ": " + name);
                        if (sections.Any())
                            page.Lines.Insert(1, "Section: " + string.Join(" / ", sections));
                        pages.Add(page);
                    }
                    return pages;
                }
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException("The PMTX package can't be read: " + ex.Message, ex);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new InvalidDataException("The PMTX package can't be read: document.pmt: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// One page for one document: its name, type and size, then what text it shows (the main
        /// headers of a mail, the first lines of a text file).
        /// </summary>
        private static PdfPage ReadDocument(string name, string ext, byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new InvalidDataException(name + " is empty.");
            byte[][] signatures;
            if (Signatures.TryGetValue(ext, out signatures) && !signatures.Any(s => data.Length >= s.Length && data.Take(s.Length).SequenceEqual(s)))
                throw new InvalidDataException(name + " is not a readable " + ext + " file.");

            var page = new PdfPage { Title = name };
            page.Lines.Add("Type: " + ext);
            page.Lines.Add("Size: " + data.Length + " bytes");
            page.Lines.Add("");
            if (ext == "eml")
            {
                Dictionary<string, string> headers = MailHeaderValues(data);
                if (headers.Count == 0)
                    throw new InvalidDataException(name + " is not a readable eml file: it has no mail headers.");
                foreach (string header in MailHeaders)
                {
                    if (headers.ContainsKey(header))
                        page.Lines.Add(header + ": " + headers[header]);
                }
            }
            else if (TextTypes.Contains(ext))
            {
                page.Lines.AddRange(Encoding.UTF8.GetString(data).Split('\n').Select(l => l.TrimEnd('\r')).Take(TextLines));
            }
            return page;
        }

        /// <summary>
        /// The header block of a mail (up to the first empty line), folded lines joined. Empty
        /// when the text does not start with a header.
        /// </summary>
        private static Dictionary<string, string> MailHeaderValues(byte[] data)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string last = null;
            using (var reader = new StringReader(Encoding.UTF8.GetString(data)))
            {
                string line;
                while ((line = reader.ReadLine()) != null && line.Length > 0)
                {
                    if (line[0] == ' ' || line[0] == '\t')
                    {
                        if (last != null)
                            headers[last] += " " + line.Trim();
                        continue;
                    }
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || line.Substring(0, colon).Any(c => c <= ' ' || c > '~'))
                        break;
                    last = line.Substring(0, colon);
                    if (!headers.ContainsKey(last))
                        headers[last] = line.Substring(colon + 1).Trim();
                    else
                        last = null;
                }
            }
            return headers;
        }

        private static ZipArchiveEntry FindEntry(ZipArchive zip, string name)
        {
            return zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The file name of a label (a Windows or Unix path) with the given extension;
        /// "document.ext" when the label is empty.
        /// </summary>
        private static string FileName(string label, string ext)
        {
            string name = (label ?? "").Split('\\', '/').Last();
            if (name.Length == 0)
                name = "document";
            return Path.ChangeExtension(name, ext);
        }
    }
}
