/*
 * Shape of a goods query response: a total count plus one page of goods items and extended data.
 * GoodsMultiPointCentral maps each GoodsDataItem into an online goods row.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class GoodsResponse
    {
        public int code { get; set; }
        public string message { get; set; }
        public int totalCount { get; set; }
        public List<GoodsDataItem> goodsData { get; set; }
        public List<ExtendedData> extendedData { get; set; }
    }

    public class GoodsDataItem
    {
        public string extSku { get; set; }
        public string extGoodsNo { get; set; }
        public string sku { get; set; }
        public string goodsNo { get; set; }
        public string title { get; set; }
        /// <summary>
        /// 重量，单位g
        /// </summary>
        public object heavy { get; set; }
        public string skuType { get; set; }
        public List<multiTimeStocksData> multiTimeStocksData { get; set; }
        /// <summary>
        /// Nullable; GoodsMultiPointCentral stores a missing value as 0.
        /// </summary>
        public int? stockQuantity { get; set; }
        /// <summary>
        /// Kept as a string. GoodsMultiPointCentral writes null as DBNull and otherwise passes the
        /// string through.
        /// </summary>
        public string listTime { get; set; }
        /// <summary>
        /// "onsale" is the only value GoodsMultiPointCentral distinguishes.
        /// </summary>
        public string status { get; set; }
        public bool? isCanSell { get; set; }
        public decimal? price { get; set; }
        public string skuPropertiesName { get; set; }
        public string biddingNo { get; set; }
        public string biddingType { get; set; }
    }

    public class multiTimeStocksData
    {
        public decimal? timeEffect { get; set; }
        public int? stepStockQuantity { get; set; }
        public string timeDesc { get; set; }
    }
}
