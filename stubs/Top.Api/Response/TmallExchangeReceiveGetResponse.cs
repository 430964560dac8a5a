// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Top.Api.Domain;

namespace Top.Api.Response
{
    public class TmallExchangeReceiveGetResponse : TopResponse
    {
        public string ErrorMsg { get; set; }

        public string Exception { get; set; }

        public long TotalResults { get; set; }

        public bool HasNext { get; set; }

        public List<Exchange> Results { get; set; }
    }
}
