using System.Collections.Generic;

namespace Kingshop.Api.Taobao
{
    public class dealer_order_details
    {
        public List<dealer_order_detail> dealer_order_detail { get; set; }
    }
}
