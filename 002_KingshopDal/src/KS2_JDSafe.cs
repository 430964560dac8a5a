/*
 * Maintains KS2_JDSafeLogForJos, a log whose rows are collected for upload and then flagged.
 * GetJDLog runs three statements in order on one connection. It purges rows older than six months,
 * back-fills missing user_ip, MacAddress and KSServerUrl on recent unsent 'SQL' rows from other
 * rows of the same user, and returns all unsent rows from the last day with the customer's
 * SellerNo and AppKey. A row keeps appearing in GetJDLog until its LogID is passed to
 * UpdateLogStatus, which sets IsUpload. Both methods rethrow exceptions without logging them.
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
    /// KS2_JDSafe
    /// </summary>
    public class KS2_JDSafe
    {
        /// <summary>
        /// 获取京东日志
        /// </summary>
        /// <returns></returns>
        public DataTable GetJDLog()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The cutoff is midnight six calendar months ago by the local clock. AddMonths
                    // clamps the day, so running on a 31st yields the last day of the shorter
                    // target month.
                    DateTime oldLogTime = DateTime.Today.AddMonths(-6);
                    conn.Open();
                    //删除6月前日志
                    strSql.Clear();
                    strSql.AppendLine("DELETE KS2_JDSafeLogForJos WHERE CreatedTime<@OldLogTime");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "OldLogTime", DbType.DateTime, oldLogTime);
                        // The purge runs first so the later steps never touch or return rows about
                        // to be removed; its row count is ignored.
                        cmd.ExecuteNonQuery();
                    }
                    //补充user_ip、KSServerUrl、mac
                    strSql.Clear();
                    strSql.AppendLine("UPDATE A");
                    // Each column keeps its own non-empty value, or else takes one from any row of
                    // the same User_ID that has it. TOP 1 has no ORDER BY, so which donor row is
                    // used is not fixed, and the value stays NULL if no such row exists.
                    strSql.AppendLine("SET A.user_ip=CASE WHEN ISNULL(A.user_ip,'')<>'' THEN A.user_ip ELSE (SELECT TOP 1 CA.user_ip FROM KS2_JDSafeLogForJos CA WHERE CA.User_ID=A.User_ID AND ISNULL(CA.user_ip,'')<>'') END ");
                    strSql.AppendLine("   ,A.MacAddress=CASE WHEN ISNULL(A.MacAddress,'')<>'' THEN A.MacAddress ELSE (SELECT TOP 1 CA.MacAddress FROM KS2_JDSafeLogForJos CA WHERE CA.User_ID=A.User_ID AND ISNULL(CA.MacAddress,'')<>'') END ");
                    strSql.AppendLine("   ,A.KSServerUrl=CASE WHEN ISNULL(A.KSServerUrl,'')<>'' THEN A.KSServerUrl ELSE (SELECT TOP 1 CA.KSServerUrl FROM KS2_JDSafeLogForJos CA WHERE CA.User_ID=A.User_ID AND ISNULL(CA.KSServerUrl,'')<>'') END");
                    strSql.AppendLine(" FROM KS2_JDSafeLogForJos A");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    // The window is the last 24 hours by the server clock, not the current
                    // calendar day.
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");
                    // Only rows whose OperationContent is 'SQL' are back-filled; the SELECT below
                    // returns every kind of operation.
                    strSql.AppendLine("   AND A.OperationContent='SQL'");
                    // Rows that already have all three values are skipped, which limits the update
                    // to rows that can change.
                    strSql.AppendLine("   AND (ISNULL(A.user_ip,'') = '' OR ISNULL(A.MacAddress,'') = '' OR ISNULL(A.KSServerUrl,'') = '')");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // The back-fill runs before the SELECT so the returned rows already carry
                        // the filled values.
                        cmd.ExecuteNonQuery();
                    }
                    //获取待送日志
                    strSql.Clear();
                    // CreatedTime is returned under the alias CreateTime, so consumers of the
                    // table read that column name.
                    strSql.AppendLine("Select A.LogID,A.MacAddress,A.user_id,A.KSServerUrl,A.order_ids,A.KSServerUrl,A.CreatedTime CreateTime,A.OperationContent,A.user_ip,A.OperationSql");
                    strSql.AppendLine(",B.SellerNo,B.AppKey");
                    strSql.AppendLine("  From KS2_JDSafeLogForJos A");
                    // The LEFT JOIN keeps log rows whose customer is missing; SellerNo and AppKey
                    // are NULL for them.
                    strSql.AppendLine(" LEFT JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        var dt = ds.Tables[0];
                        return dt;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other data classes, nothing is logged here before rethrowing.
                throw ex;
            }
        }
        /// <summary>
        /// 更新日志上传状态
        /// </summary>
        public void UpdateLogStatus(DataTable dtLogID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // dtLogID is copied into a temporary table on this connection; it must have a
                    // logID column for the EXISTS below.
                    string dt = DatabaseService.DataTableToSqlTmpTable(db, conn, dtLogID);
                    // An index is built on logID to support the lookup. strSql is passed in, so it
                    // is cleared before being reused.
                    Tool.CreateClusteredIndex(db, conn, strSql, dt, "logID");

                    //更新已上传状态
                    strSql.Clear();
                    strSql.AppendLine("UPDATE KS2_JDSafeLogForJos");
                    strSql.AppendLine("   SET IsUpload = 1");
                    strSql.AppendLine("     , UploadTime = GETDATE()");
                    strSql.AppendLine("     , UpdatedTime = GETDATE()");
                    strSql.AppendLine(" WHERE 1=1 ");
                    // EXISTS updates each matching log row once, even if dtLogID repeats an ID. An
                    // empty table updates nothing.
                    strSql.AppendLine("   AND EXISTS(SELECT 1 FROM [" + dt + "] CA WHERE CA.logID=KS2_JDSafeLogForJos.LogID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // Once IsUpload is 1, the row drops out of GetJDLog's results.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
