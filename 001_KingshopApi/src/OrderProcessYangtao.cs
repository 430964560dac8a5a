/*
 * Converts an order record from an external platform, with its detail lines, into a retail order
 * entity and its goods rows. It uses the customer settings held by the OrderProcess base class.
 * TransToEntity maps the header first and then appends one goods row per detail line. Nothing is
 * saved here; the result is handed back to the caller.
 */
namespace Kingshop.Api
{
    using CommonExtend;
    using Kingshop.Api.Yangtao;
    using Torvoza.Kingshop.Commons;
    using Kingshop.Dal;
    using Kingshop.Entity;
    using Kingshop.IApi;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Torvoza.Core;
    using System;

    public class OrderProcessYangtao : OrderProcess
    {
        public OrderProcessYangtao(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
        }
        /// <summary>
        /// Maps only header fields. Payment, note and invoice types are resolved from empty input,
        /// so every order gets whatever default those converters return. The warehouse, customer
        /// and platform come from the customer settings, not from the order.
        /// </summary>
        private KS2_RetailOrderInfo TransOrderToEntity(YangTaoOrderInfo order)
        {
            KS2_RetailOrderInfo info = new KS2_RetailOrderInfo();
            info.EOrderID = order.platformCode;//线上订单编号
            info.BuyerRemark = string.Empty;//买家留言
            info.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;//云站客户
            // The logistics phone doubles as the buyer account and as both receiver phone fields,
            // because the order supplies no separate buyer identity.
            info.BuyerNo = order.logisticsPhone;//买家账号
            info.Warehouse_No = this._ksCustomerEx.Warehouse_No;//发货仓库
            info.PaymentTypeID = ConvertPaymentType(string.Empty);//支付方式编号
            info.OrderStatusID = ConvertOrderStatusID(order.logisticsStatus);//订单状态编号
            info.SellerRemark = string.Empty;//卖家留言
            info.BuyerAlipayNo = string.Empty;//买家支付宝账号
            info.ReceiverName = order.logisticsConsignee;//收货人姓名
            info.ReceiverState = order.logisticsAddressJson.province;//收货人所在省
            info.ReceiverCity = order.logisticsAddressJson.city;//收货人所在市
            info.ReceiverDistrict = order.logisticsAddressJson.country;//收货人所在区
            info.ReceiverAddress = order.logisticsAddress;//收货人详细地址
            info.ReceiverMobile = order.logisticsPhone;//收货人手机
            info.ReceiverPhone = order.logisticsPhone;//收货人电话
            info.BuyerAlipayNo = string.Empty;//买家支付宝账号
            info.SellerAlipayNo = string.Empty;//卖家支付宝账号
            info.PlatformID = this._ksCustomerEx.PlatformID;//平台编号
            info.NoteTypeID = ConvertNoteType(string.Empty);//纸质单据编号
            info.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.洋淘);//发票类型编号
            info.InvoiceTitle = string.Empty;//发票抬头
            info.InvoiceContent = string.Empty;//发票内容
            // A creation date that formats as 0001-01-01 or 1970-01-01 is a placeholder, not a
            // real time, so it is stored as null instead of being converted.
            if (string.IsNullOrWhiteSpace(order.platformCreate.ToString("yyyy-MM-dd")) || order.platformCreate.ToString("yyyy-MM-dd").StartsWith("0001-01-01") || order.platformCreate.ToString("yyyy-MM-dd").StartsWith("1970-01-01"))
            {
                info.RetailOrderDate = null;
            }
            else
            {
                info.RetailOrderDate = order.platformCreate.ConvertToDateTime();//线上订单创建日期
            }
            info.FinishTime = null;//订单最后修改时间
            // The payment time gets the same placeholder check, so an unpaid order ends up with a
            // null PayTime.
            if (string.IsNullOrWhiteSpace(order.paidTime.ToString("yyyy-MM-dd")) || order.paidTime.ToString("yyyy-MM-dd").StartsWith("0001-01-01") || order.paidTime.ToString("yyyy-MM-dd").StartsWith("1970-01-01"))
            {
                info.PayTime = null;
            }
            else
            {
                info.PayTime = order.paidTime.ConvertToDateTime();//线上订单支付日期
            }
            info.InvoicCode = string.Empty;
            return info;
        }

        /// <summary>
        /// Builds one goods row from a detail line, using the supply price as both list and
        /// discounted price, so the row carries no discount.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(YangTaoItemDetailInfo item)
        {
            KS2_RetailOrderGoodsInfo info = new KS2_RetailOrderGoodsInfo();
            info.EOrderGoodsID = item.skuCode;//线上子订单编号
            info.Quantity = item.stock1.ConvertToInt();
            // The supply price is divided by 100, which turns an amount in cents into currency
            // units. For example, "1990" becomes 19.90, and with stock1 "3" TotalFee comes to
            // 59.70.
            info.UnitPrice = item.supplyPrice1.ConvertToDecimal() / 100;
            info.DiscountPrice = item.supplyPrice1.ConvertToDecimal() / 100;
            info.Discount = 1;
            info.TotalFee = info.Quantity * info.DiscountPrice;
            info.WebGoodsName = item.productName;//线上商品名称
            info.BarCode = item.supplySkuCode; //条码
            info.SkuPropertiesName = string.Empty; //线上商品属性
            info.RefundID = string.Empty; //退款单

            // Refund status is mapped through the platform-specific lookup only when the return
            // status is non-blank. Otherwise it keeps the entity's default.
            if (!string.IsNullOrEmpty(item.returnStatus.Trim()))
                info.RefundStatus = Tool.ConvertResultID(_ksCustomerEx.PlatformID, item.returnStatus.ToString());

            return info;
        }

        /// <summary>
        /// Combines the header and goods mapping. An order with no detail lines yields a header
        /// with an empty goods collection.
        /// </summary>
        public KS2_RetailOrderInfo TransToEntity(YangTaoOrderInfo order)
        {
            KS2_RetailOrderInfo info = TransOrderToEntity(order);
            foreach (YangTaoItemDetailInfo item in order.DetailInfo)
            {
                KS2_RetailOrderGoodsInfo goodInfo = TransOrderGoodsToEntity(item);
                info.KS2_RetailOrderGoods.Add(goodInfo);
            }
            return info;
        }
    }
}
