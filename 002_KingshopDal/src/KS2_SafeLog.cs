/*
 * Maintains KS2_SafeLogByPlatformID, a log whose rows are read and flagged per platform.
 * GetSafeLog runs five statements on one connection in order. It purges rows older than six
 * months, fills empty user_ip, KSServerUrl and MacAddress on recent unsent 'SQL' rows of the given
 * platform or of PlatformID -1, and returns unsent rows from the last day for that platform, plus
 * -1 rows not yet recorded for it. UpdateLogStatus sets IsUpload, hiding rows from every platform.
 * UpdateLogUploadPlatformID appends the platform to UploadPlatformID, hiding -1 rows only from
 * that platform. Exceptions are rethrown without logging.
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
    /// 获取日志
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>
        /// 获取日志
        /// </summary>
        /// <param name="platformID">平台ID</param>
        /// <returns></returns>
        public DataTable GetSafeLog(int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The cutoff is local midnight six calendar months back; AddMonths clamps day
                    // 31 to the end of a shorter month.
                    DateTime oldLogTime = DateTime.Today.AddMonths(-6);
                    conn.Open();
                    //删除6月前日志
                    strSql.Clear();
                    strSql.AppendLine("DELETE KS2_SafeLogByPlatformID WHERE CreatedTime<@OldLogTime");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "OldLogTime", DbType.DateTime, oldLogTime);
                        // The purge runs first so no later statement fills or returns rows being
                        // removed; the count is ignored.
                        cmd.ExecuteNonQuery();
                    }
                    //补充user_ip
                    strSql.Clear();
                    // Only rows whose user_ip is empty are touched. They take the value from any
                    // row of the same User_ID that has one. TOP 1 without ORDER BY makes the donor
                    // unspecified, and the column becomes NULL if the user has no value anywhere.
                    strSql.AppendLine("UPDATE A  SET A.user_ip= (SELECT TOP 1 CA.user_ip FROM KS2_SafeLogByPlatformID CA WITH(NOLOCK) WHERE CA.User_ID=A.User_ID AND ISNULL(CA.user_ip,'')<>'')");
                    strSql.AppendLine(" FROM KS2_SafeLogByPlatformID A");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.user_ip,'') = ''");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    // Only rows created in the last 24 hours by the server clock are filled.
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");
                    strSql.AppendLine("   AND A.OperationContent='SQL'");
                    // platformID is an int written into the text. For 5 this reads
                    // "(A.PlatformID=5 OR A.PlatformID = -1)", so -1 rows are filled on behalf of
                    // every platform.
                    strSql.AppendLine("   AND (A.PlatformID=" + platformID + " OR A.PlatformID = -1)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    //补充KSServerUrl
                    strSql.Clear();
                    // This has the same shape as the user_ip step, applied to KSServerUrl. Each
                    // column gets its own statement, so one column's filter does not block
                    // another.
                    strSql.AppendLine("UPDATE A  SET A.KSServerUrl= (SELECT TOP 1 CA.KSServerUrl FROM KS2_SafeLogByPlatformID CA WITH(NOLOCK) WHERE CA.User_ID=A.User_ID AND ISNULL(CA.KSServerUrl,'')<>'')");
                    strSql.AppendLine(" FROM KS2_SafeLogByPlatformID A");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.KSServerUrl,'') = ''");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");
                    strSql.AppendLine("   AND A.OperationContent='SQL'");
                    strSql.AppendLine("   AND (A.PlatformID=" + platformID + " OR A.PlatformID = -1)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    //补充mac
                    strSql.Clear();
                    // This has the same shape again, for MacAddress, and it is the last fill
                    // before the read.
                    strSql.AppendLine("UPDATE A  SET A.MacAddress= (SELECT TOP 1 CA.MacAddress FROM KS2_SafeLogByPlatformID CA WITH(NOLOCK) WHERE CA.User_ID=A.User_ID AND ISNULL(CA.MacAddress,'')<>'')");
                    strSql.AppendLine(" FROM KS2_SafeLogByPlatformID A");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.MacAddress,'') = ''");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");
                    strSql.AppendLine("   AND A.OperationContent='SQL'");
                    strSql.AppendLine("   AND (A.PlatformID=" + platformID + " OR A.PlatformID = -1)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // All three fills complete before the SELECT, so the returned rows already
                        // carry the filled values.
                        cmd.ExecuteNonQuery();
                    }
                    //获取待送日志
                    strSql.Clear();
                    // CreatedTime is returned as CreateTime. SellerNo and AppKey come from a LEFT
                    // JOIN and are NULL for unknown customers.
                    strSql.AppendLine("Select A.LogID,A.MacAddress,A.user_id,A.KSServerUrl,A.order_ids,A.KSServerUrl,A.CreatedTime CreateTime,A.OperationContent,A.user_ip,A.OperationSql");
                    strSql.AppendLine(",B.SellerNo,B.AppKey");
                    strSql.AppendLine("  From KS2_SafeLogByPlatformID A");
                    strSql.AppendLine(" LEFT JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("   AND ISNULL(A.IsUpload,0)=0");
                    strSql.AppendLine("   AND A.CreatedTime >= DATEADD(dd, -1, GETDATE())");
                    // For -1 rows, ",<id>," is looked up in UploadPlatformID plus a trailing
                    // comma. After uploads for 5 and then 7 the column holds ",5,7", so the test
                    // string ",5,7," hides the row from 5 and 7 but not from 3. The surrounding
                    // commas keep 1 from matching ",12,". A NULL column gives ",", so the row is
                    // returned.
                    strSql.AppendLine("   AND (A.PlatformID=" + platformID + " OR (A.PlatformID = -1 AND CHARINDEX('," + platformID + ",',ISNULL(A.UploadPlatformID,'') + ',') = 0 ))");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        var dt = ds.Tables[0];
                        // The first result table holds the rows awaiting upload for this platform.
                        return dt;
                    }
                }
            }
            catch (Exception ex)
            {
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
                    // dtLogID is copied into a temporary table tied to this connection; it must
                    // supply a logID column.
                    string dt = DatabaseService.DataTableToSqlTmpTable(db, conn, dtLogID);
                    // An index on logID supports the EXISTS lookup. strSql is handed to the
                    // helper, so it is cleared next.
                    Tool.CreateClusteredIndex(db, conn, strSql, dt, "logID");

                    //更新已上传状态
                    strSql.Clear();
                    strSql.AppendLine("UPDATE KS2_SafeLogByPlatformID");
                    // IsUpload 1 removes the row from GetSafeLog for all platforms, including -1
                    // rows other platforms have not taken yet.
                    strSql.AppendLine("   SET IsUpload = 1");
                    strSql.AppendLine("     , UploadTime = GETDATE()");
                    strSql.AppendLine("     , UpdatedTime = GETDATE()");
                    strSql.AppendLine(" WHERE 1=1 ");
                    // Each listed LogID is updated once even if repeated. An empty input updates
                    // nothing.
                    strSql.AppendLine("   AND EXISTS(SELECT 1 FROM [" + dt + "] CA WHERE CA.logID=KS2_SafeLogByPlatformID.LogID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 更新日志已上传平台ID
        /// </summary>
        /// <param name="dtLogID">日志ID</param>
        /// <param name="platformID">平台ID</param>
        public void UpdateLogUploadPlatformID(DataTable dtLogID,int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string dt = DatabaseService.DataTableToSqlTmpTable(db, conn, dtLogID);
                    Tool.CreateClusteredIndex(db, conn, strSql, dt, "logID");

                    //更新已上传平台ID
                    strSql.Clear();
                    strSql.AppendLine("UPDATE KS2_SafeLogByPlatformID");
                    // The ID is appended with a leading comma, for example NULL to ",5" and then
                    // ",5,7". A repeated call gives ",5,5", and the lookup in GetSafeLog still
                    // matches.
                    strSql.AppendLine("   SET UploadPlatformID = ISNULL(UploadPlatformID,'') + ',"+platformID+"'");
                    // UploadTime is overwritten on each append, so it holds the time of the most
                    // recent platform's upload.
                    strSql.AppendLine("     , UploadTime = GETDATE()");
                    strSql.AppendLine("     , UpdatedTime = GETDATE()");
                    strSql.AppendLine(" WHERE 1=1 ");
                    strSql.AppendLine("   AND EXISTS(SELECT 1 FROM [" + dt + "] CA WHERE CA.logID=KS2_SafeLogByPlatformID.LogID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // Rows missing from dtLogID keep their UploadPlatformID and stay
                        // returnable for this platform.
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
