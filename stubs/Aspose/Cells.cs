// Stand-in for Aspose.Cells (a paid library that is not used here). Only the members that
// PrepareFiles.MetadataExportAndAttachmentConversion.cs (metadata spreadsheets) and
// BatchJobsProcessing.cs (licence) call are offered. A workbook is held as a grid of values; .xls
// files are read and written with NPOI (HSSF), .csv files as plain text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    public enum SaveFormat
    {
        CSV = 1
    }

    public enum TxtValueQuoteType
    {
        // Quote a value only when it holds the separator, a quote or a line break.
        Normal,
        // Quote every value.
        Always
    }

    public class TxtSaveOptions
    {
        // CSV is the only format the callers ask for.
        public TxtSaveOptions(SaveFormat saveFormat)
        {
        }

        public char Separator { get; set; } = ',';
        public TxtValueQuoteType QuoteType { get; set; } = TxtValueQuoteType.Normal;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    // No licence key exists for this stand-in: every licence is refused, as a missing or
    // invalid licence is.
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("The licence is not valid: this stand-in for Aspose.Cells accepts no licence.");
        }
    }

    public class Workbook
    {
        private readonly WorksheetCollection worksheets = new WorksheetCollection();

        public Workbook()
        {
            worksheets.Sheets.Add(new Worksheet("Sheet1"));
        }

        // Loads a .xls file through NPOI, or a .csv file as comma separated text.
        public Workbook(string fileName)
        {
            if (IsCsv(fileName))
            {
                Worksheet sheet = new Worksheet("Sheet1");
                sheet.Cells.LoadCsv(fileName, ',');
                worksheets.Sheets.Add(sheet);
                return;
            }

            // Any file other than .csv is opened by NPOI's HSSF as a binary .xls workbook, so an
            // .xlsx file fails here, whereas Aspose.Cells opens it.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                HSSFWorkbook book = new HSSFWorkbook(stream);
                for (int i = 0; i < book.NumberOfSheets; i++)
                {
                    ISheet source = book.GetSheetAt(i);
                    Worksheet sheet = new Worksheet(source.SheetName);
                    sheet.Cells.Load(source);
                    worksheets.Sheets.Add(sheet);
                }
            }
        }

        public WorksheetCollection Worksheets
        {
            get { return worksheets; }
        }

        // The format follows the extension: .csv as text with the default options, .xls
        // through NPOI.
        public void Save(string fileName)
        {
            if (IsCsv(fileName))
            {
                Save(fileName, new TxtSaveOptions(SaveFormat.CSV));
                return;
            }
            // This stub writes only .xls and .csv, whereas Aspose.Cells also saves other formats,
            // such as .xlsx, chosen by extension.
            if (!string.Equals(Path.GetExtension(fileName), ".xls", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This stand-in writes only .xls and .csv files: " + fileName);

            HSSFWorkbook book = new HSSFWorkbook();
            foreach (Worksheet sheet in worksheets.Sheets)
            {
                sheet.Cells.Store(book.CreateSheet(sheet.Name));
            }
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                book.Write(stream);
            }
        }

        // Writes the first worksheet as text.
        public void Save(string fileName, TxtSaveOptions saveOptions)
        {
            using (StreamWriter writer = new StreamWriter(fileName, false, saveOptions.Encoding))
            {
                worksheets[0].Cells.WriteCsv(writer, saveOptions);
            }
        }

        private static bool IsCsv(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class WorksheetCollection
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();

        internal WorksheetCollection()
        {
        }

        public Worksheet this[int index]
        {
            get { return sheets[index]; }
        }

        internal List<Worksheet> Sheets
        {
            get { return sheets; }
        }
    }

    public class Worksheet
    {
        internal Worksheet(string name)
        {
            Name = name;
            Cells = new Cells();
        }

        internal string Name { get; private set; }

        public Cells Cells { get; private set; }
    }

    public class Cell
    {
        internal Cell()
        {
        }

        // Null for an empty cell.
        public object Value { get; internal set; }

        public void PutValue(string stringValue)
        {
            Value = stringValue;
        }
    }

    public class ColumnCollection
    {
        private readonly Cells cells;

        internal ColumnCollection(Cells cells)
        {
            this.cells = cells;
        }

        // The number of columns in use (the last column holding data, plus one).
        public int Count
        {
            get { return cells.MaxDataColumn + 1; }
        }
    }

    public class Cells
    {
        // rows[row][column]; missing entries are empty cells.
        private readonly List<List<Cell>> rows = new List<List<Cell>>();
        private readonly Dictionary<int, bool> hiddenRows = new Dictionary<int, bool>();
        private readonly Dictionary<int, double> rowHeights = new Dictionary<int, double>();
        private readonly ColumnCollection columns;

        internal Cells()
        {
            columns = new ColumnCollection(this);
        }

        public Cell this[int row, int column]
        {
            get
            {
                while (rows.Count <= row)
                    rows.Add(new List<Cell>());
                List<Cell> cells = rows[row];
                while (cells.Count <= column)
                    cells.Add(new Cell());
                return cells[column];
            }
        }

        public ColumnCollection Columns
        {
            get { return columns; }
        }

        // Index of the last row holding a value, -1 when the sheet is empty.
        public int MaxDataRow
        {
            get
            {
                for (int row = rows.Count - 1; row >= 0; row--)
                {
                    if (LastColumn(rows[row]) >= 0)
                        return row;
                }
                return -1;
            }
        }

        // Index of the last column holding a value, -1 when the sheet is empty.
        public int MaxDataColumn
        {
            get
            {
                int max = -1;
                foreach (List<Cell> cells in rows)
                    max = Math.Max(max, LastColumn(cells));
                return max;
            }
        }

        // Moves the cells at and after column one column to the right.
        public void InsertColumn(int columnIndex)
        {
            foreach (List<Cell> cells in rows)
            {
                if (cells.Count > columnIndex)
                    cells.Insert(columnIndex, new Cell());
            }
        }

        public void HideRow(int row)
        {
            hiddenRows[row] = true;
        }

        public void UnhideRow(int row, double height)
        {
            hiddenRows[row] = false;
            rowHeights[row] = height;
        }

        private static int LastColumn(List<Cell> cells)
        {
            for (int column = cells.Count - 1; column >= 0; column--)
            {
                if (cells[column].Value != null)
                    return column;
            }
            return -1;
        }

        internal void Load(ISheet sheet)
        {
            for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null || row.FirstCellNum < 0)
                    continue;
                for (int c = row.FirstCellNum; c < row.LastCellNum; c++)
                {
                    ICell cell = row.GetCell(c);
                    if (cell == null)
                        continue;
                    // A formula cell keeps only its cached result here, so its formula is lost on
                    // Save, whereas Aspose.Cells keeps formulas.
                    CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                    switch (type)
                    {
                        case CellType.String:
                            this[r, c].Value = cell.StringCellValue;
                            break;
                        case CellType.Numeric:
                            this[r, c].Value = cell.NumericCellValue;
                            break;
                        case CellType.Boolean:
                            this[r, c].Value = cell.BooleanCellValue;
                            break;
                    }
                }
            }
        }

        internal void Store(ISheet sheet)
        {
            int maxRow = MaxDataRow;
            foreach (int r in hiddenRows.Keys)
                maxRow = Math.Max(maxRow, r);

            for (int r = 0; r <= maxRow; r++)
            {
                IRow row = sheet.CreateRow(r);
                if (r < rows.Count)
                {
                    List<Cell> cells = rows[r];
                    for (int c = 0; c < cells.Count; c++)
                    {
                        object value = cells[c].Value;
                        if (value == null)
                            continue;
                        ICell cell = row.CreateCell(c);
                        if (value is double)
                            cell.SetCellValue((double)value);
                        else if (value is bool)
                            cell.SetCellValue((bool)value);
                        else
                            cell.SetCellValue(value.ToString());
                    }
                }
                bool hidden;
                if (hiddenRows.TryGetValue(r, out hidden))
                    row.ZeroHeight = hidden;
                double height;
                if (rowHeights.TryGetValue(r, out height))
                    row.HeightInPoints = (float)height;
            }
        }

        // Every row up to the last one holding data, each as wide as the widest row. A hidden
        // row is written too: CSV has no row visibility.
        internal void WriteCsv(TextWriter writer, TxtSaveOptions options)
        {
            int maxRow = MaxDataRow;
            int maxColumn = MaxDataColumn;
            for (int r = 0; r <= maxRow; r++)
            {
                StringBuilder line = new StringBuilder();
                for (int c = 0; c <= maxColumn; c++)
                {
                    if (c > 0)
                        line.Append(options.Separator);
                    object value = r < rows.Count && c < rows[r].Count ? rows[r][c].Value : null;
                    if (value == null)
                        continue;
                    string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    bool quote = options.QuoteType == TxtValueQuoteType.Always
                        || text.IndexOf(options.Separator) >= 0 || text.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0;
                    if (quote)
                        line.Append('"').Append(text.Replace("\"", "\"\"")).Append('"');
                    else
                        line.Append(text);
                }
                writer.Write(line.ToString());
                writer.Write("\r\n");
            }
        }

        // Reads separated text; quoted values may hold separators, doubled quotes and line
        // breaks. Every value is kept as text.
        internal void LoadCsv(string fileName, char separator)
        {
            string text;
            using (StreamReader reader = new StreamReader(fileName, Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();
            }

            int row = 0, column = 0, i = 0;
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            while (i < text.Length)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        value.Append('"');
                        i++;
                    }
                    else if (ch == '"')
                        quoted = false;
                    else
                        value.Append(ch);
                }
                else if (ch == '"')
                    quoted = true;
                else if (ch == separator)
                {
                    PutCsvValue(row, column, value);
                    column++;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    PutCsvValue(row, column, value);
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    row++;
                    column = 0;
                }
                else
                    value.Append(ch);
                i++;
            }
            PutCsvValue(row, column, value);
        }

        // An empty value leaves the cell empty.
        private void PutCsvValue(int row, int column, StringBuilder value)
        {
            if (value.Length > 0)
                this[row, column].Value = value.ToString();
            value.Length = 0;
        }
    }
}
