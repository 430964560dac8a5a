/*
 * Downloads a PinDuoDuo store's goods into a KS2_OnlineGoods table and saves it. Download first
 * refreshes the customer's token. GetOnlineGoods then runs two paged listings of 90, passing 1 and
 * then 0 as the second argument to GetGoodsList, and appends both into one table through
 * MapMainInfoToOnlineGoodsDataTable. The barcode table does not narrow the listing; it only sets
 * the last argument to SaveOnlineGoods. MapSkuToOnlineGoodsDataTable maps a goods-detail response
 * onto copies of a template row. Parse errors are logged and rethrown, and Download turns them
 * into a failed ApiResult.
 */
using System;
using System.Data;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using CommonExtend;
using Torvoza.Core;
using Kingshop.Api.PinDuoDuo;
using Kingshop.IApi;
using System.Threading;

namespace Kingshop.Api
{
    public class GoodsPinDuoDuo : IGoods
    {
        /// <summary>
        /// Provides KSCustomer_ID for the rows and the token refresh, and configures _apiClient.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient = null;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        #region 构造函数
        public GoodsPinDuoDuo(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        } 
        #endregion

        #region 下载线上商品
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult _result = new ApiResult();

            try
            {
                // The token refresh happens inside the try, so a failed refresh is reported as
                // Code -1 without anything being fetched.
                PinDuoDuoEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);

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

                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }

