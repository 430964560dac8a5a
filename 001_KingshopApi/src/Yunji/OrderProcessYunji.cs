/*
 * Turns one downloaded Yunji order into a KS2_RetailOrderInfo with one KS2_RetailOrderGoodsInfo
 * per goods line. The order arrives already parsed into YunjiOrderInfo with its goodsList.
 * TransToEntity builds the header through TransOrderToEntity, then appends each line built by
 * TransOrderGoodsToEntity. Store-level values (platform, customer, logistics, warehouse) come from
 * the KSCustomerEx passed to the base class, not from the order.
 */
using System;
using System.Collections.Generic;
using Kingshop.Dal;
using Kingshop.Entity;

namespace Kingshop.Api.Yunji
{
    public class OrderProcessYunji : OrderProcess
    {
        public OrderProcessYunji(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
        }

        /// <summary>
        /// 将下载的订单转为实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(YunjiOrderInfo order)
        {
            // The header is built first so each converted goods line has a list to join.
            var retailOrderInfo = TransOrderToEntity(order);
            foreach (var item in order.goodsList)
            {
                var orderItem = TransOrderGoodsToEntity(item);
                // The goods list is created on the first goods line. An order with an empty
                // goodsList keeps KS2_RetailOrderGoods as the new entity left it.
                if (retailOrderInfo.KS2_RetailOrderGoods == null)
                {
                    retailOrderInfo.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                }
                retailOrderInfo.KS2_RetailOrderGoods.Add(orderItem);
            }
            return retailOrderInfo;
        }

        #region 转换KS2_RetailOrderInfo
        private KS2_RetailOrderInfo TransOrderToEntity(YunjiOrderInfo order)
        {
            KS2_RetailOrderInfo retailOrderInfo = new KS2_RetailOrderInfo();
            // For each of the three timestamps, a null or empty string gives a null date and skips
            // the conversion call.
            if (string.IsNullOrEmpty(order.order_time))
            {
                retailOrderInfo.RetailOrderDate = null;
            }
            else
            {
                retailOrderInfo.RetailOrderDate = Torvoza.Core.ConvertService.ConvertToDateTime(order.order_time);
            }
            if (string.IsNullOrEmpty(order.pay_time))
            {
                retailOrderInfo.PayTime = null;
            }
            else
            {
                retailOrderInfo.PayTime = Torvoza.Core.ConvertService.ConvertToDateTime(order.pay_time);
            }
            if (string.IsNullOrEmpty(order.modify_time))
            {
                retailOrderInfo.Modi_Date = null;
            }
            else
            {
                retailOrderInfo.Modi_Date = Torvoza.Core.ConvertService.ConvertToDateTime(order.modify_time);
            }

            // These store-level fields are copied from the KSCustomerEx this instance was built
            // with, so every order from one store gets the same values.
            retailOrderInfo.PlatformID = this._ksCustomerEx.PlatformID;
            retailOrderInfo.EOrderID = order.order_id;
            // The platform's status string is mapped by the base class's ConvertOrderStatusID.
            retailOrderInfo.OrderStatusID = ConvertOrderStatusID(order.status);
            retailOrderInfo.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
            retailOrderInfo.LogisticsID = this._ksCustomerEx.LogisticsID;
            retailOrderInfo.Warehouse_No = this._ksCustomerEx.Warehouse_No;
            retailOrderInfo.BuyerRemark = order.buyer_message;
            retailOrderInfo.ReceiverName = order.receiver_name;
            retailOrderInfo.ReceiverState = order.receiver_province;
            retailOrderInfo.ReceiverCity = order.receiver_city;
            retailOrderInfo.ReceiverDistrict = order.receiver_area;
            retailOrderInfo.ReceiverAddress = order.receiver_address;
            retailOrderInfo.ReceiverMobile = order.receiver_mobile;
            // receiver_mobileMingwen is filled only when the phone-decoding step in
            // OrderYunji.GetOrderList matched this order; otherwise ReceiverMobileYJ gets whatever
            // that field held.
            retailOrderInfo.ReceiverMobileYJ = order.receiver_mobileMingwen;
            // ReceiverPhone reuses the mobile value, since the order carries no separate phone
            // field.
            retailOrderInfo.ReceiverPhone = order.receiver_mobile;
            retailOrderInfo.PostFee = order.logistic_price;
            // The paid amount is goods total plus freight, e.g. total_price 100.00 and
            // logistic_price 8.00 give 108.00.
            retailOrderInfo.PaymentAmount = order.total_price + order.logistic_price;
            return retailOrderInfo;
        }
        #endregion

        #region 转换KS2_RetailOrderGoodsInfo
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(YunjiGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo info = new KS2_RetailOrderGoodsInfo();
            // Trim strips surrounding spaces so the stored line id has none.
            info.EOrderGoodsID = item.trade_order_detail_id.Trim();
            // An empty refund status or "40" gives null. Any other value goes through the base
            // class's ConvertGoodsRefundStatusID, e.g. "" → null, "40" → null.
            info.RefundStatus = (string.IsNullOrEmpty(item.refund_status) || (item.refund_status == "40")) ? null : ConvertGoodsRefundStatusID(item.refund_status);
            info.WebGoodsName = item.item_name;
            info.BarCode = item.bar_code;
            // Unit price, quantity and line total are copied as the platform sent them; TotalFee
            // is not recomputed from DiscountPrice × Quantity.
            info.DiscountPrice = item.item_price;
            info.Quantity = item.count;
            info.TotalFee = item.total_price;
            return info;
        }
        #endregion
    }
}
