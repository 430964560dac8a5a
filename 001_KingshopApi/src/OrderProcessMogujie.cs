/*
 * Converts a MogujieOrderInfo into KS2_RetailOrderInfo. TransToEntity first builds the header with
 * TransOrderToEntity, then adds one goods line per itemOrderInfos entry and a promotion list built
 * from promotionInfo. Order-level and item prices are divided by 100 during conversion. Shop-level
 * values such as customer, platform, logistics and warehouse come from the _ksCustomerEx passed to
 * the base constructor. Payment, note and invoice types are derived from empty strings, so they
 * depend only on the base class conversions and not on order data.
 */
using Kingshop.Api.Mogujie;
using Kingshop.Entity;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;


namespace Kingshop.Api
{
    public class OrderProcessMogujie : OrderProcess
    {
        public OrderProcessMogujie(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { }


        /// <summary>
        /// Builds the header, so consigneeInfo must be non-null because every receiver field is
        /// read from it. FinishTime is always null here, and invoice title, content and code are
        /// empty.
        /// </summary>
        private KS2_RetailOrderInfo TransOrderToEntity(MogujieOrderInfo order)
        {
            KS2_RetailOrderInfo orderEntity = new KS2_RetailOrderInfo();
            orderEntity.EOrderID = order.shopOrderId;
            orderEntity.BuyerRemark = order.buyerComment;
            orderEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderEntity.BuyerNo = order.buyerAccountId;
            // No order field is passed, so every order gets whatever payment type the base
            // conversion returns for an empty string. The same holds for the note type and the
            // invoice type below, the latter under EPlatform.淘宝.
            orderEntity.PaymentTypeID = ConvertPaymentType(string.Empty);
            // Both fee and order price are divided by 100: a shipExpense of 800 becomes 8, and a
            // shopOrderPrice of 12990 becomes 129.90. PaymentAmount is taken straight from
            // shopOrderPrice, without adding PostFee.
            orderEntity.PostFee = ConvertService.ConvertToDecimal(order.shipExpense) / 100;
            orderEntity.PaymentAmount = ConvertService.ConvertToDecimal(order.shopOrderPrice) / 100;
            orderEntity.OrderStatusID = ConvertOrderStatusID(order.orderStatus);
            orderEntity.SellerRemark = order.sellerComment;
            orderEntity.BuyerAlipayNo = string.Empty;
            orderEntity.ReceiverName = order.consigneeInfo.receiverName;
            orderEntity.ReceiverState = order.consigneeInfo.receiverProvince;
            orderEntity.ReceiverCity = order.consigneeInfo.receiverCity;
            orderEntity.ReceiverDistrict = order.consigneeInfo.receiverArea;
            orderEntity.ReceiverAddress = order.consigneeInfo.receiverAddress;
            orderEntity.ReceiverZip = order.consigneeInfo.receiverZip;
            orderEntity.ReceiverMobile = order.consigneeInfo.receiverMobile;
            orderEntity.ReceiverPhone = order.consigneeInfo.receiverPhone;
            orderEntity.BuyerAlipayNo = string.Empty;
            orderEntity.SellerAlipayNo = string.Empty;
            orderEntity.PlatformID = _ksCustomerEx.PlatformID;
            orderEntity.NoteTypeID = ConvertNoteType(string.Empty);
            orderEntity.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.淘宝);
            orderEntity.InvoiceTitle = string.Empty;
            orderEntity.InvoiceContent = string.Empty;
            orderEntity.LogisticsID = _ksCustomerEx.LogisticsID;
            orderEntity.Warehouse_No = _ksCustomerEx.Warehouse_No;
            // Blank strings, and strings starting with the DateTime.MinValue date or the Unix
            // epoch date, count as no date, so RetailOrderDate stays null. The pay and ship times
            // below use the same test.
            if (string.IsNullOrWhiteSpace(order.createdStr) || order.createdStr.StartsWith("0001-01-01")||order.createdStr.StartsWith("1970-01-01"))
            {
                orderEntity.RetailOrderDate = null;
            }
            else
            {
                orderEntity.RetailOrderDate = ConvertService.ConvertToDateTime(order.createdStr);
            }
            orderEntity.FinishTime = null;
            if (string.IsNullOrWhiteSpace(order.payTimeStr) || order.payTimeStr.StartsWith("0001-01-01")|| order.payTimeStr.StartsWith("1970-01-01"))
            {
                orderEntity.PayTime = null;
            }
            else
            {
                orderEntity.PayTime = ConvertService.ConvertToDateTime(order.payTimeStr);
            }
            if (string.IsNullOrWhiteSpace(order.shipTimeStr) || order.shipTimeStr.StartsWith("0001-01-01") || order.shipTimeStr.StartsWith("1970-01-01"))
            {
                orderEntity.SendTime = null;
            }
            else
            {
                orderEntity.SendTime = ConvertService.ConvertToDateTime(order.shipTimeStr);
            }
            orderEntity.InvoicCode = string.Empty;

            return orderEntity;
        }

