using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class GoodsDetailModel
    {
        public string wareId { get; set; }
        public string name { get; set; }
        public List<SkuModel> skuList { get; set; }
    }
}
