/*
 * Wraps an NPOI workbook in a COM-visible class so COM clients can open an .xls, .xlsx or .xlsm
 * file, read and write single cells, restyle fonts and fills, duplicate rows and protect sheets,
 * then write the result back to the same path. Open loads the file into the shared _workbook field
 * and remembers its path. Nearly every other public method throws InvalidOperationException until
 * that has happened, and Save, Close or Dispose end the cycle. The named-range methods split the
 * name's RefersToFormula text at '!' into a sheet name and an A1 cell reference, then act on that
 * one cell. The formatting methods do not edit a style in place: they clone the cell's style, and
 * usually its font, into new workbook objects and assign the clone, so other cells that shared the
 * old style keep their look.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.Streaming;
using NPOI.HPSF.Wellknown;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using System.IO;

namespace InteropNPOI
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach members only through the IExcel interface.
    /// The ProgId lets late-binding callers create the object by the name "InteropNPOI.Excel". The
    /// fixed Guid keeps the registered class identity stable across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4DA1E151-FACB-47E0-9745-3E5651E18392")]
    [ComVisible(true)]
    [ProgId("InteropNPOI.Excel")]
    public class Excel : IExcel
    {
        // NPOI.SS.UserModel IWorkbook: https://github.com/dotnetcore/npoi/blob/master/main/SS/UserModel/Workbook.cs
        private IWorkbook _workbook;
        /// <summary>
        /// Set by Open and used by Save as the output path, so saving always overwrites the file
        /// that was opened.
        /// </summary>
        private string _fileName;

        // NPOI.HSSF.UserModel IndexedColors.cs: https://github.com/dotnetcore/npoi/blob/master/main/HSSF/UserModel/IndexedColors.cs
        // Color Index for PALETTE File: https://learn.microsoft.com/en-us/previous-versions/office/developer/office-2003/aa221354(v=office.11)
        private static readonly Dictionary<short, Color> indexedColors = new Dictionary<short, Color> {
            { 0, Color.FromArgb(255, 0, 0, 0) }, { 1, Color.FromArgb(255, 255, 255, 255 ) }, { 2, Color.FromArgb(255, 255, 0, 0 ) }, { 3, Color.FromArgb(255, 0, 255, 0 ) },
            { 4, Color.FromArgb(255, 0, 0, 255 ) }, { 5, Color.FromArgb(255, 255, 255, 0 ) }, { 6, Color.FromArgb(255, 255, 0, 255 ) }, { 7, Color.FromArgb(255, 0, 255, 255 ) },
            { 16, Color.FromArgb(255, 128, 0, 0 ) }, { 17, Color.FromArgb(255, 0, 128, 0) }, { 18, Color.FromArgb(255, 0, 0, 128 ) }, { 19, Color.FromArgb(255, 128, 128, 0 ) },
            { 20, Color.FromArgb(255, 128, 0, 128 ) }, { 21, Color.FromArgb(255, 0, 128, 128 ) }, { 22, Color.FromArgb(255, 192, 192, 192 ) }, { 23, Color.FromArgb(255, 128, 128, 128 ) },
            { 24, Color.FromArgb(255, 153, 153, 255 ) }, { 25, Color.FromArgb(255, 153, 51, 102 ) }, { 26, Color.FromArgb(255, 255, 255, 204 ) }, { 27, Color.FromArgb(255, 204, 255, 255 ) },
            { 28, Color.FromArgb(255, 102, 0, 102 ) }, { 29, Color.FromArgb(255, 255, 128, 128) }, { 30, Color.FromArgb(255, 0, 102, 204 ) }, { 31, Color.FromArgb(255, 204, 204, 255 ) },
            { 32, Color.FromArgb(255, 0, 0, 128 ) }, { 33, Color.FromArgb(255, 255, 0, 255 ) }, { 34, Color.FromArgb(255, 255, 255, 0 ) }, { 35, Color.FromArgb(255, 0, 255, 255 ) },
            { 36, Color.FromArgb(255, 128, 0, 128 ) }, { 37, Color.FromArgb(255, 128, 0, 0 ) }, { 38, Color.FromArgb(255, 0, 128, 128 ) }, { 39, Color.FromArgb(255, 0, 0, 255 ) },
            { 40, Color.FromArgb(255, 0, 204, 255 ) }, { 41, Color.FromArgb(255, 204, 255, 255 ) }, { 42, Color.FromArgb(255, 204, 255, 204 ) }, { 43, Color.FromArgb(255, 255, 255, 153 ) },
            { 44, Color.FromArgb(255, 153, 204, 255 ) }, { 45, Color.FromArgb(255, 255, 153, 204 ) }, { 46, Color.FromArgb(255, 204, 153, 255 ) }, { 47, Color.FromArgb(255, 255, 204, 153 ) },
            { 48, Color.FromArgb(255, 51, 102, 255 ) }, { 49, Color.FromArgb(255, 51, 204, 204) }, { 50, Color.FromArgb(255, 153, 204, 0 ) }, { 51, Color.FromArgb(255, 255, 204, 0 ) },
            { 52, Color.FromArgb(255, 255, 153, 0 ) }, { 53, Color.FromArgb(255, 255, 102, 0 ) }, { 54, Color.FromArgb(255, 102, 102, 153 ) }, { 55, Color.FromArgb(255, 150, 150, 150 ) },
            { 56, Color.FromArgb(255, 0, 51, 102 ) }, { 57, Color.FromArgb(255, 51, 153, 102 ) }, { 58, Color.FromArgb(255, 0, 51, 0 ) }, { 59, Color.FromArgb(255, 51, 51, 0 ) },
            { 60, Color.FromArgb(255, 153, 51, 0 ) }, { 61, Color.FromArgb(255, 153, 51, 102) }, { 62, Color.FromArgb(255, 51, 51, 153 ) }, { 63, Color.FromArgb(255, 51, 51, 51 ) } };

        /// <summary>
        /// A public parameterless constructor is what COM activation calls. It leaves _workbook
        /// null, so Open must run before any cell operation.
        /// </summary>
        public Excel()
        {

        }


        // NPOI.SS.UserModel IWorkbook: https://github.com/dotnetcore/npoi/blob/master/main/SS/UserModel/Workbook.cs

        public void Open(string fileName)
        {
            // Any failure here, such as a missing file, an unsupported extension or a parse error
            // raised by NPOI, is written to the console and then rethrown with a bare throw. This
            // keeps the original exception type and stack trace for the caller.
            try
            {
                // Verificar si el archivo existe
                if (!File.Exists(fileName))
                {
                    // The existence check runs before the FileStream is built, so the caller gets
                    // a FileNotFoundException that names the path.
                    throw new FileNotFoundException($"The file {fileName} does not exist.");
                }

                // The path is stored before the extension is checked. If the extension is
                // rejected, _fileName already points at the new path while _workbook still holds
                // whatever an earlier Open loaded.
                _fileName = fileName;
                // The stream is opened read-only and disposed when the using block ends. The
                // workbook is built inside the block, so the handle is released before Save later
                // recreates the same path with FileMode.Create.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    // ToLower makes the match case-insensitive, so "Report.XLSX" yields ".xlsx". A
                    // name with no extension yields an empty string and falls through to
                    // NotSupportedException.
                    string extension = Path.GetExtension(fileName).ToLower();

                    // .xlsx and .xlsm are both Office Open XML packages, so XSSFWorkbook reads
                    // both. The older binary .xls format goes to HSSFWorkbook. From then on the
                    // rest of the class works only through the shared IWorkbook interface.
                    if (extension == ".xlsx" || extension == ".xlsm")
                    {
                        _workbook = new XSSFWorkbook(file);
                    }
                    else if (extension == ".xls")
                    {
                        _workbook = new HSSFWorkbook(file);
                    }
                    else
                    {
                        throw new NotSupportedException($"The file extension {extension} is not supported.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening Excel file: {ex.Message}");
                throw;
            }
        }


        /// <summary>
        /// Writes the in-memory workbook over the path given to Open. FileMode.Create truncates an
        /// existing file before writing. Nothing is saved automatically, so edits made by the other
        /// methods reach disk only through this call.
        /// </summary>
        public void Save()
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            using (FileStream file = new FileStream(_fileName, FileMode.Create, FileAccess.Write))
            {
                // Passing false means NPOI does not leave the stream open after writing. The using
                // block disposes it in any case.
                _workbook.Write(file, false);
            }
        }


        /// <summary>
        /// Discards the in-memory workbook without saving. Clearing the field makes later
        /// operations throw until Open is called again. A second call does nothing because of the
        /// null check.
        /// </summary>
        public void Close()
        {
            // NPOI: Close()
            if (_workbook != null)
            {
                _workbook.Close();
                _workbook = null;
            }
        }


        /// <summary>
        /// Closes and releases the workbook if one is still held, then forces a garbage collection
        /// and waits for pending finalizers. When called from Dispose, _workbook has already been
        /// set to null, so only the two collection steps run.
        /// </summary>
        private void CleanupExcelInterop()
        {
            if (_workbook != null)
            {
                // Cerrar el archivo Excel
                _workbook.Close();

                // Limpiar objetos COM de Excel Interop
                Marshal.ReleaseComObject(_workbook);

                _workbook = null;
            }

            // Recolección de basura forzada para asegurarse de que todos los objetos COM sean liberados
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// Acts as Close followed by CleanupExcelInterop. It can be called after Close: both null
        /// checks then skip the close, and only the forced collection runs.
        /// </summary>
        public void Dispose()
        {
            if (_workbook != null)
            {
                _workbook.Close();
                _workbook = null;
            }

            // Limpiar recursos de Excel Interop
            CleanupExcelInterop();
        }


        // Range name
        public int GetNumberOfRangeNames()
        {
            // Returns NumberOfNames. This is the upper bound of the 1-based index that
            // GetRangeNameAt accepts.
            if (_workbook == null)
                throw new InvalidOperationException("The Excel file is not open. Open the file before performing operations on it.");

            return _workbook.NumberOfNames;
        }


        public string GetRangeNameAt(int index)
        {
            // The index is 1-based, as COM clients count. Index 1 reads GetNameAt(0), and index
            // NumberOfNames reads the last name. An index of 0, or any value past the count, fails
            // the range check after this shift and throws ArgumentOutOfRangeException.
            index = index - 1;

            if (_workbook == null)
                throw new InvalidOperationException("The Excel file is not open. Open the file before performing operations on it.");

            if (index < 0 || index >= _workbook.NumberOfNames)
                throw new ArgumentOutOfRangeException(nameof(index), "Index is out of range.");

            return _workbook.GetNameAt(index).NameName;
        }


        // Obtiene el valor de una celda por un named Range en XLS, XLM y XLSX
        // https://stackoverflow.com/questions/35979761/get-the-value-of-a-named-range-in-other-excel-spreadsheets
        public object GetValueRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // GetName returns null for an unknown name, and that case is reported as an
            // ArgumentException naming the missing range.
            IName excelName = _workbook.GetName(rangeName);

            if (excelName == null)
                throw new ArgumentException($"No se encontró el rango nombrado '{rangeName}'.", nameof(rangeName));

            // RefersToFormula is the name's target as text, for example 'Sales Data'!$B$3. An
            // empty target is rejected here, and a target with no sheet prefix, such as a plain
            // constant, is rejected by the '!' check that follows.
            string range = excelName.RefersToFormula;
            if (string.IsNullOrEmpty(range))
                throw new InvalidOperationException($"El rango nombrado '{rangeName}' tiene una referencia inválida o vacía.");

            int exclamationIndex = range.IndexOf('!');
            if (exclamationIndex == -1)
                throw new InvalidOperationException($"Formato de referencia inválido para el rango nombrado '{rangeName}': {range}");

            // Strips the quotes Excel puts around sheet names that contain spaces and turns
            // doubled apostrophes back into single ones. For example, 'Sales Data'!$B$3 gives the
            // sheet "Sales Data" and the cell text "$B$3".
            string sheetName = range.Substring(0, exclamationIndex).Trim('\'').Replace("''", "'");
            string cellRef = range.Substring(exclamationIndex + 1);

            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new InvalidOperationException($"No se encontró la hoja '{sheetName}' para el rango nombrado '{rangeName}'.");

            // CellReference parses A1 text into zero-based indexes and ignores the $ markers.
            // "$B$3" becomes Row 2, Col 1.
            CellReference cellReference = new CellReference(cellRef);

            // A missing row or cell is returned as null, the same as a blank cell. Reading never
            // creates rows or cells.
            IRow row = sheet.GetRow(cellReference.Row);
            if (row == null)
                return null;

            ICell cell = row.GetCell(cellReference.Col);
            if (cell == null)
                return null;

            // Maps the stored cell type to a .NET value: bool, double, a date, a string, or null.
            // Blank cells, error cells and any other type return null.
            switch (cell.CellType)
            {
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Numeric:
                    // Excel stores dates as plain numbers, so only the cell's number format tells
                    // them apart. A date-formatted numeric cell returns DateCellValue, and the
                    // same number without a date format returns a double.
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue;
                    }
                    else
                    {
                        return cell.NumericCellValue;
                    }
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Formula:
                    // Formula cells are evaluated on each call with a new evaluator from the
                    // creation helper, so the result reflects the current inputs. An error result,
                    // or any result type not listed below, returns null.
                    CellValue cellValue = _workbook.GetCreationHelper().CreateFormulaEvaluator().Evaluate(cell);
                    switch (cellValue.CellType)
                    {
                        case CellType.Boolean:
                            return cellValue.BooleanValue;
                        case CellType.Numeric:
                            // The date test uses the formula cell's own format. When it matches,
                            // the value comes from cell.DateCellValue, read from the cell itself.
                            // Otherwise the freshly evaluated NumberValue is returned.
                            if (DateUtil.IsCellDateFormatted(cell))
                            {
                                return cell.DateCellValue;
                            }
                            else
                            {
                                return cellValue.NumberValue;
                            }
                        case CellType.String:
                            return cellValue.StringValue;
                        default:
                            return null;
                    }
                case CellType.Blank:
                default:
                    return null;
            }
        }


        /// <summary>
        /// Reads one cell of the first sheet only, using a zero-based row and column, so (0,0) is
        /// A1. The named-range getters report 1-based rows and columns, but these indexes go
        /// straight to NPOI. Type mapping and formula evaluation work the same way as in
        /// GetValueRangeName.
        /// </summary>
        public object GetValue(int rowIndex, int columnIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = _workbook.GetSheetAt(0);
            if (sheet == null)
                throw new InvalidOperationException("No se encontró la hoja en el índice especificado.");

            // As with the named-range read, an absent row or cell yields null and nothing is
            // created.
            IRow row = sheet.GetRow(rowIndex);
            if (row == null)
                return null;

            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
                return null;

            switch (cell.CellType)
            {
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue;
                    }
                    else
                    {
                        return cell.NumericCellValue;
                    }
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Formula:
                    CellValue cellValue = _workbook.GetCreationHelper().CreateFormulaEvaluator().Evaluate(cell);
                    switch (cellValue.CellType)
                    {
                        case CellType.Boolean:
                            return cellValue.BooleanValue;
                        case CellType.Numeric:
                            if (DateUtil.IsCellDateFormatted(cell))
                            {
                                return cell.DateCellValue;
                            }
                            else
                            {
                                return cellValue.NumberValue;
                            }
                        case CellType.String:
                            return cellValue.StringValue;
                        default:
                            return null;
                    }
                case CellType.Blank:
                default:
                    return null;
            }
        }


        // Returns the worksheet index by a named range
        public int GetWorksheetIndexByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            IName namedrange = _workbook.GetName(rangeName);

            // Unknown names throw ArgumentException. Unlike GetValueRangeName, the target text is
            // not checked for emptiness before it is searched for '!'.
            if (namedrange == null)
                throw new ArgumentException($"El rango con nombre '{rangeName}' no existe en el archivo de Excel.");

            string range = namedrange.RefersToFormula;

            int exclamationIndex = range.IndexOf('!');
            if (exclamationIndex == -1)
                throw new FormatException($"La referencia del rango '{rangeName}' no tiene el formato esperado.");

            // Uses the same quote stripping as the other named-range methods, so 'Sales Data'!$B$3
            // gives the sheet "Sales Data".
            string sheetName = range.Substring(0, exclamationIndex).Trim('\'').Replace("''", "'");

            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el nombre '{sheetName}'.");

            // Returns the zero-based tab position: the second sheet gives 1. This is the same
            // numbering that SetValue and the formatting methods take as sheetIndex, so the result
            // can be passed to them directly.
            return _workbook.GetSheetIndex(sheet);
        }


        /// <summary>
        /// Resolves a name to the ISheet its target lies on. CopyAndInsertRowsByNamedRangeName uses
        /// it to find the sheet it edits.
        /// </summary>
        public ISheet GetWorksheetByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("The Excel file is not open. Open the file before performing operations on it.");

            IName range = _workbook.GetName(rangeName);

            if (range == null)
                throw new ArgumentException($"Range with name '{rangeName}' does not exist in Excel file.");

            string formula = range.RefersToFormula;

            // This method has no separate '!' check. A target without '!' makes IndexOf return -1,
            // and Substring then throws ArgumentOutOfRangeException.
            string sheetName = formula.Substring(0, formula.IndexOf('!')).Trim('\'').Replace("''", "'");

            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new ArgumentException($"A worksheet with the name '{sheetName}' was not found.");

            return sheet;
        }


        public int GetRowByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            IName excelName = _workbook.GetName(rangeName);

            if (excelName == null)
                throw new ArgumentException($"No se encontró el rango nombrado '{rangeName}'.", nameof(rangeName));

            string range = excelName.RefersToFormula;
            if (string.IsNullOrEmpty(range))
                throw new InvalidOperationException($"El rango nombrado '{rangeName}' tiene una referencia inválida o vacía.");

            int exclamationIndex = range.IndexOf('!');
            if (exclamationIndex == -1)
                throw new InvalidOperationException($"Formato de referencia inválido para el rango nombrado '{rangeName}': {range}");

            string cellRef = range.Substring(exclamationIndex + 1);
            CellReference cellReference = new CellReference(cellRef);

            // Converts the zero-based NPOI row to the 1-based row number Excel shows: $B$3 parses
            // to row 2 and is returned as 3. The sheet part of the target is never looked up, so a
            // name pointing at a missing sheet still yields a number.
            int excelRow = cellReference.Row + 1; // ExcelToNPOIRow
            return excelRow;
        }


        public int GetColumnByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            IName excelName = _workbook.GetName(rangeName);

            if (excelName == null)
                throw new ArgumentException($"No se encontró el rango nombrado '{rangeName}'.", nameof(rangeName));

            string range = excelName.RefersToFormula;
            if (string.IsNullOrEmpty(range))
                throw new InvalidOperationException($"El rango nombrado '{rangeName}' tiene una referencia inválida o vacía.");

            int exclamationIndex = range.IndexOf('!');
            if (exclamationIndex == -1)
                throw new InvalidOperationException($"Formato de referencia inválido para el rango nombrado '{rangeName}': {range}");

            string cellRef = range.Substring(exclamationIndex + 1);
            CellReference cellReference = new CellReference(cellRef);

            // Converts to a 1-based column number: $B$3 parses to column index 1 and is returned
            // as 2, meaning column B.
            int excelCol = cellReference.Col + 1;
            return excelCol;
        }


        /// <summary>
        /// Writes one value into the named cell and creates the row and cell when absent. The
        /// cell's existing style is kept, except for dates, which get a cloned style carrying a
        /// date format.
        /// </summary>
        public void SetValueByNamedRangeName(string rangeName, object value)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo de Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            IName excelName = _workbook.GetName(rangeName);

            if (excelName == null)
                throw new ArgumentException($"No se encontró el rango nombrado '{rangeName}'.", nameof(rangeName));

            string range = excelName.RefersToFormula;
            if (string.IsNullOrEmpty(range))
                throw new InvalidOperationException($"El rango nombrado '{rangeName}' tiene una referencia inválida o vacía.");

            int exclamationIndex = range.IndexOf('!');
            if (exclamationIndex == -1)
                throw new InvalidOperationException($"Formato de referencia inválido para el rango nombrado '{rangeName}': {range}");

            string sheetName = range.Substring(0, exclamationIndex).Trim('\'').Replace("''", "'");
            string cellRef = range.Substring(exclamationIndex + 1);

            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new InvalidOperationException($"No se encontró la hoja '{sheetName}' para el rango nombrado '{rangeName}'.");

            CellReference cellReference = new CellReference(cellRef);

            // Unlike the read methods, writing creates the missing row or cell. Existing rows and
            // cells are reused, so their other cells and attributes stay untouched.
            IRow row = sheet.GetRow(cellReference.Row) ?? sheet.CreateRow(cellReference.Row);
            ICell cell = row.GetCell(cellReference.Col) ?? row.CreateCell(cellReference.Col);
            // The style is captured before the value is written so it can be reapplied afterwards,
            // and so the date branch can clone it.
            ICellStyle currentStyle = cell.CellStyle;
            ICellStyle newStyle = null;

            // Values are dispatched in this order: bool, double, int, then other numeric types,
            // then DateTime, then anything else as text. A COM Variant arrives already unboxed as
            // one of these .NET types.
            if (value is bool boolValue)
            {
                cell.SetCellValue(boolValue);
            }
            else if (value is double doubleValue)
            {
                cell.SetCellValue(doubleValue);
            }
            else if (value is int intValue)
            {
                cell.SetCellValue(intValue);
            }
            else if (value is short || value is long || value is float || value is decimal)
            {
                // short, long, float and decimal are stored as doubles. For example, 12.5m becomes
                // 12.5, while the string "12.5" falls to the text branch and stays text.
                cell.SetCellValue(Convert.ToDouble(value));
            }
            else if (value is DateTime dateValue)
            {
                cell.SetCellValue(dateValue);

                // Copy the formatting from the original cell
                newStyle = _workbook.CreateCellStyle();
                // The new style copies every attribute of the current one, including borders, fill
                // and font, and then only its number format is replaced.
                newStyle.CloneStyleFrom(currentStyle);

                // Verificar si la hora es 00:00:00 para decidir si agregar la hora o no
                if (dateValue.TimeOfDay.TotalSeconds == 0)
                {
                    // A midnight value gets only the current culture's short date pattern, for
                    // example M/d/yyyy under en-US. Any other time appends the short time pattern,
                    // giving M/d/yyyy h:mm tt. The format follows the culture of the running
                    // process at write time, not that of the workbook. GetFormat registers the
                    // pattern if it is new and returns its index.
                    newStyle.DataFormat = _workbook.CreateDataFormat().GetFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                }
                else
                {
                    newStyle.DataFormat = _workbook.CreateDataFormat().GetFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                }

                cell.CellStyle = newStyle;
            }
            else
            {
                // Anything not matched above is written as its ToString text. A null value
                // produces a null string, which is then passed to SetCellValue.
                cell.SetCellValue(value?.ToString());
            }

            // For every non-date value, the captured style is reassigned after writing so the cell
            // keeps its formatting. Date values keep the new style assigned in their branch.
            if (!(value is DateTime) && currentStyle != null)
            {
                cell.CellStyle = currentStyle;
            }
        }


        /// <summary>
        /// Works like SetValueByNamedRangeName but addresses the cell by zero-based sheet, row and
        /// column indexes. For example, (0, 0, 0) is A1 on the first tab.
        /// </summary>
        public void SetValue(int sheetIndex, int rowIndex, int columnIndex, object value)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el índice '{sheetIndex}'.");

            // Missing rows and cells are created, so writing to a cell that was never used works
            // the same as writing to an existing one.
            IRow row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            ICell cell = row.GetCell(columnIndex) ?? row.CreateCell(columnIndex);
            ICellStyle currentStyle = cell.CellStyle;
            ICellStyle newStyle = null;

            if (value is bool boolValue)
            {
                cell.SetCellValue(boolValue);
            }
            else if (value is double doubleValue)
            {
                cell.SetCellValue(doubleValue);
            }
            else if (value is int intValue)
            {
                cell.SetCellValue(intValue);
            }
            else if (value is short || value is long || value is float || value is decimal)
            {
                cell.SetCellValue(Convert.ToDouble(value));
            }
            else if (value is DateTime dateValue)
            {
                // The date is stored as Excel's date number. A cloned style then carries the
                // culture-dependent format: 14:30 adds the time pattern, while 00:00:00 shows the
                // date only. Both branches build a new style, so each date write adds one style to
                // the workbook.
                cell.SetCellValue(dateValue);

                if (dateValue.TimeOfDay.TotalSeconds == 0)
                {
                    // Create a new cell style
                    newStyle = _workbook.CreateCellStyle();
                    newStyle.CloneStyleFrom(currentStyle);

                    // Set the number format to show only the date without time
                    newStyle.DataFormat = _workbook.CreateDataFormat().GetFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                }
                else
                {
                    // Create a new cell style
                    newStyle = _workbook.CreateCellStyle();
                    newStyle.CloneStyleFrom(currentStyle);

                    // Set the number format to show the date and the time
                    newStyle.DataFormat = _workbook.CreateDataFormat().GetFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                }

                // Apply the new cell style to the cell
                cell.CellStyle = newStyle;
            }
            else
            {
                cell.SetCellValue(value?.ToString());
            }

            // Non-date writes restore the style captured before the value was set, as in the
            // named-range variant.
            if (!(value is DateTime) && currentStyle != null)
            {
                cell.CellStyle = currentStyle;
            }
        }


        public void SetFontItalicByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén el rango con nombre
            IName namedrange = _workbook.GetName(rangeName);
            if (namedrange == null)
                throw new ArgumentException($"El rango con nombre '{rangeName}' no existe en el archivo Excel.");

            // Obtén la hoja y la celda correspondientes al rango
            string[] referenceParts = namedrange.RefersToFormula.Split(new char[] { '!' });  //Acuerdate este tag "!"

            // The part before '!' is the sheet name, unquoted the same way as in the other
            // named-range methods.
            string sheetName = referenceParts[0].Trim('\'').Replace("''", "'");       // Nombre de la hoja de cálculo
            // The part after '!' is the cell text. A target without '!' splits into a single part,
            // so reading index 1 throws IndexOutOfRangeException.
            string cellRange = referenceParts[1];       // Rango de celdas en formato "A1:A1"

            
            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el nombre '{sheetName}'.");

            CellReference cellReference = new CellReference(cellRange);

            int rowIndex = cellReference.Row;
            int columnIndex = cellReference.Col;

            // Obtén la fila correspondiente a la celda
            IRow row = sheet.GetRow(rowIndex);
            // Unlike SetValueByNamedRangeName, a missing row throws instead of being created. A
            // missing cell in an existing row is still created.
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo '{sheetName}' en el número de fila '{rowIndex}'.");

            // obtener o crear una celda en una fila determinada
            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obten el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de celda con fuente cursiva
            ICellStyle italicStyle = _workbook.CreateCellStyle();
            // The cloned style starts with the same font index as the original, so the font must
            // be replaced before it is changed. Otherwise every cell using that font would turn
            // italic.
            italicStyle.CloneStyleFrom(currentStyle); // clona estilo actual

            // A fresh font is attached first, so the following GetFont(_workbook) calls return
            // this new font rather than the shared one. Its attributes are then copied from the
            // old font, and only IsItalic is switched on.
            italicStyle.SetFont(_workbook.CreateFont()); //crear un font.
            italicStyle.GetFont(_workbook).CloneStyleFrom(currentStyle.GetFont(_workbook));

            italicStyle.GetFont(_workbook).IsItalic = true; //obtener y establecer fuente cursiva

            // Establece el estilo cursiva en la celda
            cell.CellStyle = italicStyle;
        }


        public void SelectCellByNamedRangeName(string rangeName)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén el rango con nombre
            IName namedrange = _workbook.GetName(rangeName);
            if (namedrange == null)
                throw new ArgumentException($"El rango con nombre '{rangeName}' no existe en el archivo Excel.");

            // Obtén la hoja y la celda correspondientes al rango
            string[] referenceParts = namedrange.RefersToFormula.Split(new char[] { '!' });  //Acuerdate este tag "!"

            string sheetName = referenceParts[0].Trim('\'').Replace("''", "'");       // Nombre de la hoja de cálculo
            string cellRange = referenceParts[1];       // Rango de celdas en formato "A1:A1"


            ISheet sheet = _workbook.GetSheet(sheetName);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el nombre '{sheetName}'.");

            CellReference cellReference = new CellReference(cellRange);

            // The zero-based row and column go to ShowInPane, which sets the top-left cell of the
            // sheet's visible pane. The cell's value and style are not touched, and the change
            // persists only if Save is called.
            int rowIndex = cellReference.Row;
            int columnIndex = cellReference.Col;

            //https://stackoverflow.com/questions/23336865/activate-a-cell-using-npoi
            sheet.ShowInPane(rowIndex, columnIndex);
        }


        public void SetCellBackgroundColor(int sheetIndex, int rowIndex, int columnIndex, short indexedColor)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el índice '{sheetIndex}'.");

            IRow row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            ICell cell = row.GetCell(columnIndex) ?? row.CreateCell(columnIndex);

            // The fallback ensures there is a style to clone, so the new style keeps borders,
            // fonts and number formats and replaces only the fill.
            ICellStyle currentStyle = cell.CellStyle ?? _workbook.CreateCellStyle();
            ICellStyle newStyle = _workbook.CreateCellStyle();
            newStyle.CloneStyleFrom(currentStyle);

            // Establecer el color de fondo
            newStyle.FillForegroundColor = indexedColor;
            // A fill color shows only when a fill pattern is set. SolidForeground paints the whole
            // cell in FillForegroundColor, which is the palette index passed in, for example one
            // returned by ApproximateColorIndex.
            newStyle.FillPattern = FillPattern.SolidForeground;

            cell.CellStyle = newStyle;
        }


        public short ApproximateColorIndex(int rgbColor)
        {
            // Color.FromArgb(int) reads the value as 0xAARRGGBB. ColorDistance ignores alpha, so
            // 0xFF8000 and 0x00FF8000 give the same match.
            Color color = Color.FromArgb(rgbColor);
            short bestMatchIndex = 0;
            double minDistance = double.MaxValue;

            // Scans the whole palette and keeps the smallest distance. The strict < means a tie
            // keeps the entry enumerated first. For example, 0xFF8000 is (255,128,0): index 52 at
            // (255,153,0) is 25 away, index 53 at (255,102,0) is 26 away, and index 51 at
            // (255,204,0) is 76 away, so 52 is returned.
            foreach (var kvp in indexedColors)
            {
                double distance = ColorDistance(color, kvp.Value);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    bestMatchIndex = kvp.Key;
                }
            }

            return bestMatchIndex;
        }


        private static double ColorDistance(Color c1, Color c2)
        {
            // Plain straight-line distance in RGB space with no perceptual weighting. It ranges
            // from 0 for identical colors to about 441.7 between black and white, the square root
            // of 3 × 255².
            return Math.Sqrt(Math.Pow(c1.R - c2.R, 2) + Math.Pow(c1.G - c2.G, 2) + Math.Pow(c1.B - c2.B, 2));
        }


        // Color Index for PALETTE File: https://learn.microsoft.com/en-us/previous-versions/office/developer/office-2003/aa221354(v=office.11)
        public void SetFontColor(int sheetIndex, int rowIndex, int columnIndex, short indexedColor)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el índice '{sheetIndex}'.");

            // Unlike SetFontSize and the bold, underline and strikethrough methods, this one
            // creates a missing row as well as a missing cell.
            IRow row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);

            ICell cell = row.GetCell(columnIndex) ?? row.CreateCell(columnIndex);

            // The fallback guarantees a style to clone, so the cell keeps its fill, borders and
            // number format after the font swap.
            ICellStyle currentStyle = cell.CellStyle ?? _workbook.CreateCellStyle();
            ICellStyle newStyle = _workbook.CreateCellStyle();
            newStyle.CloneStyleFrom(currentStyle);

            // A new font is built instead of recoloring the current one. Fonts are shared through
            // styles by index, so changing the existing font would recolor every cell that uses
            // it.
            IFont newFont = _workbook.CreateFont();

            // Eight attributes are carried over from the current font, including the new color.
            // Attributes outside this list, such as the character set, keep the defaults of
            // CreateFont. When FontIndex is -1, only the color is set.
            if (currentStyle != null && currentStyle.FontIndex != -1)
            {
                IFont currentFont = _workbook.GetFontAt(currentStyle.FontIndex);
                newFont.IsBold = currentFont.IsBold;
                newFont.Color = indexedColor; // Establecer el nuevo color
                newFont.FontHeight = currentFont.FontHeight;
                newFont.FontName = currentFont.FontName;
                newFont.IsItalic = currentFont.IsItalic;
                newFont.IsStrikeout = currentFont.IsStrikeout;
                newFont.Underline = currentFont.Underline;
                newFont.TypeOffset = currentFont.TypeOffset;
            }
            else
            {
                newFont.Color = indexedColor;
            }

            newStyle.SetFont(newFont);
            cell.CellStyle = newStyle;
        }


        public void SetFontSize(int sheetIndex, int rowIndex, int columnIndex, short fontSize)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén la fila correspondiente a la celda
            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            // GetSheetAt is called without a null check. A row that does not exist throws
            // ArgumentException instead of being created, while a missing cell in an existing row
            // is created.
            IRow row = sheet.GetRow(rowIndex);
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo activa en el número de fila '{rowIndex}'.");

            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obtén el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de fuente con el tamaño deseado
            IFont newFont = _workbook.CreateFont();
            // Cloning from the current font keeps its name, color and other attributes.
            // FontHeightInPoints then sets whole points, so 14 means 14 pt, which NPOI stores as
            // 280 twentieths of a point.
            newFont.CloneStyleFrom(currentStyle.GetFont(_workbook));
            newFont.FontHeightInPoints = fontSize;

            // Crea un nuevo estilo de celda con el estilo de fuente
            ICellStyle newStyle = _workbook.CreateCellStyle();
            // The cloned style keeps fill, borders and number format. SetFont then points it at
            // the resized font, leaving cells that share the old font unchanged.
            newStyle.CloneStyleFrom(currentStyle);
            newStyle.SetFont(newFont);

            // Establece el nuevo estilo de celda
            cell.CellStyle = newStyle;
        }


        public void SetFontItalic(int sheetIndex, int rowIndex, int columnIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén la hoja indicada del libro
            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el índice '{sheetIndex}'.");


            // Obtén la fila correspondiente a la celda
            IRow row = sheet.GetRow(rowIndex);
            // Unlike SetFontSize, this method checks the sheet, and the error message names it by
            // SheetName. A missing row still throws.
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo '{sheet.SheetName}' en el número de fila '{rowIndex}'.");

            // obtener o crear una celda en una fila determinada
            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obten el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de celda con fuente cursiva
            ICellStyle italicStyle = _workbook.CreateCellStyle();
            italicStyle.CloneStyleFrom(currentStyle); // clona estilo actual

            // Attaching the new font before GetFont(_workbook) runs means the clone and the italic
            // flag land on this font and not on the one the original style shares.
            italicStyle.SetFont(_workbook.CreateFont()); //crear un font.
            italicStyle.GetFont(_workbook).CloneStyleFrom(currentStyle.GetFont(_workbook));

            italicStyle.GetFont(_workbook).IsItalic = true; //obtener y establecer fuente cursiva

            // Establece el estilo cursiva en la celda
            cell.CellStyle = italicStyle;
        }


        public void SetFontBold(int sheetIndex, int rowIndex, int columnIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén la fila correspondiente a la celda
            IRow row = _workbook.GetSheetAt(sheetIndex).GetRow(rowIndex);
            // The sheet index is used directly with no null check. Only the row is required to
            // exist, and a missing cell is created just below.
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo activa en el número de fila '{rowIndex}'.");

            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obtén el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de fuente con negrita
            IFont font = _workbook.CreateFont();
            // This follows the same clone-then-change pattern as SetFontSize: a new font copies
            // the current one and only IsBold changes. Calling it on a cell that is already bold
            // still adds a new font and a new style to the workbook.
            font.CloneStyleFrom(currentStyle.GetFont(_workbook));
            font.IsBold = true;

            // Crea un nuevo estilo de celda con fuente en negrita
            ICellStyle newStyle = _workbook.CreateCellStyle();
            newStyle.CloneStyleFrom(currentStyle);
            newStyle.SetFont(font);

            // Establece el estilo en la celda
            cell.CellStyle = newStyle;
        }


        public void SetFontUnderline(int sheetIndex, int rowIndex, int columnIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén la fila correspondiente a la celda
            IRow row = _workbook.GetSheetAt(sheetIndex).GetRow(rowIndex);
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo activa en el número de fila '{rowIndex}'.");

            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obtén el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de fuente con subrayado
            IFont font = _workbook.CreateFont();
            font.CloneStyleFrom(currentStyle.GetFont(_workbook));
            // FontUnderlineType.Single sets one plain underline and replaces any other underline
            // type the copied font had, such as double.
            font.Underline = FontUnderlineType.Single;

            // Crea un nuevo estilo de celda con fuente subrayada
            ICellStyle newStyle = _workbook.CreateCellStyle();
            newStyle.CloneStyleFrom(currentStyle);
            newStyle.SetFont(font);

            // Establece el estilo en la celda
            cell.CellStyle = newStyle;
        }


        public void SetFontStrikethrough(int sheetIndex, int rowIndex, int columnIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Obtén la fila correspondiente a la celda
            IRow row = _workbook.GetSheetAt(sheetIndex).GetRow(rowIndex);
            if (row == null)
                throw new ArgumentException($"No se encontró una fila en la hoja de cálculo activa en el número de fila '{rowIndex}'.");

            ICell cell = row.GetCell(columnIndex);
            if (cell == null)
            {
                cell = row.CreateCell(columnIndex); // Crear la celda si no existe
            }

            // Obtén el estilo actual de la celda
            ICellStyle currentStyle = cell.CellStyle;

            // Crea un nuevo estilo de fuente tachada
            IFont font = _workbook.CreateFont();
            font.CloneStyleFrom(currentStyle.GetFont(_workbook));
            // Only IsStrikeout changes. Bold, italic, size, color and underline come from the
            // cloned font.
            font.IsStrikeout = true;

            // Crea un nuevo estilo de celda con fuente tachada
            ICellStyle newStyle = _workbook.CreateCellStyle();
            newStyle.CloneStyleFrom(currentStyle);
            newStyle.SetFont(font);

            // Establece el estilo en la celda
            cell.CellStyle = newStyle;
        }


        public void CopyAndInsertRowsByNamedRangeName(string rangeName, int totalRows)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = GetWorksheetByNamedRangeName(rangeName);

            // startRow is 1-based, so it is also the zero-based index of the row just below the
            // named cell, which is where the first copy goes.
            int startRow = GetRowByNamedRangeName(rangeName); // https://learn.microsoft.com/en-us/dotnet/api/microsoft.office.interop.excel.named.row?view=excel-pia#microsoft-office-interop-excel-named-row

            // The source row is zero-based and fetched once before any shifting. Shifts start
            // below it, so the same row object is the source on every pass. The named cell's row
            // must exist, because CopyRow reads its height directly.
            IRow sourceRow = sheet.GetRow(startRow - 1);

            // totalRows counts the final block including the original row, so totalRows - 1 copies
            // are inserted and a value of 1 inserts none. Example: a name at A5 with totalRows 3
            // gives startRow 5 and source index 4. Pass 0 shifts rows 5..LastRowNum down one and
            // fills index 5. Pass 1 shifts 6..LastRowNum and fills index 6. Excel rows 5 to 7 end
            // up alike, and the old row 6 now sits at row 8.
            for (int  i = 0; i < (totalRows - 1); i++)
            {
                // Desplazar las filas hacia abajo
                sheet.ShiftRows(startRow + i, sheet.LastRowNum, 1, true, false);

                // Insertar en la fila vacía copiando la fila de origen
                IRow newRow = sheet.CreateRow(startRow + i);

                // Each pass copies into a freshly created, empty row, so every copy gets the
                // height, styles and values of the source.
                CopyRow(sourceRow, newRow);
            }

            // Copiar las regiones combinadas
            CopyMergedRegions(sheet, startRow - 1, totalRows - 1);

            // Mover las imágenes, si existen
            ShiftPictures(sheet, startRow, totalRows - 1);
        }


        /// <summary>
        /// Copies the height, then the style and value of each cell the source row actually
        /// contains. Enumerating an IRow skips absent cells, so gaps stay empty in the copy.
        /// </summary>
        private void CopyRow(IRow sourceRow, IRow newRow)
        {
            newRow.Height = sourceRow.Height;

            // Copiar el formato y el valor de cada celda
            foreach (var cell in sourceRow)
            {
                ICell newCell = newRow.CreateCell(cell.ColumnIndex);
                CopyCellStyle(cell, newCell);
                CopyCellValue(cell, newCell);
            }
        }


        private void CopyCellStyle(ICell oldCell, ICell newCell)
        {
            // Crear un nuevo estilo de celda y copiarlo
            ICellStyle newStyle = _workbook.CreateCellStyle();
            // The copy starts from the source style so that fill, borders, alignment and number
            // format carry over before the font is replaced.
            newStyle.CloneStyleFrom(oldCell.CellStyle);

            // The font is rebuilt from eight copied attributes instead of reusing the source font
            // index. Each copied cell therefore gets its own style and font objects, and
            // attributes outside the list take CreateFont defaults.
            IFont originalFont = _workbook.GetFontAt(oldCell.CellStyle.FontIndex);

            // Copiar propiedades específicas de la fuente
            IFont newFont = _workbook.CreateFont();
            newFont.IsBold = originalFont.IsBold;
            newFont.Color = originalFont.Color;
            newFont.FontHeight = originalFont.FontHeight;
            newFont.FontName = originalFont.FontName;
            newFont.IsItalic = originalFont.IsItalic;
            newFont.IsStrikeout = originalFont.IsStrikeout;
            newFont.Underline = originalFont.Underline;
            newFont.TypeOffset = originalFont.TypeOffset;

            newStyle.SetFont(newFont);
            newCell.CellStyle = newStyle;
        }


        private void CopyCellValue(ICell oldCell, ICell newCell)
        {
            switch (oldCell.CellType)
            {
                case CellType.String:
                    newCell.SetCellValue(oldCell.StringCellValue);
                    break;
                case CellType.Numeric:
                    newCell.SetCellValue(oldCell.NumericCellValue);
                    break;
                case CellType.Boolean:
                    newCell.SetCellValue(oldCell.BooleanCellValue);
                    break;
                case CellType.Error:
                    newCell.SetCellErrorValue(oldCell.ErrorCellValue);
                    break;
                case CellType.Formula:
                    // Formula text is copied exactly as written, so references in the copy point
                    // to the same cells as the original. For example, =A5*2 stays =A5*2 on row 6.
                    newCell.CellFormula = oldCell.CellFormula;
                    break;
                case CellType.Blank:
                    // Blank cells are explicitly set to blank, so the new cell exists and keeps
                    // the copied style.
                    newCell.SetCellType(CellType.Blank);
                    break;
                default:
                    newCell.SetCellValue(oldCell.ToString());
                    break;
            }
        }


        /// <summary>
        /// For every merged region whose first row is the source row, this adds insertedRows
        /// copies, each one row lower than the last. For example, a region on rows 4-4, columns
        /// 0-2, with insertedRows 2 adds rows 5-5 and 6-6. NumMergedRegions is read again on each
        /// pass, so the new regions are also visited. They start on other rows, though, so they are
        /// not copied again. A value of 0 adds nothing.
        /// </summary>
        private void CopyMergedRegions(ISheet sheet, int startRowIndex, int insertedRows)
        {
            // Obtener todas las regiones combinadas actuales
            for (int i = 0; i < sheet.NumMergedRegions; i++)
            {
                CellRangeAddress mergedRegion = sheet.GetMergedRegion(i);

                // Verificar si el rango combinado empieza en la fila donde se copió
                if (mergedRegion.FirstRow == startRowIndex)
                {
                    // Replicar la combinación en todas las filas copiadas
                    for (int j = 0; j < insertedRows; j++)
                    {
                        CellRangeAddress newMergedRegion = new CellRangeAddress(
                            mergedRegion.FirstRow + j + 1,
                            mergedRegion.LastRow + j + 1,
                            mergedRegion.FirstColumn,
                            mergedRegion.LastColumn
                        );

                        sheet.AddMergedRegion(newMergedRegion);
                    }
                }
            }
        }


        /// <summary>
        /// Only .xlsx and .xlsm sheets are handled, so for HSSF sheets this method does nothing.
        /// Anchor rows are zero-based, and the method receives the 1-based startRow, which equals
        /// the zero-based index of the first inserted row. Pictures anchored there or lower move
        /// down, while a picture on the source row itself stays put.
        /// </summary>
        private void ShiftPictures(ISheet sheet, int startRowIndex, int insertedRows)
        {
            if (sheet is XSSFSheet xssfSheet)
            {
                XSSFDrawing drawing = xssfSheet.GetDrawingPatriarch();
                if (drawing != null)
                {
                    foreach (var shape in drawing.GetShapes())
                    {
                        if (shape is XSSFPicture picture)
                        {
                            XSSFClientAnchor anchor = (XSSFClientAnchor)picture.GetAnchor();

                            if (anchor.Row1 >= startRowIndex)
                            {
                                // Both anchor rows move by the same amount, so the picture keeps
                                // its height. For example, rows 7-9 with 2 inserted rows become
                                // 9-11.
                                anchor.Row1 += insertedRows;
                                anchor.Row2 += insertedRows;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Inserts a copy of one row at destinationRowIndex by pushing the destination row and
        /// everything below it down one row. Row and sheet indexes are zero-based.
        /// </summary>
        public void CopyAndInsertRow(int sheetIndex, int sourceRowIndex, int destinationRowIndex)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            ISheet sheet = _workbook.GetSheetAt(sheetIndex);
            if (sheet == null)
                throw new ArgumentException($"No se encontró una hoja de cálculo con el índice '{sheetIndex}'.");

            // Desplazar las filas existentes hacia abajo
            sheet.ShiftRows(destinationRowIndex, sheet.LastRowNum, 1, true, false);

            // Obtener la fila de origen
            int shiftedSourceRowIndex = sourceRowIndex < destinationRowIndex ? sourceRowIndex : sourceRowIndex + 1;
            // Rows at or below the destination moved down one, so a source at or past the
            // destination is read one row lower. For example, source 3 with destination 3 reads
            // row 4, while source 2 with destination 5 still reads row 2. A missing source row
            // throws after the shift has already happened.
            IRow sourceRow = sheet.GetRow(shiftedSourceRowIndex);
            if (sourceRow == null)
                throw new ArgumentException($"No se encontró la fila de origen en el índice '{sourceRowIndex}'.");

            // Crear la nueva fila vacía
            IRow destinationRow = sheet.CreateRow(destinationRowIndex);
            // The height comes from the source. The cells are then filled individually, because
            // CreateRow returns an empty row.
            destinationRow.Height = sourceRow.Height; // Copiar la altura de la fila

            // Copiar el estilo de cada celda de la fila de origen a la fila de destino
            for (int i = sourceRow.FirstCellNum; i < sourceRow.LastCellNum; i++)
            {
                // LastCellNum is one past the last cell index, so the loop bound is exclusive.
                // Positions with no cell in the source are skipped and stay absent in the copy.
                ICell sourceCell = sourceRow.GetCell(i);
                if (sourceCell != null)
                {
                    ICell destinationCell = destinationRow.GetCell(i);
                    if (destinationCell == null)
                    {
                        destinationCell = destinationRow.CreateCell(i);
                    }

                    // Copiar el estilo de la celda
                    ICellStyle newCellStyle = _workbook.CreateCellStyle();
                    // Unlike CopyCellStyle, this clones the style only and keeps the same font
                    // index, so the copy shares its font with the source cell.
                    newCellStyle.CloneStyleFrom(sourceCell.CellStyle);
                    destinationCell.CellStyle = newCellStyle;

                    // Copiar el tipo de celda y los datos si es necesario
                    switch (sourceCell.CellType)
                    {
                        // Cell types not listed here leave the destination cell empty, carrying
                        // only the copied style. Formula text is copied unchanged, as in
                        // CopyCellValue.
                        case CellType.Blank:
                            destinationCell.SetCellType(CellType.Blank);
                            break;
                        case CellType.Boolean:
                            destinationCell.SetCellValue(sourceCell.BooleanCellValue);
                            break;
                        case CellType.Numeric:
                            destinationCell.SetCellValue(sourceCell.NumericCellValue);
                            break;
                        case CellType.String:
                            destinationCell.SetCellValue(sourceCell.StringCellValue);
                            break;
                        case CellType.Formula:
                            destinationCell.CellFormula = sourceCell.CellFormula;
                            break;
                        case CellType.Error:
                            destinationCell.SetCellErrorValue(sourceCell.ErrorCellValue);
                            break;
                    }
                }
            }

            // Copião las celdas combinadas
            for (int i = 0; i < sheet.NumMergedRegions; i++)
            {
                // The loop bound is read again on each pass, so regions added here are revisited.
                // They start on the destination row, which never equals the shifted source index,
                // so they are not copied again.
                CellRangeAddress mergedRegion = sheet.GetMergedRegion(i);

                // Si la fila de origen está combinada, combina la nueva fila
                if (mergedRegion.FirstRow == shiftedSourceRowIndex)
                {
                    // The copy keeps the source region's height and columns but starts on the
                    // destination row. For example, a region covering rows 4-5 and columns 0-1,
                    // copied to row 8, becomes rows 8-9 and columns 0-1.
                    CellRangeAddress newMergedRegion = new CellRangeAddress(
                        destinationRowIndex,
                        destinationRowIndex + (mergedRegion.LastRow - mergedRegion.FirstRow),
                        mergedRegion.FirstColumn,
                        mergedRegion.LastColumn
                    );

                    // Verificar que la nueva región no se solape con otra existente
                    if (!IsMergedRegionOverlapping(sheet, newMergedRegion))
                    {
                        // A region that would intersect an existing merge is skipped rather than
                        // added, and no error is reported to the caller.
                        sheet.AddMergedRegion(newMergedRegion);
                    }
                }
            }
        }


        // Método auxiliar para verificar si se solapa con otra región combinada
        private bool IsMergedRegionOverlapping(ISheet sheet, CellRangeAddress newRegion)
        {
            // Checks the new region against every merged region currently on the sheet. Intersects
            // is true when the two rectangles share at least one cell, so regions that only touch
            // along an edge do not count as overlapping.
            for (int i = 0; i < sheet.NumMergedRegions; i++)
            {
                CellRangeAddress existingRegion = sheet.GetMergedRegion(i);
                if (existingRegion.Intersects(newRegion))
                {
                    return true;
                }
            }
            return false;
        }

        public void ProtectSheets(string password)
        {
            if (_workbook == null)
                throw new InvalidOperationException("El archivo Excel no está abierto. Abre el archivo antes de realizar operaciones en él.");

            // Enumerating the workbook visits every sheet, and each one is protected with the same
            // password. The protection exists only in memory until Save writes the file.
            foreach (ISheet worksheet in _workbook)
            {
                worksheet.ProtectSheet(password);
            }
        }
    }
}
