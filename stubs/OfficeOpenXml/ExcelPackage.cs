// Stand-in for EPPlus 5+ (namespace OfficeOpenXml), which no registry here serves: only the members
// that Web.Utils.ExportDocsUtil calls, handing the reading on to ClosedXML.
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace OfficeOpenXml
{
    public enum LicenseContext
    {
        NonCommercial,
        Commercial
    }

    public class ExcelPackage : IDisposable
    {
        private readonly XLWorkbook _workbook;

        public ExcelPackage(Stream stream)
        {
            _workbook = new XLWorkbook(WithoutSlashesInSheetNames(stream));
            Workbook = new ExcelWorkbook { Worksheets = new ExcelWorksheets(_workbook) };
        }

        /// <summary>
        /// This stub never reads the value, so nothing breaks when it is unset; EPPlus 5 and later
        /// throw a license exception when a package is created before it is set.
        /// </summary>
        public static LicenseContext? LicenseContext { get; set; }

        public ExcelWorkbook Workbook { get; }

        public void Dispose()
        {
            _workbook.Dispose();
        }

        // EPPlus opens sheets named with '/' (as "GAS/Electricity"), ClosedXML refuses them: such names are read with '∕'
        internal static string SheetName(string name) => name.Replace('/', '\u2215');

        private static MemoryStream WithoutSlashesInSheetNames(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            using (var zip = new ZipArchive(copy, ZipArchiveMode.Update, true))
            {
                var entry = zip.GetEntry("xl/workbook.xml");
                using var content = entry.Open();
                var xml = new StreamReader(content).ReadToEnd();
                xml = Regex.Replace(xml, "(<(?:\\w+:)?sheet\\b[^>]*\\bname=\")([^\"]*)", m => m.Groups[1].Value + SheetName(m.Groups[2].Value));
                content.SetLength(0);
                using var writer = new StreamWriter(content);
                writer.Write(xml);
            }
            copy.Position = 0;
            return copy;
        }
    }

    public class ExcelWorkbook
    {
        public ExcelWorksheets Worksheets { get; init; }
    }

    public class ExcelWorksheets
    {
        private readonly XLWorkbook _workbook;

        public ExcelWorksheets(XLWorkbook workbook)
        {
            _workbook = workbook;
        }

        // 0-based, as ExportDocsUtil reads the first sheet with [0]
        public ExcelWorksheet this[int index] => new ExcelWorksheet(_workbook.Worksheet(index + 1));

        public ExcelWorksheet this[string name] => _workbook.TryGetWorksheet(ExcelPackage.SheetName(name), out var sheet) ? new ExcelWorksheet(sheet) : null;
    }

    public class ExcelWorksheet
    {
        private readonly IXLWorksheet _sheet;

        public ExcelWorksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
            Cells = new ExcelRange(sheet, 1, 1);
        }

        public ExcelRange Cells { get; }

        public ExcelAddressBase Dimension => _sheet.RangeUsed() is { } used ? new ExcelAddressBase(used) : null;
    }

    public class ExcelRange
    {
        private readonly IXLWorksheet _sheet;
        private readonly int _row;
        private readonly int _column;

        public ExcelRange(IXLWorksheet sheet, int row, int column)
        {
            _sheet = sheet;
            _row = row;
            _column = column;
        }

        public ExcelRange this[int row, int column] => new ExcelRange(_sheet, row, column);

        public string Text => _sheet.Cell(_row, _column).GetFormattedString();
    }

    public class ExcelAddressBase
    {
        public ExcelAddressBase(IXLRange range)
        {
            End = new ExcelCellAddress { Row = range.RangeAddress.LastAddress.RowNumber, Column = range.RangeAddress.LastAddress.ColumnNumber };
            Rows = range.RowCount();
        }

        public ExcelCellAddress End { get; }

        public int Rows { get; }
    }

    public class ExcelCellAddress
    {
        public int Row { get; init; }

        public int Column { get; init; }
    }
}
