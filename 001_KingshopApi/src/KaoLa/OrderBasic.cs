/*
 * Receives a whole order reply; only the response node present in the reply gets filled.
 */
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// 订单列表对象
    /// </summary>
    public class OrderBasic
    {
        public object kaola_order_search_response { get; set; }
        public object kaola_order_get_response { get; set; }
    }

}
