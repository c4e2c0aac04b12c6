// Working replacement of FlexCel's API for this project (FlexCel.Render: HTML pages of a workbook), handing the work to ClosedXML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using FlexCel.Core;

namespace FlexCel.Render
{
    public enum TSheetSelectorPosition { Top }

    public class SheetSelectorEntryEventArgs : EventArgs
    {
        /// <summary>The sheet (counting from 1, hidden sheets included) the tab stands for.</summary>
        public int ActiveSheet { get; private set; }
        /// <summary>Where the tab links to; a handler may change it.</summary>
        public string Link { get; set; }

        internal SheetSelectorEntryEventArgs(int activeSheet, string link)
        {
            ActiveSheet = activeSheet;
            Link = link;
        }
    }

    public delegate void SheetSelectorEntryEventHandler(object sender, SheetSelectorEntryEventArgs e);

    /// <summary>The tab bar on each page, coloured by CssTags.</summary>
    public class TStandardSheetSelector
    {
        public TStandardSheetSelector(TSheetSelectorPosition position)
        {
        }

        public Dictionary<string, string> CssTags { get; } = new Dictionary<string, string>
        {
            { "bordercolor", "Gray" }, { "pagecolor", "White" },
            { "unselectedtabfg", "Black" }, { "unselectedtabbg", "LightGray" },
            { "hoverfg", "Black" }, { "hoverbg", "White" },
            { "activetabfg", "Black" }, { "activetabbg", "White" }
        };

        public event SheetSelectorEntryEventHandler SheetSelectorEntry;

        internal string Css()
        {
            return string.Format(
                "body {{ background: {1}; }} .tabs a {{ display: inline-block; padding: 2px 8px; border: 1px solid {0}; color: {2}; background: {3}; }} " +
                ".tabs a:hover {{ color: {4}; background: {5}; }} .tabs a.active {{ color: {6}; background: {7}; }} td {{ border: 1px solid {0}; }}",
                CssTags["bordercolor"], CssTags["pagecolor"], CssTags["unselectedtabfg"], CssTags["unselectedtabbg"],
                CssTags["hoverfg"], CssTags["hoverbg"], CssTags["activetabfg"], CssTags["activetabbg"]);
        }

        internal string Link(int sheet, string page)
        {
            SheetSelectorEntryEventArgs e = new SheetSelectorEntryEventArgs(sheet, Uri.EscapeDataString(page));
            if (SheetSelectorEntry != null)
            {
                SheetSelectorEntry(this, e);
            }
            return e.Link;
        }
    }

    public class TGeneratedFiles
    {
        internal readonly List<string> HtmlFiles = new List<string>();

        /// <summary>The pages written, in sheet order.</summary>
        public string[] GetHtmlFiles()
        {
            return HtmlFiles.ToArray();
        }
    }

    /// <summary>Writes workbook sheets as HTML pages: their values, merges and pictures.</summary>
    public class FlexCelHtmlExport : IDisposable
    {
        private ExcelFile _workbook;
        private readonly bool _allowOverwritingFiles;

        public FlexCelHtmlExport(ExcelFile workbook, bool allowOverwritingFiles)
        {
            _workbook = workbook;
            _allowOverwritingFiles = allowOverwritingFiles;
        }

        /// <summary>
        /// Setting this has no effect in this stub; FlexCel, when it is true, adds a workaround for
        /// transparent PNG images in Internet Explorer 6.
        /// </summary>
        public bool FixIE6TransparentPngSupport { get; set; }

        public TGeneratedFiles GeneratedFiles { get; private set; } = new TGeneratedFiles();

