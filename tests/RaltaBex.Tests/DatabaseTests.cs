using System.IO;
using DatabaseCommon;
using Xunit;

namespace RaltaBex.Tests
{
    public class DatabaseTests
    {
        // A local server over named pipes, which fail at once here (TCP would retry until the
        // connection timeout), so creating a database on it fails.
        private const string NoServer = "np:127.0.0.1";

        [Fact]
        public void UserDatabaseCreationThatFailsReturnsFalse()
        {
            Assert.False(new Icarus_UserBuilder(NoServer, Path.GetTempPath(), "Icarus_User120").CreateDatabase());
        }

        [Fact]
        public void TrendDatabaseCreationThatFailsReturnsFalse()
        {
            Assert.False(new TrendingBuilder(NoServer, Path.GetTempPath(), "IC_TREND120").CreateDatabase());
        }
    }
}
