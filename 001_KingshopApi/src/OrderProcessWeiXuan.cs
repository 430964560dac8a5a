/*
 * Converts a WeiXuanOrderInfo into a KS2_RetailOrderInfo entity. TransToEntity, the public entry
 * point, builds the header with TransOrderToEntity and appends a converted line for each entry in
 * itemOrderInfos. It then sets PromotionDetails from TransPromotionToEntity. Order and item
 * amounts arrive in fen and are divided by 100; receiver data is read from the nested
 * consigneeInfo object, and logistics, warehouse and customer values come from _ksCustomerEx.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using Kingshop.Api.WeiXuan;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api
{
    /// <summary>
    /// 微选处理订单
    /// </summary>
    public class OrderProcessWeiXuan : OrderProcess
    {
        public OrderProcessWeiXuan(KSCustomerEx ksCustomerEx) : base(ksCustomerEx) { }

        #region convert to entity

        private KS2_RetailOrderInfo TransOrderToEntity(WeiXuanOrderInfo order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            //订单基本信息

            orderInfo.EOrderID = order.shopOrderId;
            orderInfo.BuyerRemark = order.buyerComment;
            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderInfo.BuyerNo = order.buyerAccountId;

            orderInfo.PaymentTypeID = ConvertPaymentType(string.Empty);
            // For example, a shipExpense of 1250 gives a PostFee of 12.50.
            orderInfo.PostFee = Torvoza.Core.ConvertService.ConvertToDecimal(order.shipExpense) / 100;//分转元
            // PaymentAmount is shopOrderPrice alone; postage is not added to it.
            orderInfo.PaymentAmount = Torvoza.Core.ConvertService.ConvertToDecimal(order.shopOrderPrice) / 100;//分转元
            orderInfo.OrderStatusID = ConvertOrderStatusID(order.orderStatus);
            orderInfo.SellerRemark = order.sellerComment;
            //买家信息
            orderInfo.BuyerAlipayNo = string.Empty;
            // Receiver fields are read from consigneeInfo, which must be non-null on the order.
            orderInfo.ReceiverName = order.consigneeInfo.receiverName;
            orderInfo.ReceiverState = order.consigneeInfo.receiverProvince;
            orderInfo.ReceiverCity = order.consigneeInfo.receiverCity;
            orderInfo.ReceiverDistrict = order.consigneeInfo.receiverArea;
            orderInfo.ReceiverAddress = order.consigneeInfo.receiverAddress;
            orderInfo.ReceiverZip = order.consigneeInfo.receiverZip;
            orderInfo.ReceiverMobile = order.consigneeInfo.receiverMobile;
            orderInfo.ReceiverPhone = order.consigneeInfo.receiverPhone;
            orderInfo.BuyerAlipayNo = string.Empty;
            orderInfo.SellerAlipayNo = string.Empty;

            //系统栏信息
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            // Note and invoice types come from the base converters given empty input, with the
            // invoice type also keyed by EPlatform.微选; the payment type above is derived the same
            // way.
            orderInfo.NoteTypeID = ConvertNoteType(string.Empty);
            orderInfo.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.微选);
            orderInfo.InvoiceTitle = string.Empty;
            orderInfo.InvoiceContent = string.Empty;
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            //订单时间问题

            if (string.IsNullOrWhiteSpace(order.createdStr) || order.createdStr.StartsWith("0001-01-01") || order.createdStr.StartsWith("1970-01-01"))
                orderInfo.RetailOrderDate = null;
            else
                orderInfo.RetailOrderDate = Torvoza.Core.ConvertService.ConvertToDateTime(order.createdStr);

            // FinishTime is always null from this converter.
            orderInfo.FinishTime = null;

            // As with createdStr, blank strings and those starting with 0001-01-01 or 1970-01-01
            // are stored as null for the pay and ship times.
            if (string.IsNullOrWhiteSpace(order.payTimeStr) || order.payTimeStr.StartsWith("0001-01-01") || order.payTimeStr.StartsWith("1970-01-01"))
                orderInfo.PayTime = null;
            else
                orderInfo.PayTime = Torvoza.Core.ConvertService.ConvertToDateTime(order.payTimeStr);

            if (string.IsNullOrWhiteSpace(order.shipTimeStr) || order.shipTimeStr.StartsWith("0001-01-01") || order.shipTimeStr.StartsWith("1970-01-01"))
                orderInfo.SendTime = null;
            else
                orderInfo.SendTime = Torvoza.Core.ConvertService.ConvertToDateTime(order.shipTimeStr);

            orderInfo.InvoicCode = string.Empty;
            return orderInfo;
        }

        /// <summary>
        /// Maps one item order onto a goods line keyed by itemOrderId, with skuCode as the barcode
        /// and skuId as the SKU ID.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(WeiXuanItemDetailInfo item)
        {
            KS2_RetailOrderGoodsInfo orderGoods = new KS2_RetailOrderGoodsInfo();
            orderGoods.EOrderGoodsID = item.itemOrderId;
            orderGoods.Quantity = Torvoza.Core.ConvertService.ConvertToInt(item.number);
            // Unit and discount price are both nowPrice in yuan, so Discount is fixed at 1. A
            // nowPrice of 1250 with number 3 gives 12.50 each and a TotalFee of 37.50.
            orderGoods.UnitPrice = Torvoza.Core.ConvertService.ConvertToDecimal(item.nowPrice) / 100;
            orderGoods.DiscountPrice = Torvoza.Core.ConvertService.ConvertToDecimal(item.nowPrice) / 100;//分转元
            orderGoods.Discount = 1;
            orderGoods.TotalFee = orderGoods.Quantity * orderGoods.DiscountPrice; //商品总金额
            orderGoods.WebGoodsName = item.itemCode;//商品名称
            orderGoods.BarCode = item.skuCode;//条码
            orderGoods.SkuPropertiesName = string.Empty;//SKU描述
            orderGoods.RefundID = string.Empty;//退单号
            // refundStatus is turned into a string before the blank check; a blank result gives an
            // empty refund status, and any other value is mapped by ConvertGoodsRefundStatusID.
            orderGoods.RefundStatus = string.IsNullOrWhiteSpace(item.refundStatus.ToString()) ? "" : ConvertGoodsRefundStatusID(item.refundStatus.ToString());//退款状态
            orderGoods.SkuID = item.skuId;

            return orderGoods;
        }

        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(WeiXuanOrderInfo order)
        {
            List<KS2_RetailOrderPromotion> promotionInfos = new List<KS2_RetailOrderPromotion>();
            // Each promotionInfo entry becomes one record holding its name and PromoPrice as a
            // decimal; the other fields are blank or 0.
            foreach (WeiXuanPromotion item in order.promotionInfo)
            {
                KS2_RetailOrderPromotion p = new KS2_RetailOrderPromotion();
                p.RetailOrderID = string.Empty;
                p.PromotionName = item.PromoName;
                p.DiscountAmount = Torvoza.Core.ConvertService.ConvertToDecimal(item.PromoPrice);
                p.GiftItemName = string.Empty;
                p.GiftItemQuantity = 0;
                p.SkuID = string.Empty;
                promotionInfos.Add(p);
            }
            return promotionInfos;

        }

        public KS2_RetailOrderInfo TransToEntity(WeiXuanOrderInfo order)
        {
            // The header is built before the loop, and promotions are attached after the goods
            // lines.
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            foreach (WeiXuanItemDetailInfo item in order.itemOrderInfos)
            {
                KS2_RetailOrderGoodsInfo orderGoodsInfo = TransOrderGoodsToEntity(item);
                orderInfo.KS2_RetailOrderGoods.Add(orderGoodsInfo);
            }

            orderInfo.PromotionDetails = TransPromotionToEntity(order);
            return orderInfo;
        }
        #endregion
    }
}
