/*
 * Provisions a SQL Server database for trending results. BuildDatabase keeps an existing database;
 * otherwise it tries to attach data and log files from a fixed location, and only then creates
 * fresh files, sets database options and builds the trend tables. All SQL runs through one static
 * Db instance shared by every builder. Each method overwrites that instance's connectionString
 * just before creating its connection: the master catalog is used for create and attach, and the
 * target catalog for tables. File paths are fixed in the constructor from the server kind and the
 * trending directory. Names placed into SQL text are escaped as quoted literals or as bracketed
 * identifiers.
 */
using RaltaBex;
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;
using AspenTech.StrongNameSigned;

namespace DatabaseCommon
{
    public class TrendingBuilder
    {
        // static objects
        static Db db = new Db(null);

        /// <summary>
        /// Used in SQL both as a quoted literal and as a bracketed name, and as the Initial Catalog
        /// of CreateConnectionString.
        /// </summary>
        protected string _databaseName;
        protected string _trendingDir;
        /// <summary>
        /// Set once by Initialize and used by both CREATE scripts; the file names are fixed
        /// whatever _databaseName is, so builders with different database names point at the same
        /// files.
        /// </summary>
        protected string _dbFilePath;
        protected string _dbLogFilePath;
        /// <summary>
        /// Serves as the Data Source of every connection string and as the argument of the
        /// remote-server checks.
        /// </summary>
        protected string _dbServerInfo;
        protected string _dbServerVersion;

        public TrendingBuilder(string dbServer, string trendingDir, string databaseName)
        {
            _dbServerInfo = dbServer;
            _databaseName = databaseName;
            _trendingDir = trendingDir;
            // The fields must be assigned before this call, because GetDataFileDir reads the
            // server and the trending directory to place the files.
            Initialize();
        }

        /******************** Public methods ********************/

        /// <summary>
        /// Creates database.
        /// </summary>
        /// <returns>true if createion is successful</returns>
        public bool BuildDatabase()
        {
            bool retVal = false;

            // Order matters: an existing database is left untouched, attaching reuses files
            // already on disk, and creating new files is the last resort. Creation is reached only
            // when the attach statement throws, for example because the files are absent.
            if (db.CheckDatabaseExists(_dbServerInfo, _databaseName))
            {
                retVal = true;
            }
            else if (CreateDatabaseUsingAttachDB())
            {
                retVal = true;
            }
            else
            {
                // CreateDatabase can itself fall back to attaching if the server reports that the
                // name already exists.
                retVal = CreateDatabase();
            }

            return retVal;
        }

        public bool CheckIfFilesExists(string fileName)
        {
            return true;
        }

        /// <summary>
        /// Create connection string based on current member variable.
        /// </summary>
        /// <returns>The created connection string.</returns>
        protected string CreateConnectionString()
        {
            // Targets the trending database itself with Windows authentication, multiple active
            // result sets and a 60-second connect timeout; CreateTrendingTables installs it on the
            // shared db before adding tables.
            return string.Format("Data Source={0};Initial Catalog={1};" +
                "Integrated Security=true;MultipleActiveResultSets=True;Connection Timeout=60;",
                _dbServerInfo, _databaseName);
        }

        /******************** Utility functions ********************/
        protected void Initialize()
        {
            // Data and log files share one directory; with a local server and trending directory
            // D:\Trend this gives D:\Trend\IC_TREND120.MDF and D:\Trend\IC_TREND120_LOG.LDF.
            _dbFilePath = Path.Combine(GetDataFileDir(), "IC_TREND120.MDF");
            _dbLogFilePath = Path.Combine(GetDataFileDir(), "IC_TREND120_LOG.LDF");
        }

