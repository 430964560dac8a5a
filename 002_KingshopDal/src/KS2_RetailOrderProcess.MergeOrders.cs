/*
 * Merges groups of retail orders into new combined orders inside one database transaction, as part
 * of the partial class KS2_RetailOrderProcess. Merge does the whole job: it copies the selection
 * table (dsMergeData.Tables[1]) to a temporary table, then for each selected group row in
 * Tables[0] it inserts a combined header, inserts the combined goods lines, and marks the source
 * orders as merged. MergeNew sets up the same connection, temporary table and transaction, then
 * passes them to another MergeNew overload that does the work. Both commit only after all groups
 * succeed, and roll back and rethrow on any exception.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using DatabaseExtend;
using Kingshop.Entity;
using CommonExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {

        /// <summary>
        /// 合并工作单（非礼品）
        /// </summary>
        private string Merge(DataSet dsMergeData, string userNo, bool IsExistIsGiftGoods)
        {
            // Returns the new retail order IDs joined by commas, one per selected group; if no row
            // in Tables[0] has Selected=1 it commits an empty transaction and returns an empty
            // string. Tables[0] holds one row per merge group, keyed by ID and carrying the buyer
            // and receiver values to keep. Tables[1] links each group ID to its member
            // RetailOrderIDs through a Selected flag. IsExistIsGiftGoods decides whether the
            // IsGiftGoods goods column is copied.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DbCommand cmd = null;
            DbConnection conn = null;
            DbTransaction trans = null;

            string retailOrderId = "";
            try
            {
                // Every command below sets Connection to this one opened connection, so each SQL
                // statement can refer to the table built from Tables[1] by name.
                conn = db.CreateConnection();
                conn.Open();
                // The table is built before BeginTransaction, so building it is not part of the
                // transaction that the catch block rolls back.
                string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsMergeData.Tables[1]);
                // Every insert, update, log write and ID request below runs in this single
                // transaction, so one failing group undoes all groups.
                trans = conn.BeginTransaction();



                //1.插入主表
                foreach (DataRow row in dsMergeData.Tables[0].Select("Selected=1"))
                {
                    // The builder is cleared for each group. The catch block logs whatever SQL it
                    // holds when the failure happens.
                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO KS2_RetailOrder");
                    strSql.AppendLine("       (RetailOrderID");
                    strSql.AppendLine("      , RetailOrderDate");
                    strSql.AppendLine("      , Manual_ID");
                    strSql.AppendLine("      , PlatformID");
                    strSql.AppendLine("      , MergeRetailOrderID");
                    strSql.AppendLine("      , EOrderID");
                    strSql.AppendLine("      , OrderStatusID");
                    strSql.AppendLine("      , KSCustomer_ID");
                    strSql.AppendLine("      , SellerWarehouseAddress");
                    strSql.AppendLine("      , SellerAlipayNo");
                    strSql.AppendLine("      , SellerRemark");
                    strSql.AppendLine("      , BuyerNo");
                    strSql.AppendLine("      , BuyerAlipayNo");
                    strSql.AppendLine("      , BuyerEmail");
                    strSql.AppendLine("      , BuyerRemark");
                    strSql.AppendLine("      , PaymentAmount");
                    strSql.AppendLine("      , PaymentTypeID");
                    strSql.AppendLine("      , AlipayTradeNo");
                    strSql.AppendLine("      , PostFee");
                    strSql.AppendLine("      , PayTime");
                    strSql.AppendLine("      , ReceiverName");
                    strSql.AppendLine("      , ReceiverState");
                    strSql.AppendLine("      , ReceiverCity");
                    strSql.AppendLine("      , ReceiverDistrict");
                    strSql.AppendLine("      , ReceiverStreet");
                    strSql.AppendLine("      , ReceiverAddress");
                    strSql.AppendLine("      , ReceiverZip");
                    strSql.AppendLine("      , ReceiverMobile");
                    strSql.AppendLine("      , ReceiverPhone");
                    strSql.AppendLine("      , SellerFlag");
                    strSql.AppendLine("      , SendTime");
                    strSql.AppendLine("      , NoteTypeID");
                    strSql.AppendLine("      , InvoiceTypeID");
                    strSql.AppendLine("      , InvoiceTitle");
                    strSql.AppendLine("      , InvoiceContent");
                    strSql.AppendLine("      , IsPaymentReceived");
                    strSql.AppendLine("      , ConfimTime");
                    strSql.AppendLine("      , Modi_Date");
                    strSql.AppendLine("      , Operator");
                    strSql.AppendLine("      , OperatorStatusID");
                    strSql.AppendLine("      , OperatorRemark");
                    strSql.AppendLine("      , PrintOperator");
                    strSql.AppendLine("      , IsAutoPosted");
                    strSql.AppendLine("      , IsLock");
                    strSql.AppendLine("      , ExpressNo");
                    strSql.AppendLine("      , LogisticsID");
                    strSql.AppendLine("      , IsSplit");
                    strSql.AppendLine("      , Customer_id");
                    strSql.AppendLine("      , Warehouse_No");
                    strSql.AppendLine("      , SaleTypeID");
                    strSql.AppendLine("      , Heavy");
                    strSql.AppendLine("      , FactPostFee");
                    strSql.AppendLine("      , SplitRetailOrderID");
                    strSql.AppendLine("      , CheckCustomer_ID");
                    strSql.AppendLine("      , IsFx");
                    strSql.AppendLine("      , ScanCustomerID");
                    strSql.AppendLine("      , IsMerge");
                    strSql.AppendLine("      , VIP");
                    strSql.AppendLine("      , BusiManID");
                    strSql.AppendLine("      , EExpressType");
                    strSql.AppendLine("      , BuyerOpenId");
                    strSql.AppendLine("      , ParentEOrderID");
                    strSql.AppendLine("      )");
                    // This SELECT has aggregates and no GROUP BY, so it folds every source order
                    // of the group into exactly one row. If no order matches, it still yields one
                    // row of NULL aggregates.
                    strSql.AppendLine(" SELECT Distinct @RetailOrderID");
                    strSql.AppendLine("      , GETDATE()");
                    // Fields that the merged order takes from its sources use MAX, except
                    // PlatformID, KSCustomer_ID and PaymentTypeID, which use MIN.
                    strSql.AppendLine("      , MAX(Manual_ID)");
                    strSql.AppendLine("      , MIN(PlatformID)");
                    strSql.AppendLine("      , MAX(MergeRetailOrderID)");
                    // EOrderID is left empty on the merged header. The source EOrderIDs are
                    // written into its OperatorRemark further down instead.
                    strSql.AppendLine("      , ''");
                    strSql.AppendLine("      , @OrderStatusID");
                    strSql.AppendLine("      , MIN(KSCustomer_ID)");
                    strSql.AppendLine("      , MAX(SellerWarehouseAddress)");
                    strSql.AppendLine("      , MAX(SellerAlipayNo)");
                    strSql.AppendLine("      , MAX(SellerRemark)");
                    strSql.AppendLine("      , @BuyerNo");
                    strSql.AppendLine("      , @BuyerAlipayNo");
                    strSql.AppendLine("      , @BuyerEmail");
                    strSql.AppendLine("      , @BuyerRemark");
                    // Amounts are added up across the source orders. A NULL PostFee counts as 0,
                    // so for post fees 10, NULL and 5 the header gets 15.
                    strSql.AppendLine("      , SUM(PaymentAmount)");
                    strSql.AppendLine("      , MIN(PaymentTypeID)");
                    strSql.AppendLine("      , MAX(AlipayTradeNo)");
                    strSql.AppendLine("      , SUM(ISNULL(PostFee, 0))");
                    strSql.AppendLine("      , MAX(PayTime)");
                    strSql.AppendLine("      , @ReceiverName");
                    strSql.AppendLine("      , @ReceiverState");
                    strSql.AppendLine("      , @ReceiverCity");
                    strSql.AppendLine("      , @ReceiverDistrict");
                    strSql.AppendLine("      , @ReceiverStreet");
                    strSql.AppendLine("      , @ReceiverAddress");
                    strSql.AppendLine("      , @ReceiverZip");
                    strSql.AppendLine("      , @ReceiverMobile");
                    strSql.AppendLine("      , @ReceiverPhone");
                    strSql.AppendLine("      , MAX(SellerFlag)");
                    strSql.AppendLine("      , MAX(SendTime)");
                    strSql.AppendLine("      , @NoteTypeID");
                    strSql.AppendLine("      , @InvoiceTypeID");
                    strSql.AppendLine("      , MAX(InvoiceTitle)");
                    strSql.AppendLine("      , MAX(InvoiceContent)");
                    // SQL Server cannot apply MAX to a bit column, so flags are converted to int
                    // first. The merged flag is 1 when any source order has it set, e.g. IsLock
                    // values 0 and 1 give 1.
                    strSql.AppendLine("      , MAX(CONVERT(int,IsPaymentReceived))");
                    strSql.AppendLine("      , MAX(ConfimTime)");
                    strSql.AppendLine("      , GETDATE()");
                    strSql.AppendLine("      , @Operator");
                    strSql.AppendLine("      , @OperatorStatusID");
                    strSql.AppendLine("      , @OperatorRemark");
                    strSql.AppendLine("      , MAX(PrintOperator)");
                    strSql.AppendLine("      , MAX(CONVERT(int,IsAutoPosted))");
                    strSql.AppendLine("      , MAX(CONVERT(int,IsLock))");
                    strSql.AppendLine("      , MAX(ExpressNo)");
                    strSql.AppendLine("      , MAX(LogisticsID)");
                    strSql.AppendLine("      , MAX(CONVERT(int,IsSplit))");
                    strSql.AppendLine("      , MAX(Customer_id)");
                    strSql.AppendLine("      , MAX(Warehouse_No)");
                    strSql.AppendLine("      , MAX(SaleTypeID)");
                    strSql.AppendLine("      , MAX(Heavy)");
                    strSql.AppendLine("      , MAX(FactPostFee)");
                    strSql.AppendLine("      , MAX(SplitRetailOrderID)");
                    strSql.AppendLine("      , MAX(CheckCustomer_ID)");
                    strSql.AppendLine("      , MAX(CONVERT(int,isFx))");
                    strSql.AppendLine("      , MAX(ScanCustomerID)");
                    // The new header is inserted with IsMerge false. This keeps it out of the step
                    // 3 query, which reads only the rows flagged IsMerge=1 under the new ID.
                    strSql.AppendLine("      , @IsMerge");
                    strSql.AppendLine("      , MAX(VIP)");
                    strSql.AppendLine("      , MAX(BusiManID)");
                    strSql.AppendLine("      , MAX(EExpressType)");
                    strSql.AppendLine("      , MAX(BuyerOpenId)");
                    strSql.AppendLine("      , MAX(ParentEOrderID)");
                    strSql.AppendLine(" FROM KS2_RetailOrder A");
                    // The source orders are those whose RetailOrderID is listed under the same
                    // group ID with Selected=1 in the table built from Tables[1].
                    strSql.AppendLine(" WHERE EXISTS (SELECT 1");
                    strSql.AppendLine("               FROM [" + tableName + "]");
                    strSql.AppendLine("               WHERE ID = @ID");
                    strSql.AppendLine("                   AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                    //自动
                    string strNewRetailOrderID = DatabaseService.NewOrderID(db, conn, trans);
                    // The new order number is taken through the open transaction, and the same
                    // value is used for the header, the goods lines, the merge marking and the
                    // remarks of this group.
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        // @ID is the group key that ties this Tables[0] row to its member orders
                        // in the table.
                        db.AddInParameter(cmd, "ID", DbType.AnsiString, row["ID"]);
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strNewRetailOrderID);


                        // Status, buyer fields, receiver fields and OperatorRemark come from the
                        // chosen group row, not from the source orders.
                        db.AddInParameter(cmd, "OrderStatusID", DbType.Int16, row["OrderStatusID"]);
                        db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, row["BuyerNo"]);
                        db.AddInParameter(cmd, "BuyerAlipayNo", DbType.AnsiString, row["BuyerAlipayNo"]);
                        db.AddInParameter(cmd, "BuyerEmail", DbType.AnsiString, row["BuyerEmail"]);
                        db.AddInParameter(cmd, "BuyerRemark", DbType.AnsiString, row["BuyerRemark"]);
                        db.AddInParameter(cmd, "ReceiverName", DbType.AnsiString, row["ReceiverName"]);
                        db.AddInParameter(cmd, "ReceiverState", DbType.AnsiString, row["ReceiverState"]);
                        db.AddInParameter(cmd, "ReceiverCity", DbType.AnsiString, row["ReceiverCity"]);
                        db.AddInParameter(cmd, "ReceiverDistrict", DbType.AnsiString, row["ReceiverDistrict"]);
                        db.AddInParameter(cmd, "ReceiverStreet", DbType.AnsiString, row["ReceiverStreet"]);
                        db.AddInParameter(cmd, "ReceiverAddress", DbType.AnsiString, row["ReceiverAddress"]);
                        db.AddInParameter(cmd, "ReceiverZip", DbType.AnsiString, row["ReceiverZip"]);
                        db.AddInParameter(cmd, "ReceiverMobile", DbType.AnsiString, row["ReceiverMobile"]);
                        db.AddInParameter(cmd, "ReceiverPhone", DbType.AnsiString, row["ReceiverPhone"]);
                        // These are fixed values for every merged header: NoteTypeID 1,
                        // InvoiceTypeID 0, operator "ToolSYSTEM" and OperatorStatusID 0.
                        db.AddInParameter(cmd, "NoteTypeID", DbType.Int16, 1);
                        db.AddInParameter(cmd, "InvoiceTypeID", DbType.Int16, 0);
                        db.AddInParameter(cmd, "Operator", DbType.AnsiString, "ToolSYSTEM");
                        db.AddInParameter(cmd, "OperatorStatusID", DbType.Int16, 0);
                        db.AddInParameter(cmd, "OperatorRemark", DbType.AnsiString, row["OperatorRemark"]);
                        db.AddInParameter(cmd, "IsMerge", DbType.Boolean, false);

                        // The command must join both the open connection and the transaction, or
                        // it could not see the table and would not be undone on rollback.
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    //2.插入从表
                    strSql.Length = 0;
                    // Copies the goods of all source orders onto the new order, combining
                    // identical lines.
                    strSql.AppendLine("INSERT INTO KS2_RetailOrderGoods");
                    strSql.AppendLine("      ( RetailOrderID");
                    strSql.AppendLine("      , Barcode");
                    strSql.AppendLine("      , Goods_No");
                    strSql.AppendLine("      , ColorID");
                    strSql.AppendLine("      , Long");
                    strSql.AppendLine("      , Size");
                    strSql.AppendLine("      , Quantity");
                    strSql.AppendLine("      , WebGoodsName");
                    strSql.AppendLine("      , SkuPropertiesName");
                    strSql.AppendLine("      , UnitPrice");
                    strSql.AppendLine("      , DiscountPrice");
                    strSql.AppendLine("      , Discount");
                    strSql.AppendLine("      , TotalFee");
                    strSql.AppendLine("      , RefundID");
                    strSql.AppendLine("      , RefundStatus");
	                strSql.AppendLine("      , [RefundAmount]");
	                strSql.AppendLine("      , [RefundApplyTime]");
	                strSql.AppendLine("      , [RefundReason]");
                    strSql.AppendLine("      , [WebBarcodeNum]");
                    strSql.AppendLine("      , [WebGoodsNum]");
                    if (IsExistIsGiftGoods)
                        strSql.AppendLine("      , [IsGiftGoods]");
                    // The IsGiftGoods column is listed only when IsExistIsGiftGoods is true. Its
                    // position must match the select list and GROUP BY below.
                    strSql.AppendLine("      )");
                    strSql.AppendLine(" SELECT @RetailOrderID");
                    strSql.AppendLine("      , Barcode");
                    strSql.AppendLine("      , Goods_No");
                    strSql.AppendLine("      , ColorID");
                    strSql.AppendLine("      , Long");
                    strSql.AppendLine("      , Size");
                    // Quantity and TotalFee are added up within each group of identical lines. For
                    // example, barcode X with quantity 2 and fee 20 in one order, plus the same
                    // barcode with quantity 1 and fee 10 and equal prices in another, gives one
                    // line with quantity 3 and fee 30.
                    strSql.AppendLine("      , SUM(Quantity)");
                    strSql.AppendLine("      , WebGoodsName");
                    strSql.AppendLine("      , SkuPropertiesName");
                    strSql.AppendLine("      , UnitPrice");
                    strSql.AppendLine("      , DiscountPrice");
                    strSql.AppendLine("      , Discount");
                    strSql.AppendLine("      , SUM(TotalFee)");
                    strSql.AppendLine("      , RefundID");
                    strSql.AppendLine("      , RefundStatus");
	                strSql.AppendLine("      , [RefundAmount]");
	                strSql.AppendLine("      , [RefundApplyTime]");
	                strSql.AppendLine("      , [RefundReason]");
                    strSql.AppendLine("      , [WebBarcodeNum]");
                    strSql.AppendLine("      , [WebGoodsNum]");
                    if (IsExistIsGiftGoods)
                        strSql.AppendLine("      , ISNULL([IsGiftGoods],0)");
                    // NULL gift flags are stored as 0, and the GROUP BY uses the same ISNULL
                    // expression, so NULL and 0 lines fall into the same group.
                    strSql.AppendLine(" FROM KS2_RetailOrderGoods A");
                    strSql.AppendLine(" WHERE EXISTS (SELECT 1");
                    strSql.AppendLine("               FROM [" + tableName + "]");
                    strSql.AppendLine("               WHERE ID = @ID");
                    strSql.AppendLine("                   AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                    // Lines are combined only when every listed column matches. Lines with
                    // different prices, discounts or refund data stay separate.
                    strSql.AppendLine(" GROUP BY Barcode, Goods_No, ColorID, Long, Size, WebGoodsName, SkuPropertiesName");
                    strSql.AppendLine("        , UnitPrice, DiscountPrice, Discount,RefundID,RefundStatus,RefundAmount,RefundApplyTime,RefundReason,WebBarcodeNum,WebGoodsNum");
                    if (IsExistIsGiftGoods)
                        strSql.AppendLine("      , ISNULL([IsGiftGoods],0)");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "ID", DbType.AnsiString, row["ID"]);
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strNewRetailOrderID);

                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    //3.更新
                    strSql.Length = 0;
                    // Checks the group before marking its source orders. If no selected source
                    // order exists, or the group ID has one or fewer RetailOrderID rows in the
                    // table (counted over all rows, selected or not), it raises "the number of
                    // merged orders cannot be less than 2".
                    strSql.AppendLine("if EXISTS(");
                    strSql.AppendLine("select 1 from KS2_RetailOrder A");
                    strSql.AppendLine("where 1=1");
                    strSql.AppendLine("and exists (Select 1 from [" + tableName + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                    strSql.AppendLine("and exists (Select 1 from [" + tableName + "] WHERE ID = @ID group by ID  having COUNT(RetailOrderID) > 1)");
                    strSql.AppendLine(") begin");
                    // If none of the selected source orders has an empty MergeRetailOrderID, it
                    // raises "the order has already been merged, please reselect the orders to
                    // merge".
                    strSql.AppendLine(" IF EXISTS(SELECT 1 FROM KS2_RetailOrder A WHERE EXISTS (");
                    strSql.AppendLine(" SELECT 1 FROM [" + tableName + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                    strSql.AppendLine("     AND (A.MergeRetailOrderID is null or A.MergeRetailOrderID = ''))");

                    strSql.AppendLine(" BEGIN");
                    // If any selected source order has OperatorStatusID other than 0, or is
                    // already split or merged, it raises an error saying such orders are not
                    // allowed to be merged. Each RAISERROR here uses severity 16.
                    strSql.AppendLine("         IF EXISTS(SELECT 1 FROM KS2_RetailOrder A WHERE EXISTS (");
                    strSql.AppendLine("         SELECT 1 FROM [" + tableName + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                    strSql.AppendLine("         AND ( A.OperatorStatusID!=0  OR ISNULL( A.IsSplit,0)=1 OR ISNULL( A.IsMerge,0)=1 ))");
                    strSql.AppendLine("         BEGIN");
                    strSql.AppendLine("             Raiserror('合并订单中存在【订单状态】不为【未处理】，或者存在【已拆分】、【已合并】订单，不允许合并！',16,-1)");
                    strSql.AppendLine("         END");

                    strSql.AppendLine("         BEGIN");
                    // Points each selected source order at the new order through
                    // MergeRetailOrderID and sets IsMerge to 1.
                    strSql.AppendLine("             UPDATE KS2_RetailOrder SET MergeRetailOrderID = @MergeRetailOrderID,IsMerge=@IsMerge");
                    strSql.AppendLine("             FROM KS2_RetailOrder A");
                    strSql.AppendLine("             WHERE EXISTS (SELECT 1 FROM [" + tableName + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");

                    // Returns the source orders now linked to the new ID. The loop below reads
                    // their numbers for the remarks.
                    strSql.AppendLine("             SELECT RetailOrderID,EOrderID FROM KS2_RetailOrder WHERE MergeRetailOrderID = @MergeRetailOrderID AND IsMerge=@IsMerge ");
                    strSql.AppendLine("         END");
                    strSql.AppendLine(" END");
                    strSql.AppendLine(" ELSE");
                    strSql.AppendLine(" BEGIN");
                    strSql.AppendLine("         Raiserror('订单已经被合并了，请重新选择需要合并的订单！',16,-1)");
                    strSql.AppendLine(" END");

                    strSql.AppendLine("end");
                    strSql.AppendLine("else");
                    strSql.AppendLine("begin");
                    strSql.AppendLine("         Raiserror('合并订单数量不能小于2！',16,-1)");
                    strSql.AppendLine("end");
                    DataSet dsResult;
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ID", DbType.AnsiString, row["ID"]);
                        db.AddInParameter(cmd, "MergeRetailOrderID", DbType.AnsiString, strNewRetailOrderID);
                        db.AddInParameter(cmd, "IsMerge", DbType.Boolean, true);
                        // Unlike the other commands, the transaction is handed to
                        // Tool.ExecuteQueryForLog rather than set on the command here, and the
                        // result rows come back as a DataSet.
                        dsResult = Tool.ExecuteQueryForLog(db, cmd, trans);
                    }
                    string strRetailOrderID = "";
                    string strEOrderID = "";
                    // Builds comma-prefixed lists of source retail order numbers and source
                    // EOrderIDs. Blank and NULL values are skipped, and so is any value already
                    // contained in the list built so far. For example, rows (R1, E1) and (R2, E2)
                    // give ",R1,R2" and ",E1,E2".
                    foreach (DataRow dr in dsResult.Tables[0].Rows)
                    {
                        string str_SubRetailOrderID = dr["RetailOrderID"] is DBNull ? "" : dr["RetailOrderID"].ToString();
                        string str_EOrderID = dr["EOrderID"] is DBNull ? "" : dr["EOrderID"].ToString();
                        if (str_SubRetailOrderID.Trim() != "" && !strRetailOrderID.Contains(str_SubRetailOrderID))
                            strRetailOrderID = strRetailOrderID + "," + dr["RetailOrderID"]?.ToString();
                        if (str_EOrderID.Trim() != "" && !strEOrderID.Contains(str_EOrderID))
                            strEOrderID = strEOrderID + "," + dr["EOrderID"]?.ToString();
                    }
                    // Substring(1) drops the leading comma, so the remark reads "merged order,
                    // child retail order numbers: [R1,R2]". It is written for the new order with
                    // userNo and the value 1 through RetailOrderRemarkLog on the same connection
                    // and transaction.
                    if (strRetailOrderID != "")
                    {
                        RetailOrderRemarkLog(conn, trans, strNewRetailOrderID, "合并订单，子订单零售单号：[" + strRetailOrderID.Substring(1) + "]", userNo, 1);
                    }

                    // Skipped when no source order had an EOrderID, so the new order's remark
                    // stays as copied from the group row.
                    if (!string.IsNullOrEmpty(strEOrderID))
                    {
                        // Puts "sub-order:" and the EOrderID list plus a period in front of the
                        // new order's existing OperatorRemark. A NULL remark is treated as empty,
                        // so E1,E2 with remark "x" gives "子订单：E1,E2.x".
                        string StrSql = "Update KS2_RetailOrder  set OperatorRemark ='子订单：'+@SubEOrderID+'.'+isNull(OperatorRemark,'') where RetailOrderID=@RetailOrderID";
                        using (cmd = db.GetSqlStringCommand(StrSql))   //更新主订单为主合并信息
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "SubEOrderID", DbType.AnsiString, strEOrderID.Substring(1));
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strNewRetailOrderID);
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Collects the new IDs with a trailing comma, e.g. "N1,N2,", which the return
                    // statement trims to "N1,N2".
                    retailOrderId = retailOrderId + strNewRetailOrderID + ",";
                }
                // The commit comes only after the loop, so all groups are saved together or not at
                // all.
                trans.Commit();
                return retailOrderId.Trim(',');
            }
            catch (Exception ex)
            {
                // The log entry carries the SQL text built last, which belongs to the step that
                // failed or to the most recent statement before it.
                Log.SaveLog("KS2_RetailOrderProcess(Merge)", ex, strSql.ToString());
                if (trans != null)
                {
                    // trans is still null when the failure happens before BeginTransaction, e.g.
                    // while opening the connection or building the table. In that case there is
                    // nothing to roll back.
                    trans.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    // Closing here also happens after a commit or a rethrow, ending the session
                    // that owns the table built from Tables[1].
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the comma-joined new order IDs produced by the overload, with leading and
        /// trailing commas trimmed. The connection, table and transaction are set up here the same
        /// way as in Merge; commit, rollback and closing the connection also happen here, not in
        /// the overload.
        /// </summary>
        private string MergeNew(DataSet dsMergeData, string userNo, bool IsExistIsGiftGoods)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DbConnection conn = null;
            DbTransaction trans = null;

            try
            {
                conn = db.CreateConnection();
                conn.Open();
                // The table name is passed to the overload, which refers to it by name in SQL on
                // this same connection.
                string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsMergeData.Tables[1]);
                trans = conn.BeginTransaction();
                // The overload receives this method's StringBuilder, so the SQL it last built is
                // what the catch block writes to the log.
                string strNewRetailOrderId = MergeNew(strSql, db, conn, trans, dsMergeData, userNo, IsExistIsGiftGoods, tableName);
                trans.Commit();
                // The commit comes before the return, so the returned IDs are only handed back
                // once their rows are saved.
                return strNewRetailOrderId.Trim(',');
            }
            catch (Exception ex)
            {
                // The log entry uses the same source label as Merge, so entries from both methods
                // look alike in the log.
                Log.SaveLog("KS2_RetailOrderProcess(Merge)", ex, strSql.ToString());
                if (trans != null)
                {
                    trans.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    // The connection is closed whether the merge committed or failed.
                    conn.Close();
                }
            }
        }
    }

}
