/*
 * Builds an Excel 2010 workbook with FlexCel that collects one sheet per DataTable plus an index
 * sheet linking to them. The constructor creates the two starting sheets, "Report List" and
 * "Dummy", and registers the cell formats the writers use. Each WriteWorksheet call inserts a
 * sheet in front of "Dummy" and fills it with a heading block, the column names, every row and a
 * link back to the index. CreateIndexSheet should run after the last WriteWorksheet, because it
 * lists whatever sheets then sit between the index and "Dummy". Exit saves the file and drops the
 * workbook, so no other call may follow it.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;

using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;
using FlexCel.Report;

namespace RaltaBex.ShowManagementRpts
{
    class FlexcelWriter
    {
        #region Variable Declarations
        /// <summary>
        /// Created in Flexcel_Initialize and set to null by Exit after a successful save.
        /// </summary>
        private XlsFile _xlFile;

        /// <summary>
        /// The same name appears as a literal in the back-link target inside WriteWorksheet, so
        /// renaming it means changing that string too.
        /// </summary>
        public const string REPORTS_WS = "Report List";
        /// <summary>
        /// Stays the last sheet, because WriteWorksheet inserts in front of it and CreateIndexSheet
        /// stops one sheet short of the end.
        /// </summary>
        public const string DUMMY_WS = "Dummy";

        public const string FONT_STYLE = "Calibri";
        public const int FONT_COLOR = 1;

        private string _projectName;
        private string _scenarioName;
        private string _filePath;
        private string _productName;

        /// <summary>
        /// The style fields hold format indices returned by AddFormat; they mean something only
        /// inside this workbook.
        /// </summary>
        private int _noteStyle;
        private int _noteStyleBold;
        private int _instructStyle;
        private int _hyperLink;
        private int _headerStyle2;
        private int _headerStyle4;
        private int _headerStyle3;
        private int _titleStyle;
        private int _reportHeaderStyle;
        private int _propertyStyle;
        private int _propertyValueStyle;        
        #endregion

        #region Construtor
        public FlexcelWriter(string strProject, string strScenario, string strFilePath, string strProductVer)
        {
            _projectName = strProject;
            _scenarioName = strScenario;
            _filePath = strFilePath;
            _productName = strProductVer;

            Flexcel_Initialize();
        }        
        #endregion 


        #region Workbook Operations
        /// <summary>
        /// Returns false if any step throws, and true once the sheets and styles exist.
        /// </summary>
        private bool Flexcel_Initialize()
        {
            try
            {
                // Create a new workbook            
                _xlFile = new XlsFile();
                // Starts with exactly two sheets: sheet 1 becomes the index and sheet 2 the Dummy
                // sheet.
                _xlFile.NewFile(2, TExcelFileFormat.v2010);
                // Lets Exit replace an existing file at the target path.
                _xlFile.AllowOverwritingFiles = true;
                _xlFile.OptionsCheckCompatibility = false;
                
                // Create Worksheets.
                _xlFile.ActiveSheet = 1;
                _xlFile.SheetName = REPORTS_WS;

                _xlFile.ActiveSheet = 2;
                _xlFile.SheetName = DUMMY_WS;
                _xlFile.SheetVisible = TXlsSheetVisible.Visible;

                // R1C1 style stays on while the workbook is built; Exit switches back to A1 before
                // saving.
                _xlFile.FormulaReferenceStyle = TReferenceStyle.R1C1;
                _xlFile.OptionsR1C1 = true;

                CreateStyles();               
                 
            }
            catch
            {
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first three formats share one cellFormat object that is changed step by step, so
        /// each inherits the borders, font and fill set before it unless a later line resets them.
        /// </summary>
        private void CreateStyles()
        {
            // Sets All Fonts Style
            TFlxFont defaultFont = _xlFile.GetDefaultFontNormalStyle;
            defaultFont.Name = FONT_STYLE;
            defaultFont.Size20 = 200; // 10pt
            _xlFile.SetFont(0, defaultFont);

            // Created cell style(s).
            TFlxFormat cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Normal, 0), true);
            cellFormat.Borders.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(178, 178, 178));
            cellFormat.Font.Name = FONT_STYLE;
            cellFormat.Font.Color = TExcelColor.FromIndex(FONT_COLOR);
            cellFormat.HAlignment = THFlxAlignment.general;
            cellFormat.VAlignment = TVFlxAlignment.bottom;
            cellFormat.Indent = 0;
            cellFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            cellFormat.FillPattern.FgColor = TExcelColor.FromArgb(0xFF, 0xFF, 0xCC);
            _noteStyle = _xlFile.AddFormat(cellFormat);

            // Bold Note Style.
            cellFormat.Font.Style = TFlxFontStyles.Bold;
            _noteStyleBold = _xlFile.AddFormat(cellFormat);

            // Instruction Note Style.
            cellFormat.Font.Style = TFlxFontStyles.None;            
            cellFormat.HAlignment = THFlxAlignment.left;
            cellFormat.VAlignment = TVFlxAlignment.top;
            cellFormat.WrapText = true;
            _instructStyle = _xlFile.AddFormat(cellFormat);
            
            // Hyperlink Note Style.
            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Hyperlink, 0), true);
            cellFormat.Borders.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(178, 178, 178));
            cellFormat.HAlignment = THFlxAlignment.general;
            cellFormat.VAlignment = TVFlxAlignment.bottom;
            cellFormat.Indent = 0;
            cellFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            cellFormat.FillPattern.FgColor = TExcelColor.FromArgb(0xFF, 0xFF, 0xCC);
            _hyperLink = _xlFile.AddFormat(cellFormat);           

            // Created cell style(s).
            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Heading2, 0), true);
            _headerStyle2 = _xlFile.AddFormat(cellFormat);

            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Heading3, 0), true);
            _headerStyle3 = _xlFile.AddFormat(cellFormat);


            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Normal, 0), true);
            cellFormat.Font.Name = FONT_STYLE;
            cellFormat.Font.Style = TFlxFontStyles.Bold | TFlxFontStyles.Italic;
            cellFormat.Font.Size20 = 220; // 11pt
            cellFormat.Font.Color = TExcelColor.FromArgb(0x33, 0x33, 0x99);
            _propertyStyle = _xlFile.AddFormat(cellFormat);

            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Normal, 0), true);
            cellFormat.Font.Name = FONT_STYLE;
            cellFormat.Font.Style = TFlxFontStyles.Italic;
            cellFormat.Font.Size20 = 220; // 11pt
            cellFormat.Font.Color = TExcelColor.FromArgb(0x33, 0x33, 0x99);
            _propertyValueStyle = _xlFile.AddFormat(cellFormat);


            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Heading4, 0), true);
            cellFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            cellFormat.FillPattern.FgColor = TExcelColor.FromArgb(0xFFFFCC);
            _headerStyle4 = _xlFile.AddFormat(cellFormat);

            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Title, 0), true);
            cellFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            cellFormat.FillPattern.FgColor = TExcelColor.FromArgb(0xFFFFCC);
            _titleStyle = _xlFile.AddFormat(cellFormat);

            cellFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Normal, 0), true);
            cellFormat.Font.Style = TFlxFontStyles.Bold;
            cellFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            cellFormat.FillPattern.FgColor = TExcelColor.FromArgb(0xFFFFCC);
            _reportHeaderStyle = _xlFile.AddFormat(cellFormat);
            
        }

        /// <summary>
        /// Lays out rows 1–3 as product, project and scenario, row 5 as the merged report title,
        /// row 6 as the column names, and the data from row 7. It returns true in every case that
        /// does not throw.
        /// </summary>
        public bool WriteWorksheet(string reportName, DataTable dataTable)
        {
            // Inserts one sheet in front of the Dummy sheet, keeping the report sheets between the
            // index and Dummy, and names it after the report.
            _xlFile.ActiveSheet = _xlFile.SheetCount;
            int dummyIx = _xlFile.GetSheetIndex(DUMMY_WS);
            _xlFile.InsertAndCopySheets(0, dummyIx, 1);
            _xlFile.SheetName = reportName;

            _xlFile.SetCellFormat(1, 1, 1, dataTable.Columns.Count, _headerStyle2);
            _xlFile.SetCellFromString(1, 1, _productName);

            _xlFile.SetCellFromString(2, 1, "Project:");
            _xlFile.SetCellFormat(2, 1, 2, 1, _propertyStyle);
            _xlFile.SetCellFromString(2, 2, _projectName);
            _xlFile.SetCellFormat(2, 2, 2, 2, _propertyValueStyle);

            _xlFile.SetCellFromString(3, 1, "Scenario:");
            _xlFile.SetCellFormat(3, 1, 3, 1, _propertyStyle);
            _xlFile.SetCellFromString(3, 2, _scenarioName);
            _xlFile.SetCellFormat(3, 2, 3, 2, _propertyValueStyle);

            _xlFile.SetCellFromString(5, 1, reportName);
            _xlFile.SetCellFormat(5, 1, 5, dataTable.Columns.Count, _headerStyle3);
            _xlFile.MergeCells(5, 1, 5, dataTable.Columns.Count);

            _xlFile.SetCellFormat(6, 1, 6, dataTable.Columns.Count, _reportHeaderStyle);

            int headerRow = 6;
            int headerColumn = 0;
            int rowOffset = 0;
            // headerColumn counts from 1, so the first DataColumn lands in column 1.
            foreach (System.Data.DataColumn dataColumn in dataTable.Columns)
            {
                headerColumn++;
                _xlFile.SetCellFromString(headerRow, headerColumn, dataColumn.ColumnName);
            }

            // Freezing at row 7 and one column past the data keeps rows 1–6 and all data columns
            // fixed while scrolling.
            _xlFile.FreezePanes(new TCellAddress(headerRow + 1, dataTable.Columns.Count + 1));

            foreach (System.Data.DataRow dataRow in dataTable.Rows)
            {
                rowOffset++;
                headerColumn = 0;
                foreach (System.Data.DataColumn dataColumn in dataTable.Columns)
                {
                    headerColumn++;
                    // Each value is written as its ToString() text, so a DBNull value leaves an
                    // empty cell.
                    _xlFile.SetCellFromString(headerRow + rowOffset, headerColumn, dataRow[dataColumn.ColumnName].ToString());
                }
            }

            // Autofits the columns from 2 up to two past the last data column, then again from 3.
            // Column 1, which holds the labels, keeps its width.
            _xlFile.AutofitCol(2, dataTable.Columns.Count + 2, false, 1.1);
            _xlFile.AutofitCol(3, dataTable.Columns.Count + 2, false, 1.1);           

            // The hyperlink to get back to Report List
            _xlFile.SetCellFormat(rowOffset + headerRow + 2, 1, rowOffset + headerRow + 2, dataTable.Columns.Count, _hyperLink);
            _xlFile.SetCellFromString(headerRow + rowOffset + 2, 1, "Back to Report lists");
            THyperLink reportLink = new THyperLink(THyperLinkType.CurrentWorkbook, "", /*tooltip*/"Back to contents", "", "'Report List'!A1");
            _xlFile.AddHyperLink(new TXlsCellRange(rowOffset + headerRow + 2, 1, rowOffset + headerRow + 2, 2), reportLink);

            reportLink = null;

            return true;
        }

        /// <summary>
        /// Writes a title row and then one numbered row per report sheet, each with a hyperlink to
        /// cell A1 of that sheet.
        /// </summary>
        public void CreateIndexSheet()
        {
            string formula = string.Empty;
            string sheetName = string.Empty;

            int currRow = 1;
            int reportSheetIndex = _xlFile.GetSheetIndex(REPORTS_WS);

            _xlFile.ActiveSheet = reportSheetIndex;
            _xlFile.SetCellFromString(currRow, 1, "Report No.");
            // FlexCel measures column widths in 1/256 of a character, so 4300 is about 17
            // characters and 11520 is 45.
            _xlFile.SetColWidth(1, 4300);

            _xlFile.SetCellFromString(currRow, 2, "Report Name");
            _xlFile.SetCellFormat(1, 1, 1, 2, _titleStyle);
            _xlFile.SetColWidth(2, 11520);

            int reportNumber = 1;
            // Sheet n goes on row n and is numbered n − 1. With the sheets Report List, A, B,
            // Dummy, SheetCount is 4, so rows 2 and 3 list A as 1 and B as 2, and Dummy is
            // skipped.
            for (int n = 2; n <= _xlFile.SheetCount - 1; n++)
            {
                _xlFile.SetCellFormat(n, 1, n, 2, _noteStyle);
                // This is applied after the note style, so column 2 ends up with the hyperlink
                // look while column 1 keeps the note fill.
                _xlFile.SetCellFormat(n, 2, n, 2, _hyperLink);

                sheetName = _xlFile.GetSheetName(n);
                _xlFile.SetCellFromString(n, 1, reportNumber.ToString());
                _xlFile.SetCellFromString(n, 2, sheetName);

                // The quotes let the link target sheet names that contain spaces; an apostrophe
                // in the name is doubled inside them.
                formula = "'" + sheetName.Replace("'", "''") + "'!A1";
                THyperLink reportLink = new THyperLink(THyperLinkType.CurrentWorkbook, "", /*tooltip*/"", "", formula);
                _xlFile.AddHyperLink(new TXlsCellRange(n, 2, n, 2), reportLink);

                reportLink = null;
                
                reportNumber++;
            }

            // Freezes the title row and the two listing columns.
            _xlFile.FreezePanes(new TCellAddress(currRow + 1, 3));       
        }

        /// <summary>
        /// Returns false if any step throws; in that case _xlFile is not cleared.
        /// </summary>
        public bool Exit(string strFile)
        {
            try
            {
                // Switches the workbook back to A1 notation before writing, undoing the R1C1
                // setting made in Flexcel_Initialize.
                _xlFile.FormulaReferenceStyle = TReferenceStyle.A1;
                _xlFile.OptionsR1C1 = false;

                // A failed save returns false, so the caller can tell whether the file was
                // written.
                _xlFile.Save(strFile);
                _xlFile = null;
            }
            catch
            {
                return false;
            }
            return true;
        }      
        #endregion
    }
}
