/*
 * Request body for a paged goods query on the central API. It is scoped by platform code, channel
 * number and shop number, with an optional update-date range and searchData filters built from
 * DynamicDataRequest items.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class GoodsRequest
    {
        public string platformChannelNo { get; set; }
        public string platformCode { get; set; }
        public string shopNo { get; set; }
        public List<DynamicDataRequest> searchData { get; set; }
        public int pageNo { get; set; }
        public int pageSize { get; set; }
        public string type { get; set; }
        public string warehouseNo { get; set; }  //拟提供CPS本期暂无价值
        public string updateDateStart { get; set; }
        public string updateDateEnd { get; set; }
    }
}