            return _result;
        }

        /// <summary>
        /// 返回线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarCode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int page = 1;
            int PageSize = 90;
            int totalCount;
            string jsonStr;

            //查询在售商品（货品数量大于25000时休眠一定的时长， 避免触发限流，一般休眠130毫秒）
            while (true)
            {

                jsonStr = this._apiClient.GetGoodsList("", 1, "", PageSize, page);
                this.MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out totalCount);
                
                // Stops once page * PageSize exceeds the latest total. With 200 goods, page 1
                // reaches 90, page 2 reaches 180, and page 3 reaches 270 > 200 and stops after
                // three requests. A total of 0 ends the loop after the first page.
                if (page * PageSize > totalCount)
                {
                    break;
                }
                // The delay follows each page, so it spaces out the next request rather than the
                // current one.
                if (totalCount > 25000)
                {
                    Thread.Sleep(130);
                }

                page++;
            }

            //查询下架商品（货品数量大于25000时休眠一定的时长， 避免触发限流，一般休眠130毫秒）
            page = 1;
            // Both counters are reset so the second listing starts from page 1 with its own total.
            totalCount = 0;
            while (true)
            {
                jsonStr = this._apiClient.GetGoodsList("", 0, "", PageSize, page);
                this.MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out totalCount);

                if (page * PageSize > totalCount)
                {
                    break;
                }
                if (totalCount > 25000)
                {
                    Thread.Sleep(130);
                }
                page++;
            }
            return dtOnlineGoods;
        } 
        #endregion

        #region 内部方法

        #region private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="total"></param>
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            try
            {
                // Checks the envelope first. Without goods_list_get_response it throws either a
                // generic message or error_code:error_msg from error_response, and a non-zero
                // inner error_code throws with all codes and messages. total is assigned only
                // after these checks, which compiles because every other path throws.
                Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jo["goods_list_get_response"] == null)
                {
                    if (jo["error_response"] == null)
                    {
                        throw new Exception("既不包含结点goods_list_get_response，也不包含结点error_response");
                    }
                    else
                    {
                        throw new Exception(jo["error_response"]["error_code"].ConvertToString() + ":" + jo["error_response"]["error_msg"].ConvertToString());
                    }
                }
                else
                {
                    if (jo["goods_list_get_response"]["error_code"].ConvertToInt() != 0)
                    {
                        throw new Exception("error_code:" + jo["goods_list_get_response"]["error_code"].ConvertToString()
                            + ";error_msg:" + jo["goods_list_get_response"]["error_msg"].ConvertToString()
                            + ";sub_code:" + jo["goods_list_get_response"]["sub_code"].ConvertToString()
                            + ";sub_msg:" + jo["goods_list_get_response"]["sub_msg"].ConvertToString()
                            + ";");
                    }
                    else
                    {
                        total = jo["goods_list_get_response"]["total_count"].ConvertToInt();
                        if (total == 0)
                        {
                            return;
                        }

                        if (jo["goods_list_get_response"]["goods_list"] == null)
                        {
                            throw new Exception("不包含结点“goods_list”");
                        }
                        else
                        {
                            Newtonsoft.Json.Linq.JToken response = jo["goods_list_get_response"]["goods_list"];
                            foreach (var item in response)
                            {
                                Newtonsoft.Json.Linq.JToken skuList = item["sku_list"];
                                // Adds one row per sku_list entry, repeating the goods-level name,
                                // id and sale state on each. is_onsale 1 gives onsale with
                                // CanAutoOnSale 0, and 0 gives instock with CanAutoOnSale 1. Any
                                // other value leaves both columns unset. Price is not filled on
                                // this path.
                                foreach (var itemSku in skuList)
                                {
                                    DataRow newItem = dtOnlineGoods.NewRow();
                                    newItem["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                                    newItem["WebGoods_Name"] = item["goods_name"].ConvertToString();
                                    newItem["WebGoodsNum"] = item["goods_id"].ConvertToString();
                                    newItem["WebBarcodeNum"] = "";

                                    if (item["is_onsale"].ConvertToInt() == 1)
                                    {
                                        newItem["GoodsStatus"] = "onsale";
                                        newItem["CanAutoOnSale"] = 0;
                                    }
                                    else if (item["is_onsale"].ConvertToInt() == 0)
                                    {
                                        newItem["GoodsStatus"] = "instock";
                                        newItem["CanAutoOnSale"] = 1;
                                    }

                                    newItem["WebGoods_No"] =itemSku["outer_goods_id"].ConvertToString();
                                    newItem["BarCode"] = itemSku["outer_id"].ConvertToString();
                                    newItem["WebBarcodeNum"] =itemSku["sku_id"].ConvertToString();
                                    newItem["WebQuantity"] = itemSku["sku_quantity"].ConvertToString();
                                    dtOnlineGoods.Rows.Add(newItem);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }

        } 
        #endregion

        #region private void MapSkuToOnlineGoodsDataTable(string jsonStr, DataRow item, ref DataTable dtOnlineGoods)
        /// <summary>
        /// 把json返回结果绑定到线上商品DataTable列表
        /// </summary>
        /// <param name="jsonStr"></param>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, DataRow item, ref DataTable dtOnlineGoods)
        {
            try
            {
                // Error code 50001 returns quietly with no rows. Any other error_response throws
                // as code:message, and a missing sku_list throws.
                Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jo["goods_detail_get_response"] == null)
                {
                    if (jo["error_response"] == null)
                    {
                        throw new Exception("既不包含结点goods_detail_get_response，也不包含结点error_response");
                    }
                    else
                    {
                        if (jo["error_response"]["error_code"].ConvertToString() == "50001")
                        {
                            return;
                        }
                        throw new Exception(jo["error_response"]["error_code"].ConvertToString() + ":" + jo["error_response"]["error_msg"].ConvertToString());
                    }
                }
                else
                {
                    if (jo["goods_detail_get_response"]["sku_list"] == null)
                    {
                        throw new Exception("不包含结点“sku_list”");
                    }
                    else
                    {
                        Newtonsoft.Json.Linq.JToken response = jo["goods_detail_get_response"]["sku_list"];
                        foreach (var itemSku in response)
                        {
                            // Each SKU row starts as a copy of every column of the template row
                            // item, then gets its own price, barcode, SKU id and quantity.
                            // multi_price is divided by 100, so 1999 becomes 19.99.
                            DataRow newItem = dtOnlineGoods.NewRow();
                            newItem.ItemArray = item.ItemArray;
                            newItem["price"] = itemSku["multi_price"].ConvertToDecimal() / 100;
                            newItem["BarCode"] = itemSku["out_sku_sn"].ConvertToString();
                            newItem["WebBarcodeNum"] = itemSku["sku_id"].ConvertToString();
                            newItem["WebQuantity"] = itemSku["quantity"].ConvertToString();

                            dtOnlineGoods.Rows.Add(newItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Messages starting with 70031 or 70032, matching the code:message format thrown
                // above, are rethrown without being logged. Every other failure is logged with the
                // raw JSON first.
                if (ex.Message.Trim().StartsWith("70031") || ex.Message.Trim().StartsWith("70032"))
                {

                }
                else
                {
                    CommonExtend.Log.SaveLog("SKU信息转换", ex, jsonStr);
                }

                throw ex;

            }

        } 
        #endregion

        #endregion

    }
}
