using System;
using System.IO;
using DatabaseCommon;
using RaltaBex.DatabaseInfo;
using Xunit;

namespace RaltaBex.Tests
{
    public class DatabaseInfoTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder and
        /// DBINFO.TXT file, and Dispose removes the folder with its contents.
        /// </summary>
        private readonly string _projectPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DatabaseInfoTests()
        {
            Directory.CreateDirectory(_projectPath);
        }

        public void Dispose()
        {
            Directory.Delete(_projectPath, true);
        }

        [Fact]
        public void WindowShowsTheProjectsDatabaseInformation()
        {
            // The file stores the data and log names without extensions; the view model must add
            // .mdf and .ldf.
            File.WriteAllText(Path.Combine(_projectPath, "DBINFO.TXT"),
                "<DbInfo><Server><Info>(LocalDB)\\MSSQLLocalDB_EEV12</Info><Location>LOCAL</Location><Version>13.0</Version><Port>1433</Port></Server>" +
                "<Database><Name>PLANT_BASE</Name><DataFileName>PLANT_BASE</DataFileName><LogFileName>PLANT_BASE_LOG</LogFileName></Database></DbInfo>");
            DatabaseInfoWindowViewModel viewModel = new DatabaseInfoWindowViewModel(_projectPath);

            Assert.Equal("PLANT_BASE", viewModel.Name);
            Assert.Equal("13.0", viewModel.Version);
            Assert.Equal("(LocalDB)\\MSSQLLocalDB_EEV12", viewModel.Server);
            Assert.Equal("1433", viewModel.PortNumber);
            Assert.Equal("LOCAL", viewModel.Location);
            Assert.Equal("PLANT_BASE.mdf", viewModel.DataFileName);
            Assert.Equal("PLANT_BASE_LOG.ldf", viewModel.LogFileName);

            // The view model built before this change must report the new data file name, and Name
            // must stay as it was.
            new DbInfo(_projectPath).ReplaceValueInXML("DataFileName", "4F2A", "Database");
            Assert.Equal("4F2A.mdf", viewModel.DataFileName);
            Assert.Equal("PLANT_BASE", viewModel.Name);
        }

        [Fact]
        public void MissingInformationFileGivesEmptyValues()
        {
            // With no DBINFO.TXT, every value is empty, yet DataFileName still carries its
            // extension.
            DatabaseInfoWindowViewModel viewModel = new DatabaseInfoWindowViewModel(_projectPath);

            Assert.Equal(string.Empty, viewModel.Name);
            Assert.Equal(string.Empty, viewModel.Location);
            Assert.Equal(".mdf", viewModel.DataFileName);
        }
    }
}