        /// <summary>
        /// Creates new data and log files, applies database options and builds the tables. It
        /// returns true only if all three steps finish without an exception; every step shares the
        /// try block, so a failure in table creation also yields false.
        /// </summary>
        public bool CreateDatabase()
        {
            // NOTE: In order to CREATE DATABASE command by ExecuteNonQuery(), need to go through option 
            //       where the master database can be on the loval or remote SQLServer.

            // set the default database to the master database
            db.connectionString = string.Format("Data Source={0};Initial Catalog=MASTER;Integrated " +
                    "Security=True;Connection Timeout=60", _dbServerInfo);

            try
            {
                // The connection is made against master, since the target database may not exist
                // yet. It stays in use for ConfigureDatabase, whose statements name the database
                // explicitly and so do not depend on the current catalog.
                using (DbConnection connection = db.CreateConnection())
                {
                    using (DbCommand command = db.CreateCommand(GetCreateDatabaseCommandText(), connection))
                    {
                        // Because of the DB_ID guard, an existing database makes this statement a
                        // no-op rather than an error, and the options and tables below are still
                        // applied to it.
                        command.ExecuteNonQuery();
                    }

                    // set extra options.
                    ConfigureDatabase(connection);

                    // Create the trending tables.
                    CreateTrendingTables();
                }
            }
            catch (Exception ex)
            {
                // Any other failure returns false. When the name already exists, it falls back to
                // attaching.
                if (ex.Message.Contains("it already exists"))
                {
                    // Attaching reuses the files at _dbFilePath and _dbLogFilePath, and its result
                    // becomes this method's result; it never calls back into CreateDatabase, so
                    // the two cannot loop.
                    return CreateDatabaseUsingAttachDB();
                }
                return false;
            }

            // By this point CreateTrendingTables has replaced the shared connectionString with the
            // target-database one, and that value stays on db for later callers.
            return true;
        }

