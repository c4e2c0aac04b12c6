/*
 * Wraps one database connection and runs SQL text through it, with connection, command and reader
 * objects coming from a provider factory. Open must succeed before any execute method, because
 * each execute method returns null or 0 when no connection is held. Each query string is rewritten
 * by CleanSQLQuery before it runs. Errors are logged to WriteLog, and most of them are also shown
 * in a message box instead of being thrown. Every call replaces the shared _command field, so one
 * adapter runs one command at a time.
 */
using RaltaBex.Global;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

namespace RaltaBex.Database
{
    public class DatabaseAdapter
    {
        /// <summary>
        /// Kept for Open and for building the server name shown in connection error messages.
        /// </summary>
        private string _connectionString = string.Empty;
        private IDbConnection _connection;
        private IDbCommand _command;
        private IDatabaseAbstractFactory _factory;

        public DatabaseAdapter(string connectionString, IDatabaseAbstractFactory factory)
        {
            _connectionString = connectionString;
            _factory = factory;
        }

        public bool Open()
        {
            try
            {
                // A null factory or connection string, or a factory that returns no connection,
                // gives false without raising an error.
                if (_connectionString == null || _factory == null)
                {
                    return false;
                }
                _connection = _factory.CreateDbConnection(_connectionString);
                if (_connection == null)
                {
                    return false;
                }
                _connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                WriteLog.AddLog(ex.ToString());
                // This error is logged and reported as false, which lets the builder's
                // ReportsDBAdapter stay null.
                if (ex.Message.Contains("A downgrade path is not supported."))
                {
                    return false;
                }
                // Other failures are thrown again with the server name from the connection string
                // added; the "Choose a different database name." error is thrown again unchanged.
                if (!ex.Message.Contains("Choose a different database name."))
                {
                    throw new Exception(
                   string.Format("Unable to connect to the database server: \n{0}\n\n{1}",
                   new SqlConnectionStringBuilder(_connectionString).DataSource, ex.Message));
                }
                throw;
            }
        }

        public void Close()
        {
            if (_connection != null)
            {
                _connection.Close();
                // Once cleared, later execute calls return null or 0 until Open is called again.
                _connection = null;
            }
        }

        public DataSet Execute(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            try
            {
                if (_connection == null || _factory == null)
                {
                    return null;
                }
                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(query));
                IDbDataAdapter adapter = _factory.CreateDbDataAdapter(_command);
                if (adapter == null)
                {
                    return null;
                }
                var ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and reported as null, so callers cannot tell a
                // failure from an empty query.
                MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
        }

        private string CleanSQLQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            // Doubled double quotes become two single quotes, semicolons are removed anywhere, and
            // "*" and "?" next to quotes become SQL wildcards. For example, "WHERE N LIKE
            // '*ab?c*';" becomes "WHERE N LIKE '%ab_c%'". Every "?" is replaced, even one inside a
            // string literal, while "SELECT *" is left alone because its star does not touch a
            // quote.
            return query.Replace("\"\"", "''")
               .Replace(";", string.Empty)
               .Replace("'*", "'%")
               .Replace("*'", "%'")
               .Replace("?", "_");
        }

        public int ExecuteNonQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return 0;
            }
            try
            {
                if (_connection == null || _factory == null)
                {
                    return 0;
                }

                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(query));
                return _command != null ? _command.ExecuteNonQuery() : 0;
            }
            catch (Exception ex)
            {
                // For the log, the first bracketed name is taken as the table, so "DROP TABLE
                // [Const_Equip]" logs "[Const_Equip]"; with no brackets it logs an empty name.
                int start = query.IndexOf('[');
                int end = query.IndexOf(']');
                string tableName = start >= 0 && end > start ? query.Substring(start, end - start + 1) : string.Empty;
                WriteLog.AddLog(ex.Message + "\n" + "Query: " + tableName + "\n" + query);
                // Errors give 0, the same value as a statement that changed no rows.
                return 0;
            }
        }

        public DataTable ExecuteQuery(string query, List<SqlParameter> parameters)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            try
            {
                if (_connection == null || _factory == null)
                {
                    return null;
                }
                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(query));
                foreach (var aParams in parameters)
                {
                    // Each parameter is copied by name and value into a new SqlParameter; a null
                    // list throws inside the try and ends in the null return.
                    _command.Parameters.Add(new SqlParameter(aParams.ParameterName, aParams.Value));
                }
                // Reads the complete result into a DataTable before the reader is disposed, so the
                // table stays usable after the command moves on.
                using (IDataReader objDataReader = _factory.CreateDataReader(this._command))
                {
                    var dataTable = new DataTable();
                    dataTable.Load(objDataReader);
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                WriteLog.AddLog(ex.ToString());
                return null;
            }
        }

        public DataTable ExecuteQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            try
            {
                if (_connection == null || _factory == null)
                {
                    return null;
                }
                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(query));
                using (IDataReader objDataReader = _factory.CreateDataReader(this._command))
                {
                    var dataTable = new DataTable();
                    dataTable.Load(objDataReader);
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                WriteLog.AddLog(ex.ToString());
                return null;
            }
        }

        public DataSet ExecuteQueryInChunks(string query, int PAGESIZE = 1000000)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            if (_connection == null || _factory == null)
            {
                return null;
            }
            int offSetCntr = 1;
            var dataSet = new DataSet();
            try
            {
                // Paging uses OFFSET/FETCH, which SQL Server accepts only after an ORDER BY, so
                // the query passed in must end with one. The parameters start with "@" and are not
                // changed by CleanSQLQuery.
                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(string.Format("{0} OFFSET @Offset ROWS FETCH NEXT @Pagesize ROWS ONLY", query)));
                while (true)
                {
                    _command.Parameters.Clear();
                    // Pages are counted from 1, so with the default size page 1 starts at offset 0
                    // and page 2 at offset 1000000.
                    _command.Parameters.Add(new SqlParameter("@Offset", PAGESIZE * (offSetCntr - 1)));
                    _command.Parameters.Add(new SqlParameter("@Pagesize", PAGESIZE));

                    using (var reader = _factory.CreateDataReader(this._command))
                    {
                        var chunk = new DataTable();
                        chunk.Load(reader);
                        reader.Close();

                        // Each non-empty page becomes its own DataTable in the DataSet, so callers
                        // must merge the tables themselves.
                        if (chunk.Rows.Count > 0)
                        {
                            dataSet.Tables.Add(chunk);
                        }
                        // A short page ends the loop. When the row count is an exact multiple of
                        // the page size, one more empty page is fetched and not added.
                        if (chunk.Rows.Count < PAGESIZE)
                            break;

                        offSetCntr++;
                    }
                }

            }
            catch (Exception ex)
            {
                WriteLog.AddLog(ex.ToString());
                // Shows the innermost error text in the message, under the program's name.
                MessageBox.Show(string.Format("RaltaBex Error ({0})", (ex.InnerException ?? ex).Message), "RaltaBex");
                return null;
            }
            return dataSet;
        }

        public object ExecuteScalar(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }
            try
            {
                if (_connection == null || _factory == null)
                {
                    return null;
                }
                _command = _factory.CreateDbCommand(_connection, this.CleanSQLQuery(query));
                // Returns the first column of the first row, null when there is no row, and
                // DBNull.Value when the stored value is NULL.
                return _command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                WriteLog.AddLog(ex.ToString());
                return null;
            }
        }
    }
}
