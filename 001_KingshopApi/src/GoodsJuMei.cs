/*
 * Downloads a JuMei store's goods into a KS2_OnlineGoods table and saves it, and reads per-SKU
 * stock for a barcode query. Download gets rows from GetOnlineGoods, which either pages through
 * the whole catalogue fifty at a time or sends the caller's barcodes in comma-joined batches of
 * ten. The two paths read different response shapes, so each has its own mapper. Paged responses
 * carry message.response and message.pageCount, while barcode responses carry an array directly
 * under message. Every mapper requires error to equal "0", emits one row per sku_data entry, and
 * logs and rethrows parse failures for Download to report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Newtonsoft.Json;
using Kingshop.IApi;
using CommonExtend;
using Kingshop.Api.JuMei;

namespace Kingshop.Api
{
    public class GoodsJuMei : IGoods
    {
        /// <summary>
        /// Supplies the KSCustomer_ID written on every row and configures _apiClient.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx = null;
        private readonly ApiClient _apiClient = null;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        #region 构造函数
        public GoodsJuMei(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        } 
        #endregion
        #region 下载线上商品
        /// <summary>
        /// Returns Code 1 only when rows were fetched and saved. No rows or any exception yields
        /// Code -1 with a message, and the exception is logged, not rethrown. SaveOnlineGoods gets
        /// true as its last argument only for the full download with a null barcode table.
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
        #endregion

        #region 获取线上数量
        /// <summary>
        /// 获取线上数量
        /// </summary>
        /// <param name="barcode">外部商品Sku Id（编号）</param>
        /// <returns>
        ///     KEY: 外部商品Sku Id（编号）
        ///     VALUE:线上数量
        /// </returns>
        public IDictionary<string, int> GetOnlineQuantity(string barcode)
        {
            IDictionary<string, int> dicOnlineQuantity = new Dictionary<string, int>();
            
            // Uses the same barcode lookup as the targeted download. A non-zero error throws the
            // message text. Every sku_data entry of every returned item is written by indexer, so
            // a sku_no seen twice keeps the later stock instead of throwing. Keys come from each
            // entry's sku_no, and one call may yield several keys.
            string jsonStr = this._apiClient.GetGoods(barcode);

            try
            {
                Newtonsoft.Json.Linq.JObject jo = JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jo["error"].ConvertToString() != "0")
                {
                    throw new Exception(jo["message"].ToString());
                }
                else
                {
                    if (jo["message"] == null)
                    {
                        throw new Exception("不包含节点“message”");
                    }
                    else
                    {
                        Newtonsoft.Json.Linq.JToken message = jo["message"];
                        foreach (var item in message)
                        {
                            foreach (var itemSku in item["sku_data"])
                            {
                                dicOnlineQuantity[itemSku["sku_no"].ConvertToString()] = itemSku["stock"].ConvertToInt();
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("获取商品的线上数量", ex, jsonStr);
                throw;
            }

            return dicOnlineQuantity;
        }
        #endregion
        /// <summary>
        /// 返回线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            if (dtBarcode == null)
            {
                GetOnlineGoods(ref dtOnlineGoods);
                return dtOnlineGoods;
            }

            #region 根据条码下载线上商品资料

            StringBuilder barcodeSb = new System.Text.StringBuilder();

            List<string> barcodeLit = new List<string>();
            // Groups the Barcode column into comma-separated strings of at most ten. A batch
            // closes after every tenth row or at the last row. With 23 rows it closes at i = 9, 19
            // and 22, giving batches of 10, 10 and 3. An empty table produces no batches and so no
            // rows.
            for (int i = 0; i < dtBarcode.Rows.Count; i++)
            {
                if (barcodeSb.Length > 0)
                {
                    barcodeSb.Append(",");
                }
                barcodeSb.Append(ConvertService.ConvertToString(dtBarcode.Rows[i]["Barcode"]));

                if (i == dtBarcode.Rows.Count - 1 || (i + 1) % 10 == 0)
                {
                    barcodeLit.Add(barcodeSb.ToString());
                    // Clearing the builder by length reuses it for the next batch; without this,
                    // each batch would also carry every earlier barcode.
                    barcodeSb.Length = 0;
                }
            }

            foreach (var item in barcodeLit)
            {
                GetOnlineGoods(ref dtOnlineGoods, item);
            }
            #endregion
            return dtOnlineGoods;
        }

        private void GetOnlineGoods(ref DataTable dtOnlineGoods)
        {
            int page = 1;
            int pageSzie = 50;
            int pageCount;
            string jsonStr;
            // Requests pages of 50 until page reaches the pageCount of the latest response, so
            // pageCount 3 makes exactly three requests. A pageCount of 0 makes the mapper return
            // at once, and the loop stops after page 1.
            while (true)
            {
                jsonStr = this._apiClient.GetGoods(page, pageSzie);
                MapSkuToOnlineGoodsDataTableAll(jsonStr, ref dtOnlineGoods, out pageCount);
                if (page >= pageCount)
                {
                    break;
                }

                page++;
            }
        }
        /// <summary>
        /// One request per batch. Rows are appended to the shared table, which already holds the
        /// rows from earlier batches.
        /// </summary>
        private void GetOnlineGoods(ref DataTable dtOnlineGoods, string barcodes)
        {
            string jsonStr = this._apiClient.GetGoods(barcodes);
            MapSkuToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods);
        }
        #region private void MapSkuToOnlineGoodsDataTableAll(string jsonStr, ref DataTable dtOnlineGoods, out int pageCount)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="pageCount"></param>
        private void MapSkuToOnlineGoodsDataTableAll(string jsonStr, ref DataTable dtOnlineGoods, out int pageCount)
        {
            // Validates the envelope before reading pageCount. A non-zero error throws its
            // message, and a missing message or message.response throws, so pageCount is assigned
            // on every path that returns normally.
            try
            {
                Newtonsoft.Json.Linq.JObject jo = JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;
                if (jo["error"].ConvertToString() != "0")
                {
                    throw new Exception(jo["message"].ToString());
                }
                else
                {
                    if (jo["message"] == null)
                    {
                        throw new Exception("不包含节点“message”");
                    }
                    else
                    {
                        if (jo["message"]["response"] == null)
                        {
                            throw new Exception("不包含节点“message.response”");
                        }

                        pageCount = jo["message"]["pageCount"].ToString().ConvertToInt();

                        if (pageCount == 0)
                        {
                            return;
                        }

                        Newtonsoft.Json.Linq.JToken response = jo["message"]["response"];
                        foreach (var item in response)
                        {
                            // Product-level name, price, creation time and status are repeated on
                            // each SKU row. SKU-level fields come from sku_data, with WebQuantity
                            // taken from inventory_onhand.
                            foreach (var itemSku in item["sku_data"])
                            {
                                DataRow newItem = dtOnlineGoods.NewRow();
                                newItem["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                                newItem["WebGoods_Name"] = item["mall_product_name"].ConvertToString();
                                newItem["WebGoods_No"] = itemSku["product_sn"].ConvertToString();
                                newItem["BarCode"] = itemSku["upc_code"].ConvertToString();
                                newItem["WebGoodsNum"] = "";
                                newItem["WebBarcodeNum"] = itemSku["sku_no"].ConvertToString();
                                newItem["WebQuantity"] = itemSku["inventory_onhand"].ConvertToInt();
                                newItem["Price"] = item["mall_price"].ConvertToString();
                                // A missing create_time stores DBNull; otherwise the text is
                                // converted by the ConvertLongDateTime extension.
                                if (item["create_time"] == null)
                                {
                                    newItem["ListTime"] = DBNull.Value;
                                }
                                else
                                {
                                    newItem["ListTime"] = item["create_time"].ToString().ConvertLongDateTime();
                                }

                                // status 1 maps to onsale, 2 to instock, and anything else to an
                                // empty status. CanAutoOnSale is 0 on every row from this path.
                                if (item["status"].ConvertToString() == "1")
                                {
                                    newItem["GoodsStatus"] = "onsale";
                                }
                                else if (item["status"].ConvertToString() == "2")
                                {
                                    newItem["GoodsStatus"] = "instock";
                                }
                                else
                                {
                                    newItem["GoodsStatus"] = "";
                                }

                                newItem["CanAutoOnSale"] = 0;
                                dtOnlineGoods.Rows.Add(newItem);
                            }
                        }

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

        #region private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods)
        {
            // Barcode responses differ from paged ones: items sit directly under message, the name
            // is title, the price is discounted_price and the quantity is stock. No status or
            // listing time is read here, so every row is marked onsale with a null ListTime.
            try
            {
                Newtonsoft.Json.Linq.JObject jo = JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;
                if (jo["error"].ConvertToString() != "0")
                {
                    throw new Exception(jo["message"].ToString());
                }
                else
                {
                    if (jo["message"] == null)
                    {
                        throw new Exception("不包含节点“message”");
                    }
                    else
                    {

                        Newtonsoft.Json.Linq.JToken message = jo["message"];
                        foreach (var item in message)
                        {
                            foreach (var itemSku in item["sku_data"])
                            {
                                DataRow newItem = dtOnlineGoods.NewRow();
                                newItem["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                                newItem["WebGoods_Name"] = item["title"].ConvertToString();
                                newItem["WebGoods_No"] = itemSku["product_sn"].ConvertToString();
                                newItem["BarCode"] = itemSku["upc_code"].ConvertToString();
                                newItem["WebGoodsNum"] = "";
                                newItem["WebBarcodeNum"] = itemSku["sku_no"].ConvertToString();
                                newItem["WebQuantity"] = itemSku["stock"].ConvertToInt();
                                newItem["Price"] = item["discounted_price"].ConvertToString();
                                newItem["ListTime"] = DBNull.Value;
                                newItem["GoodsStatus"] = "onsale";
                                newItem["CanAutoOnSale"] = 0;
                                dtOnlineGoods.Rows.Add(newItem);
                            }
                        }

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
    }
}
