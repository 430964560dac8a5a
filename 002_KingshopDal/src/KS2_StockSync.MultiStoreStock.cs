/*
 * Builds per-barcode stock figures for a customer's multi-store online goods. It does this by
 * chaining SQL Server temp tables on one open connection: authorised stores and warehouses, online
 * goods, usable stock from stored procedures, size columns turned into rows, per-barcode totals,
 * then scaled and clamped quantities, returned as a DataTable named KS2_Stock. An optional plugin
 * can replace that whole pipeline with its own result. The file also reads Plugin_OuterStock rows
 * when an option enables it, and records online-goods exceptions in KS2_OnlineGoodsException,
 * whose ExceptionType 1 rows the stock query then excludes. Each public method opens its own
 * connection, logs any failure with the last SQL text built, and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using DatabaseExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using CommonExtend;
using Kingshop.Dal.Interface;
using System.Text;

namespace Kingshop.Dal
{
    public partial class KS2_StockSync
    {
        /// <summary>
        /// 获取库存数据
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        /// <returns>库存数据</returns>
        public System.Data.DataTable GetKSStockForMultiStore(string ksCustomer_ID, DataTable dtBarCode)
        {
            // Passes an empty online area, so every area filter below is skipped and stock for all
            // configured online areas of the customer is returned.
            return GetKSStockForMultiStore(ksCustomer_ID, string.Empty, dtBarCode);
        }

        /// <summary>
        /// 获取库存数据
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        /// <param name="onlineArea_ID">线上区域ID，为空时返回所有配置的线上区域库存</param>
        /// <param name="dtBarCode">sku条码表</param>
        /// <returns>库存数据</returns>
        public System.Data.DataTable GetKSStockForMultiStore(string ksCustomer_ID, string onlineArea_ID, DataTable dtBarCode)
        {
            // The options are read before the try block. syncStockThresholdCustomerID decides
            // later whether the threshold step runs, and it runs only when it equals
            // ksCustomer_ID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            KS2_Options options = new KS2_Options();
            string syncStockThresholdCustomerID = options.GetOptionsData("KS2_SyncStockThresholdKSCustomerID");
            try
            {
                //获取插件=====
                plugin.PluginPath = AppDomain.CurrentDomain.BaseDirectory + "\\Enhancement";
                //加载
                var pluginFun_Before = (Interface.GetKSStockBefore)plugin.GetPluginFunction(typeof(Interface.GetKSStockBefore).Name);
                // A plugin found under the Enhancement folder can answer the whole request. A
                // non-null table from it is returned as is, while a null result or a
                // NotImplementedException falls through to the SQL pipeline below.
                if (pluginFun_Before != null)
                {
                    try
                    {
                        // Only the customer and barcode table reach the plugin. onlineArea_ID is
                        // not passed, so a plugin result is not narrowed by area here.
                        DataTable dtKSStockResult = pluginFun_Before.GetKSStockBefore(ksCustomer_ID, dtBarCode);
                        if (dtKSStockResult != null)
                        {
                            return dtKSStockResult;
                        }
                    }
                    catch (NotImplementedException)
                    {

                    }
                }

                // Every statement below runs on this one open connection because each step reads
                // the temp tables created by earlier steps; splitting them across connections
                // would break the chain.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //重建扫描商品临时表, 加速以下的查询
                    string tmpBarCode = "";
                    if (dtBarCode != null)
                    {
                        // Copies the scanned barcodes into a temp table. The index created next
                        // assumes dtBarCode has a Barcode column, and the join on the online goods
                        // uses it to narrow the rest of the pipeline to those barcodes.
                        tmpBarCode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarCode);
                        sbSql.Length = 0;
                        sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tmpBarCode + " ON [" + tmpBarCode + "](Barcode)");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }


                    #region 获取所有授权的店铺库存
                    // Type 1 rows of KS2_StoreStockRange are the store (customer) stock sources.
                    // DISTINCT keeps a stock that several online areas share from appearing more
                    // than once.
                    string tempTable_Customer = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT Distinct StockID AS Customer_ID");
                    sbSql.AppendLine("INTO [" + tempTable_Customer + "]");
                    sbSql.AppendLine("FROM [KS2_StoreStockRange]");
                    sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=1 ");
                    if (!string.IsNullOrWhiteSpace(onlineArea_ID))
                    {
                        sbSql.AppendLine("AND StoreID = @OnlineArea_ID ");
                    }
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // The OnlineArea_ID parameter is always added; when the area filter text
                        // was not appended, the statement simply does not reference it.
                        db.AddInParameter(dbCmd, "OnlineArea_ID", DbType.AnsiString, onlineArea_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 获取所有授权的可用仓

                    // Type 2 rows of the same range table are the warehouse stock sources,
                    // collected the same way as the stores above.
                    string tempTable_Warehouse = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT Distinct StockID AS Warehouse_No");
                    sbSql.AppendLine("INTO [" + tempTable_Warehouse + "]");
                    sbSql.AppendLine("FROM [KS2_StoreStockRange]");
                    sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=2");
                    if (!string.IsNullOrWhiteSpace(onlineArea_ID))
                    {
                        sbSql.AppendLine("AND StoreID = @OnlineArea_ID ");
                    }
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "OnlineArea_ID", DbType.AnsiString, onlineArea_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion
                    //===看此租户是否使用“开启/关闭 商品库存同步”
                    bool hasTableStockSyncGoodsPlugin = Tool.ExistsTable("KS2_StockSyncGoodsPlugin");
                    // The flag ends up true only when the table exists and holds at least one row
                    // for this customer. When true, later queries drop the KS2_OutOfSyncGoods
                    // filter, restrict stock to barcodes listed in KS2_StockSyncGoodsPlugin and
                    // honour its IsUpLoadStockToZero column.
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        hasTableStockSyncGoodsPlugin = false;
                        

                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT Count(*) From KS2_StockSyncGoodsPlugin A");
                        sbSql.AppendLine("WHERE A.KSCustomer_ID=@KSCustomer_ID");
                        using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                            object iCount = dbCmd.ExecuteScalar();
                            // ExecuteScalar can return null or DBNull, so both are checked before
                            // the count is converted.
                            if (iCount != null && iCount != System.DBNull.Value && ConvertService.ConvertToInt(iCount) > 0)
                            {
                                hasTableStockSyncGoodsPlugin = true;
                            }
                        }
                    }

	                #region 获取在线商品SKU
                    // Collects the distinct Goods_no behind the customer's online barcodes,
                    // narrowed to the scanned barcodes when given. Goods whose ShutOut is 1 are
                    // dropped, while a NULL ShutOut counts as 0.
                    string tempTable_OnlineGoods = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT DISTINCT B.Goods_no ");
                    sbSql.AppendLine("INTO [" + tempTable_OnlineGoods + "]");
                    sbSql.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    if (tmpBarCode != "")//重建扫描商品临时表, 加速以下的查询
                    {
                        sbSql.AppendLine("INNER JOIN [" + tmpBarCode + "] D ON A.Barcode=D.Barcode");
                    }
                    sbSql.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    sbSql.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    // WHERE 1=1 gives the following AND clauses something to attach to when the
                    // out-of-sync exclusion is not used.
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    if (!string.IsNullOrWhiteSpace(onlineArea_ID))
                    {
                        sbSql.AppendLine("AND A.OnlineArea_ID = @OnlineArea_ID ");
                    }
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "OnlineArea_ID", DbType.AnsiString, onlineArea_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    // The indexes are built after the SELECT INTO statements have filled the
                    // tables, on the columns the stored procedures and joins below key on.
                    Tool.CreateClusteredIndex(db, conn, sbSql, tempTable_Customer, "Customer_ID");
                    Tool.CreateClusteredIndex(db, conn, sbSql, tempTable_Warehouse, "Warehouse_No");
                    Tool.CreateClusteredIndex(db, conn, sbSql, tempTable_OnlineGoods, "Goods_no");

                    #region 是否删除占用实时库存子程序
                    // hasOccupyData ends up true only if the Occupy table exists and the first
                    // column of its first row converts to a non-empty string. Its only effect is
                    // whether KSCustomer_ID is passed to p_GetUsableStock.
                    bool hasOccupyData = Tool.ExistsTable("Occupy");
                    if (hasOccupyData)
                    {
                        using (DbCommand dbCmd = db.GetSqlStringCommand("SELECT TOP 1 * FROM Occupy"))
                        {
                            dbCmd.Connection = conn;
                            object objValue = dbCmd.ExecuteScalar();
                            if (string.IsNullOrEmpty(ConvertService.ConvertToString(objValue)))
                            {
                                hasOccupyData = false;
                            }
                        }
                    }
                    #endregion

                    #region 获取商品在仓和店的可用库存
                    // p_GetUsableStockByCustomer receives table names, not rows, and writes into
                    // the table named by DataTable. The grouping below reads Customer_ID,
                    // Goods_No, ColorID, Long and the size columns from that table.
                    string tempTable_StockByCustomer = DatabaseService.NewTempTableName();
                    using (DbCommand dbCmd = db.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "DataTable", DbType.AnsiString, tempTable_StockByCustomer);
                        db.AddInParameter(dbCmd, "GoodsTable", DbType.AnsiString, tempTable_OnlineGoods);
                        db.AddInParameter(dbCmd, "CustomerTable", DbType.AnsiString, tempTable_Customer);
                        dbCmd.ExecuteNonQuery();
                    }

                    string tempTable_StockByWarehouse = DatabaseService.NewTempTableName();
                    #region 获取可用仓——增加“是否删除占用实时库存子程序”
                    // Empty Warehouse_No and Goods_No are passed alongside the table-name
                    // parameters, so the warehouses and goods are taken from the temp tables built
                    // above.
                    using (DbCommand dbCmd = db.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Warehouse_No", DbType.AnsiString, "");
                        db.AddInParameter(dbCmd, "WarehouseTable", DbType.AnsiString, tempTable_Warehouse);
                        db.AddInParameter(dbCmd, "Goods_No", DbType.AnsiString, "");
                        db.AddInParameter(dbCmd, "GoodsTable", DbType.AnsiString, tempTable_OnlineGoods);
                        db.AddInParameter(dbCmd, "DataTable", DbType.AnsiString, tempTable_StockByWarehouse);
                        db.AddInParameter(dbCmd, "IsTotal", DbType.Boolean, false);
                        if (hasOccupyData)
                        {
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        }

                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion
                    #endregion

                    #region 将“在仓和在店可用库存”SKU分别顺次合并成一个表
                    // Warehouse rows are tagged StockType 2 and store rows StockType 1, matching
                    // the [Type] values of KS2_StoreStockRange that the scaling join relies on
                    // later. The size-column list comes from Tool.GetListSizeString, and with
                    // GROUP BY it has to yield aggregated columns for the statement to run.
                    string tempTable_StockMergedByWarehouse = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long,"
                        + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("INTO [" + tempTable_StockMergedByWarehouse + "]");
                    sbSql.AppendLine("FROM [" + tempTable_StockByWarehouse + "]");
                    sbSql.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
                    // This INSERT has no column list, so its SELECT must produce columns in the
                    // same order as the SELECT INTO above: StockID, StockType, Goods_No, ColorID,
                    // Long, then sizes.
                    sbSql.Length = 0;
                    sbSql.AppendLine("INSERT INTO [" + tempTable_StockMergedByWarehouse + "]");
                    sbSql.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long,"
                        + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("FROM [" + tempTable_StockByCustomer + "]");
                    sbSql.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 将合并的Stock表都插入一笔0，否则之后的列转行会少数据，同时将店铺的Warehouse_No改为空字符
                    // Adds one row per goods/colour/long of the online goods from vGoodsColorLong,
                    // with StockID '' and StockType 0. These rows match no KS2_StoreStockRange row
                    // later, so their Scale becomes 0 and they add nothing to any quantity.
                    int sizeCount = Tool.GetSizeCount();
                    sbSql.Length = 0;
                    sbSql.AppendLine("INSERT INTO [" + tempTable_StockMergedByWarehouse + "]");
                    sbSql.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                    // Produces columns S1..Sn for the current size count; for example, a count of
                    // 3 appends ",0 S1", ",0 S2", ",0 S3". The count must equal the size columns
                    // of the merged table, or the INSERT fails.
                    for (int i = 1; i <= sizeCount; i++)
                        sbSql.AppendLine(",0 S" + i.ToString() + "");
                    sbSql.AppendLine("FROM [" + tempTable_OnlineGoods + "] g");
                    sbSql.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 列转行

                    #region 插入客户ID字段
                    // Stamps every row with the customer ID as a constant and regroups so each
                    // StockID/StockType/SKU key appears once. Duplicate zero rows collapse here,
                    // and zero rows with StockID '' stay separate from real stock rows.
                    string tempTable_Col = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long,"
                     + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("INTO [" + tempTable_Col + "]");
                    sbSql.AppendLine("FROM [" + tempTable_StockMergedByWarehouse + "]");
                    sbSql.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    string tempTable_Stock = DatabaseService.NewTempTableName();
                    // The procedure reads the table named RowTable and writes the one named
                    // ColTable. Later queries read StockID, StockType, Goods_No, ColorID, Long,
                    // Size and Quantity from it, one row per size.
                    using (DbCommand dbCmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "RowTable", DbType.AnsiString, tempTable_Col);
                        db.AddInParameter(dbCmd, "ColTable", DbType.AnsiString, tempTable_Stock);
                        db.AddInParameter(dbCmd, "IsDelNull", DbType.Boolean, 0);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 计算在仓和在店可用库存数量的SKU合并
                    // Both existence checks are made up front because the SQL referencing these
                    // tables is only appended when they exist.
                    bool hasOutOfSyncTable =  Tool.ExistsTable("KS2_StockOutOfSyncGoods");
                    bool hasOutOfSyncPluginTable =  Tool.ExistsTable("KS2_OnlineGoodsException");

                    // Maps each per-size stock row to its barcode through the
                    // goods/colour/long/size key. With the plugin flag, the inner join keeps only
                    // barcodes listed for this customer in KS2_StockSyncGoodsPlugin, and a row
                    // with IsUpLoadStockToZero = 1 has its quantity forced to 0.
                    string tempTable_BarcodeStock = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT [StockID],[StockType],B.Barcode");
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine(",CASE WHEN ISNULL(SS.IsUpLoadStockToZero,0)=1 THEN 0 ELSE  A.Quantity END AS Quantity");
                    }
                    else
                    {
                        sbSql.AppendLine(",A.Quantity");
                    }
                    sbSql.AppendLine("INTO [" + tempTable_BarcodeStock + "]");
                    sbSql.AppendLine("FROM [" + tempTable_Stock + "] A");
                    sbSql.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine("INNER JOIN KS2_StockSyncGoodsPlugin SS ON SS.KSCustomer_ID=@KSCustomer_ID AND SS.BarCode=B.BarCode");
                    }
                    sbSql.AppendLine("WHERE 1=1");
                    #region 非奇门过虑排除商品库存困扰
                    // With both tables in play, a stock row listed in KS2_StockOutOfSyncGoods for
                    // the same StockID and type is removed only when IsUpLoadStockToZero is 0. For
                    // example, a listed row with the flag set to 1 stays and carries quantity 0
                    // because of the CASE above.
                    if (hasOutOfSyncTable && hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine(" AND NOT(EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size)");
                        sbSql.AppendLine("      AND ISNULL(SS.IsUpLoadStockToZero,0)=0)");
                    }
                    else if (hasOutOfSyncTable)
                    {
                        sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size");
                        sbSql.AppendLine(")");
                    }
                    #endregion

                    sbSql.AppendLine("");
                    // The index statement is sent in the same batch as the SELECT INTO, after it,
                    // so the table already exists when the index is built.
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tempTable_BarcodeStock + " ON [" + tempTable_BarcodeStock + "](Barcode)");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }


                    // Totals each barcode across every stock with no scaling, NULL counting as 0,
                    // and including the zero rows. This total becomes ActualUsableStockNum in the
                    // final table.
                    string tempTable_GoodsStock = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                    sbSql.AppendLine("INTO [" + tempTable_GoodsStock + "]");
                    sbSql.AppendLine("FROM [" + tempTable_BarcodeStock + "]");
                    sbSql.AppendLine("GROUP BY BarCode");
                    sbSql.AppendLine("");
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tempTable_GoodsStock + " ON [" + tempTable_GoodsStock + "](Barcode)");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    /* 插入线上商品表，并修改库存数值为真实可用库存数量 */
                    //获取客户对应库存
                    DataSet ds = new DataSet();
                    // Builds one row per online-area barcode with Quantity = SUM(stock quantity ×
                    // Scale), where Scale comes from the area's range row for that stock. For
                    // example, a warehouse with 10 at scale 0.5 plus a store with 4 at scale 1
                    // gives 9, and the CAST to INT drops any fraction, so 9.5 becomes 9. A stock
                    // with no range row for the area contributes 0 through COALESCE.
                    string tempTable_OnlineGoods2 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.KSCustomer_ID,A.OnlineArea_ID,si.StoreName,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao");
                    sbSql.AppendLine(",CAST(SUM(B.Quantity * COALESCE(C.Scale,0)) AS INT) Quantity, A.LastSyncQuantity");//增加返回最后一次同步时的库存Quantity
                    // The Properties column is added only when KS2_OnlineGoods.isHaveProperties is
                    // set, and the GROUP BY below adds it under the same condition so the
                    // statement stays valid.
                    if(KS2_OnlineGoods.isHaveProperties)
                       sbSql.AppendLine(",A.Properties");
                    sbSql.AppendLine("INTO [" + tempTable_OnlineGoods2 + "]");
                    sbSql.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    // LEFT JOIN keeps goods without store info, leaving StoreName NULL at this
                    // stage.
                    sbSql.AppendLine("LEFT JOIN KS2_StoreInfo si ON si.StoreID=A.OnlineArea_ID AND si.KSCustomer_ID=A.KSCustomer_ID");
                    sbSql.AppendLine("INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                    // With the plugin flag, the inner join keeps only barcodes that have stock
                    // rows. Otherwise the LEFT JOIN keeps every online barcode, and one without
                    // stock gets a NULL Quantity, which the clamp below treats as 0.
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine("INNER JOIN [" + tempTable_BarcodeStock + "] B ON A.Barcode=B.BarCode");
                    }
                    else
                    {
                        sbSql.AppendLine("LEFT JOIN [" + tempTable_BarcodeStock + "] B ON A.Barcode=B.BarCode");
                    }
                    sbSql.AppendLine("LEFT JOIN [KS2_StoreStockRange] C ON B.[StockID]=C.[StockID] AND B.[StockType]=C.[Type] AND C.KSCustomer_ID=A.KSCustomer_ID AND C.StoreID=A.OnlineArea_ID");
                    if (hasTableStockSyncGoodsPlugin)
                    {
                        sbSql.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    // Drops online goods whose WebGoodsNum and WebBarcodeNum pair was recorded
                    // with ExceptionType 1 by SaveExceptionGoodsNum. The values are compared
                    // exactly as stored, before any trimming.
                    if (hasOutOfSyncPluginTable)
                    {
                        sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsException CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.WebGoodsNum=CA.WebGoodsNum AND A.WebBarcodeNum=CA.WebBarcodeNum AND CA.ExceptionType=1 )");
                    }
                    // This AND attaches to whichever WHERE clause was chosen above.
                    sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    if (!string.IsNullOrWhiteSpace(onlineArea_ID))
                    {
                        sbSql.AppendLine("AND A.OnlineArea_ID = @OnlineArea_ID ");
                    }
                    sbSql.AppendLine("GROUP BY A.KSCustomer_ID,A.OnlineArea_ID,si.StoreName,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (KS2_OnlineGoods.isHaveProperties)
                        sbSql.AppendLine(",A.Properties");
                    sbSql.AppendLine("");
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tempTable_OnlineGoods2 + " ON [" + tempTable_OnlineGoods2 + "](Barcode)");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "OnlineArea_ID", DbType.AnsiString, onlineArea_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    
                    #region 实时在仓在店库存同步，进行库存量限制
                    // Produces the final row shape. Selected and OccupyQuantity are constants,
                    // UsableStockNum is the scaled quantity before limits, and
                    // ActualUsableStockNum is the unscaled per-barcode total, NULL when the
                    // barcode has no stock rows. The inner join on KS2_StoreInfo drops online
                    // areas with no store info row.
                    bool hasKS2_StockAbatementSetting = Tool.ExistsTable("KS2_StockAbatementSetting");
                    string tempTable_OnlineGoods3 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT CAST(0 AS BIT) AS Selected");
                    sbSql.AppendLine(",A.KSCustomer_ID,A.OnlineArea_ID,A.StoreName,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                    sbSql.AppendLine(",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                    sbSql.AppendLine(",A.WebGoodsNum,RTrim(LTrim(A.WebBarcodeNum)) WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (hasKS2_StockAbatementSetting)
                    {
                        //KS2_StockAbatementSetting表有配置注折扣时，取已配置的最小库存
                        sbSql.AppendLine(",CASE WHEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0)))>ISNULL(B.MaxStock,0)");
                        // Quantity becomes (Quantity − reserve) clamped between 0 and MaxStock.
                        // For example, with 9 units, a reserve of 2 and MaxStock 5, the 7 is
                        // capped to 5; with MaxStock 10 it stays 7; with 1 unit the −1 becomes 0.
                        // A NULL MaxStock counts as 0, so a positive remainder is capped to 0.
                        sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("ELSE CASE WHEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0)))>0 THEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) ELSE 0 END");
                        sbSql.AppendLine("END AS Quantity");
                    }
                    else
                    {
                        // Same clamp as the other branch, but the reserve is always the store's
                        // MinStock.
                        sbSql.AppendLine(",CASE WHEN (ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0))>ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("ELSE CASE WHEN (ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0))>0 THEN (ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) ELSE 0 END");
                        sbSql.AppendLine("END AS Quantity");
                    }
                    if (KS2_OnlineGoods.isHaveProperties)
                        sbSql.AppendLine(",A.Properties");

                    sbSql.AppendLine("INTO [" + tempTable_OnlineGoods3 + "]");
                    sbSql.AppendLine("FROM [" + tempTable_OnlineGoods2 + "] A");
                    sbSql.AppendLine("LEFT JOIN [" + tempTable_GoodsStock + "] to2 ON a.BarCode=to2.BarCode");
                    sbSql.AppendLine("INNER JOIN KS2_StoreInfo B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.OnlineArea_ID=B.StoreID");
                    sbSql.AppendLine("INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                    sbSql.AppendLine("INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
				    sbSql.AppendLine("INNER JOIN Goods g ON bc.Goods_No=g.Goods_No");
                    if (hasKS2_StockAbatementSetting)
                    {
                        // One KS2_StockAbatementSetting row per customer and barcode is what the
                        // clamp expects; more than one match would duplicate the barcode row.
                        sbSql.AppendLine("LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");
                    }
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion
		
		            #region 线上最低库存和库存阈值判断，大于阈值且小于最低库存改为线上实际真实可用库存

                    // Runs only for the customer configured in KS2_SyncStockThresholdKSCustomerID,
                    // and ksCustomer_ID must not be null because Equals is called on it. A clamped
                    // Quantity below the threshold is replaced by the actual unscaled stock when
                    // that is positive; for example, with a threshold of 3, a Quantity of 1 and 8
                    // actual units gives 8.
                    if (ksCustomer_ID.Equals(syncStockThresholdCustomerID))
                    {
                        int KS2_SyncStockThreshold = ConvertService.ConvertToInt(options.GetOptionsData("KS2_SyncStockThreshold"));
                        sbSql.Length = 0;
                        sbSql.AppendLine("UPDATE [" + tempTable_OnlineGoods3 + "] SET Quantity = ActualUsableStockNum");
                        sbSql.AppendLine("WHERE ActualUsableStockNum > 0");
                        sbSql.AppendLine("AND Quantity < @KS2_SyncStockThreshold");
                        using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KS2_SyncStockThreshold", DbType.Int32, KS2_SyncStockThreshold);
                            dbCmd.ExecuteNonQuery();
                        }
                    }
		            #endregion

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT * FROM [" + tempTable_OnlineGoods3 + "] A");
                    // The cast means the connection from db.CreateConnection must be a
                    // SqlConnection for the final read to work.
                    SqlDataAdapter dap = new SqlDataAdapter(sbSql.ToString(), (SqlConnection)conn);
                    dap.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        // The result table is renamed KS2_Stock before the optional clean-up steps
                        // receive the DataSet.
                        ds.Tables[0].TableName = "KS2_Stock";
                        if (dtBarCode != null)
                        {
                            // Post-filtering against the scanned barcodes happens only when a
                            // barcode table was supplied.
                            RemoveNotInBarcode(ref ds, dtBarCode);
                        }
                        KS2_Options option = new KS2_Options();
                        // RemoveOutOfSync runs only when the customer's KsfyncArtNumIfOutOfSync
                        // option is true.
                        if(option.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KsfyncArtNumIfOutOfSync))
                        {
                            RemoveOutOfSync(ref ds);
                        }
                    }
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // sbSql still holds the last statement built, so the log records the SQL that was
                // running or about to run.
                Log.SaveLog("KS2_StockSync(GetKSStockForMultiStore)", ex, sbSql.ToString());
                throw ex;
            }      
        }

        /// <summary>
        /// 获取Plugin_OuterStock的数据，写入日志
        /// </summary>
        public System.Data.DataSet GetPlugin_OuterStockData()
        {
            // With no customer and no barcodes, no stock or barcode filter is applied, and every
            // Plugin_OuterStock row is returned when logging is enabled.
            return GetPlugin_OuterStockData(null,null);
        }

        /// <summary>
        /// 获取Plugin_OuterStock的数据，写入日志
        /// </summary>
        public System.Data.DataSet GetPlugin_OuterStockData(string KSCustomer_ID, DataTable dtBarCode)
        {
            // The method does nothing and returns null unless the KS2_GetPlugin_OuterStockDataLog
            // option converts to true.
            var GetPlugin_OuterStockDataLog = new KS2_Options().GetOptionsData("KS2_GetPlugin_OuterStockDataLog");
            if (!ConvertService.ConvertToBool(GetPlugin_OuterStockDataLog))
            {
                return null;
            }
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            string tmpBarCode = String.Empty;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //获取线下商品表
                    if (!Tool.ExistsTable("Plugin_OuterStock"))
                    {
                        // A missing Plugin_OuterStock table also yields null rather than an empty
                        // DataSet, so callers must handle null on both paths.
                        return null;
                    }
                    //重建扫描商品临时表, 加速以下的查询
                    if (dtBarCode != null)
                    {
                        // The scanned barcodes are staged and indexed just as in
                        // GetKSStockForMultiStore, then inner-joined below so that only those
                        // barcodes are returned.
                        tmpBarCode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarCode);
                        sbSql.Length = 0;
                        sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tmpBarCode + " ON [" + tmpBarCode + "](Barcode)");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    sbSql.Length = 0;
                    // With a customer, two CTEs turn the customer's KS2_Stock entries into
                    // concrete stock IDs. TempStock takes the distinct StockID/Type pairs, and
                    // TempStockID expands them to Customer rows for Type 1 and Warehouse rows for
                    // Type 2. An entry whose StockID is the literal '全部' matches every row of that
                    // table.
                    if (!string.IsNullOrWhiteSpace(KSCustomer_ID))
                    {
                        // The leading semicolon ends any previous statement, which a WITH clause
                        // requires when it follows one in the same batch.
                        sbSql.AppendLine(" ;WITH TempStock");
                        sbSql.AppendLine(" AS");
                        sbSql.AppendLine(" (");
                        sbSql.AppendLine("     SELECT DISTINCT A.StockID, A.[Type]");
                        sbSql.AppendLine("     FROM KS2_Stock A");
                        sbSql.AppendLine("     WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        sbSql.AppendLine(" ),TempStockID");
                        sbSql.AppendLine(" AS");
                        sbSql.AppendLine(" (");
                        sbSql.AppendLine("     SELECT DISTINCT AL.StockID, AL.[Type] AS StockType");
                        sbSql.AppendLine("     FROM(");
                        sbSql.AppendLine("         SELECT A.Customer_ID AS StockID, 1 AS [Type]");
                        sbSql.AppendLine("         FROM Customer A WHERE 1=1");
                        sbSql.AppendLine("         AND EXISTS( SELECT 1 FROM TempStock CA");
                        sbSql.AppendLine("             WHERE CA.[Type] = 1 AND (A.Customer_ID=CA.StockID OR CA.StockID='全部') )");
                        sbSql.AppendLine("         UNION");
                        sbSql.AppendLine("         SELECT A.Warehouse_No AS StockID, 2 AS [Type]");
                        sbSql.AppendLine("         FROM Warehouse A WHERE 1=1");
                        sbSql.AppendLine("         AND EXISTS( SELECT 1 FROM TempStock CA");
                        sbSql.AppendLine("             WHERE CA.[Type] = 2 AND (A.Warehouse_No=CA.StockID OR CA.StockID='全部') )");
                        sbSql.AppendLine("     ) AL");
                        sbSql.AppendLine(" )");
                    }


                    sbSql.AppendLine(" SELECT A.StockID, A.StockType, A.BarCode, A.Quantity ");
                    sbSql.AppendLine(" FROM Plugin_OuterStock A");

                    // The CTE join and the barcode join are appended independently, so either
                    // filter can apply alone or both together.
                    if (!string.IsNullOrWhiteSpace(KSCustomer_ID))
                    {
                        sbSql.AppendLine(" INNER JOIN TempStockID B ON A.StockID = B.StockID AND A.StockType = B.StockType");
                    }
                    if (!string.IsNullOrWhiteSpace(tmpBarCode))
                    {
                        sbSql.AppendLine(" INNER JOIN [" + tmpBarCode + "] C ON A.BarCode = C.BarCode");
                    }

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // The parameter is added only when the CTEs that reference it were
                        // appended.
                        if (!string.IsNullOrWhiteSpace(KSCustomer_ID))
                        {
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        }
                        // The DataSet holds one table of StockID, StockType, BarCode and Quantity,
                        // already narrowed by the joins above.
                        return db.ExecuteDataSet(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(GetPlugin_OuterStockData)", ex, sbSql.ToString());
                throw ex;
            }   
        }

        /// <summary>
        /// 保存线上商品编码异常，用于线上库存过滤
        /// </summary>
        public void SaveExceptionGoodsNum(string KSCustomerId, string onlineGoodsNum, int ExceptionType)
        {
            // Records the exception with an empty web barcode number. Such a row excludes only
            // online goods whose stored WebBarcodeNum is exactly '', because the stock query
            // compares both fields.
            SaveExceptionGoodsNum(KSCustomerId, onlineGoodsNum, ExceptionType, "");
        }

        /// <summary>
        /// 保存线上商品编码异常，用于线上库存过滤
        /// </summary>
        public void SaveExceptionGoodsNum(string KSCustomerId, string onlineGoodsNum ,int ExceptionType,string webBarCodeNum)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Clear();
                    // The insert runs only when no row with the same customer, goods number,
                    // exception type and barcode number exists, so repeated calls for the same
                    // values leave a single row.
                    sbSql.AppendLine("IF NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsException CA WHERE CA.KSCustomer_ID = @KSCustomer_ID AND CA.WebGoodsNum=@WebGoodsNum AND CA.ExceptionType=@ExceptionType AND CA.WebBarcodeNum=@WebBarcodeNum)");
                    sbSql.AppendLine(" BEGIN");
                    sbSql.AppendLine(" INSERT KS2_OnlineGoodsException(KSCustomer_ID,WebGoodsNum,WebBarcodeNum,ExceptionType)");
                    sbSql.AppendLine(" VALUES(@KSCustomer_ID,@WebGoodsNum,@WebBarcodeNum,@ExceptionType)");
                    sbSql.AppendLine(" END");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomerId);
                        db.AddInParameter(cmd, "WebGoodsNum", DbType.AnsiString, onlineGoodsNum);
                        // ExceptionType is sent as Int16. The value 1 is what the stock query uses
                        // to exclude online goods.
                        db.AddInParameter(cmd, "ExceptionType", DbType.Int16, ExceptionType);
                        db.AddInParameter(cmd, "WebBarcodeNum", DbType.AnsiString, webBarCodeNum);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the statement text and then rethrown, so callers
                // still see the exception.
                Log.SaveLog("KS2_StockSync(SaveExceptionGoodsNum)", ex, sbSql.ToString());
                throw ex;
            }
        }
    }
}
