/*
 * Converts a Jingdong order_info_list, with its item and coupon lists, into a KS2_RetailOrderInfo
 * with goods lines and promotion records. TransToEntity builds the header with TransOrderToEntity,
 * numbers and maps each item through TransOrderGoodsToEntity, and sets each line's refund status
 * from the order state. It then builds promotions with TransPromotionToEntity. The header step
 * maps region names through the DtArea table inherited from the base class, may look up logistics
 * through KS2_Logistics, and clears plaintext receiver fields when encrypted data is present.
 * Further helpers mask strings, reshape addresses for four listed province names and split invoice
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using Kingshop.Api.Jingdong;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.Dal;

namespace Kingshop.Api
{
    public class OrderProcessJingdong : OrderProcess
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderProcessJingdong(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { 
        }

        #region "实体转换"
        /// <summary>
        /// 将要货单转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(order_info_list order)
        {
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            // Line IDs are the order ID followed by the 1-based position padded to five digits:
            // order "1001", item 3 gives "100100003".
            int i = 0;
            foreach (item_info_list item in order.item_info_list)
            {
                i++;
                string eorderGoodsID = orderInfo.EOrderID + i.ToString().PadLeft(5, '0');
                KS2_RetailOrderGoodsInfo goodsInfo = TransOrderGoodsToEntity(item);
                goodsInfo.EOrderGoodsID = eorderGoodsID;
                // The whole-order state, compared case-insensitively, replaces the refund status
                // set by TransOrderGoodsToEntity. LOCKED gives WAIT_SELLER_AGREE, TRADE_CANCELED
                // gives SUCCESS, and any other state leaves it empty.
                if (order.order_state.Equals("LOCKED", StringComparison.CurrentCultureIgnoreCase))
                    goodsInfo.RefundStatus = "WAIT_SELLER_AGREE";
                else if (order.order_state.Equals("TRADE_CANCELED", StringComparison.CurrentCultureIgnoreCase))
                    goodsInfo.RefundStatus = "SUCCESS";
                else
                    goodsInfo.RefundStatus = "";
                orderInfo.KS2_RetailOrderGoods.Add(goodsInfo);
            }

            // Promotions are built last from the same order and do not depend on the goods lines.
            orderInfo.PromotionDetails = TransPromotionToEntity(order);

            return orderInfo;
        }

        /// <summary>
        /// 将订单转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(order_info_list order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            orderInfo.EOrderID = order.order_id;
            orderInfo.BuyerRemark = order.order_remark;
            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderInfo.BuyerNo = order.pin;
            orderInfo.PaymentTypeID = ConvertPaymentType(order.pay_type ?? string.Empty);
            orderInfo.PostFee = CommonExtend.ConvertService.ConvertToDecimal(order.freight_price);

            if (orderInfo.PaymentTypeID == 1)
            {
                orderInfo.CodPaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(order.order_payment);
            }
            // PaymentAmount adds freight to order_total_price, while CodPaymentAmount above takes
            // order_payment as given.
            orderInfo.PaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(order.order_total_price)
                + orderInfo.PostFee;
            orderInfo.OrderStatusID = ConvertOrderStatusID(order.order_state);

            orderInfo.SellerRemark = order.vender_remark;
            orderInfo.Modi_Date = CommonExtend.ConvertService.ConvertToDateTime(order.modified);
            orderInfo.BuyerAlipayNo = "";
            orderInfo.ReceiverName = order.consignee_info_list.fullname;

            // Province, city and county are looked up at area types "3", "4" and "5"; a name with
            // no match in DtArea is kept as received.
            orderInfo.ReceiverState = GetSystemArea("3", (order.consignee_info_list.province));
            orderInfo.ReceiverCity = GetSystemArea("4", order.consignee_info_list.city);
            orderInfo.ReceiverDistrict = GetSystemArea("5", order.consignee_info_list.county);
            orderInfo.ReceiverAddress = order.consignee_info_list.full_address;
            orderInfo.ReceiverZip = "";
            orderInfo.ReceiverMobile = order.consignee_info_list.mobilephone;
            orderInfo.ReceiverPhone = order.consignee_info_list.telephone;
            orderInfo.OAID = order.consignee_info_list.oaid;
            orderInfo.BuyerEmail = "";
            orderInfo.SellerAlipayNo = "";
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            orderInfo.NoteTypeID = ConvertNoteType(order.invoice_info);
            // This exact, case-sensitive state check overrides the converted status with 2 for
            // payment type 1.
            if (orderInfo.PaymentTypeID == 1 && order.order_state == "WAIT_SELLER_STOCK_OUT")
            {
                orderInfo.OrderStatusID = 2;
            }
            #region 判断看图试穿
            // orderMarkDesc is parsed as a JSON object. Only a TryBeforePayLater value whose text
            // is "1" sets OrderType 3; otherwise OrderType is not assigned here.
            if (!string.IsNullOrEmpty(order.orderMarkDesc))
            {
                JObject jobj = JsonConvert.DeserializeObject(order.orderMarkDesc) as JObject;
                if (jobj["TryBeforePayLater"] != null && CommonExtend.ConvertService.ConvertToString(jobj["TryBeforePayLater"]) == "1")
                {
                    //试用类型
                    orderInfo.OrderType = 3;
                }
            }
            #endregion


            // Title and content stay empty when the invoice type converts to 0, so GetInvoiceInfo
            // only runs for orders with an invoice.
            orderInfo.InvoiceTypeID = ConvertInvoiceType(order.invoice_info, EPlatform.JingDong);
            string Title = "", InvoiceContent = "";
            if (orderInfo.InvoiceTypeID != 0)
            {
                GetInvoiceInfo(order.invoice_info, out Title, out InvoiceContent);
            }
            orderInfo.InvoiceTitle = Title;
            orderInfo.InvoiceContent = InvoiceContent;

            orderInfo.EExpressType = _ksCustomerEx.EExpressType;
            //SOP渠道下货到付款订单会发到其他合作物流,所以需要做个判断
            if (_ksCustomerEx.DeliveryType.Equals("sop") && orderInfo.PaymentTypeID == 1)
            {
                KS2_Logistics ksLogistics = new KS2_Logistics();
                var ds = ksLogistics.SelectLogisticsAddByPlatformID((int)Torvoza.Kingshop.Commons.EPlatform.JingDong);
                System.Data.DataTable dt = ds.Tables[0];
                System.Data.DataRow[] drLogistics = dt.Select(string.Format("PlatformCode = '2087'"));
                if (drLogistics.Length > 0)
                {
                    orderInfo.LogisticsID = drLogistics[0]["LogisticsID"].ToString();
                    orderInfo.EExpressType = 0;
                }
            }
            else
            {
                // All other orders use the customer's default logistics and carry the order's
                // express number.
                orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
                orderInfo.ExpressNo = order.ExpressNo;
            }

            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            // A blank date, or one starting with 0001-01-01 or 1970-01-01, is stored as null; the
            // same rule applies to the start, finish and payment times.
            if (string.IsNullOrWhiteSpace(order.order_start_time) || order.order_start_time.StartsWith("0001-01-01") || order.order_start_time.StartsWith("1970-01-01"))
                orderInfo.RetailOrderDate = null;
            else
                orderInfo.RetailOrderDate = CommonExtend.ConvertService.ConvertToDateTime(order.order_start_time);
            if (string.IsNullOrWhiteSpace(order.order_end_time) || order.order_end_time.StartsWith("0001-01-01") ||order.order_end_time.StartsWith("1970-01-01"))
                orderInfo.FinishTime = null;
            else
                orderInfo.FinishTime = CommonExtend.ConvertService.ConvertToDateTime(order.order_end_time);
            if (string.IsNullOrWhiteSpace(order.payment_confirm_time) || order.payment_confirm_time.StartsWith("0001-01-01") || order.payment_confirm_time.StartsWith("1970-01-01"))
                orderInfo.PayTime = null;
            else
                orderInfo.PayTime = CommonExtend.ConvertService.ConvertToDateTime(order.payment_confirm_time);
            
            orderInfo.SendTime = null;
            orderInfo.StoreOrder = order.store_order;
            orderInfo.InvoicCode = order.invoiceCode;

            #region 加密字段赋值

            orderInfo.ReceiverMobileEncrypt = order.consignee_info_list.ReceiverMobileEncrypt;
            orderInfo.ReceiverMobileStringIndex = order.consignee_info_list.ReceiverMobileStringIndex;
            orderInfo.ReceiverPhoneStringIndex = order.consignee_info_list.ReceiverPhoneStringIndex;
            orderInfo.ReceiverPhoneEncrypt = order.consignee_info_list.ReceiverPhoneEncrypt;
            orderInfo.ReceiverAddressEncrypt = order.consignee_info_list.ReceiverAddressEncrypt;
            orderInfo.ReceiverNameEncrypt = order.consignee_info_list.ReceiverNameEncrypt;
            orderInfo.ReceiverNameStringIndex = order.consignee_info_list.ReceiverNameStringIndex;
            orderInfo.ReceiverAddressStringIndex = order.consignee_info_list.ReceiverAddressStringIndex;
            // The plaintext mobile, address and name are copied aside before the checks below may
            // clear them, so this block must stay ahead of those checks.
            orderInfo.ReceiverMobileYJ = orderInfo.ReceiverMobile;
            orderInfo.ReceiverAddressOriginal = orderInfo.ReceiverAddress;
            orderInfo.ReceiverNameOriginal = orderInfo.ReceiverName;
            #endregion

            #region 加密字符串处理

            // When encrypted data is present and the index is not 70 characters, the plain mobile
            // is cleared; a null index counts as not 70 characters.
            if ((!string.IsNullOrWhiteSpace(orderInfo.ReceiverMobileEncrypt) || !string.IsNullOrWhiteSpace(orderInfo.ReceiverMobileStringIndex)) && (orderInfo.ReceiverMobileStringIndex ?? string.Empty).Length != 70)
            {
                orderInfo.ReceiverMobile = null;
            }

            // Phone follows the same rule as the mobile above.
            if ((!string.IsNullOrWhiteSpace(orderInfo.ReceiverPhoneEncrypt) || !string.IsNullOrWhiteSpace(orderInfo.ReceiverPhoneStringIndex)) && (orderInfo.ReceiverPhoneStringIndex ?? string.Empty).Length != 70)
            {
                orderInfo.ReceiverPhone = null;
            }
            // The address is cleared when it is encrypted, when isHuFu is set, or when the address
            // index is present.
            if ((!string.IsNullOrWhiteSpace(orderInfo.ReceiverAddressEncrypt) || order.isHuFu )|| !string.IsNullOrWhiteSpace(orderInfo.ReceiverAddressStringIndex))
            {
                orderInfo.ReceiverAddress = null;
            }
            // The name has no index-length exception: any encrypted value or index clears it.
            if (!string.IsNullOrWhiteSpace(orderInfo.ReceiverNameEncrypt) || !string.IsNullOrWhiteSpace(orderInfo.ReceiverNameStringIndex))
            {
                orderInfo.ReceiverName = null;
            }

            #endregion

            //是否送货上门
            orderInfo.DeliveryToDoor = order.DeliveryToDoor;
            //客人服务类型
            orderInfo.RemoteServiceType = order.RemoteServiceType;
            return orderInfo;
        }

        #region 地址转换方法

        string GetSystemArea(string aType, string AreaString)
        {
            // Single quotes are doubled to form a valid DataTable filter literal, and a null name
            // is searched as empty. The name column of the first matching row is returned.
            var foundRows = DtArea.Select(string.Format("JDName = '{0}' AND Type={1}", (AreaString ?? string.Empty).Replace("'", "''"), aType));
            if (foundRows != null && foundRows.Length > 0)
            {
                return CommonExtend.ConvertService.ConvertToString(foundRows[0]["name"]);
            }

            // Names without a match are returned unchanged, including null.
            return AreaString;

        }

        /// <summary>
        /// 隐藏手机号码中间几位 
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        string HideMobile(string mobile)
        {
            mobile = mobile.Trim();
            // Values are trimmed before the length check, and those shorter than 8 characters come
            // back trimmed but unmasked.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }

            char[] chars = mobile.ToCharArray();

            // Masks the four characters just before the last four: the 11-character "12345678901"
            // becomes "123****8901".
            for (int i = 0; i < 4; i++)
            {
                chars[mobile.Length - 5 - i] = '*';
            }
            return new string(chars);
        }

        /// <summary>
        /// 隐藏联系人
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        string HideName(string mobile)
        {
            mobile = mobile.Trim();
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 2)
            {
                return mobile;
            }

            char[] chars = mobile.ToCharArray();

            // Only the first character is masked, e.g. "ABC" becomes "*BC"; blank or one-character
            // values come back trimmed.
            chars[0] = '*';
            return new string(chars);
        }

        /// <summary>
        /// 隐藏联系地址
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        string HideAddress(string address)
        {
            address = address.Trim();
            int length = address.Length;
            if (address.Length < 4)
            {
                return address;
            }

            // Keeps the first third of the trimmed text, capped at 8 characters, and masks the
            // rest. Nine characters keep 3; thirty would keep 10 but are capped at 8, so 22 are
            // masked. Texts under 4 characters are returned unmasked.
            int hidelen = length / 3;
            if (hidelen > 8)
            {
                hidelen = 8;
            }
            char[] chars = address.ToCharArray();

            for (int i = hidelen; i < length; i++)
            {
                chars[i] = '*';
            }
            return new string(chars);
        }

        /// <summary>
        /// 将订单商品转换实体
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(item_info_list item)
        {
            KS2_RetailOrderGoodsInfo goodsInfo = new KS2_RetailOrderGoodsInfo();
            // Unit price and discount price are both jd_price, Discount is 1, and TotalFee is
            // quantity times that price: 2 at 49.9 gives 99.8.
            goodsInfo.Quantity = CommonExtend.ConvertService.ConvertToInt(item.item_total);
            goodsInfo.DiscountPrice = CommonExtend.ConvertService.ConvertToDecimal(item.jd_price);
            goodsInfo.UnitPrice = goodsInfo.DiscountPrice;
            goodsInfo.Discount = 1;
            goodsInfo.TotalFee = goodsInfo.Quantity * goodsInfo.DiscountPrice;
            goodsInfo.WebGoodsName = item.sku_name;
            // outer_sku_id becomes the barcode, and sku_id fills both SkuID and WebBarcodeNum.
            goodsInfo.BarCode = item.outer_sku_id;
            goodsInfo.SkuPropertiesName = "";
            goodsInfo.RefundID = "";
            goodsInfo.RefundStatus = "";
            goodsInfo.SkuID = item.sku_id;
            goodsInfo.WebBarcodeNum = item.sku_id;
            return goodsInfo;
        }

        /// <summary>
        /// 将订单优惠转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderPromotion> TransPromotionToEntity(order_info_list order)
        {
            List<KS2_RetailOrderPromotion> promotions = new List<KS2_RetailOrderPromotion>();

            // seller_discount starts as the total that the coupons below still have to account
            // for.
            Decimal orderTotalOutDiscount = CommonExtend.ConvertService.ConvertToDecimal(order.seller_discount);

            // Every coupon becomes a promotion, but only types not listed in
            // OrderProcess.listNotExecCouponType reduce the remaining total.
            foreach (var coupon in order.coupon_detail_list)
            {
                KS2_RetailOrderPromotion promotion = new KS2_RetailOrderPromotion();
                // RetailOrderID is left empty on every promotion built here.
                promotion.RetailOrderID = "";
                promotion.PromotionName = coupon.coupon_type;
                promotion.DiscountAmount = CommonExtend.ConvertService.ConvertToDecimal(coupon.coupon_price);
                promotion.GiftItemName = "";
                promotion.GiftItemQuantity = 0;
                promotion.SkuID = coupon.sku_id;
                promotions.Add(promotion);

                if (!OrderProcess.listNotExecCouponType.Contains(coupon.coupon_type))
                {
                    orderTotalOutDiscount -= promotion.DiscountAmount;
                }
            }

            // A positive remainder becomes one extra promotion. For example, seller_discount 50
            // with a counted coupon of 20 and an excluded coupon of 10 leaves 30. A zero or
            // negative remainder adds nothing.
            if (orderTotalOutDiscount > 0)
            {
                KS2_RetailOrderPromotion promotion = new KS2_RetailOrderPromotion();
                promotion.RetailOrderID = "";
                promotion.PromotionName = "其他优惠";
                promotion.DiscountAmount = orderTotalOutDiscount;
                promotion.GiftItemName = "";
                promotion.GiftItemQuantity = 0;
                promotion.SkuID = "";
                promotions.Add(promotion);
            }

            return promotions;
        }



        #endregion
        #endregion
        #region 地区匹配逻辑

        /// <summary>
        /// 直辖市地区直接插入数据库字段，清除冗余的市的字眼
        /// </summary>
        /// <param name="orderInfo"></param>
        void MatchArea(KS2_RetailOrderInfo orderInfo)
        {
            //如果省市字段是直辖市
            string zXShi = "北京,上海,天津,重庆";
            // The test is substring containment in the comma-separated list. A state of "上海" with
            // city "X" ends with district "X" and city "上海市", while a state of "上海市" does not
            // match.
            if (zXShi.Contains(orderInfo.ReceiverState))
            {
                orderInfo.ReceiverDistrict = orderInfo.ReceiverCity;
                orderInfo.ReceiverCity = orderInfo.ReceiverState + "市";
            }

        }

        #endregion

        void GetInvoiceInfo(string Invoice, out string Title, out string InvoiceContent)
        {
            // The text is used only when it splits into exactly three parts on semicolons. The
            // first part is ignored, and the labels are stripped from the second and third, so
            // "a;发票抬头:T;发票内容:C" gives title "T" and content "C". Any other part count leaves both
            // outputs empty.
            string[] invoice = Invoice.Split(';');
            Title = "";
            InvoiceContent = "";
            if (invoice.Length == 3)
            {
                Title = invoice[1].Replace("发票抬头:","");
                InvoiceContent = invoice[2].Replace("发票内容:","");
            }
        }
    }


}
