using System;
using System.IO;

namespace CommonExtend
{
    // Appends to Log/yyyy-MM-dd.log in the program's folder.
    public static class Log
    {
        private static readonly object locker = new object();

        public static void SaveLog(string message)
        {
            SaveLog("", message);
        }

        public static void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }

        public static void SaveLog(string title, Exception ex, string sql)
        {
            SaveLog(title, ex + Environment.NewLine + sql);
        }

        public static void SaveLog(string title, string message)
        {
            try
            {
                string dir = Utils.GetBaseDirectory() + "Log";
                lock (locker)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        "[" + Utils.DateTimeNowString() + "] " + title + Environment.NewLine + message + Environment.NewLine + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