        /// <summary>
        /// Registers the existing data and log files as the database through master, returning
        /// false on any exception and true otherwise. Unlike CreateDatabase it applies no options
        /// and builds no tables, so the attached files supply the schema.
        /// </summary>
        public bool CreateDatabaseUsingAttachDB()
        {
            // NOTE: In order to CREATE DATABASE command by ExecuteNonQuery(), need to go through option 
            //       where the master database can be on the loval or remote SQLServer.

            // set the default database to the master database
            db.connectionString = string.Format("Data Source={0};Initial Catalog=MASTER;Integrated " +
                    "Security=True;Connection Timeout=60", _dbServerInfo);

            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    using (DbCommand command = db.CreateCommand(GetCreateDatabaseForAttachCommandText(), connection))
                    {
                        // With the DB_ID guard, a database that is already present makes this
                        // statement do nothing, and the method still returns true.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        protected string GetLogFileDir()
        {
            // Log files go to the same directory as data files.
            return GetDataFileDir();
        }

        protected string GetDataFileDir()
        {
            // File paths in CREATE DATABASE are resolved by the server, so for a remote server the
            // directory comes from db. For a local server, the caller-supplied trending directory
            // is used as is.
            if (db.IsRemoteSQLServer(_dbServerInfo))
            {
                return db.GetDataFileDir(_dbServerInfo);
            }
            else
            {
                return _trendingDir;
            }
        }

        protected static string EscapeLiteral(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. a'b
            // becomes a''b; null is returned unchanged, and string.Format then renders it as empty
            // text.
            return value == null ? value : value.Replace("'", "''");
        }

        protected static string EscapeIdentifier(string value)
        {
            // Doubles each closing bracket so the value can sit inside square brackets, e.g. x]y
            // becomes x]]y; opening brackets need no escaping there.
            return value == null ? value : value.Replace("]", "]]");
        }

        protected string GetCreateDatabaseCommandText()
        {
            // Placeholders 0 to 2 are escaped literals: the name for DB_ID and the logical file
            // names, then the two paths. Placeholder 3 is the bracketed name. For a name Trend,
            // the logical files are Trend and Trend_Log, starting at 5120 KB data and 1024 KB log,
            // each growing by 10% with no size cap.
            return string.Format("IF DB_ID('{0}') IS NULL \n" +
                "CREATE DATABASE [{3}] CONTAINMENT = NONE ON PRIMARY(" +
                "NAME = N'{0}', FILENAME = '{1}', SIZE = 5120KB, MAXSIZE = UNLIMITED, FILEGROWTH = 10%) \n" +
                "LOG ON \n" +
                "(NAME = N'{0}_Log', FILENAME = '{2}', SIZE = 1024KB , MAXSIZE = UNLIMITED, FILEGROWTH = 10%)",
                EscapeLiteral(_databaseName), EscapeLiteral(_dbFilePath), EscapeLiteral(_dbLogFilePath),
                EscapeIdentifier(_databaseName));
        }

        protected string GetCreateDatabaseForAttachCommandText()
        {
            // Uses the same guard and placeholders as the create script, but FOR ATTACH lists only
            // the physical files, so sizes and logical names come from the files themselves.
            return string.Format("IF DB_ID('{0}') IS NULL CREATE DATABASE [{3}] " +
                "ON(FILENAME = '{1}'), (FILENAME = '{2}') FOR ATTACH",
                EscapeLiteral(_databaseName), EscapeLiteral(_dbFilePath), EscapeLiteral(_dbLogFilePath),
                EscapeIdentifier(_databaseName));
        }

        /******************** Create DB tables ********************/
        public void CreateTrendingTables()
        {
            // set core connection.
            db.connectionString = CreateConnectionString();

            // Unlike the create methods, this connection targets the trending database, so the
            // unqualified dbo table names in the script land in it.
            using (DbConnection connection = db.CreateConnection())
            {
                CreateTrendingDataTables(connection);
            }
        }

        /// <summary>
        /// Static and driven by the given connection, so it can run on any connection already
        /// pointed at the trending database; this method itself does not set the shared
        /// connectionString.
        /// </summary>
        public static void CreateTrendingDataTables(DbConnection connection)
        {
            // One script creates seven tables (TrendData, TrendDirCosts, TrendDirMH, Trending,
            // TrendQty1, TrendQty2, TrendSpec), separated by GO lines. The tables declare no keys
            // or indexes, and CREATE TABLE has no existence check. string.Format is called without
            // arguments, so any brace added to this text must be doubled or formatting throws
            // FormatException.
            string sql_script = string.Format("/****** Object:  Table [dbo].[TrendData]    Script Date: 3/12/2020 7:55:29 AM ******/\r\n" +
                @"                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendData](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [EstTime] [nvarchar](25) NULL,
	                [ProjLoc] [nvarchar](35) NULL,
	                [ProjPrep] [nvarchar](35) NULL,
	                [ProjCurr] [nvarchar](15) NULL,
	                [SysVer] [nvarchar](25) NULL,
	                [TIC] [float] NULL,
	                [INDCost] [float] NULL,
	                [TDC] [float] NULL,
	                [TDMH] [float] NULL,
	                [TDM] [float] NULL,
	                [EQCost] [float] NULL,
	                [ICEquipCnt] [float] NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[TrendDirCosts]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendDirCosts](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [EQTot] [float] NULL,
	                [PIPTot] [float] NULL,
	                [CIVTot] [float] NULL,
	                [STLTot] [float] NULL,
	                [INSTTot] [float] NULL,
	                [ELCTot] [float] NULL,
	                [INSLTot] [float] NULL,
	                [PNTTot] [float] NULL,
	                [TDC] [float] NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[TrendDirMH]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendDirMH](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [EQMH] [float] NULL,
	                [PIPMH] [float] NULL,
	                [CIVMH] [float] NULL,
	                [STLMH] [float] NULL,
	                [INSTMH] [float] NULL,
	                [ELCTMH] [float] NULL,
	                [INSLMH] [float] NULL,
	                [PNTMH] [float] NULL,
	                [TDMH] [float] NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[Trending]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[Trending](
	                [Id] [int] NOT NULL,
	                [UserID] [nvarchar](255) NOT NULL,
	                [TimeStamp] [smalldatetime] NOT NULL,
	                [Account] [nvarchar](255) NOT NULL,
	                [MH] [int] NOT NULL,
	                [Labor Cost] [int] NOT NULL,
	                [Matl Cost] [int] NULL,
	                [Total Cost] [int] NULL,
	                [Kbase RunTime] [nvarchar](50) NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[TrendQty1]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendQty1](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [ICEquipCnt] [int] NULL,
	                [UGPipeQty] [float] NULL,
	                [AGPipeQty] [float] NULL,
	                [PipeUnits] [nvarchar](10) NULL,
	                [PilingQty] [int] NULL,
	                [ConcQty] [float] NULL,
	                [ConcUnits] [nvarchar](10) NULL,
	                [GroutQty] [float] NULL,
	                [SteelQty] [float] NULL,
	                [SteelUnits] [nvarchar](10) NULL,
	                [InstQty] [int] NULL,
	                [UGElecQty] [float] NULL,
	                [AGElecQty] [float] NULL,
	                [ElecUnits] [nvarchar](10) NULL,
	                [PipeInslQty] [float] NULL,
	                [PipeInslUnits] [nvarchar](10) NULL,
	                [EQInslQty] [float] NULL,
	                [EQInslUnits] [nvarchar](10) NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[TrendQty2]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendQty2](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [AvgAG] [real] NULL,
	                [AvgCS] [real] NULL,
	                [FieldInstQty] [int] NULL,
	                [CtrlInstQty] [int] NULL,
	                [InstWireQty] [float] NULL,
	                [InstCondQty] [float] NULL,
	                [InstTrayQty] [float] NULL,
	                [UGElecCondQty] [float] NULL,
	                [AGElecCondQty] [float] NULL,
	                [AGElecTrayQty] [float] NULL,
	                [EQFPRQty] [float] NULL,
	                [EQFPRUnits] [nvarchar](10) NULL,
	                [STLFPRQty] [float] NULL,
	                [STLFPRUnits] [nvarchar](10) NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[TrendSpec]    Script Date: 3/12/2020 7:55:29 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[TrendSpec](
	                [ID] [int] NOT NULL,
	                [ProjName] [nvarchar](255) NULL,
	                [ScenarioName] [nvarchar](250) NULL,
	                [ProjDesc] [nvarchar](255) NULL,
	                [ProjLoc] [nvarchar](50) NULL,
	                [ProdDesc] [nvarchar](50) NULL,
	                [ProdLicensor] [nvarchar](255) NULL,
	                [ProdCapy] [int] NULL,
	                [ProjCapyUnit] [nvarchar](50) NULL,
	                [ProjDefCurr] [nvarchar](50) NULL,
	                [ProjRepCurr] [nvarchar](255) NULL,
	                [CurrExchRate] [int] NULL
                ) ON [PRIMARY]
                ");

            // The text is passed with its GO lines intact; GO is a client-side batch separator
            // rather than a T-SQL statement, which matters to whatever executes this text.
            db.CreateTableAndInsertValues(sql_script, connection);
        }

        /// <summary>
        /// Sets compatibility level 120 and enables full-text indexing only where the server
        /// reports it installed. It then fixes default and database options such as AUTO_CLOSE ON
        /// and RECOVERY SIMPLE, ending with READ_WRITE.
        /// </summary>
        public void ConfigureDatabase(DbConnection connection)
        {
            // The name appears only as the bracketed identifier in placeholder 0, escaped once and
            // reused in every statement, and the full-text procedure is called by its three-part
            // name, so the script works from a connection whose current catalog is master. Literal
            // braces added here must be doubled for string.Format.
            string sql_script = string.Format(
                @"ALTER DATABASE [{0}] SET COMPATIBILITY_LEVEL = 120
                            GO
                            IF(1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))
                            begin
                            EXEC [{0}].[dbo].[sp_fulltext_database] @action = 'enable'
                            end
                            GO
                            ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF
                            GO
                            ALTER DATABASE [{0}] SET ANSI_NULLS OFF
                            GO
                            ALTER DATABASE [{0}] SET ANSI_PADDING OFF
                            GO
                            ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF
                            GO
                            ALTER DATABASE [{0}] SET ARITHABORT OFF
                            GO
                            ALTER DATABASE [{0}] SET AUTO_CLOSE ON
                            GO
                            ALTER DATABASE [{0}] SET AUTO_SHRINK OFF
                            GO
                            ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON
                            GO
                            ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF
                            GO
                            ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL
                            GO
                            ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF
                            GO
                            ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF
                            GO
                            ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF
                            GO
                            ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF
                            GO
                            ALTER DATABASE [{0}] SET DISABLE_BROKER
                            GO
                            ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF
                            GO
                            ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF
                            GO
                            ALTER DATABASE [{0}] SET TRUSTWORTHY OFF
                            GO
                            ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF
                            GO
                            ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE
                            GO
                            ALTER DATABASE [{0}] SET READ_COMMITTED_SNAPSHOT OFF
                            GO
                            ALTER DATABASE [{0}] SET HONOR_BROKER_PRIORITY OFF
                            GO
                            ALTER DATABASE [{0}] SET RECOVERY SIMPLE
                            GO
                            ALTER DATABASE [{0}] SET  MULTI_USER
                            GO
                            ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM
                            GO
                            ALTER DATABASE [{0}] SET DB_CHAINING OFF
                            GO
                            ALTER DATABASE [{0}] SET FILESTREAM(NON_TRANSACTED_ACCESS = OFF)
                            GO
                            ALTER DATABASE [{0}] SET TARGET_RECOVERY_TIME = 0 SECONDS
                            GO
                            ALTER DATABASE [{0}] SET DELAYED_DURABILITY = DISABLED
                            GO
                            ALTER DATABASE [{0}] SET  READ_WRITE", EscapeIdentifier(_databaseName));

            // Runs on the caller's connection; CreateDatabase passes its master connection here,
            // before the trend tables exist.
            db.AlterDatabase(sql_script, connection);
        }
    }
}
