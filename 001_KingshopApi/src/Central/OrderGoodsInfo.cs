/*
 * One goods line of an order, held in OrderInfo.orderGoodsItemList. It holds the SKU, colour and
 * size, quantity and prices, refund details and flags, plus an optional list of named price
 * components. The class has no logic, and goodsPriceData stays null until assigned.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Kingshop.Entity;
using Kingshop.Dal;
using CommonExtend;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;


namespace Kingshop.Api.Central
{
    public class OrderGoodsInfo
    {
        public string Sku { get; set; }
        public string GoodsNo { get; set; }
        public string ColorNo { get; set; }
        public string ColorName { get; set; }
        public string SizeNo { get; set; }
        public string SizeName { get; set; }
        /// <summary>
        /// Quantity and the decimal amounts default to 0 when not set.
        /// </summary>
        public int Quantity { get; set; }
        public decimal Discount { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPrice { get; set; }
        public decimal Amount { get; set; }
        public string SubOrderId { get; set; }
        public string RefundStatus { get; set; }
        /// <summary>
        /// IsGift is held as a string rather than a bool.
        /// </summary>
        public string IsGift { get; set; }
        public string ExtendProps { get; set; }

        public string RefundID { get; set; }
        public string WebBarcodeNum { get; set; }
        public string Title { get; set; }
        public string SkuPropertiesName { get; set; }
        public decimal RefundAmount { get; set; }
        public string RefundReason { get; set; }

        public bool HasGoodsReturn { get; set; }  //退货入库
        public bool SFFreeDelivery { get; set; }  //顺丰包邮
        public List<priceData> goodsPriceData { get; set; }

        /// <summary>
        /// One named amount in goodsPriceData, identified by id, with a free-text description.
        /// </summary>
        public class priceData
        {
            public string id { get; set; }
            public string description { get; set; }
            public decimal amount { get; set; }
        }
    }
}
