/*
 * Loads one retail order's details into a DataSet of named tables, one table per SQL query, all
 * run on a single open connection. SelectByID drives the work. Unless fromOrderProcess is true, it
 * first loads the order header, goods lines, customer, three log tables and promotions. It then
 * always adds purchase history, related bills, return/replenishment data and VIP matches. The
 * history step calls GetBuyerNoByRetailOrderID, which opens its own connection to read the order's
 * buyer keys; the return/replenishment step writes the order ID into a new table and passes that
 * name with the open connection to GetRenoticeTable, whose returned table name SelectByID then
 * reads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using CommonExtend;
using DatabaseExtend;
using System.Data.Common;
using System.Text;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 根据订单ID读取订单资料
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet SelectByID(string retailOrderID, bool fromOrderProcess)
        {
            Database db = DatabaseService.NewDatabase();
            // The builder is declared outside the try so the catch block can log whatever SQL text
            // it holds when a step fails.
            StringBuilder sb = new StringBuilder();
            // Callers must find results by table name, not position. With fromOrderProcess false
            // the set holds eleven tables; with true it holds only the last four (history, related
            // bills, return/replenishment, CustomerVip), because the if block below encloses steps
            // 1 through 7.
            DataSet ds = new DataSet();
            try
            {
                // All queries below share this one connection, and the using block disposes it
                // both on return and when a query throws.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //1 订货单资料
                    if (!fromOrderProcess)
                    {
                    // Each step clears the shared builder before appending its own SQL, so the
                    // logged text is only the statement being built or run.
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                        // The Stock columns choose the customer when Customer_Id is non-empty and
                        // the warehouse otherwise. For example, Customer_Id NULL with Warehouse_No
                        // 'W01' gives StockId 'W01', StockName from Warehouse and StockType 1. A
                        // filled Customer_Id gives that ID, Customer_Na and StockType 2.
                        sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                        sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                        sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                        // LEFT JOINs keep the order row even when its KS2 customer, customer or
                        // warehouse has no match; those columns then come back NULL.
                        sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                        sb.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                        sb.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        // Copy is needed because the table from ExecuteDataSet already belongs to
                        // that result DataSet, and ADO.NET refuses to add a table that belongs to
                        // another DataSet.
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        // Each step uses a distinct table name, since adding two tables with the
                        // same name to one DataSet throws.
                        dt.TableName = "KS2_RetailOrder";
                        ds.Tables.Add(dt);
                    }

                    //2 订单货品
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.BarCode,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName");
                        // UnitPrice here is the price from Goods, while the line's own UnitPrice
                        // is returned as Price. A Goods_No missing from Goods leaves UnitPrice,
                        // Goods_Name and the other Goods columns NULL.
                        sb.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus");
                        sb.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item");
                        sb.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                        // Colour is matched on both goods number and ColorID, so a colour ID used
                        // by different goods cannot pick up another item's colour name.
                        sb.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderGoods";
                        ds.Tables.Add(dt);
                    }

                    //3 客户资料
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.*, B.Abbrev");
                        sb.AppendLine(" FROM KS2_RetailOrderCustomer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderCustomer";
                        ds.Tables.Add(dt);
                    }

                    //4 WMS日志资料
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.AutoID,A.ItemName,A.ModifyTime,A.NewValue,A.OldValue,A.Operator,B.UserName,A.RetailOrderID");
                        sb.AppendLine(" FROM KS2_RetailOrderLog A");
                        // Being an INNER JOIN, this drops log entries whose Operator has no
                        // matching UserNo in [Right]; the quantity and remark logs below behave
                        // the same way.
                        sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderLog";
                        ds.Tables.Add(dt);
                    }

                    //5 WMS数量日志资料
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.AutoID,A.Barcode,A.ColorID,A.Goods_No,A.Long,A.ModifyTime,A.Operator,B.UserName,A.Quantity,A.Remark,A.RetailOrderID,A.Size,A.WebGoodsName");
                        sb.AppendLine(" FROM KS2_RetailOrderQuantityLog A");
                        sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderQuantityLog";
                        ds.Tables.Add(dt);
                    }

                    //6 WMS备注日志资料
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.AutoID,A.ModifyTime,A.Operator,B.UserName,A.Remark,A.RetailOrderID ");
                        sb.AppendLine(" FROM KS2_RetailOrderRemarkLog A");
                        sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderRemarkLog";
                        ds.Tables.Add(dt);
                    }

                    //7 订单优惠数据
                    sb.Length = 0;
                        sb.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.PromotionName,A.DiscountAmount,A.GiftItemName,A.GiftItemQuantity");
                        sb.AppendLine("FROM KS2_RetailOrderPromotion A");
                        sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");


                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                            DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            dt.TableName = "KS2_RetailOrderPromotion";
                            ds.Tables.Add(dt);
                        }
                        }

                    //8 订单前5次历史记录
                    string buyerNoStringIndex = string.Empty;
                    // The buyer keys are read over a separate connection. If the order does not
                    // exist, buyerNo comes back null and buyerNoStringIndex stays empty.
                    string buyerNo = GetBuyerNoByRetailOrderID(retailOrderID, ref buyerNoStringIndex);
                    sb.Length = 0;
                        sb.AppendLine("SELECT ");
                        //如果BuyerNo 和 BuyerNoStringIndex 所有栏位都没有值，直接不返回任何历史数据
                        if (string.IsNullOrWhiteSpace(buyerNo) && string.IsNullOrWhiteSpace(buyerNoStringIndex))
                        {
                            // TOP 0 still returns an empty table with the full column list, so
                            // KS2_RetailOrderHistoryData keeps its shape when both buyer keys are
                            // blank. Without it, the query would match every other order whose
                            // buyer fields are blank.
                            sb.AppendLine(" TOP 0 ");
                        }
                        sb.AppendLine(" A.RetailOrderDate, B.Goods_No, C.Goods_Name, B.Quantity, C.UnitPrice, B.Discount, B.DiscountPrice");
                        sb.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                        sb.AppendLine("                       INNER JOIN Goods C ON B.Goods_No = C.Goods_no");
                        // ISNULL on both columns lets a NULL stored value match an empty
                        // parameter, so orders are grouped by the pair of buyer keys even when one
                        // is unset. The current order is excluded, and every goods line of the
                        // buyer's other orders is returned, newest order first, then by Goods_No.
                        sb.AppendLine(" WHERE ISNULL(A.BuyerNo,'') = @BuyerNo AND ISNULL(A.BuyerNoStringIndex,'') = @BuyerNoStringIndex");
                        sb.AppendLine("     AND A.RetailOrderID <> @RetailOrderID");
                        sb.AppendLine(" ORDER BY A.RetailOrderDate DESC, B.Goods_No;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, buyerNo);
                        db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderHistoryData";
                        ds.Tables.Add(dt);
                    }

                    //9 订单关系单据
                    sb.Length = 0;
                        sb.AppendLine("SELECT DisplayIndex, BillTypeID, BillType, BillID, Manual_ID, BillDate");
                        sb.AppendLine(" FROM vKS2_RetailOrderRelationBill");
                        // The ISNULL test keeps rows with a NULL or empty RetailOrderID out, so an
                        // empty retailOrderID argument yields an empty table.
                        sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID  AND  ISNULL(RetailOrderID,'')<>'' ");
                        sb.AppendLine(" ORDER BY DisplayIndex, BillDate;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderRelationBill";
                        ds.Tables.Add(dt);
                    }

                    //10 退换货补货数据
                    //10.1 建立退换货补货订单
                    string TbretailOrderID = DatabaseService.NewTempTableName();
                    // SELECT INTO creates a new one-row, one-column table holding the order ID.
                    // GetRenoticeTable filters against that table rather than a single value.
                    var query1 = "SELECT @RetailOrderID AS RetailOrderID INTO [" + TbretailOrderID + "]";

                    using (DbCommand cmd = db.GetSqlStringCommand(query1.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        cmd.ExecuteNonQuery();
                    }

                    //10.2 获取退换货补货订单
                    string tbresult = GetRenoticeTable(db, conn, TbretailOrderID);
                    sb.Length = 0;
                        // Size and Quantity exist only in the converted table, because the first
                        // table from GetRenoticeTable holds sizes as separate columns. This query
                        // therefore depends on the name returned at the previous step.
                        sb.AppendLine("SELECT RetailOrderID,RenoticeID, Esti_Date, Remark, Goods_No, Goods_Name, ColorID, Long, Size, Quantity");
                        sb.AppendLine("     , UnitPrice, Discount, BalancePrice, Warehouse_No, Warehouse_Na, Receipt_Date, PuReceiptID");
                        sb.AppendLine(" FROM [" + tbresult + "]");
                        sb.AppendLine(" ORDER BY Esti_Date, RenoticeID, Goods_No, ColorID, Long, Size");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrderRenoticeData";
                        ds.Tables.Add(dt);
                    }

                    //11 打印CustomerVIP
                    sb.Length = 0;
                        sb.AppendLine("SELECT DISTINCT B.RetailOrderID,A.VIP,A.Name,A.Sex,A.BirthDate,B.BuyerNo,B.ReceiverState,B.ReceiverCity,B.ReceiverDistrict");
                        sb.AppendLine("	,B.ReceiverZip,B.ReceiverAddress,A.Email,B.ReceiverPhone,B.ReceiverMobile,B.BuyerNo,A.QQ ");
                        sb.AppendLine("FROM CustomerVIP A");
                        // VIP records are matched to the order by mobile number alone, and orders
                        // with a NULL or empty ReceiverMobile return no rows. DISTINCT removes
                        // identical rows, but different VIP records sharing one mobile number each
                        // still give a row.
                        sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.MobileTel=B.ReceiverMobile and isNull(B.ReceiverMobile,'') <> ''");
                        sb.AppendLine(" WHERE  RetailOrderID =  @RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);

                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "CustomerVip";
                        ds.Tables.Add(dt);
                    }


                    // The DataSet holds copied tables, so it stays usable after the using block
                    // closes the connection.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                // The builder's contents at the moment of failure are logged under this method's
                // tag, and the exception is then rethrown to the caller.
                Log.SaveLog("KS2_RetailOrder(SelectByID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据订单号，获取原始Buyer账户
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public string GetBuyerNoByRetailOrderID(string retailOrderID)
        {
            // Overload for callers that need only BuyerNo; the BuyerNoStringIndex read by the main
            // overload is discarded.
            string buyerNoStringIndex = string.Empty;
            return GetBuyerNoByRetailOrderID(retailOrderID, ref buyerNoStringIndex);
        }

        /// <summary>
        /// Reads BuyerNo and BuyerNoStringIndex for one order on its own connection. If the query
        /// gives no table or no row, it returns null and leaves buyerNoStringIndex as passed in;
        /// otherwise it sets buyerNoStringIndex and returns BuyerNo.
        /// </summary>
        public string GetBuyerNoByRetailOrderID(string retailOrderID, ref string buyerNoStringIndex)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT BuyerNo, BuyerNoStringIndex");
                    sb.AppendLine(" FROM KS2_RetailOrder");
                    sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                            return null;
                        // Only the first row is read. buyerNoStringIndex is assigned before
                        // BuyerNo is returned, so one query supplies both keys.
                        buyerNoStringIndex = ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNoStringIndex"]);
                        return ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNo"]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the lookup SQL with this method's tag before rethrowing.
                Log.SaveLog("KS2_RetailOrder(GetBuyerNoByRetailOrderID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取退换补货订单资料
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="TbretailOrderID"></param>
        /// <returns></returns>
        public string GetRenoticeTable(Database db, DbConnection conn, string TbretailOrderID)
        {
            // Uses the caller's Database and open connection, the one on which the TbretailOrderID
            // table was created, and owns no connection of its own.
            StringBuilder sb = new StringBuilder();
            try
            {
                //动态获取双向尺码的列，[XS]/[S]/[M]/[L]/[XG]
                string size = Tool.GetListSizeString(0, "C.", false);

                //建立退换货补货资料暂存表
                string tbname1 = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // The size string is spliced straight into the select list between existing
                // commas. It must therefore be a non-empty column list with no leading or trailing
                // comma, or the statement will not parse.
                sb.AppendLine("SELECT A.RetailOrderID,A.RenoticeID, A.Esti_Date, A.Remark, B.Goods_No, E.Goods_Name, C.ColorID, C.Long, " + size);
                sb.AppendLine("     , E.UnitPrice, B.Discount, B.BalancePrice");
                sb.AppendLine("     , D.Warehouse_No, F.Warehouse_Na, D.Receipt_Date, D.PuReceiptID");
                sb.AppendLine(" INTO [" + tbname1 + "]");
                sb.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
                sb.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID");
                // PuReceipt and Warehouse are LEFT JOINed, so notices without a receipt still
                // appear with NULL receipt and warehouse columns. The INNER JOINs drop notices
                // lacking goods, detail rows or a Goods record.
                sb.AppendLine("                 LEFT JOIN PuReceipt D ON A.RenoticeID = D.RenoticeID");
                sb.AppendLine("                 INNER JOIN Goods E ON B.Goods_No = E.Goods_No");
                sb.AppendLine("                 LEFT JOIN Warehouse F ON D.Warehouse_No = F.Warehouse_No");
                // EXISTS against the one-row table limits the result to notices for the requested
                // order.
                sb.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + TbretailOrderID + "] WHERE A.RetailOrderID = RetailOrderID) ");
                // SQL Server does not guarantee that this order carries into the new table, and
                // SelectByID sorts again when it reads the result.
                sb.AppendLine(" ORDER BY A.Esti_Date DESC, A.RenoticeID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    // ExecuteNonQuery only creates and fills tbname1; nothing is read back here.
                    cmd.ExecuteNonQuery();
                }

                //将表名1的数据转到表名2，并将尺码栏位转为一个栏位
                string tbname2 = Tool.ConvertSizeRowToCol(db, conn, tbname1);
                return tbname2;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetRenoticeTable)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
