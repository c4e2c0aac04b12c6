/*
 * Writes a timestamped entry to a log file whose name is the current date appended to ProjectPath.
 * Each call opens the file, writes the entry and disposes the writer in finally, and any failure
 * is silently dropped.
 */
using RaltaBex.Global;
using System;
using System.IO;

namespace RaltaBex.Global
{
    public class WriteLog
    {
        public static StreamWriter streamWriter ;
        /// <summary>
        /// Write the error messages into the Debug file.
        /// </summary>
        public static void AddLog(string sMessage)
        {
            try
            {

                if (string.IsNullOrEmpty(sMessage))
                    return;

                string strLogPath = GlobalDataSingleton.GetInstance().ProjectPath;

                if (!Directory.Exists(strLogPath))
                    return;

                // The file name is appended without a separator, so ProjectPath needs a trailing
                // backslash. The result is ProjectPath followed by eight date digits and ".log".
                strLogPath += string.Format("{0}.log", DateTime.Now.ToString("yyyyMMdd"));

                if (streamWriter == null)
                {
                    streamWriter = File.Exists(strLogPath) ? File.AppendText(strLogPath) : File.CreateText(strLogPath);
                }

                streamWriter.WriteLine("********************************************************************************");
                streamWriter.WriteLine(DateTime.Now.ToString("HH:mm:ss"));
                streamWriter.WriteLine(sMessage);

            }
            catch
            { }
            finally
            {
                // Disposing flushes the entry and releases the file, and clearing the field means
                // the next call opens the file again.
                if(streamWriter != null)
                {
                    streamWriter.Dispose();
                    streamWriter = null;
                }    
            }
        }
    }
}
