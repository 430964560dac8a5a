/*
 * Converts a Suning orderQuery into KS2_RetailOrderInfo. TransToEntity builds the header, adds one
 * goods line per orderDetail_list entry and then the promotions; if any step fails, it logs the
 * serialized order and rethrows. Order totals are summed from the detail lines, and the coupons
 * and vouchers on those lines become promotion rows. Shop-level values come from the _ksCustomerEx
 * passed to the base constructor, and ConvertNoteType overrides the base version using the
 * invoiceType text.
 */
using Kingshop.Api.Suning;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingshop.Api
{
   public class OrderProcessSuning:OrderProcess
    {
        protected readonly Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Dal.KS2_RetailOrderStatusLog();
       public OrderProcessSuning(Entity.KSCustomerEx ksCustomerEx)
           : base(ksCustomerEx)
        { }


        /// <summary>
        /// The catch records a message and the order serialized as an orderQuery. It then uses a
        /// bare throw, so the caller still sees the original exception and stack trace.
        /// </summary>
        public KS2_RetailOrderInfo TransToEntity(orderQuery order)
        {
            try
            {
                KS2_RetailOrderInfo orderEntity = TransOrderToEntity(order);

                foreach (var item in order.orderDetail_list)
                {
                    KS2_RetailOrderGoodsInfo orderGoodEntity = TransOrderGoodsToEntity(item);
                    orderEntity.KS2_RetailOrderGoods.Add(orderGoodEntity);
                }

                orderEntity.PromotionDetails = TransPromotionToEntity(order);
                return orderEntity;
            }
            catch
            {
                string logMessage = string.Format("从“{0}”到“{1}”的转换异常", typeof(orderQuery).FullName, typeof(KS2_RetailOrderInfo).FullName);
                CommonExtend.Log.SaveLog(logMessage, CommonExtend.ConvertService.Serializer(typeof(orderQuery),order));
                throw;
            }
        }



        /// <summary>
        /// Builds the header. orderDetail_list must be non-null because the amounts are summed over
        /// it.
        /// </summary>
        private KS2_RetailOrderInfo TransOrderToEntity(orderQuery order)
        {
            KS2_RetailOrderInfo orderEntity = new KS2_RetailOrderInfo();
            orderEntity.EOrderID = order.orderCode;
            orderEntity.BuyerRemark = order.buyerOrdRemark;
            orderEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderEntity.BuyerNo = order.userName;
            orderEntity.OrderStatusID = ConvertOrderStatusID(order.orderTotalStatus);
            // PayTime is also taken from orderSaleTime, so it equals the order time. An empty
            // orderSaleTime leaves PayTime null.
            if (string.IsNullOrEmpty(order.orderSaleTime))
            {
                orderEntity.RetailOrderDate = null;
                orderEntity.PayTime = null;
            }
            else
            {
                orderEntity.RetailOrderDate = Convert.ToDateTime(order.orderSaleTime);
                orderEntity.PayTime = Convert.ToDateTime(order.orderSaleTime);
            }
            orderEntity.SellerRemark = order.sellerOrdRemark;
            orderEntity.BuyerAlipayNo = order.userName;
            orderEntity.ReceiverName = order.customerName;
            orderEntity.ReceiverState = order.provinceName;
            orderEntity.ReceiverCity = order.cityName;
            orderEntity.ReceiverDistrict = order.districtName;
            orderEntity.ReceiverAddress = order.customerAddress;
            orderEntity.ReceiverZip = string.Empty;
            orderEntity.ReceiverMobile = order.mobNum;
            orderEntity.ReceiverPhone = string.Empty;
            orderEntity.BuyerEmail = string.Empty;
            orderEntity.PlatformID = _ksCustomerEx.PlatformID;
            // Both note type and invoice type are derived from invoiceType, while the payment type
            // is fixed to 支付宝.
            orderEntity.NoteTypeID = ConvertNoteType(order.invoiceType);
            orderEntity.PaymentTypeID= (int)EPaymentType.支付宝;
            orderEntity.InvoiceTypeID = ConvertInvoiceType(order.invoiceType, EPlatform.苏宁易购);
            orderEntity.InvoiceTitle = order.invoiceHead;
            orderEntity.InvoiceContent = order.invoice;
            orderEntity.LogisticsID = _ksCustomerEx.LogisticsID;
            orderEntity.Warehouse_No = _ksCustomerEx.Warehouse_No;
            orderEntity.ExpressNo = string.Empty;
            // This assignment replaces the RetailOrderDate set earlier, so the stored order date
            // is whatever ConvertToDateTime returns for orderSaleTime. The earlier branch still
            // decides PayTime.
            orderEntity.RetailOrderDate = CommonExtend.ConvertService.ConvertToDateTime(order.orderSaleTime);
            orderEntity.Modi_Date = null;
            orderEntity.SendTime = null;
            // Totals are sums over the detail lines: lines paying 30 and 45 with transport fees of
            // 5 and 0 give a PaymentAmount of 75 and a PostFee of 5.
            orderEntity.PaymentAmount= order.orderDetail_list.Sum(m => CommonExtend.ConvertService.ConvertToDecimal(m.payAmount));
            orderEntity.PostFee= order.orderDetail_list.Sum(m => CommonExtend.ConvertService.ConvertToDecimal(m.transportFee));
            return orderEntity;
        }

        /// <summary>
        /// Quantity goes through decimal and is cast to int, so a saleNum of "2.0" gives 2 and any
        /// fraction is truncated. TotalFee is the line's payAmount, not UnitPrice times Quantity.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(orderDetail item)
        {
            KS2_RetailOrderGoodsInfo orderGoodEntity = new KS2_RetailOrderGoodsInfo();
            orderGoodEntity.TotalFee = CommonExtend.ConvertService.ConvertToDecimal(item.payAmount);
            orderGoodEntity.EOrderGoodsID= item.orderLineNumber;
            orderGoodEntity.WebGoodsName=item.productName;
            orderGoodEntity.BarCode=item.itemCode;
            orderGoodEntity.Quantity=(int)CommonExtend.ConvertService.ConvertToDecimal(item.saleNum);
            orderGoodEntity.SkuPropertiesName = "";
            orderGoodEntity.UnitPrice =CommonExtend.ConvertService.ConvertToDecimal(item.unitPrice);// 先用unitPrice 苏宁没有优惠
            orderGoodEntity.DiscountPrice= orderGoodEntity.UnitPrice;
            orderGoodEntity.Discount = 1;// 苏宁没有折扣
            orderGoodEntity.RefundID = "";
            orderGoodEntity.RefundStatus = "";
            //"09"促销赠品
            orderGoodEntity.IsGiftGoods = item.activitytype == "09";

            return orderGoodEntity;
        }

        /// <summary>
        /// Each line with a positive vouchertotalMoney gets its own voucher row, named after the
        /// product. Coupons are summed across lines into a single row. Lines with coupons of 5 and
        /// 3 and vouchers of 0 and 10 yield one voucher row of 10 and one coupon row of 8.
        /// </summary>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(orderQuery order)
        {
            List<KS2_RetailOrderPromotion> list = new List<KS2_RetailOrderPromotion>();
            decimal couponTotal;
            couponTotal = 0;
            foreach (var item in order.orderDetail_list)
            {
                couponTotal = couponTotal + CommonExtend.ConvertService.ConvertToDecimal(item.coupontotalMoney);
                decimal voucherDecimal = CommonExtend.ConvertService.ConvertToDecimal(item.vouchertotalMoney);
                var voucherEntity = new KS2_RetailOrderPromotion();
                voucherEntity.RetailOrderID = order.orderCode;
                voucherEntity.PromotionName = item.productName + "--优惠金额";
                voucherEntity.DiscountAmount = voucherDecimal;
                voucherEntity.GiftItemName = "";
                voucherEntity.GiftItemQuantity = 0;
                // A voucher entity is built for every line but kept only when its amount is above
                // zero.
                if (voucherDecimal > 0)
                {
                    list.Add(voucherEntity);
                }
            }

            // No coupon row is added when the lines carry no coupon money.
            if (couponTotal > 0)
            {
                var promotionEntity = new KS2_RetailOrderPromotion();
                promotionEntity.RetailOrderID = order.orderCode;
                promotionEntity.PromotionName = "优惠劵金额";
                promotionEntity.DiscountAmount = couponTotal;
                promotionEntity.GiftItemName = "";
                promotionEntity.GiftItemQuantity = 0;
                list.Add(promotionEntity);
            }

            return list;
        }


        public override int ConvertNoteType(string noteType)
        {
            // Null, empty, or any invoiceType containing the character 2 maps to 京东. All other
            // values map to 普通备注.
            if (string.IsNullOrEmpty(noteType) || noteType.Contains("2"))
            {
                return (int)ECommentsType.京东;
                
                
            }
            else
            {
                return (int)ECommentsType.普通备注;
            }
        }



    }
}
