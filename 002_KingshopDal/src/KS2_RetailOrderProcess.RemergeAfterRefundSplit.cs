/*
 * Undoes merged retail orders whose goods include refunds, splits each original order into a kept
 * part and a refund part, closes refund parts whose refunds all succeeded, then merges the kept
 * orders again. AutoSplitSortingMergeRetailOrder finds candidate merged orders among the given IDs
 * and loads their goods through GetMergeBeforeOrderData. For each one it opens a transaction that
 * snapshots the buyer fields, deletes the merge through DeleteMergeRetailOrder, splits and closes
 * orders, and re-merges through MergeNew. dtRetailOrderID and dtResult are changed in place, and
 * one StringBuilder is shared by every helper, so the logs record whichever SQL was built last. A
 * failure on one merged order is rolled back and reported as unprocessed, and the loop moves on to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using Kingshop.Entity;
using CommonExtend;
using Kingshop.Tool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 合并订单，退款拆分后自动再次合并 取消Sql 依赖
        /// <summary>
        /// Returns the same dtRetailOrderID table it receives: merged IDs that were undone are
        /// removed and IDs of orders merged again are appended. dtResult gains one row for each
        /// action taken, or for each failure. When no candidate is found, the input table is
        /// returned unchanged.
        /// </summary>
        public DataTable AutoSplitSortingMergeRetailOrder(DataTable dtRetailOrderID, DataTable dtResult
            , string userNo, bool IsExistIsGiftGoods)
        {
            Database db = DatabaseService.NewDatabase();
            var sb = new StringBuilder();
            DataTable dtMergeOrder = null;
            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();
                    // Uploads the caller's IDs to a temporary table on this connection so the
                    // candidate query can filter with EXISTS instead of a long IN list.
                    var tmpRetailOrderIDTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);
                    sb.Clear();
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID,B.KSCustomer_ID,B.EOrderID");
                    // AccessThridPartType is taken from the first matching KS2_Options row for the
                    // order's customer, with '0' when there is none; the loop below uses it to
                    // skip orders.
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sb.AppendLine("FROM KS2_RetailOrderGoods A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
                    // The self-join on MergeRetailOrderID keeps only orders that another order
                    // points to, so only merged orders qualify; DISTINCT folds the repeats
                    // produced by several goods rows and several child orders.
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B1 ON A.RetailOrderID=B1.MergeRetailOrderID");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("AND EXISTS(SELECT 1 FROM " + tmpRetailOrderIDTable + " CA WHERE B.RetailOrderID=CA.RetailOrderID)");
                    // A goods row counts as refunded when its refund has SUCCESS status, or
                    // WAIT_SELLER_AGREE status while the customer has no KS2_RefundGoodsCanSorting
                    // option set to '1' or 'TRUE'. GetMergeBeforeOrderData repeats the same rule.
                    sb.AppendLine("AND (ISNULL(A.RefundStatus, '') = 'SUCCESS'");
                    sb.AppendLine("	 or (ISNULL(A.RefundStatus, '') = 'WAIT_SELLER_AGREE'");
                    sb.AppendLine("	 and NOT EXISTS(SELECT 1 FROM KS2_Options CA");
                    sb.AppendLine("							  WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("							  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                    sb.AppendLine("							  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE')");
                    sb.AppendLine("				)");
                    sb.AppendLine("		  )");
                    sb.AppendLine("	)");
                    sb.AppendLine("   AND B.OperatorStatusID = 0");
                    sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsMerge,0) = 0");
                    // A null PaymentTypeID is treated as 2, so it passes this filter; only orders
                    // whose value is 1 are excluded.
                    sb.AppendLine("   AND ISNULL(B.PaymentTypeID,2) <> 1");
                    sb.AppendLine("   AND B.PlatformID NOT IN (" + string.Join<int>(",", Utils.lstNoSplitByPlatformID) + ")");
                    sb.AppendLine("   AND ISNULL(B.NoSource,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsLock,0) = 0");

                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Copy detaches the result from the DataSet that ExecuteDataSet returns.
                        dtMergeOrder = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    if (dtMergeOrder == null || dtMergeOrder.Rows.Count <= 0)
                    {
                        return dtRetailOrderID;
                    }

                    foreach (DataRow drMergeOrder in dtMergeOrder.Rows)
                    {
                        string AccessThridPartType = ConvertService.ConvertToString(drMergeOrder["AccessThridPartType"]);
                        // Because && binds tighter than ||, orders are skipped for types "1", "6"
                        // and "3", and for type "2" only when the KS_JushuitanMode option is not
                        // "1". For example, type "2" with the mode set to "1" is processed.
                        if (AccessThridPartType == "1" ||
                            AccessThridPartType == "2" &&
                            KS2_Options.GetOptionsDataStatic("KS_JushuitanMode") != "1" ||
                            AccessThridPartType == "6" ||
                            AccessThridPartType == "3"
                            )
                        {
                            continue;
                        }

                        var mergeRetailOrderID = ConvertService.ConvertToString(drMergeOrder["RetailOrderID"]);
                        var ksCustomerID = ConvertService.ConvertToString(drMergeOrder["KSCustomer_ID"]);
                        var eOrderID = ConvertService.ConvertToString(drMergeOrder["EOrderID"]);
                        try
                        {
                            // This read runs outside the transaction and must come before
                            // DeleteMergeRetailOrder, which clears MergeRetailOrderID on the child
                            // orders that this query selects by.
                            var mergeBeforeOrderData = GetMergeBeforeOrderData(db, conn, sb, mergeRetailOrderID);
                            var dtRefundMergeGoods = mergeBeforeOrderData.Tables["dtRefundGoods"];
                            var dtNormalMergeGoods = mergeBeforeOrderData.Tables["dtNormalGoods"];
                            // Work starts only when the merged order has refunded goods and at
                            // least one non-refunded, non-gift goods row. Otherwise the merged
                            // order is left as it is and no transaction is opened.
                            if (dtRefundMergeGoods.Rows.Count > 0 && dtNormalMergeGoods.Rows.Count > 0 && dtNormalMergeGoods.Select("IsGiftGoods = 0").Length > 0)
                            {
                                var dtNewRetailOrder = GetNewSplitRetailOrder();
                                // These extra columns carry flags on the new order rows, so the
                                // loop after SplitRetailOrder can tell which new ID is the refund
                                // part and whether every refund in it succeeded. Columns added by
                                // name alone are string-typed, so the values are read back with
                                // ConvertToBool.
                                dtNewRetailOrder.Columns.Add("IsRefund");
                                dtNewRetailOrder.Columns.Add("IsSuccess");
                                var dtNewRetailOrderGoods = GetNewSplitRetailOrderGoods();
                                DbTransaction trans = conn.BeginTransaction();
                                try
                                {
                                    // 拷贝合并订单
                                    var tmpMergeBuyerTable = DatabaseService.NewTempTableName();
                                    sb.Length = 0;
                                    // Copies the merged order's buyer and receiver fields,
                                    // including the encrypted and index columns, into a temporary
                                    // table before the order is deleted. The copy is read back
                                    // later as the "Buyer" table that MergeNew receives.
                                    sb.AppendLine(" SELECT CAST(1 AS BIT) AS Selected, '1' AS ID, A.KSCustomer_ID, A.[BuyerNo], A.BuyerAlipayNo, A.BuyerEmail ");
                                    sb.AppendLine("     , A.BuyerAlipayNoEncrypt, A.BuyerAlipayNoStringIndex, A.BuyerEmailEncrypt ");
                                    sb.AppendLine("     , A.BuyerEmailStringIndex, A.[BuyerNoStringIndex], A.[BuyerNoEncrypt], A.[ReceiverName], A.[ReceiverNameStringIndex] ");
                                    sb.AppendLine("     , A.[ReceiverNameEncrypt], A.[ReceiverMobile], A.[ReceiverMobileStringIndex], A.[ReceiverMobileEncrypt], A.[ReceiverAddress] ");
                                    sb.AppendLine("     , A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverZip, A.[ReceiverAddressStringIndex] ");
                                    sb.AppendLine("     , A.[ReceiverAddressEncrypt], A.[BuyerRemark], A.[ReceiverPhone], A.[ReceiverPhoneStringIndex] ");
                                    sb.AppendLine("     , A.[ReceiverPhoneEncrypt], A.[OperatorRemark], A.[OrderStatusID] ");
                                    sb.AppendLine("     , A.BusiManID, A.OnlineArea_ID, A.OAID, A.MergedCode, A.MergedSn, A.PackingRequirement, A.DeliveryToDoor, A.Entrance ");
                                    sb.AppendLine(" INTO [" + tmpMergeBuyerTable + "]");
                                    sb.AppendLine(" FROM KS2_RetailOrder A ");
                                    sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                                    {
                                        cmd.Connection = conn;
                                        cmd.Transaction = trans;
                                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, mergeRetailOrderID);
                                        cmd.ExecuteNonQuery();
                                    }
                                    // The merged ID is removed from the caller's list because the
                                    // order no longer exists once this transaction commits.
                                    DeleteMergeRetailOrder(db, conn, trans, sb, mergeRetailOrderID, userNo);
                                    RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", mergeRetailOrderID);
                                    // Lists the original order IDs once each, in order of first
                                    // appearance, taking the non-refunded goods before the
                                    // refunded ones. For example, with orders A (one normal and
                                    // one refunded goods row) and B (normal goods only), the list
                                    // is [A, B].
                                    var mergeBeforeOrderIDs = dtNormalMergeGoods.AsEnumerable().Select(x => ConvertService.ConvertToString(x["RetailOrderID"]))
                                        .Concat(dtRefundMergeGoods.AsEnumerable().Select(x => ConvertService.ConvertToString(x["RetailOrderID"]))).Distinct().ToList();
                                    var drNewRow = dtResult.NewRow();
                                    drNewRow["RetailOrderID"] = mergeRetailOrderID;
                                    drNewRow["State"] = 0;
                                    drNewRow["Msg"] = "退款自动删除合并";
                                    drNewRow["SubMsg"] = "存在退款商品，自动删除合并，合并前订单：" + string.Join(",", mergeBeforeOrderIDs);
                                    dtResult.Rows.Add(drNewRow);

                                    List<string> lstMergeOrder = new List<string>();
                                    foreach (var retailOrderID in mergeBeforeOrderIDs)
                                    {
                                        // Each original order's goods are taken from the two
                                        // tables loaded before the merge was deleted, because
                                        // those rows can no longer be found by MergeRetailOrderID.
                                        var rowsForGoods = dtNormalMergeGoods.AsEnumerable().Where(x => ConvertService.ConvertToString(x["RetailOrderID"]) == retailOrderID).ToList();
                                        var rowsForRefund = dtRefundMergeGoods.AsEnumerable().Where(x => ConvertService.ConvertToString(x["RetailOrderID"]) == retailOrderID).ToList();
                                        // 如果订单中有礼品且礼品商品全部退款，则删除退款订单
                                        // 如果订单中没有礼品，且所有商品都退款了，删除
                                        if (rowsForGoods.Any() && !rowsForGoods.All(x => ConvertService.ConvertToBool(x["IsGiftGoods"])))
                                        {
                                            // An order with non-gift goods and some refunds is
                                            // split in two. In the example above, A is split into
                                            // a kept part and a refund part, and B goes straight
                                            // to the re-merge list.
                                            if (rowsForRefund.Any())
                                            {
                                                // The two work tables are reused for every original
                                                // order, so they are cleared before each split.
                                                dtNewRetailOrder.Rows.Clear();
                                                dtNewRetailOrderGoods.Rows.Clear();
                                                // In sequential mode the base ID is read once and
                                                // passed with Ns to GetNextRetailOrderID for each of
                                                // the two new orders. In random mode each ID comes
                                                // from GetRandomRetailOrderID and no base is read.
                                                var nextRetailOrderID1 = isKS_AutoSortingSplitRandomID ? "" : GetMaxRetailOrderID(db, conn, trans, sb);
                                                // Ns 1 builds the kept part from the non-refunded
                                                // goods, gifts included. Ns 2 builds the refund part
                                                // from the refunded goods and sets its flags.
                                                for (var Ns = 1; Ns <= 2; Ns++)
                                                {
                                                    var nextRetailOrderID = isKS_AutoSortingSplitRandomID ? GetRandomRetailOrderID(db, conn, trans, sb) : GetNextRetailOrderID(db, conn, trans, sb, nextRetailOrderID1, Ns);
                                                    var drNewRetailOrder = dtNewRetailOrder.NewRow();
                                                    drNewRetailOrder["RetailOrderID"] = nextRetailOrderID;
                                                    drNewRetailOrder["UpdateStock"] = false;
                                                    if (Ns == 2)
                                                    {
                                                        drNewRetailOrder["IsRefund"] = true;
                                                        // IsSuccess is true only when no refund row in this
                                                        // order is still WAIT_SELLER_AGREE.
                                                        drNewRetailOrder["IsSuccess"] = rowsForRefund.All(drGoods => ConvertService.ConvertToString(drGoods["RefundStatus"]) == "SUCCESS");
                                                    }
                                                    dtNewRetailOrder.Rows.Add(drNewRetailOrder);
                                                    var drTempRowsForGoods = Ns == 2 ? rowsForRefund : rowsForGoods;
                                                    foreach (var drGoods in drTempRowsForGoods)
                                                    {
                                                        var drNewRetailOrderGoods = dtNewRetailOrderGoods.NewRow();
                                                        drNewRetailOrderGoods["RetailOrderID"] = nextRetailOrderID;
                                                        // Goods are assigned to the new order by AutoID with
                                                        // their full Quantity, so no line is divided between
                                                        // the two parts.
                                                        drNewRetailOrderGoods["AutoID"] = drGoods["AutoID"];
                                                        drNewRetailOrderGoods["Quantity"] = drGoods["Quantity"];
                                                        dtNewRetailOrderGoods.Rows.Add(drNewRetailOrderGoods);
                                                    }
                                                }
                                                // SplitRetailOrder receives the source order and the
                                                // two prepared tables; the loop below reads the same
                                                // dtNewRetailOrder rows back afterwards.
                                                SplitRetailOrder(db, conn, trans, sb, retailOrderID, dtNewRetailOrder, dtNewRetailOrderGoods, userNo, IsExistIsGiftGoods);
                                                List<string> lstRetailOrderID = new List<string>();
                                                foreach (DataRow drRetailOrder in dtNewRetailOrder.Rows)
                                                {
                                                    var RetailOrderID = ConvertService.ConvertToString(drRetailOrder["RetailOrderID"]);
                                                    var IsRefund = ConvertService.ConvertToBool(drRetailOrder["IsRefund"]);
                                                    var IsSuccess = ConvertService.ConvertToBool(drRetailOrder["IsSuccess"]);
                                                    // Only the refund part sets IsRefund. A refund part
                                                    // in which every refund succeeded is closed at once
                                                    // instead of being merged.
                                                    if (IsRefund && IsSuccess) // 如果是全部退款成功的拆分单，不需要合并
                                                    {
                                                        // 关闭订单、删除关闭订单
                                                        CloseRetailOrderByID(RetailOrderID, userNo, db, conn, sb, trans);
                                                    }
                                                    // New IDs already in the caller's list are left out.
                                                    // The others are listed in the result message, with
                                                    // a suffix on the refund part that also notes when
                                                    // it was closed, and only the kept part is queued
                                                    // for re-merging.
                                                    if (!dtRetailOrderID.Select("RetailOrderID='" + RetailOrderID + "'").Any())
                                                    {
                                                        lstRetailOrderID.Add(RetailOrderID + (IsRefund ? "(退" + (IsSuccess ? ",关闭" : "") + ")" : ""));
                                                        if (!IsRefund)
                                                        {
                                                            lstMergeOrder.Add(RetailOrderID);
                                                        }
                                                    }
                                                }
                                                drNewRow = dtResult.NewRow();
                                                drNewRow["RetailOrderID"] = retailOrderID;
                                                drNewRow["State"] = 0;
                                                drNewRow["Msg"] = "退款自动拆分";
                                                drNewRow["SubMsg"] = "存在退款商品，自动拆单：" + string.Join(",", lstRetailOrderID);
                                                dtResult.Rows.Add(drNewRow);
                                            }
                                            else
                                            {
                                                // An original order with no refunded goods goes back
                                                // into the re-merge list unchanged.
                                                lstMergeOrder.Add(retailOrderID);
                                            }
                                        }
                                        else
                                        {
                                            // Orders whose non-refunded goods are all gifts, or
                                            // that have no non-refunded goods, are closed when all
                                            // their refund rows are SUCCESS. All is true on an
                                            // empty sequence, so an order holding only gift goods
                                            // and no refunds is closed as well.
                                            if (rowsForRefund.All(x => ConvertService.ConvertToString(x["RefundStatus"]) == "SUCCESS"))
                                            {
                                                CloseRetailOrderByID(retailOrderID, userNo, db, conn, sb, trans);
                                            }
                                        }
                                    }
                                    string lstNewMergeOrder = "";
                                    #region 合并重新合并的订单
                                    // An empty list means nothing is left to merge again, and the
                                    // transaction commits with only the deletion, splits and
                                    // closes.
                                    if (lstMergeOrder.Count > 0)
                                    {
                                        DataSet dsMerge = new DataSet();
                                        DataTable dtMergeSID=new DataTable();
                                        dtMergeSID.Columns.Add("RetailOrderID");
                                        lstMergeOrder.ForEach(x => dtMergeSID.Rows.Add(x));
                                        // The IDs are uploaded inside the transaction so the
                                        // following SELECT INTO can see them alongside the
                                        // uncommitted splits.
                                        var tmpMergeSIDTable = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtMergeSID);
                                        var tmpMergeRetailOrderTable = DatabaseService.NewTempTableName();
                                        sb.Length = 0;
                                        // Builds the order table for MergeNew from the orders
                                        // queued for re-merging, with the status name joined from
                                        // KS2_OrderStatus and nulls in MergedCode, ParentEOrderID
                                        // and OutOrderNo turned into empty strings.
                                        sb.AppendLine(" SELECT CAST(1 AS BIT) AS Selected, '1' AS ID, A.RetailOrderID, A.RetailOrderDate, A.EOrderID, KO.[Status] OrderStatus ");
                                        #region Sql字段
                                        sb.AppendLine("     , A.KSCustomer_ID, A.PaymentAmount, A.PostFee, A.PayTime ");
                                        sb.AppendLine("     , A.BuyerNo, A.BuyerAlipayNo, A.BuyerEmail, A.BuyerRemark, A.ReceiverName, A.ReceiverMobile, A.ReceiverPhone ");
                                        sb.AppendLine("     , A.ReceiverAddress, A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverZip, A.OperatorRemark ");
                                        sb.AppendLine("     , A.[ReceiverMobileEncrypt],A.[ReceiverMobileStringIndex],A.[ReceiverPhoneStringIndex],A.[ReceiverPhoneEncrypt] ");
                                        sb.AppendLine("     , A.[ReceiverAddressEncrypt],A.[ReceiverNameEncrypt], A.[ReceiverNameStringIndex], A.[ReceiverAddressStringIndex]");
                                        sb.AppendLine("     , A.BuyerNoStringIndex, A.BuyerAlipayNoStringIndex, A.BuyerEmailStringIndex, A.BuyerNoEncrypt, A.BuyerAlipayNoEncrypt, A.BuyerEmailEncrypt");
                                        sb.AppendLine("     , ISNULL(A.MergedCode, '') MergedCode, ISNULL(A.ParentEOrderID, '') ParentEOrderID, A.PackingRequirement, A.DeliveryToDoor ");
                                        sb.AppendLine("     , ISNULL(A.OutOrderNo, '') OutOrderNo ");
                                        #endregion
                                        sb.AppendLine(" INTO [" + tmpMergeRetailOrderTable + "]");
                                        sb.AppendLine(" FROM KS2_RetailOrder A LEFT JOIN KS2_OrderStatus KO ON A.OrderStatusID = KO.ID");
                                        sb.AppendLine(" INNER JOIN [" + tmpMergeSIDTable + "] B ON A.RetailOrderID = B.RetailOrderID ");
                                        sb.AppendLine(" ORDER BY A.RetailOrderID"); // 替换加密字段时要注意顺序
                                        using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                                        {
                                            cmd.Connection = conn;
                                            cmd.Transaction = trans;
                                            cmd.ExecuteNonQuery();
                                        }
                                        sb.Length = 0;
                                        // Both temporary tables are read in one batch, and the
                                        // result tables are renamed to the names MergeNew is given
                                        // in dsMerge.
                                        sb.AppendLine("SELECT * FROM [" + tmpMergeBuyerTable + "];");
                                        sb.AppendLine("");
                                        sb.AppendLine("SELECT * FROM [" + tmpMergeRetailOrderTable + "]");
                                        using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                                        {
                                            cmd.Connection = conn;
                                            cmd.Transaction = trans;
                                            dsMerge = db.ExecuteDataSet(cmd, trans);
                                            dsMerge.Tables[0].TableName = "Buyer";
                                            dsMerge.Tables[1].TableName = "KS2_RetailOrder";
                                        }
                                        //再合并拆分的订单
                                        lstNewMergeOrder = MergeNew(sb, db, conn, trans, dsMerge, "ToolSystem", IsExistIsGiftGoods, tmpMergeRetailOrderTable).Trim(',');
                                        if (!string.IsNullOrWhiteSpace(lstNewMergeOrder))
                                        {
                                            var lstMergeOrder_ = lstNewMergeOrder.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                            foreach (var _mergeRetailOrderID in lstMergeOrder_)
                                            {
                                                drNewRow = dtResult.NewRow();
                                                drNewRow["RetailOrderID"] = _mergeRetailOrderID;
                                                drNewRow["State"] = 0;
                                                drNewRow["Msg"] = "合并订单退款拆分后再次合并";
                                                drNewRow["SubMsg"] = "合并订单退款拆分后再次合并，合并前订单：" + string.Join(",", lstMergeOrder);
                                                dtResult.Rows.Add(drNewRow);

                                                DataRow drOrder = dtRetailOrderID.NewRow();
                                                drOrder["RetailOrderID"] = _mergeRetailOrderID;
                                                dtRetailOrderID.Rows.Add(drOrder);
                                            }
                                        }
                                    }
                                    #endregion

                                    trans.Commit();
                                    // Clearing the reference after commit makes the catch below
                                    // roll back only a transaction that is still open.
                                    trans = null;
                                }
                                catch (Exception ex)
                                {
                                    // Logs the last SQL built, rolls back the deletion, splits and
                                    // closes for this merged order, and rethrows to the per-order
                                    // handler below.
                                    Log.SaveLog("KS2_RetailOrderProcess.AutoSplitSortingMergeRetailOrder.foreach", ex, sb.ToString());
                                    if (trans != null)
                                    {
                                        trans.Rollback();
                                    }
                                    throw ex;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handles one merged order without stopping the loop: any result rows
                            // keyed by the merged ID are replaced by a single unprocessed row
                            // carrying the exception message, and the merged ID is dropped from
                            // dtRetailOrderID. Result rows keyed by original or split order IDs
                            // are not removed here.
                            Log.SaveLog("合并订单退款自动配货拆分时出现异常", ex, sb.ToString());
                            try
                            {
                                RemoveDataRowsToDataTable(dtResult, "RetailOrderID", mergeRetailOrderID);
                                RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", mergeRetailOrderID);
                                var drNewRow = dtResult.NewRow();
                                drNewRow["RetailOrderID"] = mergeRetailOrderID;
                                drNewRow["State"] = 0;
                                drNewRow["Msg"] = "未处理";
                                drNewRow["SubMsg"] = "自动拆分退款商品时出现异常：" + ex.Message;
                                dtResult.Rows.Add(drNewRow);
                            }
                            catch (Exception ex2)
                            {
                                // A failure while recording the error is only logged, so the
                                // remaining merged orders are still processed.
                                Log.SaveLog("KS2_RetailOrderProcess.AutoSplitSortingMergeRetailOrder.catch", ex2);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Reached by failures outside the per-order handling, such as opening the
                // connection or the candidate query; these are logged with the last SQL and
                // rethrown.
                Log.SaveLog("KS2_RetailOrderProcess.AutoSplitSortingMergeRetailOrder", exc, sb.ToString());
                throw exc;
            }
            return dtRetailOrderID;
        }
        /// <summary>
        /// 获取合并订单退款分离的订单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="strMergeRetailOrderID"></param>
        /// <returns></returns>
        private static DataSet GetMergeBeforeOrderData(Database db, DbConnection conn, StringBuilder sb, string strMergeRetailOrderID)
        {
            // Returns two tables for one merged order: "dtRefundGoods" holds goods rows that meet
            // the refund rule, and "dtNormalGoods" holds every other goods row of the same child
            // orders.
            DataSet ds = new DataSet();
            sb.Clear();
            // AutoID is cast to text so both tables carry it in the same form. The caller copies
            // it into the new goods rows that are passed to SplitRetailOrder.
            sb.AppendLine("SELECT A.RetailOrderID,CAST(A.AutoID AS VARCHAR(50)) AutoID,A.Quantity,A.RefundStatus");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND B.MergeRetailOrderID=@RetailOrderID");
            sb.AppendLine("AND (ISNULL(A.RefundStatus, '') = 'SUCCESS'");
            sb.AppendLine("	 or (ISNULL(A.RefundStatus, '') = 'WAIT_SELLER_AGREE'");
            sb.AppendLine("	 and NOT EXISTS(SELECT 1 FROM KS2_Options CA");
            sb.AppendLine("							  WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
            sb.AppendLine("							  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
            sb.AppendLine("							  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE')");
            sb.AppendLine("				)");
            sb.AppendLine("		  )");
            sb.AppendLine("	)");
            // Only unprocessed, unsplit child orders are read. The second query applies the same
            // filter, so both tables cover the same set of child orders.
            sb.AppendLine("   AND B.OperatorStatusID = 0");
            sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strMergeRetailOrderID);
                var dtRefundGoods = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtRefundGoods.TableName = "dtRefundGoods";
                ds.Tables.Add(dtRefundGoods);
            }
            // The refund rows are uploaded so the second query can exclude their AutoIDs, which
            // places each goods row in only one of the two tables.
            var tmpRefundGoodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables["dtRefundGoods"]);
            sb.Clear();
            // A null IsGiftGoods is read as 0, so the caller's "IsGiftGoods = 0" filter and its
            // gift checks count it as a non-gift row.
            sb.AppendLine("SELECT A.RetailOrderID,CAST(A.AutoID AS VARCHAR(50)) AutoID,A.Quantity, ISNULL(A.IsGiftGoods,0) As IsGiftGoods");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND NOT EXISTS(SELECT 1 FROM " + tmpRefundGoodsTable + " CA WHERE A.AutoID=CA.AutoID)");
            sb.AppendLine("AND B.MergeRetailOrderID=@RetailOrderID");
            sb.AppendLine("   AND B.OperatorStatusID = 0");
            sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strMergeRetailOrderID);
                var dtNormalGoods = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtNormalGoods.TableName = "dtNormalGoods";
                ds.Tables.Add(dtNormalGoods);
            }
            return ds;
        }
        /// <summary>
        /// 删除订单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="strMergeRetailOrderID"></param>
        /// <param name="userNo"></param>
        private void DeleteMergeRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string strMergeRetailOrderID, string userNo)
        {
            // Builds one batch: a guard that selects -1 for an order that is both locked and not
            // unprocessed, and otherwise a remark log entry, the gift-handling SQL from
            // AppendHandleGiftSql, and the deletes and updates below.
            sb.Length = 0;
            sb.AppendLine(" IF EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE OperatorStatusID != 0 AND ISNULL(IsLock,0) != 0 AND RetailOrderID = @RetailOrderID)");
            sb.AppendLine("     SELECT -1");
            sb.AppendLine(" ELSE");
            sb.AppendLine(" BEGIN");
            sb.AppendLine("     INSERT KS2_RetailOrderRemarkLog(AutoID,RetailOrderID,Remark,Operator,ModifyTime,LogType,AssociatedOrder)");
            sb.AppendLine("     VALUES(NEWID(),@RetailOrderID,'删除合并',@UserNo,GETDATE(),1,'')");
            // The gift-handling SQL is placed before the DELETE, so it runs while the merged order
            // row still exists.
            AppendHandleGiftSql(sb);

            // Removing the merged order and its KS2_PLuginTempCustomer rows, then clearing
            // MergeRetailOrderID and IsMerge and setting IsDeleteMerge on its children, turns the
            // children back into standalone orders.
            sb.AppendLine("     DELETE FROM KS2_RetailOrder WHERE RetailOrderID = @RetailOrderID");
            sb.AppendLine("     DELETE KS2_PLuginTempCustomer WHERE RetailOrderID = @RetailOrderID");
            sb.AppendLine("     UPDATE KS2_RetailOrder SET IsMerge = 0, MergeRetailOrderID = '', IsDeleteMerge = 1 WHERE MergeRetailOrderID = @RetailOrderID");
            sb.AppendLine(" END");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // Runs inside the caller's transaction, so a later failure in
                // AutoSplitSortingMergeRetailOrder restores the merged order.
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strMergeRetailOrderID);
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                var intResult = ConvertService.ConvertToInt(cmd.ExecuteNonQuery());
                // A result of -1 is logged and raised as an exception, which sends the caller to
                // its rollback path.
                if (intResult == -1)
                {
                    Log.SaveLog("KS2_RetailOrderProcess.DeleteMergeRetailOrder", "删除合并订单“" + strMergeRetailOrderID + "”失败，原因：订单不存在或已锁定或者状态不是未处理。");
                    throw new Exception("删除合并订单“" + strMergeRetailOrderID + "”失败，原因：订单不存在或已锁定或者状态不是未处理。");
                }
            }
        }
        #endregion
        static bool vipStatus = false;
        /// <summary>
        /// Maps an integer key to an action with the shown parameter list; it has a single entry,
        /// for key 37. As a static readonly field, the map is shared by all instances.
        /// </summary>
        static readonly Dictionary<int, Action<Database, DbConnection, DataTable,string, int, StringBuilder>> UpdateRetailOrderVipDic = new Dictionary<int, Action<Database, DbConnection, DataTable,string, int, StringBuilder>>()
        {
            { 37, UpdateRetailOrderVipYiKe}
        };
        /// <summary>
        /// Delegate type for a method that takes the table of order IDs and a customer ID and
        /// returns nothing.
        /// </summary>
        private delegate void GenerateVipInfoAndUpdateRetailOrderDelegate(DataTable dtRetailOrderID, string ksCustomer_ID);
    }
}
