using System;

namespace Torvoza.Common.Dal
{
    // Writes to the same log files as CommonExtend.Log.
    public class Log
    {
        public static readonly Log Instance = new Log();

        public void SaveLog(string title, string message)
        {
            CommonExtend.Log.SaveLog(title, message);
        }

        public void SaveLog(string title, Exception ex)
        {
            CommonExtend.Log.SaveLog(title, ex);
        }

        public void SaveLog(string title, Exception ex, string message)
        {
            CommonExtend.Log.SaveLog(title, ex, message);
        }
    }
}
