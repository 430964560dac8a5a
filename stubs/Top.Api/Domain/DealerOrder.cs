// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Domain
{
    public class DealerOrder
    {
        public long DealerOrderId { get; set; }

        public List<DealerOrderDetail> DealerOrderDetails { get; set; }
    }
}
