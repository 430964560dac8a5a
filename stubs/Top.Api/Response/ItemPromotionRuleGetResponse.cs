// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Response
{
    public class ItemPromotionRuleGetResponse : TopResponse
    {
        public bool Effec { get; set; }

        public List<ItemPromotionRuleDomain> Rules { get; set; }

        public class ItemPromotionRuleDomain
        {
            public string Name { get; set; }

            public string Type { get; set; }

            public string StartTime { get; set; }

            public string EndTime { get; set; }

            public string Message { get; set; }
        }
    }
}
