/*
 * Builds the stock figures to sync for one online shop (ksCustomer_ID) through a long chain of SQL
 * steps on one open connection, where each step writes a temporary table that a later step reads.
 * An Enhancement plugin may supply the answer first. Otherwise the code collects the goods in
 * scope and computes usable stock per store (StockType 1) and per warehouse (StockType 2) through
 * stored procedures. It then turns size columns into per-barcode rows, weights them by scale
 * percentages, applies MinStock/MaxStock limits, and can add suite rows and purchase-owed
 * quantities. Shop options and the presence of optional tables or columns switch whole branches on
 * or off. The result is a DataSet with a KS2_Stock table of per-SKU quantities and a
 * KS2_TimeStocks table, which is then trimmed by the barcode, out-of-sync and off-shelf filters.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;
using Kingshop.Tool;
using Kingshop.Dal.Interface;
using Torvoza.Kingshop.Commons;
namespace Kingshop.Dal
{
   public partial class KS2_StockSync
    {
       /// <summary>
       /// Returns the stock to sync for one shop. A null dtBarCode means every online goods row of
       /// the shop is in scope. When dtBarCode is given, it must have a Barcode column, because an
       /// index is built on that column and later queries join on it. On the normal path the result
       /// holds two tables, KS2_Stock and KS2_TimeStocks.
       /// </summary>
       public DataSet GetKSStockEx(string ksCustomer_ID, DataTable dtBarCode)
       {
           // Only db's connection, command factory and parameter helpers are used. Every command
           // below is bound to the same dbConn, so all steps run in one session and can read the
           // tables that earlier steps created.
           Database db = DatabaseService.NewDatabase();
           StringBuilder sbSql = new StringBuilder();
           KS2_Options optionDal = new KS2_Options();

           // Read once before the pipeline. This is the single shop ID for which the low-stock
           // threshold rule near the end applies, and it is compared with ksCustomer_ID by string
           // equality.
           string KS2_SyncStockThresholdKSCustomerID = optionDal.GetOptionsData("KS2_SyncStockThresholdKSCustomerID");
           // flag turns on both suite branches. One is the UNION that adds component goods to the
           // goods set. The other is the UNION ALL that appends one row per suite relation to the
           // final SKU table. False is passed as the default for an unset option.
           bool flag = optionDal.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_SyncStockGoodsStausIsPositive, false);  //是否使用正向的库存同步方式
           try
           {
               // The plugin is found by the interface's type name in the Enhancement folder under
               // the application base directory. Its path is set again on every call before the
               // lookup.
               plugin.PluginPath = AppDomain.CurrentDomain.BaseDirectory + "\\Enhancement";
               Interface.GetKSStockBefore pluginBefore = (Interface.GetKSStockBefore)plugin.GetPluginFunction(typeof(Interface.GetKSStockBefore).Name);
               if (pluginBefore != null)
               {
                   try
                   {
                       // If the plugin returns a table, the whole SQL pipeline is skipped and a
                       // copy of that table is returned on its own. The copy keeps the plugin's
                       // table name, and no KS2_TimeStocks table is added. A null result or a
                       // NotImplementedException falls through to the normal path. Any other
                       // exception reaches the outer catch, where it is logged and rethrown.
                       DataTable dtPlugin = pluginBefore.GetKSStockBefore(ksCustomer_ID, dtBarCode);
                       if (dtPlugin != null)
                       {
                           DataSet dsTmp = new DataSet();
                           dsTmp.Tables.Add(dtPlugin.Copy());
                           return dsTmp;
                       }
                   }
                   catch (NotImplementedException)
                   {
                   }
               }
               // The connection is disposed when this block ends, including when an exception
               // leaves it. Each command sets Connection to dbConn explicitly.
               using (DbConnection dbConn = db.CreateConnection())
               {
                   dbConn.Open();

                   Log.SaveLog("KS2_StockSync(GetKSStock)", "开始");
                   string sBarCodeTable = "";
                   if (dtBarCode != null)
                   {
                       // The caller's list is copied into a server table whose name is kept in
                       // sBarCodeTable; an empty name later means no barcode filter. A non-null
                       // list with zero rows still creates the table, and the final result then
                       // has no KS2_Stock rows.
                       sBarCodeTable = DatabaseService.DataTableToSqlTmpTable( db, dbConn, dtBarCode);

                       sbSql.Length = 0;
                       // Clustered on Barcode because every later use of this table is a join or
                       // an EXISTS test on Barcode.
                       sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + sBarCodeTable + " ON [" + sBarCodeTable + "](Barcode)");

                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           dbCommandTemp.Connection = dbConn;
                           dbCommandTemp.ExecuteNonQuery();
                       }
                   }
                   // isConvertToSuite stays true when no list is given. With a list, the probe
                   // returns 1 if any listed barcode is a KS2_Suite SuiteID. The flag is cleared
                   // only when the scalar converts to 0, and that removes the suite part of the
                   // goods query below.
                   bool isConvertToSuite = true;
                   if (sBarCodeTable != "")
                   {
                       sbSql.Clear();
                       sbSql.AppendLine("SELECT 1 FROM [" + sBarCodeTable + "] A WHERE EXISTS(SELECT 1 FROM KS2_Suite CA WHERE CA.SuiteID=A.Barcode)");
                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           dbCommandTemp.Connection = dbConn;
                           int n = dbCommandTemp.ExecuteScalar().ConvertToInt();
                           if (n == 0)
                           {
                               isConvertToSuite = false;
                           }
                       }
                   }

                   Log.SaveLog("KS2_StockSync(GetKSStock)", "库存条件加载，货号，店铺，仓库开始");
                   //店铺
                   string tblCustomerLimit = DatabaseService.NewTempTableName();
                   // GetStockIDAndKSID receives sbSql, so the builder is cleared right after the
                   // call. Its result table holds StockID and Percent per shop and Type. Type 1
                   // rows become the store limit table here, and Type 2 rows become the warehouse
                   // limit table next. Their Percent later serves as a stock scale in the
                   // weighting COALESCE.
                   string customerLimitMiddle = GetStockIDAndKSID(db, dbConn, sbSql, "", ksCustomer_ID);
                   sbSql.Length = 0;
                   sbSql.AppendLine("SELECT StockID AS Customer_ID, [Percent]");
                   sbSql.AppendLine("INTO [" + tblCustomerLimit + "]");
                   sbSql.AppendLine("FROM [" + customerLimitMiddle + "]");
                   sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=1 ");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   //仓库
                   string tblWarehouseLimit = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   sbSql.AppendLine("SELECT StockID AS Warehouse_No, [Percent]");
                   sbSql.AppendLine("INTO [" + tblWarehouseLimit + "]");
                   sbSql.AppendLine("FROM [" + customerLimitMiddle + "]");
                   sbSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID AND [Type]=2");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   // isHaveSyncGoodsPlugin is true only when KS2_StockSyncGoodsPlugin exists and
                   // has at least one row for this shop. When it is true, the KS2_OutOfSyncGoods
                   // exclusions are dropped and only barcodes listed in that table keep stock
                   // rows. Those rows' IsUpLoadStockToZero flag can also force a quantity of 0.
                   bool isHaveSyncGoodsPlugin = Tool.ExistsTable("KS2_StockSyncGoodsPlugin");
                   if (isHaveSyncGoodsPlugin)
                   {
                       isHaveSyncGoodsPlugin = false;
                       sbSql.Length = 0;
                       sbSql.AppendLine("SELECT Count(*) From KS2_StockSyncGoodsPlugin A");
                       sbSql.AppendLine("WHERE A.KSCustomer_ID=@KSCustomer_ID");
                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           dbCommandTemp.Connection = dbConn;
                           db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                           object CountRow = dbCommandTemp.ExecuteScalar();
                           if (CountRow != null && CountRow != DBNull.Value && CountRow.ConvertToInt() > 0)
                           {
                               isHaveSyncGoodsPlugin = true;
                           }
                       }
                   }
                   //货号
                   //店铺----货品关系导入资料，只有在KS2_OnlineGoods才有，所以这边要联表查询
                   string tblGoodsNo = DatabaseService.NewTempTableName();
                   // Collects the goods numbers whose stock must be computed. These are the
                   // distinct Goods_no of the shop's online barcodes that are not shut out,
                   // narrowed to the barcode list when one is given. Both WHERE variants are
                   // complete clauses, so the shared AND for the shop can follow either one.
                   sbSql.Length = 0;
                   sbSql.AppendLine("SELECT DISTINCT B.Goods_no ");
                   sbSql.AppendLine("INTO [" + tblGoodsNo + "]");
                   sbSql.AppendLine("FROM KS2_OnlineGoods A");
                   if (sBarCodeTable != "")
                   {
                       sbSql.AppendLine("INNER JOIN [" + sBarCodeTable + "] D ON A.Barcode=D.Barcode");
                   }
                   sbSql.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                   sbSql.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");

                   if (isHaveSyncGoodsPlugin)
                   {
                       sbSql.AppendLine("WHERE 1=1");
                   }
                   else
                   {
                       sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                   }

                   sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                   // When both suite flags hold, the goods numbers of the components of the shop's
                   // suite relations are added too. This lets suite rows later take the minimum
                   // stock over their components. UNION drops goods that the first part already
                   // returned.
                   if (isConvertToSuite && flag)
                   {
                       sbSql.AppendLine("UNION");
                       sbSql.AppendLine("SELECT DISTINCT B.Goods_no");
                       sbSql.AppendLine(" FROM KS2_OnlineGoodsRelate SUS");
                       sbSql.AppendLine(" INNER JOIN  KS2_SuiteGoods A ON SUS.BarCode=A.SuiteID");
                       sbSql.AppendLine(" INNER JOIN  BarCode B ON A.Barcode=B.BarCode");
                       sbSql.AppendLine(" INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                       sbSql.AppendLine(" WHERE 1=1");
                       if (sBarCodeTable != "")
                       {
                           sbSql.AppendLine("AND EXISTS(SELECT 1 FROM [" + sBarCodeTable + "] CA WHERE A.SuiteID=CA.Barcode ) ");
                       }
                       sbSql.AppendLine(" AND SUS.RelateType='套餐'");
                       if (!isHaveSyncGoodsPlugin)
                       {
                           sbSql.AppendLine("AND NOT EXISTS (SELECT 1 FROM KS2_OutOfSyncGoods CA WHERE CA.KSCustomer_ID = SUS.KSCustomer_ID AND A.SuiteID=CA.Barcode)");
                       }
                       sbSql.AppendLine(" AND SUS.KSCustomer_ID=@KSCustomer_ID");
                   }
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   Log.SaveLog("KS2_StockSync(GetKSStock)", "库存条件加载，货号，店铺，仓库结束");
                   // The indexes are built after the tables are filled. The stored procedures
                   // below receive these table names as parameters.
                   Tool.CreateClusteredIndex(db, dbConn, sbSql, tblCustomerLimit, "Customer_ID");
                   Tool.CreateClusteredIndex(db, dbConn, sbSql, tblWarehouseLimit, "Warehouse_No");
                   Tool.CreateClusteredIndex(db, dbConn, sbSql, tblGoodsNo, "Goods_no");

                   Log.SaveLog("KS2_StockSync(GetKSStock)", "天猫占货需求开始");

                   // IsOccuptyPugin stays true only when the Occupy table exists and the first
                   // column of a returned row converts to a non-empty string. An empty table, or a
                   // null or empty value, clears it. The flag decides whether p_GetUsableStock
                   // also receives KSCustomer_ID.
                   bool IsOccuptyPugin = Tool.ExistsTable("Occupy");   //外部系统占用接口表(天猫定制)
                   if (IsOccuptyPugin)
                   {
                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand("SELECT TOP 1 * FROM Occupy"))
                       {
                           dbCommandTemp.Connection = dbConn;
                           object CountRow = dbCommandTemp.ExecuteScalar();
                           if (string.IsNullOrEmpty(CommonExtend.ConvertService.ConvertToString(CountRow)))
                           {
                               IsOccuptyPugin = false;
                           }
                       }
                   }

                   Log.SaveLog("KS2_StockSync(GetKSStock)", "天猫占货需求结束 库存计算开始");
                   //计算库存
                   //SELECT Customer_ID, Goods_No, ColorID, Long, S0, S1, S2, .. Sn  --横排数据 no customer, warehouse stock
                   string dataEachCustomerSourceTable = DatabaseService.NewTempTableName();
                   // The procedure gets three table names. The table named by DataTable is read
                   // afterwards as per-store rows keyed by Customer_ID, Goods_No, ColorID and
                   // Long, with one S column per size.
                   using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "DataTable", DbType.AnsiString, dataEachCustomerSourceTable);
                       db.AddInParameter(dbCommandTemp, "GoodsTable", DbType.AnsiString, tblGoodsNo);
                       db.AddInParameter(dbCommandTemp, "CustomerTable", DbType.AnsiString, tblCustomerLimit);

                       dbCommandTemp.ExecuteNonQuery();
                   }
                   string dataSourceTable = DatabaseService.NewTempTableName();
                   // Warehouse_No and Goods_No are passed empty, while the warehouse and goods
                   // limit tables are passed by name. The output named by DataTable is then
                   // grouped per warehouse.
                   using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetUsableStock"))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "Warehouse_No", DbType.AnsiString, "");
                       db.AddInParameter(dbCommandTemp, "WarehouseTable", DbType.AnsiString, tblWarehouseLimit);
                       db.AddInParameter(dbCommandTemp, "Goods_No", DbType.AnsiString, "");
                       db.AddInParameter(dbCommandTemp, "GoodsTable", DbType.AnsiString, tblGoodsNo);
                       db.AddInParameter(dbCommandTemp, "DataTable", DbType.AnsiString, dataSourceTable);
                       db.AddInParameter(dbCommandTemp, "IsTotal", DbType.Boolean, false);
                       if (IsOccuptyPugin)
                       {
                           db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       }
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   string allStockTabel = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   // Starts the combined stock table with warehouse rows tagged StockType 2. Later
                   // INSERTs add store rows (1), optional OMS rows and zero rows (0). Those
                   // INSERTs name no columns, so their select lists must keep this same column
                   // order.
                   sbSql.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true));
                   sbSql.AppendLine("INTO [" + allStockTabel + "]");
                   sbSql.AppendLine("FROM [" + dataSourceTable + "]");
                   sbSql.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");

                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   // The sync-stock type option decides whether OMS occupied stock is added. The
                   // two OMSWarehouse types skip it. Any other value runs p_GetOmsOccupyStock, but
                   // only if that procedure exists in the database.
                   switch (optionDal.GetOptions(ksCustomer_ID, EOptionsKey.KSCustomer_SyncStockType).ConvertToInt())
                   {
                       case (int)EKSCustomer_SyncStockType.OMSWarehouseOccuptyScale:
                       case (int)EKSCustomer_SyncStockType.OMSWarehouseUsableStockScale:
                           break;
                       default:
                           if (Tool.ExistsProcedure("p_GetOmsOccupyStock"))
                           {
                               string tblDataSource = DatabaseService.NewTempTableName();
                               using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetOmsOccupyStock"))
                               {
                                   dbCommandTemp.Connection = dbConn;
                                   db.AddInParameter(dbCommandTemp, "Warehouse_No", DbType.AnsiString, "");
                                   db.AddInParameter(dbCommandTemp, "WarehouseTable", DbType.AnsiString, tblWarehouseLimit);
                                   db.AddInParameter(dbCommandTemp, "Customer_ID", DbType.AnsiString, "");
                                   db.AddInParameter(dbCommandTemp, "CustomerTable", DbType.AnsiString, tblCustomerLimit);
                                   db.AddInParameter(dbCommandTemp, "Goods_No", DbType.AnsiString, "");
                                   db.AddInParameter(dbCommandTemp, "GoodsTable", DbType.AnsiString, tblGoodsNo);
                                   db.AddInParameter(dbCommandTemp, "DataTable", DbType.AnsiString, tblDataSource);
                                   db.AddInParameter(dbCommandTemp, "IsReturnDetail", DbType.Boolean, false);
                                   dbCommandTemp.ExecuteNonQuery();
                               }
                               sbSql.Length = 0;
                               sbSql.AppendLine("INSERT INTO [" + allStockTabel + "]");
                               // OMS rows carry their own StockID and StockType through ItemID and
                               // ItemType, and they are grouped like the warehouse rows.
                               sbSql.AppendLine("SELECT ItemID,ItemType,Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true));
                               sbSql.AppendLine("FROM [" + tblDataSource + "]");
                               sbSql.AppendLine("GROUP BY ItemID, ItemType,Goods_No,ColorID,Long");
                               using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                               {
                                   dbCommandTemp.Connection = dbConn;
                                   dbCommandTemp.ExecuteNonQuery();
                               }
                           }
                           break;
                   }
                   Log.SaveLog("KS2_StockSync(GetKSStock)", "库存计算结束");
                   sbSql.Length = 0;
                   sbSql.AppendLine("INSERT INTO [" + allStockTabel + "]");
                   // Store rows, tagged StockType 1, come from the per-store table computed
                   // earlier. Their position after the OMS rows changes only row order, since
                   // every later step groups or joins.
                   sbSql.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true));
                   sbSql.AppendLine("FROM [" + dataEachCustomerSourceTable + "]");
                   sbSql.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   // Adds a zero-quantity row with an empty StockID and StockType 0 for every
                   // goods, color and length in the goods set, so each combination has a row even
                   // without stock. The size columns are generated by count: with sizeCount 3 the
                   // select ends with ,0 S1 ,0 S2 ,0 S3. These must match the columns from
                   // Tool.GetListSizeString, because the INSERT is positional.
                   int sizeCount = Tool.GetSizeCount();
                   sbSql.Length = 0;
                   sbSql.AppendLine("INSERT INTO [" + allStockTabel + "]");
                   sbSql.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                   for (int i = 1; i <= sizeCount; i++)
                   {
                       sbSql.AppendLine(",0 S" + i.ToString());
                   }
                   sbSql.AppendLine("FROM [" + tblGoodsNo + "] g");
                   sbSql.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   //记录有库存的marketid
                   string tblMarketExist = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   // Regroups all rows per stock, type, goods, color and length, and stamps the
                   // shop ID on each. This gives the row layout handed to p_GetColDataFromSize
                   // next.
                   sbSql.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true));
                   sbSql.AppendLine("INTO [" + tblMarketExist + "]");
                   sbSql.AppendLine("FROM [" + allStockTabel + "]");
                   sbSql.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   //尺码竖排
                   string dataSourceTableCnt = DatabaseService.NewTempTableName();
                   // Turns the size columns into rows. The table read below has one row per Size
                   // with a Quantity, which is what lets the join to BarCode on Goods_No, ColorID,
                   // Long and Size find each SKU's barcode.
                   using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetColDataFromSize"))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "RowTable", DbType.AnsiString, tblMarketExist);
                       db.AddInParameter(dbCommandTemp, "ColTable", DbType.AnsiString, dataSourceTableCnt);
                       db.AddInParameter(dbCommandTemp, "IsDelNull", DbType.Boolean, 0);
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   // Each optional table is probed once. When a table is missing, its exclusion
                   // clause is left out of the queries below.
                   bool IsStockOutOfSync = Tool.ExistsTable("KS2_StockOutOfSyncGoods");
                   bool IsOnlineGoodsException = Tool.ExistsTable("KS2_OnlineGoodsException");

                   //记录有编号在竖排的值
                   string tblDataAddBarCode = DatabaseService.NewTempTableName();
                   string dataBarCodeTable = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   // Produces one row per stock, stock type and barcode, with its quantity. With
                   // the sync-goods plugin, the inner join keeps only this shop's plugin barcodes,
                   // and IsUpLoadStockToZero = 1 replaces the quantity with 0.
                   sbSql.AppendLine("SELECT [StockID],[StockType],B.Barcode");
                   if (isHaveSyncGoodsPlugin)     //[2016-11-04]特殊逻辑处理，上传库存为0的商品,[2016-11-03]不做导入数据限制不导入数据
                   {
                       sbSql.AppendLine(",CASE WHEN ISNULL(SS.IsUpLoadStockToZero,0)=1 THEN 0 ELSE  A.Quantity END AS Quantity");
                   }
                   else
                   {
                       sbSql.AppendLine(",A.Quantity");
                   }
                   sbSql.AppendLine("INTO [" + tblDataAddBarCode + "]");
                   sbSql.AppendLine("FROM [" + dataSourceTableCnt + "] A");
                   sbSql.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                   if (isHaveSyncGoodsPlugin)
                   {
                       sbSql.AppendLine("INNER JOIN KS2_StockSyncGoodsPlugin SS ON SS.KSCustomer_ID=@KSCustomer_ID AND SS.BarCode=B.BarCode");
                   }
                   sbSql.AppendLine("WHERE 1=1");
                   //[2016-11-04]修复逻辑，当同时存在上传库存为0的商品，又存在同步商品库存为0的商品时，，该次扣除库存至为0
                   //[2016-11-03]兼容特殊逻辑，如果在EXISTS不存在，同时上传库存为0的商品, 则取ISNULL(SS.IsUpLoadStockToZero,0)=1，如果在EXISTS存在，在对该条商品继续同步库存为0
                   if (IsStockOutOfSync && isHaveSyncGoodsPlugin)
                   {
                       // With both the plugin and KS2_StockOutOfSyncGoods present, a SKU listed as
                       // out of sync for that stock and type is dropped only when its plugin row
                       // does not ask for upload-to-zero. A row that does ask stays and sends 0.
                       // Matching goes through BarCode on goods, color, length and size, so any
                       // barcode of the same SKU matches.
                       sbSql.AppendLine(" AND NOT(EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                       sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                       sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size)");
                       sbSql.AppendLine("      AND ISNULL(SS.IsUpLoadStockToZero,0)=0)");
                   }
                   else if (IsStockOutOfSync)
                   {
                       // Without the plugin, every SKU listed as out of sync for this shop, stock
                       // ID and stock type is dropped from the stock rows.
                       sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [KS2_StockOutOfSyncGoods] CA ");
                       sbSql.AppendLine("                  INNER JOIN BarCode bac ON CA.BarCode=bac.BarCode ");
                       sbSql.AppendLine("       WHERE CA.KSCustomer_ID=@KSCustomer_ID AND CA.StockID=A.StockID AND CA.[Type]=A.[StockType] AND bac.Goods_No = A.Goods_No AND bac.ColorID = A.ColorID AND bac.Long = A.Long AND bac.Size = A.Size");
                       sbSql.AppendLine(")");
                   }
                   sbSql.AppendLine("");
                   // The index is created in the same batch, right after SELECT INTO creates the
                   // table.
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblDataAddBarCode + " ON [" + tblDataAddBarCode + "](Barcode)");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   string tblStockBarCodeTotal = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   // Unweighted total per barcode across every stock row. It is computed before
                   // purchase-owed quantities are added, so it later becomes ActualUsableStockNum
                   // without them. Example: 5 in a warehouse plus 3 in a store gives 8.
                   sbSql.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                   sbSql.AppendLine("INTO [" + tblStockBarCodeTotal + "]");
                   sbSql.AppendLine("FROM [" + tblDataAddBarCode + "]");
                   sbSql.AppendLine("GROUP BY BarCode");
                   sbSql.AppendLine("");
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblStockBarCodeTotal + " ON [" + tblStockBarCodeTotal + "](Barcode)");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   Log.SaveLog("KS2_StockSync(GetKSStock)", "计算可用库存，汇总，尺码横排，订单占用结束");

                   //处理网店商品
                   string tblScale = DatabaseService.NewTempTableName();
                   string tblSKUScale = DatabaseService.NewTempTableName();

                   string tblGoodsScale = DatabaseService.NewTempTableName();
                   // Server time, not local time, chooses the SKU scales that are active now. It
                   // is passed as text in the NTime parameter.
                   string timeNow = DatabaseService.GetServerDate().ToString("yyyy-MM-dd HH:mm:ss");

                   sbSql.Length = 0;
                   // Snapshots this shop's scale settings into temporary tables. Only SKU scales
                   // whose StartDate to EndDate range contains the server time are copied, so
                   // expired or future rows have no effect on the weighting.
                   sbSql.AppendLine("SELECT * INTO [" + tblScale + "] FROM KS2_StockScale WHERE KSCustomer_ID=@KSCustomer_ID");
                   sbSql.AppendLine("SELECT * INTO [" + tblSKUScale + "] FROM KS2_StockSKUScale WHERE StartDate<=@NTime AND EndDate>=@NTime AND KSCustomer_ID=@KSCustomer_ID");
                   sbSql.AppendLine("SELECT * INTO [" + tblGoodsScale + "] FROM KS2_StockGoodsScale WHERE KSCustomer_ID=@KSCustomer_ID");
                   sbSql.AppendLine("");
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblScale + " ON [" + tblScale + "](KSCustomer_ID)");
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblSKUScale + " ON [" + tblSKUScale + "](Barcode)");
                   sbSql.AppendLine("CREATE INDEX IX_" + tblSKUScale + "001 ON [" + tblSKUScale + "](KSCustomer_ID)");
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblGoodsScale + " ON [" + tblGoodsScale + "]([KSCustomer_ID],[StockID],[Type],[Goods_no])");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       db.AddInParameter(dbCommandTemp, "NTime", DbType.AnsiString, timeNow);
                       dbCommandTemp.ExecuteNonQuery();
                   }
                   // This step runs only when KS2_StockSKUScale has the ContainPurchaseOwed
                   // column. It first collects goods that are in the goods set and have an active
                   // SKU scale flagged ContainPurchaseOwed. The row count of that SELECT INTO,
                   // held in n, decides whether the rest of the step runs.
                   if (Tool.ExistColumn("KS2_StockSKUScale", "ContainPurchaseOwed"))
                   {
                       int n = 0;
                       string tblSKUPurchase = DatabaseService.NewTempTableName();
                       sbSql.Length = 0;
                       sbSql.AppendLine("SELECT DISTINCT B.Goods_no");
                       sbSql.AppendLine("INTO [" + tblSKUPurchase + "]");
                       sbSql.AppendLine("FROM [" + tblSKUScale + "] A");
                       sbSql.AppendLine("INNER JOIN BarCode B ON A.Barcode = B.BarCode");
                       sbSql.AppendLine("WHERE ISNULL(ContainPurchaseOwed,0) = 1");
                       sbSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tblGoodsNo + "] CA WHERE CA.Goods_no = B.Goods_no)");
                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           dbCommandTemp.Connection = dbConn;
                           n = dbCommandTemp.ExecuteNonQuery();
                       }
                       if (n > 0)
                       {
                           string tblPurchaseData = DatabaseService.NewTempTableName();
                           // Gets purchase totals per warehouse for those goods, limited to the
                           // warehouse limit table. The size columns are then turned into rows,
                           // the same way as for the stock.
                           using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetPurchaseTotalDataByWarehouse"))
                           {
                               dbCommandTemp.Connection = dbConn;
                               db.AddInParameter(dbCommandTemp, "DataTable", DbType.AnsiString, tblPurchaseData);
                               db.AddInParameter(dbCommandTemp, "GoodsTable", DbType.AnsiString, tblSKUPurchase);
                               db.AddInParameter(dbCommandTemp, "WarehouseTable", DbType.AnsiString, tblWarehouseLimit);
                               dbCommandTemp.ExecuteNonQuery();
                           }

                           string dataPurchaseSourceTableCnt = DatabaseService.NewTempTableName();
                           using (DbCommand dbCommandTemp = db.GetStoredProcCommand("p_GetColDataFromSize"))
                           {
                               dbCommandTemp.Connection = dbConn;
                               db.AddInParameter(dbCommandTemp, "RowTable", DbType.AnsiString, tblPurchaseData);
                               db.AddInParameter(dbCommandTemp, "ColTable", DbType.AnsiString, dataPurchaseSourceTableCnt);
                               db.AddInParameter(dbCommandTemp, "IsDelNull", DbType.Boolean, 0);
                               dbCommandTemp.ExecuteNonQuery();
                           }

                           //更新
                           sbSql.Length = 0;
                           // Adds the owed purchase quantity to existing warehouse rows (StockType
                           // 2) of flagged barcodes. Example: a warehouse row of 4 with 6 owed
                           // becomes 10. Store rows are left unchanged.
                           sbSql.AppendLine("UPDATE [" + tblDataAddBarCode + "] SET Quantity = C.Quantity + ISNULL(A.Quantity,0)");
                           sbSql.AppendLine("FROM [" + dataPurchaseSourceTableCnt + "] A");
                           sbSql.AppendLine("INNER JOIN BarCode B ON B.Goods_no = A.Goods_no AND B.ColorID = A.ColorID AND B.Long = A.Long AND B.Size = A.Size");
                           sbSql.AppendLine("INNER JOIN [" + tblDataAddBarCode + "] C ON C.StockID = A.Warehouse_No AND C.Barcode = B.Barcode");
                           sbSql.AppendLine("WHERE C.[StockType] = 2");
                           sbSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tblSKUScale + "] CA WHERE CA.Barcode = B.Barcode AND ISNULL(CA.ContainPurchaseOwed,0) = 1)");
                           using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                           {
                               dbCommandTemp.Connection = dbConn;
                               dbCommandTemp.ExecuteNonQuery();
                           }
                           //插入
                           sbSql.Length = 0;
                           // Warehouse and barcode pairs that had no stock row yet are inserted
                           // with the purchase quantity alone, again only for flagged barcodes.
                           sbSql.AppendLine("INSERT [" + tblDataAddBarCode + "] ([StockID],[StockType],B.Barcode,A.Quantity)");
                           sbSql.AppendLine("SELECT Warehouse_No AS StockID,2 AS StockType,B.Barcode,A.Quantity");
                           sbSql.AppendLine("FROM [" + dataPurchaseSourceTableCnt + "] A");
                           sbSql.AppendLine("INNER JOIN BarCode B ON B.Goods_no = A.Goods_no AND B.ColorID = A.ColorID AND B.Long = A.Long AND B.Size = A.Size");
                           sbSql.AppendLine("WHERE 1=1");
                           sbSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tblSKUScale + "] CA WHERE CA.Barcode = B.Barcode AND ISNULL(CA.ContainPurchaseOwed,0) = 1)");
                           sbSql.AppendLine(" AND NOT EXISTS (SELECT 1 FROM [" + tblDataAddBarCode + "] CA WHERE CA.Barcode = B.Barcode AND CA.StockID = A.Warehouse_No)");

                           using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                           {
                               dbCommandTemp.Connection = dbConn;
                               dbCommandTemp.ExecuteNonQuery();
                           }
                       }
                   }
                   sbSql.Clear();
                   // Total per barcode after the purchase additions. The suite branch below reads
                   // this table to take the minimum over a suite's components.
                   sbSql.AppendLine("SELECT A.Barcode,SUM(A.Quantity) Quantity");
                   sbSql.AppendLine(" INTO [" + dataBarCodeTable + "]");
                   sbSql.AppendLine(" FROM [" + tblDataAddBarCode + "] A");
                   sbSql.AppendLine(" WHERE 1=1");
                   sbSql.AppendLine(" GROUP BY A.Barcode");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   DataSet returnDs = new DataSet();

                   string tblData = DatabaseService.NewTempTableName();
                   sbSql.Length = 0;
                   // Builds one row per online goods row of the shop, with stock summed over its
                   // stock rows after each row is weighted by a single scale. The shop filter
                   // comes from the inner join to the scale snapshot, which holds only this shop's
                   // rows. As a result, an online goods row without a KS2_StockScale row is left
                   // out.
                   sbSql.AppendLine("SELECT A.KSCustomer_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                   sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                   sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao");
                   // 这里取优先级，若商品比例存在，取商品比例。若商品比例不存在，取对应的SKU比例，对应SKU比例不存在，取对应店铺或者仓库的比例（原先为相加）
                   sbSql.AppendLine(",CAST(SUM(B.Quantity * COALESCE(SG.[Percent], F.Scale, C.[Percent], W.[Percent], E.Scale, 1.00)) AS INT) Quantity");
                   // Properties is selected, grouped and filled in the suite branch under the same
                   // static flag. All three places must change together, or the UNION ALL column
                   // counts will differ.
                   if (KS2_OnlineGoods.isHaveProperties)
                   {
                       sbSql.AppendLine(",A.Properties");
                   }
                   sbSql.AppendLine(",A.biddingno, A.LastSyncQuantity, a.SkuType");
                   sbSql.AppendLine("INTO [" + tblData + "]");
                   sbSql.AppendLine("FROM KS2_OnlineGoods A");
                   sbSql.AppendLine("INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                   // With the plugin, the inner join keeps only online goods that have stock rows.
                   // Otherwise the left join keeps every online goods row, and a row with no stock
                   // sums to NULL, which the next step reads as 0.
                   if (isHaveSyncGoodsPlugin)
                   {
                       sbSql.AppendLine("INNER JOIN [" + tblDataAddBarCode + "] B ON A.Barcode=B.BarCode");
                   }
                   else
                   {
                       sbSql.AppendLine("LEFT JOIN [" + tblDataAddBarCode + "] B ON A.Barcode=B.BarCode");
                   }
                   sbSql.AppendLine("INNER JOIN [" + tblScale + "] E ON A.KSCustomer_ID=E.KSCustomer_ID");
                   sbSql.AppendLine("LEFT JOIN [" + tblCustomerLimit + "] C ON B.[StockID]=C.Customer_ID AND B.[StockType]=1");
                   sbSql.AppendLine("LEFT JOIN [" + tblWarehouseLimit + "] W ON B.[StockID]=W.Warehouse_No AND B.[StockType]=2");
                   sbSql.AppendLine("LEFT JOIN [" + tblSKUScale + "] F ON B.BarCode=F.Barcode AND E.KSCustomer_ID=F.KSCustomer_ID");
                   // The goods scale matches on goods number and on the stock of the row: a store
                   // through the store limit table (type 1) or a warehouse through the warehouse
                   // limit table (type 2). A stock missing from those tables never gets a goods
                   // scale.
                   sbSql.AppendLine("LEFT JOIN [" + tblGoodsScale + "] SG ON SG.Goods_no=bar.Goods_no AND E.KSCustomer_ID=SG.KSCustomer_ID AND ((SG.[StockID]=C.Customer_ID AND SG.[Type]=1) OR (SG.[StockID]=W.Warehouse_No AND SG.[Type]=2))");

                   if (isHaveSyncGoodsPlugin)
                   {
                       sbSql.AppendLine("WHERE 1=1");
                   }
                   else
                   {
                       sbSql.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                   }

                   if (IsOnlineGoodsException)
                   {
                       // When KS2_OnlineGoodsException exists, online goods listed there with
                       // ExceptionType 1 for the same web goods and web barcode numbers are left
                       // out.
                       sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsException CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.WebGoodsNum=CA.WebGoodsNum AND A.WebBarcodeNum=CA.WebBarcodeNum AND CA.ExceptionType=1 )");
                   }

                   sbSql.AppendLine("GROUP BY A.KSCustomer_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                   sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                   sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao");
                   if (KS2_OnlineGoods.isHaveProperties)
                   {
                       sbSql.AppendLine(",A.Properties");
                   }
                   sbSql.AppendLine(",A.biddingno, A.LastSyncQuantity, a.SkuType");
                   sbSql.AppendLine("");
                   sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tblData + " ON [" + tblData + "](Barcode)");
                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   string tblDataSKU = DatabaseService.NewTempTableName();

                   // When this table exists, a per-barcode AbatementNum from it replaces MinStock
                   // as the amount taken off before scaling. Barcodes without a setting row still
                   // use MinStock.
                   bool IsDimensionlessSKU = Tool.ExistsTable("KS2_StockAbatementSetting");   //商品扣负库存无尺码横排

                   sbSql.Length = 0;
                   // Builds the final SKU rows. UsableStockNum is the weighted quantity from
                   // tblData. ActualUsableStockNum is the unweighted barcode total, which is NULL
                   // when the barcode had no stock rows. Quantity is the weighted quantity minus
                   // the reserve, times the multi-link scale, kept between 0 and MaxStock and cast
                   // to INT.
                   sbSql.AppendLine("SELECT CAST(0 AS BIT) AS Selected");
                   sbSql.AppendLine(",A.KSCustomer_ID,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                   sbSql.AppendLine(",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                   sbSql.AppendLine(",A.WebGoodsNum,RTrim(LTrim(A.WebBarcodeNum)) WebBarcodeNum,A.WebQuantity,A.WebOrderOccucyQuantity,A.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                   sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao");
                   if (IsDimensionlessSKU)
                   {
                       sbSql.AppendLine(", CAST(CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                       sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                       sbSql.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                       sbSql.AppendLine("END AS INT) AS Quantity");
                   }
                   else
                   {
                       // Example: weighted quantity 8, MinStock 2 and no multi-link scale give 6;
                       // with MaxStock 5 the result is 5. A negative result becomes 0. A NULL
                       // MaxStock counts as 0, so the result is then 0.
                       sbSql.AppendLine(",CAST(CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                       sbSql.AppendLine("THEN ISNULL(B.MaxStock,0)");
                       sbSql.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>0 THEN (ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00) ELSE 0 END");
                       sbSql.AppendLine("END AS INT) AS Quantity");
                   }
                   if (KS2_OnlineGoods.isHaveProperties)
                   {
                       sbSql.AppendLine(",A.Properties");
                   }
                   sbSql.AppendLine(",A.biddingno, A.LastSyncQuantity, a.SkuType");
                   sbSql.AppendLine("INTO [" + tblDataSKU + "]");
                   sbSql.AppendLine("FROM [" + tblData + "] A");
                   sbSql.AppendLine("LEFT JOIN [" + tblStockBarCodeTotal + "] to2 ON a.BarCode=to2.BarCode");
                   // MinStock and MaxStock come from the KS2_StockScale table itself, not the
                   // snapshot. This join also drops rows of shops that have no scale row.
                   sbSql.AppendLine("INNER JOIN KS2_StockScale B ON A.KSCustomer_ID=B.KSCustomer_ID");
                   sbSql.AppendLine("INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                   sbSql.AppendLine("INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
                   sbSql.AppendLine("INNER JOIN Goods g ON bc.Goods_No=g.Goods_No AND ISNULL(G.ShutOut,0) = 0");
                   sbSql.AppendLine("LEFT JOIN [KS2_MultiLinkStockScale] H ON A.KSCustomer_ID=H.KSCustomer_ID AND A.WebGoodsNum=H.WebGoodsNum AND A.WebBarcodeNum=H.WebBarcodeNum");
                   if (IsDimensionlessSKU)
                   {
                       sbSql.AppendLine("LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");
                   }
                   if (flag)
                   {
                       // The suite rows are appended by position, so their columns must keep the
                       // order of the first SELECT, which alone holds INTO. A suite relation's
                       // stock is the smallest total among its component barcodes, times the
                       // suite's UpdateScale and the multi-link scale. Example: components at 7
                       // and 4 with UpdateScale 0.5 give 2. MinStock and MaxStock are not applied
                       // here, and the goods, color and size columns are blank.
                       sbSql.AppendLine("UNION ALL");
                       sbSql.AppendLine("SELECT CAST(0 AS BIT) AS Selected, A.KSCustomer_ID,'','',A.WebGoods_Name,'','','','',A.BarCode");
                       sbSql.AppendLine(",A.WebGoods_No,A.Heavy,0 OccupyQuantity,CAST(MIN(B.Quantity) * COALESCE(F.UpdateScale, 1.00) AS INT),MIN(B.Quantity)");
                       sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,ISNULL(og.WebQuantity,A.WebQuantity) WebQuantity,og.WebOrderOccucyQuantity,og.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                       sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,0");
                       sbSql.AppendLine(",CAST(MIN(B.Quantity) * COALESCE(F.UpdateScale, 1.00) * COALESCE(H.Scale, 1.00) AS INT) Quantity");
                       if (KS2_OnlineGoods.isHaveProperties)
                       {
                           sbSql.AppendLine(",''");
                       }
                       sbSql.AppendLine(",og.biddingno, og.LastSyncQuantity, og.SkuType");
                       sbSql.AppendLine("FROM KS2_OnlineGoodsRelate A");
                       // Web quantities and sync fields come from the matching KS2_OnlineGoods row
                       // when there is one. WebQuantity falls back to the relation's own value.
                       sbSql.AppendLine("LEFT JOIN KS2_OnlineGoods og ON og.KSCustomer_ID=A.KSCustomer_ID AND og.WebBarcodeNum=A.WebBarcodeNum AND og.WebGoodsNum=A.WebGoodsNum");
                       sbSql.AppendLine("INNER JOIN KS2_SuiteGoods SG ON A.BarCode=SG.SuiteID");
                       // Inner join to the per-barcode totals, so components with no total row
                       // take no part in MIN.
                       sbSql.AppendLine("INNER JOIN [" + dataBarCodeTable + "] B ON SG.Barcode=B.BarCode");
                       sbSql.AppendLine("LEFT JOIN KS2_SuiteOnlineUpdateStock F ON SG.SuiteID=F.SuiteID AND A.KSCustomer_ID=F.KSCustomer_ID");
                       sbSql.AppendLine("LEFT JOIN [KS2_MultiLinkStockScale] H ON A.KSCustomer_ID=H.KSCustomer_ID AND A.WebGoodsNum=H.WebGoodsNum AND A.WebBarcodeNum=H.WebBarcodeNum");
                       sbSql.AppendLine(" INNER JOIN BarCode BAR ON SG.Barcode=BAR.BarCode");
                       sbSql.AppendLine(" INNER JOIN Goods G ON BAR.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                       if (isHaveSyncGoodsPlugin)
                       {
                           sbSql.AppendLine("WHERE 1=1");
                       }
                       else
                       {
                           sbSql.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM KS2_OutOfSyncGoods CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID AND A.BarCode=CA.Barcode)");
                       }
                       sbSql.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                       sbSql.AppendLine(" AND A.RelateType='套餐'");
                       sbSql.AppendLine("GROUP BY A.KSCustomer_ID,A.BarCode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                       sbSql.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,og.WebQuantity,og.WebOrderOccucyQuantity,og.WebActivityOccucyQuantity,A.GoodsStatus,A.CanAutoOnSale");
                       sbSql.AppendLine(",A.Price,A.ListTime,A.IsFenxiao,F.UpdateScale,H.Scale");
                       sbSql.AppendLine(",og.biddingno, og.LastSyncQuantity, og.SkuType");
                       sbSql.AppendLine(" ");
                   }

                   using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                   {
                       dbCommandTemp.Connection = dbConn;
                       db.AddInParameter(dbCommandTemp, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                       dbCommandTemp.ExecuteNonQuery();
                   }

                   //库存导出，小于阈值的导出可用库存
                   if (ksCustomer_ID.Equals(KS2_SyncStockThresholdKSCustomerID))
                   {
                       int KS2_SyncStockThreshold = optionDal.GetOptionsData("KS2_SyncStockThreshold").ConvertToInt();
                       sbSql.Length = 0;
                       sbSql.AppendLine("UPDATE [" + tblDataSKU + "] SET Quantity = ActualUsableStockNum");
                       sbSql.AppendLine("WHERE ActualUsableStockNum > 0");
                       sbSql.AppendLine("AND Quantity < @KS2_SyncStockThreshold");
                       using (DbCommand dbCommandTemp = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           dbCommandTemp.Connection = dbConn;
                           db.AddInParameter(dbCommandTemp, "KS2_SyncStockThreshold", DbType.Int32, KS2_SyncStockThreshold);
                           dbCommandTemp.ExecuteNonQuery();
                       }
                   }

                   sbSql.Length = 0;
                   // The barcode filter is applied again here because the goods set was built by
                   // goods number. Other barcodes of the same goods, and the suite rows, also
                   // reach tblDataSKU.
                   sbSql.AppendLine("SELECT * FROM [" + tblDataSKU + "] A where 1=1 ");
                   if (dtBarCode != null && !string.IsNullOrEmpty(sBarCodeTable))
                   {
                       sbSql.AppendLine("AND EXISTS(SELECT 1 FROM [" + sBarCodeTable + "] CA WHERE A.Barcode=CA.Barcode ) ");
                   }

                   // 更新时间步长商品库存（用于时间步长上传）
                   sbSql.AppendLine("");
                   // Second result set: time-step stock rows for web goods and web barcodes
                   // present in the SKU table. Only rows whose step quantity differs from the last
                   // synced one are returned, with NULL treated as 0 on both sides.
                   sbSql.AppendLine("SELECT a.KSCustomer_ID, a.Barcode, a.WebGoodsNum, a.WebBarcodeNum, a.TimeEffect, a.WebStepStockQuantity, a.LastSyncStepStockQuantity, a.StepStockQuantity");
                   sbSql.AppendLine("    FROM KS2_OnlineGoodsTimeStocks a ");
                   sbSql.AppendLine("    WHERE 1=1");
                   sbSql.AppendLine("        AND EXISTS (SELECT 1 FROM " + tblDataSKU + " x WHERE a.KSCustomer_ID = x.KSCustomer_ID AND a.WebGoodsNum = x.WebGoodsNum AND a.WebBarcodeNum = x.WebBarcodeNum ) ");
                   sbSql.AppendLine("        AND ISNULL(a.LastSyncStepStockQuantity, 0) <> ISNULL(a.StepStockQuantity, 0) "); // 接口传来的库存数和上次不一样才能更新

                   // The cast requires dbConn to be a SqlConnection. One Fill runs both SELECTs
                   // and yields two tables in order, which are then renamed KS2_Stock and
                   // KS2_TimeStocks. The connection is already open, so the adapter uses it in the
                   // same session as the temporary tables.
                   SqlDataAdapter da = new SqlDataAdapter(sbSql.ToString(), (System.Data.SqlClient.SqlConnection)dbConn);
                   da.Fill(returnDs);
                   if (returnDs.Tables.Count > 0)
                   {
                       returnDs.Tables[0].TableName = "KS2_Stock";
                       returnDs.Tables[1].TableName = "KS2_TimeStocks";

                       if (dtBarCode != null)  //2014-07-16过滤，仅同步指定数据
                       {
                           // Hands the result and the caller's list to RemoveNotInBarcode. The SQL
                           // filter above has already limited KS2_Stock to the listed barcodes.
                           RemoveNotInBarcode(ref returnDs, dtBarCode);
                       }

                       //过滤库存同步排除的商品
                       KS2_Options dalOptions = new KS2_Options();
                       // Each shop option enables its own filter on the returned DataSet. These
                       // filters run in this order, after the barcode step.
                       if (dalOptions.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_IsSynsStockOutOfSyncGoods))
                       {
                           RemoveOutOfSync(ref returnDs);
                       }

                       if (dalOptions.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_IsOutOffDownShelfGoodsSyncStock))
                       {
                           RemoveOffShelfGoods(returnDs);
                       }

                       sbSql.Clear();
                       // Reads AutoOnSale from the scale snapshot together with the shop's
                       // PlatformID. Because of TOP 1, only one matching row counts.
                       sbSql.AppendLine("SELECT TOP 1 ISNULL(a.AutoOnSale, 0) AutoOnSale, b.PlatformID");
                       sbSql.AppendLine("    FROM " + tblScale + " a");
                       sbSql.AppendLine("        INNER JOIN KS2_Customer b ON a.KSCustomer_ID = b.KSCustomer_ID");
                       sbSql.AppendLine("    WHERE 1=1");
                       sbSql.AppendLine("        AND a.KSCustomer_ID = @KSCustomer_ID");

                       using (DbCommand instCmd = db.GetSqlStringCommand(sbSql.ToString()))
                       {
                           instCmd.Connection = dbConn;
                           db.AddInParameter(instCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                           DataSet dsKSCustomer = db.ExecuteDataSet(instCmd);
                           if (dsKSCustomer != null && dsKSCustomer.Tables.Count > 0 && dsKSCustomer.Tables[0].Rows.Count > 0)
                           {
                               // For a shop on EPlatform.YouZan whose AutoOnSale is 0 or NULL,
                               // RemoveOffShelfGoods runs here as well. It can therefore run twice
                               // when the off-shelf option above is also on.
                               if (dsKSCustomer.Tables[0].Rows[0]["PlatformID"].ConvertToInt() == (int)EPlatform.YouZan
                                   && dsKSCustomer.Tables[0].Rows[0]["AutoOnSale"].ConvertToInt() == 0)
                               {
                                   RemoveOffShelfGoods(returnDs);
                               }
                           }
                       }
                   }

                   CommonExtend.Log.SaveLog("KS2_StockSync(GetKSStock)", "结束");
                   return returnDs;
               }
           }
           catch (Exception ex)
           {
               // The exception is logged together with the last SQL text still in sbSql, which
               // points to the step that failed. That text is empty when the failure happens
               // before the first query. The exception is then rethrown to the caller.
               Log.SaveLog("KS2_StockSync(GetKSStock)", ex, sbSql.ToString());
               throw ex;
           }
       }
    }
}
