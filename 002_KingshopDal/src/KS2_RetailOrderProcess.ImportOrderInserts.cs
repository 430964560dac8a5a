using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using DatabaseExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 取得待送赠品的订单（新单及原为待支付的已有订单，现已付款）
        /// </summary>
        private string GetWaitSendGiftOrderData(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, string tbExistsData)
        {
            string tbWaitSendGift = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT N.RetailOrderID");
            sb.AppendLine(" INTO [" + tbWaitSendGift + "]");
            sb.AppendLine(" FROM [" + tbNotExistsData + "] N");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderTemp T WITH(NOLOCK) ON T.RetailOrderID = N.RetailOrderID");
            sb.AppendLine(" WHERE T.OrderStatusID NOT IN (1, 9)");
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT E.RetailOrderID");
            sb.AppendLine(" FROM [" + tbExistsData + "] E");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderTemp T WITH(NOLOCK) ON T.RetailOrderID = E.RetailOrderID");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder R ON R.RetailOrderID = E.RetailOrderIDExists");
            sb.AppendLine(" WHERE T.OrderStatusID NOT IN (1, 9) AND R.OrderStatusID = 1");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            return tbWaitSendGift;
        }

        /// <summary>
        /// 网站赠品（促销的赠品条码、数量）转为订单临时商品
        /// </summary>
        private void FillGiftToTemp(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbWaitSendGiftOrderData
            , string ksCustomer_ID, string guid, bool isGift, string useStockList)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderGoodsTemp (AutoID, RetailOrderID, Goods_No, ColorID, Long, Size, BarCode, WebGoodsName");
            sb.AppendLine("     , Quantity, UnitPrice, DiscountPrice, TotalFee, GUIDS" + (isGift ? ", IsGiftGoods" : "") + ")");
            sb.AppendLine("SELECT NEWID(), P.RetailOrderID, B.Goods_No, B.ColorID, B.Long, B.Size, B.BarCode, P.GiftItemName");
            sb.AppendLine("     , P.GiftItemQuantity, 0, 0, 0, @GUIDS" + (isGift ? ", 1" : ""));
            sb.AppendLine(" FROM KS2_RetailOrderPromotionTemp P WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN [" + tbWaitSendGiftOrderData + "] W ON W.RetailOrderID = P.RetailOrderID");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderTemp A WITH(NOLOCK) ON A.RetailOrderID = P.RetailOrderID");
            sb.AppendLine(" INNER JOIN BarCode B ON B.BarCode = P.GiftItemName");
            sb.AppendLine(" WHERE P.GUIDS = @GUIDS AND A.KSCustomer_ID = @KSCustomer_ID AND ISNULL(P.GiftItemQuantity, 0) > 0");
            // 启用赠品库存检查时，只给发货单位在店铺使用库存内的订单送赠品
            sb.AppendLine("   AND (@UseStockList = '' OR ',' + @UseStockList + ',' LIKE '%,' + CASE WHEN ISNULL(A.Customer_id,'') = '' THEN A.Warehouse_No ELSE A.Customer_id END + ',%')");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "GUIDS", DbType.AnsiString, guid);
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(cmd, "UseStockList", DbType.AnsiString, useStockList ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 店铺使用的库存点（KS2_Stock），逗号分隔
        /// </summary>
        private string GetUseStockByKsCustomerID(Database db, DbConnection conn, string ksCustomer_ID)
        {
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT StockID FROM KS2_Stock WHERE KSCustomer_ID = @KSCustomer_ID"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                return string.Join(",", db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToString(r["StockID"]).Trim()));
            }
        }

        /// <summary>
        /// 原为待支付的已有订单：补入临时表中订单还没有的商品（含赠品）
        /// </summary>
        private void InsertGoodsForNotPaidRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbExistsData, bool isGift)
        {
            string tbNotPaid = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT E.RetailOrderID, E.RetailOrderIDExists");
            sb.AppendLine(" INTO [" + tbNotPaid + "]");
            sb.AppendLine(" FROM [" + tbExistsData + "] E");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder R ON R.RetailOrderID = E.RetailOrderIDExists");
            sb.AppendLine(" WHERE R.OrderStatusID = 1");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            InsertRetailOrderGoods(db, conn, trans, sb, tbNotPaid, isGift, false);
        }

        /// <summary>
        /// 自提订单按自提点设置取渠道客户
        /// </summary>
        private void UpdateOwnPickOrderCustomer_ID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, string tbExistsData, string ksCustomer_ID)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE A SET A.OwnPickCustomer_ID = B.Customer_ID");
            sb.AppendLine(" FROM KS2_RetailOrderTemp A");
            sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] N ON A.RetailOrderID = N.RetailOrderID");
            sb.AppendLine(" INNER JOIN KS2_PickUpStationSetting B ON B.KSCustomer_ID = @KSCustomer_ID AND A.OwnPickSiteName = B.PickUpStationName");
            sb.AppendLine(" WHERE A.OrderType = 2 AND ISNULL(A.OwnPickCustomer_ID, '') = '' AND ISNULL(B.Customer_ID, '') <> ''");
            sb.AppendLine("UPDATE A SET A.OwnPickCustomer_ID = B.Customer_ID");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tbExistsData + "] E ON A.RetailOrderID = E.RetailOrderIDExists");
            sb.AppendLine(" INNER JOIN KS2_PickUpStationSetting B ON B.KSCustomer_ID = @KSCustomer_ID AND A.OwnPickSiteName = B.PickUpStationName");
            sb.AppendLine(" WHERE A.OrderType = 2 AND ISNULL(A.OwnPickCustomer_ID, '') = '' AND ISNULL(B.Customer_ID, '') <> '' AND A.OperatorStatusID = 0");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 新订单插入零售单表
        /// </summary>
        private void InsertRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, bool isLock)
        {
            string cols = "RetailOrderDate, Manual_ID, PlatformID, EOrderID, TCOrderID, OrderStatusID, AlipayTradeNo, KSCustomer_ID"
                + ", SellerWarehouseAddress, SellerAlipayNo, SellerRemark, BuyerNo, BuyerAlipayNo, BuyerRemark, BuyerEmail"
                + ", PaymentAmount, CodPaymentAmount, PaymentTypeID, PostFee, PayTime, ReceiverName, ReceiverState, ReceiverCity"
                + ", ReceiverDistrict, ReceiverStreet, ReceiverAddress, ReceiverZip, ReceiverMobile, ReceiverPhone, SellerFlag, SendTime"
                + ", NoteTypeID, InvoiceKind, InvoiceTypeID, InvoiceTitle, InvoiceContent, IsPaymentReceived, ConfimTime, Modi_Date"
                + ", Operator, OperatorStatusID, OperatorRemark, PrintOperator, IsMerge, IsAutoPosted, Customer_id, Warehouse_No"
                + ", IsFx, FxSellerNick, BuyerPayment, ExpressNo, LogisticsID, FinishTime, StoreOrder, OrderDetailNoStr, OnlineSaleTypeID"
                + ", EExpressType, InvoiceCode, IsJitx, WarehouseCode, ActivityID, OrderType, ForbiddingDelivery, DeliveryKPITime"
                + ", ReceiverMobileEncrypt, ReceiverMobileStringIndex, ReceiverPhoneEncrypt, ReceiverPhoneStringIndex"
                + ", ReceiverAddressEncrypt, ReceiverNameEncrypt, ReceiverNameStringIndex, OwnPickTime, OwnPickSiteID, OwnPickSiteName"
                + ", OwnPickSiteCusID, OwnPickCustomer_ID, OwnPickStatus, OnlineArea_ID, StepTradeStatus, StepPaidFee, StepSendTime"
                + ", VerificationCode, ReceiverAddressStringIndex, BuyerNoEncrypt, BuyerNoStringIndex, BuyerAlipayNoEncrypt"
                + ", BuyerAlipayNoStringIndex, BuyerEmailEncrypt, BuyerEmailStringIndex, ReceiverCountry, MergedCode, IsStoreDelivery"
                + ", MergedSn, OAID, SendLimitDate, IsYinZunDa, DeliveryMode, BuyerOpenId, ParentEOrderID, IsRestore, LastSortingStockID"
                + ", FenXiaoMan, SecondFenXiaoMan, PriorityDelivery, QualityCheckFlag, PackingRequirement, DeliveryToDoor, Entrance"
                + ", OutOrderNo, OutWaybillOrderCode, OutAppId, wid, RemoteServiceType, IsRisk";
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrder (RetailOrderID, IsLock, DownloadTime, " + cols + ")");
            // 开启下传加锁时新单一律加锁
            sb.AppendLine("SELECT N.RetailOrderIDExists, CASE WHEN @IsLock = 1 THEN 1 ELSE A.IsLock END, GETDATE(), A." + cols.Replace(", ", ", A."));
            sb.AppendLine(" FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] N ON A.RetailOrderID = N.RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "IsLock", DbType.Boolean, isLock);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 临时商品插入订单商品表（tbOrder：RetailOrderID 临时单号，RetailOrderIDExists 正式单号），已有的同条码同明细不再插入
        /// </summary>
        private void InsertRetailOrderGoods(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbOrder, bool isGift, bool isGoodsType)
        {
            string cols = "AutoID, Goods_No, WebGoodsName, ColorID, Long, Size, BarCode, Quantity, SkuPropertiesName, UnitPrice, DiscountPrice"
                + ", Discount, TotalFee, RefundID, RefundStatus, RefundAmount, RefundApplyTime, RefundReason, EOrderGoodsID, HasGoodsReturn"
                + ", ReturnExpressNo, ReturnLogisticsName, ReturnPostFee, FenxiaoPrice, VipPoOrderID, Kuanhao, BrandID, BrandName"
                + ", SFFreeDelivery, PriorityDelivery, QualityCheckFlag, ProblemDesc, OrderLabel"
                + (isGift ? ", IsGiftGoods" : "") + (isGoodsType ? ", GoodsType" : "");
            foreach (string col in new[] { "WebBarcodeNum", "WebGoodsNum", "CooperationNo" })
            {
                if (Tool.ExistColumn("KS2_RetailOrderGoodsTemp", col) && Tool.ExistColumn("KS2_RetailOrderGoods", col))
                {
                    cols += ", " + col;
                }
            }
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderGoods (RetailOrderID, " + cols + ")");
            sb.AppendLine("SELECT N.RetailOrderIDExists, A." + cols.Replace(", ", ", A."));
            sb.AppendLine(" FROM KS2_RetailOrderGoodsTemp A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN [" + tbOrder + "] N ON A.RetailOrderID = N.RetailOrderID");
            sb.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID = N.RetailOrderIDExists");
            sb.AppendLine("                     AND ISNULL(CA.BarCode, '') = ISNULL(A.BarCode, '') AND ISNULL(CA.EOrderGoodsID, '') = ISNULL(A.EOrderGoodsID, ''))");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 新订单的促销插入订单优惠促销表
        /// </summary>
        private void InsertRetailOrderPromotion(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderPromotion (AutoID, RetailOrderID, PromotionName, DiscountAmount, GiftItemName, GiftItemQuantity)");
            sb.AppendLine("SELECT A.AutoID, N.RetailOrderIDExists, A.PromotionName, A.DiscountAmount, A.GiftItemName, A.GiftItemQuantity");
            sb.AppendLine(" FROM KS2_RetailOrderPromotionTemp A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] N ON A.RetailOrderID = N.RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 新订单写下载备注日志
        /// </summary>
        private void InsertRetailOrderRemarkLog(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderRemarkLog (AutoID, RetailOrderID, Remark, Operator, LogType, ModifyTime, AssociatedOrder)");
            sb.AppendLine("SELECT NEWID(), N.RetailOrderIDExists, '订单下载', 'ToolSystem', 1, GETDATE(), ''");
            sb.AppendLine(" FROM [" + tbNotExistsData + "] N");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 新订单的发货渠道客户写入订单客户表
        /// </summary>
        private void InsertRetailOrderCustomer(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderCustomer (RetailOrderID, Customer_ID)");
            sb.AppendLine("SELECT N.RetailOrderIDExists, A.Customer_id");
            sb.AppendLine(" FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] N ON A.RetailOrderID = N.RetailOrderID");
            sb.AppendLine(" WHERE ISNULL(A.Customer_id, '') <> ''");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 已有订单按下载数据更新：状态、付款、备注；未处理订单再更新收货信息（人工改过收货信息的除外）
        /// </summary>
        private void UpdateRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbExistsData, string ksCustomer_ID)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE A SET A.OrderStatusID = T.OrderStatusID, A.PayTime = ISNULL(T.PayTime, A.PayTime), A.IsPaymentReceived = T.IsPaymentReceived");
            sb.AppendLine("     , A.PaymentAmount = T.PaymentAmount, A.PostFee = T.PostFee, A.SellerFlag = T.SellerFlag, A.SellerRemark = T.SellerRemark");
            sb.AppendLine("     , A.BuyerRemark = T.BuyerRemark, A.ForbiddingDelivery = T.ForbiddingDelivery, A.StepTradeStatus = T.StepTradeStatus");
            sb.AppendLine("     , A.StepPaidFee = T.StepPaidFee, A.SendLimitDate = T.SendLimitDate, A.Modi_Date = T.Modi_Date");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tbExistsData + "] E ON A.RetailOrderID = E.RetailOrderIDExists");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderTemp T WITH(NOLOCK) ON T.RetailOrderID = E.RetailOrderID");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine("UPDATE A SET A.ReceiverName = T.ReceiverName, A.ReceiverState = T.ReceiverState, A.ReceiverCity = T.ReceiverCity");
            sb.AppendLine("     , A.ReceiverDistrict = T.ReceiverDistrict, A.ReceiverStreet = T.ReceiverStreet, A.ReceiverAddress = T.ReceiverAddress");
            sb.AppendLine("     , A.ReceiverZip = T.ReceiverZip, A.ReceiverMobile = T.ReceiverMobile, A.ReceiverPhone = T.ReceiverPhone");
            sb.AppendLine("     , A.ReceiverNameEncrypt = T.ReceiverNameEncrypt, A.ReceiverNameStringIndex = T.ReceiverNameStringIndex");
            sb.AppendLine("     , A.ReceiverAddressEncrypt = T.ReceiverAddressEncrypt, A.ReceiverAddressStringIndex = T.ReceiverAddressStringIndex");
            sb.AppendLine("     , A.ReceiverMobileEncrypt = T.ReceiverMobileEncrypt, A.ReceiverMobileStringIndex = T.ReceiverMobileStringIndex");
            sb.AppendLine("     , A.ReceiverPhoneEncrypt = T.ReceiverPhoneEncrypt, A.ReceiverPhoneStringIndex = T.ReceiverPhoneStringIndex");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tbExistsData + "] E ON A.RetailOrderID = E.RetailOrderIDExists");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderTemp T WITH(NOLOCK) ON T.RetailOrderID = E.RetailOrderID");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.OperatorStatusID = 0 AND E.IsManualUpdateReceiverInfo = 0");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 本批订单中一个子订单有多个成功的退款时，汇总退款金额更新到订单子表
        /// </summary>
        private void UpdateMultipleRefundAmounts(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, string tbExistsData, string ksCustomer_ID)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE C SET C.RefundAmount = D.RefundFee");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods C ON A.RetailOrderID = C.RetailOrderID");
            sb.AppendLine(" INNER JOIN (SELECT CA.EOrderGoodsID, SUM(CA.RefundFee) AS RefundFee FROM KS2_OnlineRefund CA");
            sb.AppendLine("             WHERE CA.[Status] = 'SUCCESS' GROUP BY CA.EOrderGoodsID HAVING COUNT(CA.EOrderGoodsID) > 1) D ON D.EOrderGoodsID = C.EOrderGoodsID");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.PlatformID IN (1) AND C.RefundID <> '0' AND C.RefundID <> ''");
            sb.AppendLine("   AND (EXISTS (SELECT 1 FROM [" + tbNotExistsData + "] N WHERE N.RetailOrderIDExists = A.RetailOrderID)");
            sb.AppendLine("     OR EXISTS (SELECT 1 FROM [" + tbExistsData + "] E WHERE E.RetailOrderIDExists = A.RetailOrderID))");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
