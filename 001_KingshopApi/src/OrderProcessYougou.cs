/*
 * Converts a Yougou order, an item with its item_details lines, into a retail order entity with
 * goods lines and promotion lines. TransToEntity builds the header through TransOrderToEntity,
 * adds one goods entity per detail through TransOrderGoodsToEntity, then attaches coupon and gift
 * card reductions from TransPromotionToEntity. The platform's amounts and quantities are parsed
 * with ConvertService. Customer, platform, logistics and warehouse values come from the inherited
 * _ksCustomerEx.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using CommonExtend;

namespace Kingshop.Api
{
    public class OrderProcessYougou : OrderProcess
    {

        public OrderProcessYougou(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {

        }

        /// <summary>
        /// 优购订单转成零售订单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(Yougou.item order)
        {
            // The header must exist before the loop, because goods are added to its
            // KS2_RetailOrderGoods collection.
            KS2_RetailOrderInfo retailOrderInfo = TransOrderToEntity(order);
            foreach (Yougou.iteminfo item in order.item_details)
            {
                KS2_RetailOrderGoodsInfo entity = TransOrderGoodsToEntity(item); ;
                retailOrderInfo.KS2_RetailOrderGoods.Add(entity);
            }
            retailOrderInfo.PromotionDetails = TransPromotionToEntity(order);
            return retailOrderInfo;
        }

        /// <summary>
        /// 优购订单转换成零售订单_订单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(Yougou.item order)
        {
            KS2_RetailOrderInfo retailOrderInfo = new KS2_RetailOrderInfo();
            // EOrderID is order_sub_no; the promotion records use the same value as RetailOrderID,
            // which ties them to this order.
            retailOrderInfo.EOrderID = order.order_sub_no;
            retailOrderInfo.BuyerRemark = string.Empty;
            retailOrderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            // BuyerNo is filled with the consignee name, the same value used for ReceiverName
            // below.
            retailOrderInfo.BuyerNo = order.consignee_name;
            // PaymentTypeID is fixed at 2 for every Yougou order.
            retailOrderInfo.PaymentTypeID = 2;
            // PostFee is set before PaymentAmount because the payment total below adds it.
            retailOrderInfo.PostFee = ConvertService.ConvertToDecimal(order.actual_postage);  //实际运费需要加上
            if (retailOrderInfo.PaymentTypeID == 1)
            {  //货到付款
                retailOrderInfo.CodPaymentAmount = ConvertService.ConvertToDecimal(order.order_pay_total_amont);
            }
            // The payment total is the order amount plus postage; for example
            // order_pay_total_amont "100.00" and actual_postage "10.00" give PaymentAmount 110.00.
            retailOrderInfo.PaymentAmount = ConvertService.ConvertToDecimal(order.order_pay_total_amont) + retailOrderInfo.PostFee;  //初始化PaymentAmount
            retailOrderInfo.OrderStatusID = ConvertOrderStatusID(order.order_status);
            // The platform's message goes into SellerRemark, while BuyerRemark stays empty.
            retailOrderInfo.SellerRemark = order.message;
            retailOrderInfo.Modi_Date = ConvertService.ConvertToDateTime(order.modify_time);
            retailOrderInfo.BuyerAlipayNo = string.Empty;
            retailOrderInfo.ReceiverName = order.consignee_name;
            retailOrderInfo.ReceiverState = order.province_name;
            retailOrderInfo.ReceiverCity = order.city_name;
            retailOrderInfo.ReceiverDistrict = order.area_name;
            retailOrderInfo.ReceiverAddress = order.consignee_address;
            retailOrderInfo.ReceiverZip = order.zipcode;
            retailOrderInfo.ReceiverMobile = order.mobile_phone;
            retailOrderInfo.ReceiverPhone = order.constact_phone;
            retailOrderInfo.BuyerEmail = order.email;
            retailOrderInfo.SellerAlipayNo = string.Empty;
            retailOrderInfo.PlatformID = _ksCustomerEx.PlatformID;
            retailOrderInfo.NoteTypeID = 0;
            retailOrderInfo.InvoiceTypeID = 0;
            retailOrderInfo.InvoiceTitle = string.Empty;
            retailOrderInfo.InvoiceContent = string.Empty;
            // The logistics ID comes from the customer configuration, not from the order.
            retailOrderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            retailOrderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            retailOrderInfo.RetailOrderDate = ConvertService.ConvertToDateTime(order.create_time);
            retailOrderInfo.SendTime = null;

            return retailOrderInfo;
        }

        /// <summary>
        /// 优购订单转换成零售订单_明细（单品）
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(Yougou.iteminfo item)
        {
            KS2_RetailOrderGoodsInfo retailOrderGoodsInfo = new KS2_RetailOrderGoodsInfo();

            // prod_no is used as the line's external goods ID.
            retailOrderGoodsInfo.EOrderGoodsID = item.prod_no;
            retailOrderGoodsInfo.Quantity = ConvertService.ConvertToInt(item.commodity_num);
            retailOrderGoodsInfo.DiscountPrice = ConvertService.ConvertToDecimal(item.prod_unit_price); //优惠后零售单价(含增值税，不含运费)
            // UnitPrice copies the discounted price, and Discount is 1, so the line shows no
            // separate discount.
            retailOrderGoodsInfo.UnitPrice = retailOrderGoodsInfo.DiscountPrice;
            retailOrderGoodsInfo.Discount = 1;
            // TotalFee is taken from prod_total_amt and is not recomputed from price and quantity.
            retailOrderGoodsInfo.TotalFee = ConvertService.ConvertToDecimal(item.prod_total_amt);  //不含运费；
            retailOrderGoodsInfo.WebGoodsName = item.prod_name;
            retailOrderGoodsInfo.BarCode = item.level_code; //商品编码
            retailOrderGoodsInfo.SkuPropertiesName = string.Empty;
            retailOrderGoodsInfo.RefundID = string.Empty;
            retailOrderGoodsInfo.RefundStatus = string.Empty;
            // A line is a gift only when commodityType equals 1; any other value is a normal line.
            retailOrderGoodsInfo.IsGiftGoods= item.commodityType == 1;
            return retailOrderGoodsInfo;
        }

        /// <summary>
        /// 优购订单转换成零售订单_明细（优惠折扣项目）
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(Yougou.item order)
        {
            // The list holds at most two records, coupon and gift card, and is empty when neither
            // amount is positive.
            List<KS2_RetailOrderPromotion> entityList = new List<KS2_RetailOrderPromotion>();
            //优惠券
            decimal amount = ConvertService.ConvertToDecimal(order.coupon_pref_amount);
            // Only a positive coupon amount creates a record; for example coupon_pref_amount "20"
            // with coupon_pref_amount5 "0" yields a single "优惠券优惠金额" record of 20.
            if (amount > 0)
            {
                KS2_RetailOrderPromotion promotionDetails = new KS2_RetailOrderPromotion();
                promotionDetails.RetailOrderID = order.order_sub_no;
                promotionDetails.PromotionName = "优惠券优惠金额";
                promotionDetails.DiscountAmount = amount;
                promotionDetails.GiftItemName = "";
                promotionDetails.GiftItemQuantity = 0;
                entityList.Add(promotionDetails);
            }
            //礼品卡
            decimal amount2 = ConvertService.ConvertToDecimal(order.coupon_pref_amount5);
            // The gift card amount is read from coupon_pref_amount5 and follows the same
            // positive-only rule.
            if (amount2 > 0)
            {
                KS2_RetailOrderPromotion promotionDetails = new KS2_RetailOrderPromotion();
                promotionDetails.RetailOrderID = order.order_sub_no;
                promotionDetails.PromotionName = "礼品卡优惠金额";
                promotionDetails.DiscountAmount = amount2;
                promotionDetails.GiftItemName = "";
                promotionDetails.GiftItemQuantity = 0;
                entityList.Add(promotionDetails);
            }
            return entityList;
        }
    }
}
