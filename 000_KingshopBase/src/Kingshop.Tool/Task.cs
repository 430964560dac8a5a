// ExecuteTask is a plain stand-in for the ERP's own task runner, which this program does not have; AddTask is real.
using System.Data;
using System.Data.Common;
using DatabaseExtend;

namespace Kingshop.Tool
{
    // The ERP's task queue: the table Task, read by the ERP's own task runner.
    public class Task
    {
        public enum TaskType
        {
            Default,
            Normal,
            Local,
            Create,
            BFNY,
            Add
        }

        // Queues a task of the given kind (e.g. "o2oSendNotice") for the given document; returns the task's ID.
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string targetType, string targetID, TaskType taskType)
        {
            using (DbCommand cmd = db.GetSqlStringCommand("INSERT INTO Task (Target_Type, Target_ID) VALUES (@Target_Type, @Target_ID); SELECT CAST(SCOPE_IDENTITY() AS INT)"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "Target_Type", DbType.AnsiString, targetType);
                db.AddInParameter(cmd, "Target_ID", DbType.AnsiString, targetID);
                return CommonExtend.ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
        }

        // Stand-in: running a task is the work of the ERP's own task runner, which this program does not have;
        // the queued task waits in Task for it.
        public static void ExecuteTask(int taskID)
        {
        }
    }
}
