using System.Data.Common;

namespace Kingshop.Tool
{
    // cmd.ExecuteNonQueryForLog() / cmd.ExecuteScalarForLog(): the same as Kingshop.Dal.Tool's static ones.
    public static class DbCommandExtensions
    {
        public static int ExecuteNonQueryForLog(this DbCommand cmd)
        {
            return Dal.Tool.ExecuteNonQueryForLog(cmd);
        }

        public static object ExecuteScalarForLog(this DbCommand cmd)
        {
            return Dal.Tool.ExecuteScalarForLog(cmd);
        }
    }
}
