/*
 * Computes, for one merchant, the stock quantity to push to each of its multi-point online goods,
 * and returns it as a DataTable named KS2_Stock. An optional GetKSStockBefore plugin can supply
 * the whole result; otherwise everything runs on one open connection as a chain of SQL steps, each
 * step writing a named work table that later steps read. It chooses the goods, gets customer and
 * warehouse stock from stored procedures, and pivots that stock into one row per size and barcode.
 * It then applies ratios, minimum and maximum stock and suite rules. Options read at the start
 * decide whether suites, plugin goods and threshold overrides take part.
 */
using System;
using System.Text;
using Kingshop.Tool;
using DatabaseExtend;
using Torvoza.Kingshop.Commons;
using System.Data;
using CommonExtend;
using System.Data.Common;
using Kingshop.Dal.Interface;
using Kingshop.Entity;
using PluginManager;

namespace Kingshop.Dal
{
    /// <summary>
    /// 库存同步算法
    /// </summary>
    public partial class KS2_StockSync
    {
        /// <summary>
        /// 获取多点在线商品名称、货号、编码、库存
        /// </summary>
        /// <param name="ksCustomer_ID">商家编号</param>
        public DataTable GetKSMultiPointStock(string ksCustomer_ID, DataTable dtBarCode)
        {
            Database database = DatabaseService.NewDatabase();

            // Declared outside the try so the catch block can log the SQL text built most
            // recently; every step empties it before building its own statement.
            StringBuilder sbSQL = new StringBuilder();
            DbCommand dbCommand;
            // Options helper; the threshold merchant ID is read here once and only compared near
            // the end, while isContainSuite gates both the suite union in the goods list and the
            // suite stock rows in the final result.
            var helper = new KS2_Options();
            var SyncStockThresholdKSCustomerID = helper.GetOptionsData("KS2_SyncStockThresholdKSCustomerID");
            bool isContainSuite = helper.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_OnlineSyncStockContainSuite, false);
            try
            {
                #region [插件：获取商家可用库存之前插件]
                #region [插件调用]
                // Plugins are looked up in the Enhancement folder under the application base
                // directory.
                plugin.PluginPath = AppDomain.CurrentDomain.BaseDirectory + "\\Enhancement";     //设定插件目录

                var itf = plugin.GetPluginFunction(typeof(GetKSStockBefore).Name) as GetKSStockBefore; //获取插件方法

                if (itf != null)
                {
                    try
                    {
                        // A non-null table from the plugin replaces the whole calculation and is
                        // returned as is; null, or a NotImplementedException, falls through to the
                        // SQL path, while any other exception reaches the outer catch and is
                        // logged and rethrown.
                        var dt = itf.GetKSStockBefore(ksCustomer_ID, dtBarCode);

                        if (dt != null)
                        {
                            return dt;
                        }
                    }
                    catch (NotImplementedException)
                    {
                    }
                }
                #endregion
                #endregion

                // Every step below uses this one open connection, and later steps read the work
                // tables created by earlier ones by name, so the steps must keep their order and
                // stay on this connection.
                using (DbConnection cnn = database.CreateConnection())
                {
                    cnn.Open();

                    string sqlBarCodeTable = "";
                    // With a null dtBarCode, sqlBarCodeTable stays an empty string and every later
                    // barcode filter is skipped, so all online goods of the merchant are
                    // processed.
                    if (dtBarCode != null)
                    {
                        sqlBarCodeTable = DatabaseService.DataTableToSqlTmpTable(database, cnn, dtBarCode);

                        sbSQL.Length = 0;
                        // Clustered index on Barcode, the column used by every later join and
                        // EXISTS test against the requested barcodes.
                        sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlBarCodeTable + " ON [" + sqlBarCodeTable + "](Barcode)");
                        using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                        {
                            dbCommand.Connection = cnn;
                            dbCommand.ExecuteNonQuery();
                        }
                    }

                    // Stays true when no barcodes were given, so the suite union then depends only
                    // on the suite option; with barcodes it becomes false unless at least one
                    // requested barcode is a suite ID in KS2_Suite.
                    bool isContainFzds = true;
                    if (sqlBarCodeTable != "")
                    {
                        sbSQL.Clear();
                        sbSQL.AppendLine("SELECT 1 FROM [" + sqlBarCodeTable + "] A WHERE EXISTS(SELECT 1 FROM KS2_Suite CA WHERE CA.SuiteID=A.Barcode)");
                        using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                        {
                            dbCommand.Connection = cnn;

                            // SELECT 1 gives a first row only when some requested barcode matches
                            // a suite; when the converted scalar is 0, no suite is involved and
                            // the suite goods union is skipped.
                            int isFzdsCount = ConvertService.ConvertToInt(dbCommand.ExecuteScalar());
                            if (isFzdsCount == 0)
                            {
                                isContainFzds = false;
                            }
                        }
                    }

                    //整理当前商家可用库存信息 到 标准仓库、直供仓库中
                    //  标准仓库：当商家有配置在线库存为外仓时，直供仓库=标准仓库
                    //  直供仓库：当商家有配置在线库存含外仓时，可以找到对应的直供仓库
                    string sqlCustomerTable = DatabaseService.NewTempTableName();   // 标准仓库
                    // The returned table carries StockID, Percent, KSCustomer_ID and Type columns;
                    // the next two statements split it by Type into the customer list (1) and the
                    // warehouse list (2), each keeping its Percent for the ratio step.
                    string sqlSupplyTable = GetStockIDAndKSID(database, cnn, sbSQL, "", ksCustomer_ID);// 直供仓库

                    //保存指定商家的
                    sbSQL.Length = 0;
                    // StockID is renamed Customer_ID because the customer stock procedure is given
                    // this table, and the index and the ratio join further down use that name.
                    sbSQL.AppendLine("SELECT StockID AS Customer_ID, [Percent]");
                    sbSQL.AppendLine("INTO [" + sqlCustomerTable + "]");
                    sbSQL.AppendLine("FROM [" + sqlSupplyTable + "]");
                    sbSQL.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=1 ");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCommand.ExecuteNonQuery();
                    }

