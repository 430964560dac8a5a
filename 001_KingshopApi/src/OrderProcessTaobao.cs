/*
 * Converts three kinds of Taobao-side orders into the retail order entity: regular trades with
 * their sub-orders, distribution purchase orders, and dealer orders. Each public MapToEntity
 * method first builds the header and then adds one goods line per sub-item, skipping items the
 * helpers return as null. Sensitive buyer and receiver fields go through one pattern: when
 * TaoBaoSafeController.isEncryptData reports a value as ciphertext, the plain field is emptied and
 * the raw value is copied into the matching Encrypt and StringIndex fields. Refund details are
 * fetched per goods line through the ApiClient, and trade refunds are also passed on into the
 * caller's dtOnlineRefund table. The shop-ID table is loaded lazily once and reused for the life
 * of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Top.Api.Domain;
using Kingshop.Entity;
using Kingshop.Api.Taobao;
using Torvoza.Kingshop.Commons;
using Kingshop.Dal;
using Top.Api.Response;
using CommonExtend;
using System.Data;
using Top.Api.Parser;
using Kingshop.Safe.Controller;

namespace Kingshop.Api
{
    /// <summary>
    /// 淘宝订单处理类
    /// </summary>
    public class OrderProcessTaobao : OrderProcess
    {
        /// <summary>
        /// Used only for refund lookups: RDS refund records for trade lines and purchase refunds
        /// for distribution lines.
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// Maps online-store shop IDs to Customer_id for this customer. It stays null until the
        /// first store-collect trade needs a lookup, then is reused without reloading.
        /// </summary>
        private DataTable _dtShopID;

        /// <summary>
        /// The base class keeps the customer context, which supplies the customer ID, seller nick,
        /// session key, platform, logistics and warehouse defaults used by every mapping below.
        /// </summary>
        public OrderProcessTaobao(KSCustomerEx ksCustomerEx, ApiClient apiClient)
            : base(ksCustomerEx)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// 将淘宝订单处理为零售单
        /// </summary>
        /// <param name="trade"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TradeMapToEntity(Trade trade, ref DataTable dtOnlineRefund)
        {
            // 获取状态
            bool blIsLockFlag = _DalKS2_Options.IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.预售订单为锁定);
            // The header is built before the lines, so the first lock rule can look at the
            // header's StepTradeStatus. The loop can then lock the order from line content. A
            // store-collect trade comes back already locked from TradeOrderToEntity.
            KS2_RetailOrderInfo order = TradeOrderToEntity(trade);

            // First lock rule: with the option on, any trade that carries a non-empty
            // StepTradeStatus is locked regardless of its lines.
            if (blIsLockFlag && !order.IsLock && !string.IsNullOrEmpty(order.StepTradeStatus))
            {
                order.IsLock = true;
            }

            // Lines closed by Taobao come back as null and are skipped, so they are neither stored
            // nor checked for the presale keyword.
            foreach (Order o in trade.Orders)
            {
                KS2_RetailOrderGoodsInfo orderGoods = TradeOrderGoodsToEntity(o, ref dtOnlineRefund);
                if (null == orderGoods)
                {
                    continue;
                }

                // Second lock rule. The check runs only while the order is still unlocked, so one
                // line whose title or SKU properties contain "预售" locks the order. A later
                // non-matching line cannot unlock it, because the assignment is skipped once
                // IsLock is true.
                if (blIsLockFlag && !order.IsLock)
                {
                    order.IsLock = orderGoods.WebGoodsName.TrimStart().Contains("预售") || CommonExtend.ConvertService.ConvertToString(orderGoods.SkuPropertiesName).TrimStart().Contains("预售");
                }
                order.KS2_RetailOrderGoods.Add(orderGoods);
            }

            // Promotions are built from the trade's own promotion list first. The 权益金 entry is
            // appended after them only when ExpandCardExpandPriceUsed is above zero. For example,
            // promotions [A] with 5.00 used become [A, 权益金 5.00].
            order.PromotionDetails = TradePromotionToEntity(trade);

            //添加权益金使用
             if (CommonExtend.ConvertService.ConvertToDecimal(trade.ExpandCardExpandPriceUsed) > 0)
                AddExpandCardExpandPriceUsed(trade, order.PromotionDetails);

            return order;
        }

        /// <summary>
        /// 淘宝订单处理为零售单
        /// </summary>
        /// <param name="trade"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TradeOrderToEntity(Trade trade)
        {
            // Maps the trade header. Defaults for logistics, warehouse and platform come from the
            // customer context, and store-collect trades override some of them at the end.
            KS2_RetailOrderInfo order = new KS2_RetailOrderInfo();
            order.EOrderID = trade.Tid.ToString();
            order.BuyerRemark = trade.BuyerMessage;
            order.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            // Encryption pattern used for every sensitive field below. Ciphertext leaves the plain
            // field empty and stores the value twice, as Encrypt and StringIndex; plain text fills
            // only the plain field. Most fields are checked as "simple", the mobile number as
            // "phone".
            if (TaoBaoSafeController.isEncryptData(trade.BuyerNick, "simple"))
            {
                order.BuyerNo = "";
                order.BuyerNoEncrypt = trade.BuyerNick;
                order.BuyerNoStringIndex = trade.BuyerNick;
            }
            else
            {
                order.BuyerNo = trade.BuyerNick;
            }

            order.BuyerOpenId = trade.BuyerOpenUid;
            order.AlipayTradeNo = trade.AlipayNo;
            // The amount paid with 权益金 is taken out of the payment. For example, Payment "100.00"
            // with 10.00 used gives 90.00. The line amounts and the matching promotion entry
            // follow the same split.
            order.PaymentAmount = Convert.ToDecimal(trade.Payment) - CommonExtend.ConvertService.ConvertToDecimal(trade.ExpandCardExpandPriceUsed); //需要减去权益金支付的金额
            // Cash-on-delivery trades take their status from the fixed key "type=cod" instead of
            // trade.Status. The COD amount to collect equals the already reduced PaymentAmount.
            if (trade.Type.ToLower() == "cod")
            {
                order.OrderStatusID = ConvertOrderStatusID("type=cod"); //货到付款未签收
                order.CodPaymentAmount = order.PaymentAmount;
            }
            else
            {
                order.OrderStatusID = ConvertOrderStatusID(trade.Status);
            }

            order.SellerRemark = trade.SellerMemo;


            order.Modi_Date = Convert.ToDateTime(trade.Modified);
            order.PostFee = Convert.ToDecimal(trade.PostFee);

            if (TaoBaoSafeController.isEncryptData(trade.BuyerAlipayNo, "simple"))
            {
                order.BuyerAlipayNo = "";
                order.BuyerAlipayNoEncrypt = trade.BuyerAlipayNo;
                order.BuyerAlipayNoStringIndex = trade.BuyerAlipayNo;
            }
            else
            {
                order.BuyerAlipayNo = trade.BuyerAlipayNo;
            }


            if (TaoBaoSafeController.isEncryptData(trade.ReceiverName, "simple"))
            {
                order.ReceiverName = "";
                order.ReceiverNameEncrypt = trade.ReceiverName;
                order.ReceiverNameStringIndex = trade.ReceiverName;
            }
            else
            {
                order.ReceiverName = trade.ReceiverName;
            }


            order.ReceiverState = trade.ReceiverState;
            // Region fallback in three steps. District falls back to town, city falls back to the
            // resulting district, and a still-empty district finally takes the city. For example,
            // district "" with town "T" and city "" gives T for both. District and town "" with
            // city "C" gives C for both.
            order.ReceiverDistrict = string.IsNullOrWhiteSpace(trade.ReceiverDistrict) ? trade.ReceiverTown : trade.ReceiverDistrict;
            order.ReceiverCity = string.IsNullOrWhiteSpace(trade.ReceiverCity) ? order.ReceiverDistrict : trade.ReceiverCity;
            if (string.IsNullOrEmpty(order.ReceiverDistrict))
            {
                order.ReceiverDistrict = order.ReceiverCity;
            }

            if (TaoBaoSafeController.isEncryptData(trade.ReceiverAddress, "simple"))
            {
                order.ReceiverAddress = "";
                order.ReceiverAddressEncrypt = trade.ReceiverAddress;
                order.ReceiverAddressStringIndex = trade.ReceiverAddress;
            }
            else
            {
                order.ReceiverAddress = trade.ReceiverAddress;
            }

            order.ReceiverZip = trade.ReceiverZip;

            if (TaoBaoSafeController.isEncryptData(trade.ReceiverMobile, "phone"))
            {
                order.ReceiverMobile = "";
                order.ReceiverMobileEncrypt = trade.ReceiverMobile;
                order.ReceiverMobileStringIndex = trade.ReceiverMobile;
            }
            else
            {
                order.ReceiverMobile = trade.ReceiverMobile;
            }


            if (TaoBaoSafeController.isEncryptData(trade.ReceiverPhone, "simple"))
            {
                order.ReceiverPhone = "";
                order.ReceiverPhoneEncrypt = trade.ReceiverPhone;
                order.ReceiverPhoneStringIndex = trade.ReceiverPhone;
            }
            else
            {
                order.ReceiverPhone = trade.ReceiverPhone;
            }

            if (TaoBaoSafeController.isEncryptData(trade.BuyerEmail, "simple"))
            {
                order.BuyerEmail = "";
                order.BuyerEmailEncrypt = trade.BuyerEmail;
                order.BuyerEmailStringIndex = trade.BuyerEmail;
            }
            else
            {
                order.BuyerEmail = trade.BuyerEmail;
            }

            order.SellerAlipayNo = trade.SellerAlipayNo;
            // SellerFlag is cast straight to int from the trade's flag value.
            order.SellerFlag = (int)trade.SellerFlag;
            order.PlatformID = _ksCustomerEx.PlatformID;
            order.NoteTypeID = ConvertNoteType(trade.InvoiceKind);
            order.PaymentTypeID = ConvertPaymentType(trade.Type);
            // The invoice type is derived from trade.Type, the same input as the payment type, and
            // not from InvoiceKind.
            order.InvoiceTypeID = ConvertInvoiceType(trade.Type, EPlatform.淘宝);
            order.LogisticsID = _ksCustomerEx.LogisticsID;
            order.Warehouse_No = _ksCustomerEx.Warehouse_No;
            order.InvoiceKind = trade.InvoiceKind;
            order.InvoiceTitle = trade.InvoiceName;
            order.InvoiceContent = trade.InvoiceType;
            order.InvoicCode = trade.buyerTaxNO;
            // StepTradeStatus and StepPaidFee describe staged payment. A non-empty status is what
            // triggers the first lock rule in TradeMapToEntity.
            order.StepTradeStatus = trade.StepTradeStatus;
            order.StepPaidFee = CommonExtend.ConvertService.ConvertToDecimal(trade.StepPaidFee);

            // Each optional timestamp stays null when the trade has none and is converted
            // otherwise. StepSendTime goes through ConvertService rather than Convert.
            if (null == trade.Created)
            {
                order.RetailOrderDate = null;
            }
            else
            {
                order.RetailOrderDate = Convert.ToDateTime(trade.Created);
            }

            if (null == trade.EndTime)
            {
                order.FinishTime = null;
            }
            else
            {
                order.FinishTime = Convert.ToDateTime(trade.EndTime);
            }

            if (null == trade.ConsignTime)
            {
                order.SendTime = null;
            }
            else
            {
                order.SendTime = Convert.ToDateTime(trade.ConsignTime);
            }

            if (null == trade.PayTime)
            {
                order.PayTime = null;
            }
            else
            {
                order.PayTime = Convert.ToDateTime(trade.PayTime);
            }

            if (null == trade.SendTime)
            {
                order.StepSendTime = null;
            }
            else
            {
                order.StepSendTime = CommonExtend.ConvertService.ConvertToDateTime(trade.SendTime);
            }

            // Store-collect handling applies only when the parsed parameters have orderType
            // STORE_COLLECT and also a targetCode. The warehouse is then cleared and the customer
            // is resolved from the shop table, which yields null when no row matches. The order is
            // locked and marked confirmed with OnlineSaleTypeID 1.
            if (!string.IsNullOrEmpty(trade.OmnichannelParam))
            {
                Dictionary<string, string> omnichannelParam = ProcessOmnichannelParam(trade.OmnichannelParam);

                if (omnichannelParam.ContainsKey("orderType") && omnichannelParam["orderType"] == "STORE_COLLECT")//门店代拣
                {
                    if (omnichannelParam.ContainsKey("targetCode"))
                    {
                        order.Warehouse_No = "";
                        order.Customer_id = GetCustomerIDByShopID(CommonExtend.ConvertService.ConvertToString(omnichannelParam["targetCode"]));
                        order.IsLock = true;
                        order.OperatorStatusID = 1; //已确认
                        order.OnlineSaleTypeID = 1;//门店代拣标识

                    }
                }
            }

            // OAID is copied as given, with no encryption check.
            order.OAID = trade.Oaid;

            return order;
        }

        /// <summary>
        /// Only the text before the first ';' is parsed. It is split on ',' into key:value pairs;
        /// items without ':' are ignored, only the second segment becomes the value, and a repeated
        /// key keeps its last value. For example, "orderType:STORE_COLLECT,targetCode:S01;x:y"
        /// gives {orderType: STORE_COLLECT, targetCode: S01}.
        /// </summary>
        private Dictionary<string, string> ProcessOmnichannelParam(string OmnichannelParam)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            if (OmnichannelParam.Contains(";"))
            {
                OmnichannelParam = OmnichannelParam.Split(new char[] { ';' })[0];
            }
            string[] array = OmnichannelParam.Split(new char[] { ',' });
            foreach (string item in array)
            {
                if (item.Contains(":"))
                {
                    string[] item2 = item.Split(new char[] { ':' });
                    if (item2.Length > 1)
                    {
                        dic[item2[0]] = item2[1];
                    }
                }
            }

            return dic;
        }

        /// <summary>
        /// 淘宝订单处理为零售单明细
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TradeOrderGoodsToEntity(Order order, ref DataTable dtOnlineRefund)
        {
            // Builds one goods line from a trade sub-order, and looks up and records its refund
            // when it has one.
            KS2_RetailOrderGoodsInfo rog = new KS2_RetailOrderGoodsInfo();

            // Lines closed by Taobao produce null, and the caller drops them.
            if (order.Status == "TRADE_CLOSED_BY_TAOBAO") //交易已被淘宝关闭
            {
                return null;
            }

            rog.EOrderGoodsID = order.Oid.ToString();

            decimal notDiscountTotalFee;
            // The line total starts from DivideOrderFee when it is present and positive, otherwise
            // from TotalFee. The sub-order's 权益金 is then subtracted. For example, DivideOrderFee
            // "45", TotalFee "50" and 5 used give 40.
            if (!string.IsNullOrWhiteSpace(order.DivideOrderFee) && CommonExtend.ConvertService.ConvertToDecimal(order.DivideOrderFee) > 0)
                notDiscountTotalFee = CommonExtend.ConvertService.ConvertToDecimal(order.DivideOrderFee);
            else
                notDiscountTotalFee = CommonExtend.ConvertService.ConvertToDecimal(order.TotalFee);

            //子订单支付权益金使用总额
            notDiscountTotalFee -= CommonExtend.ConvertService.ConvertToDecimal(order.ExpandCardExpandPriceUsedSuborder);
            rog.TotalFee = notDiscountTotalFee; //折扣后的价格    //折扣价格
            rog.Quantity = (int)order.Num;
            // A zero quantity leaves the prices unset instead of dividing by zero. UnitPrice uses
            // the raw TotalFee, while DiscountPrice uses the reduced total. For example, Num 2,
            // TotalFee 50 and a reduced total of 40 give UnitPrice 25 and DiscountPrice 20.
            if (rog.Quantity != 0)
            {
                rog.UnitPrice = CommonExtend.ConvertService.ConvertToDecimal(order.TotalFee) / rog.Quantity; //未折扣前价格
                rog.DiscountPrice = rog.TotalFee / rog.Quantity;
                rog.Discount = 1;
            }

            rog.WebGoodsName = order.Title;
            // Gift lines are recognised only by "赠品" in the title.
            rog.IsGiftGoods = rog.WebGoodsName.Contains("赠品"); //根据商品的名称判断是否为赠品

            // Without a SKU ID, the item-level outer ID and numeric item ID stand in for the
            // barcode and SKU ID. Otherwise the SKU-level values are used.
            if (string.IsNullOrEmpty(order.SkuId))
            {
                rog.BarCode = order.OuterIid;
                rog.SkuID = CommonExtend.ConvertService.ConvertToString(order.NumIid);
            }
            else
            {
                rog.BarCode = order.OuterSkuId;
                rog.SkuID = order.SkuId;
            }

            // When no barcode is known, the item outer ID is kept as the goods number instead.
            if (string.IsNullOrEmpty(rog.BarCode))
            {
                rog.Goods_No = order.OuterIid; //定制
            }
            rog.SkuPropertiesName = order.SkuPropertiesName;

            // A RefundId of 0 becomes "0", which below means no refund lookup is made.
            rog.RefundID = order.RefundId.ToString();
            rog.RefundStatus = string.Empty;
            // NO_REFUND is normalised to an empty status, so an empty RefundStatus means no refund
            // both here and after the lookup.
            if (!string.IsNullOrEmpty(order.RefundStatus))
                rog.RefundStatus = order.RefundStatus.Equals("NO_REFUND") ? "" : order.RefundStatus;
            if (rog.RefundID != "0")
            {
                // The refund is read from the RDS store by seller and refund ID. Only the first
                // row's jdp_response JSON is parsed, and an empty or missing row leaves the line
                // without refund details.
                DataSet ds = _apiClient.GetRDSRefundById(_ksCustomerEx.SellerNo, rog.RefundID, _ksCustomerEx.SessionKey);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    string jdpResponse = CommonExtend.ConvertService.ConvertToString(ds.Tables[0].Rows[0]["jdp_response"]);
                    if (!string.IsNullOrEmpty(jdpResponse))
                    {
                        RefundGetResponse response = new TopJsonParser<RefundGetResponse>().Parse(jdpResponse);
                        decimal refundFee = Convert.ToDecimal(response.Refund.RefundFee);
                        rog.RefundAmount = refundFee;
                        // The sub-order's 权益金 is removed from the refund only when the refund is
                        // positive and either involves returned goods or covers at least 80% of
                        // the line total. For example, with total 40, a refund of 35 is at least
                        // 32, so 5 used gives 30. A refund of 20 without a return stays 20.
                        if (refundFee > 0 && (response.Refund.HasGoodReturn || refundFee >= rog.TotalFee * 0.8m))
                            rog.RefundAmount = refundFee -
                                               CommonExtend.ConvertService.ConvertToDecimal(
                                                   order.ExpandCardExpandPriceUsedSuborder);

                        rog.RefundApplyTime = Convert.ToDateTime(response.Refund.Created);
                        rog.RefundReason = response.Refund.Reason;
                        rog.HasGoodsReturn = response.Refund.HasGoodReturn;
                        rog.ReturnExpressNo = response.Refund.Sid;
                        rog.ReturnLogisticsName = response.Refund.CompanyName;
                        rog.ReturnPostFee = 0;
                        // The status from the refund record takes precedence over the sub-order's
                        // status unless it is blank. NO_REFUND is again turned into an empty
                        // string.
                        rog.RefundStatus = string.IsNullOrWhiteSpace(response.Refund.Status)
                            ? rog.RefundStatus
                            : response.Refund.Status.Equals("NO_REFUND")
                                ? ""
                                : response.Refund.Status;

                        //保存售后数据
                        RefundTaobao refundTaobao = new RefundTaobao(_ksCustomerEx);
                        // The parsed refund and the caller's table are handed to RefundTaobao for
                        // saving as after-sale data. This is why dtOnlineRefund is threaded by ref
                        // through TradeMapToEntity.
                        refundTaobao.ModelToDr(dtOnlineRefund, response);
                    }
                }
            }

            return rog;
        }

        /// <summary>
        /// 淘宝订单处理为零售单促销明细
        /// </summary>
        /// <param name="trade"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderPromotion> TradePromotionToEntity(Trade trade)
        {
            // A trade with no promotion list yields an empty list, never null, so the 权益金 entry
            // can always be appended.
            List<KS2_RetailOrderPromotion> kprs = new List<KS2_RetailOrderPromotion>();
            if (trade.PromotionDetails == null)
            {
                return kprs;
            }

            foreach (PromotionDetail pd in trade.PromotionDetails)
            {
                KS2_RetailOrderPromotion kpr = new KS2_RetailOrderPromotion();
                kpr.RetailOrderID = "";
                kpr.PromotionName = pd.PromotionName;
                // DiscountFee goes through Convert.ToDecimal, so non-numeric text throws instead
                // of defaulting.
                kpr.DiscountAmount = Convert.ToDecimal(pd.DiscountFee);

                // Missing or empty gift names become "" and missing gift counts become 0, so both
                // fields always carry a value.
                if (pd.GiftItemName != null && pd.GiftItemName != "")
                {
                    kpr.GiftItemName = pd.GiftItemName;
                }
                else
                {
                    kpr.GiftItemName = "";
                }

                if (pd.GiftItemNum != null && pd.GiftItemNum != "")
                {
                    // Convert.ToInt32 throws if the gift count is not an integer string.
                    kpr.GiftItemQuantity = Convert.ToInt32(pd.GiftItemNum);
                }
                else
                {
                    kpr.GiftItemQuantity = 0; //如果为null，赋值0
                }

                kprs.Add(kpr);
            }
            return kprs;
        }

        #region 淘宝分销采购单

        /// <summary>
        /// 将淘宝订单处理为零售单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo PurchaseOrderMapToEntity(PurchaseOrder order)
        {
            // The distribution header is mapped first, then each sub purchase order becomes a
            // goods line.
            KS2_RetailOrderInfo retailOrder = PurchaseOrderToEntity(order);

            foreach (SubPurchaseOrder subPurchaseOrder in order.SubPurchaseOrders)
            {
                // Any failure while mapping one sub-order logs that sub-order as JSON and
                // rethrows. The whole purchase order therefore fails instead of being saved with a
                // missing line.
                try
                {
                    KS2_RetailOrderGoodsInfo orderGoods = SubPurchaseOrderToEntity(subPurchaseOrder, order);

                    // Null means the line was closed by Taobao, or it is closed or refunding with
                    // no refund response, and such lines are dropped.
                    if (null == orderGoods)
                    {
                        continue;
                    }

                    retailOrder.KS2_RetailOrderGoods.Add(orderGoods);
                }
                catch (Exception)
                {
                    Log.SaveLog(subPurchaseOrder.ToJson());
                    throw;
                }
            }

            return retailOrder;
        }

        /// <summary>
        /// 淘宝订单处理为零售单明细
        /// </summary>
        /// <param name="purchaseOrderGoods"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo SubPurchaseOrderToEntity(SubPurchaseOrder purchaseOrderGoods, PurchaseOrder order)
        {
            // Builds a goods line for a distribution sub-order, pricing it from TotalFee or from
            // the buyer payment depending on the channel.
            KS2_RetailOrderGoodsInfo rog = new KS2_RetailOrderGoodsInfo();

            // Lines closed by Taobao produce null and are not added.
            if (purchaseOrderGoods.Status == "TRADE_CLOSED_BY_TAOBAO") //交易已被淘宝关闭
            {
                return null;
            }

            // A null Order200Status is replaced with "" so the Contains checks further down cannot
            // throw.
            if (null == purchaseOrderGoods.Order200Status)
            {
                purchaseOrderGoods.Order200Status = "";
            }

            rog.TotalFee = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrderGoods.TotalFee);//折扣后的价格    //折扣价格
            rog.Quantity = (int)purchaseOrderGoods.Num;

            // A zero quantity skips all per-unit prices, including the channel override. Otherwise
            // UnitPrice and DiscountPrice are both TotalFee divided by quantity, and FenxiaoPrice
            // is BuyerPayment divided by quantity.
            if (rog.Quantity != 0)
            {
                rog.UnitPrice = rog.TotalFee / rog.Quantity; //未折扣前价格  
                rog.DiscountPrice = rog.UnitPrice;
                rog.Discount = 1;

                //分销价格
                rog.FenxiaoPrice = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrderGoods.BuyerPayment) / rog.Quantity; //分销价格

                //分销质保金渠道
                if (order.ChannelCode == 200000) //质保金渠道
                {
                    // For channel 200000, the line is priced from the buyer payment. For example,
                    // quantity 2, TotalFee 60 and BuyerPayment 80 give UnitPrice 30, DiscountPrice
                    // 40 and TotalFee 80.
                    rog.DiscountPrice = rog.FenxiaoPrice;
                    rog.TotalFee = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrderGoods.BuyerPayment);
                }
            }

            // The distribution line ID, not an item ID, identifies the line and is also used for
            // the refund lookup.
            rog.EOrderGoodsID = purchaseOrderGoods.FenxiaoId.ToString();
            rog.WebGoodsName = purchaseOrderGoods.Title;
            rog.IsGiftGoods = rog.WebGoodsName.Contains("赠品"); //根据商品的名称判断是否为赠品

            // The SKU outer ID is the barcode, and the item outer ID is kept as the goods number
            // only when that barcode is empty.
            rog.BarCode = purchaseOrderGoods.SkuOuterId;
            if (string.IsNullOrEmpty(rog.BarCode))
            {
                rog.Goods_No = purchaseOrderGoods.ItemOuterId; //定制
            }
            rog.SkuPropertiesName = purchaseOrderGoods.SkuProperties;

            // Set again here so lines with zero quantity, which skipped the block above, also
            // carry a discount of 1.
            rog.Discount = 1;

            if (purchaseOrderGoods.Order200Status.Contains("TRADE_CLOSED") || purchaseOrderGoods.Order200Status.Contains("TRADE_REFUNDING"))
            {
                //退款
                string refundResponse = _apiClient.GetPurchaseRefundById(purchaseOrderGoods.FenxiaoId.ToString(), _ksCustomerEx.SessionKey);
                // With a refund response, the refund fields are filled from its detail. The return
                // courier fields stay empty and the RefundID is a fixed text. With no response,
                // the whole line is discarded.
                if (!string.IsNullOrEmpty(refundResponse))
                {
                    FenxiaoRefundGetResponse response = new TopJsonParser<FenxiaoRefundGetResponse>().Parse(refundResponse);
                    rog.RefundAmount = Convert.ToDecimal(response.RefundDetail.RefundFee);
                    rog.RefundApplyTime = Convert.ToDateTime(response.RefundDetail.RefundCreateTime);
                    rog.RefundReason = response.RefundDetail.RefundReason;
                    rog.HasGoodsReturn = response.RefundDetail.IsReturnGoods;
                    rog.ReturnExpressNo = "";
                    rog.ReturnLogisticsName = "";
                    rog.ReturnPostFee = 0;
                    rog.RefundID = "淘宝分销订单(无退款ID)";
                    // The numeric distribution refund status is turned into the string form used
                    // for trade refunds.
                    rog.RefundStatus = ConvertFenxiaoRefundStatus(response.RefundDetail.RefundStatus);
                }
                else
                {
                    return null;
                }
            }

            return rog;
        }

        /// <summary>
        /// 淘宝分销订单处理为零售单
        /// </summary>
        /// <param name="purchaseOrder"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo PurchaseOrderToEntity(PurchaseOrder purchaseOrder)
        {
            // Maps the distribution purchase order header. Fields the purchase order lacks, such
            // as buyer email and seller Alipay, are set to empty or zero.
            KS2_RetailOrderInfo order = new KS2_RetailOrderInfo();

            // EOrderID comes from the purchase order ID. The related trade ID is kept separately
            // in TCOrderID.
            order.EOrderID = purchaseOrder.Id.ToString();
            order.TCOrderID = purchaseOrder.TcOrderId.ToString();
            order.BuyerRemark = purchaseOrder.Memo;
            order.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            // A non-blank buyer nick marks a retail buyer and goes through the encryption pattern.
            // Otherwise the distributor's username becomes the buyer number.
            if (purchaseOrder.BuyerNick != null && purchaseOrder.BuyerNick.Trim() != "") //零售
            {
                if (TaoBaoSafeController.isEncryptData(purchaseOrder.BuyerNick, "simple"))
                {
                    order.BuyerNo = "";
                    order.BuyerNoEncrypt = purchaseOrder.BuyerNick;
                    order.BuyerNoStringIndex = purchaseOrder.BuyerNick;
                }
                else
                {
                    order.BuyerNo = purchaseOrder.BuyerNick;
                }
            }
            else
            {
                order.BuyerNo = purchaseOrder.DistributorUsername;  //分销
            }

            order.BuyerOpenId = purchaseOrder.BuyerOpenUid;
            order.AlipayTradeNo = purchaseOrder.AlipayNo;
            // Channel 200000 takes the payment from BuyerPayment through Convert.ToDecimal, and
            // other channels take it from DistributorPayment. BuyerPayment itself is always stored
            // as well.
            if (purchaseOrder.ChannelCode == 200000) //质保金渠道
            {
                order.PaymentAmount = Convert.ToDecimal(purchaseOrder.BuyerPayment);
            }
            else
            {
                order.PaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrder.DistributorPayment);
            }
            order.BuyerPayment = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrder.BuyerPayment);
            order.FxSellerNick = purchaseOrder.DistributorUsername;
            order.OrderStatusID = ConvertOrderStatusID(purchaseOrder.Status);
            order.SellerRemark = purchaseOrder.SupplierMemo;

            // Modification, creation, consignment and payment times all go through ConvertService
            // rather than Convert.
            order.Modi_Date = CommonExtend.ConvertService.ConvertToDateTime(purchaseOrder.Modified);
            order.PostFee = CommonExtend.ConvertService.ConvertToDecimal(purchaseOrder.PostFee);
            order.BuyerAlipayNo = "";

            // Receiver fields come from the nested Receiver object. The region is copied without
            // the fallback used for trades.
            if (TaoBaoSafeController.isEncryptData(purchaseOrder.Receiver.Name, "simple"))
            {
                order.ReceiverName = "";
                order.ReceiverNameEncrypt = purchaseOrder.Receiver.Name;
                order.ReceiverNameStringIndex = purchaseOrder.Receiver.Name;
            }
            else
            {
                order.ReceiverName = purchaseOrder.Receiver.Name;
            }

            order.ReceiverState = purchaseOrder.Receiver.State;
            order.ReceiverCity = purchaseOrder.Receiver.City;
            order.ReceiverDistrict = purchaseOrder.Receiver.District;

            if (TaoBaoSafeController.isEncryptData(purchaseOrder.Receiver.Address, "simple"))
            {
                order.ReceiverAddress = "";
                order.ReceiverAddressEncrypt = purchaseOrder.Receiver.Address;
                order.ReceiverAddressStringIndex = purchaseOrder.Receiver.Address;
            }
            else
            {
                order.ReceiverAddress = purchaseOrder.Receiver.Address;
            }

            order.ReceiverZip = purchaseOrder.Receiver.Zip;

            if (TaoBaoSafeController.isEncryptData(purchaseOrder.Receiver.MobilePhone, "phone"))
            {
                order.ReceiverMobile = "";
                order.ReceiverMobileEncrypt = purchaseOrder.Receiver.MobilePhone;
                order.ReceiverMobileStringIndex = purchaseOrder.Receiver.MobilePhone;
            }
            else
            {
                order.ReceiverMobile = purchaseOrder.Receiver.MobilePhone;
            }

            if (TaoBaoSafeController.isEncryptData(purchaseOrder.Receiver.Phone, "simple"))
            {
                order.ReceiverPhone = "";
                order.ReceiverPhoneEncrypt = purchaseOrder.Receiver.Phone;
                order.ReceiverPhoneStringIndex = purchaseOrder.Receiver.Phone;
            }
            else
            {
                order.ReceiverPhone = purchaseOrder.Receiver.Phone;
            }

            order.BuyerEmail = "";
            order.SellerAlipayNo = "";
            order.SellerFlag = 0;
            order.PlatformID = _ksCustomerEx.PlatformID;
            // Note type and payment type are resolved with an empty key, giving whatever the
            // shared converters return for no input.
            order.NoteTypeID = ConvertNoteType("");
            order.PaymentTypeID = ConvertPaymentType("");
            order.InvoiceTypeID = 0;
            order.LogisticsID = _ksCustomerEx.LogisticsID;
            order.Warehouse_No = _ksCustomerEx.Warehouse_No;
            order.InvoiceTitle = "";
            order.InvoiceContent = "";
            order.RetailOrderDate = CommonExtend.ConvertService.ConvertToDateTime(purchaseOrder.Created);
            order.SendTime = CommonExtend.ConvertService.ConvertToDateTime(purchaseOrder.ConsignTime);
            order.PayTime = CommonExtend.ConvertService.ConvertToDateTime(purchaseOrder.PayTime);
            // IsFx marks the order as distribution, as also set for dealer orders.
            order.IsFx = true;
            order.OAID = purchaseOrder.Receiver.Oaid;
            return order;
        }

        #endregion 淘宝分销采购单

        /// <summary>
        /// Maps numeric distribution refund statuses to refund status strings. 1 and 3 to 6 map one
        /// to one, 2 and 12 both give WAIT_BUYER_RETURN_GOODS, 6 and 10 both give
        /// SELLER_REFUSE_BUYER, and any other value gives "".
        /// </summary>
        private string ConvertFenxiaoRefundStatus(long refundStatus)
        {
            string sta = string.Empty;
            switch (refundStatus)
            {
                case 1:
                    sta = "WAIT_SELLER_AGREE";
                    break;

                case 2:
                    sta = "WAIT_BUYER_RETURN_GOODS";
                    break;

                case 3:
                    sta = "WAIT_SELLER_CONFIRM_GOODS";
                    break;

                case 4:
                    sta = "CLOSED";
                    break;

                case 5:
                    sta = "SUCCESS";
                    break;

                case 6:
                    sta = "SELLER_REFUSE_BUYER";
                    break;

                case 12:
                    sta = "WAIT_BUYER_RETURN_GOODS";
                    break;

                case 10:
                    sta = "SELLER_REFUSE_BUYER";
                    break;

                default:
                    sta = "";
                    break;
            }
            return sta;
        }

        #region 金牛宝进销存订单

        /// <summary>
        /// 将金牛宝订单处理为零售单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo JinXiaoOrderMapToEntity(dealer_order order)
        {
            // The header is built first, then every detail not flagged as deleted is added as a
            // goods line.
            KS2_RetailOrderInfo newOrder = JinXiaoOrderToEntity(order);

            foreach (dealer_order_detail orderGoods in order.dealer_order_details.dealer_order_detail)
            {
                KS2_RetailOrderGoodsInfo orderDetail = JinXiaoOrderGoodsToEntity(orderGoods);
                if (null == orderDetail)
                {
                    continue;
                }

                newOrder.KS2_RetailOrderGoods.Add(orderDetail);
            }

            return newOrder;
        }

        /// <summary>
        /// 将金牛宝订单处理为零售单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo JinXiaoOrderToEntity(dealer_order order)
        {
            // Maps a dealer order header. The supplier nick becomes FxSellerNick, and the applier
            // nick is the buyer, run through the encryption pattern.
            KS2_RetailOrderInfo newOrder = new KS2_RetailOrderInfo();
            newOrder.EOrderID = order.dealer_order_id.ToString();
            newOrder.FxSellerNick = order.supplier_nick;

            if (TaoBaoSafeController.isEncryptData(order.applier_nick, "simple"))
            {
                newOrder.BuyerNo = "";
                newOrder.BuyerNoEncrypt = order.applier_nick;
                newOrder.BuyerNoStringIndex = order.applier_nick;
            }
            else
            {
                newOrder.BuyerNo = order.applier_nick;
            }

            newOrder.BuyerOpenId = order.BuyerOpenUid;
            newOrder.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            newOrder.AlipayTradeNo = order.alipay_no;
            // The payment is the order's total_price, with nothing deducted.
            newOrder.PaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(order.total_price);
            newOrder.OrderStatusID = ConvertOrderStatusID(order.order_status);
            newOrder.SellerRemark = order.supplier_memo;
            // Convert.ToInt32 throws if supplier_memo_flag is not numeric.
            newOrder.SellerFlag = Convert.ToInt32(order.supplier_memo_flag);
            newOrder.PostFee = CommonExtend.ConvertService.ConvertToDecimal(order.logistics_fee);
            newOrder.BuyerAlipayNo = "";

            if (TaoBaoSafeController.isEncryptData(order.receiver.name, "simple"))
            {
                newOrder.ReceiverName = "";
                newOrder.ReceiverNameEncrypt = order.receiver.name;
                newOrder.ReceiverNameStringIndex = order.receiver.name;
            }
            else
            {
                newOrder.ReceiverName = order.receiver.name;
            }

            newOrder.ReceiverState = order.receiver.state;
            newOrder.ReceiverCity = order.receiver.city;
            newOrder.ReceiverDistrict = order.receiver.district;

            if (TaoBaoSafeController.isEncryptData(order.receiver.address, "simple"))
            {
                newOrder.ReceiverAddress = "";
                newOrder.ReceiverAddressEncrypt = order.receiver.address;
                newOrder.ReceiverAddressStringIndex = order.receiver.address;
            }
            else
            {
                newOrder.ReceiverAddress = order.receiver.address;
            }

            newOrder.ReceiverZip = order.receiver.zip;

            if (TaoBaoSafeController.isEncryptData(order.receiver.mobile_phone, "phone"))
            {
                newOrder.ReceiverMobile = "";
                newOrder.ReceiverMobileEncrypt = order.receiver.mobile_phone;
                newOrder.ReceiverMobileStringIndex = order.receiver.mobile_phone;
            }
            else
            {
                newOrder.ReceiverMobile = order.receiver.mobile_phone;
            }

            if (TaoBaoSafeController.isEncryptData(order.receiver.phone, "simple"))
            {
                newOrder.ReceiverPhone = "";
                newOrder.ReceiverPhoneEncrypt = order.receiver.phone;
                newOrder.ReceiverPhoneStringIndex = order.receiver.phone;
            }
            else
            {
                newOrder.ReceiverPhone = order.receiver.phone;
            }

            newOrder.BuyerEmail = "";
            newOrder.SellerAlipayNo = "";
            newOrder.PlatformID = _ksCustomerEx.PlatformID;
            newOrder.NoteTypeID = ConvertNoteType("");
            newOrder.PaymentTypeID = ConvertPaymentType("");
            newOrder.InvoiceTypeID = 0;
            newOrder.LogisticsID = _ksCustomerEx.LogisticsID;
            newOrder.Warehouse_No = _ksCustomerEx.Warehouse_No;
            newOrder.InvoiceTitle = "";
            newOrder.InvoiceContent = "";
            newOrder.IsFx = true;

            // Each time is set only when present; otherwise the entity's own default stays in
            // place rather than an explicit null.
            if (null != order.pay_time)
            {
                newOrder.PayTime = Convert.ToDateTime(order.pay_time);
            }
            if (null != order.applied_time)
            {
                newOrder.RetailOrderDate = Convert.ToDateTime(order.applied_time);
            }
            if (null != order.modified_time)
            {
                newOrder.Modi_Date = Convert.ToDateTime(order.modified_time);
            }
            newOrder.OAID = order.OAID;

            return newOrder;
        }

        /// <summary>
        /// 将金牛宝订单处理为零售单的明细
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo JinXiaoOrderGoodsToEntity(dealer_order_detail detail)
        {
            // Maps one dealer order detail. Unit, discounted and total prices are copied from the
            // detail rather than derived.
            KS2_RetailOrderGoodsInfo goods = new KS2_RetailOrderGoodsInfo();

            // Deleted details produce null and are skipped by the caller.
            if (detail.is_deleted == true)
            {
                return null;
            }

            goods.EOrderGoodsID = detail.dealer_detail_id.ToString();
            goods.BarCode = detail.sku_number;
            goods.WebGoodsName = detail.product_title;
            goods.IsGiftGoods = goods.WebGoodsName.Contains("赠品"); //根据商品的名称判断是否为赠品
            goods.SkuPropertiesName = detail.sku_spec;
            goods.Quantity = CommonExtend.ConvertService.ConvertToInt(detail.quantity);
            goods.TotalFee = CommonExtend.ConvertService.ConvertToDecimal(detail.price_count);
            goods.UnitPrice = CommonExtend.ConvertService.ConvertToDecimal(detail.original_price);
            goods.DiscountPrice = CommonExtend.ConvertService.ConvertToDecimal(detail.final_price);

            // FenxiaoPrice is the line total divided by quantity, and zero quantity leaves it
            // unset. For example, price_count 90 over quantity 3 gives 30.
            if (goods.Quantity != 0)
            {
                goods.FenxiaoPrice = CommonExtend.ConvertService.ConvertToDecimal(goods.TotalFee) / goods.Quantity; //分销价格
            }

            goods.Discount = 1;
            return goods;
        }

        #endregion 金牛宝进销存订单

        /// <summary>
        /// Resolves a store shop ID to a customer ID for store-collect trades, returning null when
        /// the shop is unknown.
        /// </summary>
        private string GetCustomerIDByShopID(string shopID)
        {
            #region 查询本地数据

            // The table is loaded on first use and then reused for every later trade handled by
            // this instance.
            if (_dtShopID == null)
            {
                _dtShopID = new KS2_RetailOrderProcess().GetAllCustomerIDByOnlineStore(_ksCustomerEx.KSCustomer_ID);
            }

            // Single quotes are doubled so the shop ID stays a literal in the DataTable filter
            // expression. For example, A'B becomes ShopID = 'A''B', and a null ID is matched as
            // ''.
            DataRow[] dr = _dtShopID.Select(string.Format("ShopID = '{0}'", (shopID ?? string.Empty).Replace("'", "''")));
            // When several rows match, the first row's Customer_id is returned.
            if (dr.GetLength(0) > 0)
            {
                return dr[0]["Customer_id"].ToString();
            }
            else
            {
                return null;
            }

            #endregion 查询本地数据
        }

        /// <summary>
        /// Appends one promotion entry named 权益金 whose amount is the trade's
        /// ExpandCardExpandPriceUsed. It returns true whenever it completes.
        /// </summary>
        private bool AddExpandCardExpandPriceUsed(Trade trade, List<KS2_RetailOrderPromotion> PromotionDetails)
        {
            bool result = false;

            KS2_RetailOrderPromotion kpr = new KS2_RetailOrderPromotion();
            kpr.RetailOrderID = string.Empty;
            kpr.PromotionName = "权益金";
            kpr.DiscountAmount = CommonExtend.ConvertService.ConvertToDecimal(trade.ExpandCardExpandPriceUsed);
            PromotionDetails.Add(kpr);
            result = true;

            return result;
        }
    }
}
