/*
 * Converts an OrderInfo and its goods lines into a KS2_RetailOrderInfo entity. TransToEntity is
 * the entry point: it builds the order header with TransOrderToEntity, then converts each
 * OrderGoodsInfo with TransOrderGoodsToEntity and appends it to the order's KS2_RetailOrderGoods
 * list. Store-level defaults such as customer ID, platform ID, logistics and warehouse come from
 * the _ksCustomerEx settings held by the OrderProcess base. The status mapping depends on the
 * customer's platform ID. Goods refund statuses can be filtered through lstExcludeRefundStatus,
 * which callers must set before converting.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using Kingshop.Api.JuMei;
using Kingshop.Api.Central;
using CommonExtend;
using System.Linq;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api
{
    /// <summary>
    /// 中台订单处理
    /// </summary>
    public class OrderProcessCentral : OrderProcess
    {

        /// <summary>
        /// Reports 60 for this processor, and the setter stores nothing, so assigning PlatformID
        /// leaves the reported value at 60. The conversions below read the platform from
        /// _ksCustomerEx.PlatformID instead of this property.
        /// </summary>
        public override int PlatformID
        {
            get { return 60; }
            set
            {
                
            }
            
        }
        /// <summary>
        /// Optional list of raw goods refund status values to treat as no refund. It is null by
        /// default, and then only the built-in checks in TransOrderGoodsToEntity apply. Set it
        /// before calling TransToEntity, since each goods line reads it during conversion.
        /// </summary>
        public List<string> lstExcludeRefundStatus = null;

        /// <summary>
        /// Passes the customer settings to OrderProcess; the conversion methods read store defaults
        /// from _ksCustomerEx.
        /// </summary>
        public OrderProcessCentral(KSCustomerEx ksCustomerEx) : base(ksCustomerEx) { }
        public KS2_RetailOrderInfo TransToEntity(OrderInfo order)
        {

            // The header must be built first because the loop below reads orderInfo.Entrance,
            // which TransOrderToEntity copies from order.Entrance.
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            foreach (OrderGoodsInfo item in order.orderGoodsItemList)
            {
                // Each goods line is converted on its own; an empty orderGoodsItemList adds no
                // goods lines to the order.
                KS2_RetailOrderGoodsInfo orderGoodsInfo = TransOrderGoodsToEntity(item);
                if (orderInfo.Entrance == "wx_video_xd")//订单进请入口为分销小店
                    orderGoodsInfo.WebGoodsNum = item.GoodsNo;
                orderInfo.KS2_RetailOrderGoods.Add(orderGoodsInfo);
            }
            return orderInfo;
        }

        private KS2_RetailOrderInfo TransOrderToEntity(OrderInfo order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            //订单基本信息

            orderInfo.EOrderID = order.OrderID;
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            orderInfo.AlipayTradeNo = order.DealCode;
            

            // Blank dates, and those starting with 0001-01-01 (DateTime.MinValue) or 1970-01-01
            // (the Unix epoch), are treated as unset and stored as null. The same rule is applied
            // to LastUpdateDate and PayDate below.
            if (string.IsNullOrWhiteSpace(order.BillDate) || order.BillDate.StartsWith("0001-01-01") || order.BillDate.StartsWith("1970-01-01"))
                orderInfo.RetailOrderDate = null;
            else
                orderInfo.RetailOrderDate = order.BillDate.ConvertToDateTime();

            if (string.IsNullOrWhiteSpace(order.LastUpdateDate) || order.LastUpdateDate.StartsWith("0001-01-01") || order.LastUpdateDate.StartsWith("1970-01-01"))
                orderInfo.Modi_Date = null;
            else
                orderInfo.Modi_Date = order.LastUpdateDate.ConvertToDateTime();

            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            if (string.IsNullOrWhiteSpace(order.PayDate) || order.PayDate.StartsWith("0001-01-01") || order.PayDate.StartsWith("1970-01-01"))
                orderInfo.PayTime = null;
            else
                orderInfo.PayTime = order.PayDate.ConvertToDateTime();

            // LogisticsType is passed as an empty string when null. The payment type it yields
            // decides later whether the status is forced to 2.
            orderInfo.PaymentTypeID = ConvertPaymentType(order.LogisticsType ?? string.Empty);
            orderInfo.PostFee = order.PostFee.ConvertToDecimal();
            orderInfo.PaymentAmount = order.PayAmount.ConvertToDecimal();
            orderInfo.TCOrderID = order.TaobaoFxId;
            //淘宝订单状态
            if (_ksCustomerEx.PlatformID == 40)
            {
                // 已暂停：partial_paid
                // 等待支付：pending
                // 已支付：authorized  
                // 已起草：draft
                // 已冻结：frozentrial
                // 已关闭：voided
                // 已完成：complete
                // 货到付款：cod
                //团购未成功：fail

                if (order.OrderStatus == "authorized" || order.OrderStatus == "pending" || order.OrderStatus == "partial_paid")
                {
                    // For platform 40, statuses not listed here (draft, frozentrial, complete,
                    // fail and others) leave OrderStatusID at its default value.
                    orderInfo.OrderStatusID = 1;
                }
                else if (order.OrderStatus == "paid")
                {
                    // A "paid" order is split by ShippingStatus: "fulfilled" gives 5, and any
                    // other value, including null, gives 3.
                    if (order.ShippingStatus == "fulfilled")
                    {
                        orderInfo.OrderStatusID = 5;
                    }
                    else
                    {
                        orderInfo.OrderStatusID = 3;
                    }
                }
                else if (order.OrderStatus == "refunded" || order.OrderStatus == "partially_refunded")
                {
                    // Full and partial refunds share one mapping: "fulfilled" gives 11, and
                    // anything else gives 24.
                    if (order.ShippingStatus == "fulfilled")
                    {
                        orderInfo.OrderStatusID = 11;
                    }
                    else
                    {
                        orderInfo.OrderStatusID = 24;
                    }
                }
                else if (order.OrderStatus == "voided")
                {
                    orderInfo.OrderStatusID = 9;
                }
                else if (order.OrderStatus == "cod")
                {
                    orderInfo.OrderStatusID = 2;
                }
                // A "cod" order maps to 2 above and gets the cash-on-delivery payment type here.
                if (orderInfo.OrderStatusID == 2)
                {
                    //货到付款
                    orderInfo.PaymentTypeID = 1;
                }
            }
            else
            {
                // Every platform other than 40 passes the raw status string to
                // ConvertOrderStatusIDOtherPlatFormID.
                orderInfo.OrderStatusID = ConvertOrderStatusIDOtherPlatFormID(order.OrderStatus);
            }


            // Runs after both branches, so on any platform a payment type of 1 replaces whatever
            // status was mapped above with 2. Moving it earlier would let the mapping overwrite
            // it.
            if (orderInfo.PaymentTypeID == 1) orderInfo.OrderStatusID = 2;

            orderInfo.SellerRemark = order.SellerRemark;
            orderInfo.BuyerRemark = order.buyerRemark;

            //买家信息
            orderInfo.BuyerAlipayNo = "";
            orderInfo.ReceiverName = order.ReceiverName;

            orderInfo.ReceiverCountry = order.ReceiverCountry;
            orderInfo.ReceiverState = order.ReceiverProvince;
            orderInfo.ReceiverCity = order.ReceiverCity;
            orderInfo.ReceiverDistrict = order.ReceiverDistrict;
            orderInfo.ReceiverStreet = order.ReceiverStreet;

            orderInfo.ReceiverAddress = order.ReceiverAddress;

            orderInfo.ReceiverZip = order.ReceiverZip;
            orderInfo.ReceiverMobile = order.ReceiverMobile;
            orderInfo.ReceiverPhone = order.ReceiverTel;
            orderInfo.BuyerEmail = order.buyerEmail;
            orderInfo.SellerAlipayNo = "";


            //系统栏信息
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            // A blank logistics ID or send warehouse on the order falls back to the customer's
            // configured default.
            orderInfo.LogisticsID = string.IsNullOrWhiteSpace(order.LogisticsId) ? _ksCustomerEx.LogisticsID : order.LogisticsId;
            orderInfo.ExpressNo = order.TrackingNo;
            orderInfo.Warehouse_No = string.IsNullOrWhiteSpace(order.SendWarehouse) ? _ksCustomerEx.Warehouse_No : order.SendWarehouse;
            orderInfo.OrderType = order.orderType;
            orderInfo.BuyerNo = order.MemberName;
            orderInfo.PromotionDetails = order.PromotionDetails;
            orderInfo.VerificationCode = order.fetchCode;
            orderInfo.OnlineArea_ID = order.ShopNo;
            orderInfo.SellerFlag = order.SellerFlag;
            // Only order type 2 copies the own-pick time and site fields and resets OwnPickStatus
            // to 0; other order types leave them unset.
            if (orderInfo.OrderType == 2)
            {
                orderInfo.OwnPickTime = order.user_time.ConvertToString();
                orderInfo.OwnPickSiteID = order.ownPickSiteID;
                orderInfo.OwnPickSiteName = order.ownPickSiteName;
                orderInfo.OwnPickSiteCusID = order.ownPickSiteCusID;
                //记录订单的自提状态
                orderInfo.OwnPickStatus = 0;
            }

            // Encrypted receiver values and their index strings are copied as given, next to the
            // plain fields above, with no check of their content.
            orderInfo.ReceiverNameEncrypt = order.ReceiverNameEncrypt;
            orderInfo.ReceiverNameStringIndex = order.ReceiverNameStringIndex;
            orderInfo.ReceiverMobileEncrypt = order.ReceiverMobileEncrypt;
            orderInfo.ReceiverMobileStringIndex = order.ReceiverMobileStringIndex;
            orderInfo.ReceiverPhoneEncrypt = order.ReceiverTelEncrypt;
            orderInfo.ReceiverPhoneStringIndex = order.ReceiverTelStringIndex;
            orderInfo.ReceiverAddressEncrypt = order.ReceiverAddressEncrypt;
            orderInfo.ReceiverAddressStringIndex = order.ReceiverAddressStringIndex;

            //订单需要发货时间
            orderInfo.SendLimitDate = UstomConvert.ToDateTimeOrNull(order.SendLimitDate, null);

            orderInfo.BizType = order.BizType;
            orderInfo.IsYinZunDa = order.IsYinZunDa;
            //添加获取订单配送方式 当平台缺失信息时
            if (_ksCustomerEx.PlatformID == 38 && orderInfo.OrderType == 6)
            {
                // Only for platform 38 with order type 6 is LogisticsType also read as an integer
                // delivery mode. It is the same field that fed ConvertPaymentType above.
                orderInfo.DeliveryMode = CommonExtend.ConvertService.ConvertToInt(order.LogisticsType);
            }
            orderInfo.FenXiaoMan = order.FenXiaoMan;
            orderInfo.SecondFenXiaoMan = order.SecondFenXiaoMan;
            orderInfo.OAID = order.OAID;
            orderInfo.Entrance = order.Entrance;
            orderInfo.OutOrderNo = order.OutOrderNo;
            orderInfo.OutWaybillOrderCode = order.OutWaybillOrderCode;
            orderInfo.OutAppId = order.OutAppId;
            orderInfo.wid = order.wid;
            orderInfo.RemoteServiceType = order.RemoteServiceType;
            orderInfo.IsRisk = order.IsRisk;

            return orderInfo;
        }


        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(OrderGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo orderGoods = new KS2_RetailOrderGoodsInfo();
            orderGoods.Quantity = item.Quantity;
            orderGoods.EOrderGoodsID = item.SubOrderId;
            orderGoods.DiscountPrice = item.DiscountPrice;
            orderGoods.UnitPrice = item.UnitPrice;
            orderGoods.Discount = item.Discount;
            orderGoods.TotalFee = item.Amount;
            orderGoods.BarCode = item.Sku;
            orderGoods.Goods_No = item.GoodsNo;
            orderGoods.SkuPropertiesName = item.SkuPropertiesName;
            orderGoods.RefundID = item.RefundID;
            // RefundStatus stays null when the raw value is null or empty, equals "none", equals
            // "0" on platforms 34 or 36, or appears in lstExcludeRefundStatus. For example, "0" on
            // platform 34 gives null, while "0" on another platform is passed to
            // ConvertGoodsRefundStatusIDOtherPlatFormID.
            if (string.IsNullOrEmpty(item.RefundStatus) || item.RefundStatus == "none" || (item.RefundStatus == "0" && (_ksCustomerEx.PlatformID == 34 || _ksCustomerEx.PlatformID == 36)) || (lstExcludeRefundStatus != null && lstExcludeRefundStatus.Contains(item.RefundStatus)))
            {
                orderGoods.RefundStatus = null;
            }
            else
            {
                orderGoods.RefundStatus = ConvertGoodsRefundStatusIDOtherPlatFormID(item.RefundStatus);
            }
            orderGoods.IsGiftGoods = item.IsGift.ConvertToBool();
            orderGoods.WebBarcodeNum = item.WebBarcodeNum;
            orderGoods.WebGoodsName = item.Title;
            orderGoods.RefundAmount = item.RefundAmount;
            orderGoods.SkuID = item.WebBarcodeNum;
            orderGoods.HasGoodsReturn = item.HasGoodsReturn;
            orderGoods.SFFreeDelivery = item.SFFreeDelivery;
            return orderGoods;

        }
    }
}
