/*
 * Converts a YinTai order into a retail order entity with its goods lines and promotion lines.
 * TransToEntity builds the header through Trade2Entity, appends one goods entity per entry in
 * OrderGoodsList through TradeOrder2Entity, then attaches the promotion list from
 * TradePromotion2Entity. Header fields the platform does not supply are set to empty strings or
 * fixed IDs. Customer, platform and warehouse values come from the inherited _ksCustomerEx.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using Torvoza.Core;

namespace Kingshop.Api
{
    public class OrderProcessYinTai : OrderProcess
    {

        public OrderProcessYinTai(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {

        }

        /// <summary>
        /// 印泰订单转换成零售订单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(YinTai.OrderInfo order)
        {
            // The header is built first because the goods loop adds straight into its
            // KS2_RetailOrderGoods collection, which this method never creates, so a new
            // KS2_RetailOrderInfo must already hold one.
            KS2_RetailOrderInfo retailOrderInfo = Trade2Entity(order);
            // Every order converted here is marked IsFx = false.
            retailOrderInfo.IsFx = false;
            foreach (YinTai.OrderGoodsInfo goodsInfo in order.OrderGoodsList)
            {
                KS2_RetailOrderGoodsInfo entity = TradeOrder2Entity(goodsInfo);
                retailOrderInfo.KS2_RetailOrderGoods.Add(entity);
            }
            // Promotions are derived from the same goods list; when no item has a nonzero LastCost
            // the list is empty rather than null.
            retailOrderInfo.PromotionDetails = TradePromotion2Entity(order);
            return retailOrderInfo;
        }

        private List<KS2_RetailOrderPromotion> TradePromotion2Entity(YinTai.OrderInfo order)
        {
            List<KS2_RetailOrderPromotion> entityList = new List<KS2_RetailOrderPromotion>();
            foreach (YinTai.OrderGoodsInfo goodsInfo in order.OrderGoodsList)
            {
                // Only items with a nonzero LastCost produce a promotion record, and negative
                // values pass this test too; for example an item "Tea" with LastCost 5.00 yields
                // one record named "Tea--满减金额" with DiscountAmount 5.00.
                if (goodsInfo.LastCost != 0)
                {
                    KS2_RetailOrderPromotion promotionDetails = new KS2_RetailOrderPromotion();
                    // The record is keyed by the item's own SONumber, not by the order's.
                    promotionDetails.RetailOrderID = goodsInfo.SONumber;
                    promotionDetails.PromotionName = goodsInfo.GoodName + "--满减金额";
                    promotionDetails.DiscountAmount = goodsInfo.LastCost;
                    promotionDetails.GiftItemName = "";
                    promotionDetails.GiftItemQuantity = 0;
                    entityList.Add(promotionDetails);
                }
            }
            return entityList;
        }

        /// <summary>
        /// 印泰订单转换成零售订单_主单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo Trade2Entity(YinTai.OrderInfo order)
        {
            KS2_RetailOrderInfo retailOrderInfo = new KS2_RetailOrderInfo();
            retailOrderInfo.EOrderID = order.SONumber;
            retailOrderInfo.BuyerRemark = string.Empty;
            retailOrderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            retailOrderInfo.BuyerNo = order.BuyerName;
            // PaymentAmount is PayAmount taken as it is, with postage not added, unlike the Yougou
            // conversion.
            retailOrderInfo.PaymentAmount = order.PayAmount;//支付总金额（初始化PaymentAmount）
            // The platform status is mapped to the internal status ID by the inherited
            // ConvertOrderStatusID.
            retailOrderInfo.OrderStatusID = ConvertOrderStatusID(order.OrderStatus);
            retailOrderInfo.SellerRemark = string.Empty;
            retailOrderInfo.Modi_Date = ConvertService.ConvertToDateTime(order.UpdateTime);
            // Postage goes through Convert.ToDecimal directly, not through ConvertService as the
            // dates do.
            retailOrderInfo.PostFee = Convert.ToDecimal(order.ShippingVARCHARge);
            retailOrderInfo.BuyerAlipayNo = string.Empty;
            retailOrderInfo.ReceiverName = order.ShippingContactWith;
            retailOrderInfo.ReceiverState = order.ShippingProvince;
            retailOrderInfo.ReceiverCity = order.ShippingCity;
            retailOrderInfo.ReceiverDistrict = order.ShippingArea;
            retailOrderInfo.ReceiverAddress = order.ShippingAddress;
            retailOrderInfo.ReceiverZip = order.ShippingPostCode;
            retailOrderInfo.ReceiverMobile = order.ShippingMobilePhone;
            retailOrderInfo.ReceiverPhone = "";
            retailOrderInfo.BuyerEmail = string.Empty;
            retailOrderInfo.PlatformID = _ksCustomerEx.PlatformID;
            retailOrderInfo.NoteTypeID = 0;
            // PaymentTypeID is fixed at 2 for every YinTai order and is not read from the order.
            retailOrderInfo.PaymentTypeID = 2;
            retailOrderInfo.InvoiceTypeID = 0;
            retailOrderInfo.InvoiceTitle = string.Empty;
            retailOrderInfo.InvoiceContent = string.Empty;
            // The logistics ID comes from the order's ShipVia, not from the customer
            // configuration.
            retailOrderInfo.LogisticsID = order.ShipVia;
            retailOrderInfo.ExpressNo = "";//运单号可以为空
            retailOrderInfo.RetailOrderDate = ConvertService.ConvertToDateTime(order.TradeCreateTime);
            retailOrderInfo.SendTime = null;
            retailOrderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;

            return retailOrderInfo;
        }

        /// <summary>
        /// 印泰订单转换成零售订单_明细
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TradeOrder2Entity(YinTai.OrderGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo retailOrderGoodsInfo = new KS2_RetailOrderGoodsInfo();
            // TotalFee is the line's PayAmount as sent, not computed from price times quantity.
            retailOrderGoodsInfo.TotalFee = item.PayAmount;
            retailOrderGoodsInfo.EOrderGoodsID = item.ChildOrderNumber;
            retailOrderGoodsInfo.WebGoodsName = item.GoodName;
            retailOrderGoodsInfo.BarCode = item.VendorItemCode;
            retailOrderGoodsInfo.Quantity = item.BuyCount;
            retailOrderGoodsInfo.SkuPropertiesName = string.Empty;
            // Both prices are GoodPrice and Discount is 1, so no per-line discount is recorded;
            // the LastCost reduction shows up only as a promotion record.
            retailOrderGoodsInfo.DiscountPrice = item.GoodPrice;
            retailOrderGoodsInfo.UnitPrice = item.GoodPrice;
            retailOrderGoodsInfo.Discount = 1;
            retailOrderGoodsInfo.RefundID = "";
            retailOrderGoodsInfo.RefundStatus = "";

            return retailOrderGoodsInfo;
        }
    }
}
