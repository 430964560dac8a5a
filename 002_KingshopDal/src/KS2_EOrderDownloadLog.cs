/*
 * Records the outcome of downloading one e-order for one customer in KS2_EOrderDownloadLog,
 * keeping a single row per KSCustomer_ID and EOrderID pair. Insert builds one batched IF EXISTS
 * statement that updates the existing row or inserts a new one, runs it on a fresh connection,
 * logs the SQL text on failure and rethrows. InsertAsync starts Insert through the private
 * delegate's BeginInvoke and returns at once. Its caller gets neither the row count nor any
 * exception raised inside Insert; such errors only reach Insert's own log call.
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
    /// 数据访问类:KS2_EOrderDownloadLog
    /// </summary>
    public class KS2_EOrderDownloadLog
    {
        /// <summary>
		/// 增加一条数据
		/// </summary>
		public int Insert(Kingshop.Entity.KS2_EOrderDownloadLog model)
        {
            // A new Database object is made on each call, so no connection or state is shared
            // between calls.
            Database db = DatabaseService.NewDatabase();

            // The builder is declared outside the try so the catch block can log whatever
            // statement text was built before the failure.
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // The existence test uses the same pair as the UPDATE's WHERE clause. For
                    // example, a second call for customer C and order E overwrites dates, type and
                    // message on the existing row instead of adding another one.
                    strSql.AppendLine("IF EXISTS(SELECT 1 ");
                    strSql.AppendLine("           FROM KS2_EOrderDownloadLog CA WITH(NOLOCK)");
                    strSql.AppendLine("           WHERE CA.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine("           AND CA.EOrderID = @EOrderID)");
                    strSql.AppendLine("BEGIN");
                    strSql.AppendLine(" UPDATE KS2_EOrderDownloadLog");
                    strSql.AppendLine("  SET RetailOrderDate = @RetailOrderDate");
                    strSql.AppendLine("    , Modi_Date = @Modi_Date");
                    strSql.AppendLine("    , MsgType = @MsgType");
                    strSql.AppendLine("    , Msg = @Msg");
                    // UpdatedTime is stamped from the server clock and only on the update branch;
                    // a newly inserted row gets no UpdatedTime from this statement.
                    strSql.AppendLine("    , UpdatedTime = GETDATE()");
                    strSql.AppendLine("  WHERE KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine("  AND EOrderID = @EOrderID");
                    strSql.AppendLine("END");
                    strSql.AppendLine("ELSE");
                    strSql.AppendLine("BEGIN");
                    strSql.AppendLine(" INSERT INTO KS2_EOrderDownloadLog (EOrderID");
                    strSql.AppendLine("                                     , KSCustomer_ID");
                    strSql.AppendLine("                                     , RetailOrderDate");
                    strSql.AppendLine("                                     , Modi_Date");
                    strSql.AppendLine("                                     , MsgType");
                    strSql.AppendLine("                                     , Msg");
                    strSql.AppendLine("                                    )");
                    strSql.AppendLine(" VALUES (@EOrderID");
                    strSql.AppendLine("     , @KSCustomer_ID");
                    strSql.AppendLine("     , @RetailOrderDate");
                    strSql.AppendLine("     , @Modi_Date");
                    strSql.AppendLine("     , @MsgType");
                    strSql.AppendLine("     , @Msg");
                    strSql.AppendLine("     )");
                    strSql.AppendLine("END  ");
                    // The whole IF/ELSE text runs as one command, so both branches read the same
                    // bound parameters.
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, model.EOrderID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, model.KSCustomer_ID);
                        // DbType.DateTime is used for date values here; changing it alters how the
                        // provider sends the value, so keep it consistent with the column types.
                        db.AddInParameter(cmd, "RetailOrderDate", DbType.DateTime, model.RetailOrderDate);
                        db.AddInParameter(cmd, "Modi_Date", DbType.DateTime, model.Modi_Date);
                        db.AddInParameter(cmd, "MsgType", DbType.AnsiString, model.MsgType);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);

                        cmd.Connection = conn;
                        // The return value is the affected-row count of whichever branch ran,
                        // either the UPDATE or the INSERT.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text is logged under a label naming this method, and the exception then
                // propagates to the caller.
                Log.SaveLog("KS2_EOrderDownloadLog.Insert(Entity.KS2_EOrderDownloadLog model)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 异步增加下载Order日志
        /// </summary>
        public void InsertAsync(Kingshop.Entity.KS2_EOrderDownloadLog model)
        {
            try
            {
                // The delegate wraps this instance's Insert, so the background call uses the same
                // object.
                InsertDelegate dlsb = new InsertDelegate(this.Insert);
                // No callback or state object is passed and EndInvoke is never called, so Insert's
                // return value is discarded.
                dlsb.BeginInvoke(model, null, null);
            }
            catch (Exception ex)
            {
                // This catch only covers failures to start the invocation. It logs the serialized
                // model, because no SQL text exists at this point.
                Log.SaveLog("KS2_EOrderDownloadLog.Insert(Entity.KS2_EOrderDownloadLog model)", ex, ConvertService.Serializer(typeof(Kingshop.Entity.KS2_EOrderDownloadLog), model));
            }
        }

        /// <summary>
        /// The signature matches Insert exactly so that Insert can be bound to it in InsertAsync.
        /// </summary>
        private delegate int InsertDelegate(Kingshop.Entity.KS2_EOrderDownloadLog model);

    }
}
