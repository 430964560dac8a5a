/*
 * Base class for platform stock uploads. It holds the customer, the shared stock, stock-log and
 * online-goods data access objects, and an IsAutoUpdate flag that defaults to true and marks logs
 * as automatic or manual.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;

namespace Kingshop.Api
{
    public class Stock
    {
        protected readonly KSCustomerEx _ksCustomerEx;
        public bool IsAutoUpdate
        {
            get { return _isAutoUpdate; }
            set { _isAutoUpdate = value; }
        }

        private bool _isAutoUpdate = true; //默认自动更新

        protected readonly KS2_StockSync _dalKS2_StockSync = new KS2_StockSync();
        protected readonly Kingshop.Dal.KS2_StockLog _dalKS2_StockLog = new Kingshop.Dal.KS2_StockLog();
        protected readonly Kingshop.Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Kingshop.Dal.KS2_OnlineGoods();
        protected Stock(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 全量上传库存-批量
        /// </summary>
        /// <returns></returns>
        public virtual ApiResult FullUpload()
        {
            // A platform without an override gets Code -500 and a message naming its PlatformCode.
            return new ApiResult()
            {
                Code = -500,
                Msg = "未对接的平台[" + _ksCustomerEx.PlatformCode + "]"
            };
        }

        
    }
}
