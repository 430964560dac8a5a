/*
 * Wraps one page of goods entries in the shared success and error fields.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Runtime.CompilerServices;

    public class BaseGoodsPageResult : BaseResult
    {
        public BaseGoodsPage Data { get; set; }
    }
}
