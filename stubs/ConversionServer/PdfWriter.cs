// Stands in for the conversion server's renderer: writes a plain PDF by hand, one page of
// Helvetica text per converted document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ConversionServer
{
    /// <summary>
    /// One page: a heading and the lines below it.
    /// </summary>
    public class PdfPage
    {
        public string Title = "";
        public List<string> Lines = new List<string>();
    }

    /// <summary>
    /// Objects: 1 catalog, 2 page tree, 3 font, 4 info, then a page and its content stream for
    /// each page. Text is written in WinAnsi (Latin-1); other characters become '?'.
    /// </summary>
    public static class PdfWriter
    {
        private const int LineChars = 90;
        private const int MaxLines = 50;

        public static byte[] Write(string title, IList<PdfPage> pages)
        {
            var objects = new List<string>();
            var kids = new StringBuilder();
            for (int i = 0; i < pages.Count; i++)
                kids.Append(5 + 2 * i).Append(" 0 R ");
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            objects.Add("<< /Title " + Literal(title) + " /Producer (ConversionServer stand-in) /CreationDate (D:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "Z) >>");
            for (int i = 0; i < pages.Count; i++)
            {
                string content = PageContent(pages[i], i + 1, pages.Count);
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (6 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + Encoding.Latin1.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
            }

            using (var output = new MemoryStream())
            {
                var offsets = new List<long>();
                Append(output, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Append(output, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = output.Position;
                var trailer = new StringBuilder();
                trailer.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                    trailer.Append(offset.ToString("D10")).Append(" 00000 n \n");
                trailer.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                Append(output, trailer.ToString());
                return output.ToArray();
            }
        }

        private static string PageContent(PdfPage page, int number, int count)
        {
            var lines = new List<string>();
            foreach (string line in page.Lines)
            {
                string rest = line ?? "";
                do
                {
                    lines.Add(rest.Length > LineChars ? rest.Substring(0, LineChars) : rest);
                    rest = rest.Length > LineChars ? rest.Substring(LineChars) : "";
                }
                while (rest.Length > 0);
            }
            if (lines.Count > MaxLines)
            {
                lines.RemoveRange(MaxLines - 1, lines.Count - MaxLines + 1);
                lines.Add("...");
            }

            var content = new StringBuilder();
            content.Append("BT /F1 16 Tf 50 790 Td ").Append(Literal(page.Title)).Append(" Tj ET\n");
            content.Append("BT /F1 10 Tf 13 TL 50 760 Td");
            foreach (string line in lines)
                content.Append(' ').Append(Literal(line)).Append(" Tj T*");
            content.Append(" ET\n");
            content.Append("BT /F1 8 Tf 50 30 Td ").Append(Literal("Page " + number + " of " + count)).Append(" Tj ET");
            return content.ToString();
        }

        /// <summary>
        /// A PDF string literal: backslash and parentheses escaped, control characters as spaces.
        /// </summary>
        private static string Literal(string text)
        {
            var s = new StringBuilder("(");
            foreach (char c in text ?? "")
            {
                if (c == '\\' || c == '(' || c == ')')
                    s.Append('\\').Append(c);
                else if (c < ' ')
                    s.Append(' ');
                else if (c > '\u00ff' || (c >= '\u007f' && c < '\u00a0'))
                    s.Append('?');
                else
                    s.Append(c);
            }
            return s.Append(')').ToString();
        }

        private static void Append(Stream output, string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
