// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Response
{
    public class TmcGroupAddResponse : TopResponse
    {
        public string GroupName { get; set; }
    }
}
