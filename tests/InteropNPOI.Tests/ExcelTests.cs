/*
 * These xUnit tests build small NPOI workbooks in temp files, open them through IExcel, and assert
 * on the values it returns and on the NPOI sheet, row and cell objects it exposes. Book and
 * Factura define the fixtures and write them through NewBook, and Open wraps construction plus
 * Excel.Open. Each test works on its own newly written file, so the only state they share is the
 * static Fecha. Tests that check persistence save, close and reopen the same path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace InteropNPOI.Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// A midnight date with no time part, so the tests can tell the date-only format from the
        /// date-and-time format checked with Fecha.AddHours(9.5).
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2024, 5, 17);

        // Writes a new workbook to a temp file, as a user's file would be.
        private static string NewBook(string extension, Action<IWorkbook> fill)
        {
            // ".xls" gets the binary HSSF format and any other extension gets XSSF, so each
            // fixture file's extension matches the format actually written to it.
            IWorkbook workbook = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
            fill(workbook);
            // A GUID file name keeps tests from overwriting each other's files. The files stay in
            // the temp folder afterwards.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            using (FileStream file = File.Create(path))
            {
                workbook.Write(file, false);
            }
            return path;
        }

        /// <summary>
        /// Creates a workbook-level defined name. The formula must carry the sheet name, quoted
        /// when it contains a space, as in "'Mi hoja'!$A$1".
        /// </summary>
        private static void AddName(IWorkbook workbook, string name, string formula)
        {
            IName excelName = workbook.CreateName();
            excelName.NameName = name;
            excelName.RefersToFormula = formula;
        }

        // Datos!A1:F1 = texto, 2.5, true, a date, =B1*2, blank; Factura!C4 (Cliente) has no row.
        private static string Book(string extension = ".xlsx")
        {
            return NewBook(extension, workbook =>
            {
                ISheet datos = workbook.CreateSheet("Datos");
                IRow row = datos.CreateRow(0);
                row.CreateCell(0).SetCellValue("texto");
                row.CreateCell(1).SetCellValue(2.5);
                row.CreateCell(2).SetCellValue(true);
                ICell date = row.CreateCell(3);
                date.SetCellValue(Fecha);
                ICellStyle dateStyle = workbook.CreateCellStyle();
                dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
                date.CellStyle = dateStyle;
                // With B1 = 2.5 the tests expect 5.0 back, which is the computed result and not
                // the formula text.
                row.CreateCell(4).SetCellFormula("B1*2");
                // An existing but empty cell in F1; the tests expect it to read as null, the same
                // as a cell that was never created.
                row.CreateCell(5);
                workbook.CreateSheet("Factura");
                string[] names = { "Texto", "Numero", "Logico", "Fecha", "Formula", "Vacio" };
                for (int i = 0; i < names.Length; i++)
                {
                    // 'A' + i walks the columns, so i = 0 gives "Datos!$A$1" for Texto and i = 4
                    // gives "Datos!$E$1" for Formula.
                    AddName(workbook, names[i], "Datos!$" + (char)('A' + i) + "$1");
                }
                // No row 4 is ever created on Factura, so reads through Cliente return null and
                // font calls on it throw.
                AddName(workbook, "Cliente", "Factura!$C$4");
            });
        }

        // Detalle = Factura!A6 with B6:C6 merged, Total on row 7 with B7:C7 merged, a picture on row 8.
        private static string Factura()
        {
            return NewBook(".xlsx", workbook =>
            {
                ISheet sheet = workbook.CreateSheet("Factura");
                // Row index 5 is sheet row 6, which Detalle points to. The 4 in column B reads
                // back as the double 4.0.
                IRow detalle = sheet.CreateRow(5);
                detalle.CreateCell(0).SetCellValue("Detalle");
                detalle.CreateCell(1).SetCellValue(4);
                sheet.CreateRow(6).CreateCell(0).SetCellValue("Total");
                sheet.AddMergedRegion(CellRangeAddress.ValueOf("B6:C6"));
                sheet.AddMergedRegion(CellRangeAddress.ValueOf("B7:C7"));
                // The picture bytes only need to be registered; the tests check where the anchor
                // ends up, not the image content.
                int picture = workbook.AddPicture(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, PictureType.PNG);
                // Columns 1 to 2 and rows 7 to 8 place the picture's top-left corner at B8, the
                // row after Total. Inserting rows above it must push Row1 down.
                sheet.CreateDrawingPatriarch().CreatePicture(new XSSFClientAnchor(0, 0, 0, 0, 1, 7, 2, 8), picture);
                AddName(workbook, "Detalle", "Factura!$A$6");
            });
        }

        private static IExcel Open(string path)
        {
            IExcel excel = new Excel();
            excel.Open(path);
            return excel;
        }

        /// <summary>
        /// Reaches the Datos sheet through the Texto name and reads the font of row 0 at the given
        /// column. The font is looked up through the workbook because the style only holds a font
        /// index.
        /// </summary>
        private static IFont Font(IExcel excel, int column)
        {
            ICell cell = excel.GetWorksheetByNamedRangeName("Texto").GetRow(0).GetCell(column);
            return cell.CellStyle.GetFont(cell.Sheet.Workbook);
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void OpenReadsXlsxAndXls(string extension)
        {
            IExcel excel = Open(Book(extension));

            Assert.Equal("texto", excel.GetValue(0, 0));
        }

        [Fact]
        public void OpenRejectsMissingFileAndOtherExtension()
        {
            string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(csv, "a,b");

            // The first path does not exist and the second exists but is a .csv file. The test
            // expects a different exception for each case.
            Assert.Throws<FileNotFoundException>(() => new Excel().Open(csv + ".xlsx"));
            Assert.Throws<NotSupportedException>(() => new Excel().Open(csv));
        }

        [Fact]
        public void SaveWritesBackToTheOpenedFile()
        {
            string path = Book();
            IExcel excel = Open(path);
            // Arguments are sheet index, row and column, all zero-based, so this overwrites
            // Datos!A1.
            excel.SetValue(0, 0, 0, "guardado");
            excel.Save();
            excel.Close();

            // A new instance reads the file from disk, which proves Save wrote to the path given
            // to Open.
            Assert.Equal("guardado", Open(path).GetValue(0, 0));
        }

        [Fact]
        public void CallsWithoutAnOpenWorkbookThrow()
        {
            IExcel closed = Open(Book());
            closed.Close();
            IExcel disposed = Open(Book());
            disposed.Dispose();

            // Covers a wrapper that was never opened, one that was closed and one that was
            // disposed; all three must throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new Excel().Save());
            Assert.Throws<InvalidOperationException>(() => closed.GetNumberOfRangeNames());
            Assert.Throws<InvalidOperationException>(() => disposed.GetValue(0, 0));
        }

        [Fact]
        public void ListsRangeNamesCountingFromOne()
        {
            IExcel excel = Open(Book());

            int count = excel.GetNumberOfRangeNames();
            // Names are taken from index 1 to count, and the result is sorted because the order
            // the names come back in is not part of what is checked.
            string[] names = Enumerable.Range(1, count).Select(excel.GetRangeNameAt).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "Cliente", "Fecha", "Formula", "Logico", "Numero", "Texto", "Vacio" }, names);
            // Both ends of the 1-based range are checked: 0 and count + 1 must be rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => excel.GetRangeNameAt(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => excel.GetRangeNameAt(count + 1));
        }

        [Fact]
        public void GetValueRangeNameReturnsTypedValues()
        {
            IExcel excel = Open(Book());

            Assert.Equal("texto", excel.GetValueRangeName("Texto"));
            Assert.Equal(2.5, excel.GetValueRangeName("Numero"));
            Assert.Equal(true, excel.GetValueRangeName("Logico"));
            // A cell with a date format must come back as a DateTime, not as its stored serial
            // number.
            Assert.Equal(Fecha, excel.GetValueRangeName("Fecha"));
            Assert.Equal(5.0, excel.GetValueRangeName("Formula"));
            Assert.Null(excel.GetValueRangeName("Vacio"));
            // A name pointing at a missing row reads as null instead of throwing; only an unknown
            // name throws.
            Assert.Null(excel.GetValueRangeName("Cliente"));
            Assert.Throws<ArgumentException>(() => excel.GetValueRangeName("NoExiste"));
        }

        [Fact]
        public void GetValueReadsTheFirstSheet()
        {
            IExcel excel = Open(Book());

            // Column F exists but is empty and column G was never created; both are expected as
            // null.
            Assert.Equal(new object[] { "texto", 2.5, true, Fecha, 5.0, null, null },
                Enumerable.Range(0, 7).Select(column => excel.GetValue(0, column)).ToArray());
            Assert.Null(excel.GetValue(9, 0));
        }

        [Fact]
        public void LocatesNamedRange()
        {
            IExcel excel = Open(Book());

            Assert.Equal(1, excel.GetWorksheetIndexByNamedRangeName("Cliente"));
            Assert.Equal("Factura", excel.GetWorksheetByNamedRangeName("Cliente").SheetName);
            Assert.Equal(4, excel.GetRowByNamedRangeName("Cliente"));
            Assert.Equal(3, excel.GetColumnByNamedRangeName("Cliente"));

            IExcel quoted = Open(NewBook(".xlsx", workbook =>
            {
                workbook.CreateSheet("Datos");
                workbook.CreateSheet("Mi hoja").CreateRow(0).CreateCell(0).SetCellValue("nota");
                AddName(workbook, "Nota", "'Mi hoja'!$A$1");
            }));
            Assert.Equal(1, quoted.GetWorksheetIndexByNamedRangeName("Nota"));
            Assert.Equal("Mi hoja", quoted.GetWorksheetByNamedRangeName("Nota").SheetName);
            Assert.Equal("nota", quoted.GetValueRangeName("Nota"));
            quoted.SetValueByNamedRangeName("Nota", "otra");
            quoted.SetFontItalicByNamedRangeName("Nota");
            Assert.Equal("otra", quoted.GetValueRangeName("Nota"));
        }

        [Fact]
        public void SetValueByNamedRangeNameWritesEachType()
        {
            IExcel excel = Open(Book());
            // The expected format strings come from the current culture, so the asserts hold
            // whichever culture runs the tests.
            DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;

            foreach (object value in new object[] { true, 2.5, "Prueba S.L." })
            {
                excel.SetValueByNamedRangeName("Cliente", value);
                Assert.Equal(value, excel.GetValueRangeName("Cliente"));
            }
            // Integer input is stored as a number and read back as the double 7.0, not as the int
            // 7.
            excel.SetValueByNamedRangeName("Cliente", 7);
            Assert.Equal(7.0, excel.GetValueRangeName("Cliente"));
            foreach (object number in new object[] { (short)7, 7L, 2.5f, 2.5m })
            {
                excel.SetValueByNamedRangeName("Cliente", number);
                Assert.Equal(Convert.ToDouble(number), excel.GetValueRangeName("Cliente"));
            }
            // Writing null must clear the cell so it reads as null again.
            excel.SetValueByNamedRangeName("Cliente", null);
            Assert.Null(excel.GetValueRangeName("Cliente"));

            excel.SetValueByNamedRangeName("Cliente", Fecha);
            Assert.Equal(Fecha, excel.GetValueRangeName("Cliente"));
            ICell cell = excel.GetWorksheetByNamedRangeName("Cliente").GetRow(3).GetCell(2);
            Assert.Equal(format.ShortDatePattern, cell.CellStyle.GetDataFormatString());

            excel.SetValueByNamedRangeName("Cliente", Fecha.AddHours(9.5));
            Assert.Equal(Fecha.AddHours(9.5), excel.GetValueRangeName("Cliente"));
            cell = excel.GetWorksheetByNamedRangeName("Cliente").GetRow(3).GetCell(2);
            Assert.Equal(format.ShortDatePattern + " " + format.ShortTimePattern, cell.CellStyle.GetDataFormatString());
        }

        [Fact]
        public void SetValueWritesEachTypeBySheetRowAndColumn()
        {
            IExcel excel = Open(Book());
            DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
            // Row 5 does not exist on Datos, so SetValue must create it. int 3 and short 4 come
            // back as 3.0 and 4.0.
            object[] values = { false, 1.25, 3, "hola", Fecha, Fecha.AddHours(9.5), (short)4, null };

            for (int column = 0; column < values.Length; column++)
            {
                excel.SetValue(0, 5, column, values[column]);
            }

            Assert.Equal(new object[] { false, 1.25, 3.0, "hola", Fecha, Fecha.AddHours(9.5), 4.0, null },
                Enumerable.Range(0, values.Length).Select(column => excel.GetValue(5, column)).ToArray());
            IRow row = excel.GetWorksheetByNamedRangeName("Texto").GetRow(5);
            Assert.Equal(format.ShortDatePattern, row.GetCell(4).CellStyle.GetDataFormatString());
            Assert.Equal(format.ShortDatePattern + " " + format.ShortTimePattern, row.GetCell(5).CellStyle.GetDataFormatString());
        }

        [Fact]
        public void SetsFontStyles()
        {
            IExcel excel = Open(Book());
            // Bold is set on columns 0, 4 and 6 before the other styles. The last assert checks
            // that a later italic, size or italic change on those cells keeps the bold.
            int[] bold = { 0, 4, 6 };
            foreach (int column in bold)
            {
                excel.SetFontBold(0, 0, column);
            }

            excel.SetFontItalicByNamedRangeName("Texto");
            excel.SetFontBold(0, 0, 1);
            excel.SetFontUnderline(0, 0, 2);
            excel.SetFontStrikethrough(0, 0, 3);
            excel.SetFontSize(0, 0, 4, 16);
            // 10 is a palette index and is checked directly against IFont.Color.
            excel.SetFontColor(0, 0, 5, 10);
            excel.SetFontItalic(0, 0, 6);

            Assert.True(Font(excel, 0).IsItalic);
            Assert.True(Font(excel, 1).IsBold);
            Assert.Equal(FontUnderlineType.Single, Font(excel, 2).Underline);
            Assert.True(Font(excel, 3).IsStrikeout);
            Assert.Equal(16, Font(excel, 4).FontHeightInPoints);
            Assert.Equal(10, Font(excel, 5).Color);
            Assert.True(Font(excel, 6).IsItalic);
            Assert.All(bold, column => Assert.True(Font(excel, column).IsBold));
        }

        [Fact]
        public void FontStylesNeedAnExistingRow()
        {
            IExcel excel = Open(Book());

            // Row 9 of Datos and the row behind Cliente do not exist, and the font setters must
            // throw ArgumentException instead of creating them.
            Assert.Throws<ArgumentException>(() => excel.SetFontItalicByNamedRangeName("Cliente"));
            Assert.Throws<ArgumentException>(() => excel.SetFontItalic(0, 9, 0));
            Assert.Throws<ArgumentException>(() => excel.SetFontBold(0, 9, 0));
            Assert.Throws<ArgumentException>(() => excel.SetFontUnderline(0, 9, 0));
            Assert.Throws<ArgumentException>(() => excel.SetFontStrikethrough(0, 9, 0));
            Assert.Throws<ArgumentException>(() => excel.SetFontSize(0, 9, 0, 12));
        }

        [Fact]
        public void ColorsFromThePalette()
        {
            IExcel excel = Open(Book());

            // The test fixes the palette index that each of the two inputs maps to.
            Assert.Equal(2, excel.ApproximateColorIndex(0xFF0000));
            Assert.Equal(3, excel.ApproximateColorIndex(0x00FF00));

            // The color is expected as the fill foreground with a solid pattern; without a pattern
            // the fill color is not shown.
            excel.SetCellBackgroundColor(0, 0, 0, 2);
            ICellStyle style = excel.GetWorksheetByNamedRangeName("Texto").GetRow(0).GetCell(0).CellStyle;
            Assert.Equal(2, style.FillForegroundColor);
            Assert.Equal(FillPattern.SolidForeground, style.FillPattern);
        }

        [Fact]
        public void CopyAndInsertRowsByNamedRangeNameCopiesMergedCellsAndMovesPictures()
        {
            string path = Factura();
            IExcel excel = Open(path);

            // 3 is the total number of Detalle rows including the source, so two rows are
            // inserted. Total moves from row 6 to row 8, and the picture's Row1 moves from 7 to 9.
            excel.CopyAndInsertRowsByNamedRangeName("Detalle", 3);
            // Saving and reopening makes the asserts check what was written to the file, not the
            // in-memory workbook.
            excel.Save();
            excel.Close();

            excel = Open(path);
            Assert.Equal(new object[] { "Detalle", "Detalle", "Detalle", "Total" },
                Enumerable.Range(5, 4).Select(row => excel.GetValue(row, 0)).ToArray());
            Assert.Equal(4.0, excel.GetValue(7, 1));
            XSSFSheet sheet = (XSSFSheet)excel.GetWorksheetByNamedRangeName("Detalle");
            // B6:C6 and B7:C7 are the source and its first copy, B8:C8 is the second copy, and
            // B9:C9 is Total's merge after moving down by two.
            Assert.Equal(new[] { "B6:C6", "B7:C7", "B8:C8", "B9:C9" },
                sheet.MergedRegions.Select(region => region.FormatAsString()).OrderBy(region => region));
            XSSFPicture moved = (XSSFPicture)sheet.GetDrawingPatriarch().GetShapes().Single();
            Assert.Equal(9, ((XSSFClientAnchor)moved.GetAnchor()).Row1);
        }

        [Fact]
        public void CopyAndInsertRowCopiesTheSourceRow()
        {
            IExcel excel = Open(Factura());

            // Copies row 5 into a new row at index 6, which pushes Total from 6 to 7 along with
            // its B:C merge.
            excel.CopyAndInsertRow(0, 5, 6);

            Assert.Equal(new object[] { "Detalle", "Detalle", "Total" },
                Enumerable.Range(5, 3).Select(row => excel.GetValue(row, 0)).ToArray());
            Assert.Equal(4.0, excel.GetValue(6, 1));
            Assert.Equal(new[] { "B6:C6", "B7:C7", "B8:C8" },
                excel.GetWorksheetByNamedRangeName("Detalle").MergedRegions.Select(region => region.FormatAsString()).OrderBy(region => region));
            // Row 40 does not exist as a source, so the call must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => excel.CopyAndInsertRow(0, 40, 1));

            IExcel above = Open(Factura());
            // The target lies above the source. The inserted row pushes Detalle to 6 and the
            // original Total to 7, and the copy at 5 must still hold Total's content.
            above.CopyAndInsertRow(0, 6, 5);
            Assert.Equal(new object[] { "Total", "Detalle", "Total" },
                Enumerable.Range(5, 3).Select(row => above.GetValue(row, 0)).ToArray());
        }

        [Fact]
        public void ProtectSheetsProtectsEverySheet()
        {
            IExcel excel = Open(Book());

            // Protection must reach both sheets; the two names below resolve to Datos and Factura.
            excel.ProtectSheets("clave");

            Assert.True(excel.GetWorksheetByNamedRangeName("Texto").Protect);
            Assert.True(excel.GetWorksheetByNamedRangeName("Cliente").Protect);
        }

        [Fact]
        public void SelectCellByNamedRangeNameShowsTheCell()
        {
            Excel excel = new Excel();
            excel.Open(Book());

            excel.SelectCellByNamedRangeName("Cliente");

            PaneInformation pane = excel.GetWorksheetByNamedRangeName("Cliente").PaneInformation;
            // The pane's top row 3 and left column 2 are the zero-based position of C4, the cell
            // Cliente points to.
            Assert.Equal(3, pane.HorizontalSplitTopRow);
            Assert.Equal(2, pane.VerticalSplitLeftColumn);
        }
    }
}
