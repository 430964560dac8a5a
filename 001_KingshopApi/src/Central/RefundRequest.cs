/*
 * Request body for a paged after-sales query. It filters by platform code and channel, a start and
 * end date, refundId or orderId, and DynamicDataRequest search filters.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class RefundRequest
    {
        public string platformChannelNo { get; set; }
        public string platformCode { get; set; }
        public string startDate { get; set; }
        public string endDate { get; set; }
        public string refundId { get; set; }
        public string orderId { get; set; }
        public List<DynamicDataRequest> searchData { get; set; }
        public int pageNo { get; set; }
        public int pageSize { get; set; }
        public string type { get; set; }
    }
}
