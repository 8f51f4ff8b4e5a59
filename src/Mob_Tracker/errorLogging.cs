using System;
using System.IO;

namespace Mob_Tracker
{
    /// <summary>
    /// Appends a dated entry to the error log. It is called from catch blocks, so it must not
    /// throw itself; it creates no folder, so nothing is logged until the settings folder exists.
    /// </summary>
    static class errorLogging
    {
        public static void LogError(string FileSpec, Exception ex)
        {
            try
            {
                using (StreamWriter LogFile = File.AppendText(FileSpec))
                {
                    LogFile.WriteLine(DateTime.Now.ToString() + " " + ex.ToString());
                    LogFile.WriteLine();
                }
            }
            catch { }
        }
    }
}
