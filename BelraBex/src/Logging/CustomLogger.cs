using System;
using System.IO;

namespace Logging
{
    public enum LordaliaLogType
    {
        ErrorReport
    }

    /// <summary>
    /// Appends log entries to Logs/&lt;type&gt;.log beside the application, one line per entry with
    /// the time, the venue and the message, followed by the exception.
    /// </summary>
    public static class CustomLogger
    {
        private static readonly object mLock = new object();

        public static void CreateLog(int pVenueID, LordaliaLogType pLogType, string pMessage, Exception pException)
        {
            string lFolder = Path.Combine(AppContext.BaseDirectory, "Logs");
            lock (mLock)
            {
                Directory.CreateDirectory(lFolder);
                File.AppendAllText(Path.Combine(lFolder, pLogType + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " venue " + pVenueID + ": " + pMessage + Environment.NewLine +
                    (pException == null ? "" : pException + Environment.NewLine));
            }
        }
    }
}
