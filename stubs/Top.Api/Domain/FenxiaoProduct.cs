// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Domain
{
    public class FenxiaoProduct
    {
        public long Pid { get; set; }

        public string Status { get; set; }

        public List<FenxiaoSku> Skus { get; set; }
    }
}
