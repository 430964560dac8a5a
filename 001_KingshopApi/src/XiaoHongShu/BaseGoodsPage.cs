/*
 * Adds the list of goods entries, hits, to the paging fields inherited from PageDataV1.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Collections.Generic;
    using System.Web;

    public class BaseGoodsPage : PageDataV1
    {
        public IList<BaseGoodsData> hits { get; set; }
    }
}
