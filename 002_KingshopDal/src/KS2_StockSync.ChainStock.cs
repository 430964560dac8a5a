/*
 * Computes, for one member ID, the stock quantity to sync for each online goods barcode, and
 * returns it as a DataTable named KS2_Stock. A plugin found by interface name may return its own
 * table first; otherwise every step runs as SQL on one open connection. The steps build a chain of
 * named work tables: the member's customers, warehouses and synced goods; usable stock per
 * customer and per warehouse from stored procedures; one row per barcode; per-barcode sums; scaled
 * quantities per online goods entry; and a final table with deductions and caps. Each table is
 * read by name in later steps, so the steps must run in this order. Failures are logged with the
 * SQL being built and rethrown.
 */
using Kingshop.Dal.Interface;
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using System.Data.SqlClient;
using Kingshop.Entity;
using Kingshop.Tool;

namespace Kingshop.Dal
{
    public partial class KS2_StockSync
    {
        /// <summary>
        /// 获得某会员下的某个条码可用库存
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="dtBarCode"></param>
        /// <returns></returns>
        public DataTable GetKSStockForChain(string ksCustomer_ID, DataTable dtBarCode)
        {
            // sbSql is declared outside the try, so the catch can log the last statement that was
            // being built. The one builder is reset before every step.
            Database ks_Database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            DbCommand dbcmd;
            KS2_Options tkdef = new KS2_Options();
            // This option names the single member for which the threshold override near the end
            // applies. It is read before the try, so a failure here is not logged by the catch
            // below.
            string strKSCustomerID_For_Th = tkdef.GetOptionsData("KS2_SyncStockThresholdKSCustomerID");
            try
            {
                // Plugins are loaded from the Enhancement folder under the application base
                // directory. The lookup uses the interface's type name, and a null result means no
                // plugin is installed.
                plugin.PluginPath = AppDomain.CurrentDomain.BaseDirectory + "\\Enhancement";
                GetKSStockBefore gks = plugin.GetPluginFunction(typeof(GetKSStockBefore).Name) as GetKSStockBefore;
                if (gks != null)
                {
                    try
                    {
                        // A non-null table from the plugin is returned as is, and no database work
                        // is done. A null result, or NotImplementedException, falls through to the
                        // normal computation. Any other exception reaches the outer catch.
                        DataTable dt = gks.GetKSStockBefore(ksCustomer_ID, dtBarCode);
                        if (dt != null)
                        {
                            return dt;
                        }
                    }
                    catch (NotImplementedException)
                    {
                    }
                }
                // Every command below is given this same connection. The work tables it creates by
                // name are read by later commands and stored procedures, so the steps depend on
                // sharing it.
                using (DbConnection conn = ks_Database.CreateConnection())
                {
                    conn.Open();
                    string strBarCodeTable = "";
                    if (dtBarCode != null)
                    {
                        //条码可为空，所以需要判断。为空的时候就直接返回前台该网点下所有可用库存。
                        strBarCodeTable = DatabaseService.DataTableToSqlTmpTable(ks_Database, conn, dtBarCode);
                        // The builder is cleared before each statement. Leftover text would
                        // otherwise be prepended to the next SQL.
                        sbSql.Length = 0;
                        // The table built from dtBarCode is indexed on Barcode, so dtBarCode must
                        // carry a Barcode column. It is joined on that column when the goods list
                        // is built.
                        sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strBarCodeTable + " ON [" + strBarCodeTable + "](Barcode)");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }
                    }

                    //会员表
                    string strCustomerTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Customer IDs come from config rows with UnitType 1. The value 1 matches
                    // StockType 1, which is given to customer stock further down. Later joins pair
                    // UnitType with StockType, so the two numberings must stay aligned.
                    sbSql.AppendLine("SELECT Distinct ID AS Customer_ID");
                    sbSql.AppendLine("INTO [" + strCustomerTable + "]");
                    sbSql.AppendLine("FROM [KS2_WarehouseShopConfig]");
                    sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [UnitType] = 1 ");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }
                    //仓库表
                    string strWarehouseTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Warehouse numbers come from config rows with UnitType 2. This matches
                    // StockType 2, which is given to warehouse stock below.
                    sbSql.AppendLine("SELECT Distinct ID AS Warehouse_No");
                    sbSql.AppendLine("INTO [" + strWarehouseTable + "]");
                    sbSql.AppendLine("FROM [KS2_WarehouseShopConfig]");
                    sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [UnitType] = 2");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }

                    // isPlugin ends up true only when KS2_StockSyncGoodsPlugin exists and holds at
                    // least one row for this member. When true, it drops the KS2_OutOfSyncGoods
                    // filter, honours IsUpLoadStockToZero, and limits stock rows to barcodes
                    // listed in that table.
                    bool isPlugin = Tool.ExistsTable("KS2_StockSyncGoodsPlugin");
                    if (isPlugin)
                    {
                        // The flag is reset, so an existing table with no rows for this member
                        // counts as no plugin.
                        isPlugin = false;
                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT Count(*) From KS2_StockSyncGoodsPlugin A");
                        sbSql.AppendLine("WHERE A.KSCustomer_ID=@KSCustomer_ID");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            object obj = dbcmd.ExecuteScalar();
                            if (obj != null && obj != DBNull.Value && obj.ConvertToInt() > 0)
                            {
                                isPlugin = true;
                            }
                        }
                    }
                    //商家编码表
                    string strGoodsTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // The goods list holds the distinct Goods_no of this member's online goods.
                    // Each one's warehouse config must have IsSynchronism = 1 for the same online
                    // area, and the goods must not be shut out. Only these goods are passed to the
                    // stock procedures and the later joins.
                    sbSql.AppendLine("SELECT DISTINCT B.Goods_no ");
                    sbSql.AppendLine("INTO [" + strGoodsTable + "]");
                    sbSql.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    // strBarCodeTable stays empty when dtBarCode is null. The barcode join is then
                    // skipped, and all of the member's online goods are used.
                    if (strBarCodeTable != "")
                    {
                        sbSql.AppendLine("INNER JOIN [" + strBarCodeTable + "] D ON A.Barcode=D.Barcode");
                    }
                    sbSql.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    sbSql.AppendLine("INNER JOIN KS2_OnlineWarehouseGoodsConfig C ON A.KSCustomer_ID = C.KSCustomer_ID AND A.WebGoodsNum = C.WebGoodsNum AND A.WebBarcodeNum = C.WebBarcodeNum AND A.OnlineArea_ID = C.WarehouseID AND C.IsSynchronism = 1");
                    sbSql.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    if (isPlugin)
                    {
                        // WHERE 1=1 lets the AND clause that follows be appended the same way in
                        // both branches.
                        sbSql.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        // Inside this subquery the alias C refers to KS2_OutOfSyncGoods, not to
                        // the config table joined above. Barcodes listed there for this member are
                        // left out.
                        sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }

