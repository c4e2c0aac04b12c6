/*
 * Creates or attaches a SQL Server user database, then configures it and fills it with a fixed set
 * of tables and seed rows. The constructor stores the server, directory and database name and
 * works out the data and log file paths, which depend on whether the server is remote.
 * BuildDatabase tries three things in order: use an existing database, attach existing files, or
 * create a new database from scratch. A fresh creation runs on a connection to master, applies
 * database settings, and then opens a second connection to the new database to build the tables.
 * All SQL goes through one static Db helper whose connectionString each step overwrites before it
 * opens a connection.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Windows;
using AspenTech.StrongNameSigned;

namespace DatabaseCommon
{
   public class Icarus_UserBuilder
   {
      /// <summary>
      /// Directory for the data and log files when the server is local; for a remote server
      /// GetDataFileDir ignores it and asks the server instead.
      /// </summary>
      protected string _databaseDir;
      protected string _databaseName;

      /// <summary>
      /// Full paths of the primary data file and the log file, set once by Initialize. Both create
      /// and attach commands use them, so they must be set before either command is built.
      /// </summary>
      protected string _dbFilePath;
      protected string _dbLogFilePath;
      /// <summary>
      /// Server name as given by the caller; it becomes the Data Source of every connection string
      /// and is passed to the Db helpers.
      /// </summary>
      protected string _dbServerInfo;
      protected string _dbServerVersion;

      /// <summary>
      /// One helper shared by every instance. CreateDatabase, CreateDatabaseUsingAttachDB and
      /// CreateIcarus_UserTables each set its connectionString just before calling
      /// CreateConnection, so calls from different instances or threads must not interleave.
      /// </summary>
      static readonly Db db = new Db(null);
      /// <summary>
      /// Initialize runs last because it reads _dbServerInfo and _databaseDir through
      /// GetDataFileDir, so the fields have to be set first; building an instance therefore already
      /// calls into the Db helper.
      /// </summary>
      public Icarus_UserBuilder(string dbServer, string databaseDir, string databaseName)
      {
         _dbServerInfo = dbServer;
         _databaseDir = databaseDir;
         _databaseName = databaseName;

         Initialize();
      }

      /// <summary>
      /// Returns true as soon as one step succeeds. If the database already exists, nothing is
      /// created, configured or seeded. An attach that succeeds also skips ConfigureDatabase and
      /// the table script, so an attached database keeps whatever settings and tables its files
      /// hold. Only the final CreateDatabase path builds tables.
      /// </summary>
      public bool BuildDatabase()
      {
         bool bSuccess = false;

         if (db.CheckDatabaseExists(_dbServerInfo, _databaseName))
         {
            bSuccess = true;
         }
         else if (CreateDatabaseUsingAttachDB())   // try AttachDB method first, in case databases already exist
         {
            bSuccess = true;
         }
         else
         {
            bSuccess = CreateDatabase();
         }

         return bSuccess;
      }

      public bool CheckIfFilesExists(string fileName)
      {
         return true;
      }

      /// <summary>
      /// Unlike the master strings, this one targets the new database as Initial Catalog and turns
      /// on MultipleActiveResultSets. CreateIcarus_UserTables uses it for the table script.
      /// </summary>
      protected string CreateConnectionString()
      {
         
         return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=true;MultipleActiveResultSets=True;Connection Timeout=60;",
            _dbServerInfo, _databaseName);
      }

      /// <summary>
      /// Both file names are fixed, whatever _databaseName is, so two builders that point at the
      /// same directory with different database names resolve to the same pair of files.
      /// </summary>
      protected void Initialize()
      {
         _dbFilePath = System.IO.Path.Combine(GetDataFileDir(), "Icarus_User120.MDF");
         _dbLogFilePath = System.IO.Path.Combine(GetDataFileDir(), "Icarus_User120_LOG.LDF");
      }

      /// <summary>
      /// The order matters. The database is created and configured on a master connection, and only
      /// then does CreateIcarus_UserTables switch the shared connection string to the new database.
      /// Any exception from the create, the configuration or the table script lands in the catch
      /// below.
      /// </summary>
      public bool CreateDatabase()
      {
         // use existing connection from master to create database
         db.connectionString = string.Format("Data Source={0};Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60",
            _dbServerInfo);

         try
         {
            // ConfigureDatabase reuses this master connection; its statements name the database
            // explicitly, so they do not need the new database as the current catalog.
            using (DbConnection connection = db.CreateConnection())
            {
               using (DbCommand cmd = db.CreateCommand(GetCreateDatabaseCommandText(), connection))
               {
                  cmd.ExecuteNonQuery();
               }

               ConfigureDatabase(connection);

               // This replaces db.connectionString while the master connection is still open
               // inside this using block; it opens its own connection to the new database.
               CreateIcarus_UserTables();
            }
         }
         catch (Exception ex)
         {
            // In this situation we'll use the attach method to allow us to customize file locations
            if (ex.Message.Contains("it already exists"))
            {
               // Only a failure whose message contains "it already exists" falls back to attach;
               // any other failure returns false.
               return CreateDatabaseUsingAttachDB();
            }
            return false;
         }

         return true;
      }

      /// <summary>
      /// Attaches the existing .MDF and .LDF files at the paths set by Initialize. Any exception,
      /// such as missing files, ends in false, which lets BuildDatabase go on to CreateDatabase.
      /// </summary>
      public bool CreateDatabaseUsingAttachDB()
      {
         // use existing connection from master to create database
         db.connectionString = string.Format("Data Source={0};Initial Catalog=MASTER;Integrated Security=True;Connection Timeout=60",
            _dbServerInfo);

         try
         {
            using (DbConnection connection = db.CreateConnection())
            {
               using (DbCommand cmd = db.CreateCommand(GetCreateDatabaseForAttachCommandText(), connection))
               {
                  cmd.ExecuteNonQuery();
               }
            }
         }
         catch (Exception ex)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Log files go in the same directory as data files; Initialize builds both paths from
      /// GetDataFileDir directly.
      /// </summary>
      protected string GetLogFileDir()
      {
         return GetDataFileDir();
      }

      /// <summary>
      /// For a remote server the directory is asked from the server, because a path on this machine
      /// would mean nothing to it. Otherwise the caller's directory is used as given.
      /// </summary>
      protected string GetDataFileDir()
      {
         if (db.IsRemoteSQLServer(_dbServerInfo))
         {
            return db.GetDataFileDir(_dbServerInfo);
         }

         return _databaseDir;
      }

      /// <summary>
      /// Doubles single quotes so the value can sit inside a T-SQL string literal. For example,
      /// O'Neil becomes O''Neil, and '{3}' then reads back as O'Neil. A null input stays null, and
      /// string.Format writes it as empty text.
      /// </summary>
      private static string QuoteLiteral(string value)
      {
         return value?.Replace("'", "''");
      }

      /// <summary>
      /// Doubles closing brackets so the value can sit inside a [bracketed] T-SQL identifier. For
      /// example, a]b becomes a]]b, which [{0}] turns into [a]]b], naming a]b.
      /// </summary>
      private static string QuoteName(string value)
      {
         return value?.Replace("]", "]]");
      }

      /// <summary>
      /// The database name appears in three places. It is a bracketed identifier in {0}, and a
      /// quoted literal in {3} for the DB_ID guard and the logical file names. A name of
      /// Icarus_User gives logical files Icarus_User and Icarus_User_Log. The DB_ID guard turns the
      /// command into a no-op when the name is already registered. The data file starts at 13568KB
      /// and grows by 10%, so its first growth adds about 1357KB.
      /// </summary>
      protected string GetCreateDatabaseCommandText()
      {
         string cmdText = string.Format(
            "IF DB_ID('{3}') IS NULL \n" +
            "CREATE DATABASE [{0}] CONTAINMENT = NONE ON PRIMARY" +
                  "(NAME = N'{3}', FILENAME = '{1}', SIZE = 13568KB, MAXSIZE = UNLIMITED, FILEGROWTH = 10%) \n" +
            "LOG ON \n" +
                  "(NAME = N'{3}_Log', FILENAME = '{2}', SIZE = 1024KB , MAXSIZE = UNLIMITED, FILEGROWTH = 10%)"
            , QuoteName(_databaseName)
            , QuoteLiteral(_dbFilePath)
            , QuoteLiteral(_dbLogFilePath)
            , QuoteLiteral(_databaseName));
         return cmdText;
      }

      /// <summary>
      /// Same guard and quoting as GetCreateDatabaseCommandText, but it gives only the two physical
      /// paths and no logical names or sizes; FOR ATTACH takes those from the files themselves.
      /// </summary>
      protected string GetCreateDatabaseForAttachCommandText()
      {
         string cmdText = string.Format(
            "IF DB_ID('{3}') IS NULL " +
                  "CREATE DATABASE [{0}] " +
                  "ON" +
                        "(FILENAME = '{1}'), " +
                        "(FILENAME = '{2}') " +
                  "FOR ATTACH"
               , QuoteName(_databaseName)
               , QuoteLiteral(_dbFilePath)
               , QuoteLiteral(_dbLogFilePath)
               , QuoteLiteral(_databaseName));

         return cmdText;
      }

      /// <summary>
      /// Points the shared helper at the new database before opening the connection, so the
      /// unqualified [dbo] table names in the script land there and not in master.
      /// </summary>
      public void CreateIcarus_UserTables()
      {
         // use Icarus_User connection to create tables
         db.connectionString = CreateConnectionString();

         using (DbConnection connection = db.CreateConnection())
         {
            CreateUserTables(connection);
         }
      }

      /// <summary>
      /// The batch is separated by GO lines and passed whole to CreateTableAndInsertValues. The
      /// CREATE TABLE statements have no existence guard, so the script expects an empty database.
      /// Seed rows link by name: the Stored Reports row with ID 9999 lists [TestUoDUpdate] in
      /// SubQueries, which is the Name of Stored Queries row 9997 or 9998's sibling with ID 9998.
      /// </summary>
      private void CreateUserTables(DbConnection connection)
      {
         // The string is interpolated but has no holes, so any literal brace added to the SQL
         // would have to be doubled.
         string queryString = $@"
                /****** Object:  Table [dbo].[LstSkipMsg]    Script Date: 3/11/2020 8:30:11 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[LstSkipMsg](
	                [Name] [nvarchar](50) NOT NULL,
	                [Option] [int] NULL
                ) ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[LstUDQ]    Script Date: 3/11/2020 8:30:11 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[LstUDQ](
	                [ID] [nvarchar](10) NOT NULL,
	                [Src_Qry] [nvarchar](255) NOT NULL,
	                [Src_Qry_Type] [nvarchar](255) NULL,
	                [Tbl_Name] [nvarchar](255) NULL,
	                [Comments] [nvarchar](max) NULL
                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[Stored Queries]    Script Date: 3/11/2020 8:30:11 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[Stored Queries](
	                [ID] [nvarchar](255) NOT NULL,
	                [Name] [nvarchar](255) NULL,
	                [Generate] [bit] NULL,
	                [TreeView1] [nvarchar](255) NULL,
	                [Prompt] [nvarchar](255) NULL,
	                [KbaseFlag] [nvarchar](255) NULL,
	                [UserGroupNo] [nvarchar](255) NULL,
	                [ImportType] [nvarchar](50) NULL,
	                [LicMgrGroupNo] [nvarchar](255) NULL,
	                [BaseRT] [nvarchar](255) NULL,
	                [SQLStr] [nvarchar](max) NULL,
	                [fStr] [nvarchar](255) NULL,
	                [Lev_1] [nvarchar](255) NULL,
	                [Lev_2] [nvarchar](255) NULL,
	                [Lev_3] [nvarchar](255) NULL,
	                [Lev_4] [nvarchar](255) NULL,
	                [Lev_5] [nvarchar](255) NULL
                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[Stored Reports]    Script Date: 3/11/2020 8:30:11 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[Stored Reports](
	                [ID] [float] NOT NULL,
	                [Name] [nvarchar](100) NULL,
	                [TreeView1] [nvarchar](255) NULL,
	                [Prompt] [nvarchar](255) NULL,
	                [KbaseFlag] [nvarchar](50) NULL,
	                [UserGroupNo] [nvarchar](50) NULL,
	                [ImportType] [nvarchar](50) NULL,
	                [LicMgrGroupNo] [nvarchar](50) NULL,
	                [BaseRT] [nvarchar](50) NULL,
	                [Type] [nvarchar](50) NULL,
	                [TemplName] [nvarchar](50) NULL,
	                [SheetName] [nvarchar](50) NULL,
	                [SubQueries] [nvarchar](max) NULL,
	                [PostProcedure] [nvarchar](50) NULL,
	                [Executable] [nvarchar](50) NULL,
	                [Name-Lev1] [nvarchar](100) NULL,
	                [Name-Lev2] [nvarchar](100) NULL,
	                [Name-Lev3] [nvarchar](100) NULL,
	                [Name-Lev4] [nvarchar](100) NULL,
	                [Name-Lev5] [nvarchar](100) NULL,
	                [AutoFilter] [bit] NULL,
	                [MultiSheetID] [nvarchar](128) NULL,
	                [PreRunQueries] [nvarchar](max) NULL,
	                [PostRunQueries] [nvarchar](max) NULL
                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]

                GO
                /****** Object:  Table [dbo].[UserTable1]    Script Date: 3/11/2020 8:30:11 AM ******/
                SET ANSI_NULLS ON
                GO
                SET QUOTED_IDENTIFIER ON
                GO
                CREATE TABLE [dbo].[UserTable1](
	                [xxx] [nvarchar](50) NULL,
	                [yyy] [nvarchar](50) NULL
                ) ON [PRIMARY]

                GO
                INSERT [dbo].[LstUDQ] ([ID], [Src_Qry], [Src_Qry_Type], [Tbl_Name], [Comments]) VALUES (N'ID_999900', N'TestStdUpdate', N'Update', N'Qsum', N'')
                INSERT [dbo].[Stored Queries] ([ID], [Name], [Generate], [TreeView1], [Prompt], [KbaseFlag], [UserGroupNo], [ImportType], [LicMgrGroupNo], [BaseRT], [SQLStr], [fStr], [Lev_1], [Lev_2], [Lev_3], [Lev_4], [Lev_5]) VALUES (N'9997', N'TestUoDQuerry', 0, N'Full Import_Examples_Custom Management report', N'This is an example of custom Management report.', N'2,3,A,B,E,F,M,N,Q', N'0,2,3,4,5,6', N'Full', N'', N'', N'SELECT QSum.ICACOA, IIF(KEYQUANTTYPE>0, QSum.QUANT, NULL) AS KEYQUANT FROM QSum WHERE (((QSum.ICACOA)=311)) ', N'[#,##0],', N'', N'', N'', N'', N'')
                INSERT [dbo].[Stored Queries] ([ID], [Name], [Generate], [TreeView1], [Prompt], [KbaseFlag], [UserGroupNo], [ImportType], [LicMgrGroupNo], [BaseRT], [SQLStr], [fStr], [Lev_1], [Lev_2], [Lev_3], [Lev_4], [Lev_5]) VALUES (N'9998', N'TestUoDUpdate', 0, N'', N'', N'2,3,A,B,E,F,M,N,Q', N'0,2,3,4,5,6', N'Full', N'', N'', N'UPDATE QSum SET QSum.QUANT = [QSum].[QUANT]/1.1 WHERE (((QSum.ICACOA)=311) AND KEYQUANTTYPE>0)', N'', N'', N'', N'', N'', N'')
                INSERT [dbo].[Stored Queries] ([ID], [Name], [Generate], [TreeView1], [Prompt], [KbaseFlag], [UserGroupNo], [ImportType], [LicMgrGroupNo], [BaseRT], [SQLStr], [fStr], [Lev_1], [Lev_2], [Lev_3], [Lev_4], [Lev_5]) VALUES (N'9999', N'TestStdUpdate', 0, N'', N'', N'2,3,A,B,E,F,M,N,Q', N'0,2,3,4,5,6', N'Full', N'', N'', N'UPDATE QSum SET QSum.QUANT = [QSum].[QUANT]*2 WHERE (((QSum.COA)=-1) AND KEYQUANTTYPE>0)', N'', N'', N'', N'', N'', N'')
                INSERT [dbo].[Stored Reports] ([ID], [Name], [TreeView1], [Prompt], [KbaseFlag], [UserGroupNo], [ImportType], [LicMgrGroupNo], [BaseRT], [Type], [TemplName], [SheetName], [SubQueries], [PostProcedure], [Executable], [Name-Lev1], [Name-Lev2], [Name-Lev3], [Name-Lev4], [Name-Lev5], [AutoFilter], [MultiSheetID], [PreRunQueries], [PostRunQueries]) VALUES (9999, N'Uod Test', N'Full Import_Examples_U O D Example', N'UOD Example. WARNING: running this query divides KEYQUANT field of QSUM table by 1.1 for all rows with ICACOA=311.', N'2,3,A,B,E,F,I,M,N,Q', N'0,2,3,4,5,6,9', N'Full', N'', N'', N'Uod', N'', N'', N'[TestUoDUpdate]', N'', N'', N'Full Import_', N'Examples_', N'U O D Example', N'', N'', 0, N'', N'', N'')
                INSERT [dbo].[UserTable1] ([xxx], [yyy]) VALUES (N'a', N'b')
                INSERT [dbo].[UserTable1] ([xxx], [yyy]) VALUES (N'c', N'd')
                ";
         // The connection passed in belongs to the new database, opened by
         // CreateIcarus_UserTables.
         db.CreateTableAndInsertValues(queryString, connection);
      }

      /// <summary>
      /// Runs on the master connection from CreateDatabase; every statement names the database
      /// through the bracketed {0}, and the full-text call is qualified as [{0}].[dbo]. The lines
      /// are separated by GO and handed together to AlterDatabase. Among the settings, AUTO_CLOSE
      /// is ON and RECOVERY is SIMPLE, and the script ends with READ_WRITE.
      /// </summary>
      public void ConfigureDatabase(DbConnection connection)
      {
         string queryString = string.Format(
            "ALTER DATABASE [{0}] SET COMPATIBILITY_LEVEL = 120\r\n" +
                            "                            GO\r\n" +
                            "                            IF(1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))\r\n" +
                            "                            begin\r\n" +
                            "                            EXEC [{0}].[dbo].[sp_fulltext_database] @action = 'enable'\r\n" +
                            "                            end\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ANSI_NULLS OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ANSI_PADDING OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ARITHABORT OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET AUTO_CLOSE ON\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET AUTO_SHRINK OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET DISABLE_BROKER\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET TRUSTWORTHY OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET READ_COMMITTED_SNAPSHOT OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET HONOR_BROKER_PRIORITY OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET RECOVERY SIMPLE\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET  MULTI_USER\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET DB_CHAINING OFF\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET FILESTREAM(NON_TRANSACTED_ACCESS = OFF)\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET TARGET_RECOVERY_TIME = 0 SECONDS\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET DELAYED_DURABILITY = DISABLED\r\n" +
                            "                            GO\r\n" +
                            "                            ALTER DATABASE [{0}] SET  READ_WRITE"
            , QuoteName(_databaseName));
         db.AlterDatabase(queryString, connection);
      }
   }
}
