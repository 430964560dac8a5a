/*
 * Downloads the customer's listed SKUs through ApiClient_V3 and saves them into the online goods
 * table. GetOnlineGoods pages through the list 30 at a time, reading each page's total and items
 * from the "data" object and appending rows to one table. FillSkuInfo then makes one stock request
 * per row, keyed by its vsku number, which also fills the item number. Parse failures are logged
 * with the raw JSON and rethrown. Download turns any exception into a Code -1 result with nothing
 * saved.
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
    public class GoodsYunji_V3 : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient_V3 _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsYunji_V3(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // Built once in the constructor and shared by the list and stock calls.
            _apiClient = new ApiClient_V3(ksCustomerEx);
        }

        #region Private Method
        private DataTable GetOnlineGoods()
        {
            // Rows are built on the data layer's empty table, so every column assigned below must
            // exist there.
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int total;
            int pageIndex = 1;
            int pageSie = 30;

            while (true)
            {
                //上架
                string mainInfoUp = _apiClient.GetGoodsList("1", pageSie, pageIndex);
                MapMainInfoToOnlineGoodsDataTable(mainInfoUp, ref dtOnlineGoods, out total);
                // Paging ends when fetched pages cover the latest total, e.g. total 31 ends after
                // page 2 (60 >= 31), and total 0 after page 1.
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
                // Acceptance needs flag "success", code "000" and no sub_code or sub_message; a
                // failure response's message becomes the exception text.
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    if (jobRes["sub_code"] != null || jobRes["sub_message"] != null)
                    {
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["sub_message"]));
                    }
                    // Both total and items are read from the nested "data" object rather than the
                    // top level.
                    total = ConvertService.ConvertToInt(jobRes["data"]["total"]);
                    if (total == 0)
                    {
                        // Returning with total 0 adds no rows and lets the paging loop stop.
                        return;
                    }
                    if (jobRes["data"]["items"] == null)
                    {
                        throw new Exception("不包含结点‘data.items’");
                    }
                    JToken jsons = jobRes["data"]["items"];
                    foreach (JToken item in jsons) //解析
                    {
                        DataRow dr = dtOnlineGoods.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        // Only barcode, vsku number and properties come from the list; the item
                        // number and quantities are added per row by FillSkuInfo.
                        dr["Barcode"] = ConvertService.ConvertToString(item["bar_code"]);
                        dr["WebBarcodeNum"] = ConvertService.ConvertToString(item["vsku_no"]);
                        dr["Properties"] = ConvertService.ConvertToString(item["properties"]);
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
                // Logging here and rethrowing keeps the original exception for Download's catch.
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        private void FillSkuInfo(ref DataTable dtOnlineGoods)
        {
            foreach (DataRow item in dtOnlineGoods.Rows)
            {
                // One stock request per row, so N rows cost N calls after the list pages.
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
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    // Inventory sits under "data"; a missing or empty list leaves WebGoodsNum and
                    // the stock columns unset.
                    JToken jsons = jobRes["data"]["sku_inventorys"];
                    if (jsons == null || !jsons.HasValues)
                    {
                        return;
                    }
                    // The item number comes from the stock response, since the list mapping does
                    // not set it.
                    item["WebGoodsNum"] = ConvertService.ConvertToString(jsons[0]["item_id"]);
                    item["WebQuantity"] = ConvertService.ConvertToString(jsons[0]["qty"]);//可售库存
                    item["WebOrderOccucyQuantity"] = ConvertService.ConvertToString(jsons[0]["order_qty"]);//订单占用
                    item["WebActivityOccucyQuantity"] = ConvertService.ConvertToString(jsons[0]["sale_qty"]);//会场活动库存
                }
                else
                {
                    // Both message and sub_message are joined with ";", e.g. "A;B", so either part
                    // can explain the failure.
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(jobRes["message"]) +";"+ ConvertService.ConvertToString(jobRes["sub_message"]));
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
                    // dtBarcode's contents are not read; only whether it is null is passed to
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
                // Exceptions from paging, mapping or saving all end here, so Download returns a
                // result rather than throwing.
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }

            return result;
        }
        #endregion
    }
}