                    // Indexes are added after the tables are filled, on the columns that later
                    // EXISTS tests and procedures match on.
                    Tool.CreateClusteredIndex(ks_Database, conn, sbSql, strCustomerTable, "Customer_ID");
                    Tool.CreateClusteredIndex(ks_Database, conn, sbSql, strWarehouseTable, "Warehouse_No");
                    Tool.CreateClusteredIndex(ks_Database, conn, sbSql, strGoodsTable, "Goods_no");

                    #region

                    // isOccupy only decides whether KSCustomer_ID is passed to p_GetUsableStock
                    // below. It is true when the Occupy table exists and yields a value.
                    bool isOccupy = Tool.ExistsTable("Occupy");
                    if (isOccupy)
                    {
                        //再判断一次预约占用表有没有数据，没有则不按预约占用计算
                        using (dbcmd = ks_Database.GetSqlStringCommand("SELECT TOP 1 * FROM Occupy"))
                        {
                            dbcmd.Connection = conn;
                            object objOccupyData = dbcmd.ExecuteScalar();
                            // The flag is cleared when the first value read converts to a null or
                            // empty string. That covers a table with no rows, where ExecuteScalar
                            // has nothing to return.
                            if (string.IsNullOrEmpty(objOccupyData.ConvertToString()))
                            {
                                isOccupy = false;
                            }
                        }
                    }

                    int platform = 0;
                    // platform stays 0 when the member has no API info row. The value 45 switches
                    // on the extra order-based steps below.
                    DataRow drApiInfo = new KS2_Customer().GetApiInfo(ksCustomer_ID);
                    if (drApiInfo != null) platform = drApiInfo["PlatformID"].ConvertToInt();

                    string strTableOfInfo = string.Empty;
                    string strTableOfWarehouse = string.Empty;

