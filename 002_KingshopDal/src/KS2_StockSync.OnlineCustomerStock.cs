/*
 * Works out, for one online dealer, the stock quantity to publish for each online barcode per
 * online area, and stores the quantities last published. GetOnlineCustomerStock runs a long chain
 * of SQL on one open connection: each step writes a table named by
 * DatabaseService.NewTempTableName that later steps read, so the steps must run in this order. It
 * collects the dealer's stock locations and goods, gets usable stock from stored procedures,
 * merges and unpivots the size columns into barcode rows, applies scale factors, subtracts
 * reserves, caps the result and returns it. SaveLastStockRecord upserts a quantity table into
 * KS2_OXOStockRecord, whose LastWebQty the query reads back.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using Newtonsoft.Json;

namespace Kingshop.Dal
{
    /// <summary>
    /// 库存同步
    /// </summary>
    public partial class KS2_StockSync
    {
        /// <summary>
        /// 保存库存记录
        /// </summary>
        /// <param name="dtStock"></param>
        public void SaveLastStockRecord(DataTable dtStock)
        {
            // The helper builds the temp table through conn, and both statements below run on that
            // same connection to read it by name.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // dtStock must carry the columns KSCustomer_ID, Area_ID, BarCode and Quantity,
                    // because both statements below read them.
                    string strTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtStock);

                    strSql.Clear();
                    // Together with the INSERT below this acts as an upsert keyed on customer,
                    // area and barcode. Existing rows get the new LastWebQty, and the INSERT adds
                    // only keys not yet recorded. If dtStock repeats a key, the INSERT's NOT
                    // EXISTS check sees neither copy, so both copies are inserted.
                    strSql.AppendLine(@"UPDATE A");
                    strSql.AppendLine(@" SET ");
                    strSql.AppendLine(@" A.LastWebQty=B.Quantity");
                    strSql.AppendLine(@" FROM KS2_OXOStockRecord A");
                    strSql.AppendLine(@" INNER JOIN [" + strTableName + "] B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.Area_ID=B.Area_ID  AND A.BarCode=b.BarCode");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    strSql.Clear();
                    strSql.AppendLine(@" INSERT INTO KS2_OXOStockRecord(KSCustomer_ID,Area_ID,BarCode,LastWebQty)");
                    strSql.AppendLine(@" Select A.KSCustomer_ID,A.Area_ID,A.BarCode,A.Quantity");
                    strSql.AppendLine(@" From [" + strTableName + "] A");
                    strSql.AppendLine(@" where not Exists(");
                    strSql.AppendLine(@"      select 1 from KS2_OXOStockRecord B where A.KSCustomer_ID=B.KSCustomer_ID AND A.Area_ID=B.Area_ID  AND A.BarCode=b.BarCode");
                    strSql.AppendLine(@" )");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // strSql holds the last statement built, so the log records the SQL in progress.
                // If the failure happens before any SQL is built, the logged text is empty.
                CommonExtend.Log.SaveLog("KS2_StockSync(SaveLastStockRecord)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取指定线上经销商的库存
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="dtBarCode"></param>
        /// <returns></returns>
        public DataTable GetOnlineCustomerStock(string ksCustomer_ID, DataTable dtBarCode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DbCommand cmd;

            KS2_Options ksOptions = new KS2_Options();
            // This option names the single dealer ID that gets the threshold override near the end
            // of this method.
            string ksCustomer_ID_SyncStockThreshold = ksOptions.GetOptionsData("KS2_SyncStockThresholdKSCustomerID");

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // 临时 BarCode 表
                    string boBarCodeTable = "";
                    // With a null dtBarCode every online good of the dealer is considered.
                    // Otherwise the list is loaded and clustered on Barcode to speed the goods
                    // join below.
                    if (dtBarCode != null)
                    {
                        boBarCodeTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarCode);

                        strSql.Length = 0;
                        strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + boBarCodeTable + @" ON [" + boBarCodeTable + @"](Barcode)");
                        using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // 线上经销商表
                    string ksCustomerTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Type 1 stock rows are renamed Customer_ID to fit the CustomerTable input of
                    // p_GetUsableStockByCustomer. Percent is kept as a scale fallback in the main
                    // join.
                    strSql.AppendLine(@"SELECT a.StockID AS Customer_ID, [Percent]");
                    strSql.AppendLine(@"INTO [" + ksCustomerTable + @"]");
                    // 因为这里只涉及分仓按省的同步，所以直接用StockID
                    strSql.AppendLine(@"FROM KS2_Stock a");
                    strSql.AppendLine(@"WHERE [Type]=1 AND KSCustomer_ID=@KSCustomer_ID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                   
                    // 线上分仓表
                    string ksWarehouseTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Type 2 rows are renamed Warehouse_No for the WarehouseTable input of
                    // p_GetUsableStock, again keeping Percent for scaling.
                    strSql.AppendLine(@"SELECT StockID AS Warehouse_No, [Percent]");
                    strSql.AppendLine(@"INTO [" + ksWarehouseTable + @"]");
                    strSql.AppendLine(@"FROM KS2_Stock");
                    strSql.AppendLine(@"WHERE [Type]=2 AND KSCustomer_ID=@KSCustomer_ID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // 线上商品款号表
                    string ksGoodsNoTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // DISTINCT is needed because many barcodes share one Goods_no. Shut-out goods,
                    // with a null ShutOut read as 0, and barcodes listed for this dealer in
                    // KS2_OutOfSyncGoods are left out.
                    strSql.AppendLine(@"SELECT DISTINCT B.Goods_no ");
                    strSql.AppendLine(@"INTO [" + ksGoodsNoTable + @"]");
                    strSql.AppendLine(@"FROM KS2_OnlineGoods A");
                    if (boBarCodeTable != "")
                    {
                        strSql.AppendLine(@"INNER JOIN [" + boBarCodeTable + "] D ON A.Barcode=D.Barcode");
                    }
                    strSql.AppendLine(@"INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    strSql.AppendLine(@"INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    strSql.AppendLine(@"WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    strSql.AppendLine(@"AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // 判断之前是否执行了预占单
                    bool isExecOccupy = Tool.ExistsTable("Occupy");
                    // isExecOccupy stays true only when the Occupy table exists and the first
                    // column of its first row converts to a non-empty string. An empty table gives
                    // no first value.
                    if (isExecOccupy)
                    {
                        using (cmd = db.GetSqlStringCommand(@"SELECT TOP 1 * FROM Occupy"))
                        {
                            cmd.Connection = conn;
                            object objOrder_no = cmd.ExecuteScalar();
                            if (string.IsNullOrEmpty(objOrder_no.ConvertToString()))
                            {
                                isExecOccupy = false;
                            }
                        }
                    }

                    // 经销商可用库存表
                    string p_GetUsableStockByCustomer = DatabaseService.NewTempTableName();
                    // The procedure gets table names, not rows. The name passed as DataTable is
                    // read as a table at the merge step, so the procedure must have filled it by
                    // then.
                    using (cmd = db.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "DataTable", DbType.AnsiString, p_GetUsableStockByCustomer);
                        db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, ksGoodsNoTable);
                        db.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, ksCustomerTable);
                        cmd.ExecuteNonQuery();
                    }
                    
                    // 分仓可用库存
                    string p_GetUsableStock = DatabaseService.NewTempTableName();
                    using (cmd = db.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        cmd.Connection = conn;
                        // The single-value Warehouse_No and Goods_No are passed empty, while the
                        // warehouse and goods lists go in through the table parameters. The result
                        // is written to the table named in DataTable.
                        db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, "");
                        db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, ksWarehouseTable);
                        db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                        db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, ksGoodsNoTable);
                        db.AddInParameter(cmd, "DataTable", DbType.AnsiString, p_GetUsableStock);
                        db.AddInParameter(cmd, "IsTotal", DbType.Boolean, false);

                        // The dealer ID is passed only when occupy data was found above; otherwise
                        // the parameter is left out entirely.
                        if (isExecOccupy)
                        {
                            db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        }

                        cmd.ExecuteNonQuery();
                    }

                    // 经销商与分仓库存合并表
                    string ksUsedStockTable = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Dealer stock rows are tagged StockType 1 and joined to KS2_OnlineStock for
                    // their online area. Rows with an empty OnlineArea_ID drop out, and a stock
                    // mapped to several areas yields one row per area. The size columns come from
                    // Tool.GetListSizeString, so they must match the columns the procedures
                    // produce.
                    strSql.AppendLine(@"SELECT DISTINCT A.Customer_ID AS [StockID],1 AS [StockType],B.OnlineArea_ID Area_ID,A.Goods_No,A.ColorID,A.Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine(@"INTO [" + ksUsedStockTable + @"]");
                    strSql.AppendLine(@"FROM [" + p_GetUsableStockByCustomer + @"] A");
                    strSql.AppendLine(@" INNER JOIN KS2_OnlineStock B ON B.KSCustomer_ID=@KSCustomer_ID And a.Customer_ID=B.Stock_ID and B.[Type]=1 And B.OnlineArea_ID<>''");
                    strSql.AppendLine(@"GROUP BY Customer_ID,Goods_No,ColorID,Long,B.OnlineArea_ID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                    strSql.Length = 0;
                    // Warehouse rows are appended with StockType 2. The INSERT has no column list,
                    // so this SELECT must list columns in the same order as the SELECT INTO above.
                    strSql.AppendLine(@"INSERT INTO [" + ksUsedStockTable + @"]");
                    strSql.AppendLine(@"SELECT a.Warehouse_No AS [StockID],2 AS [StockType],B.OnlineArea_ID Area_ID,a.Goods_No,a.ColorID,a.Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine(@"FROM [" + p_GetUsableStock + @"] a");
                    strSql.AppendLine(@" INNER JOIN KS2_OnlineStock B ON B.KSCustomer_ID=@KSCustomer_ID And a.Warehouse_No=B.Stock_ID and B.[Type]=2 And B.OnlineArea_ID<>''");
                    strSql.AppendLine(@"GROUP BY Warehouse_No,Goods_No,ColorID,Long,B.OnlineArea_ID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // 补上缺失项
                    int sizeCount = Tool.GetSizeCount();
                    // Padding rows give every colour and length of every selected goods number a
                    // zero row. This keeps each combination present after the unpivot even with no
                    // stock. They carry StockID '', type 0 and Area_ID ''.
                    strSql.Length = 0;
                    strSql.AppendLine(@"INSERT INTO [" + ksUsedStockTable + @"]");
                    strSql.AppendLine(@"SELECT '',0,'',g.Goods_no,vcl.colorID,vcl.long");
                    // One zero is written per size column, and the count must equal the size
                    // columns created above. For example, sizeCount 3 appends ",0 S1", ",0 S2" and
                    // ",0 S3".
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        strSql.AppendLine(@",0 S" + i.ToString());
                    }
                    strSql.AppendLine(@"FROM [" + ksGoodsNoTable + @"] g");
                    strSql.AppendLine(@"inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");

                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    // 合并表
                    string ksUsedStockTotalTable = DatabaseService.NewTempTableName();                    
                    strSql.Length = 0;
                    // Regrouping collapses rows for the same stock, area and colour/length, and
                    // the padding rows form their own group under StockID ''. The dealer ID is
                    // added as a column because later joins match on A.KSCustomer_ID.
                    strSql.AppendLine(@"SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Area_ID,Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    strSql.AppendLine(@"INTO [" + ksUsedStockTotalTable + @"]");
                    strSql.AppendLine(@"FROM [" + ksUsedStockTable + @"]");
                    strSql.AppendLine(@"GROUP BY [StockID],[StockType],Area_ID,Goods_No,ColorID,Long");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // 现行结构转纵行结构
                    string p_GetColDataFromSize = DatabaseService.NewTempTableName();
                    // The size-column layout is turned into one row per size, with Size and
                    // Quantity columns. The next step needs that shape to join BarCode on Size.
                    using (cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RowTable", DbType.AnsiString, ksUsedStockTotalTable);
                        db.AddInParameter(cmd, "ColTable", DbType.AnsiString, p_GetColDataFromSize);
                        db.AddInParameter(cmd, "IsDelNull", DbType.Boolean, 0);
                        cmd.ExecuteNonQuery();
                    }

                    // 判断是否是线上经销商
                    string strUsableStock = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Goods, colour, length and size are mapped back to a barcode, and only
                    // barcodes listed as this dealer's online goods are kept. LastWebQty is
                    // attached from the record saved by SaveLastStockRecord for the same area. It
                    // stays null when no record exists.
                    strSql.AppendLine(@"SELECT [StockID],[StockType],B.Barcode,A.Quantity,C.LastWebQty,A.Area_ID ");
                    strSql.AppendLine(@"INTO [" + strUsableStock + @"]");
                    strSql.AppendLine(@"FROM [" + p_GetColDataFromSize + @"] A");
                    strSql.AppendLine(@"INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    strSql.AppendLine(@"LEFT JOIN  KS2_OXOStockRecord C ON A.KSCustomer_ID=C.KSCustomer_ID AND A.Area_ID=C.Area_ID and b.BarCode=c.BarCode");
                    strSql.AppendLine(@"WHERE Exists (SELECT 1 FROM KS2_OnlineGoods C WHERE B.BarCode=C.Barcode AND A.KSCustomer_ID=C.KSCustomer_ID )");
                    strSql.AppendLine(@"");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + strUsableStock + @" ON [" + strUsableStock + @"](Barcode)");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    string strArea_ID_Stock = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // Quantity is null-guarded before summing, but LastWebQty is not. The
                    // MAX skips nulls and returns null only if all rows in the group are null.
                    strSql.AppendLine(@"SELECT Area_ID,BarCode,SUM(ISNULL(Quantity,0)) Quantity,MAX(LastWebQty) LastWebQty");
                    strSql.AppendLine(@"INTO [" + strArea_ID_Stock + @"]");
                    strSql.AppendLine(@"FROM [" + strUsableStock + @"]");
                    strSql.AppendLine(@"GROUP BY Area_ID,BarCode");
                    strSql.AppendLine(@"");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + strArea_ID_Stock + @" ON [" + strArea_ID_Stock + @"](Barcode)");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    string p_GetBarCodeFromOnlineGoods = DatabaseService.NewTempTableName();
                    string p_GetBarCodeConvertScale = DatabaseService.NewTempTableName();
                    string p_CustomerStockScale = DatabaseService.NewTempTableName();
                    // The server time, not the local clock, decides which SKU scales are active.
                    // It is sent as a formatted string and compared with StartDate and EndDate.
                    string ltime = DatabaseService.GetServerDate().ToString("yyyy-MM-dd HH:mm:ss");

                    strSql.Length = 0;
                    // Three scale configurations for this dealer are copied into indexed temp
                    // tables so the large join below reads small, keyed sets.
                    strSql.AppendLine(@"SELECT * INTO [" + p_GetBarCodeFromOnlineGoods + @"] FROM KS2_StockScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    strSql.AppendLine(@"SELECT * INTO [" + p_GetBarCodeConvertScale + @"] FROM KS2_StockSKUScale WHERE StartDate<=@NTime AND EndDate>=@NTime AND KSCustomer_ID=@KSCustomer_ID");
                    strSql.AppendLine(@"SELECT * INTO [" + p_CustomerStockScale + @"] FROM KS2_StockGoodsScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    strSql.AppendLine(@"");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + p_GetBarCodeFromOnlineGoods + @" ON [" + p_GetBarCodeFromOnlineGoods + @"](KSCustomer_ID)");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + p_GetBarCodeConvertScale + @" ON [" + p_GetBarCodeConvertScale + @"](Barcode)");
                    strSql.AppendLine(@"CREATE INDEX IX_" + p_GetBarCodeConvertScale + @"001 ON [" + p_GetBarCodeConvertScale + @"](KSCustomer_ID)");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + p_CustomerStockScale + @" ON [" + p_CustomerStockScale + @"]([KSCustomer_ID],[StockID],[Type],[Goods_no])");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(cmd, "NTime", DbType.AnsiString, ltime);
                        cmd.ExecuteNonQuery();
                    }


                    DataSet ds = new DataSet();
                    string p_GetDataByColumn = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    strSql.AppendLine(@"SELECT A.KSCustomer_ID,B.Area_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    strSql.AppendLine(@",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    strSql.AppendLine(@",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    // The scale factor is picked per stock row in this order: goods scale for that
                    // stock (SG), active barcode scale (F), dealer stock Percent (C), warehouse
                    // Percent (W), dealer-wide Scale (E), then 1. Scaled rows are summed per area
                    // and cast to INT, which truncates. For example, 10 units times 0.55 gives
                    // 5.5, stored as 5.
                    strSql.AppendLine(@",CAST(SUM(B.Quantity * COALESCE(SG.[Percent], F.Scale, C.[Percent], W.[Percent], E.Scale, 1.00)) AS INT) Quantity");
                    strSql.AppendLine(@"INTO [" + p_GetDataByColumn + @"]");
                    strSql.AppendLine(@"FROM KS2_OnlineGoods A");
                    strSql.AppendLine(@"INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                    strSql.AppendLine(@"INNER JOIN [" + strUsableStock + @"] B ON A.Barcode=B.BarCode");
                    // This is an inner join, so a dealer with no KS2_StockScale row gets no rows
                    // here at all.
                    strSql.AppendLine(@"INNER JOIN [" + p_GetBarCodeFromOnlineGoods + @"] E ON A.KSCustomer_ID=E.KSCustomer_ID");
                    // C and W match only their own StockType, so padding rows of type 0 fall
                    // through to F, E or 1.
                    strSql.AppendLine(@"LEFT JOIN [" + ksCustomerTable + @"] C ON B.[StockID]=C.Customer_ID AND B.[StockType]=1");
                    strSql.AppendLine(@"LEFT JOIN [" + ksWarehouseTable + @"] W ON B.[StockID]=W.Warehouse_No AND B.[StockType]=2");
                    strSql.AppendLine(@"LEFT JOIN [" + p_GetBarCodeConvertScale + @"] F ON B.BarCode=F.Barcode AND E.KSCustomer_ID=F.KSCustomer_ID");
                    // SG can match only through C or W, so a goods-level scale applies only to
                    // rows from a listed dealer stock or warehouse.
                    strSql.AppendLine(@"LEFT JOIN [" + p_CustomerStockScale + @"] SG ON SG.Goods_no=bar.Goods_no AND E.KSCustomer_ID=SG.KSCustomer_ID AND ((SG.[StockID]=C.Customer_ID AND SG.[Type]=1) OR (SG.[StockID]=W.Warehouse_No AND SG.[Type]=2))");
                    strSql.AppendLine(@"WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    // B.Area_ID is in the grouping, so the result has one row per barcode per
                    // online area.
                    strSql.AppendLine(@"GROUP BY A.KSCustomer_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    strSql.AppendLine(@",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    strSql.AppendLine(@",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao,B.Area_ID, A.LastSyncQuantity");
                    strSql.AppendLine(@"");
                    strSql.AppendLine(@"CREATE CLUSTERED INDEX IX_" + p_GetDataByColumn + @" ON [" + p_GetDataByColumn + @"](Barcode)");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    //发送之前减去扣减值（线上上架数量-预留数量）
                    bool existStockAbatementSetting = Tool.ExistsTable("KS2_StockAbatementSetting");
                    
                    string strStockAbatement = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    strSql.AppendLine(@"SELECT CAST(0 AS BIT) AS Selected");
                    strSql.AppendLine(@",A.KSCustomer_ID,to2.[Area_ID],to2.LastWebQty,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                    strSql.AppendLine(@",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                    strSql.AppendLine(@",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    strSql.AppendLine(@",A.Price,A.ListTime,A.IsFenxiao,A.IsGongxiao, A.LastSyncQuantity");
                    if (existStockAbatementSetting == true)
                    {
                        // Quantity is ((scaled usable − held back) × multi-link Scale), clamped
                        // between 0 and MaxStock. For example, 20 usable, MinStock 3, no H row and
                        // MaxStock 10 gives 17, capped to 10. With 2 usable it gives −1, raised to
                        // 0. A null MaxStock counts as 0, which caps the result at 0.
                        strSql.AppendLine(@",CAST(CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        strSql.AppendLine(@"THEN ISNULL(B.MaxStock,0)");
                        // 如果库存小于0，则同步数量等于0
                        strSql.AppendLine(@"ELSE CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        strSql.AppendLine(@"END AS INT) AS Quantity");
                    }
                    else
                    {
                        // This is the same clamp without the abatement table: scaled usable minus
                        // MinStock, times the H scale, limited to 0..MaxStock.
                        strSql.AppendLine(@",CAST(CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        strSql.AppendLine(@"THEN ISNULL(B.MaxStock,0)");
                        strSql.AppendLine(@"ELSE CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        strSql.AppendLine(@"END AS INT) AS Quantity");
                    }
                    strSql.AppendLine(@"INTO [" + strStockAbatement + @"]");
                    strSql.AppendLine(@"FROM [" + p_GetDataByColumn + @"] A");
                    // 添加库存数量区域 Area_ID
                    strSql.AppendLine(@"LEFT JOIN [" + strArea_ID_Stock + @"] to2 ON a.BarCode=to2.BarCode and a.Area_ID=to2.Area_ID");
                    // MinStock and MaxStock come from the live KS2_StockScale table, not the
                    // snapshot taken earlier.
                    strSql.AppendLine(@"INNER JOIN KS2_StockScale B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    strSql.AppendLine(@"INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                    strSql.AppendLine(@"INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
                    strSql.AppendLine(@"INNER JOIN Goods g ON bc.Goods_No=g.Goods_No");
                    // The multi-link scale is keyed on the web item and web SKU numbers. Without a
                    // match it counts as 1.
                    strSql.AppendLine(@"LEFT JOIN [KS2_MultiLinkStockScale] H ON A.KSCustomer_ID=H.KSCustomer_ID AND A.WebGoodsNum=H.WebGoodsNum AND A.WebBarcodeNum=H.WebBarcodeNum");
                    if (existStockAbatementSetting == true)
                    {
                        strSql.AppendLine(@"LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");
                    }
                    strSql.AppendLine(@"ORDER BY A.WebGoodsNum, A.WebBarcodeNum");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    // Only for the dealer named in the option: rows whose clamped Quantity is
                    // below the threshold but that have positive actual stock get the unscaled,
                    // unreduced area total. For example, threshold 5, Quantity 2 and actual 8 give
                    // 8. A null actual fails the > 0 test and is left alone. ksCustomer_ID must
                    // not be null, since Equals is called on it.
                    if (ksCustomer_ID.Equals(ksCustomer_ID_SyncStockThreshold))
                    {
                        int ksSyncStockThreshold = ksOptions.GetOptionsData("KS2_SyncStockThreshold").ConvertToInt();
                        strSql.Length = 0;
                        strSql.AppendLine(@"UPDATE [" + strStockAbatement + @"] SET Quantity = ActualUsableStockNum");
                        strSql.AppendLine(@"WHERE ActualUsableStockNum > 0");
                        strSql.AppendLine(@"AND Quantity < @KS2_SyncStockThreshold");
                        using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "KS2_SyncStockThreshold", DbType.Int32, ksSyncStockThreshold);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    
                    strSql.Length = 0;
                    strSql.AppendLine(@"SELECT * FROM [" + strStockAbatement + @"] A");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        ds = db.ExecuteDataSet(cmd);
                    }

                    if (ds.Tables.Count > 0)
                    {
                        // The result table is renamed KS2_Stock before it is passed on and
                        // returned.
                        ds.Tables[0].TableName = "KS2_Stock";

                        // When a barcode list was given, the dataset goes to RemoveNotInBarcode
                        // with that list. It is passed by ref, so the helper may replace ds.
                        if (dtBarCode != null)
                        {
                            RemoveNotInBarcode(ref ds, dtBarCode);
                        }

                        KS2_Options bllOptions = new KS2_Options();
                        // The out-of-sync option is read for this dealer, and only when it is set
                        // is the dataset passed to RemoveOutOfSync.
                        if (bllOptions.IsOptionsTrue(ksCustomer_ID, Entity.EOptionsKey.KS2_OutOfSync))
                        {                        
                            RemoveOutOfSync(ref ds);
                        }
                    }
                    // If the query produced no table, Tables[0] throws here, and the catch below
                    // logs the error and rethrows it.
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The log gets the last SQL built, which is the final SELECT or the threshold
                // UPDATE when the failure comes after them.
                CommonExtend.Log.SaveLog("KS2_StockSync(GetKSStock)", ex, strSql.ToString());
                throw ex;
            }
        }
    }
}
