/*
 * Downloads a customer's online product catalogue through ApiClient and saves it through
 * KS2_OnlineGoods. Download first refreshes the customer's token. GetOnlineGoods then requests
 * pages of product ids, and MapMainInfoToOnlineGoodsDataTable parses each page. For each id,
 * FillSkuInfo fetches the product detail and appends one row per SKU to a single shared table that
 * starts from GetOnlineGoodsEmpty. Parsing errors are logged with the raw JSON and rethrown, and
 * Download turns any failure into a Code -1 result.
 */
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using System;
using System.Data;
using System.Linq;

namespace Kingshop.Api.WeixinVideoShop
{
    /// <summary>
    /// 商品类
    /// </summary>
    public class Goods : Kingshop.IApi.IGoods
    {
        /// <summary>
        /// Customer whose shop is read; its KSCustomer_ID is written into every row and passed to
        /// the save.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly Kingshop.Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Kingshop.Dal.KS2_OnlineGoods();
        private ApiClient _apiClient;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx">客户类</param>
        public Goods(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // The client is built from the same customer object, and Download hands it that object
            // again after refreshing the token.
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 下载商品信息
        /// </summary>
        /// <param name="dtBarcode">条码</param>
        /// <returns>操作结果</returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            try
            {
                // RefreshToken signals success with the literal "成功"; any other string is thrown,
                // so it ends up as the result's Msg.
                var result = WeixinVideoShopEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                if (result != "成功")
                {
                    throw new Exception(result);
                }
                _apiClient.KSCustomerEx = _ksCustomerEx;

                DataTable dt = GetOnlineGoods(dtBarcode);
                // Only a non-empty table is saved and reported as Code 1; a null or empty table
                // saves nothing and returns Code -1.
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The last argument is true only when Download was called with a null barcode
                    // table.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dt, dtBarcode == null);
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
                // Failures from the token refresh, paging, parsing or saving all stop here; they
                // are logged and returned, not rethrown.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// 获取商品信息
        /// </summary>
        /// <returns>商品信息</returns>
        private DataTable GetOnlineGoods(DataTable dtBarCode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int page_size = 30;
            // An empty key requests the first page; each response overwrites it through the ref
            // parameter.
            string next_key = "";
            while (true)
            {
                var product_ids = _apiClient.GetGoodsList(null, page_size, next_key);
                MapMainInfoToOnlineGoodsDataTable(product_ids, ref dtOnlineGoods, out _, out var pageTotal, ref next_key);
                // Paging ends on a blank next_key or an empty page. For example, 65 products
                // arrive as pages of 30, 30 and 5, if the last response carries a blank key. While
                // the API keeps returning a key and ids, the loop keeps requesting.
                if (string.IsNullOrWhiteSpace(next_key) || pageTotal == 0)
                {
                    break;
                }
            }
            return dtOnlineGoods;
        }

        /// <summary>
        /// 将商品基本信息转到DataTable
        /// </summary>
        /// <param name="jsonStr">商品信息</param>
        /// <param name="dtOnlineGoods">线上商品</param>
        /// <param name="pageTotal">当前页总数</param>
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total, out int pageTotal, ref string next_key)
        {
            try
            {
                JObject jObject = JsonConvert.DeserializeObject(jsonStr) as JObject;
                var code = ConvertService.ConvertToInt(jObject["errcode"]);
                if (code != 0)
                {
                    // A non-zero errcode aborts the whole download, with the API's code and
                    // message in the text.
                    throw new Exception("error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jObject["errmsg"]) + ";");
                }
                total = ConvertService.ConvertToInt(jObject["total_num"]);
                // next_key is assigned before total_num is checked, so the caller sees the key
                // from every response, including an empty one.
                next_key = ConvertService.ConvertToString(jObject["next_key"]);
                if (total == 0)
                {
                    // A zero total_num returns before product_ids is read, which ends the loop in
                    // GetOnlineGoods.
                    pageTotal = 0;
                    return;
                }
                if (jObject["product_ids"] == null)
                {
                    throw new Exception("不包含结点“product_ids”");
                }
                var product_ids = jObject["product_ids"];
                // pageTotal counts the ids on this page, not total_num.
                pageTotal = ConvertService.ConvertToInt(product_ids?.Count());
                foreach (JToken item in product_ids)
                {
                    var pid = (string)item;
                    // Each id costs one detail request, and all rows accumulate in the same table
                    // across pages.
                    FillSkuInfo(pid, ref dtOnlineGoods);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                // Rethrown after logging the raw JSON, so the error reaches Download's catch.
                throw ex;
            }
        }

        /// <summary>
        /// 填充sku信息
        /// </summary>
        /// <param name="product_id">商品ID</param>
        /// <param name="dtOnlineGoods">线上商品</param>
        private void FillSkuInfo(string product_id, ref DataTable dtOnlineGoods)
        {
            var jsonStr = _apiClient.GetGoodsDetail(product_id, 3);
            try
            {
                JObject jObject = JsonConvert.DeserializeObject(jsonStr) as JObject;
                var code = ConvertService.ConvertToInt(jObject["errcode"]);
                if (code != 0)
                {
                    throw new Exception("error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jObject["errmsg"]) + ";");
                }
                // If both nodes are present, product is used and edit_product is ignored.
                JToken product = null;
                if (jObject["product"] != null)
                {
                    product = jObject["product"];
                }
                else if (jObject["edit_product"] != null)
                {
                    product = jObject["edit_product"];
                }
                if (product == null)
                {
                    throw new Exception("不包含结点“product”和“edit_product”");
                }
                var skus = product["skus"];
                // One row is added per SKU, so a product with no SKUs adds no rows; product-level
                // fields repeat on each of its rows.
                foreach (var sku in skus)
                {
                    DataRow dr = dtOnlineGoods.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_Name"] = ConvertService.ConvertToString(product["title"]);
                    dr["WebGoodsNum"] = ConvertService.ConvertToString(product["product_id"]);
                    // The weight is divided by 1000.0, so 1500 becomes 1.5.
                    dr["Heavy"] = ConvertService.ConvertToInt(product["express_info"]?["weight"]) / 1000.0;
                    var status = ConvertService.ConvertToInt(sku["status"]);
                    // Only SKU status 5 maps to onsale with CanAutoOnSale 0; every other status
                    // maps to instock with 1. The raw status is also kept in WebStatus.
                    if (status == 5)
                    {
                        dr["GoodsStatus"] = "onsale";
                        dr["CanAutoOnSale"] = 0;
                    }
                    else
                    {
                        dr["GoodsStatus"] = "instock";
                        dr["CanAutoOnSale"] = 1;
                    }
                    dr["WebGoods_No"] = ConvertService.ConvertToString(product["spu_code"]);
                    dr["BarCode"] = ConvertService.ConvertToString(sku["sku_code"]);
                    dr["WebBarcodeNum"] = ConvertService.ConvertToString(sku["sku_id"]);
                    dr["WebQuantity"] = ConvertService.ConvertToString(sku["stock_num"]);
                    // sale_price is divided by 100.0, so 1999 becomes 19.99.
                    dr["Price"] = ConvertService.ConvertToInt(sku["sale_price"]) / 100.0;
                    dr["Goods_no"] = ConvertService.ConvertToString(product["spu_code"]);
                    dr["WebStatus"] = ConvertService.ConvertToString(sku["status"]);
                    dr["WebEditStatus"] = ConvertService.ConvertToString(product["edit_status"]);
                    // Attributes are joined as "key:value" pairs separated by semicolons, for
                    // example "颜色:红;尺码:L"; a missing sku_attrs gives an empty string.
                    dr["Properties"] = string.Join(";", sku["sku_attrs"]?.Select(s => $"{ConvertService.ConvertToString(s["attr_key"])}:{ConvertService.ConvertToString(s["attr_value"])}") ?? Enumerable.Empty<string>());
                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("SKU信息转换", ex, jsonStr);
                throw ex;
            }
        }
    }
}
