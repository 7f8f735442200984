using System.IO;
using System.Xml;

namespace PDFMergeCli
{
    /// <summary>
    /// Holds the PDF merge options of a merge settings document (a .gfi profile or a document.pmt)
    /// and writes them into the document of a new merge: the description, date and time formats of
    /// the root, and its underlay, overlay, CoverPage and TOC elements, which PmtX reads.
    /// </summary>
    public class PMSControl
    {
        XmlElement options;

        /// <summary>
        /// Loads the options from the root of the XML file at path; a missing file clears them.
        /// </summary>
        public void Load(string path)
        {
            options = null;
            if (File.Exists(path))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(path);
                options = xd.DocumentElement;
            }
        }

        public void SaveXml(XmlElement root)
        {
            if (options == null)
            {
                return;
            }
            foreach (string name in new[] { "description", "DateFormat", "TimeFormat" })
            {
                if (options.HasAttribute(name))
                {
                    root.SetAttribute(name, options.GetAttribute(name));
                }
            }
            foreach (string name in new[] { "underlay", "overlay", "CoverPage", "TOC" })
            {
                if (options[name] != null)
                {
                    if (root[name] != null)
                    {
                        root.RemoveChild(root[name]);
                    }
                    root.AppendChild(root.OwnerDocument.ImportNode(options[name], true));
                }
            }
        }
    }
}
