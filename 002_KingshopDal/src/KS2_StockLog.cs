/*
 * Writes stock-synchronisation log rows into KS2_StockLog, either from one entity or in bulk from
 * a DataTable shaped like the table, whose empty form GetTempTable supplies. Either write can be
 * handed to a thread-pool call through SaveStockLogAsync. ClearOldStockLog purges stock-log and
 * promotion-rule-log rows older than a given number of days and drops stale tables by name prefix.
 * The bulk write and the purge log errors and swallow them, while the entity write and
 * GetTempTable log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    public class KS2_StockLog
    {
        /// <summary>
        /// 批量保存库存日志
        /// </summary>
        /// <param name="dt">必须和KS2_StockLog结构一样,除LastUpdateTime</param>
        public  void SaveStockLog(DataTable dt)
        {

            // The caller's rows are copied into a temporary table and inserted with one INSERT ...
            // SELECT, so the whole batch goes in as a single statement.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    //生成临时表
                    var nameDic = new Dictionary<string, string>() { { "FailMessage", "max" } };
                    string tempTable = DatabaseService.DataTableToSqlTmpTable(database, connection, null, dt, 0, nameDic);

                    #region 保存库存日志
                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO [KS2_StockLog](AutoID,[KSCustomer_ID],[Barcode],[WebGoods_No],[WebGoods_Name] ");
                    strSql.AppendLine("                        ,[LastUpdateTime],[OnlineQuantity],[UpdateQuantity],[IsSuccess],[FailMessage],[SyncType])");
                    // AutoID is a fresh NEWID() for each row; any AutoID in the caller's DataTable
                    // is ignored.
                    strSql.AppendLine("SELECT NEWID(),KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name ");
                    strSql.AppendLine("                        ,LastUpdateTime,OnlineQuantity,UpdateQuantity,IsSuccess,FailMessage,SyncType");
                    strSql.AppendLine("FROM [" + tempTable + "]");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.ExecuteNonQuery(cmd);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers, including the background call
                // from SaveStockLogAsync, see no failure.
                Log.SaveLog("KS2_StockLog(SaveStockLog)", ex, strSql.ToString());
            }
        }

        /// <summary>
        /// 获取临时表
        /// </summary>
        /// <returns></returns>
        public DataTable GetTempTable()
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    strSql.Length = 0;
                    // WHERE 1=2 matches no row, so the result is an empty table with
                    // KS2_StockLog's columns, ready for a caller to fill and pass to the bulk
                    // SaveStockLog.
                    strSql.AppendLine("SELECT * FROM KS2_StockLog WHERE 1=2");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        return database.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockLog(GetTempTable)", ex, strSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 保存商品同步日志
        /// </summary>
        /// <param name="stockLog"></param>
        public  void SaveStockLog(Kingshop.Entity.KS2_StockLog stockLog)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();

                    #region 保存库存日志
                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO [KS2_StockLog](AutoID,[KSCustomer_ID],[Barcode],[WebGoods_No],[WebGoods_Name] ");
                    strSql.AppendLine("                        ,[LastUpdateTime],[OnlineQuantity],[UpdateQuantity],[IsSuccess],[FailMessage],[SyncType])");
                    // Same column list as the bulk insert, with values bound from the entity's
                    // properties as parameters.
                    strSql.AppendLine("SELECT NEWID(),@KSCustomer_ID,@Barcode,@WebGoods_No,@WebGoods_Name ");
                    strSql.AppendLine("                        ,@LastUpdateTime,@OnlineQuantity,@UpdateQuantity,@IsSuccess,@FailMessage,@SyncType");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, stockLog.KSCustomer_ID);
                        database.AddInParameter(cmd, "Barcode", DbType.AnsiString, stockLog.Barcode);
                        database.AddInParameter(cmd, "WebGoods_No", DbType.AnsiString, stockLog.WebGoods_No);
                        database.AddInParameter(cmd, "WebGoods_Name", DbType.AnsiString, stockLog.WebGoods_Name);
                        // LastUpdateTime is bound as AnsiString rather than a date type, so the
                        // database converts the text on insert.
                        database.AddInParameter(cmd, "LastUpdateTime", DbType.AnsiString, stockLog.LastUpdateTime);
                        database.AddInParameter(cmd, "OnlineQuantity", DbType.Int32, stockLog.OnlineQuantity);
                        database.AddInParameter(cmd, "UpdateQuantity", DbType.Int32, stockLog.UpdateQuantity);
                        database.AddInParameter(cmd, "IsSuccess", DbType.Boolean, stockLog.IsSuccess);
                        database.AddInParameter(cmd, "FailMessage", DbType.AnsiString, stockLog.FailMessage);
                        database.AddInParameter(cmd, "SyncType", DbType.AnsiString, stockLog.SyncType);
                        database.ExecuteNonQuery(cmd);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockLog(SaveStockLog)", ex, strSql.ToString());
                // A second entry records FailMessage on its own; throw; then rethrows with the
                // original stack trace.
                Log.SaveLog("KS2_StockLog(SaveStockLog)-StockLog.FailMessage", ex, stockLog.FailMessage);
                throw;
            }
        }

        private delegate void SaveStockLogDelegate(Kingshop.Entity.KS2_StockLog log);
        /// <summary>
        /// 生成库存和日志
        /// </summary>
        /// <param name="log"></param>
        public void SaveStockLogAsync(Kingshop.Entity.KS2_StockLog log)
        {
            try
            {
                // BeginInvoke queues the entity SaveStockLog on a thread-pool thread and returns
                // at once. No callback is given and EndInvoke is not called, so an exception
                // thrown by that overload is not seen here; this catch covers only failures in
                // starting the call.
                SaveStockLogDelegate saveStockLogDelegate = new SaveStockLogDelegate(SaveStockLog);
                saveStockLogDelegate.BeginInvoke(log, null, null);
            }
            catch (Exception ex)
            {
                string param = string.Format("参数：KSCustomer_ID='{0}',Barcode='{1}',OnlineQuantity='{2}',UpdateQuantity='{3}'", log.KSCustomer_ID, log.Barcode, log.OnlineQuantity, log.UpdateQuantity);
                Log.SaveLog("KS2_StockLog.SaveStockLogAsync(Entity.KS2_StockLog log)", ex, param);
            }
        }

        private delegate void SaveStockLogFromDataTableDelegate(DataTable dt);
        /// <summary>
        /// 生成库存和日志
        /// </summary>
        /// <param name="dt"></param>
        public void SaveStockLogAsync(DataTable dt)
        {
            try
            {
                // The target here is the bulk overload, which logs its own errors instead of
                // throwing.
                SaveStockLogFromDataTableDelegate saveStockLogDelegate = new SaveStockLogFromDataTableDelegate(SaveStockLog);
                saveStockLogDelegate.BeginInvoke(dt, null, null);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockLog.SaveStockLogAsync(DataTable dt)", ex.ToString());
            }
        }

        /// <summary>
        /// 清理老数据
        /// </summary>
        /// <param name="days">几天之前</param>
        public void ClearOldStockLog(int days)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    #region 每次只删除5000条,跳出条件为最后一次删除数为0
                    // Deletes in batches of 5000 until a pass removes nothing: 12,000 old rows
                    // take passes of 5000, 5000, 2000 and a final 0.
                    int deleteRows = 0;
                    do
                    {
                        strSql.Length = 0;
                        strSql.AppendLine(" DELETE TOP(5000) A");
                        strSql.AppendLine(" FROM [KS2_StockLog] A");
                        strSql.AppendLine(" WHERE 1 = 1");
                        // days is spliced in as a number; with days 30 the cutoff is the current
                        // time minus 30 days, and rows with LastUpdateTime before it are removed.
                        strSql.AppendLine("     AND A.LastUpdateTime < DATEADD(dd,-" + days + ", GETDATE()) ");
                        using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                        {
                            cmd.Connection = connection;
                            deleteRows = database.ExecuteNonQuery(cmd);
                        }
                        if (deleteRows > 0)
                        {
                            //休息0.1s 为了减轻长期删除对系统造成的负担
                            System.Threading.Thread.Sleep(100);
                        }
                    } while (deleteRows > 0);
                    #endregion

                    #region 删除超时卡促销规则
                    strSql.Length = 0;
                    strSql.AppendLine(" DELETE A");
                    strSql.AppendLine(" FROM [KS2_GoodsPromotionRuleLog] A");
                    strSql.AppendLine(" WHERE 1 = 1");
                    // Promotion-rule log rows are compared by EndTime against the same cutoff and
                    // go in one unbatched DELETE.
                    strSql.AppendLine("     AND A.EndTime < DATEADD(dd,-" + days + ", GETDATE()) ");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.ExecuteNonQuery(cmd);
                    }
                    #endregion

                    #region 删除无效kssortingstock表
                    strSql.Length = 0;
                    // A cursor walks sys.tables for names longer than 13 characters whose first 13
                    // match 'KsSoringStock' case-insensitively and that were both created and last
                    // modified more than 2 days ago, and drops each one with dynamic SQL.
                    strSql.AppendLine("	DECLARE @TableName VARCHAR(1000) ");
                    strSql.AppendLine("	DECLARE @SQL VARCHAR(500) ");
                    strSql.AppendLine("	DECLARE curselect CURSOR LOCAL FOR ");
                    strSql.AppendLine("	    SELECT NAME ");
                    strSql.AppendLine("	        FROM sys.tables A ");
                    strSql.AppendLine("	        WHERE ");
                    strSql.AppendLine("	            UPPER(LEFT(A.name, 13)) = UPPER('KsSoringStock') AND LEN(A.name) > 13 ");
                    strSql.AppendLine("	            AND DATEDIFF(day, A.create_date, GETDATE()) > 2 ");
                    strSql.AppendLine("	            AND DATEDIFF(day, A.modify_date, GETDATE()) > 2 ");
                    strSql.AppendLine("	OPEN curselect ");
                    strSql.AppendLine("	FETCH NEXT FROM curselect INTO @Tablename ");
                    strSql.AppendLine("	WHILE @@FETCH_STATUS = 0 ");
                    strSql.AppendLine("	BEGIN ");
                    strSql.AppendLine("	    SET @SQL = 'DROP TABLE ' + @TableName ");
                    strSql.AppendLine("	    EXECUTE(@SQL) ");
                    strSql.AppendLine("	    FETCH NEXT FROM curselect INTO @Tablename ");
                    strSql.AppendLine("	END ");
                    strSql.AppendLine("	DEALLOCATE curselect ");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.ExecuteNonQuery(cmd);
                    }
                    #endregion
                }
                // Reached only when all three steps succeed; a failure in any step jumps to the
                // catch, which logs that step's SQL and does not rethrow, so the later steps are
                // skipped.
                Log.SaveLog("KS2_StockLog(ClearOldStockLog)", string.Format("定时清理{0}天之前的库存同步日志",days));
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockLog(ClearOldStockLog)", ex,strSql.ToString());
            }
        }


    }

}
