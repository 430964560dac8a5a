/*
 * Typed result that carries an integer Data payload on top of BaseResult.
 */
namespace Kingshop.Api.XiaoHongShu
{
    public class StockResult : BaseResult
    {
        /// <summary>
        /// 业务数据
        /// </summary>
        public int Data
        {
            get;
            set;
        }
    }
}
