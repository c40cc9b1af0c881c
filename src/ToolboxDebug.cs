using System;
using System.IO;
using System.Reflection;

namespace FwUpdateUI
{
    /// <summary>
    /// Log namespace contains all code for debug logs
    /// </summary>
    // FW Update client debug log writing routines
    static class ToolboxDebug
    {
        private const int MAX_FILES = 10;
        private const string PROGRAMDATA = "%PROGRAMDATA%";
        private const string LOG_DIRECTORY = "\\Contoso Devices\\Logs\\FWDLUI";
        private const string LOG_FILE_BASE_NAME = "FwUpdateUI_Log";
        private const string LOG_FILE_EXTENSION = ".txt";

        static private string m_strLogName = "";
        static private string m_strLogPath = "";
        static private string m_strFileToOpen = "";
        static object m_locker = new object();

        /// <summary>
        /// Initializes the logging utility, including checking persistent
        /// files for the existence of a maximum number of log files. If the
        /// maximum number of log files has been exceeded, the utility will
        /// remove the surplus logs ordered by time.
        /// </summary>
        static public void Initialize()
        {
            // Specifies %PROGRAMDATA%, which is machine-wide and persists across user sessions
            m_strLogPath = Environment.ExpandEnvironmentVariables(PROGRAMDATA);
            m_strLogPath += LOG_DIRECTORY;

            m_strLogName = LOG_FILE_BASE_NAME;
            // The zero-padded timestamp, largest unit first, makes name order match creation
            // order, which the cleanup sort relies on. Two starts within the same second get the
            // same name.
            m_strLogName += " " + DateTime.Now.ToString("yyyy-MM-dd_HH.mm.ss");
            m_strLogName += LOG_FILE_EXTENSION;

            m_strFileToOpen = string.Format("{0}\\{1}", m_strLogPath, m_strLogName);

            if (!Directory.Exists(m_strLogPath))
            {
                Directory.CreateDirectory(m_strLogPath);
            }

            // Written before listing, so the new file counts toward the limit. Without append,
            // StreamWriter truncates an existing file of the same name.
            WriteLogHeader();

            // Delete old log files: get a list of files sorted by the timestamp in their names
            string[] fileList = Directory.GetFiles(m_strLogPath, LOG_FILE_BASE_NAME + "*" + LOG_FILE_EXTENSION); // Get file list which have same pattern as log files
            if (fileList.Length >= MAX_FILES)
            {
                // Deletes the oldest so that nine files remain, the new one among them: with 12
                // files, three are deleted.
                int filesToDelete = fileList.Length - MAX_FILES + 1;
                try
                {
                    Array.Sort(fileList); // ascending order alphabetically
                    for (int i = 0; i < filesToDelete; i++)
                    {
                        try
                        {
                            File.Delete(fileList[i]); // Delete
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is logged to the new file, and the remaining files
                            // are still tried.
                            ToolboxDebug.LogMsg("File.Delete exception: " + ex.GetType().Name + ", " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ToolboxDebug.LogMsg("Array.Sort exception: " + ex.GetType().Name + ", " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This is the only supported interface to this Log namespace.  
        /// Adds a timestamp to the msg, and writes to the ToolboxDebug log.
        /// </summary>
        /// <param name="msg">Text to add to ToolboxDebug log file.</param>
        static public void LogMsg(string msg)
        {
            string sLine = DateTime.Now.ToString() + ":  " + msg;
            // Each line reopens the file in append mode under the lock, so writes from timer
            // threads don't interleave. Initialize must run first to set the path.
            lock (m_locker)
            {
                using (StreamWriter sw = new StreamWriter(m_strFileToOpen, true))
                {
                    sw.WriteLine(sLine);
                }
            }
        }

        /// <summary>
        /// This is the new state setter for logging purposes.
        /// </summary>
        /// <param name="stateMsg">Text to display describing the new state</param>
        static public void LogNewState(string stateMsg)
        {
            string sLine = "\n==============================\n NEW STATE: " + stateMsg + "\n==============================";
            lock (m_locker)
            {
                using (StreamWriter sw = new StreamWriter(m_strFileToOpen, true))
                {
                    sw.WriteLine(sLine);
                }
            }
        }

        /// <summary>
        /// Writes the first line of any log file which includes a UI version number
        /// and the time the current log file was created.
        /// </summary>
        private static void WriteLogHeader()
        {
            string timestamp = DateTime.Now.ToString("dddd, MMMM dd, yyyy H:mm:ss:ffff");
            using (StreamWriter sw = new StreamWriter(m_strFileToOpen))
            {
                sw.WriteLine("=========== FwUpdateUI (" + Assembly.GetExecutingAssembly().GetName().Version + ") - " + timestamp + " ===========");
            }
        }

        /// <summary>
        /// Adds a final line to a logfile to signify the log file's end.
        /// </summary>
        static public void EndLog()
        {
            string timestamp = DateTime.Now.ToString("dddd, MMMM dd, yyyy H:mm:ss:ffff");

            lock (m_locker)
            {
                using (StreamWriter sw = new StreamWriter(m_strFileToOpen, true))
                {
                    sw.WriteLine("===========");
                    sw.WriteLine("Log Ended - " + timestamp);
                }
            }
        }
    }
}
