/*
 * Builds online-goods rows for one customer from the Amazon listing table that the API client
 * returns in one call, then saves them through the data layer. GetOnlineGoods copies each listing
 * row into the data layer's empty online-goods table, mapping the report's named columns and
 * filling fixed values for weight, status and auto-on-sale. When a barcode table with rows is
 * given, only listings whose seller SKU appears in it are kept. Download reports Code 1 when at
 * least one row was produced and saved.
 */
using System;
using System.Data;
using CommonExtend;
using Kingshop.Api.Amazon;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;

namespace Kingshop.Api
{
    public class GoodsAmazon : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsAmazon(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// SaveOnlineGoods gets true as its last argument only when dtBarcode is null. Any
        /// exception, including one from the API client, becomes Code -1 with its message.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                var dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }

        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable dt = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            var dtAllOnlineGoods = _apiClient.GetOnlineGoodsAll();
            // A null listing table yields an empty result, which Download reports as nothing
            // downloaded.
            if (dtAllOnlineGoods == null)
            {
                return dt;
            }
            // This flag is true only for a non-null table with rows; a null or empty barcode table
            // keeps every listing.
            bool isDownAll = dtBarcode != null && dtBarcode.Rows.Count > 0;

            foreach (DataRow drOnlineGoods in dtAllOnlineGoods.Rows)
            {
                // The seller SKU goes into the Select filter. A quote inside a SKU is doubled so
                // the expression stays valid.
                if (isDownAll && dtBarcode.Select(string.Format("Barcode='{0}'", ConvertService.ConvertToString(drOnlineGoods["卖家 SKU"]).Replace("'", "''"))).Length == 0)
                {
                    continue;
                }
                var dr = dt.NewRow();
                dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dr["WebGoods_No"] = string.Empty;
                dr["WebGoods_Name"] = drOnlineGoods["商品名称"];
                dr["BarCode"] = drOnlineGoods["卖家 SKU"];
                dr["Price"] = drOnlineGoods["商品价格"];
                dr["Heavy"] = 1;
                dr["WebGoodsNum"] = ConvertService.ConvertToString(drOnlineGoods["商品编号"]);
                // The seller SKU serves as both BarCode and WebBarcodeNum.
                dr["WebBarcodeNum"] = drOnlineGoods["卖家 SKU"];
                dr["WebQuantity"] = drOnlineGoods["数量"];
                dr["GoodsStatus"] = "onsale";
                dr["CanAutoOnSale"] = 0;
                dt.Rows.Add(dr);
            }
            return dt;
        }
    }
}
