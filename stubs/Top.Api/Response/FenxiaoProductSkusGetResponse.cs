// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Top.Api.Domain;

namespace Top.Api.Response
{
    public class FenxiaoProductSkusGetResponse : TopResponse
    {
        public List<FenxiaoSku> Skus { get; set; }
    }
}
