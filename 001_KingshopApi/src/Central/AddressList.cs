/*
 * Holds one page of a store's address list as returned by the platform, with JSON field names used
 * unchanged as property names.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    /// <summary>
    /// Paging envelope: total gives the overall count, and page_size and page_no echo the requested
    /// page.
    /// </summary>
    public class XiaoDianAddressList
    {
        public long total { get; set; }
        public long page_size { get; set; }
        public long page_no { get; set; }
        public List<XiaoDianAddressInfo> address_list { get; set; }
    }

    /// <summary>
    /// Property names must match the JSON keys exactly, including their spelling. is_default and
    /// is_send_default arrive as numbers, not booleans.
    /// </summary>
    public class XiaoDianAddressInfo
    {
        public long address_id { get; set; }
        public string reciever_name { get; set; }
        public long is_default { get; set; }
        public long is_send_default { get; set; }
        public string create_time { get; set; }
        public string update_time { get; set; }
        public string receiver_provinc { get; set; }
        public string receiver_city { get; set; }
        public string receiver_district { get; set; }
        public string receiver_detail { get; set; }
        public string receiver_street { get; set; }
        public string remark { get; set; }
    }
}
