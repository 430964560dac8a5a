// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Domain
{
    public class Item
    {
        public long NumIid { get; set; }

        public string OuterId { get; set; }

        public string Title { get; set; }

        public string ListTime { get; set; }

        public string ApproveStatus { get; set; }

        public long IsFenxiao { get; set; }

        public List<Sku> Skus { get; set; }
    }
}
