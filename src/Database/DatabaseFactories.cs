/*
 * Supplies one provider factory and one data builder for the whole process, each created on first
 * request and cached in a static field. Every provider name, including unknown ones, currently
 * yields the SQL Server implementation.
 */
namespace RaltaBex.Database
{
    public class DatabaseFactories
    {
        private static IDatabaseAbstractFactory _databaseFactory;
        private static AbstractDataBuilder _dataBuilder;
        public static IDatabaseAbstractFactory GetFactory(string dataProvider)
        {
            // Only the first call reads the provider name; later calls return the cached factory
            // whatever name they pass.
            if (_databaseFactory == null)
            {
                switch (dataProvider.ToLower())
                {
                    case "sqlserver":
                        _databaseFactory = new SQLServerDatabaseFactory();
                        break;
                    default:
                        _databaseFactory = new SQLServerDatabaseFactory();
                        break;
                }
            }
            return _databaseFactory;
        }

        public static AbstractDataBuilder GetDataBuilderFactory(string dataProvider)
        {
            // Cached like the factory, so all callers share one builder and its open reports
            // connection.
            if (_dataBuilder == null)
            {
                switch (dataProvider.ToLower())
                {
                    case "sqlserver":
                        _dataBuilder = new SQLServerDataBuilderFactory();
                        break;
                    default:
                        _dataBuilder = new SQLServerDataBuilderFactory();
                        break;
                }
            }
            return _dataBuilder;
        }
    }
}
