// Working replacement of FlexCel's API for this project (FlexCel.Core: formats, colours, links, cell addresses), handing the work to ClosedXML.
using ClosedXML.Excel;

namespace FlexCel.Core
{
    /// <summary>An open workbook; XlsFile does the work.</summary>
    public abstract class ExcelFile
    {
        internal XLWorkbook Book;

        public abstract void Open(string fileName);
    }

    /// <summary>
    /// Only v2010 is defined in this stub; FlexCel's TExcelFileFormat lists several more file
    /// formats.
    /// </summary>
    public enum TExcelFileFormat { v2010 }

    public enum TReferenceStyle { A1, R1C1 }

    /// <summary>
    /// Only Visible is defined in this stub; FlexCel's TXlsSheetVisible also has Hidden and
    /// VeryHidden.
    /// </summary>
    public enum TXlsSheetVisible { Visible = XLWorksheetVisibility.Visible }

    public enum TBuiltInStyle { Normal, Hyperlink, Heading2, Heading3, Heading4, Title }

    public enum THyperLinkType { CurrentWorkbook }

    public enum TFlxBorderStyle { None = XLBorderStyleValues.None, Thin = XLBorderStyleValues.Thin }

    public enum TFlxPatternStyle { None = XLFillPatternValues.None, Solid = XLFillPatternValues.Solid }

    public enum THFlxAlignment { general = XLAlignmentHorizontalValues.General, left = XLAlignmentHorizontalValues.Left }

    public enum TVFlxAlignment { bottom = XLAlignmentVerticalValues.Bottom, top = XLAlignmentVerticalValues.Top }

    [System.Flags]
    public enum TFlxFontStyles { None = 0, Bold = 1, Italic = 2 }

    /// <summary>A colour: an RGB number (0xRRGGBB), red, green and blue, an index (1 to 56) of
    /// the standard palette, or a System.Drawing.Color. The default value is the automatic colour.</summary>
    public struct TExcelColor
    {
        internal XLColor Color;

        public static TExcelColor FromArgb(int rgb)
        {
            return FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        public static TExcelColor FromArgb(int red, int green, int blue)
        {
            return new TExcelColor { Color = XLColor.FromArgb(red, green, blue) };
        }

        public static TExcelColor FromIndex(int index)
        {
            // The palette starts at the file's indexed colour 8.
            return new TExcelColor { Color = XLColor.FromIndex(index + 7) };
        }

        public static implicit operator TExcelColor(System.Drawing.Color color)
        {
            return FromArgb(color.R, color.G, color.B);
        }
    }

    public class TFlxFont
    {
        public string Name;
        /// <summary>Size in twentieths of a point.</summary>
        public int Size20;
        public TExcelColor Color;
        public TFlxFontStyles Style;
        internal bool Underline;
    }

    public class TFlxOneBorder
    {
        public TFlxBorderStyle Style = TFlxBorderStyle.None;
        public TExcelColor Color;
    }

    public class TFlxBorders
    {
        public TFlxOneBorder Left = new TFlxOneBorder(), Right = new TFlxOneBorder(), Top = new TFlxOneBorder(), Bottom = new TFlxOneBorder();

        public void SetAllBorders(TFlxBorderStyle style, TExcelColor color)
        {
            foreach (TFlxOneBorder border in new[] { Left, Right, Top, Bottom })
            {
                border.Style = style;
                border.Color = color;
            }
        }
    }

    public class TFlxFillPattern
    {
        public TFlxPatternStyle Pattern = TFlxPatternStyle.None;
        public TExcelColor FgColor;
    }

    public class TFlxFormat
    {
        public TFlxFont Font = new TFlxFont();
        public TFlxBorders Borders = new TFlxBorders();
        public TFlxFillPattern FillPattern = new TFlxFillPattern();
        public THFlxAlignment HAlignment = THFlxAlignment.general;
        public TVFlxAlignment VAlignment = TVFlxAlignment.bottom;
        public byte Indent;
        public bool WrapText;

        internal TFlxFormat Clone()
        {
            TFlxFormat copy = (TFlxFormat)MemberwiseClone();
            copy.Font = new TFlxFont { Name = Font.Name, Size20 = Font.Size20, Color = Font.Color, Style = Font.Style, Underline = Font.Underline };
            copy.FillPattern = new TFlxFillPattern { Pattern = FillPattern.Pattern, FgColor = FillPattern.FgColor };
            copy.Borders = new TFlxBorders();
            copy.Borders.Left = new TFlxOneBorder { Style = Borders.Left.Style, Color = Borders.Left.Color };
            copy.Borders.Right = new TFlxOneBorder { Style = Borders.Right.Style, Color = Borders.Right.Color };
            copy.Borders.Top = new TFlxOneBorder { Style = Borders.Top.Style, Color = Borders.Top.Color };
            copy.Borders.Bottom = new TFlxOneBorder { Style = Borders.Bottom.Style, Color = Borders.Bottom.Color };
            return copy;
        }
    }

    /// <summary>Which parts of a TFlxFormat SetCellFormat applies.</summary>
    public class TFlxApplyFormat
    {
        public bool Font, FillPattern, Alignment;
        public TFlxApplyBorders Borders = new TFlxApplyBorders();

        public void SetAllMembers(bool value)
        {
            Font = FillPattern = Alignment = value;
            Borders.SetAllMembers(value);
        }
    }

    public class TFlxApplyBorders
    {
        public bool Left, Right, Top, Bottom;

        public void SetAllMembers(bool value)
        {
            Left = Right = Top = Bottom = value;
        }
    }

    /// <summary>A link; for CurrentWorkbook, location is a cell reference such as 'Sheet 1'!A1.</summary>
    public class THyperLink
    {
        internal string Tooltip, Location;

        /// <summary>
        /// The link type, address and target frame are ignored in this stub, which keeps only the
        /// tooltip and location; FlexCel's THyperLink keeps all of them.
        /// </summary>
        public THyperLink(THyperLinkType linkType, string address, string tooltip, string targetFrame, string location)
        {
            Tooltip = tooltip;
            Location = location;
        }
    }

    public class TXlsCellRange
    {
        internal int Top, Left, Bottom, Right;

        public TXlsCellRange(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }
    }

    public class TCellAddress
    {
        internal int Row, Col;

        public TCellAddress(int row, int col)
        {
            Row = row;
            Col = col;
        }
    }
}
