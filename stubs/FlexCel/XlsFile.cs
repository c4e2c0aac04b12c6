// Working replacement of FlexCel's API for this project (FlexCel.XlsAdapter.XlsFile), handing the work to ClosedXML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
    /// <summary>
    /// A workbook with one active sheet that the cell calls work on. Sheets, rows and columns
    /// count from 1. Formats given to AddFormat are kept by number for SetCellFormat.
    /// </summary>
    public class XlsFile : ExcelFile
    {
        private readonly List<TFlxFormat> _formats = new List<TFlxFormat>();
        private int _activeSheet = 1;

        public XlsFile()
        {
        }

        public XlsFile(bool allowOverwritingFiles)
        {
            AllowOverwritingFiles = allowOverwritingFiles;
        }

        public bool AllowOverwritingFiles { get; set; }
        /// <summary>
        /// These three settings change nothing in this stub; FlexCel uses them for the
        /// compatibility check on saving and for R1C1 references.
        /// </summary>
        public bool OptionsCheckCompatibility { get; set; }
        public TReferenceStyle FormulaReferenceStyle { get; set; }
        public bool OptionsR1C1 { get; set; }

        private IXLWorksheet Sheet
        {
            get { return Book.Worksheet(_activeSheet); }
        }

        public override void Open(string fileName)
        {
            Book = new XLWorkbook(fileName);
            _activeSheet = 1;
        }

        /// <summary>
        /// fileFormat is ignored here, unlike FlexCel, which creates a file of the given Excel
        /// version.
        /// </summary>
        public void NewFile(int sheetCount, TExcelFileFormat fileFormat)
        {
            Book = new XLWorkbook();
            for (int i = 1; i <= sheetCount; i++)
            {
                Book.AddWorksheet("Sheet" + i);
            }
            _activeSheet = 1;
        }

        /// <summary>Saves as .xlsx or, with a .xlsm name, as a macro-enabled workbook.</summary>
        public void Save(string fileName)
        {
            if (!AllowOverwritingFiles && File.Exists(fileName))
            {
                throw new IOException("File " + fileName + " already exists.");
            }
            Book.SaveAs(fileName);
        }

        public int SheetCount
        {
            get { return Book.Worksheets.Count; }
        }

        public int ActiveSheet
        {
            get { return _activeSheet; }
            set { _activeSheet = Book.Worksheet(value).Position; }
        }

        public string ActiveSheetByName
        {
            set { _activeSheet = Book.Worksheet(value).Position; }
        }

        public string SheetName
        {
            get { return Sheet.Name; }
            set { Sheet.Name = value; }
        }

        public TXlsSheetVisible SheetVisible
        {
            set { Sheet.Visibility = (XLWorksheetVisibility)value; }
        }

        public string GetSheetName(int sheetIndex)
        {
            return Book.Worksheet(sheetIndex).Name;
        }

        public int GetSheetIndex(string sheetName)
        {
            return Book.Worksheet(sheetName).Position;
        }

        /// <summary>
        /// Inserts count sheets before sheet insertBefore and makes the first of them active:
        /// empty sheets when copyFrom is 0, else copies of sheet copyFrom of source (of this
        /// workbook when source is null), with values, formats, merges, sizes, pictures and links.
        /// A name already taken gets a number.
        /// </summary>
        public void InsertAndCopySheets(int copyFrom, int insertBefore, int count, ExcelFile source = null)
        {
            XLWorkbook from = source == null ? Book : source.Book;
            for (int i = 0; i < count; i++)
            {
                if (copyFrom == 0)
                {
                    Book.AddWorksheet(FreeName("Sheet" + (SheetCount + 1)), insertBefore + i);
                }
                else
                {
                    IXLWorksheet original = from.Worksheet(copyFrom);
                    original.CopyTo(Book, FreeName(original.Name), insertBefore + i);
                }
            }
            _activeSheet = insertBefore;
        }

        private string FreeName(string name)
        {
            string result = name;
            for (int n = 2; Book.Worksheets.Contains(result); n++)
            {
                string suffix = " (" + n + ")";
                result = name.Substring(0, Math.Min(name.Length, 31 - suffix.Length)) + suffix;
            }
            return result;
        }

        /// <summary>Deletes count sheets, starting at the active sheet.</summary>
        public void DeleteSheet(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Sheet.Delete();
            }
            _activeSheet = Math.Max(1, Math.Min(_activeSheet, SheetCount));
        }

        /// <summary>Null for an empty cell, a double for a number, else the value as text.</summary>
        public object GetCellValue(int row, int col)
        {
            XLCellValue value = Sheet.Cell(row, col).Value;
            if (value.IsBlank)
            {
                return null;
            }
            return value.IsNumber ? (object)value.GetNumber() : value.ToString();
        }

        /// <summary>Text that reads as a number in the current culture is stored as a number.</summary>
        public void SetCellFromString(int row, int col, string value)
        {
            decimal number;
            if (decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out number))
            {
                Sheet.Cell(row, col).Value = (double)number;
            }
            else
            {
                Sheet.Cell(row, col).Value = value;
            }
        }

        /// <summary>Width in 1/256 of a character.</summary>
        public void SetColWidth(int col, int width)
        {
            Sheet.Column(col).Width = width / 256.0;
        }

        /// <summary>Fits columns col1 to col2 to their contents, times adjustment; with onlyWiden a
        /// column never gets narrower.</summary>
        public void AutofitCol(int col1, int col2, bool onlyWiden, double adjustment)
        {
            for (int col = col1; col <= col2; col++)
            {
                IXLColumn column = Sheet.Column(col);
                double oldWidth = column.Width;
                column.AdjustToContents();
                column.Width = onlyWiden ? Math.Max(oldWidth, column.Width * adjustment) : column.Width * adjustment;
            }
        }

        public void MergeCells(int row1, int col1, int row2, int col2)
        {
            Sheet.Range(row1, col1, row2, col2).Merge();
        }

        /// <summary>Freezes the rows above and the columns left of the cell.</summary>
        public void FreezePanes(TCellAddress cell)
        {
            Sheet.SheetView.Freeze(cell.Row - 1, cell.Col - 1);
        }

        public void AddHyperLink(TXlsCellRange range, THyperLink link)
        {
            foreach (IXLCell cell in Sheet.Range(range.Top, range.Left, range.Bottom, range.Right).Cells())
            {
                cell.SetHyperlink(new XLHyperlink(link.Location, link.Tooltip));
            }
        }

        /// <summary>Keeps a copy of the format and gives back its number.</summary>
        public int AddFormat(TFlxFormat format)
        {
            _formats.Add(format.Clone());
            return _formats.Count - 1;
        }

        public void SetCellFormat(int row1, int col1, int row2, int col2, int formatIndex)
        {
            Apply(Sheet.Range(row1, col1, row2, col2), _formats[formatIndex], null, false);
        }

        /// <summary>Applies the parts of format that apply selects; with exteriorBorders the borders
        /// go round the range only.</summary>
        public void SetCellFormat(int row1, int col1, int row2, int col2, TFlxFormat format, TFlxApplyFormat apply, bool exteriorBorders)
        {
            Apply(Sheet.Range(row1, col1, row2, col2), format, apply, exteriorBorders);
        }

        private static void Apply(IXLRange range, TFlxFormat format, TFlxApplyFormat apply, bool exteriorBorders)
        {
            IXLStyle style = range.Style;
            if (apply == null || apply.Font)
            {
                style.Font.FontName = format.Font.Name;
                style.Font.FontSize = format.Font.Size20 / 20.0;
                style.Font.Bold = (format.Font.Style & TFlxFontStyles.Bold) != 0;
                style.Font.Italic = (format.Font.Style & TFlxFontStyles.Italic) != 0;
                style.Font.Underline = format.Font.Underline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
                if (format.Font.Color.Color != null)
                {
                    style.Font.FontColor = format.Font.Color.Color;
                }
            }
            if (apply == null || apply.FillPattern)
            {
                style.Fill.PatternType = (XLFillPatternValues)format.FillPattern.Pattern;
                if (format.FillPattern.Pattern != TFlxPatternStyle.None && format.FillPattern.FgColor.Color != null)
                {
                    style.Fill.BackgroundColor = format.FillPattern.FgColor.Color;
                }
            }
            if (apply == null || apply.Alignment)
            {
                style.Alignment.Horizontal = (XLAlignmentHorizontalValues)format.HAlignment;
                style.Alignment.Vertical = (XLAlignmentVerticalValues)format.VAlignment;
                style.Alignment.Indent = format.Indent;
                style.Alignment.WrapText = format.WrapText;
            }
            TFlxBorders borders = format.Borders;
            if (apply == null || apply.Borders.Left)
            {
                IXLBorder border = (exteriorBorders ? range.FirstColumn().Style : style).Border;
                border.LeftBorder = (XLBorderStyleValues)borders.Left.Style;
                if (borders.Left.Color.Color != null) border.LeftBorderColor = borders.Left.Color.Color;
            }
            if (apply == null || apply.Borders.Right)
            {
                IXLBorder border = (exteriorBorders ? range.LastColumn().Style : style).Border;
                border.RightBorder = (XLBorderStyleValues)borders.Right.Style;
                if (borders.Right.Color.Color != null) border.RightBorderColor = borders.Right.Color.Color;
            }
            if (apply == null || apply.Borders.Top)
            {
                IXLBorder border = (exteriorBorders ? range.FirstRow().Style : style).Border;
                border.TopBorder = (XLBorderStyleValues)borders.Top.Style;
                if (borders.Top.Color.Color != null) border.TopBorderColor = borders.Top.Color.Color;
            }
            if (apply == null || apply.Borders.Bottom)
            {
                IXLBorder border = (exteriorBorders ? range.LastRow().Style : style).Border;
                border.BottomBorder = (XLBorderStyleValues)borders.Bottom.Style;
                if (borders.Bottom.Color.Color != null) border.BottomBorderColor = borders.Bottom.Color.Color;
            }
        }

        /// <summary>The workbook's default font (font 0).</summary>
        public TFlxFont GetDefaultFontNormalStyle
        {
            get { return new TFlxFont { Name = Book.Style.Font.FontName, Size20 = (int)Math.Round(Book.Style.Font.FontSize * 20) }; }
        }

        /// <summary>Sets the workbook's default font; 0 is the only font index used here.</summary>
        public void SetFont(int fontIndex, TFlxFont font)
        {
            Book.Style.Font.FontName = font.Name;
            Book.Style.Font.FontSize = font.Size20 / 20.0;
        }

        public TFlxFormat GetDefaultFormat
        {
            get { return new TFlxFormat { Font = GetDefaultFontNormalStyle }; }
        }

        /// <summary>"Normal", "Hyperlink", "Heading 2" and so on.</summary>
        public string GetBuiltInStyleName(TBuiltInStyle style, int level)
        {
            return Regex.Replace(style.ToString(), @"(\d)", " $1");
        }

        /// <summary>The look of a built-in style, as a cell format.</summary>
        public TFlxFormat GetStyle(string name, bool convertToCellStyle)
        {
            TFlxFormat format = GetDefaultFormat;
            TFlxFont font = format.Font;
            switch (name)
            {
                case "Normal":
                    break;
                case "Hyperlink":
                    font.Color = TExcelColor.FromArgb(0x0000FF);
                    font.Underline = true;
                    break;
                case "Title":
                    font.Name = "Cambria";
                    font.Size20 = 360;
                    font.Style = TFlxFontStyles.Bold;
                    font.Color = TExcelColor.FromArgb(0x1F497D);
                    break;
                case "Heading 2":
                case "Heading 3":
                case "Heading 4":
                    font.Size20 = name == "Heading 2" ? 260 : 220;
                    font.Style = TFlxFontStyles.Bold;
                    font.Color = TExcelColor.FromArgb(0x1F497D);
                    if (name != "Heading 4")
                    {
                        format.Borders.Bottom.Style = (TFlxBorderStyle)(name == "Heading 2" ? XLBorderStyleValues.Thick : XLBorderStyleValues.Medium);
                        format.Borders.Bottom.Color = TExcelColor.FromArgb(name == "Heading 2" ? 0xA7BFDE : 0x95B3D7);
                    }
                    break;
                default:
                    throw new ArgumentException("No built-in style named " + name);
            }
            return format;
        }
    }
}
