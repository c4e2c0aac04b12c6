using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace RaltaBex.Utility
{
	/// <summary>
	/// Process-wide singleton. GetInstance is not locked, so it should be called only from the UI
	/// thread.
	/// </summary>
	public class MRUFileList
	{
		private static MRUFileList _instance = null;
		private readonly string _filename = "MRUList.xml";
		private ObservableCollection<string> _recentReports = new ObservableCollection<string>();

		private MRUFileList()
		{

		}

		public static MRUFileList GetInstance()
		{
			if (_instance == null)
			{
				_instance = new MRUFileList();
			}
			return _instance;
		}

		public ObservableCollection<string> RecentReports
		{ get { return _recentReports; } private set { } }

		public void Add(string filepath)
		{
            // Duplicates are ignored, with ordinal string comparison.
            if (RecentReports.FirstOrDefault(x => x == filepath) ==  null)
            {
                RecentReports.Add(filepath);
            }
		}

		public void Remove(string filepath)
		{
            if (RecentReports.FirstOrDefault(x => x == filepath) != null)
            {
                RecentReports.Remove(filepath);
            }
		}

		internal void Open(string filepath)
		{
			try
			{
				if (File.Exists(filepath))
				{
                    //File exist, just open it
					Process.Start(filepath);
				}
				else
				{
                    //File do not exist
					string message = string.Format("The report '{0}' cannot be opened. \n\nDo you want to remove the reference(s) to it from the Recent list(s)?", filepath);
					// The entry is removed only after the user confirms.
					if (System.Windows.Forms.MessageBox.Show(message, "Economics Reporter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
					{
                        //remove the item.
						Remove(filepath);
					}
				}
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("The report '{0}' cannot be opened.\n\n{1}", filepath, ex.Message), "Economics Reporter", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Overwrites MRUList.xml in the given folder. A failure part way through closes the file,
		/// which may be left truncated.
		/// </summary>
		internal void SaveMRUList(string filepath)
		{
			using (FileStream stream = new FileStream(Path.Combine(filepath, _filename), FileMode.Create))
			using (XmlWriter writer = XmlWriter.Create(stream))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("MRUList");

				foreach (string report in RecentReports)
				{
					writer.WriteElementString("RecentFileName", report);
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
			}
		}

		internal void ReadMRUList(string filepath)
		{
			// A missing file leaves the list unchanged; loaded entries are appended to what is
			// already there.
			if (!File.Exists(Path.Combine(filepath, _filename)))
				return;

			using (FileStream stream = new FileStream(Path.Combine(filepath, _filename), FileMode.Open, FileAccess.Read))
			using (XmlReader reader = XmlReader.Create(stream))
			{
				string extension = string.Empty;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Text:
							// Every text node is checked, whatever element it sits in. Only paths
							// ending in .pdf, .xlsx, .xlsm, .doc or .docx are kept, in any letter case,
							// and duplicates are not filtered.
							extension = Path.GetExtension(reader.Value).ToLower();
							//Only add if extension are these 
							if (extension == ".pdf" || extension == ".xlsx" || extension == ".xlsm" || extension == ".doc" || extension == ".docx")
								RecentReports.Add(reader.Value);
							break;
					}
				}
			}
		}
	}
}
