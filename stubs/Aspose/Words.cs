// Stand-in for Aspose.Words (a paid library that is not used here). The cover page code
// (PrepareFiles.GfixProfiles.cs, PrepareFiles.MergePdfAndCommandLine.cs) opens a template, replaces
// the variables in its text and saves a filled copy with the same extension; only those members are
// offered. Word documents (.docx, .docm, .dotx, .dotm) are edited through DocumentFormat.OpenXml,
// .txt and .xml files as text. Other formats (such as the binary .doc) cannot be edited here: they
// are saved back unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class Document
    {
        private enum Kind { Word, Text, Xml, Other }

        private readonly Kind kind;
        private readonly MemoryStream package;
        private readonly WordprocessingDocument word;
        private readonly XmlDocument xml;
        private string text;
        private Encoding encoding;
        private byte[] bytes;

        public Document(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".docx":
                case ".docm":
                case ".dotx":
                case ".dotm":
                    kind = Kind.Word;
                    package = new MemoryStream();
                    byte[] data = File.ReadAllBytes(fileName);
                    package.Write(data, 0, data.Length);
                    package.Position = 0;
                    word = WordprocessingDocument.Open(package, true);
                    break;
                case ".txt":
                    kind = Kind.Text;
                    using (StreamReader reader = new StreamReader(fileName, new UTF8Encoding(false), true))
                    {
                        text = reader.ReadToEnd();
                        encoding = reader.CurrentEncoding;
                    }
                    break;
                case ".xml":
                    kind = Kind.Xml;
                    xml = new XmlDocument();
                    xml.PreserveWhitespace = true;
                    xml.Load(fileName);
                    break;
                default:
                    kind = Kind.Other;
                    bytes = File.ReadAllBytes(fileName);
                    break;
            }
            Range = new Range(this);
        }

        public Range Range { get; private set; }

        // Writes the document in the format it was loaded from.
        public void Save(string fileName)
        {
            // The output format here always follows the file that was loaded, not the extension of
            // fileName; Aspose.Words picks the save format from the extension of the name it is
            // given.
            switch (kind)
            {
                case Kind.Word:
                    word.Save();
                    File.WriteAllBytes(fileName, package.ToArray());
                    break;
                case Kind.Text:
                    File.WriteAllText(fileName, text, encoding);
                    break;
                case Kind.Xml:
                    xml.Save(fileName);
                    break;
                default:
                    File.WriteAllBytes(fileName, bytes);
                    break;
            }
        }

        internal int Replace(string oldValue, string newValue, bool isMatchCase, bool isMatchWholeWord)
        {
            if (string.IsNullOrEmpty(oldValue))
                throw new ArgumentException("The text to find is empty.", "oldValue");
            if (newValue == null)
                throw new ArgumentNullException("newValue");

            Finder finder = new Finder(oldValue, newValue, isMatchCase, isMatchWholeWord);
            int count = 0;
            // A document of any other kind, such as a binary .doc, falls through this switch, so
            // nothing is replaced and 0 is returned; Aspose.Words can open and edit a .doc.
            switch (kind)
            {
                case Kind.Word:
                    foreach (OpenXmlElement root in WordRoots())
                    {
                        foreach (Paragraph paragraph in root.Descendants<Paragraph>().ToList())
                        {
                            List<Text> texts = paragraph.Descendants<Text>()
                                .Where(t => t.Ancestors<Paragraph>().FirstOrDefault() == paragraph).ToList();
                            count += finder.ReplaceIn(texts);
                        }
                    }
                    break;
                case Kind.Text:
                    text = finder.ReplaceIn(text, ref count);
                    break;
                case Kind.Xml:
                    foreach (XmlNode node in xml.SelectNodes("//text()"))
                        node.Value = finder.ReplaceIn(node.Value, ref count);
                    break;
            }
            return count;
        }

        // The body, headers, footers, footnotes and endnotes.
        private IEnumerable<OpenXmlElement> WordRoots()
        {
            MainDocumentPart main = word.MainDocumentPart;
            if (main == null)
                yield break;
            if (main.Document != null)
                yield return main.Document;
            foreach (HeaderPart header in main.HeaderParts)
                yield return header.Header;
            foreach (FooterPart footer in main.FooterParts)
                yield return footer.Footer;
            if (main.FootnotesPart != null)
                yield return main.FootnotesPart.Footnotes;
            if (main.EndnotesPart != null)
                yield return main.EndnotesPart.Endnotes;
        }

        private class Finder
        {
            private readonly string oldValue;
            private readonly string newValue;
            private readonly StringComparison comparison;
            private readonly bool wholeWord;

            public Finder(string oldValue, string newValue, bool matchCase, bool wholeWord)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
                this.comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                this.wholeWord = wholeWord;
            }

            // Position of the next match in value at or after start, -1 when there is none.
            private int Next(string value, int start)
            {
                while (start <= value.Length)
                {
                    int index = value.IndexOf(oldValue, start, comparison);
                    if (index < 0)
                        return -1;
                    int end = index + oldValue.Length;
                    if (!wholeWord ||
                        ((index == 0 || !char.IsLetterOrDigit(value[index - 1])) &&
                         (end == value.Length || !char.IsLetterOrDigit(value[end]))))
                        return index;
                    start = index + 1;
                }
                return -1;
            }

            public string ReplaceIn(string value, ref int count)
            {
                if (value == null)
                    return null;
                StringBuilder result = new StringBuilder();
                int position = 0;
                int index;
                while ((index = Next(value, position)) >= 0)
                {
                    result.Append(value, position, index - position).Append(newValue);
                    position = index + oldValue.Length;
                    count++;
                }
                result.Append(value, position, value.Length - position);
                return result.ToString();
            }

            // A match may run over several text elements of a paragraph (Word splits text into
            // runs): the replacement goes into the first of them, and the matched part is taken
            // out of the others.
            public int ReplaceIn(List<Text> texts)
            {
                int count = 0;
                int position = 0;
                while (true)
                {
                    string whole = string.Concat(texts.Select(t => t.Text));
                    int index = Next(whole, position);
                    if (index < 0)
                        return count;
                    int end = index + oldValue.Length;

                    int start = 0;
                    bool first = true;
                    foreach (Text t in texts)
                    {
                        string part = t.Text;
                        int partEnd = start + part.Length;
                        if (partEnd > index && start < end)
                        {
                            string before = first ? part.Substring(0, index - start) : "";
                            string after = end < partEnd ? part.Substring(end - start) : "";
                            t.Text = before + (first ? newValue : "") + after;
                            t.Space = SpaceProcessingModeValues.Preserve;
                            first = false;
                        }
                        start = partEnd;
                    }
                    position = index + newValue.Length;
                    count++;
                }
            }
        }
    }

    public class Range
    {
        private readonly Document document;

        internal Range(Document document)
        {
            this.document = document;
        }

        // Replaces every match of oldValue with newValue and returns the number of matches.
        public int Replace(string oldValue, string newValue, bool isMatchCase, bool isMatchWholeWord)
        {
            return document.Replace(oldValue, newValue, isMatchCase, isMatchWholeWord);
        }
    }
}
