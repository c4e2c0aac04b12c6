/*
 * Wraps a DatabaseAdapter with the SQL the reporter runs against the [Stored Reports] and [Stored
 * Queries] tables, and returns DataTables or single string values. The provider name is read from
 * the global singleton when the type is first used. That provider picks both the adapter's factory
 * and the connection-string builder. OpenAdapter and CloseAdapter pass straight through to the
 * adapter. String IDs are quoted through EscapeSqlLiteral, and loading the management report list
 * first clears the tree-view entry of every stored query that returns no rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

using RaltaBex.Database;
using RaltaBex.Global;

namespace RaltaBex
{
    public class DatabaseHelper
    {
        private DatabaseAdapter _databaseAdapter;
        /// <summary>
        /// Static, so it is evaluated once, when the type is initialised; a later change to
        /// DatabaseType in the singleton does not reach helpers created afterwards.
        /// </summary>
        static string Provider = GlobalDataSingleton.GetInstance().DatabaseType;

        /// <summary>
        /// Empty means not built yet; the ConnectionString getter fills it on first read.
        /// </summary>
        private string _connectionString = string.Empty;

        public DatabaseHelper()
        {
           // Reading ConnectionString here triggers its lazy build, so the adapter is created with
           // the string cached at that moment.
           _databaseAdapter = new DatabaseAdapter(this.ConnectionString, DatabaseFactories.GetFactory(Provider));
        }

        public bool OpenAdapter()
        {
            return _databaseAdapter.Open();
        }

        public void CloseAdapter()
        {
            _databaseAdapter.Close();
        }

        public string ConnectionString
        {
            get
            {
                // Built from the provider's builder factory for its reports database name, then
                // cached; an empty result would be rebuilt on every read.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = DatabaseFactories.GetDataBuilderFactory(Provider).CreateConnectionString(DatabaseFactories.GetDataBuilderFactory(Provider).ReportsDatabaseName);
                }
                return _connectionString;
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. ab'c
            // becomes ab''c; null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }

        public DataTable GetReportsTableByType(string sReportType)
        {   
            // The argument is inserted as the whole WHERE condition, so callers pass a complete
            // predicate rather than a value; rows come back ordered by ID.
            string StrSQL = "SELECT ID,TreeView1,PROMPT,KbaseFlag FROM [Stored Reports] WHERE " + sReportType + " ORDER BY ID;";

            return _databaseAdapter.ExecuteQuery(StrSQL);
        }

        public DataTable GetManagementReportsTable(string importType)
        {
            // Runs the pruning pass first so queries returning no rows have their TreeView1
            // cleared and drop out of the list selected below.
            RemoveEmptyManagementReports();

            DataTable managementReportTable = new DataTable();
            string StrSQL = string.Empty;

            // Default filter is the character 3; the LIKE below keeps rows whose KbaseFlag
            // contains the chosen character anywhere, e.g. product IPM gives KbaseFlag Like '%M%'.
            string productFilter = "3";
            string productName = GlobalDataSingleton.GetInstance().ProductName;

            if (productName == "AICE" || productName == "IPM")
            {
                productFilter = "M";
            }
            else if (productName == "APEA" || productName == "IPE")
            {
                productFilter = "E";
            }
                        
            // Only queries of the given import type with a non-empty TreeView1 are listed, in
            // ascending ID order.
            StrSQL = string.Format("Select ID, TreeView1, PROMPT, UserGroupNo  FROM [Stored Queries] WHERE ImportType = '{0}' and KbaseFlag  Like '%{1}%'  AND TreeView1<>'' ORDER BY ID ASC",EscapeSqlLiteral(importType),productFilter);
            
            return _databaseAdapter.ExecuteQuery(StrSQL);
        }

        public DataTable GetManagementReportsDataTable(string sQuery)
        {
            return _databaseAdapter.ExecuteQuery(sQuery);
        }

        public string getSQLStr(string sID)
        {
            string sSQLStr = string.Empty;

            string sStrSQL = "SELECT SQLStr FROM [Stored Queries] WHERE ID='" + EscapeSqlLiteral(sID) + "';";

            DataTable oDataTable = _databaseAdapter.ExecuteQuery(sStrSQL);

            // A missing ID yields an empty string; if several rows match, only the first is used.
            if (oDataTable.Rows.Count > 0)
            {
                sSQLStr = oDataTable.Rows[0][0].ToString();
            }

            return sSQLStr;
        }

        public string getfStr(string sID)
        {
            string sfStr = string.Empty;
            string sStrSQL = "SELECT fStr FROM [Stored Queries] WHERE ID='" + EscapeSqlLiteral(sID) + "';";

            DataTable oDataTable = _databaseAdapter.ExecuteQuery(sStrSQL);

            if (oDataTable.Rows.Count > 0)
            {
                sfStr = oDataTable.Rows[0][0].ToString();
            }

            return sfStr;
        }

        public string[] getReportName(string sID)
        {
            // Starts as two empty strings so callers can always read [0] as Name and [1] as
            // TemplName, even when no report has this ID.
            string[] rptName = new string[] { string.Empty,string.Empty };
            string sStrSQL = "SELECT Name, TemplName FROM [Stored Reports] WHERE ID='" + EscapeSqlLiteral(sID) + "';";

            DataTable oDataTable = _databaseAdapter.ExecuteQuery(sStrSQL);

            if (oDataTable.Rows.Count > 0)
            {
                rptName[0] = oDataTable.Rows[0].ItemArray[0].ToString();
                rptName[1] = oDataTable.Rows[0].ItemArray[1].ToString();
            }

            return rptName;
        }

        /// <summary>
        /// Delete management reports for these queries where the tree view is set, but the query is not returning any results.
        /// </summary>
        public bool RemoveEmptyManagementReports()
        {
            // Returns true without checking anything when the import type is Std or the
            // check-queries option is off.
            if (GlobalDataSingleton.GetInstance().ImportType == "Std" || !GlobalDataSingleton.GetInstance().IsCheckQueriesSelected)
            {
                return true;
            }

            //First, query the db for all the stored queries that have a tree view set
            DataTable queryTable = _databaseAdapter.ExecuteQuery("Select ID, TreeView1, SQLstr FROM [Stored Queries] WHERE TreeView1 <> ''");

            // The database stays locked for the whole loop and is unlocked in finally, so an
            // exception from any stored query still releases the lock before it propagates.
            DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType).LockDatabase(true);
            
            try
            {
                //for each query in the table, run the sql.  If the query returns 0 rows, delete the tree view.
                foreach (DataRow row in queryTable.Rows)
                {
                    // Each stored SQLstr is executed as written; any returned row keeps that query
                    // listed.
                    if (_databaseAdapter.ExecuteQuery(row["SQLstr"].ToString()).Rows.Count >= 1)
                        continue;

                    // Clearing TreeView1 removes the query from GetManagementReportsTable, which
                    // filters on TreeView1<>''.
                    string updateStringSql = string.Format("UPDATE [Stored Queries] SET [Stored Queries].TreeView1 = '' WHERE [Stored Queries].ID='{0}'", row["ID"]);
                
                    _databaseAdapter.ExecuteNonQuery(updateStringSql);
                }
            }
            finally
            {
                DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType).LockDatabase(false);
            }

            return true;
        }
    }
}
