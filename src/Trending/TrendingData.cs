using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Diagnostics;


using FlexCel.Report;
using FlexCel.XlsAdapter;
using FlexCel.Render;
using FlexCel.Core;

using RaltaBex.Global;
using RaltaBex.Database;
using RaltaBex.Utility;

namespace RaltaBex.Trending
{
    /// <summary>
    /// Keeps trend snapshots: AddTrendData copies the current report values in, ViewTrendData
    /// renders them to one workbook, ClearTrendData empties them. The two flags cache whether the
    /// trend database holds rows, so IsTrendDataAvailable queries it at most once until a caller
    /// resets them.
    /// </summary>
    public static class TrendingData
    {
        private static readonly string TrendingDatabaseName = "IC_TREND120";
        private static bool _isTrendDataCheckMade = false;
        private static bool _isTrendData = false;
        private static List<KeyValuePair<string, string>> _listReportTableKVP;
        private static XlsFile _xlFile;

        #region Public Methods

        /// <summary>
        /// Adds trend data into local trend database.
        /// </summary>
        public static void AddTrendData()
        {
            // The culture is forced to en-US so that numbers turned into SQL text by ToString use
            // a period as decimal separator. Every exit path must restore the saved culture, which
            // is why the early return and the finally block both do it.
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            AbstractDataBuilder databaseBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            // When the trend database cannot be created nothing is imported or detached, so the
            // method leaves with only the culture restored.
            if(!databaseBuilder.CreateTrendingDatabase())
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
                return;
            }

            // Create database adapter using the connection string.
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(databaseBuilder.CreateConnectionString(databaseBuilder.ReportsDatabaseName),
                DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));

