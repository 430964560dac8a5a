/*
 * Receives the SKU lookup reply; its response node is rebound to SotckSku.
 */
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.KaoLa
{
    public class StockBasic
    {
        public object kaola_sku_getBasicByKeys_response { get; set; }       
    }
}
