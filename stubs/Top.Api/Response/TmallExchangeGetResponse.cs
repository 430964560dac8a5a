// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using Top.Api.Domain;

namespace Top.Api.Response
{
    public class TmallExchangeGetResponse : TopResponse
    {
        public ResultDomain Result { get; set; }

        public class ResultDomain
        {
            public Exchange Exchange { get; set; }
        }
    }
}
