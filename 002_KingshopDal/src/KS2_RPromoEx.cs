/*
 * Reads and updates the promotion tables through chains of SQL steps, passing generated
 * temporary-table names from one statement or stored procedure to the next. GetEffectiveRPromo
 * loads the promotions in force now, together with their customers, conditions, contents,
 * properties and overlaps. GetConditionDetail and GetContentDetailAndStock expand a caller's
 * condition or content list through stored procedures, and the latter adds usable stock per
 * barcode. SaveGivenQuantity adds handed-out quantities to the content totals and records each row
 * in a log. Each method opens its own connection, runs every step on it, and on failure logs the
 * SQL text held at that moment before rethrowing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;
namespace Kingshop.Dal
{
    /// <summary>
    /// Has no fields; every method creates its own Database through DatabaseService, so an instance
    /// keeps no state between calls.
    /// </summary>
    public class KS2_RPromoEx
    { 
        /// <summary>
        /// 是否存在
        /// </summary>
        /// <returns></returns>
        public bool ExistsRPromoEx()
        {
            // When the table itself is missing, the method answers false without opening a
            // connection, so callers on a database without this table get no SQL error.
            if (!Tool.ExistsTable("KS2_RPromoEx"))
            {
                return false;
            }
            bool flag = false;
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT COUNT(*)");
                    strSql.AppendLine(" FROM KS2_RPromoEx A ");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        // ExecuteScalar yields the row count, converted through ConvertService;
                        // true needs at least one row, so an existing but empty table also gives
                        // false.
                        flag = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // strSql is declared outside the try, so the log entry carries whatever SQL text
                // was last built when the failure happened.
                Log.SaveLog("KS2_RPromoEx(ExistsRPromoEx)", ex, strSql.ToString());
                throw ex;
            }
            return flag;
        }
        /// <summary>
        /// 获取生效打折
        /// </summary>
        /// <returns></returns>
        public DataSet GetEffectiveRPromo()
        {
            // Every step below runs on this one connection. The first statement fixes the set of
            // promotion rows, and each later query filters with EXISTS against that table, so all
            // six result sets describe the same promotions.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    #region 获取日期范围内合法的打折
                    // The generated name is bracketed when spliced into SQL and is reused by the
                    // stored procedure and by every later query.
                    string tempRPromoIDTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine("INTO [" + tempRPromoIDTable + "]");
                    strSql.AppendLine(" FROM KS2_RPromoEx A ");
                    // The window is half-open: a promotion counts from its TakeEffectDate
                    // inclusive up to, but not including, its LapseDate, and only rows with Posted
                    // 1 and Cancel 0 qualify.
                    strSql.AppendLine("WHERE A.TakeEffectDate <= GETDATE() AND A.LapseDate > GETDATE()");
                    strSql.AppendLine("AND A.Posted = 1 AND A.Cancel = 0");
                    strSql.AppendLine("ORDER BY A.Priority");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        int result = cmd.ExecuteNonQuery();
                        // A zero affected-row count means no promotion qualified, and the method
                        // then returns null instead of a DataSet, so callers must test for null
                        // before reading tables.
                        if (result == 0)
                        {
                            return null;
                        }
                    }
                    #endregion
                    #region 取得客户有效的打折
                    string tempDataTable = DatabaseService.NewTempTableName();
                    // The procedure receives the promotion table's name and a fresh name for its
                    // output; the final batch reads that output table as the customer result set.
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetRPromoExKSCustomer"))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "RPromoIDTable", DbType.AnsiString, tempRPromoIDTable);
                        database.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempDataTable);
                        cmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 获取优惠内容表
                    string tempContentTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine("INTO [" + tempContentTable + "]");
                    strSql.AppendLine(" FROM KS2_RPromoExContent A ");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tempRPromoIDTable + "] CA WHERE CA.RPromoID = A.RPromoID)");
                    // Only content rows with quota left are kept, and NULL counts as 0. GivenTotal
                    // 4 with RPromoTotal 5 stays, 5 with 5 drops out, and a row whose RPromoTotal
                    // is NULL never qualifies because 0 < 0 is false.
                    strSql.AppendLine("AND ISNULL(A.GivenTotal,0) < ISNULL(A.RPromoTotal,0) ");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion
                    // One batch of six SELECTs, separated by blank lines, yields six result sets;
                    // their order must match the TableName assignments made after execution.
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM KS2_RPromoEx A ");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tempRPromoIDTable + "] CA WHERE CA.RPromoID = A.RPromoID)");
                    strSql.AppendLine("");
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM [" + tempDataTable + "] A ");
                    // Customer rows come sorted by promotion, group and customer, and content rows
                    // by promotion, group and priority.
                    strSql.AppendLine("ORDER BY A.RPromoID,A.GroupID,A.KSCustomer_ID");
                    strSql.AppendLine("");
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM KS2_RPromoExCondition A ");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tempRPromoIDTable + "] CA WHERE CA.RPromoID = A.RPromoID)");
                    strSql.AppendLine("");
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM [" + tempContentTable + "] A ");
                    strSql.AppendLine("ORDER BY A.RPromoID,A.GroupID,A.Priority");
                    strSql.AppendLine("");
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM KS2_RPromoExProp A ");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tempRPromoIDTable + "] CA WHERE CA.RPromoID = A.RPromoID)");
                    //查询可能重叠的打折
                    strSql.AppendLine("");
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM KS2_RPromoExOverlap A ");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tempRPromoIDTable + "] CA WHERE CA.RPromoID = A.RPromoID)");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        // ExecuteDataSet returns the sets as Tables[0] to Tables[5] in batch
                        // order; the names set here are what callers look the tables up by.
                        DataSet ds = database.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_RPromoEx";
                        ds.Tables[1].TableName = "KS2_RPromoExKSCustomer";
                        ds.Tables[2].TableName = "KS2_RPromoExCondition";
                        ds.Tables[3].TableName = "KS2_RPromoExContent";
                        ds.Tables[4].TableName = "KS2_RPromoExProp";
                        ds.Tables[5].TableName = "KS2_RPromoExOverlap";//可能重叠的打折
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RPromoEx(GetEffectiveRPromo)", ex, strSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 满赠发奖品时条件详情，取得条件的一些信息
        /// </summary>
        /// <param name="dtCondition">条件</param>
        /// <returns>条件列表</returns>
        public DataTable GetConditionDetail(DataTable dtCondition)
        {
            // Copies the caller's condition rows into a temporary table, lets
            // p_GetRPromoConditionBarCodeList write its result into a second generated table, and
            // returns that table's rows.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    // DataTableToSqlTmpTable creates the table through this open connection and
                    // returns its name, which goes to the procedure as RPromoListTable.
                    string tempRPromoListTable = DatabaseService.DataTableToSqlTmpTable(database, connection, dtCondition);
                    string tempDataTable = DatabaseService.NewTempTableName();
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetRPromoConditionBarCodeList"))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "RPromoListTable", DbType.AnsiString, tempRPromoListTable);
                        database.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempDataTable);
                        cmd.ExecuteNonQuery();
                    }
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.*");
                    strSql.AppendLine(" FROM [" + tempDataTable + "] A ");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        DataSet ds = database.ExecuteDataSet(cmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // If the procedure call fails, strSql is still empty, so the log entry carries no
                // SQL text.
                Log.SaveLog("KS2_RPromoEx(GetConditionDetail)", ex, strSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获得Content的详细，并且取得相关库存
        /// </summary>
        /// <param name="dtCondition">条件</param>
        /// <param name="ksCustomer_ID">客户</param>
        /// <returns>内容详细和相关库存</returns>
        public DataSet GetContentDetailAndStock(DataTable dtCondition, string ksCustomer_ID)
        {
            // Builds the content barcode list, gathers usable stock for the goods behind those
            // barcodes from the customer's own stock points and its warehouses, merges the two
            // sources per goods, colour and length, and turns the sizes back into barcode rows.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    #region 创建临时表
                    string tempRPromoListTable = DatabaseService.DataTableToSqlTmpTable(database, connection, dtCondition);
                    string tempDataTable = DatabaseService.NewTempTableName();
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetRPromoContentBarCodeList"))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "RPromoListTable", DbType.AnsiString, tempRPromoListTable);
                        database.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempDataTable);
                        cmd.ExecuteNonQuery();
                    }
                    string tempGoodsTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // DISTINCT collapses barcodes of the same goods, so each Goods_no appears once
                    // in the goods list given to both stock procedures.
                    strSql.AppendLine("SELECT DISTINCT B.Goods_no ");
                    strSql.AppendLine("INTO [" + tempGoodsTable + "]");
                    strSql.AppendLine("FROM [" + tempDataTable + "] A");
                    strSql.AppendLine("INNER JOIN BarCode B ON A.BarCode = B.BarCode");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    string tempCustomerTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // The customer's KS2_Stock rows are split by Type: Type 1 rows become the
                    // Customer_ID list here, and Type 2 rows become the Warehouse_No list next.
                    strSql.AppendLine("SELECT StockID AS Customer_ID");
                    strSql.AppendLine("INTO [" + tempCustomerTable + "]");
                    strSql.AppendLine("FROM KS2_Stock");
                    strSql.AppendLine("WHERE [Type]=1 AND KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        // The customer ID is bound as a parameter, not spliced into the text.
                        database.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                    string tempWarehouseTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT StockID AS Warehouse_No");
                    strSql.AppendLine("INTO [" + tempWarehouseTable + "]");
                    strSql.AppendLine("FROM KS2_Stock");
                    strSql.AppendLine("WHERE [Type]=2 AND KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                    string tempCustomerStockDetailTable = DatabaseService.NewTempTableName();
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempCustomerStockDetailTable);
                        database.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tempGoodsTable);
                        database.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, tempCustomerTable);
                        cmd.ExecuteNonQuery();
                    }
                    string tempWarehouseStockDetailTable = DatabaseService.NewTempTableName();
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        cmd.Connection = connection;
                        // Warehouse_No and Goods_No go in as empty strings while the warehouse and
                        // goods lists are passed by table name; IsTotal is false.
                        database.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, "");
                        database.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, tempWarehouseTable);
                        database.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                        database.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tempGoodsTable);
                        database.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempWarehouseStockDetailTable);
                        database.AddInParameter(cmd, "IsTotal", DbType.Boolean, false);
                        cmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 合并两张表(客户和仓库库存表)
                    string tempStockDetailTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // One row per Goods_No, ColorID and Long from the customer stock; the size
                    // columns come from Tool.GetListSizeString and, under GROUP BY, must be
                    // aggregates per key.
                    strSql.AppendLine("SELECT Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine("INTO [" + tempStockDetailTable + "]");
                    strSql.AppendLine("FROM [" + tempCustomerStockDetailTable + "]");
                    strSql.AppendLine("GROUP BY Goods_No,ColorID,Long");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    strSql.Length = 0;
                    // Warehouse stock is appended to the same table, so a key held in both
                    // customer and warehouse stock now has two rows.
                    strSql.AppendLine("INSERT INTO [" + tempStockDetailTable + "]");
                    strSql.AppendLine("SELECT Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine("FROM [" + tempWarehouseStockDetailTable + "]");
                    strSql.AppendLine("GROUP BY Goods_No,ColorID,Long");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    string tempRowTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Grouping again merges those rows into one per key, and this combined table
                    // is passed to p_GetColDataFromSize as RowTable.
                    strSql.AppendLine("SELECT Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine("INTO [" + tempRowTable + "]");
                    strSql.AppendLine("FROM [" + tempStockDetailTable + "]");
                    strSql.AppendLine("GROUP BY Goods_No,ColorID,Long");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    } 
                    #endregion
                    string tempColTable = DatabaseService.NewTempTableName();
                    // The join below relies on the ColTable output carrying Goods_No, ColorID,
                    // Long, Size and Quantity columns.
                    using (DbCommand cmd = database.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "RowTable", DbType.AnsiString, tempRowTable);
                        database.AddInParameter(cmd, "ColTable", DbType.AnsiString, tempColTable);
                        database.AddInParameter(cmd, "IsDelNull", DbType.Boolean, 1);//清除空格
                        cmd.ExecuteNonQuery();
                    }
                    #region 将表转化关系为BarCode,Amount,Balance
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT B.Barcode,A.Quantity");
                    strSql.AppendLine("FROM [" + tempColTable + "] A");
                    // Each stock row is matched to its barcode on all four keys; a size with no
                    // BarCode row is dropped by the inner join.
                    strSql.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    #endregion
                    //条件接赠转化已经完成
                    strSql.AppendLine("SELECT * FROM [" + tempDataTable + "] A");
                    // The command holds two SELECTs, so the DataSet gets the stock rows first and
                    // the content barcode rows second.
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        DataSet ds = database.ExecuteDataSet(cmd);
                        //表 Stock 用于生成库存信息
                        ds.Tables[0].TableName = "Stock";
                        //表 KS2_RPromoExContentDetail 用于满赠条件改造使用
                        ds.Tables[1].TableName = "KS2_RPromoExContentDetail";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RPromoEx(GetContentDetailAndStock)", ex, strSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 保存赠送数量
        /// </summary>
        /// <param name="dtGiven"></param>
        /// <returns></returns>
        public int SaveGivenQuantity(DataTable dtGiven)
        {
            // Adds the handed-out quantities to GivenTotal of the matching content rows, then
            // copies every input row into KS2_RPromoExGivenLog; the return value is the number of
            // log rows inserted.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    string tempDataTable = DatabaseService.DataTableToSqlTmpTable(database, connection, dtGiven);
                    string tempGroupTable;
                    tempGroupTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Rows are summed per content first: two rows for the same RPromoID, GroupID
                    // and ContentID with Quantity 2 and 3 become one row of 5. Without this, an
                    // UPDATE ... FROM whose join matches several source rows applies only one of
                    // them. CAST makes the sum an integer whatever type the copied Quantity column
                    // has.
                    strSql.AppendLine("SELECT A.RPromoID,A.GroupID,A.ContentID,SUM(CAST(A.Quantity AS INT)) Quantity");
                    strSql.AppendLine("INTO [" + tempGroupTable + "]");
                    strSql.AppendLine(" FROM [" + tempDataTable + "] A ");
                    strSql.AppendLine("GROUP BY A.RPromoID,A.GroupID,A.ContentID");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    strSql.Length = 0;
                    // ISNULL lets a content row never given before start from 0, so NULL plus 5
                    // becomes 5 instead of staying NULL. Raising GivenTotal is what drops a
                    // content from GetEffectiveRPromo once it reaches RPromoTotal.
                    strSql.AppendLine("UPDATE KS2_RPromoExContent SET GivenTotal = ISNULL(GivenTotal,0) + Quantity");
                    strSql.AppendLine(" FROM KS2_RPromoExContent A ");
                    strSql.AppendLine(" INNER JOIN [" + tempGroupTable + "] B ON A.RPromoID = B.RPromoID AND A.GroupID = B.GroupID AND A.ContentID = B.ContentID");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                    }
                    #region 保存Logs
                    strSql.Length = 0;
                    // The log keeps the ungrouped rows, one per order and barcode, so its count
                    // can exceed the number of contents updated.
                    strSql.AppendLine("INSERT KS2_RPromoExGivenLog(EOrderID, RPromoID, GroupID, ContentID, BarCode, Quantity, UpdateTime)");
                    strSql.AppendLine("SELECT EOrderID, RPromoID, GroupID, ContentID, BarCode, Quantity, UpdateTime ");
                    strSql.AppendLine("  FROM [" + tempDataTable + "]");
                    using (DbCommand cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        return cmd.ExecuteNonQuery();
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RPromoEx(SaveGivenQuantity)", ex, strSql.ToString());
                throw ex;
            }
        }

    }
}
