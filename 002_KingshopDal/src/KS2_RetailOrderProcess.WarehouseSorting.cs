/*
 * Turns one retail order into a warehouse sorting bill inside a connection and transaction
 * supplied by the caller, throwing an exception whenever a precondition fails. It first rejects
 * orders that already have a Sorting row. It then copies the order's sortable goods lines into a
 * temp table, moves the order off the unprocessed status, and reads the header and receiver data.
 * From that temp table it writes the Sorting header, the per-goods SortingGoods rows, the per-size
 * SortingDetail rows and the line-level KS2_SortingTemp rows, then calls the accounting, log and
 * warehouse-message helpers. One StringBuilder is cleared and reused for every statement and is
 * also handed to those helpers.
 */
using CommonExtend;
using DatabaseExtend;
using Kingshop.Safe.Controller;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Kingshop.Dal
{
    /// <summary>
    /// 零售订单处理
    /// </summary>
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// Returns the new SortingID. The order of steps matters: the temp table filled at the
        /// start feeds every later insert, and SortingDetail can only be written after SortingGoods
        /// exists, because it joins to it for SortingGoodsID.
        /// </summary>
        private string InsertWarehouseSorting(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, string userNo)
        {
            string sortingID;
            string customerID;
            string wareHouseNo;
            string tempTableGoods;
            // Despite its name, this later holds the resolved Customer_ID column of the order
            // query, and is used for the header, pricing, discount and accounting.
            string returnGoodsDetailID;
            // Despite its name, this later holds a temp table name, not an ID.
            string returnGoodsID;
            string remark;
  
            // Stays empty unless the order is flagged IsJitx.
            string vipPoOrderNo = "";

            // The shared builder is reset before each statement, because the helpers called later
            // also write into it.
            sb.Length = 0;
            sb.AppendLine("SELECT A.SortingID");
            sb.AppendLine("  FROM Sorting A");
            sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                sortingID = ConvertService.ConvertToString(cmd.ExecuteScalar()).Trim();
                // Any non-blank SortingID already linked to the order aborts the run, so this path
                // never creates a second sorting bill for the same order.
                if (sortingID.Length > 0)
                {
                    throw new Exception(string.Format("生成配货单失败，原因：订单“{0}”已存在配货单“{1}”。", retailOrderID, sortingID));
                }
            }

            // SELECT ... INTO creates this temp table. Every later step reads the goods lines from
            // this snapshot rather than from KS2_RetailOrderGoods.
            string tempTable = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT B.* ");
            sb.AppendLine("INTO [" + tempTable + "]");
            sb.AppendLine("FROM KS2_RetailOrder A");
            sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
            // A NULL RefundStatus counts as '' and is kept. Lines refunded with 'SUCCESS' are
            // always dropped. Lines in 'WAIT_SELLER_AGREE' are kept only when the shop's
            // KS2_RefundGoodsCanSorting option is '1' or 'TRUE'.
            sb.AppendLine("WHERE ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
            sb.AppendLine("      AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
            sb.AppendLine("             OR EXISTS(SELECT 1 FROM KS2_Options CA");
            sb.AppendLine("						 WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("						 AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
            sb.AppendLine("						 AND (CA.[Data] = '1' OR CA.[Data] ='TRUE'))  ");
            sb.AppendLine("		   )");
            sb.AppendLine("     AND A.RetailOrderID = @RetailOrderID");
            int rowCountA;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                rowCountA = cmd.ExecuteNonQuery();
                // Zero copied rows means every line was excluded or the order does not exist, so
                // no empty bill is written.
                if (rowCountA == 0)
                {
                    throw new Exception(string.Format("生成配货单失败，原因：订单“{0}”没有需要配货的货品。", retailOrderID));
                }
            }


            string KS_IsMultiPosted_O = new KS2_Options().GetOptionsData("KS_IsMultiPosted");
            // A missing or empty option is treated as false. The flag picks both the order status
            // below and the Posted value of the header.
            bool KS_IsMultiPosted_B = !string.IsNullOrEmpty(KS_IsMultiPosted_O) ? ConvertService.ConvertToBool(KS_IsMultiPosted_O) : false;

            sb.Length = 0;
            // The WHERE clause works as a guard. Only unprocessed orders (OperatorStatusID 0) with
            // a warehouse, that are neither split nor merged, are updated. Once the status leaves
            // 0 inside this transaction, another run for the same order stops here.
            sb.AppendLine("UPDATE KS2_RetailOrder");
            sb.AppendLine("   SET OperatorStatusID = @OperatorStatusID");
            sb.AppendLine("     , ProcessStatus = 0");
            sb.AppendLine("     , isLackStock = 0");
            sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
            sb.AppendLine("   AND OperatorStatusID = 0");
            sb.AppendLine("   AND (ISNULL(Warehouse_No,'') <> '')");
            sb.AppendLine("   AND ISNULL(IsSplit,0) = 0");
            sb.AppendLine("   AND ISNULL(IsMerge,0) = 0");
            int rowCountB;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                // The status becomes 9 when multi-posting is on, otherwise 2. This matches Posted
                // = false or true on the Sorting header.
                db.AddInParameter(cmd, "OperatorStatusID", DbType.Int32, KS_IsMultiPosted_B ? 9 : 2);
                rowCountB = cmd.ExecuteNonQuery();
                if (rowCountB == 0)
                {
                    throw new Exception(string.Format("更新订单“{0}”的操作状态失败，可能原因是1、订单状态不是“未处理” 2、订单已被拆分 3、订单已被合并 4、订单已配货。", retailOrderID));
                }
            }


            sb.Length = 0;
            // Clears the lack-of-stock flag on every goods line of the order, including lines that
            // were excluded from the temp table.
            sb.AppendLine("UPDATE KS2_RetailOrderGoods");
            sb.AppendLine("	SET isLackStock = 0 ");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }


            DataTable retailOrderTable;
            sb.Length = 0;
            sb.AppendLine("SELECT A.RetailOrderID");
            sb.AppendLine("     , A.IsJitx");
            sb.AppendLine("     , A.KSCustomer_ID");
            sb.AppendLine("     , A.Warehouse_No");
            sb.AppendLine("     , A.PlatformID");
            // Billing customer rule: a non-zero SaleTypeID uses CheckCustomer_ID. Otherwise it
            // uses DefaultCheckCustomer_ID when that is non-blank, else the linked KS2_Customer's
            // Customer_ID. For example, SaleTypeID 0 with a blank default picks B.Customer_ID.
            sb.AppendLine("     , CASE WHEN ISNULL(A.SaleTypeID,0) <> 0 ");
            sb.AppendLine("            THEN A.CheckCustomer_ID ");
            sb.AppendLine("            ELSE CASE WHEN RTRIM(ISNULL(A.DefaultCheckCustomer_ID,'')) = '' THEN B.Customer_ID ELSE A.DefaultCheckCustomer_ID END ");
            sb.AppendLine("            END Customer_ID");
            // A literal label, later used as the prefix of the delivery remark.
            sb.AppendLine(",'送货信息：' as [Address]");
            sb.AppendLine(" ,ISNULL(A.ReceiverName,'') ReceiverName,ISNULL(A.ReceiverMobile,'') ReceiverMobile,ISNULL(A.ReceiverState,'') ReceiverState,ISNULL(A.ReceiverCity,'') ReceiverCity");
            sb.AppendLine(" ,ISNULL(A.ReceiverDistrict,'') ReceiverDistrict,ISNULL(A.ReceiverAddress,'') ReceiverAddress");
            sb.AppendLine(" , A.OperatorRemark, A.SellerRemark");
            sb.AppendLine("  FROM KS2_RetailOrder A");
            // The inner join means an order without a matching KS2_Customer row returns no rows
            // and raises the error below.
            sb.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                // The transaction is passed to ExecuteDataSet here instead of being set on the
                // command.
                retailOrderTable = db.ExecuteDataSet(cmd, trans).Tables[0];
                if (retailOrderTable.Rows.Count == 0)
                {
                    throw new Exception(string.Format("生成零售订单“{0}”的配货单失败，原因：未找到订单或订单对应的平台信息。", retailOrderID));
                }
             }


			// Each platform controller gets the order table after it is read and before its
			// receiver columns are copied into the remark. Whatever these calls change in the
			// table is what the remark shows.
			SafeController.DecryptDataTableReceiverInfo(retailOrderTable, db, conn, trans);
			TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderTable, db, conn, trans);
			XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderTable, false, true, db, conn, trans);
			YouZanSafeController.DecryptDataTableReceiverInfo(retailOrderTable, false, db, conn, trans);
            YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderTable, false, true, null, db, conn, trans);

            sortingID = Tool.GetBillNo("S", "Sorting", "SortingID");
            // Trailing spaces are trimmed from the char columns. customerID is the shop key used
            // for option lookups.
            customerID = ConvertService.ConvertToString(retailOrderTable.Rows[0]["KSCustomer_ID"]).TrimEnd();
            wareHouseNo = ConvertService.ConvertToString(retailOrderTable.Rows[0]["Warehouse_No"]).TrimEnd();
            returnGoodsDetailID = ConvertService.ConvertToString(retailOrderTable.Rows[0]["Customer_ID"]).TrimEnd();

            // For JITX orders the remark records all distinct PO numbers. STUFF removes the
            // leading comma that FOR XML PATH leaves, so lines with 'P1' and 'P2' give "P1,P2" and
            // the remark "[JITX订单][PO:P1,P2][系统自动配货]".
            if (ConvertService.ConvertToBool(retailOrderTable.Rows[0]["IsJitx"]))
            {
                sb.Clear();
                sb.AppendLine("SELECT STUFF((SELECT DISTINCT ','+CA.VipPoOrderID FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID = @RetailOrderID FOR XML PATH('')),1,1,'') ");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    vipPoOrderNo = ConvertService.ConvertToString(cmd.ExecuteScalar());
                }
                remark = "[JITX订单][PO:" + vipPoOrderNo + "]" + "[系统自动配货]";
            }
            else
            {
				remark = "[系统自动配货] ";
            }

			// The option chooses what is appended to the remark: 1 adds the operator remark, 2
			// adds the seller remark, and any other value adds the delivery information.
			int ksSortingRemarkTypeData = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData("KS2_SortingRemarkType"));
			switch (ksSortingRemarkTypeData)
			{
				case 1: remark += "客服备注：" + ConvertService.ConvertToString(retailOrderTable.Rows[0]["OperatorRemark"]); break;
				case 2: remark += "卖家备注：" + ConvertService.ConvertToString(retailOrderTable.Rows[0]["SellerRemark"]); break;
				// Builds the label, then the name, "， ", the mobile, "， ", and then state, city,
				// district and address with no separator. The SQL ISNULLs make missing parts
				// empty.
				default: remark += ConvertService.ConvertToString(retailOrderTable.Rows[0]["Address"])
						+ retailOrderTable.Rows[0]["ReceiverName"] + "， " + retailOrderTable.Rows[0]["ReceiverMobile"] + "， "
						+ retailOrderTable.Rows[0]["ReceiverState"] + retailOrderTable.Rows[0]["ReceiverCity"] + retailOrderTable.Rows[0]["ReceiverDistrict"] + retailOrderTable.Rows[0]["ReceiverAddress"];
					   break;
            }

            sb.Length = 0;
            // Sorting_Date, Input_Date and PostedDate are stored as 10-character yyyy-mm-dd
            // strings, while PostedTime keeps the full GETDATE. Manual_ID repeats the order ID,
            // and Type is always "补货".
            sb.AppendLine("INSERT INTO Sorting (SortingID, Sorting_Date, Manual_ID, RetailOrderID, Warehouse_No, Customer_ID");
            sb.AppendLine("                   , Type, Input_Date, Operator, Posted, PostUser, PostedDate, PostedTime, Remark)");
            sb.AppendLine(" VALUES (@SortingID, CONVERT(varchar(10),GETDATE(),120), @Manual_ID, @RetailOrderID, @Warehouse_No, @Customer_ID");
            sb.AppendLine("       , @Type, CONVERT(varchar(10),GETDATE(),120), @Operator, @Posted, @PostUser, CONVERT(varchar(10),GETDATE(),120), GETDATE(), @Remark)");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, wareHouseNo);
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, returnGoodsDetailID);
                db.AddInParameter(cmd, "Type", DbType.AnsiString, "补货");
                db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                db.AddInParameter(cmd, "Posted", DbType.Boolean, !KS_IsMultiPosted_B);
                db.AddInParameter(cmd, "PostUser", DbType.AnsiString, userNo);
                db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

			// An empty name means no parity price table was built. The branch below uses this to
			// pick which SortingGoods insert runs.
			tempTableGoods = string.Empty;


			// This is a per-shop option, read with the order's KSCustomer_ID.
			string retailorderparity = new KS2_Options().GetOptions(customerID, Entity.EOptionsKey.KS2_RetailOrderSupportParity);
			if (!string.IsNullOrEmpty(retailorderparity) && ConvertService.ConvertToBool(retailorderparity))
			{
				
				string returnGoodsIDTable = DatabaseService.NewTempTableName();
				sb.Length = 0;
				// Collects the distinct goods numbers of the order into another temp table.
				// Goods_No > '' excludes both NULL and empty values.
				sb.AppendLine("SELECT DISTINCT Goods_No");
				sb.AppendLine("INTO [" + returnGoodsIDTable + "]");
				sb.AppendLine("FROM [" + tempTable + "] A");
				sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
				sb.AppendLine("   AND A.Goods_No > ''");
				using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
				{
					cmd.Connection = conn;
					cmd.Transaction = trans;
					db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
					cmd.ExecuteNonQuery();
				}
				// Resolves, for the billing customer and these goods, the name of a table that
				// holds a BuPrice per goods number.
				string tableName = FgsCommon.GetPriceTableByBatch(db, conn, trans, returnGoodsDetailID, returnGoodsIDTable);
				tempTableGoods = DatabaseService.NewTempTableName();
				sb.Length = 0;
				// Produces one row per goods number carrying its looked-up BuPrice, which is NULL
				// when the price table has no row for that goods number.
				sb.AppendLine("SELECT A.Goods_No");
				sb.AppendLine("     , (SELECT TOP(1) CA.BuPrice FROM [" + tableName + "] CA WHERE CA.Goods_No = A.Goods_No) BuPrice");
				sb.AppendLine("  INTO [" + tempTableGoods + "]");
				sb.AppendLine("  FROM [" + tempTable + "] A");
				sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
				sb.AppendLine("   AND A.Goods_No > ''");
				sb.AppendLine(" GROUP BY A.Goods_No");
				using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
				{
					cmd.Connection = conn;
					cmd.Transaction = trans;
					db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
					cmd.ExecuteNonQuery();
				}
			}


            // Without parity pricing the unit price comes only from the order lines'
            // DiscountPrice.
            if (tempTableGoods.Length == 0)
            {
                sb.Length = 0;
                sb.AppendLine("INSERT INTO SortingGoods(");
                sb.AppendLine("       SortingID");
                sb.AppendLine("     , SortingGoodsID");
                sb.AppendLine("     , Goods_No");
                sb.AppendLine("     , UnitPrice");
                sb.AppendLine("     , Discount");
                sb.AppendLine("     , Quantity");
                sb.AppendLine(")");
                sb.AppendLine("SELECT @SortingID");
                // SortingGoodsID is the SortingID followed by a 5-digit row number in Goods_No
                // order. STR pads the number with spaces, which are then replaced by zeros, so the
                // third goods becomes SortingID + "00003".
                sb.AppendLine("     , @SortingID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0') AS RetailOrderGoodsID");
                sb.AppendLine("     , A.Goods_No");
                // UnitPrice is the quantity-weighted average price. For example, 2 units at 10 and
                // 1 unit at 16 give (20 + 16) / 3 = 12.
                sb.AppendLine("     , SUM(ISNULL(A.DiscountPrice,0) * ISNULL(A.Quantity,0)) / SUM(A.Quantity) ");
                // Discount is the order amount divided by the amount at the customer's
                // DpPriceByBatch price, and is 0 when no price row joins. With a price of 20 in
                // the example above it is 36 / 60 = 0.6.
                sb.AppendLine("     , CASE WHEN SUM(ISNULL(vdp.DpPriceByBatch,0) * ISNULL(A.Quantity,0)) = 0 THEN 0  ");
                sb.AppendLine("            ELSE SUM(ISNULL(A.DiscountPrice,0) * ISNULL(A.Quantity,0)) / SUM(ISNULL(vdp.DpPriceByBatch,0) * ISNULL(A.Quantity,0)) END");
                sb.AppendLine("     , SUM(A.Quantity)");
                sb.AppendLine("FROM [" + tempTable + "] A");
                sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                sb.AppendLine("GROUP BY A.Goods_No");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, returnGoodsDetailID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }  
            }
            else 
            {
                // This insert matches the one above, except that a BuPrice found for the goods
                // number replaces each line's DiscountPrice.
                sb.Length = 0;
                sb.AppendLine("INSERT INTO SortingGoods(");
                sb.AppendLine("       SortingID");
                sb.AppendLine("     , SortingGoodsID");
                sb.AppendLine("     , Goods_No");
                sb.AppendLine("     , UnitPrice");
                sb.AppendLine("     , Discount");
                sb.AppendLine("     , Quantity");
                sb.AppendLine(")");
                sb.AppendLine("SELECT @SortingID");
                sb.AppendLine("     , @SortingID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0') AS RetailOrderGoodsID");
                sb.AppendLine("     , A.Goods_No");
                // ISNULL falls back to the line's DiscountPrice only for goods with no BuPrice, so
                // a mix of both sources is possible within one bill.
                sb.AppendLine("     , SUM(ISNULL(B.BuPrice,ISNULL(A.DiscountPrice,0)) * ISNULL(A.Quantity,0)) / SUM(A.Quantity) ");
                sb.AppendLine("     , CASE WHEN SUM(ISNULL(vdp.DpPriceByBatch,0) * ISNULL(A.Quantity,0)) = 0 THEN 0  ");
                sb.AppendLine("            ELSE SUM(ISNULL(B.BuPrice,ISNULL(A.DiscountPrice,0)) * ISNULL(A.Quantity,0)) / SUM(ISNULL(vdp.DpPriceByBatch,0) * ISNULL(A.Quantity,0)) END");
                sb.AppendLine("     , SUM(A.Quantity)");
                sb.AppendLine("FROM [" + tempTable + "] A");
                sb.AppendLine("     LEFT JOIN [" + tempTableGoods + "] B ON A.Goods_No = B.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                sb.AppendLine(" GROUP BY A.Goods_No");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, returnGoodsDetailID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }   
            }
            
            // The variable is reused as a temp table of per-line quantities tagged with the size
            // column name (FieldName).
            returnGoodsID = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT A.RetailOrderID");
            sb.AppendLine("     , A.Goods_No");
            sb.AppendLine("     , A.ColorID");
            sb.AppendLine("     , A.Long");
            sb.AppendLine("     , A.Quantity");
            sb.AppendLine("     , C.FieldName");
            sb.AppendLine("  INTO [" + returnGoodsID + "]");
            sb.AppendLine("  FROM [" + tempTable + "] A");
            // These inner joins keep only lines whose goods exist and whose size maps to a
            // DictSize row for the goods' size class. Other lines still appear in SortingGoods but
            // get no SortingDetail row.
            sb.AppendLine(" INNER JOIN Goods B ON A.Goods_No = B.Goods_no");
            sb.AppendLine(" INNER JOIN DictSize C ON B.Size_class = C.Size_Class AND C.Size = A.Size");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            int sizeCount = Tool.GetSizeCount();
            // The same generated size-column list serves as the INSERT column list and as the
            // PIVOT IN list, so both stay aligned. values wraps each size column as
            // SUM(ISNULL(A.col,0)) col.
            string fields = Tool.GetSizeStr(str => str, sizeCount);
            string values = Tool.GetSizeStr(str => string.Format("SUM(ISNULL(A.{0},0)) {0}", str), sizeCount);

            sb.Length = 0;
            sb.AppendLine("INSERT INTO SortingDetail(");
            sb.AppendLine("      SortingGoodsID");
            sb.AppendLine("    , ColorID");
            sb.AppendLine("    , Long");
            sb.AppendLine("    , " + fields + ")");
            sb.AppendLine("SELECT B.SortingGoodsID, A.ColorID, A.Long, " + values);
            sb.AppendLine("  FROM [" + returnGoodsID + "] TA");
            // PIVOT spreads the quantities into one column per size name. GROUP BY then merges
            // them into one row per SortingGoodsID, colour and length. Joining SortingGoods by
            // Goods_No under this SortingID supplies the key written by the previous step.
            sb.AppendLine(" PIVOT(SUM(Quantity) FOR FieldName IN (" + fields + ") ) AS A");
            sb.AppendLine(" INNER JOIN SortingGoods B ON A.Goods_No = B.Goods_No");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            sb.AppendLine("   AND B.SortingID = @SortingID");
            sb.AppendLine(" GROUP BY B.SortingGoodsID, A.ColorID, A.Long");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }


            sb.Length = 0;
            // Keeps one unaggregated row per copied order line, linking its AutoID, barcode,
            // quantity and prices to the new sorting bill.
            sb.AppendLine("INSERT INTO KS2_SortingTemp(RetailOrderID, SortingID, KBAutoID, Barcode, Quantity, DiscountPrice, Discount)");
            sb.AppendLine("SELECT B.RetailOrderID, @SortingID, B.AutoID, B.BarCode, B.Quantity, B.DiscountPrice, B.Discount");
            sb.AppendLine("FROM [" + tempTable + "] B");
            sb.AppendLine("WHERE B.RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            
            // Uses the same warehouse and resolved billing customer as the header.
            InsertSortingAccounting(db, conn, trans, sortingID, wareHouseNo, returnGoodsDetailID);

            Dictionary<string, string> returnGoodsBillNoDict = GetAssociatedOrderByRetailOrderID(db, conn, trans, sb, retailOrderID);
			// Associated orders are logged as "key:value" pairs joined by ";". An empty dictionary
			// gives an empty string.
			string returnGoodsBillNoDictStr = string.Join(";", returnGoodsBillNoDict.Select(s => s.Key + ":" + s.Value));
			InsertRetailOrderRemarkLog(db, conn, trans, sb, retailOrderID, "生成配货单", userNo, 1, returnGoodsBillNoDictStr);


            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT A.RetailOrderID");
            sb.AppendLine("     , A.Warehouse_No");
            sb.AppendLine("     , B.Warehouse_Na");
            sb.AppendLine("     , B.Tele Tel1");

            // Each SMS option is a separate LEFT JOIN on KS2_Options. A missing switch reads as 0,
            // and a missing template text stays NULL.
            sb.AppendLine("     , ISNULL(is1.Data,0) isSend1");
            sb.AppendLine("     , t1.Data Content1");
            sb.AppendLine("     , ISNULL(is2.Data,0) isSend2");
            sb.AppendLine("     , t2.Data Content2");
            sb.AppendLine("  FROM KS2_RetailOrder A");
            // The inner join to Warehouse means an order whose warehouse has no Warehouse row
            // returns nothing, so no messages are recorded or sent.
            sb.AppendLine(" INNER JOIN Warehouse B ON A.Warehouse_No = B.Warehouse_No");
            sb.AppendLine("  LEFT JOIN KS2_Options is1 ON a.KSCustomer_ID=is1.KSCustomer_ID AND is1.[Key]='KS2_IsSortSendSMS1' ");
            sb.AppendLine("  LEFT JOIN KS2_Options t1 ON a.KSCustomer_ID=t1.KSCustomer_ID AND t1.[Key]='KS2_TSortSendSMS1' ");
            sb.AppendLine("  LEFT JOIN KS2_Options is2 ON a.KSCustomer_ID=is2.KSCustomer_ID AND is2.[Key]='KS2_IsSortSendSMS2' ");
            sb.AppendLine("  LEFT JOIN KS2_Options t2 ON a.KSCustomer_ID=t2.KSCustomer_ID AND t2.[Key]='KS2_TSortSendSMS2' ");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            DataTable dt;
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                dt = db.ExecuteDataSet(cmd, trans).Tables[0];
            }
            // Message records are inserted before sending, and both steps use the same warehouse
            // and option row.
            if (dt.Rows.Count > 0)
            {
                InsertWareSendMessage(db, conn, trans, sb, dt, userNo);
                SendWareMessage(dt, userNo);
            }

            // The caller receives the bill number generated earlier by GetBillNo.
            return sortingID;
        }


    }



}
