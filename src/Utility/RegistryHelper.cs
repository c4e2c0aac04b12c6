/*
 * Reads and writes registry values addressed by full key paths through the static Registry API,
 * and checks that the reporter's install key holds its three required directory values.
 */
using RaltaBex.Global;
using Microsoft.Win32;
using System.Windows;

namespace RaltaBex.Utility
{
    public static class RegistryHelper
    {
        private const string _strBaseRegRoot = @"HKEY_CURRENT_USER\Software\BelneLia\Aspen Icarus Products\";

        public static string GetValue(string keyName, string valueName, object defaultValue)
        {
            // Registry.GetValue gives null when the key is missing and the default when only the
            // value is, so with a null default both cases return null; other values come back as
            // text, e.g. DWORD 5 as "5".
            object value = Registry.GetValue(keyName, valueName, defaultValue);
            return value == null ? null : value.ToString();
        }

        public static void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            Registry.SetValue(keyName, valueName, value, valueKind);
        }

        public static bool CheckRegistryEntries()
        {
            string dirString = _strBaseRegRoot + "40.0" + @"\Reporter\InstallDir\";

            // One missing value fails the check; an empty string counts as present.
            if (RegistryHelper.GetValue(dirString, "DatabaseDir", null) == null ||
                RegistryHelper.GetValue(dirString, "ExcelTemplateDir", null) == null ||
                RegistryHelper.GetValue(dirString, "StadardReportDir", null) == null)
            {
                return false;
            }
            return true;
        }
    }
}
