/*
 * Converts a JuMeiOrderInfo and its goods and promotion lists into a KS2_RetailOrderInfo entity.
 * TransToEntity builds the header with TransOrderToEntity, appends one converted line for each
 * entry in orderGoods, then sets PromotionDetails from TradePromotionToEntity. The header takes
 * logistics, warehouse and customer values from _ksCustomerEx and fixes the payment type at 2. It
 * splits the single address string into province, city, district and street through ConvertAddress
 * and SplitAddress.
 */
using System;
using System.Collections.Generic;

using Kingshop.Entity;
using Kingshop.Api.JuMei;
using Kingshop.Api.Central;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api
{
    /// <summary>
    /// 聚美下订单
    /// </summary>
    public class OrderProcessJuMei : OrderProcess
    {
        public OrderProcessJuMei(KSCustomerEx ksCustomerEx) : base(ksCustomerEx) { }

        /// <summary>
        /// 聚美转回e店宝
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(JuMeiOrderInfo order)
        {
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            foreach (JuMeiOrderGoodsInfo item in order.orderGoods)
            {
                KS2_RetailOrderGoodsInfo orderGoodsInfo = TransOrderGoodsToEntity(item);
                orderInfo.KS2_RetailOrderGoods.Add(orderGoodsInfo);
            }
            // Promotion details are set last, after the goods loop; TransOrderToEntity leaves them
            // unset.
            orderInfo.PromotionDetails = TradePromotionToEntity(order);
            return orderInfo;
        }

        private KS2_RetailOrderInfo TransOrderToEntity(JuMeiOrderInfo order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            //订单基本信息

            orderInfo.EOrderID = order.order_id;

            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            orderInfo.BuyerNo = order.uid;

            orderInfo.PaymentTypeID = 2;
            orderInfo.PostFee = order.delivery_fee.ConvertToDecimal();
            // The stored payment amount includes postage: a payment_amount of 100 with a
            // delivery_fee of 10 gives 110. PostFee must be set first because the sum reads it.
            orderInfo.PaymentAmount = order.payment_amount.ConvertToDecimal() + orderInfo.PostFee;
            orderInfo.OrderStatusID = ConvertOrderStatusID(order.status);
            // Modi_Date is converted without the blank check applied to creation_time and
            // completed_time below.
            orderInfo.Modi_Date = order.timestamp.ConvertLongDateTime();
            //买家信息
            orderInfo.BuyerAlipayNo = "";
            orderInfo.ReceiverName = order.receiver_name;

            orderInfo.ReceiverZip = order.postalcode;
            orderInfo.ReceiverMobile = order.hp;
            orderInfo.ReceiverPhone = order.phone;
            orderInfo.BuyerEmail = order.email;
            // Fills ReceiverState, ReceiverCity, ReceiverDistrict and ReceiverAddress from the one
            // address string.
            ConvertAddress(orderInfo, order.address);
            orderInfo.SellerAlipayNo = "";

            //系统栏信息
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            // Any need_invoice value other than "否" (no), including null or empty, gives note type
            // 2 and invoice type 1; "否" gives 0 for both.
            orderInfo.NoteTypeID = order.need_invoice == "否" ? 0 : 2;
            orderInfo.InvoiceTypeID = order.need_invoice == "否" ? 0 : 1;
            orderInfo.InvoiceTitle = order.invoice_header;
            orderInfo.InvoiceContent = order.invoice_contents;
            orderInfo.InvoiceKind = order.invoice_medium;
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;

            if (string.IsNullOrWhiteSpace(order.creation_time))
                orderInfo.RetailOrderDate = null;
            else
                orderInfo.RetailOrderDate = order.creation_time.ConvertLongDateTime();
            //订单过成时间
            if (string.IsNullOrWhiteSpace(order.completed_time))
                orderInfo.FinishTime = null;
            else
                orderInfo.FinishTime = order.completed_time.ConvertLongDateTime();
            orderInfo.SendTime = null;
            return orderInfo;
        }

        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(JuMeiOrderGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo orderGoods = new KS2_RetailOrderGoodsInfo();
            orderGoods.EOrderGoodsID = item.deal_hash_id;
            orderGoods.Quantity = item.quantity.ConvertToInt();
            orderGoods.DiscountPrice = item.settlement_price.ConvertToDecimal();//结算价(成本价)
            orderGoods.UnitPrice = item.deal_price.ConvertToDecimal();  //折扣价(销售价格)
            // Discount is the settlement price over the deal price, e.g. 60 / 80 = 0.75; a zero
            // deal price gives a discount of 1.
            orderGoods.Discount = orderGoods.UnitPrice == 0 ? 1 : orderGoods.DiscountPrice / orderGoods.UnitPrice;//折扣 
            // The line total uses the settlement price, not the deal price: quantity 3 at a
            // settlement price of 60 gives 180.
            orderGoods.TotalFee = orderGoods.Quantity * orderGoods.DiscountPrice;//商品金额            
            orderGoods.WebGoodsName = item.deal_short_name;//商品名称
            orderGoods.BarCode = item.upc_code;//条码
            orderGoods.SkuPropertiesName = "";
            orderGoods.RefundID = "";
            // Refund fields are always set to empty strings; this converter maps no refund state.
            orderGoods.RefundStatus = "";
            orderGoods.SkuID = item.sku_no;

            return orderGoods;
        }

        /// <summary>
        /// 转换优惠信息
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderPromotion> TradePromotionToEntity(JuMeiOrderInfo order)
        {
            List<KS2_RetailOrderPromotion> promotionInfos = new List<KS2_RetailOrderPromotion>();
            // Each promotion entry becomes one record with only its name and amount filled; an
            // empty orderPromotion list gives an empty list.
            foreach (JuMeiOrderPromotionInfo info in order.orderPromotion)
            {
                KS2_RetailOrderPromotion p = new KS2_RetailOrderPromotion();
                p.PromotionName = info.coupon_type;
                p.DiscountAmount = info.coupon_price;
                promotionInfos.Add(p);
            }
            return promotionInfos;
        }

        private void ConvertAddress(KS2_RetailOrderInfo orderInfo, string toArea)
        {
            string prov, city, dist, town;
            // SplitAddress assigns all four outputs and defaults them to empty strings, so parts
            // it cannot find clear the matching receiver fields.
            SplitAddress(toArea, out prov, out city, out dist, out town);
            orderInfo.ReceiverState = prov;
            orderInfo.ReceiverCity = city;
            orderInfo.ReceiverDistrict = dist;
            orderInfo.ReceiverAddress = town;
        }
        private void SplitAddress(string addressStr, out string province, out string city, out string district, out string addrPart)
        {
            province = string.Empty;
            city = string.Empty;
            district = string.Empty;
            addrPart = string.Empty;

            // A string with exactly one space is read as region then street, with the region split
            // on '-'. For example, "Prov-City-Dist Road1" gives Prov, City, Dist and Road1.
            // District is taken only when the region has exactly three parts.
            string[] addrParts = addressStr.Split(' ');
            if (addrParts.Length == 2)
            {
                addressStr = addrParts[1];
                string[] moleInfos = addrParts[0].Split('-');
                if (moleInfos.Length >= 1)
                    province = moleInfos[0];
                if (moleInfos.Length >= 2)
                    city = moleInfos[1];
                if (moleInfos.Length == 3)
                    district = moleInfos[2];
            }
            else
            {
                // Without exactly one space, the whole string is split on '-' and the last segment
                // becomes the street. Fewer than four segments leave the later levels empty; for
                // example, "Prov-Road1" gives province Prov and street Road1 only.
                string[] addrSegs = addressStr.Split('-');
                if (addrSegs.Length > 1)
                    province = addrSegs[0];
                if (addrSegs.Length > 2)
                    city = addrSegs[1];
                if (addrSegs.Length > 3)
                    district = addrSegs[2];
                addressStr = addrSegs[addrSegs.Length - 1];
            }
            addrPart = addressStr;
        }
    }
}
