using System;
using System.IO;

namespace Ralvavan.SQL
{
    /// <summary>
    /// Database state shared by the RALVAVAN parts.
    /// </summary>
    public class DBConnection
    {
        /// <summary>
        /// Null until the program opens the log.
        /// </summary>
        public static DBLog dbLog;
    }

    /// <summary>
    /// A log file; each line written is appended with its time stamp.
    /// </summary>
    public class DBLog
    {
        string fileName_;

        public DBLog(string fileName)
        {
            fileName_ = fileName;
        }

        public void Write(string line)
        {
            using (StreamWriter sw = File.AppendText(fileName_))
            {
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + line);
            }
        }
    }
}
