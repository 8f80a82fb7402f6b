/*
 * Appends one line per call to ErrorLog.txt in the application's base directory, prefixed with the
 * local time; WriteExceptionLog logs the exception's full ToString text, stack trace included.
 */
using System;
using System.IO;

namespace ElreRia.UpgradePackage.Helpers
{
    /// <summary>
    /// 日志：追加到 Setup.exe 旁边的 ErrorLog.txt
    /// </summary>
    class Utils
    {
        public static void WriteErrorLog(string message)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt");
            File.AppendAllText(file, DateTime.Now + " " + message + Environment.NewLine);
        }

        public static void WriteExceptionLog(Exception e)
        {
            WriteErrorLog(e.ToString());
        }
    }
}
