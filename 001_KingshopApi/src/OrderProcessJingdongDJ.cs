/*
 * Converts a JingdongDJ OrderMain into the shared KS2_RetailOrderInfo entity. TransToEntity builds
 * the header with Trade2Entity, adds one goods line per OrderProduct through TradeOrder2Entity,
 * and then attaches one promotion row per DiscountList entry. Shop-wide values such as customer,
 * platform, logistics, warehouse and delivery customer come from the _ksCustomerEx given to the
 * base constructor, so each instance serves one shop customer. The payment, invoice and note
 * conversions are public, and ConvertNoteType overrides the base version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Kingshop.Commons;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Kingshop.Api.JingdongDJ;

namespace Kingshop.Api
{
    public class OrderProcessJingdongDJ : OrderProcess
    {
        public OrderProcessJingdongDJ(Entity.KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { }

        /// <summary>
        /// Public entry point. IsFx is always forced to false. The header is built before goods and
        /// promotions because both are attached to the header object.
        /// </summary>
        public Entity.KS2_RetailOrderInfo TransToEntity(OrderMain order)
        {
            Entity.KS2_RetailOrderInfo orderEntity = Trade2Entity(order);
            orderEntity.IsFx = false;
            foreach (var item in order.OrderProduct)
            {
                Entity.KS2_RetailOrderGoodsInfo orderGoodEntity = TradeOrder2Entity(item);

                orderEntity.KS2_RetailOrderGoods.Add(orderGoodEntity);
            }

            orderEntity.PromotionDetails = TradePromotion2Entity(order); 
            return orderEntity;
        }


        /// <summary>
        /// Copies header fields from the order and its orderExtend, so orderExtend must be
        /// non-null. Fields the platform does not supply, such as zip, email and both Alipay
        /// accounts, become empty strings, and SendTime and Modi_Date stay null.
        /// </summary>
        private Entity.KS2_RetailOrderInfo Trade2Entity(OrderMain order)
        {
            Entity.KS2_RetailOrderInfo orderEntity = new Entity.KS2_RetailOrderInfo();
            orderEntity.EOrderID = order.orderId;
            orderEntity.BuyerRemark = order.orderExtend.orderBuyerRemark;
            orderEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderEntity.BuyerNo = order.buyerPin;
            // A null orderPayType is replaced with an empty string because ConvertPaymentType
            // calls ToLower on its argument. An empty value falls to the default branch.
            orderEntity.PaymentTypeID = ConvertPaymentType(order.orderPayType ?? string.Empty);
            orderEntity.PostFee = ConvertService.ConvertToDecimal(order.orderFreightMoney);
            // Only cash-on-delivery orders record the buyer's payable amount as the COD amount.
            // Other payment types leave CodPaymentAmount unset here.
            if (orderEntity.PaymentTypeID == (int)EPaymentType.阿里货到付款)
            {
                orderEntity.CodPaymentAmount = ConvertService.ConvertToDecimal(order.orderBuyerPayableMoney);
            }
            // The payable total includes freight: an orderTotalMoney of 88.00 with an
            // orderFreightMoney of 6.00 gives a PaymentAmount of 94.00. PostFee is read back from
            // the entity, so it must be set before this line.
            orderEntity.PaymentAmount = ConvertService.ConvertToDecimal(order.orderTotalMoney) + orderEntity.PostFee;
            orderEntity.OrderStatusID = ConvertOrderStatusID(order.orderStatus);
            orderEntity.SellerRemark = order.orderExtend.orderVenderRemark;
            orderEntity.Modi_Date = null;
            orderEntity.BuyerAlipayNo = "";
            orderEntity.ReceiverName = order.buyerFullName;
            orderEntity.ReceiverState = order.orderExtend.buyerProvinceName;
            orderEntity.ReceiverCity = order.orderExtend.buyerCityName;
            orderEntity.ReceiverDistrict = order.orderExtend.buyerCountryName;
            orderEntity.ReceiverAddress = order.buyerFullAddress;
            orderEntity.ReceiverZip = "";
            orderEntity.ReceiverMobile = order.buyerMobile;
            orderEntity.ReceiverPhone = order.buyerTelephone;
            orderEntity.BuyerEmail = "";
            orderEntity.SellerAlipayNo = "";
            orderEntity.PlatformID = _ksCustomerEx.PlatformID;
            orderEntity.NoteTypeID = ConvertNoteType(order.orderInvoiceOpenMark);
            // This runs after the general status mapping and replaces its result. A
            // cash-on-delivery order whose raw orderStatus is "32000" is stored as 已支付. Moving
            // this block above the mapping would let the mapping win.
            if (orderEntity.PaymentTypeID == (int)EPaymentType.阿里货到付款 && order.orderStatus == "32000")
            {
                orderEntity.OrderStatusID = (int)EOrderStatus.已支付;
            }
            orderEntity.InvoiceTypeID = ConvertInvoiceType(order.orderInvoiceOpenMark);
            orderEntity.InvoiceTitle = order.orderExtend.orderInvoiceTitle;
            orderEntity.InvoiceContent = order.orderExtend.orderInvoiceContent;
            orderEntity.LogisticsID = _ksCustomerEx.LogisticsID;
            orderEntity.ExpressNo = order.deliveryBillNo;
            orderEntity.Warehouse_No = _ksCustomerEx.Warehouse_No;
            orderEntity.Customer_id = _ksCustomerEx.DelCustomer_ID;
            // A missing start time leaves RetailOrderDate null instead of passing null to the
            // conversion.
            if (order.orderStartTime == null)
            {
                orderEntity.RetailOrderDate = null;
            }
            else
            {
                orderEntity.RetailOrderDate = Convert.ToDateTime(order.orderStartTime);
            }
            // A purchase time that starts with the DateTime.MinValue date is treated the same as
            // no value, so FinishTime stays null rather than holding that minimum.
            if (order.orderPurchaseTime == null || order.orderPurchaseTime.StartsWith("0001-01-01"))
            {
                orderEntity.FinishTime = null;
            }
            else
            {
                orderEntity.FinishTime = Convert.ToDateTime(order.orderPurchaseTime);
            }
            orderEntity.SendTime = null;

            return orderEntity;
        }

        /// <summary>
        /// Builds one goods line. The total is skuCount times skuJdPrice, so 3 at 12.50 gives
        /// 37.50. Unit and discount price both equal skuJdPrice with Discount 1. Convert.ToInt16
        /// throws OverflowException for counts above 32767.
        /// </summary>
        private Entity.KS2_RetailOrderGoodsInfo TradeOrder2Entity(OrderProduct item)
        {
            Entity.KS2_RetailOrderGoodsInfo orderGoodsEntity = new Entity.KS2_RetailOrderGoodsInfo();
            orderGoodsEntity.TotalFee = Convert.ToInt16(item.skuCount) * Convert.ToDecimal(item.skuJdPrice);
            orderGoodsEntity.WebGoodsName = item.skuName;
            orderGoodsEntity.BarCode = item.skuIdIsv;
            orderGoodsEntity.Quantity = Convert.ToInt16(item.skuCount);
            orderGoodsEntity.SkuPropertiesName = "";
            orderGoodsEntity.DiscountPrice = Convert.ToDecimal(item.skuJdPrice);
            orderGoodsEntity.UnitPrice = Convert.ToDecimal(item.skuJdPrice);
            orderGoodsEntity.Discount = 1;
            orderGoodsEntity.RefundID = "";
            orderGoodsEntity.RefundStatus = "";

            return orderGoodsEntity;
        }

        /// <summary>
        /// Emits one promotion per DiscountList entry, with promotionType as the name and
        /// skuDiscountMoney as the amount, and leaves RetailOrderID empty. An empty DiscountList
        /// yields an empty list.
        /// </summary>
        private List<Entity.KS2_RetailOrderPromotion> TradePromotion2Entity(OrderMain order)
        {
            List<Entity.KS2_RetailOrderPromotion> list = new List<Entity.KS2_RetailOrderPromotion>();
            foreach (Discountlist item in order.DiscountList)
            {
                Entity.KS2_RetailOrderPromotion promotion = new Entity.KS2_RetailOrderPromotion();
                promotion.RetailOrderID = "";
                promotion.PromotionName = item.promotionType;
                promotion.DiscountAmount = ConvertService.ConvertToDecimal(item.skuDiscountMoney);
                promotion.GiftItemName = "";
                promotion.GiftItemQuantity = 0;
                list.Add(promotion);
            }
            return list;
        }

  
        /// <summary>
        /// 京东订单，平台备注类型的转换
        /// </summary>
        /// <param name="noteType"></param>
        /// <returns></returns>
        public override int ConvertNoteType(string noteType)
        {
            // The incoming text is ignored, so every JingdongDJ order gets the 京东 note type.
            return (int)ECommentsType.京东;
        }

        /// <summary>
        /// 京东订单的发票类型转换
        /// </summary>
        /// <param name="invoiceType"></param>
        /// <returns></returns>
        public int ConvertInvoiceType(string invoiceType)
        {
            // The checks run in this order, so text containing both 不需要开具发票 and 个人 maps to 不开发票.
            // Null or empty also means no invoice, and any other non-empty text without 个人 becomes
            // 公司.
            if (string.IsNullOrEmpty(invoiceType) || invoiceType.Contains("不需要开具发票"))
            {
                return (int)EInvoiceType.不开发票;
            }
            else if (invoiceType.Contains("个人"))
            {
                return (int)EInvoiceType.个人;
            }
            else
            {
                return (int)EInvoiceType.公司;
            }
        }

        /// <summary>
        /// 转化付款类型,京东订单的支付类型
        /// 2：款到发货 1：货到付款
        /// </summary>
        /// <param name="paymentType"></param>
        /// <returns></returns>
        public int ConvertPaymentType(string paymentType)
        {
            // Matching is exact after lower-casing. Only "1" or "1:货到付款" map to cash on delivery;
            // everything else, including "2" and the empty string, maps to 支付宝. A null argument
            // would throw, which is why Trade2Entity passes an empty string instead.
            switch (paymentType.ToLower())
            {
                case "1:货到付款":
                case "1":
                    return (int)EPaymentType.阿里货到付款;
                default:
                    return (int)EPaymentType.支付宝;
            }
        }
    }
}