                    string sqlWarehouseTable = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    // StockID becomes Warehouse_No, the name used by the warehouse stock
                    // procedure, the purchase procedure and the ratio join below.
                    sbSQL.AppendLine("SELECT StockID AS Warehouse_No, [Percent]");
                    sbSQL.AppendLine("INTO [" + sqlWarehouseTable + "]");
                    sbSQL.AppendLine("FROM [" + sqlSupplyTable + "]");
                    sbSQL.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=2");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCommand.ExecuteNonQuery();
                    }

                    //如果是【指定在售商品】，那么只需要做【指定在售商品】内的
                    bool isSyncGoodsPlugin = Tool.ExistsTable("KS2_StockSyncGoodsPlugin");
                    // The plugin mode turns on only when the table exists and has at least one row
                    // for this merchant. It changes several later steps: the KS2_OutOfSyncGoods
                    // exclusion is dropped, stock is limited to the plugin's barcodes,
                    // IsUpLoadStockToZero can force a quantity to 0, and online goods without
                    // stock rows are dropped.
                    if (isSyncGoodsPlugin)
                    {
                        isSyncGoodsPlugin = false;
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("SELECT Count(*) From KS2_StockSyncGoodsPlugin A");
                        sbSQL.AppendLine("WHERE A.KSCustomer_ID=@KSCustomer_ID");
                        using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                        {
                            dbCommand.Connection = cnn;
                            database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            var r = dbCommand.ExecuteScalar();
                            if (r != null && r != DBNull.Value && r.ConvertToInt() > 0)
                            {
                                isSyncGoodsPlugin = true;
                            }
                        }
                    }

