/*
 * Maps a marketplace SovOrder and its OrderProduct lines into the retail order entities used by
 * the rest of the system. Store-level values such as platform, store, warehouse and logistics
 * company come from the KSCustomerEx held by the base OrderProcess. TransOrderToEntity builds the
 * header: receiver fields, amounts, dates, payment and invoice types, and discount entries.
 * TransOrderGoodsToEntity builds one goods line per call. Neither method calls the platform API or
 * attaches lines to the header, so the caller must fetch the products, convert each one and add it
 * to the header.
 */
using Kingshop.Entity;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using vipapis.marketplace.delivery;

namespace Kingshop.Api.VIPMarketPlace
{
    /// <summary>
    /// Adds marketplace-specific field mapping to OrderProcess. It relies on the inherited
    /// _ksCustomerEx and the conversion helpers (ConvertOrderStatusID, ConvertPaymentType,
    /// ConvertInvoiceType), and callers also use the inherited batch-save members.
    /// </summary>
    public class OrderProcessVIPMarketPlace:OrderProcess
    {
        /// <summary>
        /// Hands the store configuration to the base class; this class keeps no state of its own.
        /// </summary>
        public OrderProcessVIPMarketPlace(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
        }
        /// <summary>
        /// 转换销售订单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransOrderToEntity(SovOrder order)
        {
            KS2_RetailOrderInfo retailOrderInfo = new KS2_RetailOrderInfo();

            //销售单主表
            retailOrderInfo.PlatformID = _ksCustomerEx.PlatformID;//平台id
            retailOrderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;//店铺id
            retailOrderInfo.OrderType = 0;//销售单
            retailOrderInfo.EOrderID = order.GetOrder_id();//线上订单号
            // This mapped status can still be replaced further down, when the payment type and the
            // raw status match a particular pair.
            retailOrderInfo.OrderStatusID = ConvertOrderStatusID(order.GetStatus());//订单装态ID
            #region 收件人加密解密
            // Each of the four receiver fields (name, address, mobile, phone) follows the same
            // rule. When the platform value is detected as encrypted, the plain field is set to an
            // empty string. The ciphertext goes to the *Encrypt field and the value from
            // GetIndexData goes to the *StringIndex field. Otherwise only the plain field is set,
            // and the Encrypt/StringIndex fields keep the values the new object started with.
            if (Kingshop.Safe.Controller.VIPMarketPlaceSafeController.isEncryptData(order.GetReceiver_name()))
            {
                retailOrderInfo.ReceiverName = "";//收件人
                retailOrderInfo.ReceiverNameEncrypt = order.GetReceiver_name();//收件人
                retailOrderInfo.ReceiverNameStringIndex = Kingshop.Safe.Controller.VIPMarketPlaceSafeController.GetIndexData(order.GetReceiver_name());//收件人
            }
            else
            {
                retailOrderInfo.ReceiverName = order.GetReceiver_name();//收件人
            }
            if (Kingshop.Safe.Controller.VIPMarketPlaceSafeController.isEncryptData(order.GetReceiver_address()))
            {
                retailOrderInfo.ReceiverAddress = "";//地址
                retailOrderInfo.ReceiverAddressEncrypt = order.GetReceiver_address();//地址
                retailOrderInfo.ReceiverAddressStringIndex = Kingshop.Safe.Controller.VIPMarketPlaceSafeController.GetIndexData(order.GetReceiver_address());//地址
            }
            else
            {
                retailOrderInfo.ReceiverAddress = order.GetReceiver_address();//地址
            }
            if (Kingshop.Safe.Controller.VIPMarketPlaceSafeController.isEncryptData(order.GetReceiver_mobile()))
            {
                retailOrderInfo.ReceiverMobile = "";//手机
                retailOrderInfo.ReceiverMobileEncrypt = order.GetReceiver_mobile();//手机
                retailOrderInfo.ReceiverMobileStringIndex = Kingshop.Safe.Controller.VIPMarketPlaceSafeController.GetIndexData(order.GetReceiver_mobile());//手机
            }
            else
            {
                retailOrderInfo.ReceiverMobile = order.GetReceiver_mobile();//手机
            }
            if (Kingshop.Safe.Controller.VIPMarketPlaceSafeController.isEncryptData(order.GetReceiver_phone()))
            {
                retailOrderInfo.ReceiverPhone = "";//固话
                retailOrderInfo.ReceiverPhoneEncrypt = order.GetReceiver_phone();//固话
                retailOrderInfo.ReceiverPhoneStringIndex = Kingshop.Safe.Controller.VIPMarketPlaceSafeController.GetIndexData(order.GetReceiver_phone());//固话
            }
            else
            {
                retailOrderInfo.ReceiverPhone = order.GetReceiver_phone();//固话
            }
            #endregion
            // Zip, district, city and state are copied as they are, without the encryption check
            // applied to the four fields above.
            retailOrderInfo.ReceiverZip = order.GetReceiver_zip();//邮编
            retailOrderInfo.ReceiverDistrict = order.GetReceiver_district();//区
            retailOrderInfo.ReceiverCity = order.GetReceiver_city();//市
            retailOrderInfo.ReceiverState = order.GetReceiver_state();//省
            retailOrderInfo.BuyerRemark = order.GetRemark();//买家备注
            retailOrderInfo.InvoiceTitle = order.GetInvoice_title();//发票抬头
            retailOrderInfo.InvoicCode = order.GetTax_pay_no();//发票号
            retailOrderInfo.InvoiceContent = order.GetInvoice_amount();//发票内容
            retailOrderInfo.PaymentAmount = ConvertService.ConvertToDecimal(order.GetPayable_fee());//实际金额
            retailOrderInfo.PostFee = ConvertService.ConvertToDecimal(order.GetPost_fee());//邮费
            // Warehouse and logistics company are per-store settings taken from the customer
            // configuration, not from the order.
            retailOrderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;//发货仓库编号
            retailOrderInfo.LogisticsID = _ksCustomerEx.LogisticsID;//物流公司ID
            //下单时间
            if (!string.IsNullOrEmpty(order.GetCreated()))
            {
                retailOrderInfo.RetailOrderDate = ConvertService.ConvertToDateTime(order.GetCreated());
            }
            else
            {
                retailOrderInfo.RetailOrderDate = null;
            }
            //付款时间
            retailOrderInfo.PayTime = retailOrderInfo.RetailOrderDate;
            //付款方式
            retailOrderInfo.PaymentTypeID = ConvertPaymentType(order.GetPay_type());
            // Example: if pay type maps to 1 and the raw platform status is "10", the header
            // status becomes 2 whatever ConvertOrderStatusID returned earlier. Any other pay type
            // or status keeps the converted value.
            if (retailOrderInfo.PaymentTypeID == 1 && order.GetStatus() == "10")
            {
                retailOrderInfo.OrderStatusID = 2;
            }
            //是否开发票
            retailOrderInfo.InvoiceTypeID = ConvertInvoiceType(order.GetInvoice_type(), EPlatform.VIPMarketPlace);
            //优惠金额
            if (ConvertService.ConvertToDecimal(order.GetDiscount_fee()) > 0)
            {
                KS2_RetailOrderPromotion promotion = new KS2_RetailOrderPromotion();
                promotion.PromotionName = "优惠金额";
                promotion.DiscountAmount = ConvertService.ConvertToDecimal(order.GetDiscount_fee());
                //促销
                if (retailOrderInfo.PromotionDetails == null)
                {
                    // The list is created on first use, so PromotionDetails keeps the
                    // constructor's value when neither discount is positive.
                    retailOrderInfo.PromotionDetails = new List<KS2_RetailOrderPromotion>();
                }
                retailOrderInfo.PromotionDetails.Add(promotion);
            }
            //促销费用
            if (ConvertService.ConvertToDecimal(order.GetEx_discount_fee()) > 0)
            {
                KS2_RetailOrderPromotion promotion = new KS2_RetailOrderPromotion();
                promotion.PromotionName = "促销优惠金额";
                promotion.DiscountAmount = ConvertService.ConvertToDecimal(order.GetEx_discount_fee());
                //促销
                if (retailOrderInfo.PromotionDetails == null)
                {
                    retailOrderInfo.PromotionDetails = new List<KS2_RetailOrderPromotion>();
                }
                retailOrderInfo.PromotionDetails.Add(promotion);
            }
            // The header is returned without goods lines; TransToEntity in the order downloader
            // adds them.
            return retailOrderInfo;
        }

        /// <summary>
        /// 转换销售明细
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(OrderProduct item)
        {
            // Converts one product line; it is called once per OrderProduct by the downloader.
            KS2_RetailOrderGoodsInfo retailOrderGoods = new KS2_RetailOrderGoodsInfo();
            // The outer SKU id becomes the barcode, which the caller also appends to build the
            // line's EOrderGoodsID.
            retailOrderGoods.BarCode = item.GetOuter_sku_id();
            // The platform's own SKU id is stored in SkuPropertiesName.
            retailOrderGoods.SkuPropertiesName = item.GetSku_id();
            retailOrderGoods.DiscountPrice = ConvertService.ConvertToDecimal(item.GetPrice());
            retailOrderGoods.Quantity = ConvertService.ConvertToInt(item.GetNum());
            retailOrderGoods.WebGoodsName = item.GetTitle();
            // TotalFee comes from the platform's line amount, not from price times quantity, so it
            // reflects whatever the platform charged for the line.
            retailOrderGoods.TotalFee = ConvertService.ConvertToDecimal(item.GetGoods_line_money());
            return retailOrderGoods;
        }
    }
}
