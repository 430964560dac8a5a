/*
 * Stores and looks up ERP bill identifiers, grouped by module, in the ApiCallResult table. Insert
 * adds one row, and Exists checks whether a row with the same four values is already there. Each
 * call opens its own connection, builds its SQL in a StringBuilder, binds the four values as
 * AnsiString parameters and runs the command. On any exception, the method logs its name, the
 * exception and the SQL text, then rethrows. No state is shared between calls, so they can be made
 * in any order.
 */
using System;
using DatabaseExtend;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;

namespace Kingshop.Dal
{
    /// <summary>
    /// 接口调用结果表.
    /// </summary>
    public class ApiCallResult
    {
        #region 新增记录.

        /// <summary>
        /// 新增记录.
        /// </summary>
        /// <param name="moduleID">模块.</param>
        /// <param name="billID">ERP的系统ID.</param>
        /// <param name="manualID">ERP的手工编号.</param>
        /// <param name="otherBillID">ERP的其他编号.</param>
        /// <returns>影响行数.</returns>
        public int Insert(string moduleID, string billID, string manualID, string otherBillID)
        {
            // A new Database object is created on every call, and nothing is kept between calls.
            Database db = DatabaseService.NewDatabase();
            // The builder is declared outside the try so that the catch block can log whatever SQL
            // had been appended when the failure happened.
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO ApiCallResult (ModuleID");
                    sb.AppendLine("                                     , BillID");
                    sb.AppendLine("                                     , ManualID");
                    sb.AppendLine("                                     , OtherBillID");
                    sb.AppendLine("                                     , InputTime");
                    sb.AppendLine("                                    )");
                    sb.AppendLine("VALUES (@ModuleID");
                    sb.AppendLine("     , @BillID");
                    sb.AppendLine("     , @ManualID");
                    sb.AppendLine("     , @OtherBillID");
                    // InputTime is taken from the database server's clock, not from the calling
                    // machine.
                    sb.AppendLine("     , GETDATE()");
                    sb.AppendLine("     )");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // The caller's values are bound as parameters rather than written into the
                        // SQL text.
                        db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleID);
                        db.AddInParameter(cmd, "BillID", DbType.AnsiString, billID);
                        db.AddInParameter(cmd, "ManualID", DbType.AnsiString, manualID);
                        db.AddInParameter(cmd, "OtherBillID", DbType.AnsiString, otherBillID);
                        // The command is created separately from the opened connection, so it must
                        // be attached to that connection before it runs.
                        cmd.Connection = conn;
                        // Returns the affected row count, which is 1 when the single row is
                        // inserted.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, the exception is rethrown, so callers still see the failure.
                Log.SaveLog("ApiCallResult.Insert", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion 新增记录.

        #region 是否存在记录.

        /// <summary>
        /// 是否存在记录.
        /// </summary>
        /// <param name="moduleID">模块.</param>
        /// <param name="billID">ERP的系统ID.</param>
        /// <param name="manualID">ERP的手工编号.</param>
        /// <param name="otherBillID">ERP的其他编号.</param>
        /// <returns>是否存在.</returns>
        public bool Exists(string moduleID, string billID, string manualID, string otherBillID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // Selecting the literal 1 with TOP 1 returns a single value when at least one
                    // row matches all four columns, and no row otherwise.
                    sb.AppendLine("SELECT TOP 1 1 FROM ApiCallResult A");
                    sb.AppendLine("WHERE A.ModuleID = @ModuleID AND A.BillID = @BillID");
                    sb.AppendLine("AND A.ManualID = @ManualID AND A.OtherBillID = @OtherBillID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleID);
                        db.AddInParameter(cmd, "BillID", DbType.AnsiString, billID);
                        db.AddInParameter(cmd, "ManualID", DbType.AnsiString, manualID);
                        db.AddInParameter(cmd, "OtherBillID", DbType.AnsiString, otherBillID);
                        cmd.Connection = conn;
                        // ExecuteScalar yields null when no row matches, or the 1 selected above.
                        // Only a result that converts to "1" gives true.
                        return ConvertService.ConvertToString(cmd.ExecuteScalar()) == "1";
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the same way as Insert, tagged with this method's name, before rethrowing.
                Log.SaveLog("ApiCallResult.Exists", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion 是否存在记录.
    }
}
