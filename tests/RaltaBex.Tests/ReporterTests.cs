/*
 * xUnit tests of the reporter's tree, saved-selection, recent-report and registry code, each run
 * in its own temporary project folder made in the constructor and removed in Dispose. BuildTree
 * turns ID/path/prompt rows into TreeViewModel roots through StandardTrie. Those trees feed tick
 * propagation checks and Reporter.xml files read back by AutoRunReports.GetSavedReportsList. The
 * MRUFileList singleton is round-tripped through the folder, and
 * RegistryHelper.CheckRegistryEntries is run against values written under the current user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using RaltaBex.Utility;
using Xunit;

namespace RaltaBex.Tests
{
    public class ReporterTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing files, since xUnit makes a new class
        /// instance for each test.
        /// </summary>
        private readonly string _projectPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ReporterTests()
        {
            Directory.CreateDirectory(_projectPath);
        }

        public void Dispose()
        {
            // Deletes recursively, so Reporter.xml and the saved recent-report list go with the
            // folder.
            Directory.Delete(_projectPath, true);
        }

        // The rows GetReportsCollectionByType reads: ID, TreeView1, PROMPT.
        private static ObservableCollection<TreeViewModel> BuildTree(params string[][] rows)
        {
            StandardTrie tree = new StandardTrie();
            foreach (string[] row in rows)
            {
                tree.Insert(row[0], row[1], row[2]);
            }
            // Only the root's children are returned, so each distinct first path segment becomes
            // one top-level node.
            return tree.GetRoot().Children;
        }

        [Fact]
        public void ReportTreeIsBuiltFromTreeViewPathsAndTicksUpAndDown()
        {
            // Paths split on underscores: 104 repeats 101's path and is expected to be dropped,
            // and 105's empty segment is expected to keep "Lost" out of the tree.
            ObservableCollection<TreeViewModel> roots = BuildTree(
                new[] { "101", "Full Import_Cost_Summary", "Cost summary by area" },
                new[] { "102", "Full Import_Cost_Detail", "" },
                new[] { "103", "Full Import_Schedule", "Schedule" },
                new[] { "104", "Full Import_Cost_Summary", "Ignored" },
                new[] { "105", "Full Import__Lost", "Lost" });

            TreeViewModel root = Assert.Single(roots);
            Assert.Equal(new[] { "Cost", "Schedule" }, root.Children.Select(c => c.Name));
            TreeViewModel cost = root.Children[0];
            TreeViewModel summary = cost.Children[0], detail = cost.Children[1], schedule = root.Children[1];
            Assert.Equal(new[] { "101", "102", "103" }, new[] { summary.Id, detail.Id, schedule.Id });
            // Cost comes from no row, so it is expected to get a generated GUID as its Id.
            Assert.True(Guid.TryParse(cost.Id, out _));
            Assert.Equal("Cost summary by area", summary.Prompt);
            // Row 102 had an empty prompt, so the last path segment is expected as the prompt.
            Assert.Equal("Detail", detail.Prompt);
            Assert.Same(cost, summary.Parent);

            // With one of Cost's two leaves ticked, Cost and the root become indeterminate (null).
            // Ticking the second makes Cost true, and the root turns true only once Schedule is
            // ticked too.
            summary.IsChecked = true;
            Assert.Null(cost.IsChecked);
            Assert.Null(root.IsChecked);
            detail.IsChecked = true;
            Assert.True(cost.IsChecked);
            Assert.Null(root.IsChecked);
            schedule.IsChecked = true;
            Assert.True(root.IsChecked);

            // Unticking the root is expected to push false down to every descendant.
            root.IsChecked = false;
            Assert.All(new[] { cost, summary, detail, schedule }, n => Assert.False(n.IsChecked));
        }

        // As SerializableDictionary.WriteXml writes Reporter.xml for SaveSelectionsCommand; WriteXml
        // itself takes the product from GlobalDataSingleton, whose viewer fields need WPF to load.
        private static void WriteReporterXml(string fileName, Dictionary<string, TreeViewModel> roots)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(string));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TreeViewModel));
            // FileMode.Create truncates, so the second write in the selections test replaces the
            // first file.
            using (Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                // Layout is TreeViewCollection, then ProductName, then one item per root holding
                // key and value elements, each written by XmlSerializer.
                writer.WriteStartElement("TreeViewCollection");
                writer.WriteElementString("ProductName", "ACCE");
                foreach (KeyValuePair<string, TreeViewModel> root in roots)
                {
                    writer.WriteStartElement("item");
                    writer.WriteStartElement("key");
                    keySerializer.Serialize(writer, root.Key);
                    writer.WriteEndElement();
                    writer.WriteStartElement("value");
                    valueSerializer.Serialize(writer, root.Value);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        [Fact]
        public void SavedSelectionsGiveTheTickedReportsOfTheExpandedExcelRoot()
        {
            ObservableCollection<TreeViewModel> excel = BuildTree(
                new[] { "11", "Excel Reports_Cost_Summary", "" },
                new[] { "12", "Excel Reports_Cost_Detail", "" },
                new[] { "13", "Excel Reports_Schedule", "" });
            ObservableCollection<TreeViewModel> standard = BuildTree(new[] { "21", "Standard Reports_Equipment", "" });
            // Ticks the Schedule leaf (13) and the Summary leaf (11) under Cost, leaving Detail
            // unticked.
            excel[0].Children[1].IsChecked = true;
            excel[0].Children[0].Children[0].IsChecked = true;
            excel[0].IsExpanded = true;
            // Standard is ticked and expanded too, yet only Excel's leaves are expected back.
            standard[0].IsChecked = true;
            standard[0].IsExpanded = true;
            Dictionary<string, TreeViewModel> roots = new Dictionary<string, TreeViewModel> { { "Standard", standard[0] }, { "Excel", excel[0] } };
            string fileName = Path.Combine(_projectPath, "Reporter.xml");

            WriteReporterXml(fileName, roots);
            Dictionary<int, KeyValuePair<string, string>> reports = AutoRunReports.GetSavedReportsList(fileName);

            // Results are keyed 0, 1 in tree order, pairing ID with node name.
            Assert.Equal(new[] { 0, 1 }, reports.Keys);
            Assert.Equal(new KeyValuePair<string, string>("11", "Summary"), reports[0]);
            Assert.Equal(new KeyValuePair<string, string>("13", "Schedule"), reports[1]);

            // Collapsing the Excel root is expected to yield no reports at all.
            excel[0].IsExpanded = false;
            WriteReporterXml(fileName, roots);
            Assert.Empty(AutoRunReports.GetSavedReportsList(fileName));
        }

        [Fact]
        public void RecentReportsAreSavedAndReadInTheProjectFolderWithoutDuplicates()
        {
            // The list is a shared instance, so it is cleared before and after to avoid leaking
            // entries between tests.
            MRUFileList list = MRUFileList.GetInstance();
            list.RecentReports.Clear();
            list.Add(@"C:\Out\Costs.xlsx");
            // The repeated Costs entry and Notes.txt are both absent from the expected list.
            list.Add(@"C:\Out\Costs.xlsx");
            list.Add(@"C:\Out\Schedule.PDF");
            list.Add(@"C:\Out\Summary.docx");
            list.Add(@"C:\Out\Notes.txt");
            list.SaveMRUList(_projectPath);
            list.RecentReports.Clear();

            list.ReadMRUList(_projectPath);
            // Re-adding an already listed path is expected to leave order and count unchanged.
            list.Add(@"C:\Out\Schedule.PDF");

            Assert.Equal(new[] { @"C:\Out\Costs.xlsx", @"C:\Out\Schedule.PDF", @"C:\Out\Summary.docx" }, list.RecentReports);
            list.RecentReports.Clear();
        }

        [Fact]
        public void StartNeedsTheThreeInstallFolders()
        {
            const string installDir = @"Software\BelneLia\Aspen Icarus Products\40.0\Reporter\InstallDir";
            bool companyExisted;
            // Records whether the company key existed before, so cleanup removes only what this
            // test may have created.
            using (RegistryKey company = Registry.CurrentUser.OpenSubKey(@"Software\BelneLia"))
                companyExisted = company != null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(installDir))
                {
                    key.SetValue("DatabaseDir", _projectPath);
                    key.SetValue("ExcelTemplateDir", _projectPath);
                    // With two of the three folder values set, the check is expected to fail.
                    Assert.False(RegistryHelper.CheckRegistryEntries());
                    key.SetValue("StadardReportDir", _projectPath);
                }
                Assert.True(RegistryHelper.CheckRegistryEntries());
            }
            finally
            {
                // The false argument stops DeleteSubKeyTree from throwing when the key is already
                // gone.
                Registry.CurrentUser.DeleteSubKeyTree(companyExisted ? installDir : @"Software\BelneLia", false);
            }
        }
    }
}
