/*
 * Reads logistics methods from the database into DataSets. One method loads a single logistics
 * record by ID together with its KS2_LogisticsAdd rows. The other loads the KS2_LogisticsAdd rows
 * for one platform. Each call builds its SQL in a StringBuilder, binds one parameter, runs the
 * command through a new Database object and names the result tables so callers can look them up by
 * name.
 */
using System;
using System.Data;
using DatabaseExtend;
using System.Text;
using System.Data.Common;
using Kingshop.Safe.Controller;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    /// <summary>
    /// KS2_Logistics
    /// </summary>
    public class KS2_Logistics
    {
        /// <summary>
        /// 根据物流方式ID查询物流方式单条记录
        /// </summary>
        /// <param name="logisticsID">物流方式ID</param>
        /// <returns>物流方式数据集</returns>
        public DataSet SelectByID(string logisticsID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strb = new StringBuilder();
            DbConnection conn = null;
            try
            {
                using (conn = db.CreateConnection())
                {
                    strb.Length = 0;
                    // Two SELECT statements go into one batch and share the @LogisticsID
                    // parameter, so the DataSet gets two result tables: the main row first, then
                    // its KS2_LogisticsAdd rows.
                    strb.AppendLine("SELECT A.*");
                    strb.AppendLine(" FROM KS2_Logistics A");
                    strb.AppendLine(" WHERE A.LogisticsID = @LogisticsID");
                    strb.AppendLine("SELECT A.*");
                    strb.AppendLine(" FROM KS2_LogisticsAdd A");
                    strb.AppendLine(" WHERE A.LogisticsID = @LogisticsID");

                    using (DbCommand cmd = db.GetSqlStringCommand(strb.ToString()))
                    {
                        // The ID is bound as AnsiString, so it is sent as a non-Unicode string.
                        db.AddInParameter(cmd, "LogisticsID", DbType.AnsiString, logisticsID);
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        // The renaming depends on the batch order: table 0 holds the main record
                        // and table 1 holds the add-on rows, and either table may have no rows.
                        ds.Tables[0].TableName = "KS2_Logistics";
                        ds.Tables[1].TableName = "KS2_LogisticsAdd";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// 根据平台查询物流
        /// </summary>
        /// <param name="PlatformID">平台ID</param>
        /// <returns>物流方式数据集</returns>
        public DataSet SelectLogisticsAddByPlatformID(int PlatformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    strb.Length = 0;
                    strb.AppendLine("SELECT A.*");
                    strb.AppendLine(" FROM KS2_LogisticsAdd A");
                    strb.AppendLine(" WHERE PlatformID=@PlatformID");
                    // The EXISTS filter drops platform rows whose LogisticsID has no matching
                    // KS2_Logistics record.
                    strb.AppendLine(" AND EXISTS(SELECT 1 FROM KS2_Logistics WHERE LogisticsID=A.LogisticsID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, PlatformID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_LogisticsAdd";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text that was built is logged along with the exception before the
                // exception is thrown again to the caller.
                Log.SaveLog("KS2_Logistics(SelectLogisticsAddByPlatformID)", ex, strb.ToString());
                throw ex;
            }
        }
    }
}
