using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using DatabaseCommon;

using RaltaBex.Global;
using RaltaBex.Utility;

namespace RaltaBex.Database
{
    /// <summary>
    /// Create an instance of SQLServerDataBuilderFacotory
    /// </summary>
    internal class SQLServerDataBuilderFactory : AbstractDataBuilder
    {
        /// <summary>
        /// Constructs a new SQLServerDataBuilder
        /// </summary>
        public SQLServerDataBuilderFactory()
        {
            _database = "SQLSERVER";
            _factory = DatabaseFactories.GetFactory(_database);
        }

        private string _databaseServerInfo = string.Empty;

        private string DBINFO = "DBINFO.TXT";

        /// <summary>
        /// Read from the registry on first use; when nothing is stored yet, the LocalDB instance
        /// default is written back so later runs agree.
        /// </summary>
        public string DatabaseServerInfo
        {
            get
            {
                if (string.IsNullOrEmpty(_databaseServerInfo))
                {
                    _databaseServerInfo = RegistryHelper.GetValue(GlobalDataSingleton.GetInstance().InstallDirKey, "SQL Server Database Info", null);
                    if (string.IsNullOrEmpty(_databaseServerInfo))
                    {
                        _databaseServerInfo = "(LocalDB)\\MSSQLLocalDB_EEV12";
                        RegistryHelper.SetValue(GlobalDataSingleton.GetInstance().InstallDirKey, "SQL Server Database Info", _databaseServerInfo, Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                return _databaseServerInfo;
            }
            set
            {
                _databaseServerInfo = value;
            }
        }

        /// <summary>
        /// Reports database data file name, read from the database information when not set
        /// </summary>
        public override string ReportsDatabaseFileName
        {
            get
            {
                // Filled lazily from the project's database information file the first time it is
                // read while empty.
                if (string.IsNullOrEmpty(_reportsDatabaseFileName))
                {
                    _reportsDatabaseFileName = new DbInfo(ProjectPath).GetDataFileName();
                }
                return _reportsDatabaseFileName;
            }
            set
            {
                _reportsDatabaseFileName = value;
            }
        }

        /// <summary>
        /// Escape a value for use inside a quoted SQL string literal
        /// </summary>
        private static string EscapeLiteral(object value)
        {
            // Doubles single quotes, for example O'Neil becomes O''Neil; a null value gives null,
            // which interpolates as empty.
            return value?.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Escape a value for use inside a bracketed SQL identifier
        /// </summary>
        private static string EscapeName(object value)
        {
            // Doubles closing brackets, for example a]b becomes a]]b, so the name cannot end the
            // bracketed identifier early.
            return value?.ToString().Replace("]", "]]");
        }

        /// <summary>
        /// Get the Default Log File Path from MSSQLSERVER
        /// </summary>
        /// <returns></returns>
        private string GetLogFilePath()
        {
            // Any failure, including a null scalar, yields an empty string rather than an
            // exception.
            try
            {
                var cs = CreateConnectionString("MASTER");
                using (var conn = new SqlConnection(cs))
                using (var cmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultLogPath') AS 'Log Files'", conn))
                {
                    conn.Open();
                    return cmd.ExecuteScalar().ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the Default Data Files Path from MSSQLSERVER
        /// </summary>
        /// <returns></returns>
        private string GetDbFilePath()
        {
            try
            {
                var cs = CreateConnectionString("MASTER");
                using (var conn = new SqlConnection(cs))
                using (var cmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath') AS 'Data Files'", conn))
                {
                    conn.Open();
                    var dataFileDir = cmd.ExecuteScalar().ToString();
                    return dataFileDir;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// ReinitializePath - Override from Abstract Class
        /// </summary>
        public override void ReInitializePath()
        {
            // Clearing the cached name makes the reports database name be worked out again for the
            // new path.
            base.ReInitializePath();
            _reportsDatabaseName = string.Empty;
        }

        /// <summary>
        /// Check_Key_Files  - Override from Abstract Class
        /// </summary>
        /// <returns></returns>
        public override bool CheckKeyFiles()
        {
            // Tried in order: a database already attached, then a restore from the project's
            // backup, then attaching a loose MDF; if none of these works, the method throws.
            base.CheckKeyFiles();
            if (CheckDatabaseExists(DatabaseServerInfo, ReportsDatabaseName))
                return true;
            else if (CreateDatabaseUsingBackup())
                return true;
            else if (System.IO.File.Exists(System.IO.Path.Combine(ProjectPath, ReportsDatabaseFileName + ".MDF")))
                return CreateDatabase(System.IO.Path.Combine(ProjectPath, ReportsDatabaseFileName + ".MDF"), System.IO.Path.Combine(ProjectPath, ReportsDatabaseFileName + "_LOG.LDF"));
            else
                throw new Exception($"Database not found on server: {DatabaseServerInfo}\nPlease evaluate the project and try again.");
        }

        /// <summary>
        /// Create Database Using Backup
        /// </summary>
        /// <returns></returns>
        private bool CreateDatabaseUsingBackup()
        {
            var dbInfo = new DbInfo(ProjectPath);
            // Without the exported database information file there is nothing to restore from.
            if (!System.IO.File.Exists(dbInfo._dbInfo))    // do not have the database information from the export...
                return false;
            // A backup made on another server is not restored; the user must re-evaluate or switch
            // servers.
            if (dbInfo.GetServerInfo() != DatabaseServerInfo)
                throw new Exception($"Server has been changed please re-evaluate the project or change the server to: {dbInfo.GetServerInfo()}");
            if (dbInfo.GetServerLocation() != "LOCAL")
                return false;
            // When the stored name differs, the old backup is restored under its own name and
            // re-backed up under the current name and a new file name.
            if (dbInfo.GetDatabaseName() != ReportsDatabaseName)  // database name is different. 
            {
                // delete the database backup file so it can be overwritten by the copy below.
                var dbname = System.IO.Path.Combine(ProjectPath, dbInfo.GetDatabaseName() + ".DB");
                if (System.IO.File.Exists(dbname))
                {
                    UpdateDatabaseBackup(dbInfo.GetDatabaseName(), dbInfo.GetDataFileName());
                    System.IO.File.Delete(dbname);
                }
            }
            if (!System.IO.File.Exists(System.IO.Path.Combine(ProjectPath, dbInfo.GetDatabaseName() + ".DB")))
                return false;

            // valid database backup name in the project folder.
            return RestoreDatabase(dbInfo.GetDatabaseName(), dbInfo.GetDataFileName(), ProjectPath);
        }

        /// <summary>
        /// Update Database Backup
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="fileName"></param>
        private void UpdateDatabaseBackup(string databaseName, string fileName)
        {
            // This uses the cached server field, not the DatabaseServerInfo property, so it is
            // empty unless the property was read earlier, which CreateDatabaseUsingBackup does.
            using (var SqlConn = new SqlConnection(@"Data Source=" + _databaseServerInfo + ";Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60"))
            {
                try
                {
                    SqlConn.Open();
                    var cmd = SqlConn.CreateCommand();
                    // The logical file names are assumed to be the database name and the database
                    // name plus _LOG; REPLACE overwrites any database already using the name.
                    cmd.CommandText = $"RESTORE DATABASE [{EscapeName(databaseName)}] FROM DISK = '{EscapeLiteral(System.IO.Path.Combine(ProjectPath, databaseName))}.DB'" +
                                        " WITH MOVE '" + EscapeLiteral(databaseName) + "' " +
                                        "TO '" + EscapeLiteral(System.IO.Path.Combine(ProjectPath, fileName)) + ".MDF' " +
                                        ", MOVE '" + EscapeLiteral(databaseName) + "_LOG" + "' " +
                                       $"TO '{EscapeLiteral(System.IO.Path.Combine(ProjectPath, fileName))}_LOG.LDF', RECOVERY, REPLACE, STATS = 10;";
                    cmd.ExecuteNonQuery();
                    SqlConn.Close();
                }
                catch (Exception)
                {
                    if (SqlConn != null)
                        SqlConn.Dispose();
                    throw;
                }

                BackupDatabase(databaseName, ReportsDatabaseName, GetNewNameFromGUID()); // rename database file and move to project folder. make database the same name as datafile.

                DropDatabase(databaseName);
            }
        }
        /// <summary>
        /// Get New database name from the GUID
        /// </summary>
        /// <returns></returns>
        public static string GetNewNameFromGUID()
        {
            // For example, this gives a 36-character upper-case GUID with hyphens, used as the new
            // data file name.
            return Guid.NewGuid().ToString().Trim().ToUpper();
        }

        private string BackupDatabase(string databaseName, string newDatabaseName, string fileName)
        {
            // The target database name goes into the catalog unescaped, so it must not contain a
            // semicolon.
            using (var conn = new SqlConnection(@"Data Source=" + DatabaseServerInfo + ";Initial Catalog=" + databaseName + ";Integrated Security=True;Connection Timeout=60"))
            {
                try
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    // rename database files in order to back them up
                    cmd.CommandText = $"USE MASTER " +
                                     $"ALTER DATABASE [{EscapeName(databaseName)}] MODIFY FILE(NAME = [{EscapeName(databaseName)}],NEWNAME = [{EscapeName(newDatabaseName)}])";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = $"ALTER DATABASE [{EscapeName(databaseName)}] MODIFY FILE(NAME = [{EscapeName(databaseName)}_LOG],NEWNAME = [{EscapeName(newDatabaseName)}_LOG])";
                    cmd.ExecuteNonQuery();
                    // back up renamed database file. 
                    cmd.CommandText = $"BACKUP DATABASE [{EscapeName(databaseName)}] TO DISK = '{EscapeLiteral(ProjectPath)}\\{EscapeLiteral(newDatabaseName)}.DB' " +
                                       "WITH FORMAT," +
                                      $"MEDIANAME = '{EscapeLiteral(newDatabaseName)}'," +
                                      $"NAME = '{EscapeLiteral(newDatabaseName)}';";
                    cmd.ExecuteNonQuery();

                    // put database back in the original state.
                    cmd.CommandText = $"USE MASTER " +
                                      $"ALTER DATABASE [{EscapeName(databaseName)}] MODIFY FILE(NAME = [{EscapeName(newDatabaseName)}],NEWNAME = [{EscapeName(databaseName)}])";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText =  $"ALTER DATABASE [{EscapeName(databaseName)}] MODIFY FILE(NAME = [{EscapeName(newDatabaseName)}_LOG], NEWNAME = [{EscapeName(databaseName)}_LOG])";
                    cmd.ExecuteNonQuery();

                    conn.Close();
                }
                catch (Exception)
                {
                    if (conn != null)
                        conn.Dispose();
                    throw;
                }
            }
            var dBInfo = new DbInfo(ProjectPath);
            dBInfo.ReplaceValueInXML("Name", newDatabaseName, "Database");
            dBInfo.ReplaceValueInXML("DataFileName", fileName, "Database");
            dBInfo.ReplaceValueInXML("LogFileName", fileName + "_LOG", "Database");
            return fileName;
        }

        /// <summary>
        /// Get the Default Data Files path from SQL server
        /// </summary>
        /// <returns>SQL Server data file path string</returns>
        private string GetDataFileDir()
        {
            using (var SqlConn = new SqlConnection($"Data Source={_databaseServerInfo};Initial Catalog=MASTER;MultipleActiveResultSets=true;Integrated Security=True;Connection Timeout=60"))
            {
                SqlConn.Open();
                using (var SqlCmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath') AS 'Data Files';", SqlConn))
                {
                    var dataFileDir = SqlCmd.ExecuteScalar().ToString();
                    return dataFileDir;
                }
            }
        }

        /// <summary>
        /// Restore the database from a DB file to the data and log file.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool RestoreDatabase(string databaseName, string fileName, string datafiledir)
        {
            // Like UpdateDatabaseBackup, this relies on the cached server field being filled
            // already.
            using (var SqlConn = new SqlConnection(@"Data Source=" + _databaseServerInfo + ";Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60"))
            {
                try
                {
                    SqlConn.Open();
                    var cmd = SqlConn.CreateCommand();
                    cmd.CommandText = $"RESTORE DATABASE [{EscapeName(databaseName)}] FROM DISK = '{EscapeLiteral(System.IO.Path.Combine(datafiledir, databaseName))}.DB'" +
                                        " WITH MOVE '" + EscapeLiteral(databaseName) + "' " +
                                        "TO '" + EscapeLiteral(System.IO.Path.Combine(datafiledir, fileName)) + ".MDF' " +
                                        ", MOVE '" + EscapeLiteral(databaseName) + "_LOG" + "' " +
                                       $"TO '{EscapeLiteral(System.IO.Path.Combine(datafiledir, fileName))}_LOG.LDF', RECOVERY, REPLACE, STATS = 10;";
                    cmd.ExecuteNonQuery();
                    SqlConn.Close();
                }
                catch (Exception)
                {
                    if (SqlConn != null)
                        SqlConn.Dispose();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Check to see if the database and datafile (MDF and LDF) exists
        /// </summary>
        /// <param name="server">Server connection string</param>
        /// <param name="databaseName">database to check</param>
        /// <returns>False if datafile (MDF) does not exist</returns>
        public bool CheckDatabaseExists(string server, string databaseName)
        {
            var cs = $"Data Source={server};Initial Catalog=MASTER;MultipleActiveResultSets=true;Integrated Security=True;Connection Timeout=60";
            try
            {
                using (var SqlConn = new SqlConnection(cs))
                {
                    SqlConn.Open();
                    // file_id 1 is the primary data file; db_id returns null for an unknown name,
                    // and then no row matches and the scalar is null.
                    using (var cmd = new SqlCommand("SELECT PHYSICAL_NAME AS FileName FROM SYS.MASTER_FILES WHERE file_id=1 AND database_id = (SELECT db_id(@databaseName));", SqlConn))
                    {
                        cmd.Parameters.Add(new SqlParameter("@databaseName", databaseName));

                        var filePath = cmd.ExecuteScalar();
                        if (filePath != null)
                        {
                            // For a local server, a database whose MDF has disappeared is detached
                            // so that it can be attached or restored again.
                            if ((new DbInfo(ProjectPath).GetServerLocation() == "LOCAL") && !System.IO.File.Exists(filePath.ToString()))  // must be local so test to see if the mdf (datafile)exists
                            {
                                DetachDatabase(databaseName, false);
                                return false;
                            }
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Delete File from Project Directory
        /// </summary>
        /// <param name="filename"></param>
        internal void DeleteFile(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                try
                {
                    System.IO.File.Delete(filename);
                }
                catch (System.IO.IOException ex)
                {
                    WriteLog.AddLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// Create the connection string for a database on the server
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public override string CreateConnectionString(string databaseName)
        {
            // MARS is enabled so that several readers can stay open on the same connection.
            return $@"Data Source={DatabaseServerInfo};Initial Catalog={databaseName};Integrated Security=True;MultipleActiveResultSets=True;Connection Timeout=60;";
        }

        /// <summary>
        /// Import Database Queries
        /// </summary>
        /// <param name="sourceDatabase"></param>
        /// <returns></returns>
        public override bool ImportDatabaseQueries(string sourceDatabase)
        {
            if (_factory == null) return false;

            var dbAdapter = new DatabaseAdapter(CreateConnectionString(sourceDatabase), _factory);
            if (dbAdapter.Open())
            {
                // Create the views in the new database
                var viewList = GetSchemaList(ReportsDatabaseName, SchemaType.VIEW);

                // Views that exist in both databases are dropped and then recreated from the
                // source's stored definition.
                foreach (DataRow row in GetViewSchemaDataTable(sourceDatabase, SchemaType.VIEW).Rows)
                {
                    // Remove View
                    if (viewList.FirstOrDefault(x => x == row["TABLE_NAME"].ToString()) != null)
                        ReportsDBAdapter.ExecuteNonQuery("DROP VIEW [" + EscapeName(row["TABLE_NAME"]) + "]");
                    // Add View 
                    // OBJECT_DEFINITION gives the whole text, where VIEW_DEFINITION stops at 4000
                    // characters.
                    var sqlstr = "SELECT OBJECT_DEFINITION(OBJECT_ID(QUOTENAME(TABLE_SCHEMA) + '.' + QUOTENAME(TABLE_NAME))) FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME=@name";

                    var dt = dbAdapter.ExecuteQuery(sqlstr, new List<SqlParameter> { new SqlParameter("@name", row["TABLE_NAME"].ToString()) });
                    // The definition text is the full CREATE VIEW statement, so it is run as is.
                    if (dt.Rows.Count > 0)
                        ReportsDBAdapter.ExecuteNonQuery(dt.Rows[0].ItemArray[0].ToString());
                }
                dbAdapter.Close();
            }
            return true;
        }

        /// <summary>
        /// GetViewSchemaDataTable  - Override from Abstract Class
        /// </summary>
        /// <param name="databaseSource"></param>
        /// <param name="schemaType"></param>
        /// <returns></returns>
        protected override DataTable GetViewSchemaDataTable(string databaseSource, SchemaType schemaType)
        {
            using (var connection = (SqlConnection)_factory.CreateDbConnection(CreateConnectionString(databaseSource)))
            {
                if (connection == null) return null;
                connection.Open();
                // A null restriction means any value; the fourth restriction filters on the table
                // type.
                var viewTable = connection.GetSchema("Tables", new[] { null, null, null, (schemaType == SchemaType.TABLE) ? "BASE TABLE" : "VIEW" });
                connection.Close();
                return viewTable;
            }
        }

        /// <summary>
        /// GenerateQueries - Override from Abstract Class
        /// </summary>
        /// <returns></returns>
        internal override bool GenerateQueries()
        {
            // Create the default views for the databse if not already created.
            string sqlstatement = "SELECT * FROM [Stored Queries] WHERE [Generate] <> 0 ORDER BY ID ;";
            // Only rows with Generate set are built, in ID order.
            var dt = ReportsDBAdapter.ExecuteQuery(sqlstatement);

            // Create the views in the new database
            var viewList = GetSchemaList(ReportsDatabaseName, SchemaType.VIEW);

            foreach (DataRow dataRow in dt.Rows)
            {
                // Create the view if it does not exist
                if (viewList.FirstOrDefault(x => x == dataRow["Name"].ToString()) == null)
                {
                    // remove the sort order from the end of the statement.
                    var sql = dataRow["SQLStr"].ToString().Trim();
                    // SQL Server rejects ORDER BY in a view without TOP, so everything from the
                    // first ORDER BY onward is cut off, and the match is case-sensitive.
                    if (sql.IndexOf("ORDER BY") > -1)
                        sql = new string(sql.Take(sql.IndexOf("ORDER BY")).ToArray());

                    ReportsDBAdapter.ExecuteNonQuery($"CREATE VIEW [{EscapeName(dataRow["Name"])}] AS {sql}");
                }
            }
            return true;
        }

        /// <summary>
        /// GetSchemaList  - Override from Abstract Class
        /// </summary>
        /// <param name="databaseSource"></param>
        /// <param name="schemaType"></param>
        /// <returns></returns>
        public override List<string> GetSchemaList(string databaseSource, SchemaType schemaType)
        {
            var tableList = new List<string>();

            var connection = (SqlConnection)_factory.CreateDbConnection(CreateConnectionString(databaseSource));
            if (connection == null) return null;

            try
            {
                connection.Open();
                var viewTable = connection.GetSchema("Tables", new[] { null, null, null, (schemaType == SchemaType.TABLE) ? "BASE TABLE" : "VIEW" });

                for (int i = 0; i < viewTable.Rows.Count; i++)
                {
                    tableList.Add(viewTable.Rows[i]["TABLE_NAME"].ToString());
                }
            }
            finally
            {
                connection.Close();
            }
            connection = null;
            return tableList;
        }

        /// <summary>
        /// Get Import Table Query
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        protected override string GetImportTableQuery(string tableName, string database)
        {
            return $"Select * into dbo.[{EscapeName(tableName)}] FROM [{EscapeName(database)}].[dbo].[{EscapeName(tableName)}]";
        }

        /// <summary>
        /// Get Import From File Query
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected override string GetImportFromFileQuery(string tableName, string fileName)
        {
            return $"BULK INSERT {"[" + EscapeName(_reportsDatabaseName) + "].[dbo].[" + EscapeName(tableName) + "]"} From '{EscapeLiteral(System.IO.Path.Combine(ProjectPath, fileName))}' " +
                    "with (FIELDTERMINATOR = '|',ROWTERMINATOR = '\\n')";
        }

        /// <summary>
        /// Get Table Columns List
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        protected override List<string> GetTableColumnsList(string tableName)
        {
            // This ignores tableName and always lists the columns of Xref_KeyQuant_Criteria;
            // column index 3 is COLUMN_NAME.
            return ReportsDBAdapter.ExecuteQuery("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Xref_KeyQuant_Criteria'").AsEnumerable().Select(x => x[3].ToString()).ToList();
        }

        /// <summary>
        /// FindNoData - Override from Abstract Class
        /// </summary>
        /// <returns></returns>
        public override bool FindNoData()
        {
            // Standard imports skip pruning of the tree entries.
            if (ImportType == "Std")
                return true;

            // Any stored query that returns no rows has its tree entry cleared.
            var dataTable = ReportsDBAdapter.ExecuteQuery("Select ID, TreeView1, SQLstr FROM [Stored Queries] WHERE TreeView1 <> ''");
            foreach (DataRow row in dataTable.Rows)
            {
                dataTable = ReportsDBAdapter.ExecuteQuery(row["SQLstr"].ToString());
                if (dataTable.Rows.Count < 1)
                {
                    var sql = $"UPDATE [Stored Queries] SET [Stored Queries].TreeView1 = '' WHERE [Stored Queries].ID='{EscapeLiteral(row["ID"])}'";
                    ReportsDBAdapter.ExecuteNonQuery(sql);
                }
            }
            return true;
        }

        /// <summary>
        /// Detach the database from the database server
        /// </summary>
        /// <param name="database"></param>
        internal void AsyncDetachDatabase(string database)
        {
            Task.Factory.StartNew(() =>
            {
                using (var SqlConn = new SqlConnection(CreateConnectionString(database)))
                {
                    SqlConn.Open();
                    var cmd = SqlConn.CreateCommand();
                    cmd.CommandText = $"USE MASTER; ALTER DATABASE [{EscapeName(database)}] SET OFFLINE WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db [{EscapeName(database)}], 'true';";

                    cmd.ExecuteNonQuery();
                    SqlConn.Close();
                }
                return;
            });
        }

        /// <summary>
        /// DropDatabase - Override from Abstract Class
        /// </summary>
        /// <param name="dbfilename"></param>
        public override void DropDatabase(string dbfilename)
        {
            if (_factory == null || string.IsNullOrEmpty(dbfilename)) return;

            using (var SqlConn = new SqlConnection($"Data Source={DatabaseServerInfo};Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60"))
            {
                SqlConn.Open();
                var cmd = SqlConn.CreateCommand();
                cmd.CommandText = "SELECT DB_NAME(DATABASE_ID), PHYSICAL_NAME FROM SYS.MASTER_FILES;";
                var dt = new DataTable();
                var r = cmd.ExecuteReader();
                dt.Load(r);
                foreach (DataRow row in dt.Rows)
                {
                    // Matching is done on the upper-cased database name, so dbfilename must be
                    // passed upper case.
                    if (row.ItemArray[0].ToString().ToUpper() == dbfilename)
                    {
                        // The name is quoted with double quotes here and the quotes are doubled,
                        // so this depends on QUOTED_IDENTIFIER being on.
                        var quotedName = row.ItemArray[0].ToString().Replace("\"", "\"\"");
                        cmd.CommandText = $"EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = '{EscapeLiteral(row.ItemArray[0])}'";
                        cmd.ExecuteNonQuery();
                        // Single-user mode with rollback disconnects other sessions so that the
                        // drop can go ahead.
                        cmd.CommandText = $"ALTER DATABASE \"{quotedName}\" SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE \"{quotedName}\";";
                        try
                        {
                            cmd.ExecuteNonQuery();
                            return;
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        finally
                        {
                            // This runs on success and on failure; the files are removed from
                            // ReportsDatabaseDir only if the server left them there.
                            DeleteFile(System.IO.Path.Combine(ReportsDatabaseDir, dbfilename));
                            DeleteFile(System.IO.Path.Combine(ReportsDatabaseDir, System.IO.Path.GetFileNameWithoutExtension(dbfilename) + "_LOG.LDF"));
                        }
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Merge User Supplied table values into the report database.
        /// </summary>
        /// <param name="databaseName">Reports Database name</param>
        /// <param name="tableName">Table Name to Merge</param>
        /// <param name="field">Unique field to test for existence</param>
        internal override void MergeUserTables(string databaseName, string tableName, string field)
        {
            var userDBAdapter = new DatabaseAdapter(CreateConnectionString(databaseName), _factory);

            if (userDBAdapter.Open())
            {
                var query = string.Empty; ;
                // Rows are read through a separate adapter on databaseName but checked against and
                // inserted into ReportsDBAdapter's database.
                var ds = userDBAdapter.ExecuteQuery($"SELECT * FROM [{EscapeName(tableName)}]");
                foreach (DataRow dataTableRow in ds.Rows)
                {
                    var DataType = ds.Columns[field].DataType.ToString();
                    // create the query 
                    query = $"SELECT COUNT(*) FROM [{EscapeName(tableName)}] WHERE [{EscapeName(field)}] = '{EscapeLiteral(dataTableRow[field])}'";
                    // Doubles are compared without quotes; any other type is compared as a quoted
                    // string.
                    if (DataType == "System.Double")
                        query = FormattableString.Invariant($"SELECT COUNT(*) FROM [{EscapeName(tableName)}] WHERE [{EscapeName(field)}] = {dataTableRow[field]}");


                    var matchCount = ReportsDBAdapter.ExecuteScalar(query);
                    var fields = string.Empty;
                    var values = string.Empty;
                    // COUNT(*) comes back as an int, so this cast holds; a row is inserted only
                    // when no match exists.
                    if ((int)matchCount <= 0) // does not exist so insert into database.
                    {
                        foreach (DataColumn col in ds.Columns)
                        {
                            // Empty and null columns are left out, so they take the table's
                            // defaults.
                            if (!string.IsNullOrEmpty(dataTableRow[col].ToString()))
                            {
                                if (!string.IsNullOrEmpty(fields))
                                {
                                    fields += ", ";
                                    values += ", ";
                                }
                                if (col.DataType.ToString() == "System.String")  // Add quotes.
                                {
                                    fields += $"[{EscapeName(col.ColumnName)}]";
                                    values += $"'{dataTableRow[col].ToString().Replace("'", "''")}'";
                                }
                                else if (col.DataType.ToString() == "System.Boolean")
                                {
                                    fields += $"[{EscapeName(col.ColumnName)}]";
                                    // SQL bit columns take 1 or 0, not True or False.
                                    values += $"{((bool)dataTableRow[col]?1:0)}";
                                }
                                else
                                {
                                    fields += $"[{EscapeName(col.ColumnName)}]";
                                    // Dates go in the ISO 8601 form and other values in the
                                    // invariant form, quoted, so the server reads them the same
                                    // under any regional setting.
                                    values += dataTableRow[col] is DateTime date ? $"'{date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}'" : $"'{Convert.ToString(dataTableRow[col], CultureInfo.InvariantCulture)}'";
                                }
                            }
                        }
                        query = $"INSERT INTO [{EscapeName(tableName)}] ({fields}) VALUES({values})";
                        ReportsDBAdapter.ExecuteNonQuery(query);
                    }
                }
                userDBAdapter.Close();
            }
            return;
        }

        internal override bool ShrinkDatabaseFiles()
        {
            // Tells us to check the database files and shrink them to consume less space
            var sql = $"DBCC SHRINKFILE (2, 1024);";
            ReportsDBAdapter.ExecuteNonQuery(sql);

            return true;   
        }

        internal override void DetachDatabase(string database, bool async = false)
        {
            var dbInfo = new DbInfo(ProjectPath);
            // Detach is skipped when there is no database information file or the server is not
            // local.
            if (_factory == null ||
                string.IsNullOrEmpty(database) ||
                !System.IO.File.Exists(dbInfo._dbInfo)) 
                return;

            // Have to exit before issuing the close database IF we expect a reload but have not loaded the database to the server.
            // We don't want to close the database that is attached. 
            if (dbInfo.GetServerLocation() != "LOCAL") 
                return;

            // detach the database from the database as it can't handle being open.
            if (async)
            {
                AsyncDetachDatabase(database);
                return;
            }

            var dbAdapter = new DatabaseAdapter($"Data Source={DatabaseServerInfo};Initial Catalog=MASTER;MultipleActiveResultSets=true;Integrated Security=True;Connection Timeout=60", _factory);
            if (dbAdapter.Open())
            {
                // Going offline with rollback drops open connections first; the second argument to
                // sp_detach_db skips the statistics update.
                var sql = $"USE MASTER; ALTER DATABASE [{EscapeName(database)}] SET OFFLINE WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db [{EscapeName(database)}], 'true';";
                dbAdapter.ExecuteNonQuery(sql);
                // delete the history of the backup/restore
                sql = $"EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = '{EscapeLiteral(database)}'";
                dbAdapter.ExecuteNonQuery(sql);
                dbAdapter.Close();
            }
        }


        /// <summary>
        /// Determine whether the server has been restarted and database address have changed.
        /// </summary>
        /// <returns>True if restarted</returns>
        public override bool IsReloadRequired()
        {
            // An EVALSTATE of Y marks that a reload is required.
            return GetDatabaseState() == "Y";
        }


        /// <summary>
        /// Create Database and attach the database files.
        /// </summary>
        /// <param name="mdf">Data File</param>
        /// <param name="ldf">Data log file</param>
        public override bool CreateDatabase(string mdf, string ldf)
        {
            var cs = $"Data Source={DatabaseServerInfo};Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60";
            try
            {
                using (var SqlConn = new SqlConnection(cs))
                {
                    SqlConn.Open();
                    var cmd = SqlConn.CreateCommand();
                    // Attaches only when the name is free; if the name already exists, nothing is
                    // done.
                    cmd.CommandText = $"IF DB_ID('{EscapeLiteral(ReportsDatabaseName)}') IS NULL CREATE DATABASE [{EscapeName(ReportsDatabaseName)}] ON(FILENAME = '{EscapeLiteral(mdf)}'), (FILENAME = '{EscapeLiteral(ldf)}') FOR ATTACH";
                    cmd.ExecuteNonQuery();
                    SqlConn.Close();
                }
            }
            catch (Exception e)
            {
                WriteLog.AddLog(e.ToString());
                // A name conflict is reported as false, and other errors are raised as a
                // connection failure.
                if (e.Message.Contains("Choose a different database name."))
                    return false;
                throw new Exception($"Unable to connect to the database server: \n{DatabaseServerInfo}\n\n{e.Message}");
            }
            return true;
        }

        /// <summary>
        /// GetDatabaseState - Override From Abstract 
        /// </summary>
        /// <returns></returns>
        internal override string GetDatabaseState()
        {
            return ReportsDBAdapter.ExecuteScalar("SELECT EVALSTATE FROM DatabaseState;").ToString();
        }

        /// <summary>
        /// UpdateDatabaseStateTable - Override from Abstract Class
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <exception cref="Exception"></exception>
        internal override void UpdateDatabaseStateTable(string field, string value)
        {
            try
            {
                if (ReportsDBAdapter != null)
                {
                    // field is put into the SQL as is, so it must be a known column name such as
                    // REPSTATE.
                    ReportsDBAdapter.ExecuteNonQuery($"UPDATE DataBaseState SET {field} = '{EscapeLiteral(value)}';");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal override void LockDatabase(bool bLock = true)
        {
            // R marks the database as locked, and E marks it as unlocked.
            UpdateDatabaseStateTable("REPSTATE", (bLock ? "R" : "E"));
        }


        /// <summary>
        /// Create a Icarus User database
        /// </summary>
        public override bool CreateUserDatabase()
        {
            var dataBaseFileName = "Icarus_User120";
            return new Icarus_UserBuilder(DatabaseServerInfo, DatabaseDir, dataBaseFileName).BuildDatabase();
        }

        // Create an Icarus Trending database
        // databaseDir = c:\Users\Public\Documents\BelneLia\Bravilio Plus Economic Evaluation V12\Database\
        // dataBase File Name = IC_TREND120
        public override bool CreateTrendingDatabase()
        {
            var dataBaseFileName = "IC_TREND120";
            return new TrendingBuilder(DatabaseServerInfo, TrendingDatabaseDir, dataBaseFileName).BuildDatabase();
        }
    }
}
