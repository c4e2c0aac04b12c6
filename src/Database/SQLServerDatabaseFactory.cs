/*
 * Builds the SqlClient connection, command, data adapter and data reader objects behind the
 * IDatabaseAbstractFactory interface. Callers get null back for a null or empty input, and the
 * adapter and reader methods also return null when the command passed in is not a SqlCommand.
 */
using System.Data;
using System.Data.SqlClient;

using DatabaseCommon;

namespace RaltaBex.Database
{
    /// <summary>
    /// Creates the SQL Server connections, commands, data adapters and data readers.
    /// </summary>
    public class SQLServerDatabaseFactory : IDatabaseAbstractFactory
    {
        public IDbConnection CreateDbConnection(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString)) return null;

            return new SqlConnection(connectionString);
        }

        public IDbCommand CreateDbCommand(IDbConnection dbConnection, string commandString)
        {
            IDbCommand command = null;
            if (dbConnection == null || string.IsNullOrEmpty(commandString)) return null;

            if (dbConnection is SqlConnection)
                command = new SqlCommand(commandString, (SqlConnection)dbConnection);

            // A timeout of zero lets the command run with no time limit, so long queries are not
            // cut off.
            command.CommandTimeout = 0;
            return command;
        }

        public IDbDataAdapter CreateDbDataAdapter(IDbCommand dbCommand)
        {
            IDbDataAdapter adapter = null;
            if (dbCommand == null) return adapter;

            if (dbCommand is SqlCommand)
                adapter = new SqlDataAdapter((SqlCommand)dbCommand);

            return adapter;
        }

        public IDataReader CreateDataReader(IDbCommand dbCommand)
        {
            IDataReader reader = null;
            if (dbCommand == null) return reader;

            if (dbCommand is SqlCommand)
                reader = dbCommand.ExecuteReader(CommandBehavior.SequentialAccess);

            return reader;
        }
    }
}
