/*
 * Converts an OrderModel and its order entries into a KS2_RetailOrderInfo with
 * KS2_RetailOrderGoodsInfo children. TransToEntity is the entry point: TransOrderToEntity fills
 * the header from the order plus the customer settings held in the inherited _ksCustomerEx, then
 * TransOrderGoodsToEntity maps each entry and adds it to the header's goods collection. Status,
 * payment type and refund status codes come from base-class converters. SplitAddress and
 * StringConcat break a space-separated region string into province, city, district and remaining
 * address, and ConvertAddress writes those parts onto an order.
 */
using System;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using Kingshop.Api.Alibaba;
using Torvoza.Kingshop.Commons;

using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// 阿里巴巴订单
    /// </summary>
    public class OrderProcessAlibaba:OrderProcess
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderProcessAlibaba(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { 
        }

        #region "实体转换"
        /// <summary>
        /// 将要货单转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(OrderModel order)
        {
            // The header is built first so that its payment time and status can decide whether the
            // order is kept at all.
            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(order);
            // An order with no usable payment time whose final status is 9 yields null, and none
            // of its goods are mapped, so callers must check for null. The status here is the
            // value after the payment-type adjustment in TransOrderToEntity.
            if (!orderInfo.PayTime.HasValue && orderInfo.OrderStatusID == 9)
                return null;
            // Entries are added in the order they appear in OrderEntries; an empty list gives an
            // order with no goods.
            foreach (OrderEntryModel item in order.OrderEntries)
            {
                KS2_RetailOrderGoodsInfo goodsInfo = TransOrderGoodsToEntity(item);
                if (goodsInfo != null)
                    orderInfo.KS2_RetailOrderGoods.Add(goodsInfo);
            }

            return orderInfo;
        }

        /// <summary>
        /// 将订单转换实体
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(OrderModel order)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            orderInfo.EOrderID = order.Id.ToString();
            orderInfo.BuyerRemark = order.Remark;
            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderInfo.BuyerNo = order.BuyerLoginId;
            orderInfo.PaymentAmount = CommonExtend.ConvertService.ConvertToDecimal(order.TotalAmount);
            // The platform status string is translated by the base class, and the result may be
            // changed again below for payment type 1.
            orderInfo.OrderStatusID = ConvertOrderStatusID(order.Status);
            orderInfo.SellerRemark = order.SellerMemo;
            orderInfo.SellerFlag = CommonExtend.ConvertService.ConvertToInt(order.SellerRemarkIcon);
            orderInfo.PostFee = CommonExtend.ConvertService.ConvertToDecimal(order.ShippingFee);
            orderInfo.BuyerAlipayNo = "";

            orderInfo.ReceiverName = order.ContactPerson;
            orderInfo.ReceiverZip = order.Zip;
            orderInfo.ReceiverMobile = order.Mobile;
            orderInfo.ReceiverPhone = order.Phone;
            orderInfo.SellerAlipayNo = order.SellerAlipayId;
            orderInfo.AlipayTradeNo = order.AlipayTradeId;
            orderInfo.BuyerAlipayNo = order.BuyerAlipayId;
            // Logistics and warehouse come from the customer settings, not from the order.
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            orderInfo.ReceiverState = order.Province;
            orderInfo.ReceiverCity = order.City;
            // When Area is blank, the town stands in as district and the address is used as is;
            // otherwise the town is moved into the street address. For example, Area "A", Town "T"
            // and Address "R" give district "A" and address "TR", while a blank Area gives
            // district "T" and address "R".
            orderInfo.ReceiverDistrict = string.IsNullOrWhiteSpace(order.Area) ? order.Town : order.Area;
            orderInfo.ReceiverAddress = string.IsNullOrWhiteSpace(order.Area) ? order.Address : order.Town + order.Address;
            orderInfo.BuyerEmail = "";
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
            orderInfo.NoteTypeID = 0;
            orderInfo.PaymentTypeID = ConvertPaymentType(order.TradeType);
            // Payment type 1 with a mapped status of 3 is stored as status 2. This runs before
            // TransToEntity tests for status 9.
            if (orderInfo.PaymentTypeID == 1 && orderInfo.OrderStatusID == 3)
            {
                orderInfo.OrderStatusID = 2;
            }
            orderInfo.InvoiceTypeID = 0;
            orderInfo.Modi_Date = CommonExtend.ConvertService.ConvertToDateTime(order.ModifyTime);
            orderInfo.RetailOrderDate = CommonExtend.ConvertService.ConvertToDateTime(order.CreateTime);
            // A blank payment time, or one that starts with the DateTime minimum date 0001-01-01,
            // is stored as null. Together with status 9, this makes TransToEntity drop the order.
            if (string.IsNullOrEmpty(order.PayTime) || order.PayTime.StartsWith("0001-01-01"))
            {
                orderInfo.PayTime = null;
            }
            else
            {
                orderInfo.PayTime = CommonExtend.ConvertService.ConvertToDateTime(order.PayTime);
            }

            orderInfo.SendTime = null;
            
            orderInfo.OAID = order.CAID;
            orderInfo.BuyerOpenId = order.BuyerOpenUid;
            return orderInfo;
        }

        /// <summary>
        /// 将订单商品转换实体
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(OrderEntryModel item)
        {
            KS2_RetailOrderGoodsInfo goodsInfo = new KS2_RetailOrderGoodsInfo();
            goodsInfo.EOrderGoodsID = item.SubItemID.ToString();
            
            goodsInfo.TotalFee = item.ItemAmount;
            goodsInfo.WebGoodsName = item.Name;

            // BarCode joins the product and spec IDs with a hyphen, e.g. product 123 and spec 45
            // give "123-45".
            goodsInfo.BarCode = item.ProductID.ToString()+ "-"+item.SpecId.ToString();

            goodsInfo.Quantity = item.Quantity;
            goodsInfo.SkuPropertiesName = "";
            goodsInfo.DiscountPrice = CommonExtend.ConvertService.ConvertToDecimal(item.DiscountPrice);
            goodsInfo.UnitPrice = CommonExtend.ConvertService.ConvertToDecimal(item.Price);
            // A zero Price gives a discount of 1; the ratio uses the raw item values, not the
            // converted decimals above.
            goodsInfo.Discount = item.Price == 0 ? 1 : item.DiscountPrice / item.Price;

            goodsInfo.RefundID = item.RefundId;
            // A blank refund status stays empty instead of going through the base-class converter.
            goodsInfo.RefundStatus = string.IsNullOrWhiteSpace(item.RefundStatus) ? "" : ConvertGoodsRefundStatusID(item.RefundStatus);
            return goodsInfo;

        }

        #endregion

        /// <summary>
        /// 省市县地址转换
        /// </summary>
        /// <param name="orderInfo"></param>
        /// <param name="toArea"></param>
        private void ConvertAddress(KS2_RetailOrderInfo orderInfo, string toArea)
        {
            // All four receiver address fields are overwritten, with empty strings when the input
            // is null or empty.
            string province, city, area, addr;
            SplitAddress(toArea, out province, out city, out area, out addr);
            orderInfo.ReceiverState = province;
            orderInfo.ReceiverCity = city;
            orderInfo.ReceiverDistrict = area;
            orderInfo.ReceiverAddress = addr;
        }

        /// <summary>
        /// 拆分地址串
        /// </summary>
        /// <param name="addressStr"></param>
        /// <param name="province"></param>
        /// <param name="city"></param>
        /// <param name="district"></param>
        /// <param name="addrPart"></param>
        private void SplitAddress(string addressStr, out string province, out string city, out string district, out string addrPart)
        {
            province = string.Empty;
            city = string.Empty;
            district = string.Empty;
            addrPart = string.Empty;

            // Null or empty input leaves all four outputs empty.
            if (string.IsNullOrEmpty(addressStr)) return;
            // Dropping empty entries collapses runs of spaces, so the address part is later
            // rejoined with single spaces.
            string[] arr = addressStr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // With two or fewer tokens no region is recognised, and the whole original string,
            // with its own spacing, becomes the address part.
            if (arr.Length <= 2)
            {
                addrPart = addressStr;
                return;
            }
            province = arr[0];
            city = arr[1];

            // With four or more tokens, the third token is taken as district only if it ends in
            // one of the listed suffix characters. "P C D区 R 1" gives district "D区" and address "R
            // 1", while "P C Road 1" gives no district and address "Road 1".
            if (arr.Length >= 4)
            {
                district = (arr[2] ?? string.Empty).TrimEnd();
                if (district.EndsWith("区") || district.EndsWith("县") ||
                    district.EndsWith("市") || district.EndsWith("旗") ||
                    district.EndsWith("域") || district.EndsWith("仔") ||
                    district.EndsWith("岛"))
                {
                    addrPart = StringConcat(arr, 3);
                }
                else
                {
                    district = string.Empty;
                    addrPart = StringConcat(arr, 2);
                }
            }
            else
            {
                // With exactly three tokens, the third is always the address part and the district
                // stays empty.
                addrPart = StringConcat(arr, 2);
            }
        }

        /// <summary>
        /// Joins arr from startIndex to the end with single spaces; a start index at or past the
        /// end gives an empty string.
        /// </summary>
        private string StringConcat(string[] arr, int startIndex)
        {
            if (arr == null || startIndex < 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = startIndex; i < arr.Length; ++i)
            {
                if (sb.Length > 0)
                    sb.Append(" ");
                sb.Append(arr[i]);
            }
            return sb.ToString();
        }
    }
}