            try
            {
                // Trend tables are imported into the reports database so that the per-table inserts
                // below and the TRUNCATE statements run against copies on the reports connection.
                databaseBuilder.ImportDatabaseTables(TrendingDatabaseName, databaseBuilder.ReportsDatabaseName);

                if (databaseAdapter.Open())
                {
                    /* We need to get each table name from LstTrend database table. These are all the tables we are going 
                     * to update in trend database. We are using this approach because we don't know what new tables 
                     * are introduced and don't want to run into hard coded table names.
                     */

                    // Get all the tables names from LstTrend
                    DataTable dataTableLstTrend = databaseAdapter.ExecuteQuery("SELECT DISTINCT Tbl_Name FROM LstTrend");
                    foreach (DataRow dataRow in dataTableLstTrend.Rows)
                    {
                        // Each distinct table name from LstTrend becomes one inserted row; this
                        // query returns the source definitions for its fields. The name is escaped
                        // here only because it sits inside a quoted literal.
                        DataTable dataTableQryFlds = databaseAdapter.ExecuteQuery("SELECT Src_Qry, Src_Qry_Type, TblFld_Name, Src_Qry_Fld, Src_Fld_Type FROM LstTrend WHERE Tbl_Name = '" +
                            EscapeSqlLiteral(dataRow[0].ToString()) + "'");

                        // Stores Col name and its value from source table
                        Dictionary<string, KeyValuePair<object, string>> dictQueryFields = new Dictionary<string, KeyValuePair<object, string>>();
                        foreach (DataRow dataQryRow in dataTableQryFlds.Rows)
                        {
                            /* Possible reference values of Src_Qry_Type:
                             * 'SELECT' - Require query to obtain source value. 
                             * '' - Indicate no action. [default]
                             */
                            
                            // Get values in each column of that row
                            string queryString = string.Empty;
                            string queryType = string.Empty;
                            string queryField = string.Empty;
                            string queryFieldType = string.Empty;
                            string queryTableFieldName = string.Empty;
                            // Values are picked by column name rather than position, so the column
                            // order of the SELECT above can change without breaking this mapping.
                            foreach(DataColumn dataColumn in dataTableQryFlds.Columns)
                            {
                                switch (dataColumn.ColumnName)
                                {
                                    case "Src_Qry":
                                        queryString = dataQryRow[dataColumn].ToString();
                                        break;
                                    case "Src_Qry_Type":
                                        queryType = dataQryRow[dataColumn].ToString();
                                        break;
                                    case "TblFld_Name":
                                        queryTableFieldName = dataQryRow[dataColumn].ToString();
                                        break;
                                    case "Src_Qry_Fld":
                                        queryField = dataQryRow[dataColumn].ToString();
                                        break;
                                    case "Src_Fld_Type":
                                        queryFieldType = dataQryRow[dataColumn].ToString();
                                        break;                              
                                }
                            }

                            // Rows whose Src_Qry_Type is anything other than SELECT, including
                            // empty, add no field. Src_Qry names the source table and Src_Qry_Fld
                            // the column, each wrapped in brackets.
                            if (queryType.ToUpper() == "SELECT")
                            {
                                // VALUE fields keep their scalar as text and are later written
                                // unquoted into the INSERT; a null scalar drops the field
                                // entirely.
                                if (queryFieldType.ToUpper() == "VALUE")
                                {
                                    string queryStr = string.Format("SELECT [{0}] FROM [{1}]", queryField, queryString);
                                    object fieldObj = databaseAdapter.ExecuteScalar(queryStr);
                                    if (fieldObj != null)
                                    {
                                        // Dictionary.Add throws on a repeated TblFld_Name within
                                        // one table, which aborts the whole run through the outer
                                        // catch.
                                        dictQueryFields.Add(queryTableFieldName, new KeyValuePair<object, string>(fieldObj.ToString(), queryFieldType));
                                    }
                                }
                                else
                                {
                                    // The cast needs the scalar to be a string or null; a non-text
                                    // column throws InvalidCastException and ends the run. Null or
                                    // empty becomes an empty string, which the insert loop then
                                    // skips.
                                    string fieldValue = (string)databaseAdapter.ExecuteScalar(string.Format("SELECT [{0}] FROM [{1}]", queryField, queryString));
                                    if (string.IsNullOrEmpty(fieldValue))
                                    {
                                        fieldValue = string.Empty;
                                    }
                                    dictQueryFields.Add(queryTableFieldName, new KeyValuePair<object, string>(fieldValue, queryFieldType));
                                }                                
                            }
                        }

                        // The new ID is the current row count plus one, for example 4 existing
                        // rows give ID 5. It stays unique only while rows are never deleted
                        // singly; the cast needs COUNT(*) to come back as an Int32.
                        int id = (int)databaseAdapter.ExecuteScalar(string.Concat("SELECT COUNT(*) FROM ", dataRow[0]));
                        id++;

                        // Construct query to insert in primary key Id and all values into appropriate trend table.                            
                        string insertFieldStr = "ID";
                        string insertValuesStr = id.ToString();
                        foreach (KeyValuePair<string, KeyValuePair<object, string>> fieldEntry in dictQueryFields)
                        {
                            // Empty values are left out of the column list, so those columns take
                            // their default or NULL instead of an empty string.
                            if (string.IsNullOrEmpty(fieldEntry.Value.Key.ToString()))
                            {
                                // We don't want to insert empty values into table.
                                continue;
                            }
                            insertFieldStr += ", " + fieldEntry.Key;
                            if (fieldEntry.Value.Value.ToUpper() == "VALUE")
                            {
                                // VALUE fields go in unquoted, so the text must already be a valid
                                // numeric literal under the en-US culture set above.
                                insertValuesStr += ", " + string.Format("{0}", fieldEntry.Value.Key);
                            }
                            else
                            {
                                insertValuesStr += ", " + string.Format("'{0}'", EscapeSqlLiteral(fieldEntry.Value.Key.ToString()));
                            }
                        }

                        // Finally, we can insert values into the table.
                        string query = string.Format("INSERT INTO {0} ({1}) VALUES({2})", dataRow[0], insertFieldStr, insertValuesStr);
                        databaseAdapter.ExecuteNonQuery(query);
                    }

                    /* Now we need to insert values into final trend table by using reports table as source. 
                     * First obtain a schema list of tables in the final trend database and insert one by one
                     * from reports table. Once inserted, we need to clear reports table for next set of values.
                     */
                    List<string> tableNames = databaseBuilder.GetSchemaList(TrendingDatabaseName, RaltaBex.Database.SchemaType.TABLE);
                    // The filled tables are copied back into the trending database before they are
                    // truncated; swapping these two steps would lose the snapshot.
                    databaseBuilder.ImportSelectedDatabaseTables(databaseBuilder.ReportsDatabaseName, tableNames, TrendingDatabaseName);

                    // Clear all the tables in trending database for next set of calculations.
                    foreach (string tablename in tableNames)
                    {
                        // This truncates the copies on the reports connection, leaving them empty
                        // for the next calculation while the trending database keeps its rows.
                        databaseAdapter.ExecuteNonQuery("TRUNCATE TABLE [" + tablename + "]");
                    }                    

                    databaseAdapter.Close();

                    MessageBox.Show("Trending data added successfully.", "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    _isTrendData = true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and the user sees no dialog.
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                databaseAdapter.Close();
                Thread.CurrentThread.CurrentCulture = currentCulture;
                // The trend database is detached on every path so later calls can create or attach
                // it again.
                databaseBuilder.DetachDatabase(TrendingDatabaseName, false);
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can be placed inside a quoted SQL string literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// Gets a value indicating if trend data has been added.
        /// </summary>
        /// <returns></returns>
        public static bool IsTrendDataAvailable()
        {
            // The database is queried only when neither flag is set; callers who need a fresh
            // answer clear both flags first, as ViewTrendData and ClearTrendData do.
            if (!_isTrendData && !_isTrendDataCheckMade)
            {
                // Get the default database builder.
                AbstractDataBuilder ediDataBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
                // Create database adapter using the connection string.
                DatabaseAdapter ediDatabaseAdapter = new DatabaseAdapter(ediDataBuilder.CreateConnectionString(TrendingDatabaseName),
                    DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));

                try
                {
                    if (!ediDataBuilder.CreateTrendingDatabase())
                    {
                        return false;
                    }

                    int count = 0;
                    if (ediDatabaseAdapter.Open())
                    {
                        count = (int)ediDatabaseAdapter.ExecuteScalar("SELECT COUNT(*) FROM TrendData");
                        ediDatabaseAdapter.Close();
                    }

                    // The check is recorded as made only after a successful count. If Open fails,
                    // count stays 0 and the result is cached as false.
                    _isTrendDataCheckMade = true;
                    _isTrendData = count > 0 ? true : false;
                }
                catch (Exception ex)
                {
                    WriteLog.AddLog(ex.Message);
                }
                finally
                {
                    ediDatabaseAdapter.Close();
                    ediDataBuilder.DetachDatabase(TrendingDatabaseName, false);
                }
            }
            return _isTrendData;
        }

        /// <summary>
        /// View trend data in Excel sheet(s).
        /// </summary>
        public static void ViewTrendData()
        {
            // Both flags are reset so availability is read from the database instead of the cached
            // value.
            _isTrendData = false;
            _isTrendDataCheckMade = false;
            if (!IsTrendDataAvailable())
            {
                MessageBox.Show("There is no data to view.", "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Get the default database builder.
            AbstractDataBuilder ediDataBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            // IsTrendDataAvailable detaches the database in its finally block, so it has to be
            // created or attached again before reading.
            if (!ediDataBuilder.CreateTrendingDatabase())
            {
                return;
            }
            try
            {
                // Create a new workbook
                _xlFile = new XlsFile();
                // The workbook starts with one blank sheet; each exported table is appended after
                // it.
                _xlFile.NewFile(1, TExcelFileFormat.v2010);
                _xlFile.SheetVisible = TXlsSheetVisible.Visible;
                _xlFile.AllowOverwritingFiles = true;
                _xlFile.OptionsCheckCompatibility = false;


                // Each pair maps a sheet name to its source table. The name with spaces removed is
                // the data band name in the template, and the name plus .xlsm is the template file
                // name.
                _listReportTableKVP = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string, string>("Project Data", "TrendData"),
                        new KeyValuePair<string, string>("Total Direct Costs", "TrendDirCosts"),
                        new KeyValuePair<string, string>("Total Direct MH", "TrendDirMH"),
                        new KeyValuePair<string, string>("Key Quantities", "TrendQty1"),
                        new KeyValuePair<string, string>("Other Quantities", "TrendQty2"),
                        new KeyValuePair<string, string>("Special Data", "TrendSpec")
                    };

                // Create database adapter using the connection string.
                DatabaseAdapter ediDatabaseAdapter = new DatabaseAdapter(ediDataBuilder.CreateConnectionString(TrendingDatabaseName),
                    DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));

                if (ediDatabaseAdapter.Open())
                {
                    string outputdir = GlobalDataSingleton.GetInstance().ProjectPath + "output";
                    foreach (KeyValuePair<string, string> item in _listReportTableKVP)
                    {                        
                        // _xlFile is shared static state that ExportToExcel writes into, so it
                        // must exist before this loop runs.
                        ExportToExcel(ref ediDatabaseAdapter, ediDataBuilder.ExcelTemplateDir, outputdir, item.Key, item.Value);
                    }

                    // Save the new spreadsheet.
                    string path = System.IO.Path.Combine(outputdir, "Trending.xlsm");
                    try
                    {                    
                        // Save overwrites an existing Trending.xlsm because AllowOverwritingFiles
                        // is set. A file locked by an open Excel window raises IOException, which
                        // is logged, and then the file is neither opened nor added to the recent
                        // list.
                        _xlFile.Save(path);
                        Process.Start(path);
                        MRUFileList.GetInstance().Add(path);
                    }
                    catch (IOException ex)
                    {
                        WriteLog.AddLog(ex.ToString());
                    }
                    _xlFile = null;

                    ediDatabaseAdapter.Close();
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddLog(ex.ToString());
            }
            finally
            {
                ediDataBuilder.DetachDatabase(TrendingDatabaseName, false);
            }
        }
        
        /// <summary>
        /// Renders one trend table through its Excel template and appends the result to the master workbook.
        /// </summary>
        /// <param name="databaseAdapter"></param>
        /// <param name="excelTemplateDir"></param>
        /// <param name="outputdir"></param>
        /// <param name="reportname"></param>
        /// <param name="tablename"></param>
        private static void ExportToExcel(ref DatabaseAdapter databaseAdapter, string excelTemplateDir, string outputdir, string reportname, string tablename)
        {
            try
            {
                // Tables with no rows add no sheet, so the workbook holds only the reports that
                // have data.
                DataTable dataTableData = databaseAdapter.ExecuteQuery(string.Format("SELECT * FROM {0}", tablename));

                if (dataTableData.Rows.Count > 0)
                {
                    FlexCelReport report = new FlexCelReport();
                    report.AddTable(reportname.Replace(" ", string.Empty), dataTableData);
                    // Logo.bmp must exist in the output folder; if it is missing that report's sheet
                    // is skipped and the user is told below.
                    using (FileStream fs = new FileStream(System.IO.Path.Combine(outputdir, "Logo.bmp"), FileMode.Open))
                    {
                        // Read image data into byte stream.
                        Byte[] buffer = new Byte[fs.Length];
                        // A single Read call is assumed to fill the whole buffer.
                        fs.Read(buffer, 0, buffer.Length);

                        // Pass data to report.
                        report.SetValue("Logo", buffer);
                        // Clean up.
                        fs.Close();
                    }

                    report.AllowOverwritingFiles = true;           
                    
                    ExcelFile xls = new XlsFile(true);
                    xls.Open(System.IO.Path.Combine(excelTemplateDir, reportname + ".xlsm"));
                    // The template opens in a separate workbook and is rendered there, so the
                    // master workbook holds only the finished sheets.
                    report.Run(xls);
                    
                    // Copy the rendered sheet into master sheet.
                    _xlFile.InsertAndCopySheets(1, _xlFile.SheetCount + 1, 1, xls);

                    // The copied sheet becomes the last sheet; it is selected so it can be renamed
                    // to the report name.
                    _xlFile.ActiveSheet = _xlFile.SheetCount;
                    _xlFile.SheetName = reportname;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format("The '{0}' sheet could not be created.\n\n{1}", reportname, ex.Message), "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clear all trended data from the local trend database.
        /// </summary>
        internal static void ClearTrendData()
        {
            _isTrendData = false;
            _isTrendDataCheckMade = false;
            // When the table is empty the check returns false, so an empty trend database is never
            // truncated again.
            if (!IsTrendDataAvailable())
            {
                MessageBox.Show("There is no data to clear.", "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Get the default database builder.
            AbstractDataBuilder ediDataBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            if (!ediDataBuilder.CreateTrendingDatabase())
            {
                return;
            }
            try
            {                
                // Create database adapter using the connection string.
                DatabaseAdapter ediDatabaseAdapter = new DatabaseAdapter(ediDataBuilder.CreateConnectionString(TrendingDatabaseName),
                                    DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));
                if (ediDatabaseAdapter.Open())
                {
                    List<string> tableNames = ediDataBuilder.GetSchemaList(TrendingDatabaseName, RaltaBex.Database.SchemaType.TABLE);
                    foreach (string tablename in tableNames)
                    {
                        // Table names come from the database schema and are not bracketed, so a
                        // name with spaces would make this statement fail.
                        ediDatabaseAdapter.ExecuteNonQuery(string.Format("TRUNCATE TABLE {0}", tablename));
                    }
                    ediDatabaseAdapter.Close();
                    MessageBox.Show("Trending data cleared successfully.", "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // _isTrendDataCheckMade stays true from the check above, so the cached false
                    // is returned until the next reset.
                    _isTrendData = false;
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                ediDataBuilder.DetachDatabase(TrendingDatabaseName, false);
            }
        }
        #endregion        
    }
}
