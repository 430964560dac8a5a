/*
 * Binds the SKU lookup response node; only the first entry is read.
 */
using System.Collections.Generic;

namespace Kingshop.Api.KaoLa
{
    public class SotckSku
    {
        public List<SkuBasic> sku_list { get; set; }
    }
}
