/*
 * Declares a factory contract producing ADO.NET connections, commands, data adapters and readers,
 * plus a table-or-view schema enum.
 */
using System.Data;

namespace RaltaBex.Database
{
    public interface IDatabaseAbstractFactory
    {
        IDbConnection CreateDbConnection(string connectionString);
        IDbCommand CreateDbCommand(IDbConnection connection, string commandString);
        IDbDataAdapter CreateDbDataAdapter(IDbCommand dbCommand);
        IDataReader CreateDataReader(IDbCommand dbCommand);
    }

    public enum SchemaType
    {
        TABLE,
        VIEW
    }
}