                    if (platform == 45)
                    {
                        // For platform 45, this table collects RetailOrderIDs whose customer is in
                        // the customer list and whose lines hold listed goods. Merged and split
                        // orders are excluded. The first branch takes status 2 or 3 with operator
                        // status 0, or any order with operator status 1. The second takes status 1
                        // with operator status 0 or 1.
                        strTableOfInfo = DatabaseService.NewTempTableName();
                        sbSql.Clear();
                        sbSql.AppendLine("SELECT DISTINCT a.RetailOrderID");
                        sbSql.AppendLine("INTO [" + strTableOfInfo + "]");
                        sbSql.AppendLine("     FROM KS2_RetailOrder A");
                        sbSql.AppendLine("         INNER JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                        sbSql.AppendLine("         INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                        sbSql.AppendLine("         LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_no AND B.Size = GS.Size");
                        sbSql.AppendLine("     WHERE 1 = 1 ");
                        sbSql.AppendLine("         AND ISNULL(A.Customer_ID,'')<>'' AND ((A.OrderStatusID IN (2,3) AND A.OperatorStatusID = 0) OR A.OperatorStatusID = 1)");
                        sbSql.AppendLine("         AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strCustomerTable + "] x WHERE a.Customer_ID = x.Customer_ID)");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strGoodsTable + "] y WHERE b.Goods_No = y.Goods_No )");
                        sbSql.AppendLine(string.Format("        AND A.PlatformID = {0}", platform));
                        sbSql.AppendLine(" UNION ALL");
                        sbSql.AppendLine("     SELECT DISTINCT a.RetailOrderID");
                        sbSql.AppendLine("     FROM KS2_RetailOrder A");
                        sbSql.AppendLine("         INNER JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                        sbSql.AppendLine("         INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                        sbSql.AppendLine("         LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_no AND B.Size = GS.Size");
                        sbSql.AppendLine("     WHERE 1 = 1 ");
                        sbSql.AppendLine("         AND ISNULL(A.Customer_ID,'')<>'' AND A.OrderStatusID =1 AND A.OperatorStatusID IN (0,1)");
                        sbSql.AppendLine("         AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strCustomerTable + "] x WHERE a.Customer_ID = x.Customer_ID)");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strGoodsTable + "] y WHERE b.Goods_No = y.Goods_No )");
                        sbSql.AppendLine(string.Format("        AND A.PlatformID = {0}", platform));
                        // The index is created in the same batch, right after SELECT INTO. UNION
                        // ALL can repeat an order ID, and the non-unique clustered index accepts
                        // those repeats.
                        sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strTableOfInfo + " ON [" + strTableOfInfo + "](RetailOrderID)");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }

                        // This table collects RetailOrderIDs by warehouse instead of customer,
                        // skipping orders already present in Sorting or Delivery. Its second
                        // branch, status 1 with operator status 0, counts only when the member's
                        // KS2_NotPayOrderOccupyStock option is TRUE or 1.
                        strTableOfWarehouse = DatabaseService.NewTempTableName();
                        sbSql.Clear();
                        sbSql.AppendLine("SELECT DISTINCT a.RetailOrderID");
                        sbSql.AppendLine("INTO [" + strTableOfWarehouse + "]");
                        sbSql.AppendLine("     FROM KS2_RetailOrder A");
                        sbSql.AppendLine("         INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                        sbSql.AppendLine("         INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                        sbSql.AppendLine("         LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_no AND B.Size = GS.Size");
                        sbSql.AppendLine("     WHERE 1 = 1 ");
                        sbSql.AppendLine("         AND ISNULL(A.Warehouse_No,'''')<>'''' AND A.OrderStatusID IN (2,3) AND A.OperatorStatusID =0");
                        sbSql.AppendLine("         AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strWarehouseTable + "] x WHERE a.Warehouse_No = x.Warehouse_No)");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strGoodsTable + "] y WHERE b.Goods_No = y.Goods_No )");
                        sbSql.AppendLine("        AND NOT EXISTS( SELECT 1 FROM Sorting WHERE B.RetailOrderID = Sorting.RetailOrderID)");
                        sbSql.AppendLine("        AND NOT EXISTS( SELECT 1 FROM Delivery WHERE B.RetailOrderID = Delivery.RetailOrderID)");
                        sbSql.AppendLine(string.Format("        AND A.PlatformID = {0}", platform));
                        sbSql.AppendLine(" UNION ALL");
                        sbSql.AppendLine("     SELECT DISTINCT a.RetailOrderID");
                        sbSql.AppendLine("     FROM KS2_RetailOrder A");
                        sbSql.AppendLine("         INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                        sbSql.AppendLine("         INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                        sbSql.AppendLine("         LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_no AND B.Size = GS.Size");
                        sbSql.AppendLine("     WHERE 1 = 1 ");
                        sbSql.AppendLine("         AND ISNULL(A.Warehouse_No,'')<>'' AND A.OrderStatusID = 1 AND A.OperatorStatusID =0");
                        sbSql.AppendLine("         AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strWarehouseTable + "] x WHERE a.Warehouse_No = x.Warehouse_No)");
                        sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM [" + strGoodsTable + "] y WHERE b.Goods_No = y.Goods_No )");
                        sbSql.AppendLine("        AND NOT EXISTS( SELECT 1 FROM Sorting WHERE B.RetailOrderID = Sorting.RetailOrderID)");
                        sbSql.AppendLine("        AND NOT EXISTS( SELECT 1 FROM Delivery WHERE B.RetailOrderID = Delivery.RetailOrderID)");
                        sbSql.AppendLine("        AND EXISTS(SELECT 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_NotPayOrderOccupyStock' AND (CA.[Data]='TRUE' OR CA.[Data]='1'))");
                        sbSql.AppendLine(string.Format("        AND A.PlatformID = {0}", platform));
                        sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strTableOfWarehouse + " ON [" + strTableOfWarehouse + "](RetailOrderID)");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }
                    }

                    #endregion

                    //获得按会员维度的库存
                    string strCustomerStockTable = DatabaseService.NewTempTableName();
                    // The procedure receives work-table names as strings. It reads the goods and
                    // customer lists and writes its result to strCustomerStockTable. The next
                    // steps read Customer_ID, Goods_No, ColorID, Long and the size columns from
                    // that result.
                    using (dbcmd = ks_Database.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "DataTable", DbType.AnsiString, strCustomerStockTable);
                        ks_Database.AddInParameter(dbcmd, "GoodsTable", DbType.AnsiString, strGoodsTable);
                        ks_Database.AddInParameter(dbcmd, "CustomerTable", DbType.AnsiString, strCustomerTable);
                        dbcmd.ExecuteNonQuery();
                    }

                    string strAllStockTable = DatabaseService.NewTempTableName();

                    //获得仓库层次的库存
                    using (dbcmd = ks_Database.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "Warehouse_No", DbType.AnsiString, "");
                        ks_Database.AddInParameter(dbcmd, "WarehouseTable", DbType.AnsiString, strWarehouseTable);
                        ks_Database.AddInParameter(dbcmd, "Goods_No", DbType.AnsiString, "");
                        ks_Database.AddInParameter(dbcmd, "GoodsTable", DbType.AnsiString, strGoodsTable);
                        ks_Database.AddInParameter(dbcmd, "DataTable", DbType.AnsiString, strAllStockTable);
                        ks_Database.AddInParameter(dbcmd, "IsTotal", DbType.Boolean, false);
                        if (isOccupy)
                        {
                            // KSCustomer_ID is passed only when Occupy has data. Otherwise the
                            // procedure receives no member ID.
                            ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        }
                        dbcmd.ExecuteNonQuery();
                    }

                    //尺码合并在一起。Size字段变成了括号里的StockType
                    string strTable1 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Warehouse rows become StockID with StockType 2. The size columns come from
                    // Tool.GetListSizeString, grouped per warehouse, goods, colour and long.
                    sbSql.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("INTO [" + strTable1 + "]");
                    sbSql.AppendLine("FROM [" + strAllStockTable + "]");
                    sbSql.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        dbcmd.ExecuteNonQuery();
                    }

                    sbSql.Length = 0;
                    sbSql.AppendLine("INSERT INTO [" + strTable1 + "]");
                    // Customer rows become StockID with StockType 1. The same GetListSizeString
                    // arguments are used so the columns line up with the table created just above.
                    sbSql.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("FROM [" + strCustomerStockTable + "]");
                    sbSql.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        dbcmd.ExecuteNonQuery();
                    }

                    //商品在没有库存记录时也要返回0的库存数量
                    int sizeCount = Tool.GetSizeCount();
                    sbSql.Length = 0;
                    sbSql.AppendLine("INSERT INTO [" + strTable1 + "]");
                    // Zero rows use an empty StockID and StockType 0, one for every colour and
                    // long of each listed goods item. They make goods with no stock record still
                    // appear with quantity 0.
                    sbSql.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                    // The column count must match the table: five fixed columns plus sizeCount
                    // size columns. For example, a sizeCount of 3 appends ",0 S1", ",0 S2" and ",0
                    // S3". Tool.GetSizeCount therefore has to agree with the list
                    // GetListSizeString produces.
                    for (int I = 1; I <= sizeCount; I++)
                    {
                        sbSql.AppendLine(",0 S" + I.ToString());
                    }
                    sbSql.AppendLine("FROM [" + strGoodsTable + "] g");
                    sbSql.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        dbcmd.ExecuteNonQuery();
                    }

                    //改名前的尺码表被改后，将表二会补充ksCustomer_ID字段
                    string strTable2 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Rows are regrouped by StockID, StockType, goods, colour and long. This
                    // merges zero rows with the same key, and the member ID is added as the first
                    // column.
                    sbSql.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSql.AppendLine("INTO [" + strTable2 + "]");
                    sbSql.AppendLine("FROM [" + strTable1 + "]");
                    sbSql.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }

                    //列造尺码
                    string strAllStockTableByIndividualSizeStockSingle = DatabaseService.NewTempTableName();
                    // The next step reads A.Size and A.Quantity from this procedure's output. That
                    // gives one row per StockID, StockType, goods, colour, long and size, and
                    // IsDelNull is passed as 0.
                    using (dbcmd = ks_Database.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "RowTable", DbType.AnsiString, strTable2);
                        ks_Database.AddInParameter(dbcmd, "ColTable", DbType.AnsiString, strAllStockTableByIndividualSizeStockSingle);
                        ks_Database.AddInParameter(dbcmd, "IsDelNull", DbType.Boolean, 0);
                        dbcmd.ExecuteNonQuery();
                    }

                    //严格区分有没有(强制不同步个别尺码的商品)这个表的
                    //按会员设置库存可用值
                    bool existsStockOutOfSyncGroup = Tool.ExistsTable("KS2_StockOutOfSyncGoods");
                    bool existsKS2OnlineGoodsException = Tool.ExistsTable("KS2_OnlineGoodsException");

                    string strTableByGoodsInfoAndStockType = DatabaseService.NewTempTableName();
                    string strStockSyncGoodsPlugin = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Each size row is matched to its barcode through goods, colour, long and
                    // size. Zero rows with StockType 0 are matched too, so listed barcodes without
                    // stock still get a row.
                    sbSql.AppendLine("SELECT [StockID],[StockType],B.Barcode");
                    if (isPlugin)
                    {
                        // With the plugin, a barcode flagged IsUpLoadStockToZero reports 0 here,
                        // whatever stock it has.
                        sbSql.AppendLine(",CASE WHEN ISNULL(SS.IsUpLoadStockToZero,0)=1 THEN 0 ELSE  A.Quantity END AS Quantity");
                    }
                    else
                    {
                        sbSql.AppendLine(",A.Quantity");
                    }
                    sbSql.AppendLine("INTO [" + strTableByGoodsInfoAndStockType + "]");
                    sbSql.AppendLine("FROM [" + strAllStockTableByIndividualSizeStockSingle + "] A");
                    sbSql.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    if (isPlugin)
                    {
                        // The inner join limits stock rows to barcodes in this member's plugin
                        // table.
                        sbSql.AppendLine("INNER JOIN KS2_StockSyncGoodsPlugin SS ON SS.KSCustomer_ID=@KSCustomer_ID AND SS.BarCode=B.BarCode");
                    }
                    sbSql.AppendLine("WHERE 1=1");
                    //按会员设置库存可用值,条件成立则仅上传可用库存至持久化表，
                    //此区分方法不同于个别商品不同步的方法是因为持久化表前面还有个来自插件的一个表的判断条件
                    if (existsStockOutOfSyncGroup & isPlugin)
                    {
                        sbSql.AppendLine(" AND NOT(EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size)");
                        sbSql.AppendLine("      AND ISNULL(SS.IsUpLoadStockToZero,0)=0)");
                    }
                    else if (existsStockOutOfSyncGroup)
                    {
                        // Without the plugin, any StockID, StockType and size combination listed
                        // for this member is removed.
                        sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size");
                        sbSql.AppendLine(")");
                    }
                    sbSql.AppendLine("");
                    // The Barcode index supports the later joins from online goods and the
                    // per-barcode sum.
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strTableByGoodsInfoAndStockType + " ON [" + strTableByGoodsInfoAndStockType + "](Barcode)");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }

                    string strTempTableByMultiPointOnlineGoodsAndStock = string.Empty;
                    if (platform == 45)
                    {
                        strTempTableByMultiPointOnlineGoodsAndStock = DatabaseService.NewTempTableName();
                        sbSql.Clear();

                        // For platform 45, this sums order-occupied and web quantities per online
                        // area, stock type and barcode. The stock type comes from a derived table
                        // that keeps one MIN(StockID) per StockType and barcode. A barcode with
                        // both stock types therefore yields two rows here.
                        sbSql.AppendLine("SELECT a.OnlineArea_ID StockID, B.StockType, a.Barcode, SUM(A.WebOrderOccucyQuantity) WebOrderOccucyQuantity, SUM(A.WebQuantity) WebQuantity");
                        sbSql.AppendLine("    INTO " + strTempTableByMultiPointOnlineGoodsAndStock);
                        sbSql.AppendLine("     FROM KS2_MultiPointOnlineGoods A");
                        sbSql.AppendLine("         LEFT JOIN KS2_RetailChainWarehouse SI ON SI.WarehouseNo=A.OnlineArea_ID AND si.KSCustomer_ID=A.KSCustomer_ID");
                        sbSql.AppendLine("         INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                        sbSql.AppendLine("         INNER JOIN Goods G ON bar.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                        sbSql.AppendLine("         LEFT JOIN (SELECT MIN(StockID) StockID, StockType, Barcode FROM [" + strTableByGoodsInfoAndStockType + "] GROUP BY StockType, Barcode) B ON A.Barcode=B.BarCode");
                        //此处C没做查询条件判断，没有记录也不影响
                        sbSql.AppendLine("         LEFT JOIN [KS2_WarehouseShopConfig] C ON B.[StockID]=C.[ID] AND B.[StockType]=C.[UnitType] AND C.KSCustomer_ID=A.KSCustomer_ID AND C.MainID=SI.WarehouseID");
                        sbSql.AppendLine("     WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        sbSql.AppendLine("GROUP BY a.OnlineArea_ID, B.StockType, a.Barcode");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbcmd.ExecuteNonQuery();
                        }

                        // 得到库存
                        sbSql.Clear();
                        // Occupied quantity is taken off stock rows whose StockID equals an online
                        // area ID, never going below zero. For example, 10 with 3 occupied gives
                        // 7, while 2 with 5 occupied gives 0. Rows whose StockType or StockID does
                        // not match are left unchanged.
                        sbSql.AppendLine("UPDATE a SET Quantity = (case when ISNULL(a.Quantity, 0) > ISNULL(b.WebOrderOccucyQuantity, 0) then ISNULL(a.Quantity, 0) - ISNULL(b.WebOrderOccucyQuantity, 0) else 0 end) ");
                        sbSql.AppendLine("    FROM " + strTableByGoodsInfoAndStockType + " a");
                        sbSql.AppendLine("        INNER JOIN " + strTempTableByMultiPointOnlineGoodsAndStock + " b ON a.StockID = b.StockID AND a.StockType = b.StockType AND a.Barcode = b.Barcode ");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }
                    }
                    //合并所有会员的库存
                    string strActualSumStockTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Every stock row for a barcode is summed across customers, warehouses and
                    // zero rows. For example, warehouse 5 and customer 3 give 8. This becomes
                    // ActualUsableStockNum in the final table.
                    sbSql.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                    sbSql.AppendLine("INTO [" + strActualSumStockTable + "]");
                    sbSql.AppendLine("FROM [" + strTableByGoodsInfoAndStockType + "]");
                    sbSql.AppendLine("GROUP BY BarCode");
                    sbSql.AppendLine("");
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strActualSumStockTable + " ON [" + strActualSumStockTable + "](Barcode)");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        dbcmd.ExecuteNonQuery();
                    }

                    DataSet ds = new DataSet();
                    string strDataTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Each online goods entry gets the sum of Quantity times Scale over its stock
                    // rows. The config row used must match the StockID and StockType and belong to
                    // the chain warehouse's MainID. Without such a row the scale is 0. The result
                    // is cast to INT, so 10 × 0.5 plus 4 × 1 gives 9, and 4.5 would become 4.
                    sbSql.AppendLine("SELECT A.KSCustomer_ID,A.OnlineArea_ID,si.WarehouseNo,si.WarehouseName,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    sbSql.AppendLine(",CAST(SUM(B.Quantity * COALESCE(C.Scale,0)) AS INT) Quantity");
                    // Properties is added only when KS2_OnlineGoods reports the column exists. It
                    // must then also appear in the GROUP BY and the final table.
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSql.AppendLine(",A.Properties");
                    }
                    sbSql.AppendLine("INTO [" + strDataTable + "]");
                    sbSql.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    sbSql.AppendLine("LEFT JOIN KS2_RetailChainWarehouse SI ON SI.WarehouseNo=A.OnlineArea_ID AND si.KSCustomer_ID=A.KSCustomer_ID");
                    sbSql.AppendLine("INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                    sbSql.AppendLine("INNER JOIN Goods G ON bar.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    if (isPlugin)
                    {
                        // With the plugin, an inner join drops online goods that have no stock
                        // row. Without it, a left join keeps them with a NULL quantity, which
                        // later steps read as 0.
                        sbSql.AppendLine("INNER JOIN [" + strTableByGoodsInfoAndStockType + "] B ON A.Barcode=B.BarCode");
                    }
                    else
                    {
                        sbSql.AppendLine("LEFT JOIN [" + strTableByGoodsInfoAndStockType + "] B ON A.Barcode=B.BarCode");
                    }
                    sbSql.AppendLine("LEFT JOIN [KS2_WarehouseShopConfig] C ON B.[StockID]=C.[ID] AND B.[StockType]=C.[UnitType] AND C.KSCustomer_ID=A.KSCustomer_ID AND C.MainID=SI.WarehouseID");
                    // Only online goods whose config row has IsSynchronism = 1 for the same online
                    // area are kept.
                    sbSql.AppendLine("INNER JOIN KS2_OnlineWarehouseGoodsConfig D ON A.KSCustomer_ID = D.KSCustomer_ID AND A.WebGoodsNum = D.WebGoodsNum AND A.WebBarcodeNum = D.WebBarcodeNum AND D.IsSynchronism = 1 AND A.OnlineArea_ID = D.WarehouseID");
                    if (isPlugin)
                    {
                        sbSql.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        // Again, the subquery's alias C means KS2_OutOfSyncGoods, not the config
                        // table joined earlier.
                        sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    if (existsKS2OnlineGoodsException)
                    {
                        // When the exception table exists, entries recorded for this member with
                        // ExceptionType 1 are left out.
                        sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsException CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.WebGoodsNum=CA.WebGoodsNum AND A.WebBarcodeNum=CA.WebBarcodeNum AND CA.ExceptionType=1 )");
                    }
                    // The GROUP BY must list every non-aggregated column above, or SQL Server
                    // rejects the statement.
                    sbSql.AppendLine("GROUP BY A.KSCustomer_ID,A.OnlineArea_ID,si.WarehouseNo,si.WarehouseName,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSql.AppendLine(",A.Properties");
                    }
                    sbSql.AppendLine("");
                    sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + strDataTable + " ON [" + strDataTable + "](Barcode)");

                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }


                    //下面判断是否有扣除库存的设置，从而定扣除哪部分库存
                    bool haveStockAbatement = Tool.ExistsTable("KS2_StockAbatementSetting");

                    string strTable4 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // Selected is false and OccupyQuantity is 0 on every row. UsableStockNum keeps
                    // the scaled quantity, and ActualUsableStockNum is the raw barcode sum, NULL
                    // when the barcode has no stock rows.
                    sbSql.AppendLine("SELECT CAST(0 AS BIT) AS Selected");
                    sbSql.AppendLine(",A.KSCustomer_ID,A.OnlineArea_ID,A.WarehouseNo,A.WarehouseName,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                    sbSql.AppendLine(",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                    sbSql.AppendLine(",A.WebGoodsNum,RTrim(LTrim(A.WebBarcodeNum)) WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (haveStockAbatement)
                    {
                        // Quantity is the scaled stock minus a deduction, clamped to the range 0
                        // through MaxStock. The deduction is the barcode's AbatementNum when a row
                        // exists, or else the chain warehouse's DeductionInventory. For example,
                        // 20 minus 5 with MaxStock 10 gives 10, and 3 minus 5 gives 0. A NULL
                        // MaxStock caps at 0.
                        sbSql.AppendLine(",CASE WHEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.DeductionInventory,0)))>ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("ELSE CASE WHEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.DeductionInventory,0)))>0 THEN (ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.DeductionInventory,0))) ELSE 0 END");
                        sbSql.AppendLine("END AS Quantity");
                    }
                    else
                    {
                        // Without the abatement table, only the chain warehouse's
                        // DeductionInventory is subtracted, with the same 0 to MaxStock clamp.
                        sbSql.AppendLine(",CASE WHEN (ISNULL(A.Quantity,0)-ISNULL(b.DeductionInventory,0))>ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSql.AppendLine("ELSE CASE WHEN (ISNULL(A.Quantity,0)-ISNULL(b.DeductionInventory,0))>0 THEN (ISNULL(A.Quantity,0)-ISNULL(b.DeductionInventory,0)) ELSE 0 END");
                        sbSql.AppendLine("END AS Quantity");
                    }
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSql.AppendLine(",A.Properties");
                    }
                    sbSql.AppendLine("INTO [" + strTable4 + "]");
                    sbSql.AppendLine("FROM [" + strDataTable + "] A");
                    sbSql.AppendLine("LEFT JOIN [" + strActualSumStockTable + "] to2 ON a.BarCode=to2.BarCode");
                    // The inner join drops entries whose online area is not one of this member's
                    // chain warehouses, though the earlier left join kept them.
                    sbSql.AppendLine("INNER JOIN KS2_RetailChainWarehouse B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.OnlineArea_ID=B.WarehouseNo");
                    sbSql.AppendLine("INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                    sbSql.AppendLine("INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
                    sbSql.AppendLine("INNER JOIN Goods g ON bc.Goods_No=g.Goods_No AND ISNULL(G.ShutOut,0) = 0");
                    if (haveStockAbatement)
                    {
                        //改用扣除库存表的数据
                        sbSql.AppendLine("LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");//1对1
                    }
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        ks_Database.AddInParameter(dbcmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbcmd.ExecuteNonQuery();
                    }

                    if (platform == 45)
                    {
                        // 得到库存
                        sbSql.Clear();
                        // For platform 45, the occupied quantity taken off earlier is added back
                        // to the final quantity. The delete and the clamp below depend on this
                        // running first.
                        sbSql.AppendLine("UPDATE a SET Quantity = ISNULL(a.Quantity, 0) + ISNULL(b.WebOrderOccucyQuantity, 0) ");
                        sbSql.AppendLine("    FROM " + strTable4 + " a");
                        sbSql.AppendLine("        LEFT JOIN " + strTempTableByMultiPointOnlineGoodsAndStock + " b ON a.OnlineArea_ID = b.StockID AND a.Barcode = b.Barcode ");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }

                        sbSql.Clear();
                        // A row is deleted when its quantity exceeds the occupied amount and
                        // equals WebQuantity. For example, 7 plus 3 gives 10, which matches a
                        // WebQuantity of 10, so the row is dropped.
                        sbSql.AppendLine("DELETE a ");
                        sbSql.AppendLine("    FROM " + strTable4 + " a");
                        sbSql.AppendLine("        LEFT JOIN " + strTempTableByMultiPointOnlineGoodsAndStock + " b ON a.OnlineArea_ID = b.StockID AND a.Barcode = b.Barcode ");
                        sbSql.AppendLine("    WHERE 1=1 ");
                        sbSql.AppendLine("        AND ISNULL(a.Quantity, 0) > ISNULL(b.WebOrderOccucyQuantity, 0) ");
                        sbSql.AppendLine("        AND ISNULL(a.Quantity, 0) = ISNULL(b.WebQuantity, 0) ");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }

                        sbSql.Clear();
                        // A quantity at or below the occupied amount is set to that amount. For
                        // example, 0 plus 3 gives 3, which stays 3. Where no occupation row
                        // matches, the occupied amount counts as 0.
                        sbSql.AppendLine("UPDATE a SET Quantity = ISNULL(b.WebOrderOccucyQuantity, 0)");
                        sbSql.AppendLine("    FROM " + strTable4 + " a");
                        sbSql.AppendLine("        LEFT JOIN " + strTempTableByMultiPointOnlineGoodsAndStock + " b ON a.OnlineArea_ID = b.StockID AND a.Barcode = b.Barcode ");
                        sbSql.AppendLine("    WHERE 1=1 ");
                        sbSql.AppendLine("        AND ISNULL(a.Quantity, 0) <= ISNULL(b.WebOrderOccucyQuantity, 0) ");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            dbcmd.ExecuteNonQuery();
                        }
                    }

                    // This applies only to the member named in KS2_SyncStockThresholdKSCustomerID.
                    // Rows with positive raw stock but a final quantity under the threshold report
                    // the raw barcode sum instead. For example, with a threshold of 5, a quantity
                    // of 2 and a raw sum of 12, the row reports 12.
                    if (ksCustomer_ID.Equals(strKSCustomerID_For_Th))
                    {
                        int KS2_SyncStockThreshold = tkdef.GetOptionsData("KS2_SyncStockThreshold").ConvertToInt();
                        sbSql.Length = 0;
                        sbSql.AppendLine("UPDATE [" + strTable4 + "] SET Quantity = ActualUsableStockNum");
                        sbSql.AppendLine("WHERE ActualUsableStockNum > 0");
                        sbSql.AppendLine("AND Quantity < @KS2_SyncStockThreshold");
                        using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                        {
                            dbcmd.Connection = conn;
                            ks_Database.AddInParameter(dbcmd, "KS2_SyncStockThreshold", DbType.Int32, KS2_SyncStockThreshold);
                            dbcmd.ExecuteNonQuery();
                        }
                    }

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT * FROM [" + strTable4 + "] A");
                    using (dbcmd = ks_Database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbcmd.Connection = conn;
                        // ExecuteDataSet replaces the empty DataSet created earlier with the final
                        // table's rows.
                        ds = ks_Database.ExecuteDataSet(dbcmd);
                    }
                    if (ds.Tables.Count > 0)
                    {
                        // The result is named KS2_Stock before being handed back.
                        ds.Tables[0].TableName = "KS2_Stock";

                        if (dtBarCode != null)
                        {
                            // RemoveNotInBarcode runs only when a barcode list was passed. It
                            // receives the DataSet by ref.
                            RemoveNotInBarcode(ref ds, dtBarCode);
                        }

                        KS2_Options kdef = new KS2_Options();
                        // RemoveOutOfSync runs when the member's KS2_IsOutOfSync option is true.
                        if (kdef.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_IsOutOfSync))
                        {
                            RemoveOutOfSync(ref ds);
                        }
                    }
                    // The first table is returned.
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The log records the SQL built for the step that was running when the error
                // occurred, and the exception is then rethrown to the caller.
                Log.SaveLog("KS2_StockSync(GetKSStockForChain)", ex, sbSql.ToString());
                throw ex;
            }
        }
    }
}