                    // Distinct goods numbers of the merchant's online barcodes, leaving out goods
                    // whose ShutOut is set; this set decides which goods the stock procedures
                    // compute.
                    string sqlGoodsTable = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT DISTINCT B.Goods_no ");
                    sbSQL.AppendLine("INTO [" + sqlGoodsTable + "]");
                    sbSQL.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    if (sqlBarCodeTable != "")
                    {
                        sbSQL.AppendLine("INNER JOIN [" + sqlBarCodeTable + "] D ON A.Barcode=D.Barcode");
                    }
                    sbSQL.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    sbSQL.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    // In plugin mode no barcodes are excluded here; otherwise barcodes listed in
                    // KS2_OutOfSyncGoods for this merchant are left out. The WHERE 1=1 form lets
                    // the merchant filter below be appended with AND in both cases.
                    if (isSyncGoodsPlugin)
                    {
                        sbSQL.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        sbSQL.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    sbSQL.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    // Adds the component goods of suites linked to the merchant's online goods
                    // with RelateType '套餐', so suite stock can later be taken from their parts.
                    // UNION removes goods already in the first part of the query.
                    if (isContainFzds & isContainSuite)
                    {
                        sbSQL.AppendLine("UNION");
                        sbSQL.AppendLine("SELECT DISTINCT B.Goods_no");
                        sbSQL.AppendLine(" FROM KS2_OnlineGoodsRelate SUS");
                        sbSQL.AppendLine(" INNER JOIN  KS2_SuiteGoods A ON SUS.BarCode=A.SuiteID");
                        sbSQL.AppendLine(" INNER JOIN  BarCode B ON A.Barcode=B.BarCode");
                        sbSQL.AppendLine(" INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                        sbSQL.AppendLine(" WHERE 1=1");
                        if (sqlBarCodeTable != "")
                        {
                            // When barcodes were requested, only suites whose own suite ID is
                            // among them add their components.
                            sbSQL.AppendLine("AND EXISTS(SELECT 1 FROM [" + sqlBarCodeTable + "] CA WHERE A.SuiteID=CA.Barcode ) ");
                        }
                        sbSQL.AppendLine(" AND SUS.RelateType='套餐'");
                        if (!isSyncGoodsPlugin)
                        {
                            sbSQL.AppendLine("AND NOT EXISTS (SELECT 1 FROM KS2_OutOfSyncGoods CA WHERE CA.KSCustomer_ID = SUS.KSCustomer_ID AND A.SuiteID=CA.Barcode)");
                        }
                        sbSQL.AppendLine(" AND SUS.KSCustomer_ID=@KSCustomer_ID");
                    }
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        dbCommand.ExecuteNonQuery();
                    }
                    // The three work tables are indexed on the columns that the stock procedures
                    // and the ratio joins match on.
                    Tool.CreateClusteredIndex(database, cnn, sbSQL, sqlCustomerTable, "Customer_ID");
                    Tool.CreateClusteredIndex(database, cnn, sbSQL, sqlWarehouseTable, "Warehouse_No");
                    Tool.CreateClusteredIndex(database, cnn, sbSQL, sqlGoodsTable, "Goods_no");

                    // Occupy counts as present only when the table exists and its first row's
                    // first column does not convert to an empty string; only then is the merchant
                    // ID passed to p_GetUsableStock.
                    bool isHaveOccupy = Tool.ExistsTable("Occupy");

                    if (isHaveOccupy)
                    {
                        using (dbCommand = database.GetSqlStringCommand("SELECT TOP 1 * FROM Occupy"))
                        {
                            dbCommand.Connection = cnn;
                            var obj = dbCommand.ExecuteScalar();

                            if (string.IsNullOrEmpty(obj.ConvertToString()))
                            {
                                isHaveOccupy = false;
                            }
                        }
                    }

                    #region p_GetUsableStockByCustomer
                    // The procedure receives work table names as parameters and writes its output
                    // into sqlGetStock, which the merge below reads by Customer_ID, Goods_No,
                    // ColorID, Long and the size columns.
                    string sqlGetStock = DatabaseService.NewTempTableName();
                    using (dbCommand = database.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        dbCommand.Connection = cnn;

                        database.AddInParameter(dbCommand, "DataTable", DbType.AnsiString, sqlGetStock);
                        database.AddInParameter(dbCommand, "GoodsTable", DbType.AnsiString, sqlGoodsTable);
                        database.AddInParameter(dbCommand, "CustomerTable", DbType.AnsiString, sqlCustomerTable);

                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region p_GetUsableStock
                    string sqlGetWarehoueStock = DatabaseService.NewTempTableName();
                    using (dbCommand = database.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        dbCommand.Connection = cnn;

                        // Single warehouse and single goods parameters are left empty, so the
                        // lists are given only through the warehouse and goods tables; IsTotal is
                        // false.
                        database.AddInParameter(dbCommand, "Warehouse_No", DbType.AnsiString, "");
                        database.AddInParameter(dbCommand, "WarehouseTable", DbType.AnsiString, sqlWarehouseTable);
                        database.AddInParameter(dbCommand, "Goods_No", DbType.AnsiString, "");
                        database.AddInParameter(dbCommand, "GoodsTable", DbType.AnsiString, sqlGoodsTable);
                        database.AddInParameter(dbCommand, "DataTable", DbType.AnsiString, sqlGetWarehoueStock);
                        database.AddInParameter(dbCommand, "IsTotal", DbType.Boolean, false);
                        if (isHaveOccupy)
                        {
                            database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        }

                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region sqlCustomerToGoods
                    string sqlMergeStock = DatabaseService.NewTempTableName();

                    sbSQL.Length = 0;
                    // Warehouse stock is grouped into the merge table with StockType 2 and the
                    // warehouse number as StockID; this SELECT INTO also sets the merge table's
                    // column layout.
                    sbSQL.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSQL.AppendLine("INTO [" + sqlMergeStock + "]");
                    sbSQL.AppendLine("FROM [" + sqlGetWarehoueStock + "]");
                    sbSQL.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");

                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }

                    sbSQL.Length = 0;
                    sbSQL.AppendLine("INSERT INTO [" + sqlMergeStock + "]");
                    // Customer stock is appended with StockType 1. The INSERT has no column list,
                    // so its columns must line up with those created by the statement above.
                    sbSQL.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSQL.AppendLine("FROM [" + sqlGetStock + "]");
                    sbSQL.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");

                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }

                    // Adds a zero row, with StockID '' and StockType 0, for every goods, colour
                    // and length combination in the goods set, so that combinations with no stock
                    // still appear in the pivot. For example, a size count of 3 appends ",0 S1",
                    // ",0 S2" and ",0 S3".
                    int sizeCount = Tool.GetSizeCount();
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("INSERT INTO [" + sqlMergeStock + "]");
                    sbSQL.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sbSQL.AppendLine(",0 S" + i.ToString());
                    }
                    sbSQL.AppendLine("FROM [" + sqlGoodsTable + "] g");
                    sbSQL.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }

                    string sqlPivotRowTable = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    // Merged rows are grouped again by stock, type and SKU, and stamped with the
                    // merchant ID, which gives the row-shaped input for the size pivot.
                    sbSQL.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sbSQL.AppendLine("INTO [" + sqlPivotRowTable + "]");
                    sbSQL.AppendLine("FROM [" + sqlMergeStock + "]");
                    sbSQL.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCommand.ExecuteNonQuery();
                    }

                    string sqlPivotColumTable = DatabaseService.NewTempTableName();
                    // The pivot procedure writes sqlPivotColumTable, which the next step reads as
                    // one row per stock and size with Size and Quantity columns.
                    using (dbCommand = database.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        dbCommand.Connection = cnn;

                        database.AddInParameter(dbCommand, "RowTable", DbType.AnsiString, sqlPivotRowTable);
                        database.AddInParameter(dbCommand, "ColTable", DbType.AnsiString, sqlPivotColumTable);
                        database.AddInParameter(dbCommand, "IsDelNull", DbType.Boolean, 0);

                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region GetStockClean

                    // Both optional tables are checked once here: the first enables stock-level
                    // exclusion below, the second enables the exception filter on online goods.
                    bool m_IsStockOutOfSync = Tool.ExistsTable("KS2_StockOutOfSyncGoods");
                    bool m_IsOnlineGoodsException = Tool.ExistsTable("KS2_OnlineGoodsException");

                    string sqlStockClean = DatabaseService.NewTempTableName();
                    // This name is only reserved here; the table is filled later, after purchase
                    // stock has been merged.
                    string sqlBarCodeLIKEStockCleanOnlyBarcode = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT [StockID],[StockType],B.Barcode");
                    // In plugin mode a SKU flagged IsUpLoadStockToZero keeps its row but gets
                    // quantity 0.
                    if (isSyncGoodsPlugin)
                    {
                        sbSQL.AppendLine(",CASE WHEN ISNULL(SS.IsUpLoadStockToZero,0)=1 THEN 0 ELSE  A.Quantity END AS Quantity");
                    }
                    else
                    {
                        sbSQL.AppendLine(",A.Quantity");
                    }
                    sbSQL.AppendLine("INTO [" + sqlStockClean + "]");
                    sbSQL.AppendLine("FROM [" + sqlPivotColumTable + "] A");
                    // Each pivoted size row is matched to its barcode through goods, colour,
                    // length and size, so the clean table is keyed by StockID, StockType and
                    // Barcode.
                    sbSQL.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    if (isSyncGoodsPlugin)
                    {
                        // In plugin mode only barcodes listed for this merchant in
                        // KS2_StockSyncGoodsPlugin keep any stock.
                        sbSQL.AppendLine("INNER JOIN KS2_StockSyncGoodsPlugin SS ON SS.KSCustomer_ID=@KSCustomer_ID AND SS.BarCode=B.BarCode");
                    }
                    sbSQL.AppendLine("WHERE 1=1");
                    // With plugin mode on, a stock row listed in KS2_StockOutOfSyncGoods is
                    // removed only when its plugin row has IsUpLoadStockToZero = 0. A flagged row
                    // stays in and carries quantity 0 from the CASE above.
                    if (m_IsStockOutOfSync & isSyncGoodsPlugin)
                    {

                        sbSQL.AppendLine(" AND NOT(EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSQL.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSQL.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size)");
                        sbSQL.AppendLine("      AND ISNULL(SS.IsUpLoadStockToZero,0)=0)");
                    }
                    else if (m_IsStockOutOfSync)
                    {
                        // Without plugin mode, any stock row whose stock ID, stock type and SKU
                        // match a KS2_StockOutOfSyncGoods entry for this merchant is removed.
                        sbSQL.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                        sbSQL.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                        sbSQL.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size");
                        sbSQL.AppendLine(")");
                    }
                    sbSQL.AppendLine("");
                    // The index is created in the same batch, right after the SELECT INTO has
                    // created the table.
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlStockClean + " ON [" + sqlStockClean + "](Barcode)");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCommand.ExecuteNonQuery();
                    }

                    string sqlStockCleanOnlyBarcode = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    // Per-barcode total across all stocks, taken before purchase quantities are
                    // merged in; it later becomes ActualUsableStockNum.
                    sbSQL.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                    sbSQL.AppendLine("INTO [" + sqlStockCleanOnlyBarcode + "]");
                    sbSQL.AppendLine("FROM [" + sqlStockClean + "]");
                    sbSQL.AppendLine("GROUP BY BarCode");
                    sbSQL.AppendLine("");
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlStockCleanOnlyBarcode + " ON [" + sqlStockCleanOnlyBarcode + "](Barcode)");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }

                    #endregion

                    string sqlStockScale = DatabaseService.NewTempTableName();
                    string sqlStockSKUScale = DatabaseService.NewTempTableName();
                    string sqlStockGoodsScale = DatabaseService.NewTempTableName();
                    // Server time, not local time, decides which SKU ratio rows are in force: a
                    // row counts only when StartDate ≤ now ≤ EndDate.
                    string nTime = DatabaseService.GetServerDate().ToString("yyyy-MM-dd HH:mm:ss");
                    sbSQL.Length = 0;
                    // Snapshots of this merchant's ratio settings at store, SKU and goods level,
                    // indexed on the columns that the ratio joins use.
                    sbSQL.AppendLine("SELECT * INTO [" + sqlStockScale + "] FROM KS2_StockScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    sbSQL.AppendLine("SELECT * INTO [" + sqlStockSKUScale + "] FROM KS2_StockSKUScale WHERE StartDate<=@NTime AND EndDate>=@NTime AND KSCustomer_ID=@KSCustomer_ID");
                    sbSQL.AppendLine("SELECT * INTO [" + sqlStockGoodsScale + "] FROM KS2_StockGoodsScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    sbSQL.AppendLine("");
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlStockScale + " ON [" + sqlStockScale + "](KSCustomer_ID)");
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlStockSKUScale + " ON [" + sqlStockSKUScale + "](Barcode)");
                    sbSQL.AppendLine("CREATE INDEX IX_" + sqlStockSKUScale + "001 ON [" + sqlStockSKUScale + "](KSCustomer_ID)");
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + sqlStockGoodsScale + " ON [" + sqlStockGoodsScale + "]([KSCustomer_ID],[StockID],[Type],[Goods_no])");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        database.AddInParameter(dbCommand, "NTime", DbType.AnsiString, nTime);
                        dbCommand.ExecuteNonQuery();
                    }

                    #region [调拨单合并到仓库库存中去]
                    // Purchase merging runs only when KS2_StockSKUScale has the
                    // ContainPurchaseOwed column.
                    if (Tool.ExistColumn("KS2_StockSKUScale", "ContainPurchaseOwed"))
                    {
                        // 判断当前商家是否开启调拨单库存同步
                        int count = 0;
                        string sqlContainPurchaseOwedTable = DatabaseService.NewTempTableName();
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("SELECT DISTINCT B.Goods_no");
                        sbSQL.AppendLine("INTO [" + sqlContainPurchaseOwedTable + "]");
                        sbSQL.AppendLine("FROM [" + sqlStockSKUScale + "] A");
                        sbSQL.AppendLine("INNER JOIN BarCode B ON A.Barcode = B.BarCode");
                        sbSQL.AppendLine("WHERE ISNULL(ContainPurchaseOwed,0) = 1");
                        sbSQL.AppendLine(" AND EXISTS (SELECT 1 FROM [" + sqlGoodsTable + "] CA WHERE CA.Goods_no = B.Goods_no)");
                        using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                        {
                            dbCommand.Connection = cnn;

                            // The row count from the SELECT INTO tells whether any synced goods
                            // has a SKU flagged ContainPurchaseOwed; with 0 rows the merge is
                            // skipped.
                            count = dbCommand.ExecuteNonQuery();
                        }

                        if (count > 0)
                        {
                            string sqlPurchaseTotalByWarehouseTableName = DatabaseService.NewTempTableName();
                            // Purchase totals are computed per warehouse in the merchant's
                            // warehouse list for the flagged goods, then pivoted per size just
                            // like the stock.
                            using (dbCommand = database.GetStoredProcCommand("p_GetPurchaseTotalDataByWarehouse"))
                            {
                                dbCommand.Connection = cnn;

                                database.AddInParameter(dbCommand, "DataTable", DbType.AnsiString, sqlPurchaseTotalByWarehouseTableName);
                                database.AddInParameter(dbCommand, "GoodsTable", DbType.AnsiString, sqlContainPurchaseOwedTable);
                                database.AddInParameter(dbCommand, "WarehouseTable", DbType.AnsiString, sqlWarehouseTable);

                                dbCommand.ExecuteNonQuery();
                            }

                            string sqlPurchaseTotalByWarehouseSplitSizeTableName = DatabaseService.NewTempTableName();
                            using (dbCommand = database.GetStoredProcCommand("p_GetColDataFromSize"))
                            {
                                dbCommand.Connection = cnn;

                                database.AddInParameter(dbCommand, "RowTable", DbType.AnsiString, sqlPurchaseTotalByWarehouseTableName);
                                database.AddInParameter(dbCommand, "ColTable", DbType.AnsiString, sqlPurchaseTotalByWarehouseSplitSizeTableName);
                                database.AddInParameter(dbCommand, "IsDelNull", DbType.Boolean, 0);

                                dbCommand.ExecuteNonQuery();
                            }

                            sbSQL.Length = 0;
                            // Adds purchase quantity to warehouse stock rows (StockType 2) of
                            // flagged SKUs; for example, stock 4 plus purchase 6 gives 10.
                            sbSQL.AppendLine("UPDATE [" + sqlStockClean + "] SET Quantity = C.Quantity + ISNULL(A.Quantity,0)");
                            sbSQL.AppendLine("FROM [" + sqlPurchaseTotalByWarehouseSplitSizeTableName + "] A");
                            sbSQL.AppendLine("INNER JOIN BarCode B ON B.Goods_no = A.Goods_no AND B.ColorID = A.ColorID AND B.Long = A.Long AND B.Size = A.Size");
                            sbSQL.AppendLine("INNER JOIN [" + sqlStockClean + "] C ON C.StockID = A.Warehouse_No AND C.Barcode = B.Barcode");
                            sbSQL.AppendLine("WHERE C.[StockType] = 2");
                            sbSQL.AppendLine(" AND EXISTS (SELECT 1 FROM [" + sqlStockSKUScale + "] CA WHERE CA.Barcode = B.Barcode AND ISNULL(CA.ContainPurchaseOwed,0) = 1)");
                            using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                            {
                                dbCommand.Connection = cnn;
                                dbCommand.ExecuteNonQuery();
                            }

                            sbSQL.Length = 0;
                            // Warehouse and barcode pairs that have purchase quantity but no stock
                            // row get a new StockType 2 row carrying the purchase quantity alone.
                            sbSQL.AppendLine("INSERT [" + sqlStockClean + "] ([StockID],[StockType],B.Barcode,A.Quantity)");
                            sbSQL.AppendLine("SELECT Warehouse_No AS StockID,2 AS StockType,B.Barcode,A.Quantity");
                            sbSQL.AppendLine("FROM [" + sqlPurchaseTotalByWarehouseSplitSizeTableName + "] A");
                            sbSQL.AppendLine("INNER JOIN BarCode B ON B.Goods_no = A.Goods_no AND B.ColorID = A.ColorID AND B.Long = A.Long AND B.Size = A.Size");
                            sbSQL.AppendLine("WHERE 1=1");
                            sbSQL.AppendLine(" AND EXISTS (SELECT 1 FROM [" + sqlStockSKUScale + "] CA WHERE CA.Barcode = B.Barcode AND ISNULL(CA.ContainPurchaseOwed,0) = 1)");
                            sbSQL.AppendLine(" AND NOT EXISTS (SELECT 1 FROM [" + sqlStockClean + "] CA WHERE CA.Barcode = B.Barcode AND CA.StockID = A.Warehouse_No)");
                            using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                            {
                                dbCommand.Connection = cnn;
                                dbCommand.ExecuteNonQuery();
                            }
                        }
                    }
                    #endregion

                    // Per-barcode totals taken after the purchase merge; only the suite rows read
                    // this table, so suite stock includes purchase quantities while
                    // ActualUsableStockNum does not.
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT A.Barcode,SUM(A.Quantity) Quantity");
                    sbSQL.AppendLine(" INTO [" + sqlBarCodeLIKEStockCleanOnlyBarcode + "]");
                    sbSQL.AppendLine(" FROM [" + sqlStockClean + "] A");
                    sbSQL.AppendLine(" WHERE 1=1");
                    sbSQL.AppendLine(" GROUP BY A.Barcode");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }

                    #region 获取在线商品 联表取出库存

                    DataSet ds = new DataSet();
                    string strOnlineWarehouseOut = DatabaseService.NewTempTableName();

                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT A.KSCustomer_ID, A.OnlineArea_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSQL.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSQL.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    // The ratio is taken from the first non-null level: goods per stock, SKU,
                    // customer Percent, warehouse Percent, store scale, else 1. For example, stock
                    // 10 with an SKU scale 0.5 and a customer Percent of 0.8 gives 5. Results are
                    // summed across stocks, then truncated by the INT cast.
                    sbSQL.AppendLine(",CAST(SUM(B.Quantity * COALESCE(SG.[Percent], F.Scale, C.[Percent], W.[Percent], E.Scale, 1.00)) AS INT) Quantity");
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSQL.AppendLine(",A.Properties");
                    }
                    sbSQL.AppendLine("INTO [" + strOnlineWarehouseOut + "]");
                    // A itself is not filtered by merchant; the inner join to the merchant-only
                    // sqlStockScale snapshot below is what restricts it.
                    sbSQL.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    sbSQL.AppendLine("INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                    // In plugin mode only barcodes with clean stock rows join; otherwise the join
                    // is a LEFT JOIN. Since the next join also matches on B's stock columns, a row
                    // survives only when its stock is one bound to the goods' online area in
                    // KS2_OnlineStock.
                    if (isSyncGoodsPlugin)
                    {
                        sbSQL.AppendLine("INNER JOIN [" + sqlStockClean + "] B ON A.Barcode=B.BarCode");
                    }
                    else
                    {
                        sbSQL.AppendLine("LEFT JOIN [" + sqlStockClean + "] B ON A.Barcode=B.BarCode");
                    }
                    sbSQL.AppendLine("INNER JOIN [KS2_OnlineStock] S ON A.KSCustomer_ID=S.KSCustomer_ID AND S.[Type] = B.[StockType] AND S.[Stock_ID] = B.[StockID] AND A.OnlineArea_ID = S.OnlineArea_ID");
                    sbSQL.AppendLine("INNER JOIN [" + sqlStockScale + "] E ON A.KSCustomer_ID=E.KSCustomer_ID");
                    // C and W each match only their own stock type, so a stock row picks up a
                    // customer Percent or a warehouse Percent, never both; SG then looks for a
                    // goods-level ratio for that same stock.
                    sbSQL.AppendLine("LEFT JOIN [" + sqlCustomerTable + "] C ON B.[StockID]=C.Customer_ID AND B.[StockType]=1");
                    sbSQL.AppendLine("LEFT JOIN [" + sqlWarehouseTable + "] W ON B.[StockID]=W.Warehouse_No AND B.[StockType]=2");
                    sbSQL.AppendLine("LEFT JOIN [" + sqlStockSKUScale + "] F ON B.BarCode=F.Barcode AND E.KSCustomer_ID=F.KSCustomer_ID");
                    sbSQL.AppendLine("LEFT JOIN [" + sqlStockGoodsScale + "] SG ON SG.Goods_no=bar.Goods_no AND E.KSCustomer_ID=SG.KSCustomer_ID AND ((SG.[StockID]=C.Customer_ID AND SG.[Type]=1) OR (SG.[StockID]=W.Warehouse_No AND SG.[Type]=2))");
                    if (isSyncGoodsPlugin)
                    {
                        sbSQL.AppendLine("WHERE 1=1");
                    }
                    else
                    {
                        // Without plugin mode, barcodes listed in KS2_OutOfSyncGoods are dropped
                        // here as well.
                        sbSQL.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    }
                    if (m_IsOnlineGoodsException)
                    {
                        // Online links recorded with ExceptionType 1 are left out.
                        sbSQL.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsException CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.WebGoodsNum=CA.WebGoodsNum AND A.WebBarcodeNum=CA.WebBarcodeNum AND CA.ExceptionType=1 )");
                    }
                    // Grouping by every online column collapses the per-stock rows into one row
                    // per online link, with the weighted sum as Quantity.
                    sbSQL.AppendLine("GROUP BY A.KSCustomer_ID, A.OnlineArea_ID, A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sbSQL.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSQL.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSQL.AppendLine(",A.Properties");
                    }
                    sbSQL.AppendLine("");
                    sbSQL.AppendLine("CREATE CLUSTERED INDEX IX_" + strOnlineWarehouseOut + " ON [" + strOnlineWarehouseOut + "](Barcode)");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region 到手库存计算

                    // When the abatement table exists, a per-barcode AbatementNum is subtracted in
                    // place of the store MinStock.
                    bool isOnlineAbatement = Tool.ExistsTable("KS2_StockAbatementSetting");
                    string StrUsablityStockNum = DatabaseService.NewTempTableName();

                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT CAST(0 AS BIT) AS Selected");
                    sbSQL.AppendLine(",A.KSCustomer_ID,A.OnlineArea_ID,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                    // UsableStockNum is the ratio-weighted stock and ActualUsableStockNum the raw
                    // barcode total; Quantity, computed below, is what gets synced.
                    sbSQL.AppendLine(",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                    sbSQL.AppendLine(",A.WebGoodsNum,RTrim(LTrim(A.WebBarcodeNum)) WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sbSQL.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (isOnlineAbatement)
                    {
                        // Quantity is (stock − abatement or MinStock) × link scale, clamped
                        // between 0 and MaxStock. For example, 20 − 5 = 15, × 0.5 = 7.5, cast to 7
                        // when MaxStock is 100. A MaxStock of 0 or NULL caps every row at 0.
                        sbSQL.AppendLine(",CAST(CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        sbSQL.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSQL.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        sbSQL.AppendLine("END AS INT) AS Quantity");
                    }
                    else
                    {
                        sbSQL.AppendLine(",CAST(CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        sbSQL.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sbSQL.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        sbSQL.AppendLine("END AS INT) AS Quantity");
                    }
                    if (KS2_OnlineGoods.isHaveProperties)
                    {
                        sbSQL.AppendLine(",A.Properties");
                    }
                    sbSQL.AppendLine("INTO [" + StrUsablityStockNum + "]");
                    sbSQL.AppendLine("FROM [" + strOnlineWarehouseOut + "] A");
                    // A LEFT JOIN, so barcodes without clean stock get a NULL
                    // ActualUsableStockNum.
                    sbSQL.AppendLine("LEFT JOIN [" + sqlStockCleanOnlyBarcode + "] to2 ON a.BarCode=to2.BarCode");
                    // MinStock and MaxStock come from the KS2_StockScale table itself, not from
                    // the snapshot taken earlier.
                    sbSQL.AppendLine("INNER JOIN KS2_StockScale B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    sbSQL.AppendLine("INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                    sbSQL.AppendLine("INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
                    sbSQL.AppendLine("INNER JOIN Goods g ON bc.Goods_No=g.Goods_No AND ISNULL(g.ShutOut,0) = 0");
                    // The per-link scale H is applied after the subtraction and defaults to 1.
                    sbSQL.AppendLine("LEFT JOIN [KS2_MultiLinkStockScale] H ON A.KSCustomer_ID=H.KSCustomer_ID AND A.WebGoodsNum=H.WebGoodsNum AND A.WebBarcodeNum=H.WebBarcodeNum");
                    if (isOnlineAbatement)
                    {
                        sbSQL.AppendLine("LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");
                    }
                    // Suite rows are appended with UNION ALL into the same output table. Their
                    // columns must keep the order of the first SELECT, which is why placeholders
                    // stand in for goods, colour, size and length, and 0 stands in for IsGongxiao.
                    if (isContainSuite)
                    {
                        sbSQL.AppendLine("UNION ALL");
                        sbSQL.AppendLine("SELECT CAST(0 AS BIT) AS Selected, A.KSCustomer_ID,og.OnlineArea_ID,'','',A.WebGoods_Name,'','','','',A.BarCode");
                        // A suite's stock is the smallest post-purchase total among its component
                        // barcodes, times its UpdateScale; for example, components with 8 and 3 in
                        // stock and a scale of 0.5 give 1. The suite rows apply no MinStock or
                        // MaxStock.
                        sbSQL.AppendLine(",A.WebGoods_No,A.Heavy,0 OccupyQuantity,CAST(MIN(B.Quantity) * COALESCE(F.UpdateScale, 1.00) AS INT),MIN(B.Quantity)");
                        sbSQL.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,ISNULL(og.WebQuantity,A.WebQuantity) WebQuantity,og.WebOrderOccucyQuantity,og.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                        sbSQL.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,0, og.LastSyncQuantity");
                        sbSQL.AppendLine(",CAST(MIN(B.Quantity) * COALESCE(F.UpdateScale, 1.00) AS INT) Quantity");
                        if (KS2_OnlineGoods.isHaveProperties)
                        {
                            // An empty Properties value keeps the column count equal to the first
                            // SELECT when that column is present.
                            sbSQL.AppendLine(",''");
                        }
                        sbSQL.AppendLine("FROM KS2_OnlineGoodsRelate A");
                        // Online fields come from the matching multi-point link when there is one;
                        // WebQuantity falls back to the relation row's value.
                        sbSQL.AppendLine("LEFT JOIN KS2_MultiPointOnlineGoods og ON og.KSCustomer_ID=A.KSCustomer_ID AND og.WebBarcodeNum=A.WebBarcodeNum AND og.WebGoodsNum=A.WebGoodsNum");
                        sbSQL.AppendLine("INNER JOIN KS2_SuiteGoods SG ON A.BarCode=SG.SuiteID");
                        sbSQL.AppendLine("INNER JOIN [" + sqlBarCodeLIKEStockCleanOnlyBarcode + "] B ON SG.Barcode=B.BarCode");
                        sbSQL.AppendLine("LEFT JOIN KS2_SuiteOnlineUpdateStock F ON SG.SuiteID=F.SuiteID AND A.KSCustomer_ID=F.KSCustomer_ID");
                        if (isSyncGoodsPlugin)
                        {
                            sbSQL.AppendLine("WHERE 1=1");
                        }
                        else
                        {
                            sbSQL.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM KS2_OutOfSyncGoods CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.BarCode=CA.Barcode)");
                        }
                        sbSQL.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                        sbSQL.AppendLine(" AND A.RelateType='套餐'");
                        sbSQL.AppendLine("GROUP BY A.KSCustomer_ID,og.OnlineArea_ID,A.BarCode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                        sbSQL.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,og.WebQuantity,og.WebOrderOccucyQuantity,og.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                        sbSQL.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,F.UpdateScale, og.LastSyncQuantity");
                        sbSQL.AppendLine(" ");
                    }

                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCommand.ExecuteNonQuery();
                    }

                    #region [仅此商家同步最小非0库存]
                    // Only for the one merchant named in the KS2_SyncStockThresholdKSCustomerID
                    // option, a computed quantity below the threshold is replaced by the raw stock
                    // whenever raw stock is positive. With threshold 5, quantity 2 and raw stock
                    // 7, the row syncs 7; raw stock 0 or NULL leaves the row unchanged.
                    if (ksCustomer_ID.Equals(SyncStockThresholdKSCustomerID))
                    {
                        var ks2SyncStockThreshold = (helper.GetOptionsData("KS2_SyncStockThreshold")).ConvertToInt();
                        sbSQL.Length = 0;
                        sbSQL.AppendLine($"UPDATE [{StrUsablityStockNum}] SET Quantity = ActualUsableStockNum");
                        sbSQL.AppendLine("WHERE ActualUsableStockNum > 0");
                        sbSQL.AppendLine("AND Quantity < @KS2_SyncStockThreshold");
                        using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                        {
                            dbCommand.Connection = cnn;
                            database.AddInParameter(dbCommand, "KS2_SyncStockThreshold", DbType.Int32, ks2SyncStockThreshold);
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                    #endregion

                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT * FROM [" + StrUsablityStockNum + "] A");
                    using (dbCommand = database.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = cnn;
                        ds = database.ExecuteDataSet(dbCommand);
                    }
                    // The result table is renamed KS2_Stock. When barcodes were requested, the set
                    // and those barcodes are passed to RemoveNotInBarcode; RemoveOutOfSync runs
                    // only when the merchant's KS2_IsRemoveOutOfSyncGoods option is on.
                    if (ds.Tables.Count > 0)
                    {
                        ds.Tables[0].TableName = "KS2_Stock";
                        if (dtBarCode != null)
                        {
                            RemoveNotInBarcode(ref ds, dtBarCode);
                        }
                        var ksOptions = new KS2_Options();
                        if (ksOptions.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_IsRemoveOutOfSyncGoods))
                        {
                            RemoveOutOfSync(ref ds);
                        }
                    }
                    #endregion

                    // The first table of the set, after the adjustments above, is the method's
                    // result.
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The log carries the most recently built SQL text, which helps locate the failing
                // step; the exception is then rethrown to the caller.
                Log.SaveLog("KS2_StockSync(GetKSStock)", ex, sbSQL.ToString());
                throw ex;
            }
        }
    }
}