        /// <summary>
        /// Writes fileName_SheetName + extension into path for each visible sheet, each with the
        /// selector's tab bar to all of them. Pictures go into imagesPath (relative to path; null:
        /// path itself); the style goes into cssFile in path when given, else into each page.
        /// </summary>
        public void ExportAllVisibleSheetsAsTabs(string path, string fileName, string extension, string imagesPath, string cssFile, TStandardSheetSelector selector)
        {
            GeneratedFiles = new TGeneratedFiles();
            List<IXLWorksheet> sheets = _workbook.Book.Worksheets.Where(s => s.Visibility == XLWorksheetVisibility.Visible).ToList();
            string style = "<style>" + selector.Css() + "</style>";
            if (cssFile != null)
            {
                Write(Path.Combine(path, cssFile), selector.Css());
                style = "<link rel=\"stylesheet\" href=\"" + WebUtility.HtmlEncode(cssFile) + "\">";
            }
            string imageFolder = Path.Combine(path, imagesPath ?? string.Empty);
            Directory.CreateDirectory(imageFolder);
            foreach (IXLWorksheet sheet in sheets)
            {
                StringBuilder html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>");
                html.Append(WebUtility.HtmlEncode(sheet.Name)).Append("</title>").Append(style).Append("</head><body>\n<div class=\"tabs\">");
                foreach (IXLWorksheet tab in sheets)
                {
                    html.AppendFormat("<a href=\"{0}\"{1}>{2}</a>", WebUtility.HtmlEncode(selector.Link(tab.Position, PageName(fileName, tab, extension))),
                        tab == sheet ? " class=\"active\"" : string.Empty, WebUtility.HtmlEncode(tab.Name));
                }
                html.Append("</div>\n");
                int n = 0;
                // Pictures are written one after another above the table rather than at their
                // places on the sheet, unlike FlexCel, which positions them over the cells.
                foreach (IXLPicture picture in sheet.Pictures)
                {
                    string image = fileName + "_" + sheet.Name + "_" + (++n) + "." + picture.Format.ToString().ToLowerInvariant();
                    using (FileStream stream = File.Create(Path.Combine(imageFolder, image)))
                    {
                        picture.ImageStream.Position = 0;
                        picture.ImageStream.CopyTo(stream);
                    }
                    string source = (imagesPath == null ? string.Empty : imagesPath.Replace('\\', '/') + "/") + Uri.EscapeDataString(image);
                    html.AppendFormat("<img src=\"{0}\">\n", WebUtility.HtmlEncode(source));
                }
                AppendTable(html, sheet);
                html.Append("</body></html>\n");
                string page = Path.Combine(path, PageName(fileName, sheet, extension));
                Write(page, html.ToString());
                GeneratedFiles.HtmlFiles.Add(page);
            }
        }

        private static string PageName(string fileName, IXLWorksheet sheet, string extension)
        {
            return fileName + "_" + sheet.Name + extension;
        }

        private void Write(string file, string text)
        {
            if (!_allowOverwritingFiles && File.Exists(file))
            {
                throw new IOException("File " + file + " already exists.");
            }
            File.WriteAllText(file, text, Encoding.UTF8);
        }

        /// <summary>
        /// Cells are written as plain formatted text, without fonts, fills, borders, alignment or
        /// column widths, unlike FlexCel, which carries the cell formatting into the HTML.
        /// </summary>
        private static void AppendTable(StringBuilder html, IXLWorksheet sheet)
        {
            IXLCell last = sheet.LastCellUsed();
            if (last == null)
            {
                return;
            }
            html.Append("<table>\n");
            for (int row = 1; row <= last.Address.RowNumber; row++)
            {
                html.Append("<tr>");
                for (int col = 1; col <= sheet.LastColumnUsed().ColumnNumber(); col++)
                {
                    IXLCell cell = sheet.Cell(row, col);
                    IXLRange merged = cell.MergedRange();
                    if (merged == null)
                    {
                        html.Append("<td>");
                    }
                    else if (merged.FirstCell().Address.Equals(cell.Address))
                    {
                        html.AppendFormat("<td rowspan=\"{0}\" colspan=\"{1}\">", merged.RowCount(), merged.ColumnCount());
                    }
                    else
                    {
                        continue;
                    }
                    html.Append(WebUtility.HtmlEncode(cell.GetFormattedString())).Append("</td>");
                }
                html.Append("</tr>\n");
            }
            html.Append("</table>\n");
        }

        public void Dispose()
        {
            _workbook = null;
        }
    }
}
