/*
 * Converts a PinDuoDuoOrderInfo into a KS2_RetailOrderInfo entity with goods lines and a list of
 * promotion records. TransToEntity builds the header, then converts each goods entry, passing down
 * the order's after_sales_status and order_sn. It then attaches promotions built from the three
 * discount amounts. Receiver name, address and phone pass through PDDSafeController: values it
 * recognizes as encrypted move to the Encrypt and StringIndex fields, and the plain field is
 * blanked.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using Kingshop.Api.PinDuoDuo;
using CommonExtend;
using Kingshop.Safe.Controller;
namespace Kingshop.Api
{
    public class OrderProcessPinDuoDuo : OrderProcess
    {
        public OrderProcessPinDuoDuo(KSCustomerEx ksCustomerEx) : base(ksCustomerEx) { }

        #region ConverToEntity

        /// <summary>
        /// 拼多多转回E店宝
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(PinDuoDuoOrderInfo order)
        {
            // The header is built first; goods lines are then appended to its KS2_RetailOrderGoods
            // list.
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            foreach (PinDuoDuoGoodsInfo item in order.PinDuoDuoGoodsInfo)
            {
                // Refund status is order-level here: the same after_sales_status is applied to
                // every goods line.
                KS2_RetailOrderGoodsInfo orderGoodsInfo = TransOrderGoodsToEntity(item, order.after_sales_status, order.order_sn);
                orderInfo.KS2_RetailOrderGoods.Add(orderGoodsInfo);
            }
            // Promotions are built after the goods loop and set as the header's PromotionDetails.
            orderInfo.PromotionDetails = TransPromotionToEntity(order);
            return orderInfo;
        }


        private KS2_RetailOrderInfo TransOrderToEntity(PinDuoDuoOrderInfo order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            //订单基本信息

            orderInfo.EOrderID = order.order_sn;

            //特殊情况：补发单，会员号类返回的是订单编号

            orderInfo.BuyerRemark = order.buyer_memo;//买家备注

            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            // BuyerNo is always empty for these orders.
            orderInfo.BuyerNo = string.Empty;

            orderInfo.PaymentTypeID = ConvertPaymentType(string.Empty);
            orderInfo.PostFee = CommonExtend.ConvertService.ConvertToDecimal(order.postage);
            // Adds the platform discount back onto the paid amount: a pay_amount of 90 with a
            // platform_discount of 10 gives 100.
            orderInfo.PaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(order.pay_amount) + CommonExtend.ConvertService.ConvertToDecimal(order.platform_discount);//支付总价：包含运费；
            // A risk_control_status of 1 forces status 1 whatever the order_status; any other
            // value uses the ConvertOrderStatusID mapping.
            orderInfo.OrderStatusID = ConvertService.ConvertToInt(order.risk_control_status) == 1 ? 1 : ConvertOrderStatusID(order.order_status);
            orderInfo.SellerRemark = order.remark; //客服备注

            //买家信息
            orderInfo.BuyerAlipayNo = string.Empty;
            // An encrypted name leaves ReceiverName empty. The ciphertext is kept along with an
            // index from GetIndexData called with argument 1, the same argument used for the
            // address below.
            if (PDDSafeController.isEncryptData(order.receiver_name))
            {
                orderInfo.ReceiverName = "";
                orderInfo.ReceiverNameEncrypt = order.receiver_name;
                orderInfo.ReceiverNameStringIndex = PDDSafeController.GetIndexData(order.receiver_name, 1);
            }
            else
            {
                orderInfo.ReceiverName = order.receiver_name;
            }
            orderInfo.ReceiverState = order.province;
            orderInfo.ReceiverCity = order.city;
            orderInfo.ReceiverDistrict = order.town;

            //使用新的加密数据，如果历史加密过的，该推送该处留空；
            if (PDDSafeController.isEncryptData(order.address))
            {
                orderInfo.ReceiverAddress = "";
                orderInfo.ReceiverAddressEncrypt = order.address;
                orderInfo.ReceiverAddressStringIndex = PDDSafeController.GetIndexData(order.address, 1);
            }
            else
            {
                orderInfo.ReceiverAddress = order.address;
            }

            orderInfo.ReceiverZip = string.Empty;

            // One phone value feeds both mobile and phone. When it is encrypted, both plain fields
            // are blanked, and the phone Encrypt and StringIndex fields copy the mobile ones,
            // whose index uses argument 2.
            if (PDDSafeController.isEncryptData(order.receiver_phone))
            {
                orderInfo.ReceiverMobile = "";
                orderInfo.ReceiverPhone = "";
                orderInfo.ReceiverMobileEncrypt = order.receiver_phone;
                orderInfo.ReceiverMobileStringIndex = PDDSafeController.GetIndexData(order.receiver_phone, 2);
                orderInfo.ReceiverPhoneEncrypt = orderInfo.ReceiverMobileEncrypt;
                orderInfo.ReceiverPhoneStringIndex = orderInfo.ReceiverMobileStringIndex;
            }
            else
            {
                orderInfo.ReceiverMobile = order.receiver_phone;
                orderInfo.ReceiverPhone = order.receiver_phone;
            }

            orderInfo.BuyerAlipayNo = string.Empty;
            orderInfo.SellerAlipayNo = string.Empty;


            //系统栏信息
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            // Note type and invoice type come from the base converters given empty input, with the
            // invoice type also keyed by EPlatform.拼多多; the payment type above is derived the same
            // way.
            orderInfo.NoteTypeID = ConvertNoteType(string.Empty);
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            orderInfo.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.拼多多);
            orderInfo.InvoiceTitle = string.Empty;
            orderInfo.InvoiceContent = string.Empty;
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.OAID = order.open_address_id;


            // Blank dates, or those beginning 0001-01-01 or 1970-01-01, are stored as null. The
            // same check applies to confirm_time for PayTime and shipping_time for SendTime.
            if (string.IsNullOrWhiteSpace(order.created_time) || order.created_time.StartsWith("0001-01-01") || order.created_time.StartsWith("1970-01-01"))
                orderInfo.RetailOrderDate = null;
            else
                orderInfo.RetailOrderDate = order.created_time.ConvertToDateTime();

            // FinishTime is always null from this converter.
            orderInfo.FinishTime = null;

            if (string.IsNullOrWhiteSpace(order.confirm_time) || order.confirm_time.StartsWith("0001-01-01") || order.confirm_time.StartsWith("1970-01-01"))
                orderInfo.PayTime = null;
            else
                orderInfo.PayTime = order.confirm_time.ConvertToDateTime();

            if (string.IsNullOrWhiteSpace(order.shipping_time) || order.shipping_time.StartsWith("0001-01-01") || order.shipping_time.StartsWith("1970-01-01"))
                orderInfo.SendTime = null;
            else
                orderInfo.SendTime = order.shipping_time.ConvertToDateTime();
            orderInfo.InvoicCode = string.Empty;
            return orderInfo;
        }


        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(PinDuoDuoGoodsInfo item, string after_sales_status, string EOrderID)
        {
            KS2_RetailOrderGoodsInfo orderGoods = new KS2_RetailOrderGoodsInfo();
            // is_gift is converted once and drives the price, discount and gift flag on this line.
            bool goods_is_gift = ConvertService.ConvertToBool(item.is_gift);
            // The goods line ID joins the trimmed order number and SKU ID with no separator:
            // "A100" and "55" give "A10055".
            orderGoods.EOrderGoodsID = EOrderID.Trim() + item.sku_id.Trim();  //比较特殊（拼多多的EOrderGoodsID 值用亿订单编号+SkuID）
            orderGoods.Quantity = ConvertService.ConvertToInt(item.goods_count);   //商品数量
            // Gift lines get a DiscountPrice and Discount of 0, so their TotalFee is 0. A non-gift
            // line of 2 at 15 gives a TotalFee of 30.
            orderGoods.DiscountPrice = goods_is_gift ? 0 : ConvertService.ConvertToDecimal(item.goods_price);        //折扣价格（实付）
            orderGoods.UnitPrice = goods_is_gift ? ConvertService.ConvertToDecimal(item.goods_price) : 0;  //折扣价格（销售价格）
            orderGoods.Discount = goods_is_gift ? 0 : 1; //折扣 只有拼多多特殊处理
            orderGoods.TotalFee = orderGoods.Quantity * orderGoods.DiscountPrice; //商品总金额
            orderGoods.WebGoodsName = item.goods_name;//商品名称
            orderGoods.BarCode = item.outer_id;//条码
            orderGoods.SkuPropertiesName = string.Empty;//SKU描述
            orderGoods.RefundID = string.Empty;//退单号
            // An after-sales status that converts to 0 gives an empty refund status; other values
            // are trimmed and mapped by ConvertGoodsRefundStatusID.
            orderGoods.RefundStatus = ConvertService.ConvertToInt(after_sales_status) == 0 ? "" : ConvertGoodsRefundStatusID(after_sales_status.Trim());////退款状态
            orderGoods.SkuID = item.sku_id;
            orderGoods.IsGiftGoods = goods_is_gift;

            return orderGoods;

        }


        /// <summary>
        /// 转换优惠信息
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(PinDuoDuoOrderInfo order)
        {
            List<KS2_RetailOrderPromotion> promotionInfos = new List<KS2_RetailOrderPromotion>();
            // Each discount present is added as its own promotion object.
            KS2_RetailOrderPromotion p = new KS2_RetailOrderPromotion();
            // A nonzero check also passes negative amounts. Records are appended in the order
            // platform, seller, capital-free, and an order with all three at 0 gives an empty
            // list.
            if (ConvertService.ConvertToDecimal(order.platform_discount) != 0)
            {
                p.RetailOrderID = string.Empty;
                p.PromotionName = "平台优惠金额";
                p.DiscountAmount = CommonExtend.ConvertService.ConvertToDecimal(order.platform_discount); ;
                p.GiftItemName = string.Empty;
                p.GiftItemQuantity = 0;
                p.SkuID = string.Empty;
                promotionInfos.Add(p);
            }

            if (ConvertService.ConvertToDecimal(order.seller_discount) != 0)
            {
                p = new KS2_RetailOrderPromotion();
                p.RetailOrderID = string.Empty;
                p.PromotionName = "商家优惠金额";
                p.DiscountAmount = CommonExtend.ConvertService.ConvertToDecimal(order.seller_discount);
                p.GiftItemName = string.Empty;
                p.GiftItemQuantity = 0;
                p.SkuID = string.Empty;
                promotionInfos.Add(p);
            }

            if (ConvertService.ConvertToDecimal(order.capital_free_discount) != 0)
            {
                p = new KS2_RetailOrderPromotion();
                p.RetailOrderID = string.Empty;
                p.PromotionName = "团长免单金额";
                p.DiscountAmount = CommonExtend.ConvertService.ConvertToDecimal(order.capital_free_discount);
                p.GiftItemName = string.Empty;
                p.GiftItemQuantity = 0;
                p.SkuID = string.Empty;
                promotionInfos.Add(p);
            }

            return promotionInfos;
        }


        #endregion
    }
}
