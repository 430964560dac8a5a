/*
 * One page of after-sales records from the central API. ExchangeCentral reads totalCount to size
 * its paging. It copies each ReturnDataContent of type 3 or 4 into an exchange or resend row,
 * including the new receiver fields.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class RefundResponse
    {
        public int code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// The total number of records across all pages; ExchangeCentral divides it by 100,
        /// rounding up, to get the page count.
        /// </summary>
        public int totalCount { get; set; }
        public List<ReturnDataContent> returnData { get; set; }
        public List<ExtendedData> extendedData { get; set; }
    }

    public class ReturnDataContent
    {
        public string orderId { get; set; }
        public string subOrderId { get; set; }
        public string refundId { get; set; }
        public string refundTime { get; set; }
        public string sku { get; set; }
        /// <summary>
        /// Written to Num, except on the KSPlatform.苏州唯品 platform, where exchangeQuantity is used
        /// instead.
        /// </summary>
        public int? refundQuantity { get; set; }
        /// <summary>
        /// Written to Price only when it has a value.
        /// </summary>
        public decimal? refundPrice { get; set; }
        public decimal? refundAmount { get; set; }
        public string refundReason { get; set; }
        public string refundStatus { get; set; }
        /// <summary>
        /// 售后类型（1-未知退换货 2-退货退款 3-换货 4-补寄
        /// 默认值：1，可取值：No Limit，样例值：2
        /// </summary>
        public string refundType { get; set; }
        public string logisticsName { get; set; }
        public string trackingNo { get; set; }
        public string logisticsId { get; set; }
        //换货信息
        public string exchangeSku { get; set; }
        public int? exchangeQuantity { get; set; }
        public decimal? exchangePrice { get; set; }
        public string exchangeGoodsName { get; set; } 
        public string exchangeSkuPropertiesName { get; set; }
        public string shopNo { get; set; }
        //以下为相关商品信息
        public string skuPropertiesName { get; set; }
        public string goodsNo { get; set; }
        //2015-07-17 添加
        public string exchangeNo { get; set; }//换货单号
        //14.	收货人：newReceiverName
        public string newReceiverName { get; set; }
        /// <summary>
        /// Each encrypted receiver field is kept, with its index, only for platforms listed in
        /// ExchangeCentral.canGetIndexDataPlatform. On other platforms its presence blanks the
        /// combined field.
        /// </summary>
        public string newReceiverNameEncrypt { get; set; }
        //15.	收货人手机：newReceiverMobile
        public string newReceiverMobile { get; set; }
        public string newReceiverMobileEncrypt { get; set; }
        //省
        public string newReceiverProvince { get; set; }
        //市
        public string newReceiverCity { get; set; }
        //区
        public string newReceiverDistrict { get; set; }
        //街道
        public string newReceiverStreet { get; set; }
        //详细地址：newReceiverAddress
        public string newReceiverAddress { get; set; }
        public string newReceiverAddressEncrypt { get; set; }
        //售后扩展字段
        public List<ExtendedData> extendedData { get; set; }
    }
}
