/*
 * Reads and writes goods promotion rules kept in the KS2_GoodsPromotionRuleLog table.
 * CreatePromotionRuleTB returns an empty table with that table's columns. Callers fill it and pass
 * it to SaveGoodsPromotionRuleLog, either directly or through the fire-and-forget wrapper. Saving
 * loads the rows into a temporary table on the open connection, deletes the log rows with the same
 * customer and goods number, and inserts the new rows in their place. The two
 * GetGoodsPromotionRule overloads read back only the rules in force at the time of the query, for
 * one goods number or for a table of them. Each database method opens its own connection, logs the
 * SQL text when an exception occurs, and rethrows.
 */
using System;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Kingshop.Tool;
using DatabaseExtend;
using CommonExtend;
using System.Data.Common;

namespace Kingshop.Dal
{
    /// <summary>
    /// 同步库存工具类
    /// </summary>
    public partial class KS2_StockSync
    {
        #region 变量定义

        /// <summary>
        /// 插件管理器
        /// </summary>
        private PluginManager.PluginManager plugin = new PluginManager.PluginManager();

        #endregion 变量定义

        #region 创建商品促销规则临时表
        /// <summary>
        /// 创建商品促销规则临时表
        /// </summary>
        /// <returns>Data.DataTable</returns>
        public DataTable CreatePromotionRuleTB()
        {
            DatabaseExtend.Database dbaCommon = DatabaseService.NewDatabase();

            StringBuilder stbSql = new StringBuilder();

            try
            {
                using (DbConnection sqlConn = dbaCommon.CreateConnection())
                {
                    sqlConn.Open();

                    stbSql.Length = 0;
                    // TOP 0 returns no rows but still carries the full column schema. The
                    // resulting DataTable can therefore be filled in memory with exactly the
                    // columns the save statement reads.
                    stbSql.AppendLine("SELECT TOP 0 * FROM KS2_GoodsPromotionRuleLog");
                    using (DbCommand cmd = dbaCommon.GetSqlStringCommand(stbSql.ToString()))
                    {
                        cmd.Connection = sqlConn;
                        DataSet ds = dbaCommon.ExecuteDataSet(cmd);

                        ds.Tables[0].TableName = "KS2_GoodsPromotionRuleLog";

                        return ds.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                // The builder is declared outside the try, so the failing statement text is still
                // available here to log with the exception.
                Log.SaveLog("KS2_StockSync(CreatePromotionRuleTB)", ex, stbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 保存商品促销规则日志
        /// <summary>
        /// 异步方式保存商品促销规则日志
        /// </summary>
        /// <param name="dtRule">商品促销规则临时表</param>
        public void SaveGoodsPromotionRuleLogAsync(DataTable dtRule)
        {
            try
            {
                // BeginInvoke runs the save on a thread-pool thread with no callback. Because
                // EndInvoke is never called, errors raised inside the save are logged by
                // SaveGoodsPromotionRuleLog itself but never reach this caller. The catch below
                // only sees failures in starting the call.
                SaveGoodsPromotionRuleLogDelegate dele = new SaveGoodsPromotionRuleLogDelegate(SaveGoodsPromotionRuleLog);
                dele.BeginInvoke(dtRule, null, null);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockLog.SaveGoodsPromotionRuleLogAsync", ex);
            }
        }

        /// <summary>
        /// 异步保存商品促销规则日志的委托
        /// </summary>
        /// <param name="dtRule"></param>
        private delegate void SaveGoodsPromotionRuleLogDelegate(DataTable dtRule);

        /// <summary>
        /// 保存商品促销规则日志
        /// </summary>
        /// <param name="dtRule">商品促销规则临时表</param>
        public void SaveGoodsPromotionRuleLog(DataTable dtRule)
        {
            DatabaseExtend.Database dbaCommon = DatabaseService.NewDatabase();
            StringBuilder stbSql = new StringBuilder();
            try
            {
                using (DbConnection sqlConn = dbaCommon.CreateConnection())
                {
                    sqlConn.Open();

                    string tmpTBName = "";
                    //把待融合的数据导入临时表
                    if (dtRule != null)
                    {
                        // The helper receives the open connection and returns the name of the
                        // table it loaded. The statements below reach those rows only through that
                        // name on this same connection.
                        tmpTBName = DatabaseService.DataTableToSqlTmpTable(dbaCommon, sqlConn, dtRule);
                    }

                    stbSql.Length = 0;
                    //先删除
                    stbSql.AppendLine(" DELETE A FROM [KS2_GoodsPromotionRuleLog] A ");
                    // Deleting before inserting turns the save into a replace keyed by
                    // KSCustomer_ID plus WebGoodsNum. For example, incoming rows for customer C
                    // and goods 123 remove every existing C/123 row, while rows for other goods
                    // stay untouched. Two incoming rows with the same key are both inserted.
                    stbSql.AppendLine("     INNER JOIN [" + tmpTBName + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum ");

                    //再插入
                    stbSql.AppendLine(" ");
                    stbSql.AppendLine(" INSERT INTO [KS2_GoodsPromotionRuleLog](AutoID, [KSCustomer_ID], [Barcode], [WebGoods_No], [WebGoods_Name], [WebGoodsNum], [WebBarcodeNum] ");
                    stbSql.AppendLine("     , [LastUpdateTime], [IsEffec], [RuleName], [RuleType], [StartTime], [EndTime], [RuleMessage], [SyncType])");
                    // AutoID is always generated with NEWID, so any AutoID value in the incoming
                    // table is ignored.
                    stbSql.AppendLine(" SELECT NEWID(), A.KSCustomer_ID, A.Barcode, A.WebGoods_No, A.WebGoods_Name, A.WebGoodsNum, A.WebBarcodeNum ");
                    stbSql.AppendLine("     , A.LastUpdateTime, A.IsEffec, A.RuleName, A.RuleType, A.StartTime, A.EndTime, A.RuleMessage, A.SyncType");
                    stbSql.AppendLine(" FROM [" + tmpTBName + "] A ");
                    // The delete and the insert are sent together as one batch through a single
                    // command.
                    using (DbCommand cmd = dbaCommon.GetSqlStringCommand(stbSql.ToString()))
                    {
                        cmd.Connection = sqlConn;
                        dbaCommon.ExecuteNonQuery(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(SaveGoodsPromotionRuleLog)", ex, stbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取当前商品促销规则
        /// <summary>
        /// 获取当前商品促销规则
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        /// <param name="webGoodsNum">电商货品数字ID</param>
        /// <returns>DataTable</returns>
        public DataTable GetGoodsPromotionRule(string ksCustomer_ID, string webGoodsNum)
        {
            DatabaseExtend.Database dbaCommon = DatabaseService.NewDatabase();
            StringBuilder stbSql = new StringBuilder();
            try
            {
                using (DbConnection sqlConn = dbaCommon.CreateConnection())
                {
                    sqlConn.Open();

                    stbSql.Length = 0;
                    // The filter keeps only rules in force now, compared against the database
                    // server's clock: StartTime <= now <= EndTime, with IsEffec either 1 or NULL.
                    // For example, a rule running from the 1st to the 10th with IsEffec NULL is
                    // returned when queried on the 5th. The same rule with IsEffec 0 is not
                    // returned.
                    stbSql.AppendLine(" SELECT A.KSCustomer_ID, A.WebGoodsNum, A.IsEffec, A.RuleName, A.RuleType, A.StartTime, A.EndTime, A.RuleMessage, A.LastUpdateTime");
                    stbSql.AppendLine(" FROM [KS2_GoodsPromotionRuleLog] A ");
                    stbSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.WebGoodsNum = @WebGoodsNum ");
                    stbSql.AppendLine("     AND A.StartTime <= GETDATE() ");
                    stbSql.AppendLine("     AND A.EndTime >= GETDATE() ");
                    stbSql.AppendLine("     AND (A.IsEffec = 1 OR A.IsEffec IS NULL)");
                    using (DbCommand cmd = dbaCommon.GetSqlStringCommand(stbSql.ToString()))
                    {
                        cmd.Connection = sqlConn;
                        // Both values are bound as AnsiString parameters rather than being
                        // concatenated into the SQL.
                        dbaCommon.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbaCommon.AddInParameter(cmd, "WebGoodsNum", DbType.AnsiString, webGoodsNum);
                        DataSet ds = dbaCommon.ExecuteDataSet(cmd);

                        ds.Tables[0].TableName = "KS2_GoodsPromotionRuleLog";
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(GetGoodsPromotionRule)", ex, stbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 批量获取当前商品促销规则
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        /// <param name="dtWebGoodsNum">电商货品数字ID表</param>
        /// <returns>DataTable</returns>
        public DataTable GetGoodsPromotionRule(string ksCustomer_ID, DataTable dtWebGoodsNum)
        {
            DatabaseExtend.Database dbaCommon = DatabaseService.NewDatabase();
            StringBuilder stbSql = new StringBuilder();
            try
            {
                using (DbConnection sqlConn = dbaCommon.CreateConnection())
                {
                    sqlConn.Open();

                    // The input table must have a WebGoodsNum column, because the index and the
                    // join below both use it. The clustered index on that column supports the join
                    // against the log table.
                    string tmpTBName = DatabaseService.DataTableToSqlTmpTable(dbaCommon, sqlConn, dtWebGoodsNum);
                    Tool.CreateClusteredIndex(dbaCommon, sqlConn, stbSql, tmpTBName, "WebGoodsNum");

                    // The builder was handed to the index helper above, so it is cleared here
                    // before the query text is built.
                    stbSql.Length = 0;
                    // DISTINCT collapses repeats caused by the join. If dtWebGoodsNum lists goods
                    // 123 twice, each matching rule would otherwise come back twice.
                    stbSql.AppendLine(" SELECT DISTINCT A.KSCustomer_ID, A.WebGoodsNum, A.IsEffec, A.RuleName, A.RuleType, A.StartTime, A.EndTime, A.RuleMessage, A.LastUpdateTime");
                    stbSql.AppendLine(" FROM [KS2_GoodsPromotionRuleLog] A ");
                    stbSql.AppendLine(" INNER JOIN [" + tmpTBName + "] B ON A.WebGoodsNum = B.WebGoodsNum ");
                    // The customer comes from the parameter, so the input table only needs to
                    // supply goods numbers.
                    stbSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID ");
                    stbSql.AppendLine("     AND A.StartTime <= GETDATE() ");
                    stbSql.AppendLine("     AND A.EndTime >= GETDATE() ");
                    stbSql.AppendLine("     AND (A.IsEffec = 1 OR A.IsEffec IS NULL)");
                    using (DbCommand cmd = dbaCommon.GetSqlStringCommand(stbSql.ToString()))
                    {
                        cmd.Connection = sqlConn;
                        dbaCommon.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        DataSet ds = dbaCommon.ExecuteDataSet(cmd);

                        ds.Tables[0].TableName = "KS2_GoodsPromotionRuleLog";
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(GetGoodsPromotionRule)", ex, stbSql.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
