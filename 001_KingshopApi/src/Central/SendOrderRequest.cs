/*
 * Plain data shape for an order-send request: order identifiers at the top level and a list of
 * shipments, each with a logistics ID, a tracking number and goods lines.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class SendOrderRequest
    {
        public string platformCode { get; set; }
        public string retailOrderId { get; set; }
        public string orderId { get; set; }
        public string exchangeNo { get; set; }

        public List<RetailOrderData> sendData { get; set; }
        public bool isSplit { get; set; }
        public string type { get; set; }

        /// <summary>
        /// One entry per shipment in sendData; goodsDetailData lists the sub-order lines, SKUs and
        /// quantities that the shipment covers.
        /// </summary>
        public class RetailOrderData
        {
            public string logisticsId { get; set; }
            public string trackingNo { get; set; }

            public List<goodsData> goodsDetailData { get; set; }

            public class goodsData
            {
                public string subOrderId { get; set; }
                public string sku { get; set; }
                public int quantity { get; set; }
            }
        }
    }
}
