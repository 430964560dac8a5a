/*
 * Downloads the goods listed for one shop through the ApiClient built for that shop, turns each
 * item into a row of an online-goods table, and saves the table under the shop's customer ID.
 * Download asks for the item total and fetches pages from the last one down to the first. It hands
 * each page to ConvertDataRowOfOnline, which appends rows to one shared table. A failed page or an
 * exception ends the run with Code -1.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingshop.Api
{
    /// <summary>
    /// 寺库
    /// </summary>
    public class GoodsSecoo : Kingshop.IApi.IGoods
    {
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly Kingshop.Api.Secoo.ApiClient apiClient;
        private readonly Kingshop.Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Kingshop.Dal.KS2_OnlineGoods();
        /// <summary>
        /// The customer record and the ApiClient built from it are both kept, so every call in this
        /// class works for that one shop.
        /// </summary>
        public GoodsSecoo(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            apiClient = new Api.Secoo.ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 网站上架商品
        /// </summary>
        /// <param name="dtBarcode">条码</param>
        /// <returns></returns>
        public Entity.ApiResult Download(System.Data.DataTable dtBarcode)
        {
            Entity.ApiResult apiResult = new Entity.ApiResult();

            int pageSize = 50;
            int pageIndex = 1;
            
            try
            {
                System.Data.DataTable dtGoodsOnline = new KS2_OnlineGoods().GetOnlineGoodsEmpty();
                int Count = apiClient.GetGoodsTotal();
                // Turns the item total into a page count, rounding up, and starts from the last
                // page. For example, 120 items at 50 per page give 120 / 50 = 2 with remainder 20,
                // so 3 pages are fetched in the order 3, 2, 1. A total of 0 gives 0 pages, the
                // loop never runs, and the empty table leads to Code -1 below.
                pageIndex = Count % pageSize == 0 ? Count / pageSize : Count / pageSize + 1;
                Api.Secoo.BaseResult result = new Secoo.BaseResult();
                while (pageIndex > 0)
                {
                    List<Api.Secoo.ItemInfo> item_list = apiClient.GetOnlineGoodsList(pageIndex, pageSize, ref result);
                    // The client fills result through ref on each call. When success is false the
                    // method returns at once, and rows from earlier pages are not saved, because
                    // saving happens only after the loop.
                    if (!result.success)
                    {
                        CommonExtend.Log.SaveLog("寺库：DownLoadGoods", "pageIndex:" + pageIndex.ToString() + " code:" + result.error_code + " msg:" + result.error_msg);
                        apiResult.Code = -1;
                        apiResult.Msg = "code:" + result.error_code + " msg:" + result.error_msg;
                        return apiResult;
                    }
                    ConvertDataRowOfOnline(dtGoodsOnline, item_list);
                    // The page number moves down only after a page succeeds; a failed page is
                    // logged and the download stops.
                    pageIndex--;
                }
                if (dtGoodsOnline != null && dtGoodsOnline.Rows.Count > 0)
                {
                    // Rows are written only when at least one item came back. The last argument is
                    // true when no barcode table was passed in.
                    new KS2_OnlineGoods().SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtGoodsOnline, dtBarcode == null);
                    apiResult.Code = 1;
                }
                else
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载",ex);
            }
            return apiResult;
        }

        /// <summary>
        /// Appends one row per item, keyed by this shop's customer ID. The platform item id goes to
        /// WebBarcodeNum and the SKU code to BarCode, while the number, weight and auto-sale fields
        /// get fixed blanks or zeros.
        /// </summary>
        private void ConvertDataRowOfOnline(System.Data.DataTable dtGoodsOnline, List<Secoo.ItemInfo> item_list)
        {
            DataRow dr = null;
            foreach (Api.Secoo.ItemInfo item in item_list)
            {
                dr = dtGoodsOnline.NewRow();
                dtGoodsOnline.Rows.Add(dr);
                dr["KSCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;
                dr["WebGoods_No"] = "";
                dr["WebGoods_Name"] = item.productName;
                dr["WebGoodsNum"] = "";
                dr["Heavy"] = 0;
                dr["GoodsStatus"] = item.checkStatus;
                dr["CanAutoOnSale"] = 0;
                dr["BarCode"] = item.outerSkuId;
                dr["WebBarcodeNum"] = item.id;
                dr["WebQuantity"] = item.Qty;
                dr["WebFreezeQty"] = item.freezeQty;
                CommonExtend.Log.SaveLog("寺库：DownLoadGoods", item.freezeQty.ToString()??"");
            }
            // Marks all new rows as unchanged, so the table no longer reports them as added.
            dtGoodsOnline.AcceptChanges();
        }
    }
}
