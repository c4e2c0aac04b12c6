// Replacement of the AspenTech.StrongNameSigned database helper, doing its work with the framework's SqlClient.
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace AspenTech.StrongNameSigned
{
    public class Db
    {
        public string connectionString;

        public Db(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Returns the connection already opened on connectionString.
        /// </summary>
        public DbConnection CreateConnection()
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        public DbCommand CreateCommand(string commandText, DbConnection connection)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = commandText;
            return command;
        }

        public bool CheckDatabaseExists(string server, string databaseName)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(MasterConnectionString(server)))
                using (SqlCommand command = new SqlCommand("SELECT DB_ID(@databaseName)", connection))
                {
                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    connection.Open();
                    object id = command.ExecuteScalar();
                    return id != null && id != DBNull.Value;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// A server named by (local), (LocalDB), ".", localhost, 127.0.0.1 or this machine's name is local;
        /// any other host is remote.
        /// </summary>
        public bool IsRemoteSQLServer(string server)
        {
            string host = Regex.Replace(server ?? string.Empty, "^(tcp|np|lpc):", string.Empty, RegexOptions.IgnoreCase).Split('\\', ',')[0].Trim();
            return !(host.Length == 0 || host == "." || host == "127.0.0.1" ||
                host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("(localdb)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The server's default folder for data files.
        /// </summary>
        public string GetDataFileDir(string server)
        {
            using (SqlConnection connection = new SqlConnection(MasterConnectionString(server)))
            using (SqlCommand command = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath')", connection))
            {
                connection.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Runs each batch of the script in turn; the first failing batch throws.
        /// </summary>
        public void CreateTableAndInsertValues(string script, DbConnection connection)
        {
            foreach (string batch in SplitBatches(script))
            {
                using (DbCommand command = CreateCommand(batch, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs each batch of the script in turn; a failing batch does not stop the ones after it.
        /// </summary>
        public void AlterDatabase(string script, DbConnection connection)
        {
            foreach (string batch in SplitBatches(script))
            {
                try
                {
                    using (DbCommand command = CreateCommand(batch, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                catch (DbException)
                {
                }
            }
        }

        private static string[] SplitBatches(string script)
        {
            return Array.FindAll(Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase), batch => batch.Trim().Length > 0);
        }

        private static string MasterConnectionString(string server)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = "master", IntegratedSecurity = true, ConnectTimeout = 60 }.ConnectionString;
        }
    }
}
