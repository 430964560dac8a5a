/*
 * Downloads a Jingdong DJ store's online goods into a KS2_OnlineGoods table and saves it, and
 * looks up the usable stock of a single SKU. Download asks GetOnlineGoods for rows. With no
 * barcode table it pages through the whole catalogue ten items at a time, and the three-argument
 * mapper unwraps data.result.result from each page. With a barcode table it sends one request per
 * WebBarcodeNum and passes the raw response to the two-argument mapper, which reads a top-level
 * result array. That mapper makes a further stock request for each SKU before it adds a row. Parse
 * errors are logged and rethrown up to Download, which turns them into a failed ApiResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Kingshop.IApi;
using CommonExtend;
using Kingshop.Api.JingdongDJ;

namespace Kingshop.Api
{
    public class GoodsJingdongDJ : IGoods
    {
        /// <summary>
        /// Supplies the KSCustomer_ID stamped on every row and the MarketID sent with each stock
        /// query; the same object configures _apiClient.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx = null;
        private readonly ApiClient _apiClient = null;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        #region 构造函数
        public GoodsJingdongDJ(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        } 
        #endregion

        #region 下载线上商品
        /// <summary>
        /// Returns Code 1 only when at least one row was fetched and saved. An empty result or any
        /// exception gives Code -1 with a message, and the exception is logged here, not rethrown.
        /// The last argument to SaveOnlineGoods is true exactly when no barcode table was given.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult _result = new ApiResult();

            try
            {
                DataTable dtOnlineGoods = this.GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    _result.Code = 1;
                }
                else
                {
                    _result.Code = -1;
                    _result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                _result.Code = -1;
                _result.Msg = ex.Message;

                Log.SaveLog("线上商品下载", ex);
            }

            return _result;
        }

        #region private DataTable GetOnlineGoods(DataTable dtBarcode)
        /// <summary>
        /// 返回线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            // A null barcode table means a full catalogue download instead of a targeted one.
            if (dtBarcode == null)
            {
                return this.GetOnlineGoods();
            }

            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            // The data layer turns the caller's barcodes into rows with a WebBarcodeNum column.
            // Each of those rows becomes its own request for page 1 with page size 1, and the raw
            // response goes straight to the two-argument mapper.
            DataTable dtBarCodeNew = _dalKS2_OnlineGoods.GetAllWebBarcodeNumByBarcode(dtBarcode, _ksCustomerEx.KSCustomer_ID);
            string WebBarcodeNum;
            string jsonStr;
            int page = 1;
            int PageSize = 1;
            foreach (DataRow item in dtBarCodeNew.Rows)
            {
                WebBarcodeNum = Torvoza.Core.ConvertService.ConvertToString(item["WebBarcodeNum"]).Trim();
                jsonStr = this._apiClient.GetOnlineGoods(page, PageSize, WebBarcodeNum);
                MapSkuToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods);
            }
            return dtOnlineGoods;
        }

        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int page = 1;
            int PageSize = 10;
            int totalCount;
            string jsonStr;

            // Keeps requesting pages of 10 until page * PageSize reaches the count reported by the
            // latest page. With a count of 25, page 1 covers 10, page 2 covers 20, and page 3
            // covers 30 >= 25 and stops, so three requests are made. A response without the nested
            // result leaves totalCount at 0, which ends the loop after the first page.
            while (true)
            {
                jsonStr = _apiClient.GetOnlineGoods(page, PageSize);
                MapSkuToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out totalCount);
                if (page * PageSize >= totalCount)
                {
                    break;
                }

                page++;
            }
            return dtOnlineGoods;
        }
        #endregion
        #endregion

        #region 获取线上数量
        /// <summary>
        /// 获取线上数量
        /// </summary>
        /// <param name="WebBarcodeNum">外部商品Sku Id（编号）</param>
        /// <returns>
        ///     KEY: 外部商品Sku Id（编号）
        ///     VALUE:线上数量
        /// </returns>
        public IDictionary<string, int> GetOnlineQuantity(string WebBarcodeNum)
        {
            // Queries stock for one SKU in the customer's market. A non-zero code is thrown, then
            // logged with the raw JSON and rethrown. The data value is re-parsed from its text,
            // and each entry of its inner data array supplies usableQty under the requested SKU
            // key. When data is absent, the dictionary comes back empty.
            IDictionary<string, int> dicOnlineQuantity = new Dictionary<string, int>();

            string jsonStr = _apiClient.GetOnlineGoods(WebBarcodeNum, _ksCustomerEx.MarketID);
            try
            {
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr);
                if (jo["code"].ConvertToInt() != 0)
                {
                    throw new Exception("json 转换出错");
                }

                if (jo["data"] != null)
                {
                    Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.JsonConvert.DeserializeObject(jo["data"].ToString()) as Newtonsoft.Json.Linq.JObject;
                    int usableQty = 0;
                    foreach (var item in data["data"])
                    {
                        usableQty = item["usableQty"].ConvertToInt();
                        dicOnlineQuantity.Add(WebBarcodeNum, usableQty);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("获得商品的线上数量-json转换", ex, jsonStr);
                throw;
            }

            return dicOnlineQuantity;
        }
        #endregion

        #region 内部方法

        #region private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int totalCount)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="totalCount">总记录数</param>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int totalCount)
        {

            // Walks data and then data.result, re-parsing each from its text, so the payload is
            // read the same way whether it is nested as objects or embedded as JSON strings. When
            // any level is missing, totalCount stays 0 and no rows are added.
            Newtonsoft.Json.Linq.JObject joAll = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject<object>(jsonStr);
            totalCount = 0;
            if (joAll["data"] != null)
            {
                Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.JsonConvert.DeserializeObject(joAll["data"].ToString()) as Newtonsoft.Json.Linq.JObject;
                if (data["result"] != null)
                {
                    Newtonsoft.Json.Linq.JObject joResult = Newtonsoft.Json.JsonConvert.DeserializeObject(data["result"].ToString()) as Newtonsoft.Json.Linq.JObject;
                    if (joResult["result"] != null)
                    {
                        // Only when the innermost result exists is count read into totalCount and
                        // the result array rewrapped as {"result": ...}, the shape the
                        // two-argument overload reads.
                        totalCount = Convert.ToInt16(joResult["count"]);

                        string jsonResult = "{ \"result\": " + joResult["result"].ToString() + "}";
                        Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonResult) as Newtonsoft.Json.Linq.JObject;
                        MapSkuToOnlineGoodsDataTable(jsonResult, ref dtOnlineGoods);
                    }
                }
            }

        }
        #endregion

        #region private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods)
        {
            // Adds one row per SKU in the result array. A failure is first logged by the per-SKU
            // handler with the stock JSON, then logged here with the page JSON, and rethrown, so
            // one bad SKU aborts the whole download.
            try
            {
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr);
                foreach (var item in jo["result"])
                {
                    // Reset for each SKU, so a SKU whose stock query fails gets 0.
                    int usableQty = 0;
                    string jsonUsableQty = string.Empty;
                    try
                    {
                        //获取线上数量
                        jsonUsableQty = _apiClient.GetOnlineGoods(item["skuId"].ToString(), _ksCustomerEx.MarketID);
                        Newtonsoft.Json.Linq.JObject joUsableQty = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonUsableQty);

                        // Only a code of 0 is read. If data.data holds several entries, the last
                        // usableQty wins, and any other code keeps the quantity at 0.
                        if (joUsableQty["code"].ConvertToInt() == 0)
                        {
                            Newtonsoft.Json.Linq.JObject dataUsableQty = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(joUsableQty["data"].ToString());

                            foreach (var item1 in dataUsableQty["data"])
                            {
                                usableQty = item1["usableQty"].ConvertToInt();
                            }
                        }

                        // Skips a skuId already in the table, so a SKU returned on more than one
                        // page or for more than one barcode is kept once. Single quotes are
                        // doubled for the Select filter, so a'b is matched as 'a''b'.
                        if (dtOnlineGoods.Select(string.Format("WebBarcodeNum='{0}'", item["skuId"].ToString().Replace("'", "''"))).Length > 0)
                        {
                            continue;
                        }

                        // SKUs with fixedStatus 4 are left out of the table entirely.
                        if (item["fixedStatus"] != null && item["fixedStatus"].ToString() == "4")
                        {
                            continue;
                        }

                        DataRow newItem = dtOnlineGoods.NewRow();
                        newItem["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        newItem["WebGoods_No"] = item["itemNum"].ToString();
                        newItem["WebGoods_Name"] = item["skuName"].ToString();
                        newItem["Heavy"] = item["weight"].ToString();
                        newItem["WebGoodsNum"] = "";
                        newItem["BarCode"] = item["outSkuId"].ToString();
                        newItem["WebBarcodeNum"] = item["skuId"].ToString();
                        newItem["WebQuantity"] = usableQty;
                        // skuPrice is divided by 100 before being stored as text, so 1999 becomes
                        // 19.99.
                        newItem["Price"] = (item["skuPrice"].ConvertToDecimal() / 100).ToString();

                        if (item["fixedUpTime"] != null)
                        {
                            newItem["ListTime"] = item["fixedUpTime"].ToString();
                        }

                        

                        // fixedStatus 1 maps to onsale with CanAutoOnSale 0. Any other value that
                        // got past the check above maps to instock with CanAutoOnSale 1.
                        if (item["fixedStatus"].ToString() == "1")
                        {
                            newItem["GoodsStatus"] = "onsale";
                        }
                        else
                        {
                            newItem["GoodsStatus"] = "instock";
                        }

                        if (item["fixedStatus"].ToString() == "1")
                        {
                            newItem["CanAutoOnSale"] = 0;
                        }
                        else
                        {
                            newItem["CanAutoOnSale"] = 1;
                        }
                        dtOnlineGoods.Rows.Add(newItem);
                    }
                    catch (Exception ex)
                    {
                        Log.SaveLog("商品信息转换foreach", ex, jsonUsableQty);
                        throw;
                    }
                   
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }

        }
        #endregion
        #endregion
    }
}
