/*
 * Serializable record for one order line. It holds codes, image and product name, two supply
 * prices, two stock counts, and delivery and return counts with their status text.
 */
namespace Kingshop.Api.Yangtao
{
    using System;

    [Serializable]
    public class YangTaoItemDetailInfo
    {
        /// <summary>
        /// 子订单id
        /// </summary>
        public string platformCode { get; set; }

        public string img { get; set; }

        public string productName { get; set; }

        public string skuCode { get; set; }

        public string factoryCode { get; set; }

        public string supplySkuCode { get; set; }

        /// <summary>
        /// The supply prices are whole numbers held in long, so no fractional part can be stored
        /// here.
        /// </summary>
        public long supplyPrice1 { get; set; }
        public long supplyPrice2 { get; set; }
        public int stock1 { get; set; }
        public int stock2 { get; set; }
        public int deliveryCount { get; set; }
        public string logisticsStatus { get; set; }
        public string returnStatus { get; set; }
        public int returnCount { get; set; }
    }
}
