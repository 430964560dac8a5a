// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Response
{
    public class TmallExchangeConsigngoodsResponse : TopResponse
    {
        public ResultDomain Result { get; set; }

        public class ResultDomain
        {
            public bool Success { get; set; }
        }
    }
}
