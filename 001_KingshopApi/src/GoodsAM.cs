/*
 * Starts the stored-goods refresh for one customer by passing its KSCustomer_ID to the data
 * layer's SaveAMGoods, and reports the outcome through an ApiResult while logging any exception.
 */
using System;
using System.Data;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;

namespace Kingshop.Api
{
    public class GoodsAM : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsAM(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        public GoodsAM()
        {
        }

        /// <summary>
        /// Code 1 only means SaveAMGoods returned without throwing; the refresh is requested for
        /// the whole customer, not per barcode.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                // A failure gives Code -1 plus a logged message and no exception.
                new KS2_OnlineGoods().SaveAMGoods(_ksCustomerEx.KSCustomer_ID);
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
    }
}
