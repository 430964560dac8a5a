/*
 * Merges groups of selected retail orders into new orders, inside a connection and transaction
 * supplied by the caller. MergeNew walks each selected group row in the first table of the merge
 * data set and gathers online order numbers, parent order numbers and outside order numbers from
 * the matching selected rows in the second table. It then runs four SQL steps in a fixed order:
 * insert one new header aggregated from the source orders, copy their goods lines into it with
 * quantities summed, check the sources and mark them as merged, and rewrite the new order's
 * remarks from the sources. The source orders are found through the work table named by
 * retailOrderTable, keyed by the group ID and its Selected flag. The method returns the new order
 * numbers joined with commas, and RetailOrderRemarkLog forwards to a wider overload.
 */
using Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using DatabaseExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 合并成新单据
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="dsMergeData"></param>
        /// <returns></returns>
        private string MergeNew(StringBuilder sb, Database db, DbConnection conn, DbTransaction trans, DataSet dsMergeData, string userNo, bool IsExistIsGiftGoods, string retailOrderTable)
        {
            // MergeNew builds one new order per selected row of dsMergeData.Tables[0]. That row's
            // ID links it to its source orders, both in dsMergeData.Tables[1] and in the
            // retailOrderTable work table, and its own buyer, receiver and encrypted columns
            // become the new header's values. The shared StringBuilder sb is cleared and refilled
            // before each SQL statement, so its earlier contents are discarded. IsExistIsGiftGoods
            // decides whether the IsGiftGoods column takes part in the goods copy, and userNo is
            // passed on to the remark log.
            DbCommand cmd;
            string result = "";

            // The table name is pasted into the SQL inside square brackets, so each closing
            // bracket is doubled to keep it inside the bracketed identifier, and a null name
            // becomes an empty string. Example: a name a]b becomes a]]b and is written as [a]]b].
            retailOrderTable = (retailOrderTable ?? string.Empty).Replace("]", "]]");

            // When the option KS_FenXiaoManIsDiffNotAllowedMerge reads exactly "1", the FenXiaoMan
            // and SecondFenXiaoMan columns are added to both the column list and the select list
            // of the header insert. Any other value leaves them out.
            var isFenXiaoManIsDiffNotAllowedMerge = _dalKS2_Options.GetOptionsData("KS_FenXiaoManIsDiffNotAllowedMerge") == "1";

            // Each selected group produces one new order. If no row has Selected equal to 1, the
            // loop body never runs and the method returns an empty string.
            foreach (DataRow dr in dsMergeData.Tables[0].Select("Selected=1"))
            {

                // These accumulators are declared inside the loop, so numbers gathered for one
                // group never carry over into the next.
                string EOrderIDs = string.Empty;
                string EOrderID = string.Empty;
                string mergedsn = string.Empty;
                // MergedCode comes from the group row, trimmed, and is stored as it is on the new
                // header.
                string mergedcode = CommonExtend.ConvertService.ConvertToString(dr["MergedCode"]).Trim();

                //子订单父订单
                string parentEOrderID = string.Empty;
                string ParentEOrderIDs = string.Empty;

                string parentEOrderID2 = string.Empty;
                List<string> outOrderNos = new List<string>();
                string outOrderNo = string.Empty;


                // Collects this group's source rows from the second table. The filter expression
                // puts the group ID inside quotes, so IDs are compared as text.
                foreach (DataRow drr in dsMergeData.Tables[1].Select(string.Format("Selected = 1 AND ID = '{0}' ", dr["ID"])))
                {
                    EOrderID = CommonExtend.ConvertService.ConvertToString(drr["EOrderID"]);
                    // Blank online order numbers are skipped, and a number is appended only when
                    // the accumulated text does not already contain it. The result keeps a leading
                    // comma: E1 then E2 gives ",E1,E2".
                    if (EOrderID.Trim() != "")
                        if (!EOrderIDs.Contains(EOrderID)) EOrderIDs = EOrderIDs + "," + EOrderID;

                    //父订单单号
                    parentEOrderID = CommonExtend.ConvertService.ConvertToString(drr["ParentEOrderID"]).Trim();
                    // Parent order numbers are gathered the same way, with a leading comma that is
                    // removed further down.
                    if (parentEOrderID.Length > 0)
                        if (!ParentEOrderIDs.Contains(parentEOrderID)) ParentEOrderIDs = ParentEOrderIDs + "," + parentEOrderID;

                    //外部订单号
                    outOrderNos.AddRange(CommonExtend.ConvertService.ConvertToString(drr["OutOrderNo"]).Trim().Split(','));
                }

                // Because EOrderIDs starts with a comma, element 0 of the split is empty and
                // element 1 is the first online order number found. For ",E1,E2" the merged serial
                // number is E1. With no online numbers the serial number stays empty.
                if (!string.IsNullOrWhiteSpace(EOrderIDs))
                {
                    mergedsn = CommonExtend.ConvertService.ConvertToString(EOrderIDs.Split(',')[1]);
                }

                //拼接父订单
                if (!string.IsNullOrWhiteSpace(ParentEOrderIDs))
                    parentEOrderID2 = ParentEOrderIDs.Substring(1);

                //拼接外部订单号
                outOrderNo = string.Join(",", outOrderNos.Distinct());

                #region 插入新表

                // Header insert: a single INSERT ... SELECT over all source orders of the group.
                // The select uses only aggregates and parameters with no GROUP BY, so it yields
                // one row. Amounts are summed, most other columns take MAX or MIN across the
                // sources, and buyer, receiver and encrypted values come from the group row. The
                // column list and the select list are matched by position, so a column added to
                // one must be added to the other at the same place.
                sb.Length = 0;
                sb.AppendLine("INSERT INTO KS2_RetailOrder");
                sb.AppendLine("       (RetailOrderID");
                sb.AppendLine("      , RetailOrderDate");
                sb.AppendLine("      , Manual_ID");
                sb.AppendLine("      , PlatformID");
                sb.AppendLine("      , MergeRetailOrderID");
                sb.AppendLine("      , EOrderID");//合并后线上单号改为空
                sb.AppendLine("      , OrderStatusID");
                sb.AppendLine("      , KSCustomer_ID");
                sb.AppendLine("      , SellerWarehouseAddress");
                sb.AppendLine("      , SellerAlipayNo");
                sb.AppendLine("      , SellerRemark");
                sb.AppendLine("      , BuyerNo");
                sb.AppendLine("      , BuyerAlipayNo");
                sb.AppendLine("      , BuyerEmail");
                sb.AppendLine("      , BuyerRemark");
                sb.AppendLine("      , PaymentAmount");
                sb.AppendLine("      , PaymentTypeID");
                sb.AppendLine("      , AlipayTradeNo");
                sb.AppendLine("      , PostFee");
                sb.AppendLine("      , PayTime");
                sb.AppendLine("      , ReceiverName");
                sb.AppendLine("      , ReceiverState");
                sb.AppendLine("      , ReceiverCity");
                sb.AppendLine("      , ReceiverDistrict");
                sb.AppendLine("      , ReceiverStreet");
                sb.AppendLine("      , ReceiverAddress");
                sb.AppendLine("      , ReceiverZip");
                sb.AppendLine("      , ReceiverMobile");
                sb.AppendLine("      , ReceiverPhone");
                sb.AppendLine("      , SellerFlag");
                sb.AppendLine("      , SendTime");
                sb.AppendLine("      , NoteTypeID");
                sb.AppendLine("      , InvoiceTypeID");
                sb.AppendLine("      , InvoiceTitle");
                sb.AppendLine("      , InvoiceContent");
                sb.AppendLine("      , IsPaymentReceived");
                sb.AppendLine("      , ConfimTime");
                sb.AppendLine("      , Modi_Date");
                sb.AppendLine("      , Operator");
                sb.AppendLine("      , OperatorStatusID");
                sb.AppendLine("      , OperatorRemark");
                sb.AppendLine("      , PrintOperator");
                sb.AppendLine("      , IsAutoPosted");
                sb.AppendLine("      , IsLock");
                sb.AppendLine("      , ExpressNo");
                sb.AppendLine("      , LogisticsID");
                sb.AppendLine("      , IsSplit");
                sb.AppendLine("      , Customer_id");
                sb.AppendLine("      , Warehouse_No");
                sb.AppendLine("      , SaleTypeID");
                sb.AppendLine("      , Heavy");
                sb.AppendLine("      , FactPostFee");
                sb.AppendLine("      , SplitRetailOrderID");
                sb.AppendLine("      , CheckCustomer_ID");
                sb.AppendLine("      , IsFx");
                sb.AppendLine("      , ScanCustomerID");
                sb.AppendLine("      , IsMerge");
                sb.AppendLine("      , VIP");
                sb.AppendLine("      , BusiManID");
                sb.AppendLine("      , EExpressType");
                sb.AppendLine("      , OnlineArea_ID");
                sb.AppendLine("    , [ReceiverMobileEncrypt]");
                sb.AppendLine("    , [ReceiverMobileStringIndex]");
                sb.AppendLine("    , [ReceiverPhoneEncrypt]");
                sb.AppendLine("    , [ReceiverPhoneStringIndex]");
                sb.AppendLine("    , [ReceiverAddressEncrypt]");
                sb.AppendLine("    , [ReceiverNameEncrypt]");
                sb.AppendLine("    , [ReceiverNameStringIndex]");
                sb.AppendLine("    , [ReceiverAddressStringIndex]");
                sb.AppendLine("    , [OrderType]");
                sb.AppendLine("    , [Integral_Money]");
                sb.AppendLine("    , [Bouns_Money]");
                sb.AppendLine("    , [BuyerNoEncrypt]");
                sb.AppendLine("    , [BuyerNoStringIndex]");
                sb.AppendLine("    , [BuyerAlipayNoEncrypt]");
                sb.AppendLine("    , [BuyerAlipayNoStringIndex]");
                sb.AppendLine("    , [BuyerEmailEncrypt]");
                sb.AppendLine("    , [BuyerEmailStringIndex]");
                sb.AppendLine("    , [VerificationCode]");
                sb.AppendLine("    ,[OAID],[SendLimitDate]");
                sb.AppendLine("    ,[IsJitx],[WarehouseCode],[MergedSn],[MergedCode]");
                sb.AppendLine("    ,[DeliveryMode]");
                sb.AppendLine("    ,[BuyerOpenId]");
                sb.AppendLine("    , ParentEOrderID");
                sb.AppendLine("      , IsRestore"); //还原类型
                sb.AppendLine("      , LastSortingStockID");
                // This block and its twin in the select list must stay under the same condition,
                // or the column counts of the insert no longer match.
                if (isFenXiaoManIsDiffNotAllowedMerge)
                {
                    sb.AppendLine("     , FenXiaoMan");
                    sb.AppendLine("     , SecondFenXiaoMan");
                }
                sb.AppendLine("    ,[PriorityDelivery]");
                sb.AppendLine("    ,[QualityCheckFlag]");
                sb.AppendLine("    ,[PackingRequirement]");
                sb.AppendLine("    , [DeliveryToDoor]");
                sb.AppendLine("    , [IsManual]");
                sb.AppendLine("    , [Entrance]");
                sb.AppendLine("    , [OutOrderNo]");
                sb.AppendLine("    , [OutWaybillOrderCode]");
                sb.AppendLine("    , [OutAppId]");
                sb.AppendLine("     , RemoteServiceType ");
                sb.AppendLine("     , ThirdParty_WarehouseCode");
                sb.AppendLine("     , LogisticsProductCode");
                sb.AppendLine("      )");
                // The new order number is a parameter, so every source maps to the same key.
                // DISTINCT has nothing to remove here, since the aggregate query returns a single
                // row.
                sb.AppendLine(" SELECT Distinct @RetailOrderID");
                sb.AppendLine("      , GETDATE()");
                sb.AppendLine("      , MAX(Manual_ID)");
                sb.AppendLine("      , MIN(PlatformID)");
                sb.AppendLine("      , MAX(MergeRetailOrderID)");
                // The new order's online order number is written as an empty string. The first
                // online number found for the group is kept separately in MergedSn.
                sb.AppendLine("      , ''");
                sb.AppendLine("      , @OrderStatusID");
                sb.AppendLine("      , MIN(KSCustomer_ID)");
                sb.AppendLine("      , MAX(SellerWarehouseAddress)");
                sb.AppendLine("      , MAX(SellerAlipayNo)");
                sb.AppendLine("      , MAX(SellerRemark)");
                // Buyer and receiver fields are taken from the group row rather than aggregated,
                // so the group row decides which contact and address the merged order carries.
                sb.AppendLine("      , @BuyerNo");
                sb.AppendLine("      , @BuyerAlipayNo");
                sb.AppendLine("      , @BuyerEmail");
                sb.AppendLine("      , @BuyerRemark");
                // Payment amount, post fee, points money and bonus money are summed across the
                // sources, with a NULL post fee counted as 0. Example: two orders paying 30 and 45
                // give a new order paying 75.
                sb.AppendLine("      , SUM(PaymentAmount)");
                sb.AppendLine("      , MIN(PaymentTypeID)");
                sb.AppendLine("      , MAX(AlipayTradeNo)");
                sb.AppendLine("      , SUM(ISNULL(PostFee, 0))");
                sb.AppendLine("      , MAX(PayTime)");
                sb.AppendLine("      , @ReceiverName");
                sb.AppendLine("      , @ReceiverState");
                sb.AppendLine("      , @ReceiverCity");
                sb.AppendLine("      , @ReceiverDistrict");
                sb.AppendLine("      , @ReceiverStreet");
                sb.AppendLine("      , @ReceiverAddress");
                sb.AppendLine("      , @ReceiverZip");
                sb.AppendLine("      , @ReceiverMobile");
                sb.AppendLine("      , @ReceiverPhone");
                sb.AppendLine("      , MAX(SellerFlag)");
                sb.AppendLine("      , MAX(SendTime)");
                sb.AppendLine("      , @NoteTypeID");
                sb.AppendLine("      , @InvoiceTypeID");
                sb.AppendLine("      , MAX(InvoiceTitle)");
                sb.AppendLine("      , MAX(InvoiceContent)");
                // Bit columns are converted to int before MAX because SQL Server's MAX does not
                // accept the bit type. The result is 1 if any source has the flag set.
                sb.AppendLine("      , MAX(CONVERT(int,IsPaymentReceived))");
                sb.AppendLine("      , MAX(ConfimTime)");
                sb.AppendLine("      , GETDATE()");
                sb.AppendLine("      , @Operator");
                sb.AppendLine("      , @OperatorStatusID");
                sb.AppendLine("      , @OperatorRemark");
                sb.AppendLine("      , MAX(PrintOperator)");
                sb.AppendLine("      , MAX(CONVERT(int,IsAutoPosted))");
                sb.AppendLine("      , MAX(CONVERT(int,IsLock))");
                sb.AppendLine("      , MAX(ExpressNo)");
                sb.AppendLine("      , MAX(LogisticsID)");
                sb.AppendLine("      , MAX(CONVERT(int,IsSplit))");
                sb.AppendLine("      , MAX(Customer_id)");
                sb.AppendLine("      , MAX(Warehouse_No)");
                sb.AppendLine("      , MAX(SaleTypeID)");
                sb.AppendLine("      , MAX(Heavy)");
                sb.AppendLine("      , MAX(FactPostFee)");
                sb.AppendLine("      , MAX(SplitRetailOrderID)");
                sb.AppendLine("      , MAX(CheckCustomer_ID)");
                sb.AppendLine("      , MAX(CONVERT(int,isFx))");
                sb.AppendLine("      , MAX(ScanCustomerID)");
                sb.AppendLine("      , @IsMerge");
                sb.AppendLine("      , MAX(VIP)");
                sb.AppendLine("      , MAX(BusiManID)");
                sb.AppendLine("      , MAX(EExpressType)");
                sb.AppendLine("      , MAX(OnlineArea_ID)");
                sb.AppendLine("    , @ReceiverMobileEncrypt");
                sb.AppendLine("    , @ReceiverMobileStringIndex");
                sb.AppendLine("    , @ReceiverPhoneEncrypt");
                sb.AppendLine("    , @ReceiverPhoneStringIndex");
                sb.AppendLine("    , @ReceiverAddressEncrypt");
                sb.AppendLine("    , @ReceiverNameEncrypt");
                sb.AppendLine("    , @ReceiverNameStringIndex");
                sb.AppendLine("    , @ReceiverAddressStringIndex");
                sb.AppendLine("    , MAX(OrderType)");
                sb.AppendLine("    , SUM([Integral_Money])");
                sb.AppendLine("    , SUM([Bouns_Money])");
                sb.AppendLine("      , @BuyerNoEncrypt");
                sb.AppendLine("      , @BuyerNoStringIndex");
                sb.AppendLine("      , @BuyerAlipayNoEncrypt");
                sb.AppendLine("      , @BuyerAlipayNoStringIndex");
                sb.AppendLine("      , @BuyerEmailEncrypt");
                sb.AppendLine("      , @BuyerEmailStringIndex");
                sb.AppendLine("      ,Max(A.VerificationCode)");
                sb.AppendLine("      ,MAX(A.OAID),MIN(SendLimitDate)");
                // IsJitx, and IsManual further down, take MIN, so the flag is 1 on the new order
                // only when every non-null source value is 1. MergedSn and MergedCode come from
                // the values built before the insert.
                sb.AppendLine("      , MIN(CONVERT(int, IsJitx)), MIN(WarehouseCode), @MergedSn, @MergedCode");
                sb.AppendLine("      ,MIN([DeliveryMode])");
                sb.AppendLine("      ,Max(A.BuyerOpenId)");
                sb.AppendLine("      , @ParentEOrderID ");
                sb.AppendLine("      , MAX(CONVERT(int,IsRestore))");
                sb.AppendLine("      ,Max(A.LastSortingStockID)");
                if (isFenXiaoManIsDiffNotAllowedMerge)
                {
                    sb.AppendLine("     , MAX([FenXiaoMan])");
                    sb.AppendLine("     , MAX([SecondFenXiaoMan])");
                }
                sb.AppendLine("      ,MAX(CONVERT(INT, A.[PriorityDelivery]))");
                sb.AppendLine("      ,MAX(CONVERT(INT, A.[QualityCheckFlag]))");
                sb.AppendLine("      , @PackingRequirement");
                sb.AppendLine("      , MAX(CONVERT(INT, A.[DeliveryToDoor]))");
                sb.AppendLine("      , MIN(CONVERT(INT, A.[IsManual]))");
                sb.AppendLine("      , MAX([Entrance])");
                // OutOrderNo receives the de-duplicated list built above, while
                // OutWaybillOrderCode and OutAppId are set to empty strings.
                sb.AppendLine("      , @OutOrderNo");
                sb.AppendLine("      , ''");
                sb.AppendLine("      , ''");
                sb.AppendLine("      , MAX(RemoteServiceType) ");
                sb.AppendLine("      , MAX(A.ThirdParty_WarehouseCode)");
                sb.AppendLine("      , MAX(A.LogisticsProductCode)");
                sb.AppendLine(" FROM KS2_RetailOrder A");
                // Source orders are those whose RetailOrderID appears in the work table under this
                // group ID with Selected = 1. The same predicate is repeated in the goods copy and
                // in the merge batch, so all three steps act on the same set of orders.
                sb.AppendLine(" WHERE EXISTS (SELECT 1");
                sb.AppendLine("               FROM [" + retailOrderTable + "]");
                sb.AppendLine("               WHERE ID = @ID");
                sb.AppendLine("                   AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");

                // One new order number is generated per group. It is reused as the header key, the
                // goods key and the MergeRetailOrderID written onto the sources.
                string newRetailOrderID = DatabaseService.NewOrderID();
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // Parameters are bound by name, so their order here need not follow the SQL
                    // text, but every @name in the SQL needs a matching parameter.
                    db.AddInParameter(cmd, "ID", DbType.AnsiString, dr["ID"]);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, newRetailOrderID);//生成的新单订单号
                    db.AddInParameter(cmd, "OrderStatusID", DbType.Int16, dr["OrderStatusID"]);
                    db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, dr["BuyerNo"]);
                    db.AddInParameter(cmd, "BuyerAlipayNo", DbType.AnsiString, dr["BuyerAlipayNo"]);
                    db.AddInParameter(cmd, "BuyerEmail", DbType.AnsiString, dr["BuyerEmail"]);
                    db.AddInParameter(cmd, "BuyerRemark", DbType.AnsiString, dr["BuyerRemark"]);
                    db.AddInParameter(cmd, "ReceiverName", DbType.AnsiString, dr["ReceiverName"]);
                    db.AddInParameter(cmd, "ReceiverState", DbType.AnsiString, dr["ReceiverState"]);
                    db.AddInParameter(cmd, "ReceiverCity", DbType.AnsiString, dr["ReceiverCity"]);
                    db.AddInParameter(cmd, "ReceiverDistrict", DbType.AnsiString, dr["ReceiverDistrict"]);
                    db.AddInParameter(cmd, "ReceiverStreet", DbType.AnsiString, dr["ReceiverStreet"]);
                    db.AddInParameter(cmd, "ReceiverAddress", DbType.AnsiString, dr["ReceiverAddress"]);
                    db.AddInParameter(cmd, "ReceiverZip", DbType.AnsiString, dr["ReceiverZip"]);
                    db.AddInParameter(cmd, "ReceiverMobile", DbType.AnsiString, dr["ReceiverMobile"]);
                    db.AddInParameter(cmd, "ReceiverPhone", DbType.AnsiString, dr["ReceiverPhone"]);
                    db.AddInParameter(cmd, "ReceiverMobileEncrypt", DbType.AnsiString, dr["ReceiverMobileEncrypt"]);
                    db.AddInParameter(cmd, "ReceiverPhoneStringIndex", DbType.AnsiString, dr["ReceiverPhoneStringIndex"] );
                    db.AddInParameter(cmd, "ReceiverAddressEncrypt", DbType.AnsiString, dr["ReceiverAddressEncrypt"]);
                    db.AddInParameter(cmd, "ReceiverNameEncrypt", DbType.AnsiString, dr["ReceiverNameEncrypt"]);
                    db.AddInParameter(cmd, "ReceiverNameStringIndex", DbType.AnsiString, dr["ReceiverNameStringIndex"]);
                    db.AddInParameter(cmd, "ReceiverPhoneEncrypt", DbType.AnsiString, dr["ReceiverPhoneEncrypt"]);
                    db.AddInParameter(cmd, "ReceiverMobileStringIndex", DbType.AnsiString, dr["ReceiverMobileStringIndex"]);
                    // The new header gets fixed values: note type 1, invoice type 0, operator
                    // ToolSYSTEM, operator status 0 and IsMerge false. Only the source orders get
                    // the merged flag, in the third step.
                    db.AddInParameter(cmd, "NoteTypeID", DbType.Int16, 1); // 1:线上订单，2：自营零售，3: 外部订单
                    db.AddInParameter(cmd, "InvoiceTypeID", DbType.Int16, 0);//论如无发票
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, "ToolSYSTEM");
                    db.AddInParameter(cmd, "OperatorStatusID", DbType.Int16, 0);
                    db.AddInParameter(cmd, "OperatorRemark", DbType.AnsiString, dr["OperatorRemark"]);
                    db.AddInParameter(cmd, "IsMerge", DbType.Boolean, false);
                    db.AddInParameter(cmd, "ReceiverAddressStringIndex", DbType.AnsiString, dr["ReceiverAddressStringIndex"]);
                    db.AddInParameter(cmd, "BuyerNoEncrypt", DbType.AnsiString, dr["BuyerNoEncrypt"]);
                    db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, dr["BuyerNoStringIndex"]);
                    db.AddInParameter(cmd, "BuyerAlipayNoEncrypt", DbType.AnsiString, dr["BuyerAlipayNoEncrypt"]);
                    db.AddInParameter(cmd, "BuyerAlipayNoStringIndex", DbType.AnsiString, dr["BuyerAlipayNoStringIndex"]);
                    db.AddInParameter(cmd, "BuyerEmailEncrypt", DbType.AnsiString, dr["BuyerEmailEncrypt"]);
                    db.AddInParameter(cmd, "BuyerEmailStringIndex", DbType.AnsiString, dr["BuyerEmailStringIndex"]);
                    // MergedSn is the first online order number found for the group, or empty if
                    // there is none.
                    db.AddInParameter(cmd, "MergedSn", DbType.AnsiString, mergedsn);
                    db.AddInParameter(cmd, "MergedCode", DbType.AnsiString, mergedcode);

                    db.AddInParameter(cmd, "ParentEOrderID", DbType.AnsiString, parentEOrderID2);

                    db.AddInParameter(cmd, "PackingRequirement", DbType.AnsiString, dr["PackingRequirement"]);

                    //外部订单号
                    db.AddInParameter(cmd, "OutOrderNo", DbType.AnsiString, outOrderNo);

                    // Each command is attached to the caller's connection and transaction, so all
                    // statements for all groups commit or roll back together under the caller's
                    // control.
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion


                #region 所有订单商品汇总到新单中

                // Goods copy: every goods line of the source orders is inserted under the new
                // order number, with identical lines merged by GROUP BY. Example: two sources each
                // holding barcode X with quantity 1 and total fee 50, and all grouped columns
                // equal, become one line with quantity 2 and total fee 100. Lines that differ in
                // any grouped column, such as unit price or refund status, stay separate.
                sb.Length = 0;
                sb.AppendLine("INSERT INTO KS2_RetailOrderGoods");
                sb.AppendLine("      ( RetailOrderID");
                sb.AppendLine("      , EOrderGoodsID");
                sb.AppendLine("      , Barcode");
                sb.AppendLine("      , Goods_No");
                sb.AppendLine("      , ColorID");
                sb.AppendLine("      , Long");
                sb.AppendLine("      , Size");
                sb.AppendLine("      , Quantity");
                sb.AppendLine("      , WebGoodsName");
                sb.AppendLine("      , SkuPropertiesName");
                sb.AppendLine("      , UnitPrice");
                sb.AppendLine("      , DiscountPrice");
                sb.AppendLine("      , Discount");
                sb.AppendLine("      , TotalFee");
                sb.AppendLine("      , RefundID");
                sb.AppendLine("      , RefundStatus");
                sb.AppendLine("      , [RefundAmount]");
                sb.AppendLine("      , [RefundApplyTime]");
                sb.AppendLine("      , [RefundReason]");
                sb.AppendLine("      , [WebBarcodeNum]");
                sb.AppendLine("      , [WebGoodsNum]");
                sb.AppendLine("      , SFFreeDelivery");
                // When IsExistIsGiftGoods is true, IsGiftGoods appears in three places: the column
                // list, the select list and the GROUP BY. All three must change together, and the
                // select list and GROUP BY both use ISNULL(...,0) so their expressions match.
                if (IsExistIsGiftGoods)
                    sb.AppendLine("      , [IsGiftGoods]");
                sb.AppendLine("      )");
                sb.AppendLine(" SELECT @RetailOrderID");
                sb.AppendLine("      , EOrderGoodsID");
                sb.AppendLine("      , Barcode");
                sb.AppendLine("      , Goods_No");
                sb.AppendLine("      , ColorID");
                sb.AppendLine("      , Long");
                sb.AppendLine("      , Size");
                // Only Quantity and TotalFee are summed. The other copied values are grouping
                // keys, so they are identical across the lines merged into one row.
                sb.AppendLine("      , SUM(Quantity)");
                sb.AppendLine("      , WebGoodsName");
                sb.AppendLine("      , SkuPropertiesName");
                sb.AppendLine("      , UnitPrice");
                sb.AppendLine("      , DiscountPrice");
                sb.AppendLine("      , Discount");
                sb.AppendLine("      , SUM(TotalFee)");
                sb.AppendLine("      , RefundID");
                sb.AppendLine("      , RefundStatus");
                sb.AppendLine("      , [RefundAmount]");
                sb.AppendLine("      , [RefundApplyTime]");
                sb.AppendLine("      , [RefundReason]");
                sb.AppendLine("      , [WebBarcodeNum]");
                sb.AppendLine("      , [WebGoodsNum]");
                // SFFreeDelivery is also a grouping key, so MAX here returns that line's value
                // converted to int.
                sb.AppendLine("      , MAX(CONVERT(INT, SFFreeDelivery))");
                if (IsExistIsGiftGoods)
                    sb.AppendLine("      , ISNULL([IsGiftGoods],0)");
                sb.AppendLine(" FROM KS2_RetailOrderGoods A");
                sb.AppendLine(" WHERE EXISTS (SELECT 1");
                sb.AppendLine("               FROM [" + retailOrderTable + "]");
                sb.AppendLine("               WHERE ID = @ID");
                sb.AppendLine("                   AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");

                sb.AppendLine(" GROUP BY EOrderGoodsID,Barcode, Goods_No, ColorID, Long, Size, WebGoodsName, SkuPropertiesName");
                sb.AppendLine("        , UnitPrice, DiscountPrice, Discount,RefundID,RefundStatus,RefundAmount,RefundApplyTime,RefundReason");
                if (IsExistIsGiftGoods)
                    sb.AppendLine("      , ISNULL([IsGiftGoods],0)");
                sb.AppendLine(",[WebBarcodeNum],[WebGoodsNum]");
                sb.AppendLine(",SFFreeDelivery");


                // Uses the same group ID and new order number as the header insert.
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "ID", DbType.AnsiString, dr["ID"]);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, newRetailOrderID);

                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 被合并单据，更新单据头上的合并单号字段，并查询出合并后的RetailOrderID
                // Merge step: one T-SQL batch that checks the group and then stamps the sources
                // with the new order number. It raises a severity 16 error in three cases: the
                // group has fewer than two selected orders; none of the selected sources has an
                // empty MergeRetailOrderID; or any source has a non-zero operator status or is
                // flagged as split or merged.
                sb.Length = 0;

                #region 修改
                //if 单据数量大于1
                //否则事务的记录的财务帐也会插入
                //并且不允许已经合并过的单子再进行合并
                sb.AppendLine("if EXISTS(");
                // Outer test: the group must match at least one existing order and have more than
                // one selected work-table row. A single selected order goes to the final else
                // branch.
                sb.AppendLine("select 1 from KS2_RetailOrder A");
                sb.AppendLine("where 1=1");
                sb.AppendLine("and exists (Select 1 from [" + retailOrderTable + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                sb.AppendLine("and exists (Select 1 from [" + retailOrderTable + "] WHERE ID = @ID AND [Selected]=1 group by ID  having COUNT(RetailOrderID) > 1)");
                sb.AppendLine(") begin");

                // Goes on when at least one selected source has no MergeRetailOrderID yet, meaning
                // NULL or empty. Otherwise the orders count as already merged.
                sb.AppendLine(" IF EXISTS(SELECT 1 FROM KS2_RetailOrder A WHERE EXISTS (");
                sb.AppendLine(" SELECT 1 FROM [" + retailOrderTable + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                sb.AppendLine("     AND (A.MergeRetailOrderID is null or A.MergeRetailOrderID = ''))");
                sb.AppendLine(" BEGIN");
                sb.AppendLine("         IF EXISTS(SELECT 1 FROM KS2_RetailOrder A WHERE EXISTS (");
                sb.AppendLine("         SELECT 1 FROM [" + retailOrderTable + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                // This check comes before the UPDATE that sets IsMerge on the sources, so it sees
                // their flags as they were before this merge.
                sb.AppendLine("         AND ( A.OperatorStatusID!=0  OR ISNULL( A.IsSplit,0)=1 OR ISNULL( A.IsMerge,0)=1 ))");
                sb.AppendLine("         BEGIN");
                sb.AppendLine("             Raiserror('合并订单中存在【订单状态】不为【未处理】，或者存在【已拆分】、【已合并】订单，不允许合并！',16,-1)");
                sb.AppendLine("         END");
                sb.AppendLine("         BEGIN");
                // Points every source at the new order and sets IsMerge true, then reads the
                // sources back by that new number. That result set is what the remark step below
                // iterates.
                sb.AppendLine("             UPDATE KS2_RetailOrder SET MergeRetailOrderID = @MergeRetailOrderID,IsMerge=@IsMerge");
                sb.AppendLine("             FROM KS2_RetailOrder A");
                sb.AppendLine("             WHERE EXISTS (SELECT 1 FROM [" + retailOrderTable + "] WHERE ID = @ID AND RetailOrderID = A.RetailOrderID AND [Selected]=1)");
                sb.AppendLine("             SELECT RetailOrderID,EOrderID,SellerRemark,BuyerRemark,OperatorRemark FROM KS2_RetailOrder WHERE MergeRetailOrderID = @MergeRetailOrderID AND IsMerge=@IsMerge ");
                sb.AppendLine("         END");
                sb.AppendLine(" END");
                sb.AppendLine(" ELSE");
                sb.AppendLine(" BEGIN");
                sb.AppendLine("         Raiserror('订单已经被合并了，请重新选择需要合并的订单！',16,-1)");
                sb.AppendLine(" END");

                sb.AppendLine("end");
                sb.AppendLine("else");
                sb.AppendLine("begin");
                sb.AppendLine("         Raiserror('合并订单数量不能小于2！',16,-1)");
                sb.AppendLine("end");
                #endregion

                DataSet dsResult;
                // Run as a data set because the batch ends with a SELECT. The transaction is
                // passed to ExecuteDataSet, while the connection is set on the command.
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "ID", DbType.AnsiString, dr["ID"]);
                    db.AddInParameter(cmd, "MergeRetailOrderID", DbType.AnsiString, newRetailOrderID);
                    db.AddInParameter(cmd, "IsMerge", DbType.Boolean, true);
                    dsResult = db.ExecuteDataSet(cmd, trans);
                }
                #endregion

                #region 拼接单号
                //被合并订单单号
                string orderNOs = "";
                string eorders = "";
                string rmkSel = "";
                string rmkBuy = "";
                string rmkOpt = "";
                // Builds, from the merged sources, a comma-prefixed list of their order numbers
                // and three remark texts. Each remark entry is the separator "；", the source's
                // online number, "：" and the remark. Example: E1 with seller remark "fast" and E2
                // with "gift" give "；E1：fast；E2：gift".
                foreach (DataRow row in dsResult.Tables[0].Rows)
                {
                    string RetailOrderID = row["RetailOrderID"] == DBNull.Value ? "" : row["RetailOrderID"].ToString();
                    EOrderID = row["EOrderID"] == DBNull.Value ? "" : row["EOrderID"].ToString();
                    string SellRemark = CommonExtend.ConvertService.ConvertToString(row["SellerRemark"]);
                    string BuyerRemark = CommonExtend.ConvertService.ConvertToString(row["BuyerRemark"]);
                    string OperatorRemark = CommonExtend.ConvertService.ConvertToString(row["OperatorRemark"]);
                    // Order numbers are de-duplicated the same way as the online numbers above, by
                    // checking the accumulated text.
                    if (RetailOrderID.Trim() != "")
                        if (!orderNOs.Contains(RetailOrderID)) orderNOs = orderNOs + "," + row["RetailOrderID"];
                    if (EOrderID.Trim() != "")
                        if (!eorders.Contains(EOrderID)) eorders = eorders + "," + row["EOrderID"];
                    // Blank remarks add nothing. A remark is still kept when the source's online
                    // number is empty, giving an entry "；：text".
                    if (SellRemark.Trim() != "")
                    {
                        rmkSel = rmkSel + "；" + EOrderID + "：" + SellRemark;
                    }
                    if (BuyerRemark.Trim() != "")
                    {
                        rmkBuy = rmkBuy + "；" + EOrderID + "：" + BuyerRemark; ;
                    }
                    if (OperatorRemark.Trim() != "")
                    {
                        rmkOpt = rmkOpt + "；" + EOrderID + "：" + OperatorRemark;
                    }
                }
                //添加单据日志
                if (orderNOs != "")
                {
                    // Writes a log entry on the new order with log type 1, listing the source
                    // order numbers without their leading comma. No entry is written when the
                    // merge batch returned no rows.
                    RetailOrderRemarkLog(conn, trans, newRetailOrderID, "合并订单，子订单零售单号：[" + orderNOs.Substring(1) + "]", userNo, 1);
                }
                #endregion

                #region 更新新单客户财务备注
                // Runs only when at least one of the three remark texts is non-empty. All three
                // columns of the new order are then overwritten, so a category with no source
                // remark becomes an empty string instead of keeping the value copied by the header
                // insert.
                if (!string.IsNullOrEmpty(rmkBuy) || !string.IsNullOrEmpty(rmkSel) || !string.IsNullOrEmpty(rmkOpt))
                {
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder SET BuyerRemark =@BuyerRemark,SellerRemark =@SellerRemark,OperatorRemark = @OperatorRemark");

                    sb.AppendLine("WHERE RetailOrderID=@RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, newRetailOrderID);
                        // Substring(1) removes the single leading "；" separator, so "；E1：fast"
                        // becomes "E1：fast".
                        db.AddInParameter(cmd, "BuyerRemark", DbType.AnsiString, string.IsNullOrEmpty(rmkBuy) ? "" : rmkBuy.Substring(1));
                        db.AddInParameter(cmd, "SellerRemark", DbType.AnsiString, string.IsNullOrEmpty(rmkSel) ? "" : rmkSel.Substring(1));
                        db.AddInParameter(cmd, "OperatorRemark", DbType.AnsiString, string.IsNullOrEmpty(rmkOpt) ? "" : rmkOpt.Substring(1));
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion

                // Each new order number is followed by a comma, so two groups give "N1,N2," with a
                // trailing comma.
                result = result + newRetailOrderID + ",";
            }

            return result;
        }

        /// <summary>
        ///  订单备注 日志信息 
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="RetailOrderID"></param>
        /// <param name="Remark"></param>
        /// <param name="UserNo"></param>
        public void RetailOrderRemarkLog(DbConnection conn, DbTransaction tran, string RetailOrderID, string Remark, string UserNo, int logType)
        {
            // Forwards to the seven-argument overload with an empty string as the last argument.
            // The connection, transaction, order number, remark text, user and log type are passed
            // through unchanged.
            RetailOrderRemarkLog(conn, tran, RetailOrderID, Remark, UserNo, logType, string.Empty);
        }
    }
}
