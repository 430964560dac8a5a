/*
 * Downloads a BeiDian shop's online goods listing into the local online-goods table. Download asks
 * GetOnlineGoods to page through the platform API. MapMainInfoToOnlineGoodsDataTable validates
 * each page's JSON and flattens it into one row per SKU, appended to a single table. Download then
 * saves the filled table for the customer. Any validation failure surfaces as an exception, which
 * Download catches, logs and turns into code -1 with the message.
 */
using System;
using System.Data;
using Kingshop.Entity;
using CommonExtend;
using Kingshop.IApi;

namespace Kingshop.Api.BeiDian
{
    public class GoodsBeiDian : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly Dal.KS2_OnlineGoods _dalKS2_OnlineGoods;
        public GoodsBeiDian(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _dalKS2_OnlineGoods = new Dal.KS2_OnlineGoods();
        }

        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                var dt = GetOnlineGoods(dtBarcode);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The last argument passed to SaveOnlineGoods is true only when dtBarcode is
                    // null.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dt, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    // An empty result counts as a failure, including a shop that has no goods at
                    // all.
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        /// <summary>
        /// 获取店铺线上所有商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarCode)
        {
            var dataTable = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            // Pages are 1-based with 150 items each, and the loop stops once the pages fetched
            // cover count. For count 300: page 1 (150 not above 300) continues, page 2 (300 not
            // above 300) continues, page 3 (450 above 300) stops, so three requests; count 0 stops
            // after the first.
            var currentIndex = 1;
            const int pageSize = 150;
            while (true)
            {
                int total;
                var jsonStr = _apiClient.GetOnlineGoods(currentIndex, pageSize);
                // dataTable is passed by ref and collects rows from every page; total is re-read
                // from each response.
                MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dataTable, out total);

                if (currentIndex * pageSize > total)
                {
                    break;
                }
                currentIndex++;
            }

            return dataTable;
        }
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            try
            {
                var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;
                // Validation order: the success node must exist and be truthy, then data and count
                // must exist; each failure throws with its own message, which Download reports.
                if (jObject["success"] == null)
                {
                    throw new Exception("不包含结点“success”");
                }
                //isSucceed
                if (!jObject["success"].ConvertToBool())
                {
                    if (jObject["message"] == null)
                    {
                        throw new Exception("success返回失败，但没有返回失败信息");
                    }
                    throw new Exception(jObject["message"].ConvertToString());
                }
                //data
                if (jObject["data"] == null)
                {
                    throw new Exception("不包含结点“data”");
                }
                //total
                if (jObject["count"] == null)
                {
                    throw new Exception("不包含结点“count”");
                }
                total = jObject["count"].ConvertToInt();
                // A zero count returns before data is read, leaving the table unchanged for this
                // page.
                if (total == 0)
                {
                    return;
                }

                var skjList = (Newtonsoft.Json.Linq.JArray) jObject["data"];

                foreach (Newtonsoft.Json.Linq.JObject skuObj in skjList)
                {
                    // A goods entry without a sku array contributes no rows.
                    if (skuObj["sku"] == null)
                    {
                        continue;
                    }
                    foreach (Newtonsoft.Json.Linq.JObject oGoods in skuObj["sku"])
                    {
                        // Product-level fields (goods_num, title, iid) repeat on every SKU row.
                        // Price, outer_id (stored as BarCode), SKU id and stock come from the SKU
                        // itself, and status is fixed to onsale.
                        var newRow = dtOnlineGoods.NewRow();
                        newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        newRow["WebGoods_No"] = skuObj["goods_num"].ConvertToString();
                        newRow["WebGoods_Name"] = skuObj["title"].ConvertToString();
                        newRow["WebGoodsNum"] = skuObj["iid"].ConvertToString();
                        newRow["GoodsStatus"] = "onsale";
                        newRow["price"] = oGoods["price"].ConvertToString();
                        newRow["BarCode"] = oGoods["outer_id"].ConvertToString();
                        newRow["WebBarcodeNum"] = oGoods["id"].ConvertToString();
                        newRow["WebQuantity"] = oGoods["num"].ConvertToString();
                        dtOnlineGoods.Rows.Add(newRow);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception together with the raw JSON before rethrowing it to Download.
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                throw ex;
            }
        }

    }
}
