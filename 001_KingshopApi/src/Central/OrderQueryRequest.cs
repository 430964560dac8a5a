/*
 * Request body for a paged order query. It carries the platform code and channel number, a start
 * and end date as strings, an orderId, optional searchData filters from DynamicDataRequest, and a
 * fields selector.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class OrderQueryRequest
    {
        public string platformCode { get; set; }
        public string platformChannelNo { get; set; }
        public string startDate { get; set; }
        public string endDate { get; set; }
        public string orderId { get; set; }
        public string extendProps { get; set; }
        public List<DynamicDataRequest> searchData { get; set; }
        public string fields { get; set; }
        public int pageNo { get; set; }
        public int pageSize { get; set; }
        public string type { get; set; }
    }
}
