/*
 * For each selected report, reads the report's list of stored subquery names from the reports
 * database and executes the SQL stored for each name. It then runs the data builder's
 * post-evaluation updates. ProcessReport uses one adapter for the whole run and shows any
 * exception in a message box. The callback given to the constructor runs after every outcome.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RaltaBex.Database;
using RaltaBex.Global;

namespace RaltaBex
{
    class UODQueryHandler
    {
        private List<KeyValuePair<string, string>> _listIdsNames;
        private readonly AbstractDataBuilder _dataBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
        public Action _changeValueAction;

        public UODQueryHandler(List<KeyValuePair<string, string>> listIdsNames, Action changeValueAction)
        {
            _listIdsNames = listIdsNames;
            _changeValueAction = changeValueAction;
        }

        internal void ProcessReport()
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName),
                DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));
            try
            {
                if (databaseAdapter.Open())
                {
                    //Get the required subqueries and run all of them first
                    foreach (KeyValuePair<string, string> keyValuePair in _listIdsNames)
                    {
                        int reportId;
                        // Entries whose key is not an integer are skipped.
                        if (!int.TryParse(keyValuePair.Key, out reportId))
                        {
                            continue;
                        }
                        string subqueries = Convert.ToString(databaseAdapter.ExecuteScalar("SELECT SubQueries FROM [Stored Reports] WHERE ID= " + reportId + " " + "AND TYPE='UOD'"));
                        // The stored value is a bracketed list; e.g. "[Q1][Q2]" becomes "Q1,Q2"
                        // and splits into Q1 and Q2. A null value converts to an empty string,
                        // giving one empty name that the check below skips.
                        string[] arrayQueryList = subqueries.Replace("][", ",").Trim(new char[] { ']', '[' }).Split(',');

                        foreach (string subquery in arrayQueryList)
                        {
                            if (!string.IsNullOrEmpty(subquery))
                            {
                                string sSql = Convert.ToString(databaseAdapter.ExecuteScalar(
                                    string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name ='{0}'", subquery.Replace("'", "''"))));
                                // Subqueries run one after another in list order, report by
                                // report.
                                databaseAdapter.ExecuteNonQuery(sSql);
                            }
                        }
                    }
                    databaseAdapter.Close();
                    // Post-evaluation updates run only when the connection opened and all
                    // subqueries finished without an exception.
                    _dataBuilder.PostEvaluationTableUpdates();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                databaseAdapter.Close();
            }
            // Reached after success, after a failed open and after a caught exception alike.
            _changeValueAction.Invoke();
        }

    }
}
