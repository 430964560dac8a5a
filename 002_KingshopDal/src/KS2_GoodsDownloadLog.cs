/*
 * Tracks goods download runs in KS2_GoodsDownloadLog in two steps keyed by GUID. Insert writes the
 * start row with customer, download type, start time and message. Update later sets end time,
 * goods total, the success flag and a new message on the row or rows with that GUID. Update
 * matches nothing and returns 0 unless a row with the same GUID was inserted first. Each call
 * opens its own connection, logs the SQL text on failure and rethrows.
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
    /// 数据访问类:KS2_GoodsDownloadLog
    /// </summary>
    public class KS2_GoodsDownloadLog
    {
        #region Method

        #region 增加一条数据
        /// <summary>
        /// 增加一条数据
        /// </summary>
        public int Insert(Entity.KS2_GoodsDownloadLog model)
        {
            // A fresh Database object is created per call; no connection is kept on the instance.
            Database db = DatabaseService.NewDatabase();

            // The builder is kept outside the try so the catch can log the statement text.
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // There is no existence check, so each call attempts to add a new row.
                    strSql.AppendLine("INSERT INTO KS2_GoodsDownloadLog (GUID");
                    strSql.AppendLine("                                  , KSCustomer_ID");
                    strSql.AppendLine("                                  , DownloadType");
                    strSql.AppendLine("                                  , TimeStartDownload");
                    strSql.AppendLine("                                  , Msg");
                    strSql.AppendLine("                                 )");
                    strSql.AppendLine("VALUES ( @GUID");
                    strSql.AppendLine("     , @KSCustomer_ID");
                    strSql.AppendLine("     , @DownloadType");
                    strSql.AppendLine("     , @TimeStartDownload");
                    strSql.AppendLine("     , @Msg");
                    strSql.AppendLine("     )");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        // The GUID is bound as a non-Unicode string, so model.GUID is sent as text
                        // rather than as a uniqueidentifier parameter.
                        db.AddInParameter(cmd, "GUID", DbType.AnsiString, model.GUID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, model.KSCustomer_ID);
                        db.AddInParameter(cmd, "DownloadType", DbType.AnsiString, model.DownloadType);
                        // Only the start time is set here; TimeEndDownload, GoodsTotal and
                        // IsDownloadSucceed are left to Update.
                        db.AddInParameter(cmd, "TimeStartDownload", DbType.DateTime, model.TimeStartDownload);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);

                        cmd.Connection = conn;
                        // A successful single-row insert returns 1.
                        return cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // The label names the class and method, and the SQL text is logged before
                // rethrowing.
                Log.SaveLog("KS2_GoodsDownloadLog(Insert)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 更新记录
        /// <summary>
        /// 更新记录
        /// </summary>
        public int Update(Entity.KS2_GoodsDownloadLog model)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // Msg is replaced, not appended, so the start message written by Insert is
                    // overwritten.
                    strSql.AppendLine("UPDATE KS2_GoodsDownloadLog");
                    strSql.AppendLine(" SET TimeEndDownload = @TimeEndDownload");
                    strSql.AppendLine(" , GoodsTotal = @GoodsTotal");
                    strSql.AppendLine(" , IsDownloadSucceed = @IsDownloadSucceed");
                    strSql.AppendLine(" , Msg = @Msg");
                    // Every row carrying this GUID is updated. If Insert never ran for it, nothing
                    // changes.
                    strSql.AppendLine(" WHERE GUID = @GUID");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "GUID", DbType.AnsiString, model.GUID);
                        db.AddInParameter(cmd, "TimeEndDownload", DbType.DateTime, model.TimeEndDownload);
                        // GoodsTotal is bound as Int32 and IsDownloadSucceed as Boolean, so the
                        // model values must fit those types.
                        db.AddInParameter(cmd, "GoodsTotal", DbType.Int32, model.GoodsTotal);
                        db.AddInParameter(cmd, "IsDownloadSucceed", DbType.Boolean, model.IsDownloadSucceed);
                        db.AddInParameter(cmd, "Msg", DbType.AnsiString, model.Msg);

                        cmd.Connection = conn;
                        // The return value is the number of matched rows, so 0 signals that no
                        // start row with this GUID exists.
                        return cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // This logs and rethrows in the same way as Insert, with its own label.
                Log.SaveLog("KS2_GoodsDownloadLog(Update)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #endregion  Method
    }
}
