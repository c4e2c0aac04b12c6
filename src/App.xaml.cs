/*
 * Runs start-up for a WPF reporting application. It stops unless required registry values exist,
 * copies command-line arguments into the global singleton and loads the recent-report list from
 * the project folder. For run types other than the risk, update and numeric ones, it also claims a
 * per-user named mutex. The run type then picks a path: risk and single-item reports run behind a
 * modal loading form, auto-run and update modes open and close an unshown main window, and project
 * modes show the main window modally. A false result exits with code 1, and the finalizer later
 * saves the recent list and releases the mutex.
 */
using EEHTMLHelp;
using System;
using System.Windows;

namespace RaltaBex
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Created only once a help file is found, then reused for every later help request.
		/// </summary>
		EEHelp _help;

		/// <summary>
		/// Windows are opened inside DoInitialization itself, modally, so by the time it returns
		/// their work is done; only a false result needs handling here.
		/// </summary>
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			//Create mainwindow
			if (!DoInitialization())
			{
				Shutdown(1);
			}
		}

        /// <summary>
        /// Set on each help lookup, even a failed one, and used to build the help URL.
        /// </summary>
        string _strHelpFile = string.Empty;

        public App()
		{
		}

		/// <summary>
		/// Saves the recent-report list into the project folder before giving up the
		/// single-instance mutex, so the list is on disk before another instance can claim the
		/// mutex.
		/// </summary>
		~App()
		{
			Utility.MRUFileList.GetInstance().SaveMRUList(Global.GlobalDataSingleton.GetInstance().ProjectPath);
			Utility.EEMutex.Release();
		}


        /// <summary>
        /// Returns false when required registry values are missing or another instance holds the
        /// mutex; every other path returns true, including reports that only logged an error.
        /// </summary>
        private bool DoInitialization()
        {
            if (Utility.RegistryHelper.CheckRegistryEntries() == false)
                return false;

            Global.GlobalDataSingleton global = Global.GlobalDataSingleton.GetInstance();
            string[] args = Environment.GetCommandLineArgs();
            // Arguments are read only when more than one is given, and never past CommandLineMax.
            // With only the executable path, the global defaults stay in place.
            for (int i = 0; i < args.Length && (i < global.CommandLineMax && args.Length > 1); i++)
            {
                switch (i)
                {
                    case 0:
                        global.ApplicationPath = args[i];
                        // Keeps the executable's folder with its trailing backslash, e.g.
                        // C:\App\Rb.exe gives C:\App\; with no backslash past the first character
                        // the whole argument stays.
                        int iPos = args[i].LastIndexOf("\\");
                        if (iPos > 0)
                        {
                            global.ApplicationPath = args[i].Substring(0, iPos + 1);
                        }
                        break;
                    case 1:
                        // A backslash is appended whatever the argument ends with, so C:\Proj
                        // becomes C:\Proj\ and C:\Proj\ becomes C:\Proj\\.
                        global.ProjectPath = args[i] + "\\";
                        break;
                    case 2:
                        global.RunType = args[i].Trim();
                        break;
                    case 3:
                        global.InputFileType = args[i];
                        break;
                    case 4:
                        global.ImportType = args[i];
                        break;
                    case 5:
                        global.ProductName = args[i];
                        break;
                    case 6:
                        // The seventh argument's text is ignored; its presence alone selects this
                        // database type.
                        global.DatabaseType = "SQLSERVER";
                        break;
                }
            }

            // Runs after argument parsing so the list comes from the project folder given on the
            // command line, or from the global default when none was given.
            Utility.MRUFileList.GetInstance().ReadMRUList(global.ProjectPath);

            // The name joins machine, user, project and scenario and is lowercased, so two starts
            // differing only in letter case still collide.
            string strMutexName = string.Format("{0}{1}{2}{3}{4}", "V12.0", Environment.MachineName, Environment.UserName, global.ProjectName, global.ScenarioName).ToLower();

            int iTemp = 0;
            // A numeric run type, like the risk and update types, skips the single-instance check
            // and later falls through to the single-item report branch.
            bool isNumber = int.TryParse(global.RunType, out iTemp);
            if (global.RunType != "REPORTER_RISK" && global.RunType != "REPORTER_QTYRISK" && global.RunType != "REPORTER_UPDATE" && global.RunType != "REPORTER_UPDATE" && !isNumber)
            {
                if (!Utility.EEMutex.CheckSingleInstance(strMutexName))
                {
                    System.Windows.MessageBox.Show("Only one instance of Reporter may be opened.", "Economics Reporter", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }
            }

            // Risk reports show the loading form modally first and then run; REPORTER_QTYRISK
            // differs only by passing true.
            if (global.RunType == "REPORTER_RISK")
            {
                ReporterLoadingForm loadingForm = new ReporterLoadingForm();
                loadingForm.ShowDialog();
                ExcelReportViewer.ExcelReportsHandler reportsHandler = new ExcelReportViewer.ExcelReportsHandler();
                reportsHandler.RunRiskAnalysisReport(false);
            }
            else if (global.RunType == "REPORTER_QTYRISK")
            {
                ReporterLoadingForm loadingForm = new ReporterLoadingForm();
                loadingForm.ShowDialog();
                ExcelReportViewer.ExcelReportsHandler reportsHandler = new ExcelReportViewer.ExcelReportsHandler();
                reportsHandler.RunRiskAnalysisReport(true);
            }
            else
            {
                if (global.RunType == "REPORTER_AUTORUN")
                {
                    global.ReportType = "Excel";
                    // The main window is created but never shown, and is closed in finally whether
                    // the auto-run succeeds or throws; failures are only logged.
                    MainReporterWindow auto = new MainReporterWindow();
                    try
                    {
                        AutoRunReports.RunExcelReports();
                    }
                    catch (Exception ex)
                    {
                        Global.WriteLog.AddLog(ex.Message);
                    }
                    finally
                    {
                        auto.Close();
                    }
                }
                else if (global.RunType == "REPORTER_UPDATE")
                {
                    MainReporterWindow mainWindowUpdate = new MainReporterWindow();
                    try
                    {
                        ReporterLoadingForm loadingForm = new ReporterLoadingForm();
                        loadingForm.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Global.WriteLog.AddLog(ex.Message);
                    }
                    finally
                    {
                        mainWindowUpdate.Close();
                    }
                }
                else if (!global.RunType.StartsWith("REPORTER_PROJ"))
                {
                    ReporterLoadingForm loadingForm = new ReporterLoadingForm();
                    loadingForm.ShowDialog();
                    ExcelReportViewer.ExcelReportsHandler reportsHandler = new ExcelReportViewer.ExcelReportsHandler();
                    reportsHandler.RunSingleItemReport(global.RunType);
                }
                else if (global.RunType.StartsWith("REPORTER_PROJ"))
                {
                    // A project run type containing REPORTER_AUTORUN gets Excel as its report type
                    // but still opens the main window interactively.
                    if (global.RunType.Contains("REPORTER_AUTORUN"))
                    {
                        global.ReportType = "Excel";
                    }

                    MainReporterWindow mainWindow = new MainReporterWindow();
                    mainWindow.ShowDialog();
                }
            }
            return true;
        }

        private void MenuHelpContents(object sender, RoutedEventArgs e)
        {
            if (_help == null)
            {
                string strRegEconRoot = String.Format(@"HKEY_CURRENT_USER\Software\BelneLia\Aspen Icarus Products\{0}\Kbase {0}\InstallDir\", "40.0");
                //Can't do the public version of the path so just handle finding it in function and app common control
                string strHelpDir = Utility.RegistryHelper.GetValue(strRegEconRoot, "HelpDir", null);
                _strHelpFile = System.IO.Path.Combine(strHelpDir ?? string.Empty, "Icarus.htm");
                // Without a help folder or help file nothing is shown and _help stays null, so the
                // lookup is retried on the next request.
                if (strHelpDir == null || System.IO.File.Exists(_strHelpFile) == false)
                {
                    return;
                }

                _help = new EEHelp();
                _help.InitHTMLHelp(_strHelpFile);
            }

            // The help file is opened at a fixed context id through a file URL.
            string strPath = String.Format("file:///{0}#cshid={1}", _strHelpFile, 605);
            _help.DisplayHTMLHelp(strPath);
        }
    }
}
