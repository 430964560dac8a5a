/*
 * Maps an Amazon MWS Order and its OrderItem list onto KS2_RetailOrderInfo and
 * KS2_RetailOrderGoodsInfo. TransToEntity builds the header with TransOrderToEntity, then maps
 * each item with TransOrderGoodsToEntity, passing whether the whole order is canceled. A canceled
 * order is stored with zero amounts and empty receiver fields, and its items with zero prices.
 * Customer-level values such as customer ID, platform, logistics and warehouse come from the
 * inherited _ksCustomerEx.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using MarketplaceWebServiceOrders.Model;

using CommonExtend;

namespace Kingshop.Api
{
    public class OrderProcessAmazon : OrderProcess
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderProcessAmazon(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
        }

        /// <summary>
        /// 将订单数据转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <param name="goodsList"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(
            MarketplaceWebServiceOrders.Model.Order order,
            List<MarketplaceWebServiceOrders.Model.OrderItem> goodsList)
        {
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            // A null item list gives an order with no goods; every item in a non-null list is
            // added without filtering.
            if (goodsList != null)
            {
                foreach (var item in goodsList)
                {
                    //已取消订单金额为0
                    bool isOrderCanceled = order.OrderStatus == MarketplaceWebServiceOrders.Model.OrderStatusEnum.Canceled;
                    // The canceled flag is the same for each item, and it zeroes the item prices.
                    KS2_RetailOrderGoodsInfo goodsInfo = TransOrderGoodsToEntity(item, isOrderCanceled);
                    orderInfo.KS2_RetailOrderGoods.Add(goodsInfo);
                }
            }
            return orderInfo;
        }

        /// <summary>
        /// 将订单转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(MarketplaceWebServiceOrders.Model.Order order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            orderInfo.EOrderID = order.AmazonOrderId;
            orderInfo.BuyerRemark = string.Empty;
            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderInfo.BuyerNo = order.BuyerName ?? string.Empty;
            // The text form of the status enum is what the base-class status converter receives.
            orderInfo.OrderStatusID = ConvertOrderStatusID(order.OrderStatus.ToString());
            orderInfo.SellerRemark = string.Empty;
            orderInfo.PostFee = 0;
            orderInfo.BuyerAlipayNo = string.Empty;
            // Canceled orders blank the payment amount and every receiver field except
            // ReceiverPhone, which is emptied further down for all orders.
            if (order.OrderStatus == MarketplaceWebServiceOrders.Model.OrderStatusEnum.Canceled)
            {
                orderInfo.PaymentAmount = 0;
                orderInfo.ReceiverName = string.Empty;
                orderInfo.ReceiverState = string.Empty;
                orderInfo.ReceiverCity = string.Empty;
                orderInfo.ReceiverDistrict = string.Empty;
                orderInfo.ReceiverAddress = string.Empty;
                orderInfo.ReceiverZip = string.Empty;
                orderInfo.ReceiverMobile = string.Empty;
            }
            else
            {
                // A missing OrderTotal counts as 0.
                orderInfo.PaymentAmount = order.OrderTotal == null ? 0 : order.OrderTotal.Amount.ConvertToDecimal();
                // Without a shipping address the receiver fields are not assigned here and keep
                // the entity's defaults.
                if (order.ShippingAddress != null)
                {
                    orderInfo.ReceiverName = order.ShippingAddress.Name ?? string.Empty;
                    orderInfo.ReceiverState = order.ShippingAddress.StateOrRegion ?? string.Empty;
                    orderInfo.ReceiverCity = order.ShippingAddress.City ?? string.Empty;
                    orderInfo.ReceiverDistrict = order.ShippingAddress.County ?? string.Empty;
                    orderInfo.ReceiverAddress = order.ShippingAddress.AddressLine1 ?? string.Empty;
                    orderInfo.ReceiverZip = order.ShippingAddress.PostalCode ?? string.Empty;
                    orderInfo.ReceiverMobile = order.ShippingAddress.Phone ?? string.Empty;
                }
            }
            orderInfo.ReceiverPhone = string.Empty;
            orderInfo.BuyerEmail = string.Empty;
            orderInfo.SellerAlipayNo = string.Empty;
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            // Note type, payment type and invoice type are fixed values for this platform rather
            // than read from the order.
            orderInfo.NoteTypeID = 1;
            orderInfo.PaymentTypeID = 2;
            orderInfo.InvoiceTypeID = 0;
            orderInfo.InvoiceTitle = string.Empty;
            orderInfo.InvoiceContent = string.Empty;
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            orderInfo.RetailOrderDate = order.PurchaseDate;
            orderInfo.Modi_Date = order.LastUpdateDate;
            orderInfo.FinishTime = null;
            orderInfo.SendTime = null;
            // The purchase date also serves as the payment time.
            orderInfo.PayTime = order.PurchaseDate;
            return orderInfo;
        }

        /// <summary>
        /// 将订单商品转换实体
        /// </summary>
        /// <param name="item"></param>
        /// <param name="isOrderCanceled"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(OrderItem item, bool isOrderCanceled)
        {
            KS2_RetailOrderGoodsInfo goodsInfo = new KS2_RetailOrderGoodsInfo();
            // Quantity is set first because the unit price below divides by it.
            goodsInfo.Quantity = (int)item.QuantityOrdered;
            if (isOrderCanceled)
            {
                goodsInfo.TotalFee = 0;
                goodsInfo.UnitPrice = 0;
            }
            else if (item.ItemPrice != null)
            {
                goodsInfo.TotalFee = item.ItemPrice.Amount.ConvertToDecimal();
                goodsInfo.UnitPrice = goodsInfo.Quantity == 0 ? 0 : item.ItemPrice.Amount.ConvertToDecimal() / goodsInfo.Quantity;
            }
            goodsInfo.EOrderGoodsID = item.OrderItemId;
            goodsInfo.WebGoodsName = item.Title;
            // SellerSKU becomes the barcode, and the title fills both the goods name and the SKU
            // properties.
            goodsInfo.BarCode = item.SellerSKU;
            // DiscountPrice copies whatever UnitPrice ended up as, and Discount is fixed at 1, so
            // no item discount is recorded.
            goodsInfo.DiscountPrice = goodsInfo.UnitPrice;
            goodsInfo.Discount = 1;
            goodsInfo.SkuPropertiesName = item.Title;
            goodsInfo.RefundID = string.Empty;
            goodsInfo.RefundStatus = string.Empty;
            return goodsInfo;
        }
    }

}
