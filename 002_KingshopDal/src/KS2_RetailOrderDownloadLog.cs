/*
 * Records one entry per order-download run in KS2_RetailOrderDownloadLog, keyed by the model's
 * GUID text. Insert writes the run's start data: the requested time window and the start time.
 * Update later fills in the end time, order counts and success flag for the same GUID and replaces
 * Msg, so Insert must run first for Update to find its row. Both methods return the affected row
 * count, and on failure they log the SQL text and rethrow.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using SDKEntity = Kingshop.Entity;

namespace Kingshop.Dal
{
    public class KS2_RetailOrderDownloadLog
    {
        /// <summary>
        /// Fills only the start-of-run columns. TimeEndDownload, the order totals and
        /// IsDownloadSucceed are left for Update to set.
        /// </summary>
        public int Insert(SDKEntity.KS2_RetailOrderDownloadLog model)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region Sql
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO KS2_RetailOrderDownloadLog (GUID");
                    sb.AppendLine("                                     , KSCustomer_ID");
                    sb.AppendLine("                                     , TimeFrom");
                    sb.AppendLine("                                     , TimeTo");
                    sb.AppendLine("                                     , TimeStartDownload");
                    sb.AppendLine("                                     , Msg");
                    sb.AppendLine("                                    )");
                    sb.AppendLine("VALUES ( @GUID");
                    sb.AppendLine("     , @KSCustomer_ID");
                    sb.AppendLine("     , @TimeFrom");
                    sb.AppendLine("     , @TimeTo");
                    sb.AppendLine("     , @TimeStartDownload");
                    sb.AppendLine("     , @Msg");
                    sb.AppendLine("     )");
                    #endregion


                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // GUID is how Update finds this row again, so the model must carry the
                        // same value in both calls.
                        db.AddInParameter(cmd, "GUID", DbType.AnsiString, model.GUID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, model.KSCustomer_ID);
                        // DbType.DateTime keeps both the date and the time of day of these values.
                        db.AddInParameter(cmd, "TimeFrom", DbType.DateTime, model.TimeFrom);
                        db.AddInParameter(cmd, "TimeTo", DbType.DateTime, model.TimeTo);
                        db.AddInParameter(cmd, "TimeStartDownload", DbType.DateTime, model.TimeStartDownload);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);

                        cmd.Connection = conn;

                        // Returns the number of rows inserted, 1 on success. Any database error
                        // goes to the catch block, which logs the SQL and rethrows.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDownloadLog(Insert)", ex, sb.ToString());

                throw ex;
            }
        }

        public int Update(SDKEntity.KS2_RetailOrderDownloadLog model)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region Sql
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrderDownloadLog");
                    sb.AppendLine(" SET TimeEndDownload = @TimeEndDownload");
                    sb.AppendLine(" , OrderTotal = @OrderTotal");
                    sb.AppendLine(" , OrderNewTotal = @OrderNewTotal");
                    sb.AppendLine(" , OrderOldTotal = @OrderOldTotal");
                    sb.AppendLine(" , IsDownloadSucceed = @IsDownloadSucceed");
                    // Msg is overwritten, not appended, so the message written at Insert is lost
                    // unless the model still carries it.
                    sb.AppendLine(" , Msg = @Msg");
                    // Every row with this GUID is updated. An unknown GUID updates nothing, and
                    // the method returns 0 without error.
                    sb.AppendLine(" WHERE GUID = @GUID");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "GUID", DbType.AnsiString, model.GUID);
                        // Also DbType.DateTime, so the end time is stored with its date like the
                        // start time.
                        db.AddInParameter(cmd, "TimeEndDownload", DbType.DateTime, model.TimeEndDownload);
                        // The three totals are written exactly as the model holds them; nothing
                        // here checks that the new and old counts add up to OrderTotal.
                        db.AddInParameter(cmd, "OrderTotal", DbType.Int32, model.OrderTotal);
                        db.AddInParameter(cmd, "OrderNewTotal", DbType.Int32, model.OrderNewTotal);
                        db.AddInParameter(cmd, "OrderOldTotal", DbType.Int32, model.OrderOldTotal);
                        db.AddInParameter(cmd, "IsDownloadSucceed", DbType.Boolean, model.IsDownloadSucceed);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);
                        cmd.Connection = conn;

                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDownloadLog(Update)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
