// Stand-in of the EEHTMLHelp library: opens the help page it is given in the system's browser.
using System.Diagnostics;

namespace EEHTMLHelp
{
    public class EEHelp
    {
        private string _helpFile;

        public void InitHTMLHelp(string helpFile)
        {
            _helpFile = helpFile;
        }

        public void DisplayHTMLHelp(string url)
        {
            Process.Start(string.IsNullOrEmpty(url) ? _helpFile : url);
        }
    }
}
