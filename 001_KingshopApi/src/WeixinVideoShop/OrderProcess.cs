/*
 * Maps a platform order onto the shop's retail order entity: a header, one goods line per product
 * entry and an optional promotion list. It also translates after-sale reason codes into display
 * text. TransToEntity is the entry point: it builds the header first, then appends goods lines,
 * then attaches promotions, all from the same OrderInfo. Customer, platform, warehouse and
 * logistics values come from the KSCustomerEx held by the base class; everything else is read from
 * the order's nested detail objects. Integer money fields are divided by 100 to get decimal
 * amounts. ConvertRefundReason is static and is also used by the refund download.
 */
using CommonExtend;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingshop.Api.WeixinVideoShop
{
    public class OrderProcess : Api.OrderProcess
    {
        public OrderProcess(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        { }
        #region 实体转换
        /// <summary>
        /// The header must exist before goods lines are added to its KS2_RetailOrderGoods
        /// collection, and product_infos is enumerated directly, so it must be non-null.
        /// </summary>
        public KS2_RetailOrderInfo TransToEntity(OrderInfo order)
        {
            var retailOrder = TransOrderToEntity(order);
            foreach (var item in order.order_detail.product_infos)
            {
                var retailOrderGood = TransOrderGoodsToEntity(item, order);
                retailOrder.KS2_RetailOrderGoods.Add(retailOrderGood);
            }
            retailOrder.PromotionDetails = TransPromotionToEntity(order);
            return retailOrder;
        }
        /// <summary>
        /// ext_info, pay_info, price_info, delivery_info and address_info are all dereferenced
        /// without null checks, so each must be present on the order.
        /// </summary>
        private KS2_RetailOrderInfo TransOrderToEntity(OrderInfo order)
        {

            KS2_RetailOrderInfo retailOrder = new KS2_RetailOrderInfo();
            retailOrder.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            retailOrder.PlatformID = _ksCustomerEx.PlatformID;
            retailOrder.Warehouse_No = _ksCustomerEx.Warehouse_No;
            retailOrder.LogisticsID = _ksCustomerEx.LogisticsID;
            retailOrder.EOrderID = order.order_id;
            retailOrder.BuyerNo = string.Empty;
            retailOrder.BuyerOpenId = order.openid;
            retailOrder.OrderStatusID = ConvertOrderStatusID(order.status.ToString());
            retailOrder.BuyerRemark = order.order_detail.ext_info.customer_notes;
            retailOrder.SellerRemark = order.order_detail.ext_info.merchant_notes;
            retailOrder.AlipayTradeNo = order.order_detail.pay_info.transaction_id;
            // A freight of 1250 gives a PostFee of 12.50. When is_change_freight is set,
            // change_freight replaces it, so a change_freight of 0 yields 0.00.
            retailOrder.PostFee = (decimal)order.order_detail.price_info.freight / 100;
            if (order.order_detail.price_info.is_change_freight)
            {
                retailOrder.PostFee = (decimal)order.order_detail.price_info.change_freight / 100;
            }
            retailOrder.PaymentAmount = (decimal)order.order_detail.price_info.order_price / 100;
            retailOrder.ReceiverName = order.order_detail.delivery_info.address_info.user_name.Trim();
            retailOrder.ReceiverState = order.order_detail.delivery_info.address_info.province_name;
            retailOrder.ReceiverCity = order.order_detail.delivery_info.address_info.city_name;
            retailOrder.ReceiverDistrict = order.order_detail.delivery_info.address_info.county_name;
            retailOrder.ReceiverAddress = order.order_detail.delivery_info.address_info.detail_info.Trim();
            retailOrder.ReceiverZip = order.order_detail.delivery_info.address_info.postal_code;
            retailOrder.OAID = order.order_detail.delivery_info.address_info.hash_code;
            // When use_tel_number or deliver_method is 1, the virtual number goes to
            // ReceiverMobileEncrypt and the real one to ReceiverMobile. tel_number_ext_info is
            // preferred over virtual_order_tel_number; if neither is present, only the fallback
            // below applies.
            if (order.order_detail.delivery_info.address_info.use_tel_number == 1 || order.order_detail.delivery_info.deliver_method == 1)
            {
                if (order.order_detail.delivery_info.address_info.tel_number_ext_info != null)
                {
                    retailOrder.ReceiverMobileEncrypt = order.order_detail.delivery_info.address_info.tel_number_ext_info.virtual_tel_number;
                    retailOrder.ReceiverMobile = order.order_detail.delivery_info.address_info.tel_number_ext_info.real_tel_number;
                }
                else if (!string.IsNullOrWhiteSpace(order.order_detail.delivery_info.address_info.virtual_order_tel_number))
                {
                    retailOrder.ReceiverMobileEncrypt = order.order_detail.delivery_info.address_info.virtual_order_tel_number;
                    retailOrder.ReceiverMobile = order.order_detail.delivery_info.address_info.tel_number;
                }
            }
            // Fallback so ReceiverMobile is filled from tel_number whenever neither virtual source
            // supplied a real number.
            if (string.IsNullOrWhiteSpace(retailOrder.ReceiverMobile))
            {
                retailOrder.ReceiverMobile = order.order_detail.delivery_info.address_info.tel_number;
            }
            // The phone pair mirrors the mobile pair, so code reading either sees the same
            // numbers.
            retailOrder.ReceiverPhone = retailOrder.ReceiverMobile;
            retailOrder.ReceiverPhoneEncrypt = retailOrder.ReceiverMobileEncrypt;
            //去除虚拟号地址中自带的虚拟号
            //11位电话号-4位 用于区分虚拟号和普通号。例如13011112222- 5222]，则表示该电话号为虚拟的电话号。
            if (!string.IsNullOrWhiteSpace(retailOrder.ReceiverMobileEncrypt) && System.Text.RegularExpressions.Regex.IsMatch(retailOrder.ReceiverMobileEncrypt, @"(1[0-9]{10})(-)([0-9]{4})"))
            {
                // Takes the text after the last hyphen and brackets it: 13011112222-5222 gives
                // [5222], length 6, which is cut from the end of the name and the address. A tail
                // such as -52223 gives [52223], length 7, and nothing is removed.
                string strReplaceMobileEncrypt = "[" + retailOrder.ReceiverMobileEncrypt.Split('-').LastOrDefault() + "]";
                if (strReplaceMobileEncrypt.Length == 6)
                {
                    if (retailOrder.ReceiverName.EndsWith(strReplaceMobileEncrypt))
                    {
                        retailOrder.ReceiverName = retailOrder.ReceiverName.Remove(retailOrder.ReceiverName.Length - 6, 6);
                    }
                    if (retailOrder.ReceiverAddress.EndsWith(strReplaceMobileEncrypt))
                    {
                        retailOrder.ReceiverAddress = retailOrder.ReceiverAddress.Remove(retailOrder.ReceiverAddress.Length - 6, 6);
                    }
                }
            }            
            // These types are resolved from empty codes rather than from order data, and the
            // invoice and Alipay text fields are always empty for this platform.
            retailOrder.PaymentTypeID = ConvertPaymentType(string.Empty);
            retailOrder.NoteTypeID = ConvertNoteType(string.Empty);
            retailOrder.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.WeixinVideoShop);
            retailOrder.InvoiceTitle = string.Empty;
            retailOrder.InvoiceContent = string.Empty;
            retailOrder.InvoicCode = string.Empty;
            retailOrder.BuyerAlipayNo = string.Empty;
            retailOrder.SellerAlipayNo = string.Empty;
            // A value of 0 is treated as absent and stored as null; non-zero values are passed as
            // strings to ConvertLongDateTime. The same rule applies to pay and ship times below.
            if (order.create_time != 0)
                retailOrder.RetailOrderDate = ConvertService.ConvertLongDateTime(order.create_time.ToString());
            else
                retailOrder.RetailOrderDate = null;
            retailOrder.FinishTime = null;
            if (order.order_detail.pay_info.pay_time != 0)
                retailOrder.PayTime = ConvertService.ConvertLongDateTime(order.order_detail.pay_info.pay_time.ToString());
            else
                retailOrder.PayTime = null;
            if (order.order_detail.delivery_info.ship_done_time != 0)
                retailOrder.SendTime = ConvertService.ConvertLongDateTime(order.order_detail.delivery_info.ship_done_time.ToString());
            else
                retailOrder.SendTime = null;
            retailOrder.EwaybillOrderCode = order.order_detail.delivery_info.ewaybill_order_code;
            return retailOrder;
        }

        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(ProductInfo productInfo, OrderInfo orderInfo)
        {
            // The line ID is the trimmed order id, then the product id padded with zeros or cut to
            // exactly 10 characters, then the sku id. Order A1, product 12345 and sku 9 give
            // A112345000009; a 12-character product id keeps only its first 10 characters.
            // Discount is fixed at 1 and lines are never flagged as gifts here.
            KS2_RetailOrderGoodsInfo retailGood = new KS2_RetailOrderGoodsInfo
            {
                EOrderGoodsID = orderInfo.order_id.Trim() + productInfo.product_id.Trim().PadRight(10, '0').Substring(0, 10) + productInfo.sku_id.Trim(),
                Quantity = productInfo.sku_cnt,
                DiscountPrice = (decimal)productInfo.real_price / 100,
                Discount = 1,
                UnitPrice = (decimal)productInfo.sale_price / 100,
                WebGoodsName = productInfo.title,
                BarCode = productInfo.sku_code,
                SkuPropertiesName = string.Join(";", productInfo.sku_attrs.Select(s => s.attr_key + ":" + s.attr_value)),
                SkuID = productInfo.sku_id,
                WebBarcodeNum = productInfo.sku_id,
                WebGoodsNum = productInfo.product_id,
                IsGiftGoods = false,
                RefundID = string.Empty,
                RefundStatus = string.Empty
            };
            // The line total uses the paid price rather than the sale price: 3 units at a
            // real_price of 1250 (12.50) give 37.50.
            retailGood.TotalFee = retailGood.Quantity * retailGood.DiscountPrice;
            return retailGood;
        }
        /// <summary>
        /// Returns an empty list for undiscounted orders. Otherwise it returns one entry named by
        /// the user coupon id, with discounted_price divided by 100 and RetailOrderID left empty.
        /// coupon_info must exist whenever is_discounted is true.
        /// </summary>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(OrderInfo order)
        {
            List<KS2_RetailOrderPromotion> retailOrderPromotions = new List<KS2_RetailOrderPromotion>();
            if (order.order_detail.price_info.is_discounted)
            {
                KS2_RetailOrderPromotion p = new KS2_RetailOrderPromotion()
                {
                    RetailOrderID = "",
                    PromotionName = order.order_detail.coupon_info.user_coupon_id,
                    DiscountAmount = (decimal)order.order_detail.price_info.discounted_price / 100
                };
                retailOrderPromotions.Add(p);
            }
            return retailOrderPromotions;
        }
        /// <summary>
        /// Matches the code case-insensitively by upper-casing it and returns the Chinese label. An
        /// unknown code is returned exactly as passed, original casing included. The argument must
        /// be non-null because ToUpper is called on it.
        /// </summary>
        public static string ConvertRefundReason(string strMapping)
        {
            string strReason = strMapping;
            switch (strMapping.ToUpper())
            {
                case "INCORRECT_SELECTION":
                    strReason = "拍错/多拍";
                    break;
                case "NO_LONGER_WANT":
                    strReason = "不想要了";
                    break;
                case "NO_EXPRESS_INFO":
                    strReason = "无快递信息";
                    break;
                case "EMPTY_PACKAGE":
                    strReason = "包裹为空";
                    break;
                case "REJECT_RECEIVE_PACKAGE":
                    strReason = "已拒签包裹";
                    break;
                case "NOT_DELIVERED_TOO_LONG":
                    strReason = "快递长时间未送达";
                    break;
                case "NOT_MATCH_PRODUCT_DESC":
                    strReason = "与商品描述不符";
                    break;
                case "QUALITY_ISSUE":
                    strReason = "质量问题";
                    break;
                case "SEND_WRONG_GOODS":
                    strReason = "卖家发错货";
                    break;
                case "THREE_NO_PRODUCT":
                    strReason = "三无产品";
                    break;
                case "FAKE_PRODUCT":
                    strReason = "假冒产品";
                    break;
                case "OTHERS":
                    strReason = "其它";
                    break;
            }
            return strReason;
        }
        #endregion
    }
}
