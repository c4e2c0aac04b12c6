/*
 * Reads the saved report tree from Reporter.xml in the project folder and opens a modal
 * RunningReportForm for an Excel import of the checked reports. RunExcelReports does nothing when
 * the file is absent. GetSavedReportsList deserializes the tree and walks only the expanded
 * "Excel" entry through the recursive GetSaveReportNamesAndIds. That walk fills one shared
 * dictionary whose keys run 0, 1, 2… in the order reports are found.
 */
using RaltaBex.Global;
using SerializeDictionary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RaltaBex
{
    public class AutoRunReports
    {
        public static void RunExcelReports()
        {
            // ProjectPath is joined by plain concatenation, so it must already end with a path
            // separator for the file to be found.
            string sFileName = GlobalDataSingleton.GetInstance().ProjectPath + "Reporter.xml";
            if (File.Exists(sFileName))
            {
                Dictionary<int, KeyValuePair<string, string >> reportLists = GetSavedReportsList(sFileName);

                var runningReportForm = new RunningReportForm() { ReportLists = reportLists, ReportsImportType = ImportType.Excel };
                runningReportForm.ShowDialog();
            }
        }

        public static Dictionary<int, KeyValuePair<string, string>> GetSavedReportsList(string fileName)
        {
            Dictionary<int, KeyValuePair<string, string>> list = new Dictionary<int, KeyValuePair<string, string>>();
            using (Stream str = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(SerializableDictionary<string, TreeViewModel>));
                if (str.Position > 0)
                {
                    str.Position = 0;
                }

                SerializableDictionary<string, TreeViewModel> treeViewCollection = (SerializableDictionary<string, TreeViewModel>)
                        mySerializer.Deserialize(str);
                
                foreach (KeyValuePair<string, TreeViewModel> kvp in treeViewCollection)
                {
                    // Only the top-level entry keyed "Excel" is walked, and only if it was saved
                    // expanded; any other key, or a collapsed Excel entry, adds nothing.
                    if (kvp.Key != "Excel" || !kvp.Value.IsExpanded) continue;

                    GetSaveReportNamesAndIds(kvp.Value, list);
                }
            }
            return list;
        }

        public static void GetSaveReportNamesAndIds(TreeViewModel treeViewModel, Dictionary<int, KeyValuePair<string, string>> list)
        {
            foreach (TreeViewModel childTmodel in treeViewModel.Children)
            {
                // A node is taken only when IsChecked equals true and its Icon is exactly this
                // image path.
                if (childTmodel.IsChecked == true && childTmodel.Icon == "/Images/Report.ico")
                {
                    // Using the current count as the key numbers entries 0, 1, 2… in depth-first
                    // order; each value pairs the node's Id with its Name.
                    list.Add(list.Count, new KeyValuePair<string, string>(childTmodel.Id, childTmodel.Name));
                }
                // Recursion runs for every child whether or not it matched, so checked reports
                // nested under unchecked nodes are still collected.
                GetSaveReportNamesAndIds(childTmodel, list);
            }
        }
    }

}
