/*
 * Manages online stock for a shop sync: it moves a product's newest on-sale record into a
 * leave-sale table and logs the attempt, sums a product's on-sale stock, and builds stock tables
 * per warehouse or per customer. The stock builders work in stages on one open connection and pass
 * results between steps by table name. GetWarehouseStock and GetCustomerStock create a result
 * table and return its name, which the matching ...StockTable method then reads. The other helpers
 * resolve which customers, warehouses or KS/stock pairs KS2_Stock or KS2_StoreStockRange covers.
 * They expand a StockID of '全部' to every matching master row.
 */
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Kingshop.Dal
{
    public partial class KS2_StockSync
    {
        #region AM上架下架处理
        /// <summary>
        /// AM脱销下架记录
        /// </summary>
        public void SaveAMLeaveLine(string ksCustomer_ID, string productID, string barcode, string webGoods_Name, int quantity, bool isAutoUpdate)
        {
            // Moves the newest android_mall_on_sale row for productID into android_mall_leave_sale
            // and then deletes it, both inside one transaction. The lookup runs before the
            // transaction is opened, so a product with no on-sale row returns without ever
            // starting one.
            Database database = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DbCommand cmd;
            
            // The log entry is filled in as a success up front, and only the catch block changes
            // it. The finally block saves it on every exit, including the early return when no
            // on-sale row exists, so that case is also logged as a successful removal.
            Kingshop.Entity.KS2_StockLog ksStockLog = new Kingshop.Entity.KS2_StockLog();
            ksStockLog.Barcode = barcode;
            ksStockLog.FailMessage = "自动下架成功!";
            ksStockLog.IsSuccess = true;
            ksStockLog.KSCustomer_ID = ksCustomer_ID;
            ksStockLog.LastUpdateTime = DateTime.Now;
            // OnlineQuantity and UpdateQuantity both take the caller's quantity unchanged; this
            // method reads no stock itself.
            ksStockLog.OnlineQuantity = quantity;
            // SyncType here and the remark written to android_mall_leave_sale below both switch on
            // isAutoUpdate, so the two tables agree on automatic versus manual.
            if (isAutoUpdate) ksStockLog.SyncType = "自动";
            else ksStockLog.SyncType = "手工";
            ksStockLog.UpdateQuantity = quantity;
            ksStockLog.WebGoods_Name = webGoods_Name;
            ksStockLog.WebGoods_No = productID;
            
            using (DbConnection connection = database.CreateConnection())
            {
                connection.Open();
                // Stays null until BeginTransaction runs, so the catch block rolls back only when
                // the insert or the delete failed, not the lookup.
                DbTransaction transaction = null;
                try
                {
                    // The builder is reset before each statement and left as it is on failure, so
                    // the SQL passed to Log.SaveLog is the statement that was built last before
                    // the exception.
                    strSql.Length = 0;
                    // TOP(1) with create_date DESC picks only the most recent on-sale row for the
                    // product; any older rows for the same product stay in android_mall_on_sale.
                    strSql.AppendLine("SELECT TOP(1) A.id");
                    strSql.AppendLine(" FROM android_mall_on_sale A");
                    strSql.AppendLine(" WHERE A.ProductID = @ProductID");
                    strSql.AppendLine(" ORDER BY A.create_date DESC");
                    string onSaleId;
                    using (cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "ProductID", DbType.AnsiString, productID);
                        object obj = database.ExecuteScalar(cmd);
                        // The scalar is turned into a string id, and the check below returns when
                        // that id is null or empty.
                        onSaleId = ConvertService.ConvertToString(obj);
                    }
                    if (string.IsNullOrEmpty(onSaleId))
                    {
                        // Returning here still runs the finally block, which closes the connection
                        // and saves the log entry still marked as a success.
                        return;
                    }
                    // The insert and the delete share this transaction, so either both take effect
                    // or, after a rollback, neither does.
                    transaction = connection.BeginTransaction();

                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO android_mall_leave_sale");
                    strSql.AppendLine("(");
                    strSql.AppendLine("  [id]");
                    strSql.AppendLine(" ,[OnSaleId]");
                    strSql.AppendLine(" ,[ProductID]");
                    strSql.AppendLine(" ,[create_date]");
                    strSql.AppendLine(" ,[examined_date]");
                    strSql.AppendLine(" ,[leave_date]");
                    strSql.AppendLine(" ,[remark]");
                    strSql.AppendLine(")");
                    strSql.AppendLine("VALUES");
                    strSql.AppendLine("(");
                    strSql.AppendLine("  @id");
                    strSql.AppendLine(" ,@OnSaleId");
                    strSql.AppendLine(" ,@ProductID");
                    // create_date, examined_date and leave_date all come from the database server
                    // clock via getdate(), not from the DateTime.Now used for the log entry.
                    strSql.AppendLine(" ,getdate()");
                    strSql.AppendLine(" ,getdate()");
                    strSql.AppendLine(" ,getdate()");
                    strSql.AppendLine(" ,@remark");
                    strSql.AppendLine(")");
                    using (cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.Transaction = transaction;
                        // The new id is a GUID with its hyphens removed, leaving 32 hex
                        // characters, sent as an AnsiString.
                        database.AddInParameter(cmd, "id", DbType.AnsiString, Guid.NewGuid().ToString().Replace("-", ""));
                        // OnSaleId links the leave record to the on-sale row that is about to be
                        // deleted, which is why the insert runs before the delete.
                        database.AddInParameter(cmd, "OnSaleId", DbType.AnsiString, onSaleId);
                        database.AddInParameter(cmd, "ProductID", DbType.AnsiString, productID);
                        database.AddInParameter(cmd, "remark", DbType.AnsiString, isAutoUpdate ? "自动下架" : "手工下架");
                        database.ExecuteNonQuery(cmd);
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("DELETE FROM android_mall_on_sale");
                    // Deletes by the id found above rather than by ProductID, so only that single
                    // row is removed.
                    strSql.AppendLine(" WHERE [id] = @OnSaleId");
                    using (cmd = database.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.Transaction = transaction;
                        database.AddInParameter(cmd, "OnSaleId", DbType.AnsiString, onSaleId);
                        database.ExecuteNonQuery(cmd);
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    // Only these two fields change on failure; the message carries the exception
                    // text and the entry is saved in finally.
                    ksStockLog.FailMessage = "自动下架失败，原因："+ex.Message;
                    ksStockLog.IsSuccess = false;
                    Log.SaveLog("KS2_StockSync(SaveAMLeaveLine)", ex, strSql.ToString());
                    // Rethrown after logging, so callers still see the failure; the finally block
                    // runs on the way out and saves the failure log entry.
                    throw ex;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                    // The stock log is written after this connection is closed and is not given
                    // this transaction, so a rollback above does not remove the log entry.
                    KS2_StockLog stockLog = new KS2_StockLog();
                    stockLog.SaveStockLog(ksStockLog);
                }
            }
        }


        /// <summary>
        /// 取AM货品在线库存
        /// </summary>
        /// <param name="productID"></param>
        /// <returns></returns>
        public int GetAMProductStock(string productID)
        {
            // Sums qty over the product's android_mall_on_sale_stock rows. With GROUP BY ProductID
            // and a filter on one product, the query returns at most one row, and none when the
            // product has no stock rows; the scalar then goes to ConvertToInt as null.
            int result = 0;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                DbCommand cmd;
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT SUM(A.qty) TotalQty");
                    sb.AppendLine(" FROM android_mall_on_sale_stock A");
                    sb.AppendLine(" WHERE A.ProductID = @ProductID");
                    // The grouping is on the filtered column, so each product yields at most one
                    // total.
                    sb.AppendLine(" GROUP BY A.ProductID");
                    using (cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        database.AddInParameter(cmd, "ProductID", DbType.AnsiString, productID);
                        object obj = database.ExecuteScalar(cmd);
                        result = ConvertService.ConvertToInt(obj);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Logs the SQL text that was built, then rethrows; the using block has already
                // disposed the connection by the time this runs.
                CommonExtend.Log.SaveLog("KS2_StockSync(GetAMProductStock)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 分仓分货品库存

        /// <summary>
        /// 取经销商分仓分货品库存表
        /// </summary>
        /// <param name="tbCustomer_ID"></param>
        /// <param name="tbGoodsInfo"></param>
        /// <param name="tbRetailOrderID"></param>
        /// <returns></returns>
        public static DataTable GetCustomerStockTable(string tbCustomer_ID,string tbGoodsInfo,string tbRetailOrderID)
        {
            // Overload with no netting table: the empty string fails the IsNullOrWhiteSpace check
            // below and selects the plain read.
            return GetCustomerStockTable(tbCustomer_ID, tbGoodsInfo, tbRetailOrderID, string.Empty);
        }

        /// <summary>
        /// Opens one connection, builds the per-customer stock table with GetCustomerStock, then
        /// reads it back either as is or with the quantities from tbSoringStock subtracted. Returns
        /// null when the customer table has no rows.
        /// </summary>
        public static DataTable GetCustomerStockTable(string tbCustomer_ID, string tbGoodsInfo, string tbRetailOrderID,string tbSoringStock)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Gets back the name of a new result table, or an empty string when
                    // tbCustomer_ID has no rows. That call reuses sb, and sb is reset here before
                    // the next statement is built.
                    string tbResult = GetCustomerStock(db, conn, sb, tbCustomer_ID, tbGoodsInfo, tbRetailOrderID);
                    if (string.IsNullOrEmpty(tbResult))
                    {
                        return null;
                    }

                    if (!string.IsNullOrWhiteSpace(tbSoringStock))
                    {
                        sb.Length = 0;
                        // Net quantity per customer and SKU. Netting rows are summed per StockID,
                        // StockType, goods, color, long and size, and only StockType 1 rows whose
                        // StockID equals Customer_ID match. Example: stock of 10 with netting rows
                        // of 2 and 1 gives 10 - 3 = 7; with no matching netting row, ISNULL turns
                        // B.Quantity into 0 and 10 is kept.
                        sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, SUM(ISNULL(A.Quantity,0)-ISNULL(B.Quantity,0)) AS Quantity");
                        sb.AppendLine("  FROM [" + tbResult + "] A");
                        sb.AppendLine("  LEFT JOIN (");
                        // CONVERT(INT, ...) requires every Quantity in the netting table to be
                        // convertible to an integer, otherwise the query fails and the error is
                        // logged and rethrown.
                        sb.AppendLine("         SELECT CA.StockID, CA.StockType, CA.Goods_No, CA.ColorID, CA.Long, CA.Size, SUM(CONVERT(INT,CA.Quantity)) Quantity ");
                        sb.AppendLine("         FROM [" + tbSoringStock + "] CA ");
                        sb.AppendLine("         GROUP BY CA.StockID, CA.StockType, CA.Goods_No, CA.ColorID, CA.Long, CA.Size");
                        sb.AppendLine("     ) B ON A.Customer_ID = B.StockID AND B.StockType = 1");
                        sb.AppendLine("     AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
                        // Grouping adds up the per-row differences, so each returned row is one
                        // customer and SKU.
                        sb.AppendLine("  GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            DataSet ds = db.ExecuteDataSet(cmd);
                            // Only the first table of the DataSet is returned; it holds the result
                            // of the single SELECT above.
                            return (ds.Tables[0]);
                        }
                    } else
                    {
                        sb.Length = 0;
                        // Plain read of the result table built by GetCustomerStock, with no
                        // netting.
                        sb.AppendLine("SELECT Customer_ID,Goods_No,ColorID,Long,Size,Quantity");
                        sb.AppendLine("  FROM [" + tbResult + "] A");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            DataSet ds = db.ExecuteDataSet(cmd);
                            return (ds.Tables[0]);
                        }
                    }                                  
                }                
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_StockSync(GetWarehouseStockTable)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取库存数据表
        /// </summary>
        /// <param name="tbWarehouse_No"></param>
        /// <param name="tbGoodsInfo"></param>
        /// <param name="tbRetailOrderID"></param>
        /// <returns></returns>
        public static DataTable GetWarehouseStockTable(string tbWarehouse_No, string tbGoodsInfo, string tbRetailOrderID)
        {
            // Overload with no netting table: the empty string makes the overload below take its
            // plain-read branch.
            return GetWarehouseStockTable(tbWarehouse_No, tbGoodsInfo, tbRetailOrderID, string.Empty);
        }

        /// <summary>
        /// Warehouse counterpart of GetCustomerStockTable. It follows the same stages and the same
        /// null rule, but is keyed by Warehouse_No and matches only StockType 2 netting rows.
        /// </summary>
        public static DataTable GetWarehouseStockTable(string tbWarehouse_No, string tbGoodsInfo, string tbRetailOrderID, string tbSoringStock)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbResult = GetWarehouseStock(db, conn, sb, tbWarehouse_No, tbGoodsInfo, tbRetailOrderID);
                    if (string.IsNullOrEmpty(tbResult))
                    {
                        return null;
                    }
                    if (!string.IsNullOrWhiteSpace(tbSoringStock))
                    {
                        sb.Length = 0;
                        // Example: warehouse W1 holds 8 of a SKU and the StockType 2 rows for W1
                        // in the netting table total 5, giving 3. StockType 1 rows for the same id
                        // are not matched here.
                        sb.AppendLine("SELECT A.Warehouse_No, A.Goods_No, A.ColorID, A.Long, A.Size, SUM(ISNULL(A.Quantity,0)-ISNULL(B.Quantity,0)) AS Quantity");
                        sb.AppendLine("  FROM [" + tbResult + "] A");
                        sb.AppendLine("  LEFT JOIN (");
                        sb.AppendLine("         SELECT CA.StockID, CA.StockType, CA.Goods_No, CA.ColorID, CA.Long, CA.Size, SUM(CONVERT(INT,CA.Quantity)) Quantity ");
                        sb.AppendLine("         FROM [" + tbSoringStock + "] CA ");
                        sb.AppendLine("         GROUP BY CA.StockID, CA.StockType, CA.Goods_No, CA.ColorID, CA.Long, CA.Size");
                        sb.AppendLine("     ) B ON A.Warehouse_No = B.StockID AND B.StockType = 2");
                        sb.AppendLine("     AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
                        sb.AppendLine("  GROUP BY A.Warehouse_No, A.Goods_No, A.ColorID, A.Long, A.Size");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            DataSet ds = db.ExecuteDataSet(cmd);
                            return (ds.Tables[0]);
                        }
                    } else
                    {
                        sb.Length = 0;
                        // Plain read of the result table built by GetWarehouseStock.
                        sb.AppendLine("SELECT Warehouse_No,Goods_No,ColorID,Long,Size,Quantity");
                        sb.AppendLine("  FROM [" + tbResult + "] A");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            DataSet ds = db.ExecuteDataSet(cmd);
                            return (ds.Tables[0]);
                        }
                    }                                   
                }
            }
            catch(Exception ex)
            {
                // Logs the last SQL built, including SQL left in sb by GetWarehouseStock if a
                // stage there failed, then rethrows.
                CommonExtend.Log.SaveLog("KS2_StockSync(GetWarehouseStockTable)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 货库分仓分货品库存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbWarehouse_No"></param>
        /// <param name="tbGoodsInfo"></param>
        /// <param name="tbRetailOrderID"></param>
        /// <returns></returns>
        public static string GetWarehouseStock(Database db, DbConnection conn, StringBuilder sb, string tbWarehouse_No, string tbGoodsInfo, string tbRetailOrderID)
        {
            //检查表是否存在或是否存在记录
            sb.Length = 0;
            // SELECT TOP(1) '' returns a non-null empty string when the table has at least one
            // row, and a null scalar when it has none. Null therefore means there are no
            // warehouses to read, and no new tables are created.
            sb.AppendLine("SELECT TOP(1) '' AS RES");
            sb.AppendLine("  FROM [" + tbWarehouse_No + "] A");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                object result = cmd.ExecuteScalar();
                if (result == null)
                {
                    return string.Empty;
                }
            }

            // Four new table names: the result table, which is returned and left for the caller,
            // and three intermediate tables that are dropped at the end.
            string tbResult = DatabaseService.NewTempTableName();//最终结果

            string tbGoods_No = DatabaseService.NewTempTableName();
            string tbRowData = DatabaseService.NewTempTableName();
            string tbColData = DatabaseService.NewTempTableName();

            sb.Length = 0;
            // The distinct goods numbers from the requested SKU list, indexed on Goods_No, are
            // what the stock procedure receives in place of the full SKU table.
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine("  INTO [" + tbGoods_No + "]");
            sb.AppendLine("  FROM [" + tbGoodsInfo + "] A");
            Tool.ExecuteNonQuery(db, conn, sb.ToString());
            Tool.CreateClusteredIndex(db, conn, sb, tbGoods_No, "Goods_No");

            //读这些货库下所有货品的可用库存
            sb.Length = 0;
            // The procedure is called with table names as string arguments. @Warehouse_No and
            // @Goods_No are empty while @WarehouseTable and @GoodsTable are filled, @IsTotal is 0,
            // and @DataTable names tbRowData, which the next stage reads.
            sb.AppendLine("EXECUTE dbo.p_GetUsableStock @Warehouse_No = ''");
            sb.AppendFormat(", @WarehouseTable = '{0}', @Goods_No = '',@GoodsTable = '{1}'",  tbWarehouse_No, tbGoods_No);
            sb.AppendLine();
            // @@SPID is evaluated by the server as the session id of this connection.
            sb.AppendFormat(", @SPID = @@SPID, @IsTotal = 0,@DataTable = '{0}'", tbRowData);
            sb.AppendLine();
            // The retail order table name is passed through unchanged; this method does not read
            // that table itself.
            sb.AppendFormat(", @RetailOrderTable='{0}'", tbRetailOrderID);
            sb.AppendLine();
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //转换数据表1-->X
            sb.Length = 0;
            // p_GetColDataFromSize reads tbRowData and writes tbColData, whose ColorID, Long and
            // Size columns are filtered on below. The trailing \n and AppendLine add only
            // whitespace.
            sb.AppendFormat("EXECUTE p_GetColDataFromSize @RowTable='{0}', @ColTable='{1}' \n", tbRowData, tbColData);
            sb.AppendLine();
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //根据所调货品颜色、长度、尺码返回对应库存
            sb.Length = 0;
            // Keeps only stock rows whose goods, color, long and size match a row in tbGoodsInfo,
            // which cuts stock fetched by Goods_No alone back to the requested SKUs. Example:
            // tbGoodsInfo asks for G1 red M; if every G1 size comes back, only the red M row is
            // copied.
            sb.AppendLine("SELECT Warehouse_No,Goods_No,ColorID,Long,Size,Quantity");
            sb.AppendLine("  INTO [" + tbResult + "]");
            sb.AppendLine("  FROM [" + tbColData + "] A");
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbGoodsInfo + "] CA");
            sb.AppendLine("               WHERE CA.Goods_No = A.Goods_No AND CA.ColorID = A.ColorID AND CA.Long = A.Long AND CA.Size = A.Size)");
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //删除中间临时表
            Tool.DropTable(db, conn, tbGoods_No);
            Tool.DropTable(db, conn, tbRowData);
            Tool.DropTable(db, conn, tbColData);            

            // GetWarehouseStockTable reads this table by name on the same connection.
            return tbResult;
        }

        /// <summary>
        /// 经销商分仓分货品的库存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbCustomer_ID"></param>
        /// <param name="tbGoodsInfo"></param>
        /// <param name="tbRetailOrderID"></param>
        /// <returns></returns>
        public static string GetCustomerStock(Database db, DbConnection conn, StringBuilder sb, string tbCustomer_ID, string tbGoodsInfo, string tbRetailOrderID)
        {
            //检查表是否存在或是否存在记录
            sb.Length = 0;
            // Same empty-table check as in GetWarehouseStock, here against tbCustomer_ID. A null
            // scalar means no rows, and the method returns before creating any table.
            sb.AppendLine("SELECT TOP(1) '' AS RES");
            sb.AppendLine("  FROM [" + tbCustomer_ID + "] A");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                object result = cmd.ExecuteScalar();
                if (result == null)
                {
                    return string.Empty;
                }
            }

            // One name for the returned result table and three for the intermediate tables dropped
            // at the end.
            string tbResult = DatabaseService.NewTempTableName();//最终结果

            string tbGoods_No = DatabaseService.NewTempTableName();
            string tbRowData = DatabaseService.NewTempTableName();
            string tbColData = DatabaseService.NewTempTableName();

            sb.Length = 0;
            // Only distinct goods numbers go to the procedure; the exact SKU filter comes later.
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine("  INTO [" + tbGoods_No + "]");
            sb.AppendLine("  FROM [" + tbGoodsInfo + "] A");
            Tool.ExecuteNonQuery(db, conn, sb.ToString());
            Tool.CreateClusteredIndex(db, conn, sb, tbGoods_No, "Goods_No");

            //读此经销商下所有货品
            sb.Length = 0;
            // The customer procedure gets the customer and goods table names plus the data and
            // retail order table names. It does not get the @SPID, @IsTotal or empty scalar
            // arguments that the warehouse procedure receives.
            sb.AppendLine("EXECUTE dbo.p_GetUsableStockByCustomer");
            sb.AppendFormat("  @CustomerTable = '{0}', @GoodsTable = '{1}'", tbCustomer_ID, tbGoods_No);
            sb.AppendLine();
            sb.AppendFormat(", @DataTable = '{0}'", tbRowData);
            sb.AppendLine();
            sb.AppendFormat(", @RetailOrderTable = '{0}'", tbRetailOrderID);
            sb.AppendLine();
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //转换数据表X-->Y
            sb.Length = 0;
            // Same row-to-column conversion as the warehouse path; tbColData must supply
            // Customer_ID for the SELECT below.
            sb.AppendFormat("EXECUTE p_GetColDataFromSize @RowTable='{0}', @ColTable='{1}' \n", tbRowData, tbColData);
            sb.AppendLine();
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //根据所调货品颜色、长度、尺码返回对应库存
            sb.Length = 0;
            // The result uses Customer_ID in place of Warehouse_No; GetCustomerStockTable selects
            // and joins on that column name.
            sb.AppendLine("SELECT Customer_ID,Goods_No,ColorID,Long,Size,Quantity");
            sb.AppendLine("  INTO [" + tbResult + "]");
            sb.AppendLine("  FROM [" + tbColData + "] A");
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbGoodsInfo + "] CA");
            sb.AppendLine("               WHERE CA.Goods_No = A.Goods_No AND CA.ColorID = A.ColorID AND CA.Long = A.Long AND CA.Size = A.Size)");
            Tool.ExecuteNonQuery(db, conn, sb.ToString());

            //删除中间临时表
            Tool.DropTable(db, conn, tbGoods_No);
            Tool.DropTable(db, conn, tbRowData);
            Tool.DropTable(db, conn, tbColData);

            return tbResult;
        }

        /// <summary>
        /// 取此ks下所有上架客户ID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbKSCustomer_ID"></param>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public static string GetStockCustomerID(Database db, DbConnection conn, StringBuilder sb, string tbKSCustomer_ID, string KSCustomer_ID)
        {
            // Fills a new table with every Customer row covered by a type 1 KS2_Stock entry of the
            // chosen KS. A row is covered when StockID equals the customer id or is '全部', which
            // matches every customer.
            string tbResult = DatabaseService.NewTempTableName();//最终结果
            sb.Clear();
            sb.AppendLine("SELECT A.Customer_ID");
            sb.AppendLine(" INTO [" + tbResult + "]");
            sb.AppendLine(" FROM Customer A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND EXISTS(");
            sb.AppendLine("             SELECT 1 FROM KS2_Stock CA");
            sb.AppendLine("                       WHERE 1=1");
            sb.AppendLine("                         AND CA.[Type] = 1");
            // A single KSCustomer_ID takes priority over the table of ids. If both are blank, the
            // added 1=2 makes the result table empty rather than covering every KS.
            if (!string.IsNullOrWhiteSpace(KSCustomer_ID))
            {
                sb.AppendLine("                     AND CA.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!string.IsNullOrWhiteSpace(tbKSCustomer_ID))
            {
                sb.AppendLine("                    AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CCA WHERE CA.KSCustomer_ID=CCA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("                    AND 1=2");
            }
            // The OR makes one '全部' row enough to include the whole Customer table for that KS.
            sb.AppendLine("                        AND (A.Customer_ID=CA.StockID");
            sb.AppendLine("                             OR CA.StockID='全部'");
            sb.AppendLine("                            )");
            sb.AppendLine("           )");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                cmd.ExecuteNonQuery();
            }
            // The clustered index on Customer_ID is built after the rows are in place.
            Tool.CreateClusteredIndex(db, conn, sb, tbResult, "Customer_ID");

            return tbResult;
        }

        /// <summary>
        /// 读此ks下有上架的客户ID和ksID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbKSCustomer_ID"></param>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public static string GetStockIDAndKSID(Database db, DbConnection conn, StringBuilder sb, string tbKSCustomer_ID, string KSCustomer_ID)
        {
            // Both flags are true when the value is blank, so the tests below use their negation:
            // !isKSCustomer_ID means a single id was given.
            bool isKSCustomer_ID = string.IsNullOrWhiteSpace(KSCustomer_ID);
            bool isTable = string.IsNullOrWhiteSpace(tbKSCustomer_ID);

            string tbResult = DatabaseService.NewTempTableName();//最终结果
            sb.Clear();
            // Four UNION branches, two for each stock type. The first of each pair returns the
            // explicit StockID rows of a KS that has no '全部' row of that type. The second returns
            // one row per Customer (type 1) or Warehouse (type 2) for a KS that does, carrying the
            // Percent of the '全部' row.
            sb.AppendLine("SELECT A.* ");
            sb.AppendLine(" INTO [" + tbResult + "]");
            sb.AppendLine(" FROM  (");
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.[Percent]");
            sb.AppendLine("  FROM KS2_Stock A ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("   AND A.[Type]=1");
            // If the KS has a '全部' row of this type, this NOT EXISTS drops all of its type 1 rows
            // here, so the expansion branch below fully replaces its explicit rows.
            sb.AppendLine("    AND NOT EXISTS(SELECT 1 FROM KS2_STOCK CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Type]=1 AND CA.StockID='全部')");
            
            if(!isKSCustomer_ID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if(!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            // UNION removes rows that are identical across branches.
            sb.AppendLine("UNION");
            // Example: KS K1 has a type 1 StockID of '全部' with Percent 30, and Customer holds C1
            // and C2; this branch yields (K1,1,C1,30) and (K1,1,C2,30).
            sb.AppendLine("SELECT DISTINCT B.KSCustomer_ID,B.[Type],A.Customer_ID StockID,B.[Percent]");
            sb.AppendLine("  FROM Customer A ");
            sb.AppendLine("  CROSS JOIN ks2_stock B");
            sb.AppendLine("  WHERE 1=1");
            sb.AppendLine("    AND B.[Type]=1");
            sb.AppendLine("    AND B.StockID='全部'");
            if (!isKSCustomer_ID)
            {
                sb.AppendLine("AND B.KSCustomer_ID=@KSCustomer_ID");
            }
            else if(!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE B.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.[Percent]");
            sb.AppendLine("  FROM KS2_Stock A ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("   AND A.[Type]=2");
            // Same rule for type 2: a '全部' row of this type suppresses the explicit warehouse rows
            // of that KS.
            sb.AppendLine("    AND NOT EXISTS(SELECT 1 FROM KS2_STOCK CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Type]=2 AND CA.StockID='全部')");
            if (!isKSCustomer_ID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            sb.AppendLine("UNION");
            // Expands a type 2 '全部' row into one row per Warehouse_No, labelled StockID.
            sb.AppendLine("SELECT DISTINCT B.KSCustomer_ID,B.[Type],A.Warehouse_No StockID,B.[Percent]");
            sb.AppendLine("  FROM Warehouse A");
            sb.AppendLine("  CROSS JOIN KS2_Stock B ");
            sb.AppendLine("  WHERE 1=1");
            sb.AppendLine("    AND B.[Type]=2");
            sb.AppendLine("    AND B.StockID='全部'");
            if (!isKSCustomer_ID)
            {
                sb.AppendLine("AND B.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE B.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            sb.AppendLine("       ) A");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // The same parameter serves every branch that uses @KSCustomer_ID.
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                cmd.ExecuteNonQuery();
            }
            // Indexed on KSCustomer_ID, so the rows of one KS are stored together.
            Tool.CreateClusteredIndex(db, conn, sb, tbResult, "KSCustomer_ID");

            return tbResult;
        }

        /// <summary>
        /// 读此ks下有上架的客户ID和ksID、门店ID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbKSCustomer_ID"></param>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public static string GetStockIDAndKSIDForMultiStore(Database db, DbConnection conn, StringBuilder sb, string tbKSCustomer_ID, string KSCustomer_ID)
        {
            // Same KS selection rules as GetStockIDAndKSID, but reads KS2_StoreStockRange and
            // keeps StoreID. It covers only a KS whose KS2_Options row with Key
            // KS2_OpenMultipleStores has Data '1'.
            bool isKSCustomer_ID = string.IsNullOrWhiteSpace(KSCustomer_ID);
            bool isTable = string.IsNullOrWhiteSpace(tbKSCustomer_ID);

            string tbResult = DatabaseService.NewTempTableName();//最终结果
            sb.Clear();
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.StoreID ");
            sb.AppendLine(" INTO [" + tbResult + "]");
            sb.AppendLine(" FROM  (");
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.StoreID,A.IsBind,A.IsPriorityDelivery");
            sb.AppendLine("  FROM KS2_StoreStockRange A ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("   AND A.[Type]=1");
            // Unlike GetStockIDAndKSID, this method has no branch that expands '全部'. A KS with a
            // '全部' row of a given type therefore contributes no rows of that type.
            sb.AppendLine("    AND NOT EXISTS(SELECT 1 FROM KS2_StoreStockRange CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Type]=1 AND CA.StockID='全部')");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_Options CB");
            sb.AppendLine("\t\t\t\t\t\t WHERE CB.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("\t\t\t\t\t\t AND CB.[Key] = 'KS2_OpenMultipleStores'");
            sb.AppendLine("\t\t\t\t\t\t AND CB.[Data] = '1')  ");
            if (!isKSCustomer_ID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if(!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            
            // UNION compares all six inner columns, including IsBind and IsPriorityDelivery.
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.StoreID,A.IsBind,A.IsPriorityDelivery");
            sb.AppendLine("  FROM KS2_StoreStockRange A ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("   AND A.[Type]=2");
            sb.AppendLine("    AND NOT EXISTS(SELECT 1 FROM KS2_StoreStockRange CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Type]=2 AND CA.StockID='全部')");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_Options CB");
            sb.AppendLine("\t\t\t\t\t\t WHERE CB.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("\t\t\t\t\t\t AND CB.[Key] = 'KS2_OpenMultipleStores'");
            sb.AppendLine("\t\t\t\t\t\t AND CB.[Data] = '1')  ");
            if (!isKSCustomer_ID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!isTable)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }

            // IsBind and IsPriorityDelivery are selected in the inner query for this ORDER BY, but
            // the outer SELECT does not copy them into the result table.
            sb.AppendLine("       ) A Order By A.IsPriorityDelivery desc,A.IsBind desc");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                cmd.ExecuteNonQuery();
            }
            // The clustered index on KSCustomer_ID is built after the insert.
            Tool.CreateClusteredIndex(db, conn, sb, tbResult, "KSCustomer_ID");

            return tbResult;
        }


        /// <summary>
        /// 取此ks下所有上架的货库
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbKSCustomer_ID"></param>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public static string GetStockWarehouseNo(Database db, DbConnection conn, StringBuilder sb, string tbKSCustomer_ID, string KSCustomer_ID)
        {
            // Warehouse counterpart of GetStockCustomerID: it fills a table with the Warehouse
            // rows covered by a type 2 KS2_Stock entry. The single id takes priority over the
            // table, and the result is empty when both are blank.
            string tbResult = DatabaseService.NewTempTableName();//最终结果
            sb.Clear();
            sb.AppendLine("SELECT A.Warehouse_No");
            sb.AppendLine(" INTO [" + tbResult + "]");
            sb.AppendLine(" FROM Warehouse A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND EXISTS(");
            sb.AppendLine("             SELECT 1 FROM KS2_Stock CA");
            sb.AppendLine("                       WHERE 1=1");
            sb.AppendLine("                         AND CA.[Type] = 2");
            if (!string.IsNullOrWhiteSpace(KSCustomer_ID))
            {
                sb.AppendLine("                     AND CA.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!string.IsNullOrWhiteSpace(tbKSCustomer_ID))
            {
                sb.AppendLine("                    AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID + "] CCA WHERE CA.KSCustomer_ID=CCA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("                    AND 1=2");
            }
            // A StockID of '全部' matches every warehouse for that KS.
            sb.AppendLine("                        AND (A.Warehouse_No=CA.StockID");
            sb.AppendLine("                             OR CA.StockID='全部'");
            sb.AppendLine("                            )");
            sb.AppendLine("           )");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                cmd.ExecuteNonQuery();
            }
            Tool.CreateClusteredIndex(db, conn, sb, tbResult, "Warehouse_No");

            return tbResult;
        }

        public bool InitCentralOnlineGoods(string ksCustomerID)
        {
            // Rebuilds the KS2_OnlineGoods rows of one KS from the local catalogue. Existing rows
            // for that KS are deleted, then one row is inserted for each BarCode joined to its
            // Goods row.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                DbCommand cmd;
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // The delete and the insert go to the server as one command batch and share
                    // the @KSCustomer_ID parameter.
                    sb.AppendLine(" DELETE KS2_OnlineGoods  WHERE KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("\tINSERT KS2_OnlineGoods(KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,WebGoodsNum,WebBarcodeNum,Price)");
                    // Goods_no fills both WebGoods_No and WebGoodsNum, BarCode fills both Barcode
                    // and WebBarcodeNum, and Price comes from UnitPrice. Example: goods G1 with
                    // barcodes B1 and B2 gives two rows, both with WebGoods_No G1.
                    sb.AppendLine("\tSELECT @KSCustomer_ID,B.BarCode,A.Goods_no,A.Goods_name,A.Goods_no,B.BarCode,A.UnitPrice FROM Goods A ");
                    sb.AppendLine("\tINNER JOIN BarCode B ON A.Goods_no = B.Goods_no\t");
                    sb.AppendLine(" WHERE 1=1");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                        // The affected-row count is reported for the whole batch, so deleted rows
                        // can count along with inserted ones; true means at least one row was
                        // reported.
                        int result = cmd.ExecuteNonQuery();
                        return result > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_StockSync(InitCentralOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
