// Working replacement of FlexCel's API for this project (FlexCel.Report.FlexCelReport), handing the work to ClosedXML.
// Template tags it fills, in cells of every sheet:
//   {{Name}}        the value given by SetValue("Name", ...); a cell holding only the tag keeps the value's type
//   {{Table.Field}} a row holding such tags repeats once for each row of the table given by AddTable("Table", ...),
//                   each copy filled with that row's fields (no rows: the row is removed)
//   {{Logo}}        a value that is bytes (the Logo picture) becomes a picture at the cell, which is left empty
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace FlexCel.Report
{
    public class FlexCelReport
    {
        private static readonly Regex Tag = new Regex(@"\{\{([^{}.]+)(?:\.([^{}]+))?\}\}");
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DataTable> _tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

        public bool AllowOverwritingFiles { get; set; }

        public void SetValue(string name, object value)
        {
            _values[name] = value;
        }

        public void AddTable(string name, DataTable table)
        {
            _tables[name] = table;
        }

        /// <summary>Fills the template and saves the result as output.</summary>
        public void Run(string template, string output)
        {
            XlsFile workbook = new XlsFile(AllowOverwritingFiles);
            workbook.Open(template);
            Run(workbook);
            workbook.Save(output);
        }

        /// <summary>Fills the open workbook in place.</summary>
        public void Run(ExcelFile workbook)
        {
            foreach (IXLWorksheet sheet in workbook.Book.Worksheets)
            {
                var rows = sheet.CellsUsed(cell => cell.Value.IsText && cell.GetText().Contains("{{"))
                    .GroupBy(cell => cell.Address.RowNumber).OrderByDescending(row => row.Key).ToList();
                // Bottom up, so rows added for a table do not move the rows still to fill.
                foreach (var row in rows)
                {
                    string tableName = row.SelectMany(cell => Tag.Matches(cell.GetText()).Cast<Match>())
                        .Where(match => match.Groups[2].Success).Select(match => match.Groups[1].Value).FirstOrDefault();
                    if (tableName == null)
                    {
                        foreach (IXLCell cell in row)
                        {
                            Fill(cell, null);
                        }
                        continue;
                    }
                    DataTable table = Find(_tables, tableName);
                    int r = row.Key;
                    if (table.Rows.Count == 0)
                    {
                        sheet.Row(r).Delete();
                        continue;
                    }
                    int lastCol = row.Max(cell => cell.Address.ColumnNumber);
                    if (table.Rows.Count > 1)
                    {
                        sheet.Row(r).InsertRowsBelow(table.Rows.Count - 1);
                        for (int i = 1; i < table.Rows.Count; i++)
                        {
                            sheet.Range(r, 1, r, lastCol).CopyTo(sheet.Cell(r + i, 1));
                        }
                    }
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        foreach (IXLCell cell in row)
                        {
                            Fill(sheet.Cell(r + i, cell.Address.ColumnNumber), table.Rows[i]);
                        }
                    }
                }
            }
        }

        private void Fill(IXLCell cell, DataRow dataRow)
        {
            string text = cell.GetText();
            Match whole = Tag.Match(text);
            if (whole.Success && whole.Length == text.Length)
            {
                object value = Value(whole, dataRow);
                if (value is byte[])
                {
                    cell.Value = Blank.Value;
                    cell.Worksheet.AddPicture(new MemoryStream((byte[])value)).MoveTo(cell);
                }
                else
                {
                    cell.Value = value is DBNull ? Blank.Value : XLCellValue.FromObject(value);
                }
                return;
            }
            cell.Value = Tag.Replace(text, match => Convert.ToString(Value(match, dataRow)));
        }

        private object Value(Match tag, DataRow dataRow)
        {
            if (tag.Groups[2].Success)
            {
                return dataRow[tag.Groups[2].Value];
            }
            return Find(_values, tag.Groups[1].Value);
        }

        private static T Find<T>(Dictionary<string, T> items, string name)
        {
            T item;
            if (!items.TryGetValue(name, out item))
            {
                throw new ArgumentException("The template names " + name + ", which the report was not given.");
            }
            return item;
        }
    }
}
