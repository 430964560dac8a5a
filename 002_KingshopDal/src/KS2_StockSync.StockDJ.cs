/*
 * Builds the stock figures sent to online shops for one tenant, and also holds helpers that read
 * stock ratio settings and write mall stock and listing rows. GetKSStockDJ runs a long chain of
 * SQL steps on one open connection. Each step writes a temporary table that the next step reads:
 * deduction sources, the tenant's styles, per-source stock, size totals, per-barcode rows, ratio
 * tables, and finally a query that returns two result sets. Two private helpers may then trim rows
 * from the first result in memory. GetStockScaleOptions, SaveAMStock and SaveAMOnLine each open
 * their own connection and run a single batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;

using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    /// <summary>
    /// 库存同步数据管理类
    /// </summary>
    public partial class KS2_StockSync
    {
        /// <summary>
        /// 电商-库存档案表信息加载
        /// </summary>
        /// <returns></returns>
        public DataSet GetKSStockDJ(string ksCustomer_ID, DataTable dtBarCode)
        {
            // Returns a DataSet with two tables. KS2_Stock has one row per listed barcode with its
            // scaled and clamped sync quantity. KS2_StockDJ has pending order quantities per
            // barcode. sb is declared outside the try so the catch can log the SQL text that was
            // built last.
            Database datebase = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                // Every command below is given this same open connection, so the tables made by
                // one step are still available to the steps after it.
                using (DbConnection conn = datebase.CreateConnection())
                {
                    conn.Open();

                    // 创建临时表，用来存储过滤的款号（如果有）
                    string tempGoodsTable = "";
                    // A null dtBarCode means no barcode filter: tempGoodsTable stays empty and the
                    // style query below skips its join to it. When a filter is given, dtBarCode
                    // needs a Barcode column, because both the index here and RemoveNotInBarcode
                    // read it.
                    if (dtBarCode != null)
                    {
                        tempGoodsTable = DatabaseService.DataTableToSqlTmpTable(datebase, conn, dtBarCode);
                        sb.Length = 0;
                        // Clusters the uploaded filter table on Barcode, which is the column the
                        // style query joins on.
                        sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempGoodsTable + " ON [" + tempGoodsTable + "](Barcode)");
                        using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                        {
                            comm.Connection = conn;
                            comm.ExecuteNonQuery();
                        }
                    }

                    // 获取库存中心抵扣选项信息，同步时需要扣除
                    // 按所属客户
                    string tempStockCustomerTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Type 1 rows of KS2_Stock are customer stock sources. Their StockID is
                    // renamed Customer_ID so the customer stored procedure and the later percent
                    // join can match it.
                    sb.AppendLine("SELECT StockID AS Customer_ID, [Percent]");
                    sb.AppendLine("INTO [" + tempStockCustomerTable + "]");
                    sb.AppendLine("FROM KS2_Stock");
                    sb.AppendLine("WHERE [Type]=1 AND KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        comm.ExecuteNonQuery();
                    }
                    // 按仓库
                    string tempStockWarehouseTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Type 2 rows are warehouse sources. Their StockID is renamed Warehouse_No for
                    // the warehouse stored procedure and the later percent join.
                    sb.AppendLine("SELECT StockID AS Warehouse_No, [Percent]");
                    sb.AppendLine("INTO [" + tempStockWarehouseTable + "]");
                    sb.AppendLine("FROM KS2_Stock");
                    sb.AppendLine("WHERE [Type]=2 AND KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        comm.ExecuteNonQuery();
                    }

                    // 获取电商货品款号
                    string tempGrroupGoodsTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Collects the distinct style numbers of this tenant's online goods. A style
                    // is kept only if it is not shut out (a null ShutOut counts as open) and its
                    // barcode is not in KS2_OutOfSyncGoods. This list bounds every stock lookup
                    // that follows.
                    sb.AppendLine("SELECT DISTINCT B.Goods_no ");
                    sb.AppendLine("INTO [" + tempGrroupGoodsTable + "]");
                    sb.AppendLine("FROM KS2_OnlineGoods A");
                    if (tempGoodsTable != "")
                    {
                        sb.AppendLine("INNER JOIN [" + tempGoodsTable + "] D ON A.Barcode=D.Barcode");
                    }
                    sb.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    sb.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no AND ISNULL(G.ShutOut,0) = 0");
                    // 过滤异常数据
                    sb.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        comm.ExecuteNonQuery();
                    }

                    // 按所属客户获取库存数据
                    string tempStockCustomerGoodsTable = DatabaseService.NewTempTableName();
                    // The procedure receives table names, not data. It fills
                    // tempStockCustomerGoodsTable, which the next steps read by Customer_ID,
                    // Goods_No, ColorID and Long.
                    using (DbCommand comm = datebase.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "DataTable", DbType.AnsiString, tempStockCustomerGoodsTable);
                        datebase.AddInParameter(comm, "GoodsTable", DbType.AnsiString, tempGrroupGoodsTable);
                        datebase.AddInParameter(comm, "CustomerTable", DbType.AnsiString, tempStockCustomerTable);
                        comm.ExecuteNonQuery();
                    }
                    // 按物理仓库获取库存数据
                    string tempStockWareHouseGoodsTable = DatabaseService.NewTempTableName();
                    using (DbCommand comm = datebase.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        comm.Connection = conn;
                        // Empty Warehouse_No and Goods_No values leave the selection to the
                        // WarehouseTable and GoodsTable lists. The result lands in
                        // tempStockWareHouseGoodsTable, keyed by Warehouse_No.
                        datebase.AddInParameter(comm, "Warehouse_No", DbType.AnsiString, "");
                        datebase.AddInParameter(comm, "WarehouseTable", DbType.AnsiString, tempStockWarehouseTable);
                        datebase.AddInParameter(comm, "Goods_No", DbType.AnsiString, "");
                        datebase.AddInParameter(comm, "GoodsTable", DbType.AnsiString, tempGrroupGoodsTable);
                        datebase.AddInParameter(comm, "DataTable", DbType.AnsiString, tempStockWareHouseGoodsTable);
                        datebase.AddInParameter(comm, "IsTotal", DbType.Boolean, false);
                        comm.ExecuteNonQuery();
                    }

                    // 汇总库存，统一为货品【款-颜色-长度】维度
                    string totalTable = DatabaseService.NewTempTableName();
                    // 统计客户库存为一个临时表，包含所有的尺码
                    sb.Length = 0;
                    // Customer stock enters totalTable with StockType 1, and warehouse stock below
                    // enters with StockType 2, matching the Type values in KS2_Stock. The size
                    // column list from Tool.GetListSizeString fixes the table's column layout.
                    sb.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sb.AppendLine("INTO [" + totalTable + "]");
                    sb.AppendLine("FROM [" + tempStockCustomerGoodsTable + "]");
                    sb.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }
                    // 统计仓库库存为一个临时表，包含所有的尺码
                    sb.Length = 0;
                    // This INSERT has no column list, so its SELECT must give the same columns in
                    // the same order as the SELECT INTO above.
                    sb.AppendLine("INSERT INTO [" + totalTable + "]");
                    sb.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sb.AppendLine("FROM [" + tempStockWareHouseGoodsTable + "]");
                    sb.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }
                    // 插入一个带条码的行，用来解决电商存在货品没有库存，且库存中心之间没有关联尺码交集的货品无法获取 
                    int sizeCount = Tool.GetSizeCount();
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [" + totalTable + "]");
                    sb.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendLine(",0 S" + i.ToString());
                    }
                    sb.AppendLine("FROM [" + tempGrroupGoodsTable + "] g");
                    sb.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }

                    // 将租户下的所有的库存，按照指定的【款-颜色-长度】统计在一起，纵向变成横向的
                    string tempStockGoodsTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Regrouping merges rows that share a source and a style-colour-length key. It
                    // also stamps the tenant id on each row, so the barcode step can match
                    // KS2_OnlineGoods by KSCustomer_ID.
                    sb.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Tool.GetListSizeString(0, "", true, true));
                    sb.AppendLine("INTO [" + tempStockGoodsTable + "]");
                    sb.AppendLine("FROM [" + totalTable + "]");
                    sb.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        comm.ExecuteNonQuery();
                    }

                    // 将租户下的所有的库存中的尺码统计成一个列，纵向变成横向
                    string tempStockSizeTable = DatabaseService.NewTempTableName();
                    // The step after this reads Size and Quantity columns from tempStockSizeTable.
                    // The procedure's output therefore has one row per size instead of one column
                    // per size.
                    using (DbCommand comm = datebase.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "RowTable", DbType.AnsiString, tempStockGoodsTable);
                        datebase.AddInParameter(comm, "ColTable", DbType.AnsiString, tempStockSizeTable);
                        datebase.AddInParameter(comm, "IsDelNull", DbType.Boolean, 0);
                        comm.ExecuteNonQuery();
                    }

                    // 获取租户下的所有的库存【款-颜色-长度】及对应的条码
                    string tempBarCodeGoodsTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Each source's size rows become barcodes by matching style, colour, length
                    // and size in BarCode. Only barcodes listed online for the same tenant are
                    // kept. A barcode can appear once per stock source, plus once as a zero
                    // placeholder.
                    sb.AppendLine("SELECT [StockID],[StockType],B.Barcode,A.Quantity ");
                    sb.AppendLine("INTO [" + tempBarCodeGoodsTable + "]");
                    sb.AppendLine("FROM [" + tempStockSizeTable + "] A");
                    sb.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    sb.AppendLine("WHERE Exists (SELECT 1 FROM KS2_OnlineGoods C WHERE B.BarCode=C.Barcode AND A.KSCustomer_ID=C.KSCustomer_ID )");
                    sb.AppendLine("");
                    // The clustered Barcode index serves the barcode grouping below and the join
                    // to KS2_OnlineGoods in the scaled-quantity query.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempBarCodeGoodsTable + " ON [" + tempBarCodeGoodsTable + "](Barcode)");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }

                    // 库存按照条码分组
                    string tempBarCodeQTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Sums the unscaled quantity across all sources for each barcode. This total
                    // feeds ActualUsableStockNum, while the scaled figure is built separately
                    // below.
                    sb.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                    sb.AppendLine("INTO [" + tempBarCodeQTable + "]");
                    sb.AppendLine("FROM [" + tempBarCodeGoodsTable + "]");
                    sb.AppendLine("GROUP BY BarCode");
                    sb.AppendLine("");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempBarCodeQTable + " ON [" + tempBarCodeQTable + "](Barcode)");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }



                    // 获取电商系统中的产品的库存信息
                    string tempOnlineGoods = DatabaseService.NewTempTableName();
                    string tempKSStockScale = DatabaseService.NewTempTableName();
                    string tempKSStockSKUScale = DatabaseService.NewTempTableName();
                    string tempKSStockGoodsScale = DatabaseService.NewTempTableName();

                    // Takes the database server's time, not the local clock, as the moment used to
                    // pick active SKU ratios.
                    string ntime = DatabaseService.GetServerDate().ToString("yyyy-MM-dd HH:mm:ss");

                    sb.Length = 0;
                    // 系统数据同步系数
                    sb.AppendLine("SELECT * INTO [" + tempKSStockScale + "] FROM KS2_StockScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    // Only SKU ratio rows whose StartDate to EndDate window contains the server
                    // time are copied, so rows that have expired or not yet started do not affect
                    // the result.
                    sb.AppendLine("SELECT * INTO [" + tempKSStockSKUScale + "] FROM KS2_StockSKUScale WHERE StartDate<=@NTime AND EndDate>=@NTime AND KSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("SELECT * INTO [" + tempKSStockGoodsScale + "] FROM KS2_StockGoodsScale WHERE KSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("");
                    // These indexes mirror the join keys of the next query: SKU ratios by Barcode,
                    // and style ratios by tenant, source, type and style.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempKSStockScale + " ON [" + tempKSStockScale + "](KSCustomer_ID)");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempKSStockSKUScale + " ON [" + tempKSStockSKUScale + "](Barcode)");
                    sb.AppendLine("CREATE INDEX IX_" + tempKSStockSKUScale + "001 ON [" + tempKSStockSKUScale + "](KSCustomer_ID)");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempKSStockGoodsScale + " ON [" + tempKSStockGoodsScale + "]([KSCustomer_ID],[StockID],[Type],[Goods_no])");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        datebase.AddInParameter(comm, "NTime", DbType.AnsiString, ntime);
                        comm.ExecuteNonQuery();
                    }

                    DataSet dsKS2_Stock = new DataSet();

                    // 获取电商有上架产品款号，的租户的库存
                    string tempGrroupGoodsTable1 = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.KSCustomer_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sb.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sb.AppendLine(",A.Price,A.ListTime,A.IsFenxiao, A.LastSyncQuantity");
                    //按照款的比例和款关联条码的比例分配
                    sb.AppendLine(",CAST(SUM(B.Quantity * COALESCE(SG.[Percent], F.Scale, C.[Percent], W.[Percent], E.Scale, 1.00)) AS INT) Quantity");
                    sb.AppendLine("INTO [" + tempGrroupGoodsTable1 + "]");
                    sb.AppendLine("FROM KS2_OnlineGoods A");
                    sb.AppendLine("INNER JOIN BarCode bar ON bar.BarCode=A.Barcode");
                    sb.AppendLine("INNER JOIN [" + tempBarCodeGoodsTable + "] B ON A.Barcode=B.BarCode");
                    // This is an inner join, so a tenant with no KS2_StockScale row gets no stock
                    // rows at all.
                    sb.AppendLine("INNER JOIN [" + tempKSStockScale + "] E ON A.KSCustomer_ID=E.KSCustomer_ID");
                    // StockType 0 placeholder rows match neither C nor W, so their zero quantity
                    // falls through to F or E and adds nothing to the sum.
                    sb.AppendLine("LEFT JOIN [" + tempStockCustomerTable + "] C ON B.[StockID]=C.Customer_ID AND B.[StockType]=1");
                    sb.AppendLine("LEFT JOIN [" + tempStockWarehouseTable + "] W ON B.[StockID]=W.Warehouse_No AND B.[StockType]=2");
                    //此表条码比例
                    sb.AppendLine("LEFT JOIN [" + tempKSStockSKUScale + "] F ON B.BarCode=F.Barcode AND E.KSCustomer_ID=F.KSCustomer_ID");
                    // A style ratio applies only to the source it names. SG.Type 1 must match a
                    // customer source found in C, and Type 2 must match a warehouse source found
                    // in W.
                    sb.AppendLine("LEFT JOIN [" + tempKSStockGoodsScale + "] SG ON SG.Goods_no=bar.Goods_no AND E.KSCustomer_ID=SG.KSCustomer_ID AND ((SG.[StockID]=C.Customer_ID AND SG.[Type]=1) OR (SG.[StockID]=W.Warehouse_No AND SG.[Type]=2))");
                    sb.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID=C.KSCustomer_ID AND A.Barcode=C.Barcode)");
                    sb.AppendLine("GROUP BY A.KSCustomer_ID,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.Heavy");
                    sb.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sb.AppendLine(",A.Price,A.ListTime,A.IsFenxiao, A.LastSyncQuantity");
                    sb.AppendLine("");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tempGrroupGoodsTable1 + " ON [" + tempGrroupGoodsTable1 + "](Barcode)");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        comm.ExecuteNonQuery();
                    }

                    //是否存在可用库存设置
                    bool hasStockAbatement = false;
                    sb.Length = 0;
                    // Checks whether KS2_StockAbatementSetting exists as a user table, because the
                    // final query may reference it only when it does. ExecuteScalar returns the
                    // table name or null.
                    sb.AppendLine("SELECT name FROM dbo.sysobjects WHERE id=object_id('dbo.KS2_StockAbatementSetting') AND xtype='U'");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        object result = comm.ExecuteScalar();
                        if (ConvertService.ConvertToString(result) == "KS2_StockAbatementSetting")
                        {
                            hasStockAbatement = true;
                        }
                    }

                    // 电商系统使用的库存数据，打上标记，与订单数据区分
                    sb.Length = 0;
                    // Selected starts false and OccupyQuantity is a constant 0 on every row.
                    // UsableStockNum is the scaled sum from tempGrroupGoodsTable1, and
                    // ActualUsableStockNum is the unscaled barcode total.
                    sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected");
                    sb.AppendLine(",A.KSCustomer_ID,bc.Goods_No,g.Goods_name,A.WebGoods_Name,bc.ColorID,vgc.Color,bc.Size,bc.Long,A.Barcode");
                    sb.AppendLine(",A.WebGoods_No,A.Heavy,0 AS OccupyQuantity,A.Quantity UsableStockNum,to2.Quantity ActualUsableStockNum");
                    sb.AppendLine(",A.WebGoodsNum,A.WebBarcodeNum,A.WebQuantity,A.GoodsStatus,A.CanAutoOnSale");
                    sb.AppendLine(",A.Price,A.ListTime,A.IsFenxiao, A.LastSyncQuantity");
                    if (hasStockAbatement)//有可用库存设置时
                    {
                        // The deduction is the per-barcode AbatementNum when one is set, otherwise
                        // the tenant MinStock. The remainder is multiplied by the multi-link scale
                        // (default 1) and clamped between 0 and MaxStock, where a null MaxStock
                        // counts as 0. Example: 20 units, AbatementNum 5, scale 0.5 and MaxStock
                        // 100 give (20 - 5) * 0.5 = 7.5, cast to 7.
                        sb.AppendLine(",CAST(CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        sb.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sb.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0) - ISNULL(C.AbatementNum,ISNULL(b.MinStock,0))) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        sb.AppendLine("END AS INT) AS Quantity");
                    }
                    else
                    {
                        // Uses the same clamp without the abatement table, deducting MinStock
                        // alone. Example: 3 units with MinStock 5 give -2, which is not above 0,
                        // so the result is 0.
                        sb.AppendLine(",CAST(CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>ISNULL(B.MaxStock,0)");
                        sb.AppendLine("THEN ISNULL(B.MaxStock,0)");
                        sb.AppendLine("ELSE CASE WHEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00))>0 THEN ((ISNULL(A.Quantity,0)-ISNULL(b.MinStock,0)) * COALESCE(H.Scale, 1.00)) ELSE 0 END");
                        sb.AppendLine("END AS INT) AS Quantity");
                    }
                    sb.AppendLine("FROM [" + tempGrroupGoodsTable1 + "] A");
                    sb.AppendLine("LEFT JOIN [" + tempBarCodeQTable + "] to2 ON a.BarCode=to2.BarCode");
                    sb.AppendLine("INNER JOIN KS2_StockScale B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    sb.AppendLine("INNER JOIN BarCode bc ON A.BarCode=bc.BarCode");
                    sb.AppendLine("INNER JOIN vGoodsColor vgc ON bc.Goods_No=vgc.Goods_No AND bc.ColorID=vgc.ColorID");
                    sb.AppendLine("INNER JOIN Goods g ON bc.Goods_No=g.Goods_No");
                    // The multi-link scale is looked up by tenant, web goods number and web
                    // barcode number. Without a match the factor is 1.
                    sb.AppendLine("LEFT JOIN [KS2_MultiLinkStockScale] H ON A.KSCustomer_ID=H.KSCustomer_ID AND A.WebGoodsNum=H.WebGoodsNum AND A.WebBarcodeNum=H.WebBarcodeNum");

                    if (hasStockAbatement)
                    {
                        sb.AppendLine("LEFT JOIN KS2_StockAbatementSetting C ON C.KSCustomer_ID = A.KSCustomer_ID AND C.BarCode=A.BarCode");
                    }
                    sb.AppendLine("ORDER BY A.WebGoodsNum, A.WebBarcodeNum");
                    // A second SELECT in the same batch sums order quantities per barcode for
                    // orders that carry a platform order number and are neither merged nor split.
                    sb.AppendLine("SELECT B.BarCode,SUM(B.Quantity) AS Quantity");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("AND ISNULL(A.IsMerge,0) = 0");
                    sb.AppendLine("AND ISNULL(A.IsSplit,0) = 0");//非拆分
                    sb.AppendLine("AND A.OrderStatusID IN (2,3)");//1.已作废 2.待审核 3.已审核 4.已冻结
                    sb.AppendLine("AND A.OperatorStatusID < 5");//1.待分配 2.配货中 3.待出库 4.已发货 5.已完成 6.已超时
                    sb.AppendLine("AND A.PlatformID = 22");//直销
                    sb.AppendLine("AND ISNULL(A.EOrderID, '') <> ''");//电商平台的订单号
                    sb.AppendLine("GROUP BY B.BarCode");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        dsKS2_Stock = datebase.ExecuteDataSet(comm);
                    }
                    // The batch returns two result sets, so table 0 is the stock list and table 1
                    // holds the order quantities.
                    if (dsKS2_Stock.Tables.Count > 0)
                    {
                        dsKS2_Stock.Tables[0].TableName = "KS2_Stock";
                        dsKS2_Stock.Tables[1].TableName = "KS2_StockDJ";
                        // 在库存条码过滤文件中的产品
                        if (dtBarCode != null)
                        {
                            // The SQL filter worked at style level, so other barcodes of a
                            // filtered style came through. This pass drops every barcode that is
                            // not itself in the filter.
                            RemoveNotInBarcode(ref dsKS2_Stock, dtBarCode);
                        }

                        KS2_Options ksOptions = new KS2_Options();
                        // Barcodes from the main barcode list are removed only when the tenant's
                        // IsShowNotsyncgoodslist option is on.
                        if (ksOptions.IsOptionsTrue(ksCustomer_ID, EOptionsKey.IsShowNotsyncgoodslist))
                        {
                            RemoveOutOfSync(ref dsKS2_Stock);
                        }
                    }
                    return dsKS2_Stock;
                }
            }
            catch (Exception ex)
            {
                // The logged SQL is whatever sb held when the error occurred. The stored procedure
                // steps do not use sb, so a failure in one of them logs the previous statement.
                Log.SaveLog("KS2_StockSync(GetKSStock)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 去掉库存条码过滤文件中不存在的货品
        /// </summary>
        /// <param name="dsKS2_Stock"></param>
        private void RemoveNotInBarcode(ref DataSet dsKS2_Stock, DataTable dtBarCode)
        {
            string barcode;
            // Changes the KS2_Stock table in place; the ref parameter is never reassigned.
            DataTable dtStock = dsKS2_Stock.Tables["KS2_Stock"];

            // 获取有效的条码
            List<string> barcodeList = new List<string>();
            foreach (DataRow dr in dtBarCode.Rows)
            {
                barcodeList.Add(ConvertService.ConvertToString(dr["Barcode"]));
            }

            // 删除不在范围的记录
            for (int i = dtStock.Rows.Count - 1; i >= 0; i--)
            {
                // Rows are visited from the end so RemoveAt does not shift rows not yet checked.
                // Only the stock-side barcode is end-trimmed, so "A1 " in the stock matches a
                // filter entry "A1", but not the reverse. Each row is an exact, case-sensitive
                // linear scan of the list.
                barcode = ConvertService.ConvertToString(dtStock.Rows[i]["Barcode"]).TrimEnd();
                if (!barcodeList.Exists((string m) => { return m == barcode; }))
                {
                    dtStock.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// 去掉下架的产品
        /// </summary>
        /// <param name="dsKS2_Stock"></param>
        private void RemoveOffShelfGoods(DataSet dsKS2_Stock)
        {
            // Selects the rows of table 0 whose GoodsStatus is exactly 'instock' and removes each
            // one. Select gathers the rows into an array first, so removing them does not disturb
            // the scan.
            DataRow[] drs = dsKS2_Stock.Tables[0].Select("GoodsStatus='instock'");
            foreach (DataRow dr in drs)
            {
                dsKS2_Stock.Tables[0].Rows.Remove(dr);
            }
        }

        /// <summary>
        /// 过滤异常产品
        /// </summary>
        /// <param name="dsKS2_Stock">产品</param>
        private void RemoveOutOfSync(ref DataSet dsKS2_Stock)
        {
            KS2_GoodsChild ksGoodsChild = new KS2_GoodsChild();
            // An empty list means nothing to remove, so the method returns early.
            List<string> barcodeList = ksGoodsChild.GetMainBarCodeList();
            if (barcodeList.Count == 0)
            {
                return;
            }

            // 3、删除不在范围的记录
            string barcode;
            DataTable dtStock = dsKS2_Stock.Tables["KS2_Stock"];
            for (int i = dtStock.Rows.Count - 1; i >= 0; i--)
            {
                barcode = ConvertService.ConvertToString(dtStock.Rows[i]["Barcode"]).TrimEnd();
                // Unlike RemoveNotInBarcode, a row is removed when its end-trimmed barcode is in
                // the list. Rows are again visited from the end to keep indexes valid.
                if (barcodeList.Exists((string m) => { return m == barcode; }))
                {
                    dtStock.Rows.RemoveAt(i);
                }
            }
        }

       /// <summary>
       /// 获取系统库存比例设置
       /// </summary>
       /// <param name="ksCustomer_ID"></param>
       /// <returns></returns>
       public DataSet GetStockScaleOptions(string ksCustomer_ID)
        {

            // Returns tenant stock sources as KS2_Stock and tenant scale settings as
            // KS2_StockScale from one two-statement batch. A null or empty ksCustomer_ID drops
            // both WHERE clauses and returns every tenant's rows. The parameter is added only when
            // the clauses use it.
            Database datebase = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = datebase.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT distinct a.KSCustomer_ID,a.[StockID],a.[Type],a.[Percent]");
                    sb.AppendLine("FROM [KS2_Stock] a ");
                    if (!string.IsNullOrEmpty(ksCustomer_ID))
                    {
                        sb.AppendLine("WHERE a.KSCustomer_ID=@KSCustomer_ID");
                    }

                    sb.AppendLine("SELECT distinct a.KSCustomer_ID,a.[Scale],a.MaxStock,a.MinStock,a.AutoOnSale,a.AutoLeaveSale,a.NotAutoSaleOff ");
                    sb.AppendLine("FROM [KS2_StockScale] a ");
                    if (!string.IsNullOrEmpty(ksCustomer_ID))
                    {
                        sb.AppendLine("WHERE a.KSCustomer_ID=@KSCustomer_ID");
                    }
                    // 获取有效的租户库存系数
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        if (!string.IsNullOrEmpty(ksCustomer_ID))
                        {
                            datebase.AddInParameter(comm, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        }
                        
                        comm.Connection = conn;
                        DataSet dsKS2_Stock = datebase.ExecuteDataSet(comm);
                        // The batch holds two SELECT statements, so tables 0 and 1 are both
                        // present to be renamed here.
                        dsKS2_Stock.Tables[0].TableName = "KS2_Stock";
                        dsKS2_Stock.Tables[1].TableName = "KS2_StockScale";

                        return dsKS2_Stock;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(GetStockScaleOptions(string ksCustomer_ID))", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 增-修库存数据(不判断日期)
        /// </summary>
        /// <param name=""></param>
        /// <returns></returns>
        public void SaveAMStock(string OnSaleID, string ProductID, string ColorID, string Color, string Size, string Long, string Quantity)
        {
            Database datebase = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {

                using (DbConnection conn = datebase.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // Upserts one mall stock row keyed by productID, ColorID, size and long. An
                    // existing row gets only its qty replaced. OnSaleID and color are written only
                    // when a new row is inserted.
                    sb.AppendLine("IF EXISTS(SELECT 1 FROM android_mall_on_sale_stock ");
                    sb.AppendLine("WHERE productID=@productID and ColorID=@ColorID and [size]=@size and long=@long)");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("UPDATE android_mall_on_sale_stock SET [qty]=@qty ");
                    sb.AppendLine("WHERE productID=@productID and ColorID=@ColorID and [size]=@size and long=@long");
                    sb.AppendLine("END");
                    sb.AppendLine("ELSE \n BEGIN");
                    sb.AppendLine("INSERT INTO android_mall_on_sale_stock([OnSaleID],[productID],[colorID],[color],[size],[long],[qty])");
                    sb.AppendLine("VALUES(@OnSaleID,@productID,@ColorID,@Color,@size,@long,@qty)");
                    sb.AppendLine("END");
                    using (DbCommand comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "OnSaleID", DbType.AnsiString, OnSaleID);
                        datebase.AddInParameter(comm, "productID", DbType.AnsiString, ProductID);
                        datebase.AddInParameter(comm, "ColorID", DbType.AnsiString, ColorID);
                        datebase.AddInParameter(comm, "Color", DbType.AnsiString, Color);
                        datebase.AddInParameter(comm, "size", DbType.AnsiString, Size);
                        datebase.AddInParameter(comm, "long", DbType.AnsiString, Long);
                        datebase.AddInParameter(comm, "qty", DbType.Int32, Quantity);
                        datebase.ExecuteNonQuery(comm);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_StockSync(SaveAMStock)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 增-修线上数据
        /// </summary>
        /// <param name=""></param>
        /// <returns></returns>
        public void SaveAMOnLine(string ksCustomer_ID, string productID, string barcode, string webGoods_Name, string quantity, bool isAutoUpdate)
        {
            Database datebase = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DbCommand comm;
            // Parsed before the try, so a non-numeric quantity throws here without writing the
            // failure log. A null or empty quantity becomes 0.
            int onlinequantity = string.IsNullOrEmpty(quantity) ? 0 : Convert.ToInt32(quantity);
            try
            {
                // A 32-character hex id from a new GUID, used only if the product has no on-sale
                // row yet.
                string sid = System.Guid.NewGuid().ToString().Replace("-", "");
                using (DbConnection conn = datebase.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // Inserts an on-sale row only when none exists for the product; an existing
                    // row is left unchanged.
                    sb.AppendLine("IF NOT EXISTS(SELECT 1 FROM android_mall_on_sale ");
                    sb.AppendLine("WHERE ProductID=@ProductID)");
                    sb.AppendLine("BEGIN ");
                    sb.AppendLine("INSERT INTO android_mall_on_sale([ID],[ProductID],[Create_Date],[Examined_Date])");
                    sb.AppendLine("VALUES(@ID,@ProductID,getdate(),getdate()) ");
                    sb.AppendLine("END");
                    using (comm = datebase.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = conn;
                        datebase.AddInParameter(comm, "ID", DbType.AnsiString, sid);
                        datebase.AddInParameter(comm, "ProductID", DbType.AnsiString, productID);
                        datebase.ExecuteNonQuery(comm);
                    }
                    //插入自动上架日志信息
                    Entity.KS2_StockLog ksStockLog = new Entity.KS2_StockLog();
                    // Reaching this point means the insert-if-missing ran without error. A success
                    // log is saved with the parsed quantity as both the online and the update
                    // quantity, and isAutoUpdate picks the sync type text.
                    ksStockLog.Barcode = barcode;
                    ksStockLog.FailMessage = "自动上架成功!";
                    ksStockLog.IsSuccess = true;
                    ksStockLog.KSCustomer_ID = ksCustomer_ID;
                    ksStockLog.LastUpdateTime = DateTime.Now;
                    ksStockLog.OnlineQuantity = onlinequantity;
                    if (isAutoUpdate) ksStockLog.SyncType = "自动"; else ksStockLog.SyncType = "手工";
                    ksStockLog.UpdateQuantity = onlinequantity;
                    ksStockLog.WebGoods_Name = webGoods_Name;
                    ksStockLog.WebGoods_No = productID;

                    new KS2_StockLog().SaveStockLog(ksStockLog);
                }
            }
            catch (Exception ex)
            {

                //插入自动上架日志信息
                Entity.KS2_StockLog ksStockLog = new Entity.KS2_StockLog();
                ksStockLog.Barcode = barcode;
                // The failure log carries the exception message and IsSuccess false. The error is
                // then written to the general log and rethrown, so callers still see it.
                ksStockLog.FailMessage = "自动上架失败，原因：" + ex.Message;
                ksStockLog.IsSuccess = false;
                ksStockLog.KSCustomer_ID = ksCustomer_ID;
                ksStockLog.LastUpdateTime = DateTime.Now;
                ksStockLog.OnlineQuantity = onlinequantity;
                if (isAutoUpdate) ksStockLog.SyncType = "自动"; else ksStockLog.SyncType = "手工";
                ksStockLog.UpdateQuantity = onlinequantity;
                ksStockLog.WebGoods_Name = webGoods_Name;
                ksStockLog.WebGoods_No = productID;

                new KS2_StockLog().SaveStockLog(ksStockLog);
                Log.SaveLog("KS2_StockSync(SaveAMOnLine)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
