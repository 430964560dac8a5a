/*
 * Holds one goods item with its SKUs, filled field by field in ApiClient.MapAsGoods rather than by
 * JSON binding.
 */
using System.Collections.Generic;

namespace Kingshop.Api.KaoLa
{
    public class ItemBasic
    {
        public string Id { get; set; }
        public string name { get; set; }
        public string Item_no { get; set; }
        public int item_status { get; set; }
        public string item_key { get; set; }
        public List<SkuBasic> sku_list { get; set; }
    }
}
