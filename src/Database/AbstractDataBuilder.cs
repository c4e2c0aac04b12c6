/*
 * Provides the shared, provider-independent part of building and refreshing a reports database.
 * Work runs through one lazily opened connection (ReportsDBAdapter), which is opened against the
 * name built from the machine, user, project and scenario. Derived builders supply connection
 * strings, schema lists and import SQL, and this class combines them. It drops and re-imports
 * tables, runs stored queries listed in control tables, and reads values from table C. ImportType
 * gates several steps, so it should be set before RunUpdateQuery or DeleteConstantTables are
 * called. ReInitializePath closes the shared connection, so the next access reopens it under the
 * current name.
 */
using RaltaBex.Global;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace RaltaBex.Database
{
    /// <summary>
    /// Each step works on whatever database ReportsDatabaseName resolves to when the adapter is
    /// first opened, so path and name settings must be made before the first database call.
    /// </summary>
    public abstract class AbstractDataBuilder
    {
        /*================================================================================================*/
        #region "ENUM"
        /*================================================================================================*/
        public enum QueryType { MakeTable, Update, Append, MakeOrUpdate}
        #endregion

        /*================================================================================================*/
        #region "Variables"
        /*================================================================================================*/
        #region "Variable Declaration"

        private string _importType;
        /// <summary>
        /// Stored only: none of the shown code reads it, whereas ImportType gates RunUpdateQuery
        /// and DeleteConstantTables.
        /// </summary>
        private string _runType;
        /// <summary>
        /// Provider factory handed to every DatabaseAdapter; the delete and import methods return
        /// false without touching anything while it is null.
        /// </summary>
        protected IDatabaseAbstractFactory _factory;

        #endregion //End Variable Declarations

        protected string _database = string.Empty; //Database name e.g. Reports, ic_trend

        private string _databasedir;
        private string _excelTemplatedir;
        private string _appPath;
        private string _projectPath;

        private string _reportsDatabaseDir;
        private string _reportsDatabaseLogDir;
        protected string _reportsDatabaseFileName;
        protected string _reportsDatabaseName = string.Empty;

        protected string _trendingDatabaseDir;

        protected string _strRunTime = string.Empty;

        /// <summary>
        /// Tables of the user database that imports never overwrite; GetKeyTablesList returns this
        /// same instance, so changes to it affect later imports.
        /// </summary>
        protected readonly List<string> _listKeyUserTables = new List<string>()
        {
            "Properties_Bag", "LstUDQ", "LstSkipMsg",
            "Stored Queries", "Stored Reports"
        };

        /// <summary>
        /// Tables dropped by DeleteConstantTables on a FULL import, when they exist in the reports
        /// database.
        /// </summary>
        protected readonly List<string> _listConstantTables = new List<string>()
        {
           "Const_Overall", "Const_Equip", "Const_Piping", "Const_Civil",
            "Const_Steel", "Const_Inst", "Const_Elec", "Const_Insul", "Const_Paint",
            "CONEQP", "CRFTMH", "CrftMHSumry"
        };
        #endregion //End Variables

        protected AbstractDataBuilder() { }

        #region "Properties"
        /*================================================================================================*/
        #region "Public Properties"

        public string DatabaseDir
        {
            get { return _databasedir; }
            set { _databasedir = value; }
        }

        public string ExcelTemplateDir
        {
            get { return _excelTemplatedir; }
            set { _excelTemplatedir = value; }
        }

        public string ApplicationPath
        {
            get { return _appPath; }
            set { _appPath = value; }
        }

        public string ProjectPath
        {
            get { return _projectPath; }
            // Stored upper-cased, so reads never return the caller's casing; assigning null throws
            // from ToUpper.
            set { _projectPath = value.ToUpper(); }
        }

        public string ReportsDatabaseDir
        {
            get { return _reportsDatabaseDir; }
            // Upper-cased on assignment like ProjectPath; a null value throws.
            set { _reportsDatabaseDir = value.ToUpper(); }
        }

        public string ImportType
        {
            get { return _importType; }
            set { _importType = value; }
        }
        public string RunType
        {
            get { return _runType; }
            set { _runType = value; }
        }

        public string ReportsDatabaseLogDir
        {
            get { return _reportsDatabaseLogDir; }
            // Upper-cased on assignment; a null value throws.
            set { _reportsDatabaseLogDir = value.ToUpper(); }
        }

        public string ReportsDatabaseName
        {
            get
            {
                // Null or empty means not yet built, so assigning an empty string makes the next
                // read rebuild the name from the current project and scenario.
                if (string.IsNullOrEmpty(_reportsDatabaseName))
                {
                    _reportsDatabaseName = AssignDatabaseName();
                }
                return _reportsDatabaseName;
            }
            set { _reportsDatabaseName = value; }
        }

        public virtual string ReportsDatabaseFileName
        {
            get;
            set;
        }

        public string UserDatabaseName
        {
            // Fixed name; GetKeyTablesList compares a lower-cased source name against it, so it
            // must stay lower-case to match.
            get { return "icarus_user120"; }
        }


        public virtual string TrendingDatabaseDir
        {
            get;
            set;
        }

        protected DatabaseAdapter _reportsDBAdapter;
        public DatabaseAdapter ReportsDBAdapter
        {
            get
            {
                // A failed open leaves the field null, so every later read tries to open again
                // until one succeeds; callers other than GetValueFromCTable use the result without
                // a null check.
                if (_reportsDBAdapter == null)
                {
                    _reportsDBAdapter = GetReportsDBAdapter();
                }
                return _reportsDBAdapter;
            }
            // The setter does nothing; only the getter and CloseReportsDBAdapter change the cached
            // adapter.
            private set
            {
            }
        }

        #endregion //End Public Properties

        #region "Private Properties"
        private DatabaseAdapter GetReportsDBAdapter()
        {
            // Opens against ReportsDatabaseName, which may itself be built on this first call.
            var adapter = new DatabaseAdapter(CreateConnectionString(ReportsDatabaseName), _factory);
            if (!adapter.Open())
            {
                return null;
            }
            return adapter;
        }

        internal void CloseReportsDBAdapter()
        {
            if (_reportsDBAdapter != null)
            {
                _reportsDBAdapter.Close();
                // Clearing the field lets the next ReportsDBAdapter read open a fresh connection.
                _reportsDBAdapter = null;
            }
        }
        #endregion  //End Private Properties
        #endregion //End Properties

        #region "Methods"

        /*================================================================================================*/

        #region "Database Creation and Deletion"

        public abstract bool FindNoData();

        public abstract string CreateConnectionString(string dataSource);

        public abstract bool CreateUserDatabase();

        public abstract bool CreateTrendingDatabase();

        public abstract bool CreateDatabase(string mdf, string ldf);

        protected abstract string GetImportTableQuery(string tableName, string database);

        protected abstract string GetImportFromFileQuery(string tableName, string fileName);

        protected abstract DataTable GetViewSchemaDataTable(string databaseSource, SchemaType schemaType);

        public abstract void DropDatabase(string dbfilename);

        public abstract bool IsReloadRequired();

        internal abstract void UpdateDatabaseStateTable(string field, string value);

        internal abstract void LockDatabase(bool bLock = true);

        internal abstract bool ShrinkDatabaseFiles();

        internal abstract void MergeUserTables(string userDatabasePath, string tableName, string field);

        internal abstract void DetachDatabase(string database, bool async = false);

        /*================================================================================================*/
        #endregion End Database Creation and Deletion

        #region "Database Adapter"

        private string AssignDatabaseName()
        {
            // "V12.0" loses its dot, giving the prefix "EEV120". For machine "PC-01", user
            // "user1", project "Plant A" and scenario "Base" this yields "EEV120_PC-01_user1_Plant
            // A_Base".
            var dbName = $"EE{"V12.0".Replace(".", string.Empty)}_{Environment.MachineName}_{Environment.UserName}_{GlobalDataSingleton.GetInstance().ProjectName}_{GlobalDataSingleton.GetInstance().ScenarioName}";
            // Upper-cases, then turns every character other than letters, digits and underscore
            // into an underscore, so the example becomes "EEV120_PC_01_USER1_PLANT_A_BASE".
            return Regex.Replace(dbName.ToUpper(), @"[^a-zA-Z0-9_]", "_", RegexOptions.Compiled);
        }

        public virtual void ReInitializePath()
        {
            // Only closes the connection; the database name is not cleared, so a new project or
            // scenario needs ReportsDatabaseName reset as well.
            CloseReportsDBAdapter();
        }

        #endregion public DatabaseAdapter
        /*================================================================================================*/

        public virtual bool CheckKeyFiles()
        {
            // Creates ProjectPath\Output\ when it is missing, so the copy below always has a
            // target folder.
            var subFolder = System.IO.Path.Combine(ProjectPath, @"Output\");
            if (!System.IO.Directory.Exists(subFolder))
            {
                System.IO.Directory.CreateDirectory(subFolder);
            }
            var fileName = System.IO.Path.Combine(subFolder, "Logo.bmp");
            // Overwrites any earlier Logo.bmp; a missing source file throws instead of returning
            // false, so the method only ever returns true.
            System.IO.File.Copy(System.IO.Path.Combine(DatabaseDir, @"Logo.bmp"), fileName, true);
            return true;
        }

        public string GetValueFromCTable(string field)
        {
            object result = null;
            try
            {
                if (ReportsDBAdapter != null)
                {
                    // Single quotes in the origin code are doubled for the SQL literal. When the
                    // adapter cannot be opened, nothing runs and the result is an empty string.
                    result = ReportsDBAdapter.ExecuteScalar(string.Format
                        ("SELECT DESCR FROM C WHERE ORIGIN='{0}';", field?.Replace("'", "''")));
                }
            }
            catch (Exception)
            {
                throw;
            }
            if (result == null)
            {
                // No matching row gives null, reported as an empty string; a found value is
                // returned trimmed.
                return string.Empty;
            }
            return result.ToString().Trim();
        }

        internal bool RunUpdateQuery(string tableName, QueryType queryType)
        {
            // Only the exact, case-sensitive values "FULL" and "Std" run the queries; any other
            // import type reports success without doing anything.
            if (ImportType != "FULL" && ImportType != "Std")
            {
                return true;
            }
            string sql = string.Empty;
            if (queryType == QueryType.MakeOrUpdate)
            {
                // MakeOrUpdate takes every row of the control table without filtering or ordering.
                sql = string.Format("SELECT * FROM {0};", tableName);
            }
            else
            {
                // Other types filter on the enum name, so QueryType.Append selects rows whose
                // Src_Qry_Type is 'Append', run in ascending ID order.
                sql = string.Format("SELECT * FROM {0} WHERE Src_Qry_Type = '{1}' ORDER BY [{0}].[ID] ASC;",
                tableName, queryType.ToString());
            }

            using (DataTable objDataTable = ReportsDBAdapter.ExecuteQuery(sql))
            {
                foreach (DataRow row in objDataTable.Rows)
                {
                    string sqlQry = string.Format("SELECT SQLstr From [Stored Queries] WHERE Name  = '{0}'", row["Src_Qry"].ToString().Replace("'", "''"));
                    // Each row names a query in [Stored Queries]; a missing name gives null, which
                    // ExecuteNonQuery treats as empty and skips.
                    string SQLStr = (string)ReportsDBAdapter.ExecuteScalar(sqlQry);
                    ReportsDBAdapter.ExecuteNonQuery(SQLStr);
                }
            }
            return true;
        }

        internal bool PostEvaluationTableUpdates()
        {
            // Table refreshes run in ID order, each one emptying its target table before refilling
            // it from a stored query.
            string strSQL = "SELECT TableName, QueryName FROM PostEvaluationUpdate ORDER BY ID";
            using (DataTable objDataTable = ReportsDBAdapter.ExecuteQuery(strSQL))
            {
                foreach (DataRow row in objDataTable.Rows)
                {
                    // The run type is read again for every row; with "ITEM" only the
                    // AccountSummary row is processed and all others are skipped.
                    string runType = ReportsDBAdapter.ExecuteScalar(@"SELECT [DESCR] FROM [C] WHERE ORIGIN = 'RUNTYP'").ToString();

                    if ((row["TableName"].ToString() != "AccountSummary") && (runType == "ITEM"))
                        continue;

                    // Emptied before the stored query runs, so the query refills the table instead
                    // of adding to old rows.
                    ReportsDBAdapter.ExecuteNonQuery("TRUNCATE TABLE " + row["TableName"].ToString());

                    string sqlQry = string.Format("SELECT SQLstr From [Stored Queries] WHERE Name  = '{0}'", row["QueryName"].ToString().Replace("'", "''"));

                    object obj = ReportsDBAdapter.ExecuteScalar(sqlQry);

                    // A query name absent from [Stored Queries] gives a null scalar, and ToString
                    // then throws out of this method.
                    string SQLStr = obj.ToString();
                    ReportsDBAdapter.ExecuteNonQuery(SQLStr);
                }
            }
            return true;
        }
        internal bool RebuildIndexes()
        {
            // Runs every statement stored in LstCalcQry, in Order_ID order; failures are only
            // logged by the adapter, so the method always returns true.
            string strSQL = "SELECT SQLStr FROM LstCalcQry ORDER BY Order_ID";

            using (DataTable objDataTable = ReportsDBAdapter.ExecuteQuery(strSQL))
            {
                foreach (DataRow row in objDataTable.Rows)
                {
                    ReportsDBAdapter.ExecuteNonQuery(row["SQLStr"].ToString());
                }
            }
            return true;
        }

        internal bool DeleteUpdateTables(string updateTableName)
        {
            if (_factory == null)
            {
                return false;
            }

            // The existing-table list is taken once, so only tables already present before the
            // loop are dropped.
            List<string> resultSet = GetSchemaList(ReportsDatabaseName, SchemaType.TABLE);
            using (DataTable objDataTable = ReportsDBAdapter.ExecuteQuery(string.Format("SELECT Tbl_Name FROM {0} WHERE Src_Qry_Type= 'MakeTable'", updateTableName)))
            {
                foreach (DataRow row in objDataTable.Rows)
                {
                    // Exact, case-sensitive match against the schema list; a listed table that
                    // does not exist is skipped instead of raising a DROP error.
                    var check = resultSet.FirstOrDefault(x => x == row["Tbl_Name"].ToString());
                    if (check != null)
                    {
                        ReportsDBAdapter.ExecuteNonQuery("DROP TABLE [" + row["Tbl_Name"].ToString() + "]");
                    }
                }
            }
            return true;
        }

        internal bool DeleteConstantTables()
        {
            // Constant tables are dropped only on a FULL import; any other type reports success
            // and leaves them in place.
            if (ImportType != "FULL")
            {
                return true;
            }
            if (_factory == null)
            {
                return false;
            }

            List<string> resultSet = GetSchemaList(ReportsDatabaseName, SchemaType.TABLE);
            foreach (var table in _listConstantTables)
            {
                var check = resultSet.FirstOrDefault(x => x == table);
                if (check != null)
                {
                    ReportsDBAdapter.ExecuteNonQuery("DROP TABLE [" + table + "]");
                }
            }
            return true;
        }

        public bool ImportDatabaseTables(string sourceDatabase, string destinationDatabase)
        {
            if (_factory == null)
            {
                return false;
            }

            // The destination's table list is read before the import, so ImportTables knows which
            // tables to drop first.
            List<string> resultSet = GetSchemaList(destinationDatabase, SchemaType.TABLE);
            // Uses its own connection to the destination rather than ReportsDBAdapter, and closes
            // it even when an import statement throws.
            var Adapter = new DatabaseAdapter(CreateConnectionString(destinationDatabase), _factory);
            if (Adapter.Open())
            {
                try
                {
                    ImportTables(Adapter, GetSchemaList(sourceDatabase, SchemaType.TABLE), sourceDatabase, resultSet);
                }
                finally
                {
                    Adapter.Close();
                }
            }
            // Returns true even when the destination cannot be opened; only a missing factory
            // gives false.
            return true;
        }

        //Simplified version of ImportDatabaseTables
        public bool ImportDatabaseTables(string sourceDatabase)
        {
            if (_factory == null)
            {
                return false;
            }

            // Same steps as ImportTables, but the target is the reports database through the
            // shared adapter instead of a separate connection.
            List<string> resultSet = GetSchemaList(ReportsDatabaseName, SchemaType.TABLE);

            List<string> keyTables = GetKeyTablesList(sourceDatabase);
            foreach (var table in GetSchemaList(sourceDatabase, SchemaType.TABLE))
            {
                var check = keyTables.FirstOrDefault(x => x == table);
                if (check == null)
                {
                    var check2 = resultSet.FirstOrDefault(x => x == table);
                    if (check2 != null)
                    {
                        ReportsDBAdapter.ExecuteNonQuery("DROP TABLE [" + table + "]");
                    }

                    string sql = GetImportTableQuery(table, sourceDatabase);
                    if (table == "LstTrend")
                    {
                        sql += " ORDER BY ID ASC";
                    }
                    ReportsDBAdapter.ExecuteNonQuery(sql);
                }
            }
            return true;
        }

        //This ImportDatabaseTables only will update table(s) based on the listSource
        public bool ImportSelectedDatabaseTables(string sourceDatabase, List<string> listSource, string destinationDatabase)
        {
            if (_factory == null)
            {
                return false;
            }

            List<string> resultSet = GetSchemaList(destinationDatabase, SchemaType.TABLE);
            var Adapter = new DatabaseAdapter(CreateConnectionString(destinationDatabase), _factory);
            if (Adapter.Open())
            {
                try
                {
                    // Only the names in listSource are imported; their existence in the source is
                    // not checked here.
                    ImportTables(Adapter, listSource, sourceDatabase, resultSet);
                }
                finally
                {
                    Adapter.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the listed tables of the source through the destination's open adapter,
        /// dropping those the destination already holds; key user tables are skipped.
        /// </summary>
        private void ImportTables(DatabaseAdapter adapter, List<string> tables, string sourceDatabase, List<string> resultSet)
        {
            //should not include keyTables
            List<string> keyTables = GetKeyTablesList(sourceDatabase);
            // Key tables of the user database are excluded, so user-edited tables such as
            // Properties_Bag survive any import.
            foreach (var table in tables)
            {
                var check = keyTables.FirstOrDefault(x => x == table);
                if (check == null)
                {
                    var check2 = resultSet.FirstOrDefault(x => x == table);
                    if (check2 != null)
                    {
                        // An existing copy is dropped first, so the import query can create the
                        // table again.
                        adapter.ExecuteNonQuery("DROP TABLE [" + table + "]");
                    }

                    string sql = GetImportTableQuery(table, sourceDatabase);
                    if (table == "LstTrend")
                    {
                        // LstTrend is copied in ascending ID order, so its rows keep their
                        // sequence in the new table.
                        sql += " ORDER BY ID ASC";
                    }
                    adapter.ExecuteNonQuery(sql);
                }
            }
        }

        public abstract bool ImportDatabaseQueries(string sourceDatabase);

        protected List<string> GetKeyTablesList(string sourceDatabase)
        {
            // The comparison ignores the caller's casing, so "ICARUS_USER120" also returns the key
            // tables; any other source gets an empty list and all of its tables are imported.
            var sourceDB = sourceDatabase.ToLower();
            if (sourceDB == UserDatabaseName)
            {
                return _listKeyUserTables;
            }
            return new List<string>();
        }

        protected string GetPassword(string dataSource)
        {
            // Matches the lower-cased data source name; "icarus_user120" and any unlisted name get
            // an empty string.
            switch (dataSource.ToLower())
            {
                case "reports":
                    return "<reports-db-password>";
                case "ic_trend":
                    return "<trend-db-password>";
                case "icarus_user120":
                    return string.Empty;
                default:
                    return string.Empty;
            }
        }

        #endregion //End Methods

        public abstract List<string> GetSchemaList(string databaseSource, SchemaType schemaType);

        protected abstract List<string> GetTableColumnsList(string tableName);

        internal abstract bool GenerateQueries();

        internal abstract string GetDatabaseState();
    }
}
