using System;
using System.IO;
using DatabaseCommon;
using Xunit;

namespace RaltaBex.Tests
{
    public class DatabaseTests : IDisposable
    {
        // No server listens on this pipe; named pipes fail at once where TCP retries until the
        // connection timeout.
        private const string NoServer = "np:127.0.0.1";

        private readonly string _databaseDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DatabaseTests()
        {
            Directory.CreateDirectory(_databaseDir);
        }

        public void Dispose()
        {
            Directory.Delete(_databaseDir, true);
        }

        [Fact]
        public void UserDatabaseCreationThatFailsReturnsFalse()
        {
            Assert.False(new Icarus_UserBuilder(NoServer, _databaseDir, "Icarus_User120").CreateDatabase());
        }

        [Fact]
        public void TrendDatabaseCreationThatFailsReturnsFalse()
        {
            Assert.False(new TrendingBuilder(NoServer, _databaseDir, "IC_TREND120").CreateDatabase());
        }
    }
}
