/*
 * Keeps one status-message row per KSCustomer_ID and EOrderID pair in KS2_RetailOrderStatusLog,
 * taking its input as a KS2_EOrderDownloadLog entity. Insert sends a single IF EXISTS batch that
 * refreshes the message and time of an existing row or inserts a new row. It logs the SQL text on
 * failure and rethrows. InsertAsync starts Insert through the private delegate's BeginInvoke and
 * returns at once, so its caller sees neither the row count nor errors raised inside Insert.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Dal
{
    /// <summary>
    /// 数据访问类:KS2_RetailOrderStatusLog
    /// </summary>
    public class KS2_RetailOrderStatusLog
    {
        /// <summary>
		/// 增加返回Order状态
		/// </summary>
		public int Insert(Kingshop.Entity.KS2_EOrderDownloadLog model)
        {
            // A new Database object is created per call; the class holds no state.
            Database db = DatabaseService.NewDatabase();

            // The builder lives outside the try so the catch can log the statement text.
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Clear();
                    // For example, a second call for customer C and order E replaces Msg on the
                    // existing row instead of adding a duplicate.
                    strSql.AppendLine("IF EXISTS(SELECT 1 ");
                    strSql.AppendLine("           FROM KS2_RetailOrderStatusLog CA WITH(NOLOCK)");
                    strSql.AppendLine("           WHERE CA.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine("                 AND CA.EOrderID = @EOrderID)");
                    strSql.AppendLine("BEGIN");
                    strSql.AppendLine("     UPDATE KS2_RetailOrderStatusLog");
                    strSql.AppendLine("         SET Msg = @Msg");
                    // CreatedTime is reset to the server time on every update, so it reflects the
                    // latest write rather than the first one.
                    strSql.AppendLine("             , CreatedTime = GETDATE()");
                    strSql.AppendLine("     WHERE KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine("         AND EOrderID = @EOrderID");
                    strSql.AppendLine("END");
                    strSql.AppendLine("ELSE");
                    strSql.AppendLine("BEGIN");
                    strSql.AppendLine(" INSERT INTO KS2_RetailOrderStatusLog (EOrderID");
                    strSql.AppendLine("                                     , KSCustomer_ID");
                    strSql.AppendLine("                                     , CreatedTime");
                    strSql.AppendLine("                                     , Msg");
                    strSql.AppendLine("                                    )");
                    strSql.AppendLine(" VALUES (@EOrderID");
                    strSql.AppendLine("     , @KSCustomer_ID");
                    // New rows also take their time from the server clock, matching the update
                    // branch.
                    strSql.AppendLine("     , GetDate()");
                    strSql.AppendLine("     , @Msg");
                    strSql.AppendLine("     )");
                    strSql.AppendLine("END  ");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, model.EOrderID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, model.KSCustomer_ID);
                        db.AddInParameter(cmd, "CreatedTime", DbType.DateTime, model.CreatedTime);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);

                        cmd.Connection = conn;
                        // The return value is the affected-row count of whichever branch ran.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The label names this class and its method, and the SQL text is logged before
                // rethrowing.
                Log.SaveLog("KS2_RetailOrderStatusLog.Insert(Entity.KS2_EOrderDownloadLog model)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 异步增加返回Order状态
        /// </summary>
        public void InsertAsync(Kingshop.Entity.KS2_EOrderDownloadLog model)
        {
            try
            {
                InsertDelegate dlsb = new InsertDelegate(this.Insert);
                // No callback is passed and EndInvoke is never called, so the result of Insert is
                // discarded.
                dlsb.BeginInvoke(model, null, null);
            }
            catch (Exception ex)
            {
                // This catch only sees failures to start the call and logs the serialized model
                // instead of SQL.
                Log.SaveLog("KS2_RetailOrderStatusLog.Insert(Entity.KS2_EOrderDownloadLog model)", ex, ConvertService.Serializer(typeof(Kingshop.Entity.KS2_EOrderDownloadLog), model));
            }
        }

        /// <summary>
        /// The signature matches Insert so that it can be bound in InsertAsync.
        /// </summary>
        private delegate int InsertDelegate(Kingshop.Entity.KS2_EOrderDownloadLog model);

    }
}
