/*
 * Writes a bookmark tree to an XML file and returns the document. SaveXml builds a PDF_File root
 * that carries the result bookmark name and, when an XML path is given, the result PDF path.
 * FillElement then adds one nested PDF_File element for each descendant bookmark, recursing depth
 * first so the XML nesting and order mirror the Children lists. The root bookmark's own name and
 * path are not written; the separate arguments take their place.
 */
using System.Linq;
using System.Xml;

namespace PrepareFilesForProcessing
{
    public class PmtXml
    {
        public static XmlDocument SaveXml(string xmlPath, Bookmark rootBookmark, string resultPdfPath, string resultRootBookmarkName)
        {
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement rootElement = xmlDoc.CreateElement("PDF_File");
                XmlAttribute attribute = null;
                if (rootElement.HasAttribute("Bookmark"))
                {
                    attribute = rootElement.Attributes["Bookmark"];
                }
                else
                {
                    attribute = xmlDoc.CreateAttribute("Bookmark");
                    rootElement.Attributes.Append(attribute);
                }
                attribute.Value = resultRootBookmarkName;
                // The check is on xmlPath, not on resultPdfPath, so an empty resultPdfPath still
                // produces an empty FileName attribute on the root.
                if(xmlPath.Length > 0)
                {
                    XmlAttribute attributePdfFile = null;
                    if (rootElement.HasAttribute("FileName"))
                    {
                        attributePdfFile = rootElement.Attributes["FileName"];
                    }
                    else
                    {
                        attributePdfFile = xmlDoc.CreateAttribute("FileName");
                        rootElement.Attributes.Append(attributePdfFile);
                    }
                    attributePdfFile.Value = resultPdfPath;
                }
                xmlDoc.AppendChild(rootElement);
                FillElement(rootBookmark, rootElement);
                // Save writes to xmlPath and throws on failure; nothing in this method catches it.
                xmlDoc.Save(xmlPath);
                return xmlDoc;
            }
        }

        private static void FillElement(Bookmark b, XmlElement e)
        {
            foreach (Bookmark child in b.Children)
            {
                XmlElement eChild = e.OwnerDocument.CreateElement("PDF_File");

                string pathNamePdf = child.Path;
                XmlAttribute attributeFileName = e.OwnerDocument.CreateAttribute("FileName");
                attributeFileName.Value = pathNamePdf;
                eChild.Attributes.Append(attributeFileName);

                XmlAttribute attributeSection = e.OwnerDocument.CreateAttribute("Section");
                // A child with an empty path is marked as a section with yes; any child with a
                // file path gets no.
                attributeSection.Value = pathNamePdf.Length == 0 ? "yes" : "no";
                eChild.Attributes.Append(attributeSection);

                XmlAttribute attribute = e.OwnerDocument.CreateAttribute("Bookmark");
                attribute.Value = child.Name;
                eChild.Attributes.Append(attribute);

                e.AppendChild(eChild);

                // Recursing after the append keeps each child's own children nested inside its
                // element; a leaf has an empty Children list, so the loop ends there.
                FillElement(child, eChild);
            }
        }
    }
}
