/*
 * Downloads the customer's listed SKUs from the remote goods API and saves them into the online
 * goods table. GetOnlineGoods pages through the list 30 at a time, appending each page's items as
 * rows to one table. FillSkuInfo then makes a price request and a stock request per row, keyed by
 * its vsku number. Every parse step logs the raw JSON and rethrows, so the first bad response
 * aborts the chain. Download turns that exception into a Code -1 result with nothing saved.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace Kingshop.Api.Yunji
{
    public class GoodsYunji : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsYunji(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // One client per instance serves every list, price and stock call.
            _apiClient = new ApiClient(ksCustomerEx);
        }

        #region Private Method
        private DataTable GetOnlineGoods()
        {
            // Starts from the empty table shape supplied by the data layer, so the column names
            // set below must exist in it.
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int total;
            int pageIndex = 1;
            int pageSie = 30;

            while (true)
            {
                //上架
                string mainInfoUp = _apiClient.GetGoodsList("1", pageSie, pageIndex);
                MapMainInfoToOnlineGoodsDataTable(mainInfoUp, ref dtOnlineGoods, out total);
                // total comes from the latest page; paging stops once fetched pages cover it, e.g.
                // total 65 stops after page 3 (90 >= 65), and total 0 stops after page 1.
                if (pageIndex * pageSie >= total)
                {
                    break;
                }
                pageIndex++;
            }

            if (dtOnlineGoods.Rows.Count > 0)
            {
                FillSkuInfo(ref dtOnlineGoods);
            }

            return dtOnlineGoods;
        }
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            total = 0;
            try
            {
                JObject jobRes = JsonConvert.DeserializeObject(jsonStr) as JObject;
                // A response is accepted only with flag "success", code "000" and no sub_code or
                // sub_message; anything else is thrown as a download failure.
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    if (jobRes["sub_code"] != null || jobRes["sub_message"] != null)
                    {
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["sub_message"]));
                    }
                    total = ConvertService.ConvertToInt(jobRes["total"]);
                    if (total == 0)
                    {
                        // Returning with total 0 adds no rows and lets the paging loop stop.
                        return;
                    }
                    if (jobRes["skus"] == null)
                    {
                        throw new Exception("不包含结点‘skus’");
                    }
                    JToken jsons = jobRes["skus"];
                    foreach (JToken item in jsons) //解析
                    {
                        DataRow dr = dtOnlineGoods.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;

                        dr["WebGoods_No"] = ConvertService.ConvertToString(item["spu_code"]);
                        dr["WebGoods_Name"] = ConvertService.ConvertToString(item["item_name"]);
                        dr["WebGoodsNum"] = ConvertService.ConvertToString(item["item_id"]);
                        dr["Barcode"] = ConvertService.ConvertToString(item["bar_code"]);
                        dr["WebBarcodeNum"] = ConvertService.ConvertToString(item["vsku_no"]);
                        dr["Properties"] = ConvertService.ConvertToString(item["properties"]);
                        // Status "1" maps to onsale and "2" to instock; any other status leaves
                        // GoodsStatus unassigned in the row.
                        if (ConvertService.ConvertToString(item["status"]) == "1")
                        {
                            dr["GoodsStatus"] = "onsale";
                        }
                        else if (ConvertService.ConvertToString(item["status"]) == "2")
                        {
                            dr["GoodsStatus"] = "instock";
                        }
                        dtOnlineGoods.Rows.Add(dr);
                    }
                }
                else
                {
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["message"]));
                }
            }
            catch (Exception ex)
            {
                // The raw JSON is logged with the error before rethrowing, so Download's catch
                // still sees the original exception.
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        private void FillSkuInfo(ref DataTable dtOnlineGoods)
        {
            foreach (DataRow item in dtOnlineGoods.Rows)
            {
                // Two requests per row, keyed by WebBarcodeNum filled from vsku_no, so N rows cost
                // 2N calls after the list pages.
                string price = _apiClient.GetGoodsPriceDetail(ConvertService.ConvertToString(item["WebBarcodeNum"]));
                MapGoodsPriceToOnlineGoodsDataTable(price, item);
                string goodsQty = _apiClient.GetGoodsQuantityDetail(ConvertService.ConvertToString(item["WebBarcodeNum"]));
                MapGoodsQtyToOnlineGoodsDataTable(goodsQty, item);
            }
        }
        private void MapGoodsPriceToOnlineGoodsDataTable(string jsonStr, DataRow item)
        {
            try
            {
                JObject jobRes = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    if (jobRes["sub_code"] != null || jobRes["sub_message"] != null)
                    {
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["sub_message"]));
                    }
                    JToken jsons = jobRes["success_list"];
                    // Only the first entry of success_list is read, as the market price string.
                    item["Price"] = ConvertService.ConvertToString(jsons[0]["market_price"]);
                }
                else
                {
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["message"]));
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        private void MapGoodsQtyToOnlineGoodsDataTable(string jsonStr, DataRow item)
        {
            try
            {
                JObject jobRes = JsonConvert.DeserializeObject(jsonStr) as JObject;
                // This check ignores sub_code and sub_message, so such a response still reads the
                // inventory.
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    JToken jsons = jobRes["sku_inventorys"];
                    // A missing or empty inventory list leaves the stock columns unset rather than
                    // failing the download.
                    if (jsons == null || !jsons.HasValues)
                    {
                        return;
                    }
                    item["WebQuantity"] = ConvertService.ConvertToString(jsons[0]["qty"]);//可售库存
                    item["WebOrderOccucyQuantity"] = ConvertService.ConvertToString(jsons[0]["order_qty"]);//订单占用
                    item["WebActivityOccucyQuantity"] = ConvertService.ConvertToString(jsons[0]["sale_qty"]);//会场活动库存
                }
                else
                {
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["message"]));
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        #endregion

        #region IGoods 成员

        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                DataTable dtOnlineGoods = GetOnlineGoods();

                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // dtBarcode's rows are not read here; only whether it is null is passed to
                    // SaveOnlineGoods.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    // An empty download is reported as failure and nothing is saved.
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                // Every exception from paging, mapping or saving ends here, so Download returns a
                // result instead of throwing.
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }

            return result;
        }
        #endregion
    }
}
