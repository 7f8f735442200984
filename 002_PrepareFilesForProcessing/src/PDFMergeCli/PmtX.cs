/*
 * Opens and writes a zip package whose root entry "document.pmt" is XML that refers to other files
 * by attribute. LoadPmtX extracts the archive into a new GUID-named folder under TempFolder and
 * rewrites those attributes to absolute paths inside that folder. It returns the XML text.
 * SavePmtX goes the other way: it substitutes %…% variables in every attribute, then swaps each
 * existing referenced file's path for a short entry name and writes document.pmt followed by the
 * files. The extracted folder must outlive any save that still points into it, because Dispose
 * deletes it; the counter cnt is shared by the two numbering helpers and is reset at the start of
 * every save.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Globalization;

namespace PDFMergeCli
{
    class PmtX:IDisposable
    {
        /// <summary>
        /// Root for extraction folders; if set to an empty string, LoadPmtX falls back to the
        /// system temp path.
        /// </summary>
        private string tempFolder = System.IO.Path.GetTempPath();
        /// <summary>
        /// Last path passed to LoadPmtX or SavePmtX, returned by GetPath.
        /// </summary>
        private string crtPath = "";
        private string description = "";
        /// <summary>
        /// Set by each LoadPmtX call; a second load replaces it, so Dispose removes only the most
        /// recent folder, and an empty value means Dispose does nothing.
        /// </summary>
        private string expandFolder = "";
        /// <summary>
        /// Next number for generated entry names; SavePmtX resets it to 1, so the first numbered
        /// file of a save becomes e.g. "1.pdf".
        /// </summary>
        private int cnt = 1;

        public string TempFolder
        {
            set 
            {
                tempFolder = value;
            }
            get
            {
                return tempFolder;
            }
        }

        public string GetPath()
        {
            return crtPath;
        }

        public string Description
        {
            set
            {
                description = value;
            }
            get
            {
                return description;
            }
        }

        /// <summary>
        /// Requires the archive to contain "document.pmt" at its root, otherwise the XML load
        /// throws. Callers get a string, so they must parse it again before handing a document to
        /// SavePmtX.
        /// </summary>
        public string LoadPmtX(string path)
        {
            crtPath = path;
            if (tempFolder.Length == 0)
            {
                tempFolder=System.IO.Path.GetTempPath();
            }
            // TrimEnd keeps a single separator: "C:\Temp\" or "C:\Temp" both yield
            // "C:\Temp\<guid>".
            expandFolder = tempFolder.TrimEnd('\\') + "\\"+Guid.NewGuid().ToString();
            Directory.CreateDirectory(expandFolder);

            FastZip fastZip = new FastZip();
            // The ".*" filter extracts every entry.
            fastZip.ExtractZip(path, expandFolder, @".*");

            XmlDocument xd = new XmlDocument();
            string fp = expandFolder + "\\document.pmt";
            xd.Load(fp);
            if (xd.DocumentElement.HasAttribute("description"))
            {
                description = xd.DocumentElement.Attributes["description"].Value;
            }
            // Underlay and overlay use ChangeSta, which blanks a reference whose file is not in
            // the package.
            if (xd.DocumentElement["underlay"] != null)
            {
                ChangeSta(xd.DocumentElement["underlay"], expandFolder + "\\");
            }
            if (xd.DocumentElement["overlay"] != null)
            {
                ChangeSta(xd.DocumentElement["overlay"], expandFolder + "\\");
            }
            XmlElement cp = xd.DocumentElement["CoverPage"];
            // Comparisons with "yes" are exact and case-sensitive, so "Yes" leaves the cover page
            // attributes untouched.
            if ((cp != null) && cp.HasAttribute("UseCoverPage") && cp.Attributes["UseCoverPage"].Value == "yes")
            {
                if (cp.HasAttribute("CoverPageFile"))
                {
                    // false: no ".toc" suffix is added before the lookup.
                    ChangeFile(cp.Attributes["CoverPageFile"], expandFolder + "\\", false);
                }
                if (cp.HasAttribute("UseCoverPageUnderlay") && cp.Attributes["UseCoverPageUnderlay"].Value == "yes" && cp.HasAttribute("CoverPageUnderlayFile"))
                {
                    ChangeFile(cp.Attributes["CoverPageUnderlayFile"], expandFolder + "\\", false);
                }
                if (cp.HasAttribute("UseCoverPageOverlay") && cp.Attributes["UseCoverPageOverlay"].Value == "yes" && cp.HasAttribute("CoverPageOverlayFile"))
                {
                    ChangeFile(cp.Attributes["CoverPageOverlayFile"], expandFolder + "\\", false);
                }

            }
            XmlElement toc = xd.DocumentElement["TOC"];
            if ((toc != null) && toc.HasAttribute("EnableToc") && toc.Attributes["EnableToc"].Value == "yes")
            {
                if (toc.HasAttribute("TocTemplate"))
                {
                    // true: a bare template name such as "Default" is looked up as
                    // "<folder>\Default.toc", the name under which SavePmtX stores it.
                    ChangeFile(toc.Attributes["TocTemplate"], expandFolder + "\\", true);
                }
                if (toc.HasAttribute("UseTocUnderlay") && toc.Attributes["UseTocUnderlay"].Value == "yes" && toc.HasAttribute("TocUnderlayFile"))
                {
                    ChangeFile(toc.Attributes["TocUnderlayFile"], expandFolder + "\\", false);
                }
                if (toc.HasAttribute("UseTocOverlay") && toc.Attributes["UseTocOverlay"].Value == "yes" && toc.HasAttribute("TocOverlayFile"))
                {
                    ChangeFile(toc.Attributes["TocOverlayFile"], expandFolder + "\\", false);
                }

            }

            // Walks the whole tree for FileName attributes; the root element itself is skipped by
            // ChangeDir's grandparent check.
            ChangeDir(xd.DocumentElement, expandFolder + "\\");
            return xd.OuterXml;
        }

       
        /// <summary>
        /// Keeps only the file-name part of the value and joins it to baseFolder, e.g.
        /// "C:\x\cover.pdf" becomes "&lt;folder&gt;\cover.pdf". The attribute is replaced only when
        /// that file exists; otherwise the original value stays, unlike ChangeSta.
        /// </summary>
        private void ChangeFile(XmlAttribute attr,string baseFolder, bool toc)
        {
            string p = attr.Value;
            
            if (p.Length > 0)
            {
                if (toc && !p.ToLower().EndsWith(".toc"))
                {
                    p += ".toc";
                }
                
                p = baseFolder + Path.GetFileName(p);
                if (File.Exists(p))
                {
                    attr.Value = p;
                }
            }

        }



        /// <summary>
        /// Treats the value as a name relative to baseFolder. An empty value stays empty, a found
        /// file becomes its full path, and a missing one becomes "".
        /// </summary>
        private void ChangeSta(XmlElement xe, string baseFolder)
        {
            if (xe.HasAttribute("file"))
            {
                string p = xe.Attributes["file"].Value;
                if (p.Length > 0)
                {
                    p = baseFolder + p;
                    if (File.Exists(p))
                    {
                        xe.Attributes["file"].Value = p;
                    }
                    else
                    {
                        xe.Attributes["file"].Value = "";
                    }
                }
            }
        }

        /// <summary>
        /// Root's parent is the XmlDocument, whose parent is null, so the root is skipped while
        /// every deeper element with FileName is resolved like ChangeSta. Children are visited
        /// recursively.
        /// </summary>
        private void ChangeDir(XmlElement xe, string baseFolder)
        {
            if (xe.ParentNode!=null && xe.ParentNode.ParentNode!=null && xe.HasAttribute("FileName"))
            {
                string p = xe.Attributes["FileName"].Value;
                if (p.Length > 0)
                {
                    p = baseFolder + p;
                    if (File.Exists(p))
                    {
                        xe.Attributes["FileName"].Value = p;
                    }
                    else
                    {
                        xe.Attributes["FileName"].Value = "";
                    }
                }
            }
            foreach (XmlNode nd in xe.ChildNodes)
            {
                ChangeDir(nd as XmlElement, baseFolder);
            }
        }



        /// <summary>
        /// The value must be an existing full path. A new path gets a numbered name that keeps its
        /// extension: with cnt 3, "C:\a\bg.pdf" becomes "3.pdf" and cnt becomes 4. A path already
        /// in files reuses its name. The attribute is rewritten to that entry name.
        /// </summary>
        private void AddFileEx(XmlElement xe, Dictionary<string,string> files, string attr)
        {
            
            if (xe.HasAttribute(attr))
            {
                
                string p = xe.Attributes[attr].Value;
                
                if (p.Length > 0 && File.Exists(p))
                {
                    
                    string s = "";
                    if (files.ContainsKey(p))
                    {
                        s = files[p];
                    }
                    else
                    {
                        s = (cnt++).ToString() + Path.GetExtension(p);
                    }
                    files[p] = s;
                    
                    xe.Attributes[attr].Value = s;
                }
            }
        }

        /// <summary>
        /// Records the file under its bare file name and leaves the caller's attribute as it is; on
        /// load, ChangeFile rebuilds the path from that name.
        /// </summary>
        private void AddFile(string path, Dictionary<string,string> files)
        {
            
            if (path.Length > 0 && File.Exists(path))
            {
                string s = "";
                if (files.ContainsKey(path))
                {
                    s = files[path];
                }
                else
                {
                    s = Path.GetFileName(path);
                }
                files[path] = s;
            }
        }

        /// <summary>
        /// Same numbering as AddFileEx for FileName, applied recursively. SavePmtX calls it per
        /// child of the root, matching ChangeDir's skipping of the root.
        /// </summary>
        private void AddFiles(XmlElement xe, Dictionary<string,string>files)
        {

            if (xe.HasAttribute("FileName"))
            {
                string p = xe.Attributes["FileName"].Value;
                if (p.Length > 0 && File.Exists(p))
                {
                   
                    //full path
                    string s = "";
                    if (files.ContainsKey(p))
                    {
                        s = files[p];
                    }
                    else
                    {
                        s = (cnt++).ToString() + Path.GetExtension(p);
                    }
                    files[p] = s;
                    xe.Attributes["FileName"].Value = s;

                }
            }
            foreach (XmlNode nd in xe.ChildNodes)
            {
                AddFiles(nd as XmlElement, files);
            }
        }

        /// <summary>
        /// Processes children first, then the element's own attributes. Each occurrence is found in
        /// an upper-cased copy of the value, so keys must be upper case and match any casing, e.g.
        /// "Rep_%date%" with %DATE% becomes "Rep_" plus the date. The inner loop repeats until no
        /// occurrence is left.
        /// </summary>
        public static void ReplaceVars(XmlElement e, Dictionary<string, string> vars)
        {
            foreach (XmlElement xe in e.ChildNodes)
            {
                ReplaceVars(xe, vars);
            }

            foreach (XmlAttribute attr in e.Attributes)
            {
                string s = attr.Value;
                foreach (string vr in vars.Keys)
                {
                    int index = 0;
                    do
                    {
                        index = s.ToUpper().IndexOf(vr);
                        if (index >= 0)
                        {
                            s = s.Substring(0, index) + vars[vr] + s.Substring(index + vr.Length);
                        }
                    }
                    while (index >= 0);
                }
                attr.Value = s;
            }
            
        }

        /// <summary>
        /// Changes xd in place: description, date and time formats, variables, and file attributes
        /// all end up as stored in the archive, so afterwards xd no longer holds usable paths. The
        /// target file is created or overwritten.
        /// </summary>
        public void SavePmtX(string path, XmlDocument xd, bool replaceVars)
        {
            crtPath = path;
            Dictionary<string, string> vars = new Dictionary<string, string>();
            // "C:\out\Q1.pmtx" gives "Q1".
            vars["%FILENAME%"]=Path.GetFileNameWithoutExtension(path);
            vars["%NTUSER%"]=Environment.UserName;
            vars["%WSNAME%"]=Environment.MachineName;

            // Used when the document has no DateFormat attribute.
            string dateFormat = "<System short date>";
            if (xd.DocumentElement.HasAttribute("description"))
            {
                xd.DocumentElement.Attributes["description"].Value = description;
            }
            else
            {
                XmlAttribute attr = xd.CreateAttribute("description");
                attr.Value = description;
                xd.DocumentElement.Attributes.Append(attr);
            }
            if (xd.DocumentElement.HasAttribute("DateFormat"))
            {
                dateFormat = xd.DocumentElement.Attributes["DateFormat"].Value;
            }
            if (dateFormat == "<System short date>")
            {
                dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
            else if (dateFormat == "<System long date>")
            {
                dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
            }
            // The resolved pattern is written back only if the attribute already exists, so a
            // saved document carries a concrete culture pattern instead of the placeholder.
            if (xd.DocumentElement.HasAttribute("DateFormat"))
            {
                xd.DocumentElement.Attributes["DateFormat"].Value = dateFormat;
            }
            
            // Date and time come from the moment of saving.
            vars["%DATE%"] = System.DateTime.Now.ToString(dateFormat);
            string timeFormat = "<System time>";

            if (xd.DocumentElement.HasAttribute("TimeFormat"))
            {
                timeFormat = xd.DocumentElement.Attributes["TimeFormat"].Value;
            }
            if (timeFormat == "<System time>")
            {
                timeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            }
            if (xd.DocumentElement.HasAttribute("TimeFormat"))
            {
                xd.DocumentElement.Attributes["TimeFormat"].Value = timeFormat;     
            }
            
            vars["%TIME%"] = System.DateTime.Now.ToString(timeFormat);
            //replace vars
            ReplaceVars(xd.DocumentElement, vars);
            //parse all to see if there are other file paths
            using (FileStream fs = System.IO.File.Create(path))
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(fs))
                {
                    // Zip64 extensions are turned off for this archive.
                    zipStream.UseZip64 = UseZip64.Off;
                    byte[] buf = new byte[4096];
                    // Numbering restarts for each save.
                    cnt = 1;
                    zipStream.SetLevel(9);
                    // Paths are compared ignoring case under the invariant culture, so "C:\A.pdf"
                    // and "c:\a.pdf" share one entry.
                    Dictionary<string, string> files = new Dictionary<string,string>(StringComparer.Create(CultureInfo.InvariantCulture, true));
                    if (xd.DocumentElement["underlay"] != null)
                    {
                        AddFileEx(xd.DocumentElement["underlay"], files, "file");
                    }
                    if (xd.DocumentElement["overlay"] != null)
                    {
                        AddFileEx(xd.DocumentElement["overlay"], files, "file");
                    }
                    // Variables were already replaced, so a FileName containing %FILENAME% is
                    // checked for existence with its substituted value.
                    foreach (XmlNode nd in xd.DocumentElement.ChildNodes)
                    {
                        AddFiles(nd as XmlElement, files);
                    }
                    XmlElement cp = xd.DocumentElement["CoverPage"];
                    if ((cp != null) && cp.HasAttribute("UseCoverPage") && cp.Attributes["UseCoverPage"].Value == "yes")
                    {

                        if (cp.HasAttribute("CoverPageFile"))
                        {
                            // Cover page files use AddFile, so the attribute keeps its path and
                            // the entry carries the bare file name that ChangeFile looks for.
                            AddFile(cp.Attributes["CoverPageFile"].Value, files);
                        }
                        if (cp.HasAttribute("UseCoverPageUnderlay") && cp.Attributes["UseCoverPageUnderlay"].Value == "yes" && cp.HasAttribute("CoverPageUnderlayFile"))
                        {
                            AddFileEx(cp, files, "CoverPageUnderlayFile");
                        }
                        if (cp.HasAttribute("UseCoverPageOverlay") && cp.Attributes["UseCoverPageOverlay"].Value == "yes" && cp.HasAttribute("CoverPageOverlayFile"))
                        {
                            AddFileEx(cp, files, "CoverPageOverlayFile");
                        }

                    }
                    XmlElement toc = xd.DocumentElement["TOC"];
                    if ((toc != null) && toc.HasAttribute("EnableToc") && toc.Attributes["EnableToc"].Value == "yes")
                    {
                        if (toc.HasAttribute("TocTemplate"))
                        {
                            // A value already ending in ".toc" is taken as a file path. Any other
                            // value is a template name looked up under
                            // CommonApplicationData\PDFMerge\Toc, and ".toc" is appended to the
                            // attribute to match the stored entry.
                            if (toc.Attributes["TocTemplate"].Value.EndsWith(".toc"))
                            {
                                AddFile(toc.Attributes["TocTemplate"].Value, files);
                            }
                            else
                            {
                                
                                AddFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+@"\PDFMerge\Toc\"+toc.Attributes["TocTemplate"].Value+".toc", files);
                                toc.Attributes["TocTemplate"].Value += ".toc";
                            }
                        }
                        if (toc.HasAttribute("UseTocUnderlay") && toc.Attributes["UseTocUnderlay"].Value == "yes" && toc.HasAttribute("TocUnderlayFile"))
                        {
                            AddFileEx(toc, files, "TocUnderlayFile");
                        }
                        if (toc.HasAttribute("UseTocOverlay") && toc.Attributes["UseTocOverlay"].Value == "yes" && toc.HasAttribute("TocOverlayFile"))
                        {
                            AddFileEx(toc, files, "TocOverlayFile");
                        }

                    }

                    //save pmt file
                    ZipEntry ze = new ZipEntry("document.pmt");
                    // The XML is serialized to memory first so its length can be set as the entry
                    // size before PutNextEntry.
                    using (MemoryStream buff = new MemoryStream())
                    {
                        xd.Save(buff);
                        ze.DateTime = System.DateTime.Now;
                        ze.Size = buff.Length;
                        zipStream.PutNextEntry(ze);
                        buff.Position = 0;
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(buff, zipStream, buf);
                        buff.Close();
                    }

                    // Keys are the source paths and values the entry names; these entries follow
                    // document.pmt.
                    foreach (string k in files.Keys)
                    {
                        ze = new ZipEntry(files[k]);
                        FileInfo fi = new FileInfo(k);
                        // Each entry keeps its source file's last write time.
                        ze.DateTime = fi.LastWriteTime;
                        ze.Size = fi.Length;
                        zipStream.PutNextEntry(ze);
                        using (FileStream fstream = File.OpenRead(k))
                        { 
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fstream, zipStream, buf);
                            fstream.Close();
                        }

                        zipStream.CloseEntry();

                    }

                    // Finish writes the zip central directory; without it the archive cannot be
                    // read.
                    zipStream.Finish();
                    zipStream.Close();
                }
            }
        }

        /// <summary>
        /// Removes only the files directly inside the extraction folder and ignores each failure.
        /// The non-recursive folder delete fails silently if anything remains, so the folder can
        /// stay behind.
        /// </summary>
        public void Dispose()
        {
            //delete temp
            if (expandFolder.Length > 0)
            {
                string[] files = Directory.GetFiles(expandFolder);
                foreach (string s in files)
                {
                    try
                    {
                        File.Delete(s);
                    }
                    catch
                    {}
                }
                try
                {
                    Directory.Delete(expandFolder);
                }
                catch
                { }
            }
        }
        
    }
}