        /// <summary>
        /// Converts one item order with prices divided by 100. A nowPrice of 2500 and a number of 2
        /// give UnitPrice 25, DiscountPrice 25 and TotalFee 50. TotalFee uses the already converted
        /// Quantity and DiscountPrice, so both must be set first.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(MogujieItemDetailInfo item)
        {

            KS2_RetailOrderGoodsInfo orderGoodEntity = new KS2_RetailOrderGoodsInfo();
            orderGoodEntity.EOrderGoodsID = item.itemOrderId;
            orderGoodEntity.Quantity = ConvertService.ConvertToInt(item.number);
            orderGoodEntity.UnitPrice = ConvertService.ConvertToDecimal(item.nowPrice) / 100;
            orderGoodEntity.DiscountPrice = ConvertService.ConvertToDecimal(item.nowPrice) / 100;
            orderGoodEntity.Discount = 1;
            orderGoodEntity.TotalFee = orderGoodEntity.Quantity * orderGoodEntity.DiscountPrice;
            orderGoodEntity.WebGoodsName = item.itemCode;
            orderGoodEntity.BarCode = item.skuCode;
            orderGoodEntity.SkuPropertiesName = string.Empty;
            orderGoodEntity.RefundID = string.Empty;
            // refundStatus is turned into text first. A blank result stores an empty status;
            // otherwise the base ConvertGoodsRefundStatusID maps it.
            orderGoodEntity.RefundStatus = string.IsNullOrWhiteSpace(item.refundStatus.ToString()) ? "" : ConvertGoodsRefundStatusID(item.refundStatus.ToString());
            orderGoodEntity.SkuID = item.skuId;

            return orderGoodEntity;
        }

        /// <summary>
        /// Creates one promotion row per promotionInfo entry, using PromoName as the name and
        /// PromoPrice converted as is for the amount. SkuID and RetailOrderID are left empty.
        /// </summary>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(MogujieOrderInfo order)
        {
            List<KS2_RetailOrderPromotion> list = new List<KS2_RetailOrderPromotion>();
            foreach (MogujiePromotion item in order.promotionInfo)
            {
                KS2_RetailOrderPromotion promotionEntity = new KS2_RetailOrderPromotion();
                promotionEntity.RetailOrderID = string.Empty;
                promotionEntity.PromotionName = item.PromoName;
                promotionEntity.DiscountAmount = ConvertService.ConvertToDecimal(item.PromoPrice);
                promotionEntity.GiftItemName = string.Empty;
                promotionEntity.GiftItemQuantity = 0;
                promotionEntity.SkuID = string.Empty;
                list.Add(promotionEntity);

            }
            return list;
        }

        /// <summary>
        /// Public entry point. The header is built first because goods lines and promotions are
        /// attached to it. An empty itemOrderInfos adds no goods lines.
        /// </summary>
        public KS2_RetailOrderInfo TransToEntity(MogujieOrderInfo order)
        {
            KS2_RetailOrderInfo orderEntity = TransOrderToEntity(order);
            foreach (MogujieItemDetailInfo item in order.itemOrderInfos)
            {
                KS2_RetailOrderGoodsInfo orderGoodEntity = TransOrderGoodsToEntity(item);
                orderEntity.KS2_RetailOrderGoods.Add(orderGoodEntity);
            }

            orderEntity.PromotionDetails = TransPromotionToEntity(order);
            return orderEntity;
        }

    }
}
